using Godot;
using static Godot.HorizontalAlignment;
using QualeNix.Models; using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>Hueco del All Star en medio de la tabla. La fila canónica decide los anchos
/// (a Godot no se le manda columnas aparte), y aquí la raya roja baja del rótulo a los datos.</summary>
public partial class AllStarColumn : VBoxContainer
{
    private readonly float _marginX;

    public AllStarColumn(float marginX)
    {
        _marginX = marginX;
        AddThemeConstantOverride("separation", 0);
        // The divider depends on the current height, so it is redrawn on every resize.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        // A zero or negative margin draws no divider.
        if (_marginX > 0)
            DrawRect(new Rect2(_marginX, 0, 1.5f, Size.Y), Palette.RedSoft);
    }
}
