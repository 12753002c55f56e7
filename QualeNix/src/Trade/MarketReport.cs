using QualeNix.Models;

namespace QualeNix.Trade;

/// <summary>
/// Lo que ha pasado en el mercado de agentes libres fuera de la temporada: quién ha renovado,
/// quién se ha ido, quién ha firmado con otro equipo y de cuál venía. Lo pinta la pestaña de
/// mercado.
///
/// TeamOf guarda el equipo de cada jugador por id, porque el simulador mueve a los jugadores
/// antes de que la pestaña los lea.
/// </summary>
public sealed class MarketReport
{
    public List<Player> Renewed { get; } = [];
    public List<Player> Departed { get; } = [];
    public List<(Player Player, Team To)> Signed { get; } = [];
    /// <summary>
    /// Maps player id to team id as the simulator found it before moving the players.
    /// </summary>
    public Dictionary<int, int> TeamOf { get; } = [];
}
