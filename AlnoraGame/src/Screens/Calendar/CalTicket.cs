using Godot;

namespace Alnora.Game.Screens.Calendar;

/// <summary>
/// Carta de calendario — el dorso de una entrada del cuaderno hecho tarjeta:
/// marco doble Fraunces-heavy, ROTULAJE ALTO de carpeta que ASOMA por encima
/// del marco (la solapa de la carpeta: centrada, derecha o izquierda), sobre
/// papel y sin sombra — la sombra es el privilegio del Cuaderno. Sin raster.
/// </summary>
internal abstract partial class CalTicket : Control
{
    /// <summary>
    /// TabRoom is the strip above the frame where the folder tab sticks out. Shadow is the margin
    /// kept free at the right and bottom edges.
    /// </summary>
    public const float TabRoom = 24f, Shadow = 4f;

    private static readonly Font TabF = CalDraw.Sp(CalDraw.BC7, 1);
    private readonly string _tab;

    protected CalTicket(string tab)
    {
        _tab = tab;
        // The base ticket ignores the mouse so clicks fall through to the notebook behind it.
        // Subclasses with links override this.
        MouseFilter = MouseFilterEnum.Ignore;
        // The frame is drawn from Size, so any resize has to repaint.
        Resized += QueueRedraw;
    }

    /// <summary>Marco doble, ROTULAJE ALTO de carpeta, sobre papel y SIN SOMBRA.</summary>
    protected Rect2 CardRect =>
        new(0, TabRoom, Size.X - Shadow, Size.Y - TabRoom - Shadow);

    /// <summary>Hueco bajo el rótulo: el aire de la cabeza es el del marco.</summary>
    protected Rect2 Inner => CardRect.Grow(-15);

    public override void _Draw()
    {
        CalDraw.Box(this, CardRect, CalDraw.Card, CalDraw.Ink);
        // The tab is drawn after the box so it overlaps the top frame line rather than hiding
        // under it.
        CalDraw.Tab(this, 15, TabRoom, _tab, CalDraw.Red, CalDraw.Card, TabF, 13);
        DrawContent(Inner);
    }

    protected abstract void DrawContent(Rect2 r);
}
