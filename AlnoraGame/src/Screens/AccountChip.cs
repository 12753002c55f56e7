using Godot;
using QualeNix.Online;
using Alnora.Game.Online;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// La cuenta en línea, flotando sobre el cartel del título.
///
/// Dos caras: sin sesión, un hueco troquelado con «ENTRAR ›» que se enciende al enfocarlo; con
/// sesión, la carta del socio con la celda de su equipo, su nombre y un punto de avisos.
/// </summary>
public partial class AccountChip : FocusCard
{
    /// <summary>Ancho con sesión, ancho sin ella, alto y ancho de la celda del equipo.</summary>
    public const float WIn = 230f, WOut = 190f, H = 56f, Cell = 54f;

    /// <summary>Si está puesto, <see cref="Now"/> lo devuelve en lugar del estado en línea.</summary>
    public static State? Mock;

    public readonly record struct State(bool Known, bool SignedIn, string Username, string? Team, bool Verified, int Notices);

    public static State Now()
    {
        // A set Mock wins over the live client state completely.
        if (Mock is { } m) return m;
        var s = OnlineClient.Session;
        // Username falls back to "" so the upper-casing in Apply never sees null.
        return new State(OnlineClient.Booted, s != null, s?.Username ?? "",
            OnlineClient.Profile?.FavoriteTeam, OnlineClient.EmailVerified, OnlineClient.Notices);
    }

    private readonly CellDraw _cell = new();
    private readonly Label _name, _sub, _enter, _enterSub;
    private readonly PanelContainer _tab;
    private readonly Panel _dot;
    private readonly Label _dotNum;

    private State _st;
    private float _right, _top;
    private float _e;                       // el paso del foco, de 0 a 1
    private ArtGate? _gate;                 // el escudo de esta cuenta, yendo a por él

    public AccountChip()
    {
        _name  = UiKit.Label("", 22, Colors.White, Fonts.Display);
        _sub   = UiKit.Label("SOCIO EN LÍNEA", 11, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 1));
        _enter = UiKit.Label("ENTRAR ›", 24, Colors.White, Fonts.Display);
        _enterSub = UiKit.Label("tu cuenta en línea", 11, new Color(Palette.OnInk, 0.7f), Fonts.Mono);

        _tab  = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, ZIndex = 2 };
        _dot  = new Panel { MouseFilter = MouseFilterEnum.Ignore, ZIndex = 3 };
        _dotNum = UiKit.Label("", 14, Palette.Card, Fonts.Display, HorizontalAlignment.Center);

        // La prensa del afiche: la sombra pasa al rojo y se alarga al enfocar, y la carta sube seis.
        Face = FaceFocus = Palette.Card;
        Border = Palette.Ink;
        BorderW = 2;
        Radius = 5;
        Shadow = new Color(0, 0, 0, 0.35f);
        ShadowFocus = Palette.Red;
        ShadowAt = new Vector2(3, 3);
        ShadowFocusAt = new Vector2(6, 7);
        LiftBy = new Vector2(0, -6);

        Size = new Vector2(WIn, H);

        _cell.Position = new Vector2(2, 2);
        _cell.Size = new Vector2(Cell, 52);
        AddChild(_cell);

        _name.ClipText = true;
        _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _name.SelfModulate = Palette.Ink;
        _name.Position = new Vector2(68, 6);
        _name.Size = new Vector2(150, 26);
        _sub.Position = new Vector2(68, 33);
        _sub.Size = new Vector2(150, 16);
        AddChild(_name); AddChild(_sub);

        _enter.SelfModulate = Palette.OnInk;
        _enter.Position = new Vector2(58, 6);
        _enter.Size = new Vector2(126, 28);
        _enterSub.Position = new Vector2(58, 33);
        _enterSub.Size = new Vector2(126, 16);
        AddChild(_enter); AddChild(_enterSub);

        // La lengüeta «ENTER ›»: una pestaña roja abierta por abajo.
        var tabBox = ThemeFactory.Box(Palette.Red, Palette.Ink, 2, 4, 8, 2);
        tabBox.BorderWidthBottom = 0;
        tabBox.CornerRadiusBottomLeft = tabBox.CornerRadiusBottomRight = 0;
        _tab.AddThemeStyleboxOverride("panel", tabBox);
        _tab.AddChild(UiKit.Label("ENTER ›", 13, Palette.Card, Fonts.Spaced(Fonts.Display, 1)));
        AddChild(_tab);
        // Size the tab once from its content, after the label is attached, so the minimum size
        // includes it.
        _tab.Size = _tab.GetCombinedMinimumSize();

        // El punto de avisos: un círculo rojo con el número centrado.
        _dot.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Paper, 2, 11));
        _dot.Size = new Vector2(22, 22);
        _dotNum.VerticalAlignment = VerticalAlignment.Center;
        _dotNum.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _dot.AddChild(_dotNum);
        AddChild(_dot);

        Changed = OnFocusStep;
        PosterFocus.IgnoreMouse(this);
        Apply(Now());
    }

    /// <summary>Escucha los cambios de cuenta y de avisos, y se pone al día al entrar.</summary>
    public override void _EnterTree()
    {
        OnlineClient.AccountChanged += Refresh;
        OnlineClient.NoticesChanged += Refresh;
        // Refresh on entry because the state may have changed while the card was outside the tree
        // and not listening.
        Refresh();
    }

    public override void _ExitTree()
    {
        OnlineClient.AccountChanged -= Refresh;
        OnlineClient.NoticesChanged -= Refresh;
        // Unsubscribe with the same handlers added on entry, so a card removed from the tree stops
        // receiving account events.
        base._ExitTree();
    }

    /// <summary>Esquina superior derecha. Se ancla al borde derecho, que es el que no cambia entre
    /// los dos anchos.</summary>
    public void PlaceRight(float right, float top)
    {
        _right = right; _top = top;
        Place(new Vector2(right - Size.X, top), Size);
    }

    public void Refresh() => Apply(Now());

    private void Apply(State st)
    {
        _st = st;
        // While the online client has not booted, the card is hidden but still sized and filled
        // in, so it is ready once Known turns true.
        Visible = st.Known;
        bool on = st.SignedIn;
        Size = new Vector2(on ? WIn : WOut, H);
        // Re-anchor from the stored right edge so a width change (230 ↔ 190) keeps the right side
        // fixed. _right stays 0 until PlaceRight runs, so before that the card keeps its own
        // position.
        if (_right > 0f) Place(new Vector2(_right - Size.X, _top), Size);

        _cell.Visible = _name.Visible = _sub.Visible = on;
        _enter.Visible = _enterSub.Visible = !on;
        _name.Text = st.Username.ToUpperInvariant();
        // Un correo sin confirmar no es cuenta entera: el subtítulo lo dice en rojo.
        _sub.Text = st.Verified ? "SOCIO EN LÍNEA" : "VERIFICA TU CORREO";
        _sub.AddThemeColorOverride("font_color", st.Verified ? Palette.InkSoft : Palette.Red);

        // El punto: «!» si falta verificar el correo, si no los avisos sin leer (9+ como tope).
        int notices = on && st.Verified ? st.Notices : 0;
        _dot.Visible = on && (!st.Verified || notices > 0);
        // Counts above 9 collapse to "9+", so 12 notices show "9+" and 3 show "3".
        _dotNum.Text = !st.Verified ? "!" : notices > 9 ? "9+" : notices.ToString();
        // Sits 13 units in from the right edge and 9 above the top. With sessions that is x = 217,
        // and it follows the width because Size was set first.
        _dot.Position = new Vector2(Size.X - 13, -9);

        _cell.Set(on ? st.Team : null);
        if (on && st.Team is { } tm && !Art.IsLoaded(Art.CapMarkPath(tm))) Bring(tm);
        // Replays the current focus step so the new width and face pick up the focus visuals
        // without waiting for the next focus change.
        OnFocusStep(_e);
        QueueRedraw();
    }

    /// <summary>
    /// El paso del foco (0 a 1): lo guarda para el dibujo sin sesión, baja la lengüeta «ENTER ›»
    /// sobre el borde de arriba y enciende el «ENTRAR ›».
    /// </summary>
    private void OnFocusStep(float e)
    {
        _e = e;
        Vector2 tab = _tab.Size;
        // With e = 0 the tab sits 8 lower, hidden behind the card and transparent; with e = 1 its
        // open bottom rests on the card's top edge, 12 in from the left.
        _tab.Position = new Vector2(12, -tab.Y + 8 * (1 - e));
        _tab.Modulate = new Color(1, 1, 1, e);
        _enter.SelfModulate = Palette.OnInk.Lerp(Colors.White, e);
        QueueRedraw();
    }

    /// <summary>
    /// Pide el escudo del equipo de la cuenta, con una sola espera a la vez (cinco segundos). Si
    /// llegó, la celda lo pinta; si no y el equipo sigue siendo el de la cuenta, lo vuelve a pedir.
    /// </summary>
    private void Bring(string team)
    {
        // Only one wait at a time. A second call while a gate is pending, or any call while out of
        // the tree, does nothing; Apply calls this again on its next refresh if the art is still
        // missing.
        if (_gate != null || !IsInsideTree()) return;
        Art.Request(Art.CapMarkPath(team));
        _gate = new ArtGate(delegate
        {
            // Clear _gate before anything else, so the Bring call below sees no pending gate and
            // can start a new one.
            var g = _gate; _gate = null; g?.QueueFree();
            if (Art.IsLoaded(Art.CapMarkPath(team))) _cell.Set(team);
            else if (_st.Team == team) Bring(team);   // No llegó y aún es tuyo.
        }, 5);
        AddChild(_gate);
    }

    public override void _Draw()
    {
        // Signed-out mode draws its own face below. The base card drawing is only used with a
        // session.
        if (_st.SignedIn) { base._Draw(); return; }    // Con sesión, la carta normal.
        float e = _e;
        var box = new Rect2(Vector2.Zero, Size);

        // Below 0.01 focus the red shadow and ink fill are skipped, leaving the dashed outline on
        // the bare background.
        if (e > 0.01f)                                  // Sombra roja que crece con el foco, y fondo de tinta.
        {
            var red = ThemeFactory.BoxCached(new Color(Palette.Red, e), null, 0, 5);
            // The shadow offset scales with focus: at e = 0.5 it sits at (3, 3.5), and at full
            // focus at (6, 7), matching ShadowFocusAt.
            DrawStyleBox(red, new Rect2(new Vector2(6, 7) * e, Size));
            DrawStyleBox(ThemeFactory.BoxCached(Palette.Ink, null, 0, 5), box);
        }

        Color dash = new(Palette.OnInk, 0.75f + 0.25f * e), ghost = new(Palette.OnInk, 0.6f);
        // Past half focus the dashed border becomes a solid one, and the dash alpha rises from
        // 0.75 to 1 as focus grows.
        if (e > 0.5f) DrawStyleBox(ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.OnInk, 2, 5), box);
        else Dashed(new Rect2(1, 1, Size.X - 2, Size.Y - 2), dash, 2, 6);

        // El troquelado: el hueco de la celda, en línea discontinua.
        Dashed(new Rect2(10, 8, 36, 40), ghost, 2, 5);
    }

    /// <summary>Línea discontinua por los cuatro lados de <paramref name="r"/>.</summary>
    private void Dashed(Rect2 r, Color c, float w, float dash)
    {
        Vector2 a = r.Position, b = r.End;
        DrawDashedLine(a, new Vector2(b.X, a.Y), c, w, dash);
        DrawDashedLine(new Vector2(b.X, a.Y), b, c, w, dash);
        DrawDashedLine(b, new Vector2(a.X, b.Y), c, w, dash);
        DrawDashedLine(new Vector2(a.X, b.Y), a, c, w, dash);
    }

    /// <summary>La celda del equipo del socio; sin equipo o sin su arte, un hueco discontinuo.</summary>
    private sealed partial class CellDraw : Control
    {
        private string? _team;

        public CellDraw() => MouseFilter = MouseFilterEnum.Ignore;

        public void Set(string? team) { _team = team; QueueRedraw(); }

        public override void _Draw()
        {
            Vector2 s = Size;
            // With no team, or a team missing from Art.Teams, a dashed placeholder is drawn
            // instead of the crest.
            if (_team is not { } t || !Art.Teams.TryGetValue(t, out var ta))
            {
                DrawRect(new Rect2(Vector2.Zero, s), Palette.PaperDark);
                Color c = new(Palette.Ink, 0.45f);
                var f = new Rect2(12, 9, s.X - 24, s.Y - 18);
                DrawDashedLine(f.Position, new Vector2(f.End.X, f.Position.Y), c, 2, 4);
                DrawDashedLine(new Vector2(f.End.X, f.Position.Y), f.End, c, 2, 4);
                DrawDashedLine(f.End, new Vector2(f.Position.X, f.End.Y), c, 2, 4);
                DrawDashedLine(new Vector2(f.Position.X, f.End.Y), f.Position, c, 2, 4);
            }
            else
            {
                AccountArt.TeamCell(this, new Rect2(Vector2.Zero, s), t, Color.FromHtml(ta.Bleed),
                    5f, 40f, 1f);
            }
            // The right-hand divider is drawn in both cases, just outside the cell width, at x =
            // Cell.
            DrawRect(new Rect2(s.X, 0, 2, s.Y), Palette.Ink);   // El filo derecho de la celda.
        }
    }
}
