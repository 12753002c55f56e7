/*
 * Builds a league by creating one team per province entry, then loading the fixed rosters for the
 * given year and registering each player by Id.
 */
using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Generation;

public static class LeagueGenerator
{
    public const int RosterMax = 25;
    public const int Sub23Max = 15;
    public const int Sub23AgeOut = 24;

    public static League Create(Rng rng, int year)
    {
        var league = NewTeams();
        int start = year - 1960;
        foreach (var p in FixedRosters.Load(year))
        {
            // Only active players get a debut: years past age 20, subtracted from year minus 1960;
            // e.g. year 2024, age 27 gives 64 minus 7, season 57; age 20 or under gives null.
            if (p.Status == PlayerStatus.Active)
                p.DebutSeason = Math.Max(0, p.Age(year) - 20) is var y2 && y2 > 0
                    ? start - y2 : (int?)null;
            league.Players[p.Id] = p;
            league.NextPlayerId = Math.Max(league.NextPlayerId, p.Id + 1);
        }
        return league;
    }

    public static League NewTeams()
    {
        var league = new League();
        int id = 1;
        foreach (var p in LeagueData.Provinces)
            league.Teams.Add(new Team
            {
                Id = id++, Abbr = p.Abbr, Province = p.Province, Nickname = p.Nickname, Ballpark = p.Ballpark,
                Zone = p.Zone, PrimaryColor = p.Primary, SecondaryColor = p.Secondary, Strength = p.Strength,
                Budget = PlayerTraits.SalaryCap,
            });
        return league;
    }
}
