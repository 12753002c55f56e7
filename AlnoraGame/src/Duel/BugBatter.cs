using QualeNix;
using QualeNix.Models;

namespace Alnora.Game.Duel;

/// <summary>Un bateador del duelo: la plantilla, su equipo y la línea de su alineación en este partido.
/// <c>Order</c> es su puesto en el orden del bate.</summary>
public sealed record BugBatter(Player P, Team T, string Line, int Order = 0);
