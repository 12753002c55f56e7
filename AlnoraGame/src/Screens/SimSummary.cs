using System.Collections.Generic;
using Godot;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// El resumen de un avance: título, cuenta, los partidos propios, la tabla y las figuras.
public sealed class SimSummary
{
    public ArtGate Gate;
    public string Title = "";
    public string Count = "";
    public string TableTitle = "";
    /// <summary>
    /// Each entry pairs a string label with one of the player's games.
    /// </summary>
    public List<(string, PlateGame)> Mine = new();
    public List<TableLine> Table = new();
    public List<Star> Stars = new();

    /// <summary>
    /// Me flags the player's row; MoveColor goes with the Move text.
    /// </summary>
    public sealed record TableLine(string Coin, string Abbr, string Record, string Behind, string Move, Color MoveColor, bool Me);

    public sealed record Star(PortraitSlot Slot, string Logo, string Name, string Tag, string Line);
}
