/*
 * Builds randomized players whose ratings center on a talent value, for veteran rosters, Sub-23
 * squads and single prospects. Roster and Sub23Squad call Hitter or Pitcher once per slot. Both of
 * those start from NewBase and draw ratings around a talent mean. Sub23Player turns team strength
 * and age into a lowered current talent, then overrides the potential and contract. Every draw
 * comes from the one shared Rng, and ids come from the injected counter.
 */
using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Generation;

/// <summary>Synthesizes named, talent-distributed players for rosters, farm boards, and draft classes.</summary>
public sealed class PlayerGenerator
{
    /// <summary>
    /// The single random source for every draw, so the sequence of calls decides the output.
    /// </summary>
    private readonly Rng _rng;
    /// <summary>
    /// Called once per player in NewBase to get its Id.
    /// </summary>
    private readonly Func<int> _nextId;
    /// <summary>
    /// Maps a team id to a province abbreviation for PlayerTraits.Assign.
    /// </summary>
    private readonly Func<int, string> _province;

    /// <summary>
    /// Roster pitchers with an index below this are built as starters; the rest up to the sum are
    /// relievers.
    /// </summary>
    public const int RosterStarters = 5;
    public const int RosterRelievers = 7;
    public const int Sub23Starters = 3;
    public const int Sub23Relievers = 3;

    public PlayerGenerator(Rng rng, Func<int> nextId, Func<int, string>? province = null)
    {
        _rng = rng;
        _nextId = nextId;
        // Without a mapping, a new random province is picked on every call, not once per team.
        _province = province ?? (_ => _rng.Pick(LeagueData.Provinces).Abbr);
    }

    private string Province(int teamId) => _province(teamId);

    /// <summary>Generator bound to a league: ids come from the league counter and each team's
    /// own province is used, so a player is local to the team that holds them.</summary>
    public static PlayerGenerator For(League league, Rng rng) => new(
        rng,
        league.AllocateId,
        tid => league.Teams.FirstOrDefault(t => t.Id == tid)?.Abbr ?? rng.Pick(LeagueData.Provinces).Abbr);

    // -------- Rating shapes -------------------------------------------------

    public static readonly Position[] RosterHitters =
    {
        Position.C, Position.C, Position.B1, Position.B2, Position.B3, Position.SS,
        Position.LF, Position.CF, Position.RF, Position.DH, Position.SS, Position.B3, Position.CF
    };

    private Player NewBase(int teamId, int birthYear, Position pos)
    {
        var p = new Player
        {
            Id = _nextId(),
            FirstName = _rng.Pick(LeagueData.FirstNames),
            LastName = _rng.Pick(LeagueData.LastNames),
            SecondLastName = _rng.Pick(LeagueData.LastNames),
            BirthYear = birthYear,
            Position = pos,
            TeamId = teamId,
            Status = PlayerStatus.Active,
            JerseyNumber = _rng.Next(1, 99)
        };
        // Batting side: ~62% R, ~30% L, ~8% switch.
        double r = _rng.NextDouble();
        // Example: r = 0.75 is not below 0.62 but is below 0.92, so the player bats left.
        p.Bats = r < 0.62 ? Hand.R : r < 0.92 ? Hand.L : Hand.S;
        // Catchers and infielders other than first base throw R; everyone else throws R ~72% of the time.
        p.Throws = pos == Position.C || (PositionInfo.IsInfield(pos) && pos != Position.B1) ? Hand.R
                 : (_rng.Chance(0.72) ? Hand.R : Hand.L);
        return p;
    }

    /// <summary>
    /// Draws a Gaussian rating and clamps it through RatingMath.Clamp.
    /// </summary>
    private int R(double mean, double sd) => RatingMath.Clamp(_rng.Gaussian(mean, sd));

    public Player Hitter(int teamId, int year, int age, Position pos, double talent)
    {
        var p = NewBase(teamId, year - age, pos);
        // These shape offsets are added to talent before drawing, e.g. a first baseman's power
        // mean is talent + 6.
        double powerShape = pos switch { Position.B1 or Position.LF or Position.RF or Position.DH => 6, Position.B3 => 3, Position.B2 or Position.SS or Position.CF => -5, Position.C => -2, _ => 0 };
        double speedShape = pos switch { Position.B2 or Position.SS or Position.CF => 6, Position.C or Position.B1 => -8, _ => 0 };
        double defShape   = pos switch { Position.C or Position.SS or Position.CF => 6, Position.B2 => 4, Position.B1 or Position.LF => -4, _ => 0 };

        // Contact and power are drawn as one value each and then split into versus-left and
        // versus-right values according to the batting side.
        var (cL, cR) = PlayerTraits.Split(R(talent, 9), p.Bats, _rng);
        var (pwL, pwR) = PlayerTraits.Split(R(talent + powerShape, 10), p.Bats, _rng);
        _ = R(talent - 1, 9);

        p.Bat = new BattingRatings
        {
            ContactL = cL, ContactR = cR, PowerL = pwL, PowerR = pwR,
            Speed = R(talent + speedShape, 10),
            Defense = R(talent + defShape, 9)
        };
        // Set after Bat is assigned, since Arm lives on that object.
        p.Bat.Arm = PlayerTraits.ArmSeed(p);
        // Runs only after the ratings are filled in, so the ceiling builds on the player's current
        // overall.
        p.Potential = PotentialFor(p.Overall, age);
        // Players aged 21 or older are flagged as veterans.
        PlayerTraits.Assign(p, Province(teamId), year, _rng, talent, veteran: age >= 21);
        return p;
    }

    public Player Pitcher(int teamId, int year, int age, double talent, bool starter)
    {
        var p = NewBase(teamId, year - age, Position.P);
        // Pitchers get fixed minimal hitting ratings; only speed and defense vary.
        p.Bat = new BattingRatings { ContactL = 20, ContactR = 20, PowerL = 20, PowerR = 20, Speed = R(40, 8), Defense = R(48, 8) };
        p.Bat.Arm = PlayerTraits.ArmSeed(p);
        p.Pitch = new PitchingRatings
        {
            Velocity = R(talent + (starter ? 0 : 3), 9),
            Control = R(talent, 9),
            Movement = R(talent, 9),
            Stamina = starter ? Math.Max(52, R(62, 8)) : Math.Min(48, R(36, 8))
        };
        p.Pitch.Pitches = Sim.PitchRepertoire.Draw(_rng);
        p.Potential = PotentialFor(p.Overall, age);
        PlayerTraits.Assign(p, Province(teamId), year, _rng, talent, veteran: age >= 21);
        return p;
    }

    /// <summary>Potential ceiling for a prospect of a given overall and age.</summary>
    private int PotentialFor(int ovr, int age)
    {
        // Younger players get a larger expected gap; from age 27 on the gap is 0, so potential
        // equals overall.
        double gap = age switch
        {
            <= 19 => _rng.Gaussian(18, 6),
            <= 21 => _rng.Gaussian(12, 5),
            <= 23 => _rng.Gaussian(7, 4),
            <= 26 => _rng.Gaussian(3, 2),
            _ => 0
        };
        // Negative gaps are floored at 0, so potential is never below overall; e.g. ovr 50, age
        // 20, gap 12 gives 62.
        return RatingMath.Clamp(ovr + Math.Max(0, gap));
    }

    /// <summary>
    /// Rounded Gaussian age around 27, clamped to 19 through 39.
    /// </summary>
    public int VeteranAge() => Math.Clamp((int)Math.Round(_rng.Gaussian(27, 4.5)), 19, 39);

    /// <summary>
    /// Strength 57 maps to 46, and each 10 strength points moves talent by 1, e.g. 77 gives 48.
    /// </summary>
    public double TalentFor(int strength) => 46 + (strength - 57) * 0.1;

    /// <summary>A full roster for a team: 13 hitters + 12 pitchers (5 SP + 7 RP).</summary>
    public List<Player> Roster(Team team, int year)
    {
        var list = new List<Player>();
        double t = TalentFor(team.Strength);
        // Each slot draws its own age and star bump, so teammates of equal strength still differ.
        foreach (var pos in RosterHitters)
            list.Add(Hitter(team.Id, year, VeteranAge(), pos, t + StarBump()));
        for (int i = 0; i < RosterStarters + RosterRelievers; i++)
            list.Add(Pitcher(team.Id, year, VeteranAge(), t + StarBump(), i < RosterStarters));
        // Veteran roster players are left without a debut season.
        foreach (var p in list)
            p.DebutSeason = null;
        return list;
    }

    /// <summary>A full Sub-23 squad: 9 position players + 6 arms (3 SP + 3 RP).</summary>
    public List<Player> Sub23Squad(Team team, int year)
    {
        var list = new List<Player>();
        foreach (var pos in Sub23Hitters)
            list.Add(Sub23Player(team, year, _rng.Next(17, 24), pos));
        for (int i = 0; i < Sub23Starters + Sub23Relievers; i++)
            list.Add(Sub23Player(team, year, _rng.Next(17, 24), Position.P, i < Sub23Starters));
        return list;
    }

    /// <summary>Most clubs have a couple of stars; a small share are elite.</summary>
    private double StarBump()
    {
        // About 6% of draws add near 14, another 19% add near 6, and the rest add a small spread
        // around 0.
        double roll = _rng.NextDouble();
        if (roll < 0.06) return _rng.Gaussian(14, 3);   // flagship player
        if (roll < 0.25) return _rng.Gaussian(6, 2);     // above average
        return _rng.Gaussian(0, 3);
    }

    /// <summary>Unique jersey numbers within a club. Generators draw numbers
    /// independently, which collides by chance often enough to look broken.</summary>
    public void AssignNumbers(IEnumerable<Player> players)
    {
        // The first player holding a number keeps it, and later duplicates are redrawn until
        // unseen, so input order decides who keeps a number.
        var taken = new HashSet<int>();
        foreach (var p in players)
        {
            while (!taken.Add(p.JerseyNumber)) p.JerseyNumber = _rng.Next(1, 99);
        }
    }

    /// <summary>Synthesize a Sub-23 player whose current ability fits the tier's
    /// per-level expectations.</summary>
    public Player Sub23Player(Team team, int year, int age, Position pos, bool starter = false)
    {
        // Two points above TalentFor for the same strength.
        double tierTalent = 48 + (team.Strength - 57) * 0.1;          // that level's expectation
        // A 4% chance adds 12 to the expected overall.
        int expectOvr = RatingMath.Clamp(_rng.Gaussian(tierTalent, 8) + (_rng.Chance(0.04) ? 12 : 0));
        double ageGap = age switch { <= 16 => 22, 17 => 19, 18 => 16, 19 => 13, 20 => 10, 21 => 7, 22 => 5, _ => 3 };
        // Example: expectOvr 50 at age 19 subtracts 13, giving current talent near 37.
        double currentTalent = expectOvr - ageGap + _rng.Gaussian(0, 3);

        var p = pos == Position.P
            ? Pitcher(team.Id, year, age, currentTalent, starter)
            : Hitter(team.Id, year, age, pos, currentTalent);
        p.Status = PlayerStatus.Cantera;
        // Replaces the potential set inside Hitter or Pitcher, and never lets it fall below the
        // current overall.
        p.Potential = Math.Max(expectOvr, p.Overall);
        // The grade is derived after the final potential is known.
        p.PotentialGrade = PlayerText.GradeFor(p.Potential);
        p.Contract = new Contract { Salary = 0, Years = 0 };
        p.DebutSeason = null;
        return p;
    }

    /// <summary>A signed draft pick or pro free agent.</summary>
    public Player Prospect(Team team, int year, bool? pitcher = null, Position? pos = null)
    {
        // With no choice given, 40% become pitchers, and a pitcher ignores any pos passed in.
        bool pit = pitcher ?? _rng.Chance(0.4);
        var position = pit ? Position.P : pos ?? _rng.Pick(PositionInfo.Fielding);
        // The starter flag only affects pitchers; hitters ignore it.
        return Sub23Player(team, year, _rng.Next(16, 20), position, starter: _rng.Chance(0.5));
    }

    /// <summary>Position players of a Sub-23 squad.</summary>
    public static readonly Position[] Sub23Hitters =
    {
        Position.C, Position.C, Position.B1, Position.B2, Position.B3, Position.SS,
        Position.LF, Position.CF, Position.RF
    };
}
