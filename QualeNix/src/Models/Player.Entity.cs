/*
 * Holds a player's identity, ratings, contract, morale and injury state as settable properties,
 * and derives summary values from them: Overall and PlayerValueAt fold ratings into one score
 * through RatingMath.Clamp, and PreferredRole reads stamina to choose starter or reliever.
 */
using QualeNix.Util;

namespace QualeNix.Models;

public sealed class Player
{
    public int Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string SecondLastName { get; set; } = "";
    public int BirthYear { get; set; }
    public string BirthPlace { get; set; } = "";
    public string BirthProvince { get; set; } = "";
    public Position Position { get; set; }
    public Hand Bats { get; set; }
    public Hand Throws { get; set; }
    public int TeamId { get; set; }
    public PlayerStatus Status { get; set; }
    public BattingRatings Bat { get; set; } = new();
    public PitchingRatings? Pitch { get; set; }
    public MindRatings Mind { get; set; } = new();
    public int Potential { get; set; }
    public string PotentialGrade { get; set; } = "";
    public int? DebutSeason { get; set; }
    public int? RetiredSeason { get; set; }
    public int? LastSeason { get; set; }
    public int? HofBallot { get; set; }
    public int? UniformTeamId { get; set; }
    public int JerseyNumber { get; set; }
    public double Morale { get; set; } = 60.0;
    public double MoraleRef { get; set; } = 60.0;
    public Personality Personality { get; set; }
    public Region PreferredRegion { get; set; }
    public int Benched { get; set; }
    public Contract Contract { get; set; } = new();
    public List<PlayerAward> Awards { get; set; } = new();
    public double Knowledge { get; set; } = 0.2;
    public Dictionary<int, double>? KnowledgeBy { get; set; }
    public int InjuredJornadas { get; set; }
    public double Fatigue { get; set; }
    public int Face { get; set; } = -1;

    public bool IsPitcher => Position == Position.P;
    public bool IsInjured => InjuredJornadas > 0;
    public string FullName => (FirstName + " " + LastName).Trim();
    /// <summary>
    /// With an empty first name this yields the last name alone rather than a stray leading dot.
    /// </summary>
    public string ShortName => FirstName.Length > 0 ? $"{FirstName[0]}. {LastName}" : LastName;

    /// <summary>
    /// Plain year difference, so the birth month is ignored.
    /// </summary>
    public int Age(int year) => year - BirthYear;

    /// <summary>
    /// A pitcher with no PitchingRatings falls through to the batter formula; for example
    /// StuffScore 70 and Stamina 50 give 59.5 + 7.5 = 67 before clamping.
    /// </summary>
    public int Overall => IsPitcher && Pitch != null
        ? RatingMath.Clamp(Pitch.StuffScore * 0.85 + Pitch.Stamina * 0.15)
        : RatingMath.Clamp(Bat.OffenseScore * 0.72 + Bat.Defense * 0.15 + Bat.Arm * 0.13);

    public int PlayerValueAt(Position at)
    {
        if (at == Position.DH) return RatingMath.Clamp(Bat.OffenseScore);
        int penalty = PositionInfo.OutOfPositionPenalty(Position, at);
        int defense = RatingMath.Clamp(Bat.Defense - penalty);
        double weight = PositionInfo.DefenseWeight(at);
        // Offense and penalised defense are averaged with defense weighted 0.35 × position weight,
        // then the penalty is subtracted once more; e.g. offense 60, defense 80, weight 1, penalty
        // 0 gives (60 + 28) / 1.35 ≈ 65.2.
        return RatingMath.Clamp((Bat.OffenseScore + defense * 0.35 * weight) / (1.0 + 0.35 * weight) - penalty * 0.35);
    }

    public PitcherRole PreferredRole => Pitch == null
        ? PitcherRole.Reliever
        : Pitch.Stamina >= 50 ? PitcherRole.Starter : PitcherRole.Reliever;
}
