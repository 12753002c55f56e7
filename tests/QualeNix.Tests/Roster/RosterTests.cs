/*
 * Tests the preseason roster rules on a career with a fixed seed. Moves between the active roster,
 * the Sub-23 and free agency keep the active roster at 25. Lineup and rotation overrides are
 * stored only when valid. Refusals are checked by their exact message, and after refusals the test
 * confirms that the earlier override is kept. The first test follows one sequence (release,
 * promote, refused promote and sign, send down, sign back), so each step depends on the one before
 * it.
 */
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Sim;
using Xunit;

namespace QualeNix.Tests.Roster;

/// <summary>La nómina en la pretemporada: altas y bajas con el tope de 25, alineación y rotación.</summary>
public sealed class RosterTests
{
    static Career New() => Career.New("nomina", "IND", 2024, 7UL);

    [Fact]
    public void Release_promote_send_down_and_sign_keep_the_roster_at_25()
    {
        var c = New();
        int me = c.State.UserTeamId, year = c.State.Year;
        // The lowest ids are used so the same two Sub-23 players are chosen for this seed.
        var kid = c.League.Cantera(me).OrderBy(p => p.Id).First();
        var other = c.League.Cantera(me).OrderBy(p => p.Id).Skip(1).First();
        // Lowest-salary position player who is not a catcher, with ties broken by id.
        var vet = c.League.ActiveRoster(me).Where(p => !p.IsPitcher && p.Position != Position.C)
            .OrderBy(p => p.Contract.Salary).ThenBy(p => p.Id).First();
        Assert.Equal(25, c.League.ActiveRoster(me).Count());
        // The roster starts full, so a promotion is refused until someone leaves.
        Assert.Equal("La nómina ya tiene 25 jugadores. Libera o baja a alguien primero.", c.Promote(kid.Id));

        // Releasing makes the player a free agent with team id 0 and frees one spot.
        Assert.Null(c.Release(vet.Id));
        Assert.Equal(PlayerStatus.FreeAgent, vet.Status);
        Assert.Equal(0, vet.TeamId);

        Assert.Null(c.Promote(kid.Id));
        Assert.Equal(PlayerStatus.Active, kid.Status);
        // The promotion filled the spot again, so the second promotion is refused.
        Assert.Equal("La nómina ya tiene 25 jugadores. Libera o baja a alguien primero.", c.Promote(other.Id));
        // The signing message differs from the promotion one: it names RosterMax and offers only
        // release.
        Assert.Equal($"La nómina ya tiene {RosterAI.RosterMax} jugadores. Libera a alguien primero.", c.SignFreeAgent(vet.Id));

        // Sending the kid down frees a spot, so the released veteran can be signed back, bringing
        // the count back to 25.
        Assert.Null(c.SendDown(kid.Id));
        Assert.Equal(PlayerStatus.Cantera, kid.Status);
        Assert.Null(c.SignFreeAgent(vet.Id));
        Assert.Equal(me, vet.TeamId);
        Assert.Equal(PlayerStatus.Active, vet.Status);
        Assert.Equal(25, c.League.ActiveRoster(me).Count());

        // The kid is under 24, so the first active player aged 24 or more is used to trigger the
        // age rule.
        var old = c.League.ActiveRoster(me).First(p => p.Age(year) >= 24);
        Assert.Equal($"Con {old.Age(year)} años ya no puede bajar al Sub-23 (menores de 24).", c.SendDown(old.Id));
        // A player from another team is refused by both ownership checks.
        var theirs = c.League.ActiveRoster(c.League.Teams.First(t => t.Id != me).Id).First();
        Assert.Equal("El jugador no pertenece a tu equipo.", c.Release(theirs.Id));
        Assert.Equal("El jugador no está en tu Sub-23.", c.Promote(theirs.Id));

        c.StartSeason();
        // If no free agents exist, the veteran stands in; the closed-market message is the same
        // either way.
        var fa = Market.FreeAgents(c.League).FirstOrDefault() ?? vet;
        Assert.Equal("La agencia libre abre al terminar la temporada.", c.SignFreeAgent(fa.Id));
    }

    [Fact]
    public void Lineup_and_rotation_are_set_and_an_invalid_one_is_refused()
    {
        var c = New();
        var team = c.UserTeam;
        var slots = LineupAI.AutoLineup(team, c.League).Slots;
        Assert.Null(c.SetLineup(slots));
        // Same checks that the given list itself is stored as the override.
        Assert.Same(slots, team.LineupOverride);

        // Every slot holds the same player, so the lineup is refused.
        var twice = slots.Select(s => new LineupSlot { PlayerId = slots[0].PlayerId, Position = s.Position }).ToList();
        Assert.Equal("La alineación no es válida para tu nómina.", c.SetLineup(twice));
        var pitcher = c.League.ActiveRoster(team.Id).First(p => p.IsPitcher);
        // A pitcher is put in the first slot, which is also refused.
        var withPitcher = slots.Select((s, i) => new LineupSlot { PlayerId = i == 0 ? pitcher.Id : s.PlayerId, Position = s.Position }).ToList();
        Assert.Equal("La alineación no es válida para tu nómina.", c.SetLineup(withPitcher));
        // Both refusals left the earlier override in place.
        Assert.Same(slots, team.LineupOverride);

        var arms = c.League.ActiveRoster(team.Id).Where(p => p.IsPitcher).Select(p => p.Id).ToList();
        var rotation = arms.Take(5).ToList();
        // Indexing arms[5] needs at least six pitchers on the active roster.
        Assert.Null(c.SetRotation(rotation, arms[5]));
        Assert.Equal(rotation, team.RotationOverride);
        Assert.Equal(arms[5], team.CloserOverride);

        // Four starters, a duplicate, and a hitter all get the same message.
        Assert.Equal("Elige cinco abridores distintos de tu nómina.", c.SetRotation(arms.Take(4).ToList(), null));
        Assert.Equal("Elige cinco abridores distintos de tu nómina.", c.SetRotation([.. arms.Take(4), arms[0]], null));
        var hitter = c.League.ActiveRoster(team.Id).First(p => !p.IsPitcher).Id;
        Assert.Equal("Elige cinco abridores distintos de tu nómina.", c.SetRotation([.. arms.Take(4), hitter], null));
        // A closer taken from the rotation is refused, and the stored rotation stays as it was.
        Assert.Equal("El cerrador no puede estar en la rotación.", c.SetRotation(rotation, arms[0]));
        Assert.Equal(rotation, team.RotationOverride);
    }
}
