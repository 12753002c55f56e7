using System;
using Godot;
using QualeNix.Awards;
using QualeNix.Models;

namespace Alnora.Game.Ui;

/// <summary>
/// Las piezas nativas de los Premios, separadas de PremiosScreen, que queda como orquestante:
/// etiquetas, escudos, la plaqueta de movimiento, la chapa de plata y la caja de fila.
/// </summary>
public static class PremiosUi
{
    // La plata del torneo (premiosFx.js).
    public static readonly Color Silver = Color.FromHtml("#D3D5DB");
    public static readonly Color SilverEdge = Color.FromHtml("#8D93A6");

    // El gris de la plaqueta cuando no hay movimiento.
    public static readonly Color Grey = Color.FromHtml("#8A8FA6");

    // La etiqueta de la plaqueta del jugador (premiosFx.js `lab/ell`).
    public static Label Lab(string text, int size = 14, Color? color = null)
    {
        Label l = UiKit.Label(text.ToUpperInvariant(), size, color ?? Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 1));
        // Labels ignore the mouse so the click falls through to the row underneath.
        l.MouseFilter = Control.MouseFilterEnum.Ignore; // el clic va a la fila
        return l;
    }

    // Truncar con "…" al ancho que deja la plaqueta (`ell`).
    public static Label Ell(Label l)
    {
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        l.ClipText = true;
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // With ExpandFill, this small minimum lets the label shrink below its text width so the
        // ellipsis can appear.
        l.CustomMinimumSize = new Vector2(20, 0);
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        return l;
    }

    // El escudo: se encoge a su altura y se centra.
    public static TextureRect Logo(string abbr, float height)
    {
        TextureRect lg = Art.Picture(Art.Logo(abbr), height);
        lg.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        lg.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        return lg;
    }

    // El medallón chico: `svg(...,{w,h})` del rank/stats — cabe en w×h, y se centra.
    public static TextureRect LogoFit(string abbr, float w, float h)
    {
        TextureRect lg = Art.Picture(Art.Logo(abbr), h, w);
        lg.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        lg.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        return lg;
    }

    // La plaqueta de movimiento: "NUEVO" negro (primera jornada), si no ↑N/↓N/= (premiosFx.js
    // `movePill`).
    public static Control Move(RaceEntry e, int size = 12)
    {
        if (e.Move == RaceMove.New)
        {
            PanelContainer nuevo = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            nuevo.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 2, 4));
            // The label is two points smaller than the arrows but never below 9: size 12 gives 10,
            // and size 10 gives 9.
            nuevo.AddChild(UiKit.Label("NUEVO", Math.Max(9, size - 2), Palette.OnInk, Fonts.DisplayBold));
            return nuevo;
        }
        (string text, Color c) = e.Move switch
        {
            RaceMove.Up => ($"↑{Math.Max(1, e.MoveBy)}", Palette.Green),
            RaceMove.Down => ($"↓{Math.Max(1, -e.MoveBy)}", Palette.Red),
            _ => ("=", Grey),
        };
        Control l = UiKit.Label(text, size, c, Fonts.MonoSemi);
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        return l;
    }

    // La chapa "PLATA" de la fila de posición.
    public static Control Plata(int size = 10)
    {
        PanelContainer s = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        s.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Silver, Palette.Ink, 1, 2, 4));
        s.AddChild(UiKit.Label("PLATA", size, Palette.Ink, Fonts.Display));
        return s;
    }

    // "38 ptos" → "38" + "ptos" (premiosFx.js `splitScore`). El separador se descarta.
    public static (string num, string mid) SplitScore(string text)
    {
        // Only the first space splits: "38 ptos" gives ("38", "ptos"), "1 a 2" gives ("1", "a 2"),
        // and text with no space gives (text, "").
        int i = text.IndexOf(' ');
        return i < 0 ? (text, "") : (text[..i], text[(i + 1)..]);
    }

    // La caja de la fila del Premiado — rows.js `box(mine, true, hasOutcome)`.
    private static readonly System.Collections.Generic.Dictionary<(bool mine, bool alt, bool focused, int padH, int padV), StyleBoxFlat> RowBoxes = new();

    public static StyleBoxFlat RowBox(bool mine, bool alt, bool focused, int padH = 8, int padV = 2)
    {
        // Boxes are cached and shared by every row with the same key, so a caller must never
        // mutate the returned box, or every matching row changes with it. The background depends
        // only on mine and alt, both of which are in the key.
        Color bg = mine ? Palette.Highlight : alt ? Palette.RowAlt : Palette.Card;
        var key = (mine, alt, focused, padH, padV);
        if (!RowBoxes.TryGetValue(key, out StyleBoxFlat sb))
        {
            sb = ThemeFactory.Box(bg, mine ? Palette.Red : Palette.Ink, focused ? 2 : 0, 0,
                padH, padV, 0);
            if (mine)
            {
                sb.BorderWidthLeft = 4; // destaque lateral de 4px
            }
            RowBoxes[key] = sb;
        }
        return sb;
    }
}

/// <summary>
/// La celda del retrato: reserva el hueco enseguida y el jugador entra cuando se llama a Fill.
/// </summary>
public partial class PortraitSlot : Control
{
    private readonly Team _team;
    private readonly int _playerId;
    private readonly bool _bust;
    private readonly float _height;
    private Portrait _portrait;

    public int PlayerId => _playerId;

    public PortraitSlot(Team team, int playerId, bool bust, float height, float? slotHeight = null)
    {
        _team = team;
        _playerId = playerId;
        _bust = bust;
        _height = height;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        // The slot is wider than it is tall: for a height of 60, a bust gets ceil(80.4) = 81 px
        // and a plain portrait gets 66 px. The slot height defaults to the portrait height.
        CustomMinimumSize = new Vector2(MathF.Ceiling(height * (bust ? 1.34f : 1.1f)), slotHeight ?? height);
        ArtGate.Face(team, playerId); // se pide antes de Fill
        // Each resize re-places the portrait; before Fill, Place returns early.
        Resized += Place;
    }

    public void Fill()
    {
        // Fill is idempotent, so a second call never adds a second portrait.
        if (_portrait != null) { return; }
        _portrait = new Portrait(_team, _playerId, _bust, _height);
        AddChild(_portrait);
        Place();
    }

    private void Place()
    {
        if (_portrait == null) { return; }
        Vector2 s = _portrait.CustomMinimumSize;
        _portrait.Size = s;
        // The portrait is centred horizontally and pinned to the bottom. For example, an 80 px
        // slot holding a 60 px portrait puts it at x = 10. ClipContents crops any overflow at the
        // top.
        _portrait.Position = new Vector2(MathF.Round((Size.X - s.X) / 2f), Size.Y - s.Y);
    }
}

/// <summary>
/// El recuadro de líneas discontinuas, tintado con Ink.
/// </summary>
public partial class DashedBox : Control
{
    public Color Ink = new Color(0.11f, 0.14f, 0.25f, 0.28f);

    public DashedBox()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Without this, the frame would keep the size it had at its last draw.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        // The rect is inset by 1 px on every side so the 2 px line, which is centred on the edge,
        // stays inside the control.
        var r = new Rect2(Vector2.One, Size - Vector2.One * 2);
        DrawDashedLine(r.Position, new Vector2(r.End.X, r.Position.Y), Ink, 2, 7);
        DrawDashedLine(new Vector2(r.End.X, r.Position.Y), r.End, Ink, 2, 7);
        DrawDashedLine(r.End, new Vector2(r.Position.X, r.End.Y), Ink, 2, 7);
        DrawDashedLine(new Vector2(r.Position.X, r.End.Y), r.Position, Ink, 2, 7);
    }
}

/// <summary>
/// La fila de entrada del Premiado: la caja con el foco se intercambia en lugar de tocarse;
/// el clic o ui_accept llevan al jugador.
/// </summary>
public partial class EntryRow : PanelContainer
{
    private readonly StyleBoxFlat _normal;
    private readonly StyleBoxFlat _focus;

    public EntryRow(StyleBoxFlat normal, StyleBoxFlat focus, System.Action open)
    {
        _normal = normal;
        _focus = focus;

        FocusMode = FocusModeEnum.All;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        AddThemeStyleboxOverride("panel", normal);

        // The focused box is swapped in rather than edited, so the shared cached boxes from RowBox
        // stay untouched.
        FocusEntered += () => AddThemeStyleboxOverride("panel", focus);
        FocusExited += () => AddThemeStyleboxOverride("panel", normal);

        _open = open;
    }

    private readonly System.Action _open;

    public override void _GuiInput(InputEvent e)
    {
        // This fires on press, not release, and only for the left button. AcceptEvent stops the
        // event from also reaching parent controls.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            _open();
            AcceptEvent();
        }
        else if (e.IsActionPressed("ui_accept"))
        {
            _open();
            AcceptEvent();
        }
    }
}

/// <summary>
/// Contenedor de un solo hijo que lo coloca desplazado por Offset, para animar entradas.
/// </summary>
public partial class Slide : Container
{
    private Vector2 _offset;

    public Slide(Control child)
    {
        MouseFilter = MouseFilterEnum.Pass;
        // The child's size flags are copied so wrapping it in Slide does not change how the parent
        // container lays it out.
        SizeFlagsHorizontal = child.SizeFlagsHorizontal;
        SizeFlagsVertical = child.SizeFlagsVertical;
        SizeFlagsStretchRatio = child.SizeFlagsStretchRatio;
        AddChild(child);
    }

    public Vector2 Offset
    {
        get => _offset;
        // QueueSort re-runs the sort notification so the new offset is applied on the next layout
        // pass.
        set { _offset = value; QueueSort(); }
    }

    public void SetOffsetX(float x) => Offset = new Vector2(x, _offset.Y);
    public void SetOffsetY(float y) => Offset = new Vector2(_offset.X, y);

    public override Vector2 _GetMinimumSize()
    {
        // The minimum size ignores Offset, so animating the offset never reflows the surrounding
        // layout.
        if (GetChildCount() > 0 && GetChild(0) is Control c)
        {
            return c.GetCombinedMinimumSize();
        }
        return Vector2.Zero;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationSortChildren)
        {
            if (GetChildCount() > 0 && GetChild(0) is Control child)
            {
                // The child keeps the full Size and is only shifted by the offset, so it may draw
                // outside this container.
                FitChildInRect(child, new Rect2(_offset, Size));
            }
        }
    }
}
