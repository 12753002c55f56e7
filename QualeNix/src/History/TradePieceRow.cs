using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.History;

/// <summary>Una pieza de un traspaso — un jugador o una selección de draft — con el equipo que la cede y el que la recibe.</summary>
public sealed record TradePieceRow(
    int FromTeamId, int ToTeamId,
    // Jugador cedido; si es null, la pieza es una selección de draft
    int? PlayerId,
    int? PickYear, int? PickRound, int? PickTeamId,
    string Label)
{
    /// <summary>
    /// Having no player is what marks a piece as a draft pick; the pick fields are not checked, so
    /// a piece with neither is still counted as a pick.
    /// </summary>
    public bool IsPick => PlayerId == null;

    /// <summary>Temporada del juego que corresponde al año de la selección; null si la pieza no tiene año.</summary>
    public int? PickSeason => PickYear is { } y ? Career.SeasonNumberFor(y) : null;
}
