using QualeNix.Models;
using QualeNix.Season;

namespace Alnora.Game.Screens.Calendar;

/// <summary>Un partido en la forma que pinta el calendario: jornada absoluta,
/// away/home, ganador con runs reales, más lo derivado (Figura, duelo de
/// lanzadores).</summary>
internal sealed class CalGame
{
    public ScheduledGame Game;          // id real (close/view)
    public int Number;                  // número dentro de la serie
    public int Jornada;                 // jornada (real o inyectada)
    public int AwayId, HomeId;
    public bool Played;                 // hay ganador
    /// <summary>
    /// Meaningful only when Played is true.
    /// </summary>
    public bool Win;                    // gana el usuario (winner == equipo)
    public bool Now;                    // pendiente + equipo del usuario
    public bool UserHome;
    public int Rf, Ra;                  // runs a favor / en contra
    public Figura Fig;                  // derivada del juego real
    /// <summary>
    /// Null when the game has no winning or losing pitcher recorded.
    /// </summary>
    public int? WinP, LossP;            // ganador/perdedor 1–2
    public ProbableStart? AwayStart, HomeStart;
    /// <summary>
    /// -1 when no ScheduledGame is attached, such as an injected jornada.
    /// </summary>
    public int Id => Game?.Id ?? -1;
}
