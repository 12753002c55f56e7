using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Staff;

/// <summary>
/// El staff de la génesis y los técnicos nuevos: cada equipo recibe uno por puesto, casi siempre
/// de su provincia, y el mercado arranca con unos cuantos libres por puesto.
/// </summary>
public static class StaffGenerator
{
    /// <summary>Libres por puesto en el mercado de la génesis.</summary>
    public const int PoolPerRole = 4;
    /// <summary>Probabilidad de que el técnico de un equipo sea de su provincia.</summary>
    public const double HomeShare = 0.6;

    static readonly StaffRole[] Roles = [StaffRole.Director, StaffRole.CoachPitcheo, StaffRole.CoachBateo, StaffRole.Scout];

    public static StaffLeague Create(League league, Rng rng)
    {
        var s = new StaffLeague();
        foreach (var t in league.Teams.OrderBy(t => t.Id))
        {
            s.Gm(t.Id);
            foreach (var role in Roles)
            {
                var home = rng.Chance(HomeShare) ? t.Abbr : rng.Pick(LeagueData.Provinces).Abbr;
                var m = New(s, rng, role, home, (s.NextId - 1) % 100 + 1);
                m.TeamId = t.Id;
                // Contracts of 1 to 3 seasons, so not every directorate renews in the same receso.
                m.ContractSeasons = rng.Next(StaffSystem.MinYears, StaffSystem.MaxYears + 1);
            }
        }
        foreach (var role in Roles)
            for (int i = 0; i < PoolPerRole; i++)
                New(s, rng, role, rng.Pick(LeagueData.Provinces).Abbr, (s.NextId - 1) % 100 + 1);
        return s;
    }

    /// <summary>Un técnico nuevo, libre y en P1 con un oficio de su puesto.</summary>
    public static StaffMember New(StaffLeague s, Rng rng, StaffRole role, string provinceAbbr, int face)
    {
        var m = new StaffMember
        {
            Id = s.NextId++,
            FirstName = rng.Pick(LeagueData.FirstNames),
            LastName = rng.Pick(LeagueData.LastNames),
            Face = face,
            Role = role,
            Perk = (StaffPerk)((int)role * 3 + rng.Next(0, 3)),
            Personality = (Personality)rng.Next(0, Enum.GetValues<Personality>().Length),
            HomeProvince = provinceAbbr,
        };
        s.Members.Add(m);
        return m;
    }
}
