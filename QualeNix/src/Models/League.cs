using System.Text.Json.Serialization;
using QualeNix.History;
using QualeNix.Staff;

namespace QualeNix.Models;

/// <summary>
/// Estado COMPLETO de la saga (DECISIONS.md §28): equipos (con plantilla),
/// jugadores y el contador de ids. La "liga" no es estática: vive dentro del
/// grafo que se guarda por slot con un JOIN. No contiene el calendario (§32:
/// `season_schedule`) ni la juventud (§33: `prospect_pool`).
/// </summary>
public sealed class League
{
    /// <summary>Memoria histórica de la saga (§34-35). NO se guarda en el
    /// blob; vive en su tabla vía ISaveStore.</summary>
    [JsonIgnore]
    public HistoryLog? History { get; set; }

    /// <summary>
    /// Not part of the serialized blob; it must be loaded and attached separately, like History.
    /// </summary>
    [JsonIgnore]
    public StaffLeague? Staff { get; set; }

    public List<Team> Teams { get; set; } = new();
    public Dictionary<int, Player> Players { get; set; } = new();
    public int NextPlayerId { get; set; } = 1;  // id de jugador disponible: cantera/reclutas nuevos

    /// <summary>
    /// Throws if no team has this id; callers needing a soft lookup use FirstOrDefault instead.
    /// </summary>
    public Team Team(int id) => Teams.First(t => t.Id == id);
    /// <summary>
    /// Throws KeyNotFoundException for an unknown id.
    /// </summary>
    public Player Player(int id) => Players[id];
    public IEnumerable<Player> ActiveRoster(int teamId) =>
        Players.Values.Where(p => p.TeamId == teamId && p.Status == PlayerStatus.Active);
    public IEnumerable<Player> Cantera(int teamId) =>
        Players.Values.Where(p => p.TeamId == teamId && p.Status == PlayerStatus.Cantera);
    public IEnumerable<Team> ZoneTeams(Zone z) => Teams.Where(t => t.Zone == z);
    /// <summary>Siguiente id de jugador libre (reclutas, etc.).</summary>
    public int AllocateId() => NextPlayerId++;
}
