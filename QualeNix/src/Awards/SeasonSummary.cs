using QualeNix.Season;

namespace QualeNix.Awards;

/// <summary>Un premio del cuadro de honor de la temporada.</summary>
public sealed class AwardEntry
{
    /// <summary>
    /// This is the award name shown in the season's honour roll.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>La cifra, preformateada en el formato de su tipo ("(32 HR)", "(.309 BA)", "(1.031 OPS)").</summary>
    public string Detail { get; set; } = "";
    /// <summary>
    /// The player and team identify who won the award. The figure comes only as preformatted text
    /// in Detail.
    /// </summary>
    public int PlayerId { get; set; }
    public int TeamId { get; set; }
}

/// <summary>La temporada, resumida: campeones, cuadro de honor y clasificación final.</summary>
public sealed class SeasonSummary
{
    public int Season { get; set; }
    public int Year { get; set; }
    /// <summary>
    /// ChampionId is nullable and is left null when there is no champion to record.
    /// </summary>
    public int? ChampionId { get; set; }
    public int? RunnerUpId { get; set; }
    /// <summary>Campeón y finalista de la categoría sub-23, aparte de la general.</summary>
    public int? Sub23ChampionId { get; set; }
    public int? Sub23RunnerUpId { get; set; }
    /// <summary>
    /// AllStar is nullable, so the summary can exist without an all-star state.
    /// </summary>
    public AllStarState? AllStar { get; set; }
    /// <summary>
    /// Awards are kept in list order. Nothing here sorts them or prevents duplicates.
    /// </summary>
    public List<AwardEntry> Awards { get; set; } = new();

    /// <summary>La clasificación de fin de temporada, en líneas de texto.</summary>
    public List<string> FinalStandings { get; set; } = new();

    /// <summary>El texto de la final sub-23.</summary>
    public string Sub23Final { get; set; } = "";
}
