using QualeNix.Models;
using QualeNix.Sim;

namespace QualeNix.Season;

/// <summary>Picks del Juego de Estrellas para una liga cargada.</summary>
public sealed class AllStarState
{
    public int Season { get; set; }
    public int Jornada { get; set; }
    public int HostTeamId { get; set; }
    public Zone HomeZone { get; set; } = Zone.Occidental;   // sede Occidente por defecto
    public AllStarRoster Occidente { get; set; } = new() { Zone = Zone.Occidental };
    public AllStarRoster Oriente { get; set; } = new() { Zone = Zone.Oriental };
    public AllStarResult? Result { get; set; }
    public bool Done => Result != null;

    /// <summary>
    /// Any zone other than Occidental maps to the east roster.
    /// </summary>
    public AllStarRoster Of(Zone z) => z == Zone.Occidental ? Occidente : Oriente;

    public IEnumerable<AllStarPick> AllPicks => Occidente.Picks.Concat(Oriente.Picks);

    /// <summary>
    /// If a player appears on both rosters, the west pick wins.
    /// </summary>
    public AllStarPick? PickOf(int playerId) => AllPicks.FirstOrDefault(p => p.PlayerId == playerId);

    /// <summary>
    /// Returns an empty list until a result exists. Each line pairs a pick with its roster's zone,
    /// west first, then east, in pick order.
    /// </summary>
    public List<AllStarPlayerLine> Lines() => Result == null
        ? new List<AllStarPlayerLine>()
        : new[] { Occidente, Oriente }.SelectMany(r => r.Picks.Select(k =>
            new AllStarPlayerLine(k, r.Zone, Result.BattingOf(k.PlayerId), Result.PitchingOf(k.PlayerId)))).ToList();

    /// <summary>
    /// Rebuilds the whole list on every call, so repeated lookups repeat the work. Returns null
    /// before a result exists or for a player with no pick.
    /// </summary>
    public AllStarPlayerLine? LineOf(int playerId) => Lines().FirstOrDefault(l => l.Pick.PlayerId == playerId);
}

/// <summary>Un partido del Juego de Estrellas sobre el <see cref="League"/> principal,
/// con su parque y su entorno de simulación.</summary>
public sealed record AllStarGame(League League, ScheduledGame Game, string ParkAbbr, int HostTeamId, SimEnvironment Env)
{
    public Team Home => League.Team(Game.HomeId);
    public Team Away => League.Team(Game.AwayId);
}
