/*
 * Runs one offseason over the league: each active, free-agent or cantera player is developed, then
 * has the stored potential grade reviewed, and only active or free-agent players may then retire.
 * RunOffseason drives this loop and gathers the results into an OffseasonReport. ReviewGrade runs
 * after Develop so it sees the updated Potential. RetireChance reads the Overall as it stands
 * after development.
 */
using QualeNix.History;
using QualeNix.Staff;
using QualeNix.Models;
using QualeNix.Trade;
using QualeNix.Util;

namespace QualeNix.Development;

public sealed record OffseasonReport(List<Player> Retired, List<Player> Released,
    List<Player> NewProspects, List<(Player P, int Delta)> BigChanges)
{
    /// <summary>
    /// RunOffseason fills this after construction; each entry pairs a player with the grade it held
    /// before moving one step.
    /// </summary>
    public List<(Player P, string Grade)> GradeChanges { get; } = [];
    public MarketReport? Market { get; set; }
}

public static class PlayerDevelopment
{
    /// <summary>
    /// Grows or shrinks every rating by one shared age-based amount plus per-rating bonus and
    /// noise, and returns the change in Overall. For example, age 20 with Overall 60 and Potential
    /// 80 gives a gap of 20 and growth of 6.0. GameSense 50 keeps the factor at 1.0, and
    /// Profesional lifts it to 7.5 before noise.
    /// </summary>
    public static int Develop(Player p, int year, Rng rng, StaffGrowth? staff = null)
    {
        int age = p.Age(year), before = p.Overall;
        int gap = Math.Max(0, p.Potential - before);
        double growth = age switch
        {
            <= 21 => gap * 0.30, <= 24 => gap * 0.22, <= 27 => gap * 0.10,
            <= 30 => 0, <= 32 => -1.5, <= 34 => -2.8, _ => -4.5
        };
        // Mind and personality only scale gains, so the fixed losses from age 31 on are not
        // changed by them.
        if (growth > 0)
        {
            growth *= 0.8 + p.Mind.GameSense / 100.0 * 0.4;
            growth *= p.Personality switch { Personality.Profesional => 1.25, Personality.Bonchero => 0.75, Personality.Estrella when age <= 24 => 1.2, _ => 1 };
        }
        // The staff factor applies whatever the sign of growth, and without staff it is 1.
        growth *= staff?.Scale(p, age, growth) ?? 1.0;
        int FieldGrowth(int v, string name)
        {
            double bonus = name switch
            {
                "Speed" when age >= 28 => -1, "Arm" when age >= 31 => -0.6,
                "Stamina" when age >= 32 => -1, "Control" when age is >= 27 and <= 33 => 0.5, _ => 0
            };
            bonus += staff?.Extra(p, age, name) ?? 0;
            return RatingMath.Clamp(v + growth + bonus + rng.Gaussian(0, 1.8));
        }
        // A pitcher with no Pitch ratings is developed through Bat instead.
        if (p.IsPitcher && p.Pitch != null) p.Pitch.Adjust(FieldGrowth); else p.Bat.Adjust(FieldGrowth);
        p.Mind.Adjust((v, name) =>
        {
            double bonus = name switch
            {
                "Leadership" when age <= 32 => rng.Gaussian(0.9), "Durability" when age >= 30 => rng.Gaussian(-1.2),
                "Consistency" or "GameSense" when age <= 28 => rng.Gaussian(0.5), _ => rng.Gaussian(0, 0.8)
            };
            return RatingMath.Clamp(v + bonus);
        });
        // Potential drifts only up to age 24, personality moves it three points up to 26, and it
        // never ends below Overall. From 28 on it is pinned to Overall, so there is no gap left to
        // close.
        if (age <= 24) p.Potential = RatingMath.Clamp(p.Potential + rng.Gaussian(0, 2));
        if (age <= 26 && p.Personality == Personality.Profesional && rng.Chance(0.25)) p.Potential = RatingMath.Clamp(p.Potential + 3);
        if (age <= 26 && p.Personality == Personality.Bonchero && rng.Chance(0.25)) p.Potential = RatingMath.Clamp(p.Potential - 3);
        p.Potential = Math.Max(p.Potential, p.Overall);
        if (age >= 28) p.Potential = p.Overall;
        return p.Overall - before;
    }

    /// <summary>
    /// Moves the stored grade at most one step per call toward the grade of the current Potential,
    /// and returns the previous grade if it moved or null if not. For example, index 3 with a
    /// target of 5 becomes 4. An empty grade starts from Potential's grade, and from 27 on the
    /// grade is frozen.
    /// </summary>
    public static string? ReviewGrade(Player p, int year)
    {
        string prev = string.IsNullOrEmpty(p.PotentialGrade) ? PlayerText.GradeFor(p.Potential) : p.PotentialGrade;
        if (p.Age(year) >= 27) { p.PotentialGrade = prev; return null; }
        int idx = PlayerText.GradeIndex(prev), want = PlayerText.GradeIndex(PlayerText.GradeFor(p.Potential));
        int step = idx + Math.Sign(want - idx);
        p.PotentialGrade = PlayerText.GradeAt(step);
        return step != idx ? prev : null;
    }

    /// <summary>
    /// For example, age 36 with Overall 30 gives 0.08 + 3 × 0.11 = 0.41, plus 0.25 and 0.3 for the
    /// low Overall, so 0.96. From 42 on retirement is certain.
    /// </summary>
    public static double RetireChance(Player p, int year)
    {
        int age = p.Age(year), ovr = p.Overall;
        if (age >= 42) return 1;
        double c = age >= 33 ? 0.08 + (age - 33) * 0.11 : 0.005;
        if (ovr < 38 && age >= 30) c += 0.25;
        if (ovr < 32 && age >= 25) c += 0.3;
        return Math.Clamp(c, 0, 1);
    }

    public static OffseasonReport RunOffseason(League league, int newYear, int newSeason, Rng rng)
    {
        var retired = new List<Player>(); var released = new List<Player>();
        var changes = new List<(Player, int)>();
        var gradeChanges = new List<(Player P, string Grade)>();

        // The filter is copied to a list first, so status changes made inside the loop cannot
        // change which players are visited.
        foreach (var p in league.Players.Values.Where(p => p.Status is PlayerStatus.Active or PlayerStatus.FreeAgent or PlayerStatus.Cantera).ToList())
        {
            int d = Develop(p, newYear, rng, StaffEffects.Growth(league, p, newSeason - 1));
            if (Math.Abs(d) >= 5) changes.Add((p, d));
            string? old = ReviewGrade(p, newYear);
            if (old != null) gradeChanges.Add((p, old));

            if (p.Status is PlayerStatus.Active or PlayerStatus.FreeAgent && rng.Chance(RetireChance(p, newYear)))
            {
                p.Status = PlayerStatus.Retired;
                // The retired season is the last season capped at the one just ended, or the one
                // just ended if none is recorded.
                p.RetiredSeason = Math.Min(p.LastSeason ?? newSeason - 1, newSeason - 1);
                p.HofBallot = HallOfFame.BallotSeason(p.RetiredSeason.Value, newSeason);
                league.History?.Log(PlayerEventKind.Retired, p, p.TeamId, 0, p.Age(newYear - 1),
                    $"Se retira a los {p.Age(newYear - 1)} años");
                retired.Add(p);
            }
        }
        var report = new OffseasonReport(retired, released, [], changes);
        report.GradeChanges.AddRange(gradeChanges);
        return report;
    }
}
