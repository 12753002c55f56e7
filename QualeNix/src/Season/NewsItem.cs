using QualeNix.Awards;
using QualeNix.Development;
using QualeNix.Models;

namespace QualeNix.Season;

/// <summary>
/// Una noticia de la liga.
/// </summary>
/// <remarks>Datos planos: sobreviven a la ida y vuelta de JSON.</remarks>
public sealed class NewsItem
{
    public int Id { get; set; }
    public int Jornada { get; set; }
    public SeasonPhase Phase { get; set; }
    public string Category { get; set; } = "LIGA";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public int? GameId { get; set; }
    public bool Read { get; set; }

    /// <summary>Las de un equipo solo las ve ese equipo. Null = a todos.</summary>
    public int? TeamId { get; set; }

    /// <summary>Los equipos que ya la leyeron.</summary>
    public List<int> ReadBy { get; set; } = new();

    /// <summary>
    /// A null TeamId makes the item visible to every team.
    /// </summary>
    public bool VisibleTo(int teamId) => TeamId is null || TeamId == teamId;
    /// <summary>
    /// The shared Read flag marks the item as read for every team, whatever ReadBy holds.
    /// </summary>
    public bool IsReadBy(int teamId) => Read || ReadBy.Contains(teamId);
    /// <summary>
    /// The check keeps each team at most once in ReadBy.
    /// </summary>
    public void MarkRead(int teamId) { if (!IsReadBy(teamId)) ReadBy.Add(teamId); }
}

/// <summary>
/// Estado de carrera serializable: calendario, series, noticias, mercado y premios.
/// </summary>
/// <remarks>Sin campos calculados: sobrevive a la ida y vuelta de JSON.</remarks>
public sealed class CareerState
{
    public int SeasonNumber { get; set; }

    public string Name { get; set; } = "";
    public int Year { get; set; }
    public int Jornada { get; set; }
    public SeasonPhase Phase { get; set; }

    /// <summary>Equipo del usuario.</summary>
    public int UserTeamId { get; set; }

    /// <summary>Todos los equipos humanos (multi-manager).</summary>
    public List<int> HumanTeamIds { get; set; } = new();

    public bool Online { get; set; }

    public int? CommissionerTeamId { get; set; }

    /// <summary>
    /// Each id counter starts at 1, so 0 is never issued as a game, series or news id.
    /// </summary>
    public int NextGameId { get; set; } = 1;
    public int NextSeriesId { get; set; } = 1;
    public int NextNewsId { get; set; } = 1;

    public List<ScheduledGame> Schedule { get; set; } = new();
    public List<PlayoffSeries> Series { get; set; } = new();
    public List<NewsItem> News { get; set; } = new();
    public TradeState Trades { get; set; } = new();
    /// <summary>
    /// The generator state is saved here so a reloaded career goes on with the same random
    /// sequence.
    /// </summary>
    public ulong RngState { get; set; }

    /// <summary>Campeón de la temporada. Null = aún no hay.</summary>
    public int? ChampionId { get; set; }

    /// <summary>Subcampeón de la temporada.</summary>
    public int? RunnerUpId { get; set; }

    /// <summary>El draft amateur. Null = aún no hubo.</summary>
    public DraftState? Draft { get; set; }

    public AwardRaceState? Races { get; set; }

    public AllStarState? AllStar { get; set; }

    public Sub23State? Sub23 { get; set; }

    /// <summary>
    /// Las rivalidades entre parejas de equipos. Clave <c>"a-b"</c>.
    /// </summary>
    public Dictionary<string, RivalryPair> Rivalries { get; set; } = new();
}
