namespace Alnora.Game.Screens.Calendar;

/// <summary>Líneas de estado de un equipo: récord + rank, racha, L10, H/A,
/// destacado y lesionado.</summary>
internal sealed class CalTeamLine
{
    /// <summary>
    /// Record holds the combined record and rank text; Rank is kept separately.
    /// </summary>
    public string Record = "";      // "25–27 · #4 AL Central"
    public string Rank = "";
    public string Streak = "-";     // "W2"/"L3"/"-"
    public bool StreakWin;
    public string L10 = "0-0";
    public string HomeRec = "0-0";
    public string AwayRec = "0-0";
    /// <summary>
    /// -1 means no highlighted or injured player; the matching name fields stay empty then.
    /// </summary>
    public int HotId = -1;
    public string HotName = "";
    public string HotAvg = "";
    public int InjId = -1;
    public string InjName = "";
    public string InjBack = "";
}
