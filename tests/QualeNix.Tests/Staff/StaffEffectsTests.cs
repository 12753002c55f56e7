/*
 * Sets four perks on the user's staff and checks their effects on chemistry, injury risk,
 * draft-pool knowledge and growth. The chemistry baseline is read while the league has no staff at
 * all.
 */
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Staff;
using Xunit;

namespace QualeNix.Tests.Staff;

/// <summary>Lo que el staff de un equipo hace al mundo: química, lesiones, crecimiento y draft.</summary>
public sealed class StaffEffectsTests
{
    [Fact]
    public void The_staffs_oficios_reach_chemistry_injuries_growth_and_the_draft()
    {
        var c = Career.New("efectos", "IND", 2024, 5UL);
        int me = c.State.UserTeamId, year = c.State.Year;
        var s = c.League.Staff!;
        var league = c.League;
        // Staff is removed only for the baseline read, and is put back before any perk is set.
        league.Staff = null;
        double neutral = PlayerSystems.Chemistry(league, me, year);
        league.Staff = s;

        s.Holder(me, StaffRole.Director)!.Perk = StaffPerk.VestuarioUnido;
        s.Holder(me, StaffRole.CoachPitcheo)!.Perk = StaffPerk.BrazoDeGoma;
        s.Holder(me, StaffRole.CoachBateo)!.Perk = StaffPerk.JaulaDeBateo;
        s.Holder(me, StaffRole.Scout)!.Perk = StaffPerk.RedDeProvincias;
        s.Invalidate();

        // Chemistry is expected to rise by 5 and cap at 100, so a baseline of 97 gives 100.
        Assert.Equal(Math.Min(100, neutral + 5), PlayerSystems.Chemistry(league, me, year), 6);
        var pitcher = league.ActiveRoster(me).First(p => p.IsPitcher);
        var hitter = league.ActiveRoster(me).First(p => !p.IsPitcher);
        Assert.Equal((0.75, 1.0), (StaffEffects.InjuryRisk(league, pitcher), StaffEffects.InjuryRisk(league, hitter)));
        Assert.Equal(0.30, StaffEffects.PoolKnowledgeAway(league, me));
        Assert.Equal(Draft.KnowledgeAway, StaffEffects.PoolKnowledgeAway(league, 0));

        var growth = StaffEffects.Growth(league, hitter, c.State.SeasonNumber)!;
        // Personality is set after Growth has returned, so Scale is expected to read it at call
        // time: age 22 gives 1.10 and age 25 gives no boost.
        hitter.Personality = Personality.Profesional;
        Assert.Equal(1.10, growth.Scale(hitter, 22, 4.0), 6);
        Assert.Equal(1.0, growth.Scale(hitter, 25, 4.0), 6);
    }
}
