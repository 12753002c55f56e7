using System.Collections.Generic;

namespace Alnora.Game.Screens.Calendar;

/// <summary>Una serie (regular o playoff) en la forma que dibuja el calendario,
/// resuelta a la temporada: datos, derivación, lado y mitad.</summary>
internal sealed class CalSeries
{
    public int Index;
    /// <summary>Rival.</summary>
    public int OppId;
    /// <summary>
    /// Left/right follow away/home, independent of which side is the user's team.
    /// </summary>
    public int LeftId;        // lado izquierdo (away)
    public int RightId;       // lado derecho   (home)
    public int J1;            // jornada base ida
    public int J2;            // jornada base vuelta
    /// <summary>
    /// W and L count from the user's side, not the left or right team's.
    /// </summary>
    public int W;             // victorias USUARIO
    public int L;             // derrotas USUARIO
    public bool Playoff;
    public bool UserHome;
    public bool Done;
    public bool Now;
    public bool Future;
    public string RoundName = "";
    /// <summary>
    /// Read-only reference; the list is filled in place, never replaced.
    /// </summary>
    public readonly List<CalGame> Games = new();
}
