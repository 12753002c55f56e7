using Godot;

namespace Alnora.Game.Duel;

/// <summary>One tribune bay, positioned by its span. A record, for value equality; see <c>TowerSpec</c>.</summary>
public sealed record StandSector(
    float From, float To, float Depth, float Roof,
    Color RoofCol, Color Bench, Color Fascia,
    bool Eye, bool Solar,
    Color? Bench2 = null, float Split = 0.5f,
    Color? Facade = null, float FacadePanels = 0.0f, Color? FacadePanelCol = null,
    Color? BlockCol = null, int BlockN = 2, float BlockW = 1.0f, Color? BlockStairs = null,
    bool Concrete = false);
