/*
 * Runs the rookie draft screen, built in one pass by the constructor: a header, a band for the
 * last pick, a clock ticket, the user's pick slots, a strip of upcoming picks (or, online, a live
 * clock band) and a pool table that can be sorted and filtered. Offline, a one-shot timer calls
 * AiPick every AutoSeconds while the user is off the clock and no popup is open. Each pick then
 * runs through OnPicked, AfterPicks, RefreshHeader and ApplyFilter. Online, no local timer runs:
 * server events drive the same refresh path, and the user's own pick waits for the server to echo
 * it back. Table rows are created once from the pool and afterwards only updated, reordered, shown
 * or hidden.
 */
using Godot;
using QualeNix.Development;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Util;
using Alnora.Game.Online;
using Alnora.Game.Ui;
using Art    = Alnora.Game.Ui.Art;
using Button = Godot.Button;
using Timer  = Godot.Timer;

namespace Alnora.Game.Screens;

/// <summary>
/// El draft de inicio de la carrera: el pool de novatos, el reloj de la IA de
/// 1,4 s por pick y tu pick cuando te toca. La revelación del uniforme del
/// debut es el momento del juego (bible §5).
/// </summary>
public partial class DraftScreen : VBoxContainer
{
    /// <summary>
    /// Serves as both the timer wait and the duration of the progress bar tween in Schedule, so the
    /// bar reaches full exactly when the AI pick fires.
    /// </summary>
    const double AutoSeconds = 1.4;
    /// <summary>
    /// The strip always holds this many chips, built once. Chips that would point past the last
    /// pick are hidden instead of removed.
    /// </summary>
    const int StripLen = 10;
    /// <summary>
    /// SlotGap has to match the 8 px separation of the slots HBox, because the scroll offset is
    /// computed as slot index × (86 + 8) = 94 px per slot.
    /// </summary>
    const int SlotW = 86, SlotGap = 8;
    // Colores de la banda del draft en vivo.
    static readonly Color NavyC   = Color.FromHtml("#141A31");
    static readonly Color LiveC   = Color.FromHtml("#4FC06E");
    static readonly Color RedOnNavy = Color.FromHtml("#F08A8A");
    // Ticket del reloj: crema con borde y sombra de tinta; rojo cuando te toca.
    static readonly StyleBoxFlat TicketBox = ThemeFactory.Box(Palette.Card, Palette.Ink, 4, 4, 14, 10, 5);
    static readonly StyleBoxFlat TicketMe = MeBox();
    // Anchos de columna de la tabla; 0 = la columna se estira.
    static readonly int[] W = [62, 0, 44, 46, 44, 110, 56, 56, 56, 56, 56, 56, 92];
    const int ActCol = 12;
    /// <summary>
    /// Header cell: the label is sized to column i through Cell, so header and row columns line up.
    /// </summary>
    static Control HeadCell(string t, int i, HorizontalAlignment a = HorizontalAlignment.Left)
    {
        Label l = UiKit.Label(t, 13, Palette.OnInk, Fonts.Spaced(Fonts.DisplayBold, 1), a);
        return Cell(l, i);
    }
    /// <summary>
    /// Ticket del reloj cuando te toca: fondo crema cálido con borde y sombra rojos.
    /// </summary>
    static StyleBoxFlat MeBox()
    {
        // Built once during static initialisation and stored in TicketMe; RefreshHeader swaps
        // between it and TicketBox.
        StyleBoxFlat b = ThemeFactory.Box(Color.FromHtml("#FFF6DF"), Palette.Red, 4, 4, 14, 10, 5);
        b.ShadowColor = Palette.Red;
        return b;
    }
    // Fila del pool: crema con una línea fina de tinta abajo.
    static StyleBoxFlat RowStyle()
    {
        // A bottom border of 1 px on an otherwise borderless box gives the separator line between
        // rows; a single shared RowBox instance styles every row.
        StyleBoxFlat b = ThemeFactory.Box(Palette.Card, new Color(Palette.Ink, 0.12f), 0, 0, 12, 0);
        b.BorderWidthBottom = 1;
        return b;
    }
    static readonly StyleBoxFlat RowBox = RowStyle();
    /// <summary>
    /// _liveClock is recreated each time the live band is rebuilt. _liveShown caches the last whole
    /// second written, so LiveTicket skips redundant writes; -1 forces the next write.
    /// </summary>
    Label? _liveClock; int _liveShown = -1;
    readonly PanelContainer _live = new();
    readonly HBoxContainer _liveRow = UiKit.HBox(14);
    /// <summary>
    /// ShrinkBegin makes the custom minimum width the real width, so LiveTicket can drain the bar
    /// by shrinking that width.
    /// </summary>
    readonly ColorRect _liveDrain = new() { Color = Palette.Gold, CustomMinimumSize = new Vector2(0, 5), SizeFlagsHorizontal = SizeFlags.ShrinkBegin };

    readonly Shell _shell;
    Career C => _shell.Career;
    DraftState D => C.State.Draft;
    Team User => C.UserTeam;
    /// <summary>
    /// Reads static GameState, so every screen instance gets the same answer. Most branches in this
    /// class split on it.
    /// </summary>
    static bool Online => GameState.Online is not null;
    // Mi turno en el draft en vivo.
    static bool MyLiveTurn => GameState.Online?.MyDraftTurn == true;
    /// <summary>
    /// When the user has no stored preferences this returns a new empty list that is not saved
    /// anywhere. ToggleList therefore copies it and submits the change through SetDraftPrefs.
    /// </summary>
    List<int> MyList => D.Prefs.TryGetValue(C.State.UserTeamId, out List<int>? l) ? l : [];

    /// <summary>
    /// Keeps the controls of one pool table row, so updates can change text, visibility and
    /// portraits without rebuilding the row.
    /// </summary>
    sealed class Row
    {
        public required Player P; public required PanelContainer Panel;
        public required Portrait Port;
        public required Label Pot;
        public required Label[] Vals; public required Button Pick;
        public required HBoxContainer Took; public required Label TookNo; public required TextureRect TookLogo;
    }
    /// <summary>
    /// Keyed by player id. It holds only pool ids that resolved to a player in the league when the
    /// table was built.
    /// </summary>
    readonly Dictionary<int, Row> _rows = [];
    readonly VBoxContainer _rowBox = UiKit.VBox();
    readonly List<Button> _tabs = [];
    string _tab = "Todos", _sort = "pot";   // sort: "pot" por defecto, o "age"
    Button? _sortPot, _sortAge;

    /// <summary>
    /// Text line beside the title; RefreshHeader fills it with round, pick and availability counts.
    /// </summary>
    readonly Label _status;
    readonly DraftBleed _bleed = new();
    readonly Portrait _lastPort;     // chico, al lado del nombre (no bloquea los colores)
    readonly Control _lastInfo;      // badge + nombre + línea
    readonly Label _lastTab, _lastName, _lastLine;
    readonly PanelContainer _ticket;
    readonly Label _tTab, _tBig, _tSub;
    readonly TextureRect _tLogo;
    readonly ProgressLine _tBar = new(5f);
    /// <summary>
    /// Parallel to _mineIdx: entry i shows the user's pick at order position _mineIdx[i].
    /// </summary>
    readonly (Label order, Label origin, Portrait port, Label posLbl, Label has, PanelContainer frame)[] _slots;
    /// <summary>
    /// The order positions owned by the user, taken from D.Order once at construction. Later
    /// changes to the order do not add or remove slots.
    /// </summary>
    readonly int[] _mineIdx;
    /// <summary>
    /// Only created when the user holds more than three picks; otherwise the slots sit directly in
    /// the card.
    /// </summary>
    readonly ScrollContainer? _slotScroll;
    /// <summary>
    /// The last scroll offset computed for the slots. It is reapplied when the scroll bar's range
    /// changes, because an offset set before the content has its final width can be lost.
    /// </summary>
    int _slotTarget;
    readonly Label _s23, _need, _s23Warn;
    /// <summary>Jugadores que hoy tiene el Sub-23 del usuario.</summary>
    internal int Sub23Count => RosterAI.Sub23Squad(C.League, C.State.UserTeamId, C.State.Year).Count();
    /// <summary>
    /// One tuple per chip. frame is the round badge, which appears only on the first pick of a
    /// round, and fromPick is the whole chip, hidden past the end of the order.
    /// </summary>
    readonly (PanelContainer frame, Label overall, TextureRect logo, PanelContainer me, Label has, Control fromPick)[] _chips;
    readonly Label _stripEnd;
    Button? _bNext, _bMine, _bRest, _bClose;
    Label? _simInfo;

    readonly DraftFicha _ficha;
    readonly DraftReveal _reveal;
    /// <summary>
    /// One-shot, so each AI pick needs an explicit restart. Its Timeout handler calls Schedule,
    /// which restarts the timer only when an automatic pick is allowed.
    /// </summary>
    readonly Timer _auto = new() { OneShot = true, WaitTime = AutoSeconds };
    /// <summary>Falta de asistencia en el Draft en vivo: el dueño que pica y el
    /// jugador que la IA eligió por él, para el título del pick relevado.</summary>
    string? _lastAuto;
    /// <summary>
    /// Holds the strip of upcoming picks so it can be hidden online, where the live band takes its
    /// place.
    /// </summary>
    HBoxContainer _nextStrip;
    Tween? _barTween, _pickTween;

    /// <summary>
    /// Builds the whole screen in order. Timers and tweens are not started here, because Schedule
    /// and CreateTween need the node inside the tree; _Ready starts them. The constructor ends by
    /// showing the most recent pick without animation, or clearing the band to ink when nothing has
    /// been picked, and then runs RefreshAll.
    /// </summary>
    public DraftScreen(Shell shell)
    {
        _shell = shell;
        // Precarga los logos grandes de todas las provincias para la banda del último pick.
        foreach (ProvinceDef def in QualeNix.Generation.LeagueData.Provinces)
            Art.Request(Art.LogoBigPath(def.Abbr));
        // Big logos for every province are requested up front so a pick's reveal finds them ready.
        // _ExitTree releases them with ReleaseBigLogos.
        Art.StartPending();

        AddThemeConstantOverride("separation", 10);
        SizeFlagsVertical = SizeFlags.ExpandFill;

        // ---- encabezado ----
        _status = UiKit.Mono("", 13);
        AddChild(UiKit.HBox(18,
            Help.WithHelp(UiKit.Title("Draft de novatos"), "draft"), _status));

        // Banda del último pick: el retrato a la izquierda con bleed del
        // equipo, y el número y el nombre a la derecha, sin tapar la camiseta.
        HBoxContainer band = UiKit.HBox(16);
        // The band is 164 px tall. The portrait host below spans from 158 px to 4 px above the
        // bottom, so it fills 154 px and stands on the lower edge.
        band.CustomMinimumSize = new Vector2(0, 164);
        AddChild(band);

        Control bleedHost = new Control { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        bleedHost.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        bleedHost.AddChild(ControlExt.Full(new ColorRect { Color = Palette.Card, MouseFilter = MouseFilterEnum.Ignore }));
        bleedHost.AddChild(_bleed);
        // El retrato va en su propio host recortado, anclado al 42 % de la banda.
        Control portHost = new Control { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        // Both anchors sit at 42 % of the width. Offsets −96 and +92 make the host 188 px wide
        // around that point. The info block starts at 42 % + 104 px, 12 px right of the host's
        // edge, so the text never covers the shirt.
        portHost.AnchorLeft = 0.42f; portHost.AnchorRight = 0.42f;
        portHost.OffsetLeft = -96; portHost.OffsetRight = 92;
        portHost.AnchorTop = 1; portHost.AnchorBottom = 1;
        portHost.OffsetTop = -158; portHost.OffsetBottom = -4;
        // Starts on the user's team with player id 0. ShowLast replaces both through Apply, or the
        // portrait stays hidden when no pick exists.
        _lastPort = new Portrait(User, 0, false, 172);
        portHost.AddChild(_lastPort);
        bleedHost.AddChild(portHost);
        _lastTab = InkTab("");
        _lastName = UiKit.Label("", 26, Palette.Ink, Fonts.Display, HorizontalAlignment.Left);
        _lastName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _lastLine = UiKit.Label("", 12, Palette.Red, Fonts.Mono);
        VBoxContainer info = UiKit.VBox(3, Shrink(_lastTab), _lastName, _lastLine);
        // Anchored from the 42 % line to the right edge and centred vertically. GrowVertical Both
        // keeps it centred as the wrapped name adds lines.
        info.AnchorLeft = 0.42f; info.OffsetLeft = 104; info.AnchorRight = 1; info.OffsetRight = -14;
        info.AnchorTop = info.AnchorBottom = 0.5f; info.GrowVertical = GrowDirection.Both;
        info.MouseFilter = MouseFilterEnum.Ignore;
        _lastInfo = info;

        bleedHost.AddChild(_lastInfo);
        // Two 4 px ink strips frame the top and bottom of the band over the bleed.
        bleedHost.AddChild(Edge(top: true));
        bleedHost.AddChild(Edge(top: false));
        band.AddChild(bleedHost);

        // El ticket del reloj.
        _ticket = new PanelContainer { CustomMinimumSize = new Vector2(232, 0) };
        _ticket.AddThemeStyleboxOverride("panel", TicketBox);

        _tTab = UiKit.Label("EN EL RELOJ", 15, Palette.Card, Fonts.Spaced(Fonts.DisplayBold, 2), HorizontalAlignment.Center);
        // En vivo lleva la guía del draft en vivo.
        if (Online) _ = Help.WithHelp(_tTab, "draft_vivo", false);
        PanelContainer tTab = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        tTab.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, null, 0, 2, 10, 1, 0));
        tTab.AddChild(_tTab);
        _tBig = UiKit.Label("", 38, Palette.Ink, Fonts.Display, HorizontalAlignment.Center);
        _tSub = UiKit.Label("", 12, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Center);
        _tSub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Logo del equipo en el reloj, enlazado a su ficha.
        _tLogo = Art.Picture(null, 46, null);
        _tLogo.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        VBoxContainer ticketBox = UiKit.VBox(3, tTab, CardLink.Wrap(_tLogo), _tBig, _tSub, _tBar); ticketBox.Alignment = BoxContainer.AlignmentMode.Center;
        _ticket.AddChild(ticketBox);
        band.AddChild(_ticket);

        // ---- tus picks: las pegatinas del álbum, a ras y con hueco ----
        VBoxContainer mine = UiKit.VBox(7);
        // Pairs each order entry with its index and keeps the indices owned by the user. Example:
        // order [5, 2, 7, 5, 2, 7] with user team 5 gives [0, 3].
        _mineIdx = D.Order.Select((t, i) => (t, i)).Where(x => x.t == User.Id).Select(x => x.i).ToArray();
        _s23 = UiKit.Label("", 24, Palette.Ink, Fonts.Display);
        // The heading shows the pick count only when it differs from three, for example after
        // gaining or losing picks in trades.
        mine.AddChild(UiKit.HBox(8,
            Help.WithHelp(UiKit.Heading($"Mis picks{(_mineIdx.Length == 3 ? "" : $" · {_mineIdx.Length}")}", 20), "mis_picks"),
            UiKit.Spacer(true),
            Help.WithHelp(UiKit.Label("SUB-23", 15, Palette.Ink, Fonts.DisplayBold, HorizontalAlignment.Right), "sub23_exceso"),
            Help.WithHelp(_s23, "sub23_exceso", false)));
        // Una ranura por cada pick propio.
        HBoxContainer slots = UiKit.HBox(8);
        // More than three picks switches the slots to a fixed width of SlotW inside a horizontal
        // scroller. Three or fewer slots stretch to fill the card.
        bool scroll = _mineIdx.Length > 3;
        _slots = new (Label, Label, Portrait, Label, Label, PanelContainer)[_mineIdx.Length];
        for (int i = 0; i < _mineIdx.Length; i++)
        {
            // Fixed at SlotW when scrolling, so the offset arithmetic in RefreshHeader holds;
            // otherwise an 84 px minimum that expands.
            PanelContainer f = new PanelContainer { CustomMinimumSize = new Vector2(scroll ? SlotW : 84, 84), ClipContents = true };
            f.SizeFlagsHorizontal = scroll ? SizeFlags.ShrinkBegin : SizeFlags.ExpandFill;
            f.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), new Color(Palette.Ink, 0.35f), 2, 4));
            Label order = UiKit.Label("", 10, Palette.InkSoft, Fonts.Mono);
            Label origin = UiKit.Label("", 9, Palette.Red, Fonts.MonoSemi);
            // La ranura enseña al elegido con la camiseta del usuario
            Portrait slotPort = new(User, 0, true, 46) { Visible = false };
            Label hasLbl = UiKit.Label("", 11, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Center);
            hasLbl.SizeFlagsVertical = SizeFlags.Expand | SizeFlags.Fill;
            Label posLbl = UiKit.Label("", 12, Palette.Card, Fonts.DisplayBold, HorizontalAlignment.Center);
            posLbl.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;   // un nombre largo no ensancha la columna
            posLbl.CustomMinimumSize = new Vector2(20, 0);
            PanelContainer posTag = new() { Visible = false };
            posTag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, padH: 3, padV: 0));
            posTag.AddChild(posLbl);
            MarginContainer upTxt = new();
            upTxt.AddThemeConstantOverride("margin_left", 4); upTxt.AddThemeConstantOverride("margin_right", 3);
            upTxt.AddChild(UiKit.HBox(2, order, UiKit.Spacer(true), origin));
            f.AddChild(UiKit.VBox(0, upTxt, hasLbl, slotPort, posTag));
            slots.AddChild(f);
            _slots[i] = (order, origin, slotPort, posLbl, hasLbl, f);
        }
        // With no own picks the slot row would be empty, so a message of the same 84 px height
        // takes its place.
        if (_mineIdx.Length == 0)
        {
            // Sin picks propios: los cedió en cambios.
            Label none = UiKit.Label("Sin picks en este draft: los cedió en cambios.", 12, Palette.InkSoft, Fonts.Mono);
            none.AutowrapMode = TextServer.AutowrapMode.WordSmart; none.CustomMinimumSize = new Vector2(0, 84);
            none.VerticalAlignment = VerticalAlignment.Center;
            mine.AddChild(none);
        }
        // Con más de tres picks las ranuras van a ancho fijo y se deslizan.
        else if (scroll)
        {
            _slotScroll = new ScrollContainer
            {
                VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
                HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever,
                CustomMinimumSize = new Vector2(0, 84),
            };
            // The Changed handler below puts _slotTarget back whenever the bar's range updates, so
            // the offset chosen in RefreshHeader survives layout.
            _slotScroll.AddChild(slots);
            // Al cambiar el rango de la barra se reaplica el desplazamiento objetivo.
            _slotScroll.GetHScrollBar().Changed += () => _slotScroll.ScrollHorizontal = _slotTarget;
            mine.AddChild(_slotScroll);
        }
        else mine.AddChild(slots);
        _need = UiKit.Label("", 12, Palette.Ink, Fonts.MonoSemi);
        // El tope del Sub-23 alerta antes de cerrar: el exceso se libera en la
        // pretemporada (bible §11).
        _s23Warn = UiKit.Label("", 11, Palette.Red, Fonts.Mono);
        _s23Warn.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        mine.AddChild(_need); mine.AddChild(_s23Warn);
        PanelContainer mineBox = UiKit.Card(mine, cutBR: 12);
        mineBox.CustomMinimumSize = new Vector2(300, 0);
        band.AddChild(mineBox);

        // ---- la cinta de próximos picks ----
        HBoxContainer strip = UiKit.HBox(6, UiKit.Label("PRÓXIMOS", 15, Palette.InkSoft, Fonts.Spaced(Fonts.Display, 1)));
        // Chip i later shows order index Next + 1 + i, the picks after the one on the clock.
        _chips = new (PanelContainer frame, Label overall, TextureRect logo, PanelContainer me, Label has, Control fromPick)[StripLen];
        for (int i = 0; i < StripLen; i++)
        {
            Label overall = UiKit.Label("", 13, Palette.Card, Fonts.Display);
            PanelContainer badge = new() { SizeFlagsVertical = SizeFlags.ShrinkCenter, Visible = false };
            badge.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 2, 6, 1));
            badge.AddChild(overall);
            // Logo del equipo que elige, enlazado a su ficha.
            TextureRect lg = Art.Picture(null, 40);
            lg.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            PanelContainer meTag = new()
            {
                SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
                SizeFlagsVertical = SizeFlags.ShrinkCenter, Visible = false,
            };
            meTag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, null, 0, 3, 9, 3));
            meTag.AddChild(UiKit.Label("TÚ", 17, Palette.Card, Fonts.Display));
            // "TÚ" centrado sobre el hueco del logo
            Control logoHost = new() { CustomMinimumSize = new Vector2(52, 40), MouseFilter = MouseFilterEnum.Ignore };
            CenterContainer logoCen = new() { MouseFilter = MouseFilterEnum.Ignore };
            logoCen.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            logoCen.AddChild(CardLink.Wrap(lg));
            CenterContainer badgeBox = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
            badgeBox.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            badgeBox.AddChild(meTag);
            logoHost.AddChild(logoCen);
            logoHost.AddChild(badgeBox);
            Label has = UiKit.Label("", 11, Palette.Ink, Fonts.MonoSemi, HorizontalAlignment.Center);
            VBoxContainer chipBox = UiKit.VBox(1, logoHost, has);
            HBoxContainer bajada = UiKit.HBox(6, badge, chipBox);
            strip.AddChild(bajada);
            // The tuple maps frame to the round badge panel and fromPick to the whole chip
            // container.
            _chips[i] = (badge, overall, lg, meTag, has, bajada);
        }
        _stripEnd = UiKit.Mono("Fin del draft", 12);
        strip.AddChild(_stripEnd);
        AddChild(strip);
        _nextStrip = strip;

        // En vivo la cinta cede su sitio a la banda del reloj (bible §11).
        if (Online)
        {
            // Online, the upcoming-pick strip is hidden rather than removed. The live band is
            // added after it, and RefreshLiveStrip rebuilds its contents.
            _nextStrip.Visible = false;
            MarginContainer liveHost = new();
            liveHost.AddThemeConstantOverride("margin_left", 14); liveHost.AddThemeConstantOverride("margin_right", 14);
            _liveRow.CustomMinimumSize = new Vector2(0, 56);
            liveHost.AddChild(_liveRow);
            _live.AddChild(UiKit.VBox(0, liveHost, _liveDrain));
            AddChild(_live);
        }

        // ---- el mercado: mesa a ancho completo ----
        AddChild(UiKit.Expand(BuildTable()));

        // ---- capas emergentes: ficha y revelación ----
        CanvasLayer popLayer = new CanvasLayer { Layer = 20 }; AddChild(popLayer);
        // The card and reveal popups receive this screen; they live on a canvas layer at 20 so
        // they draw above the table.
        _ficha = new DraftFicha(this); _reveal = new DraftReveal(this);
        popLayer.AddChild(_ficha); popLayer.AddChild(_reveal);

        // ---- motor ----
        AddChild(_auto);
        // After each AI pick, Schedule decides whether to restart. When the user is on the clock,
        // the draft is done or a popup is open, the chain stops.
        _auto.Timeout += () => { AiPick(animate: true); Schedule(); };
        // Only the most recent pick is shown in the band at startup.
        DraftPick? last = D.Picks.LastOrDefault();
        if (last is not null) ShowLast(last, animate: false);
        else { _lastInfo.Visible = false; _lastPort.Visible = false; _bleed.Set(Palette.Ink, null); }
        RefreshAll();
    }

    /// <summary>
    /// Starts the offline timer now that the node is in the tree. Online, it subscribes to three
    /// session events (undone in _ExitTree) and turns on per-frame processing only while a server
    /// clock is running.
    /// </summary>
    public override void _Ready()
    {
        Schedule();
        if (GameState.Online is { } on)
        {
            on.DraftPicked += OnLivePick;
            on.DraftClockChanged += OnLiveClock;
            on.Changed += RefreshLiveStrip;
        }
        RefreshLiveStrip();
        SetProcess(GameState.Online?.DraftClock is not null);
    }

    /// <summary>
    /// Mirrors _Ready: it unsubscribes the same three handlers and stops the timer and both tweens,
    /// so nothing writes to freed controls. The handlers also check IsInsideTree.
    /// </summary>
    public override void _ExitTree()
    {
        Art.ReleaseBigLogos();
        if (GameState.Online is { } on)
        {
            on.DraftPicked -= OnLivePick;
            on.DraftClockChanged -= OnLiveClock;
            on.Changed -= RefreshLiveStrip;
        }
        _auto.Stop();
        _barTween?.Kill();
        _pickTween?.Kill();
    }

    // Etiqueta crema en mayúsculas espaciadas de la banda del último pick.
    static Label InkTab(string t) => UiKit.Label(t, 13, Palette.Card, Fonts.Spaced(Fonts.DisplayBold, 1));

    // Un título con fondo se encoge a lo que mide y se pega a la izquierda.
    static Control Shrink(Label tab)
    {
        PanelContainer box = new() { SizeFlagsHorizontal = 0, MouseFilter = MouseFilterEnum.Ignore };
        box.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 2, 8, 1));
        box.AddChild(tab);
        return box;
    }

    /// <summary>
    /// A 4 px ink strip: top wide with bottom offset 4, or bottom wide with top offset −4.
    /// </summary>
    static ColorRect Edge(bool top)
    {
        ColorRect edge = new() { Color = Palette.Ink, MouseFilter = MouseFilterEnum.Ignore };
        edge.SetAnchorsPreset(top ? Control.LayoutPreset.TopWide : Control.LayoutPreset.BottomWide);
        if (top) edge.OffsetBottom = 4; else edge.OffsetTop = -4;
        return edge;
    }

    /// <summary>
    /// Builds the tab bar, the header and one row for each pool player found in the league, then
    /// applies the current sort before wrapping the rows in a scroller. Ids missing from
    /// League.Players get no row.
    /// </summary>
    Control BuildTable()
    {
        PanelContainer box = new() { ClipContents = true };
        box.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 0, 0, 3));
        VBoxContainer tb = UiKit.VBox();
        box.AddChild(tb);

        HBoxContainer tabs = UiKit.HBox(6);
        foreach (string t in new[] { "Todos", "Bateadores", "Lanzadores", "Mi provincia", "Elegidos" })
        {
            Button b = new Button { Text = t.ToUpperInvariant() };
            b.FocusMode = FocusModeEnum.None;
            b.AddThemeFontOverride("font", Fonts.DisplayBold);
            b.AddThemeFontSizeOverride("font_size", 15);
            // Each button's handler captures its own tab name, so pressing it sets _tab to that
            // name before filtering.
            string tab = t;
            b.Pressed += () => { _tab = tab; ApplyFilter(); };
            _tabs.Add(b);
            tabs.AddChild(b);
        }
        MarginContainer mTabs = new();
        // Margins of 10 px left and right and 8 px top and bottom around the tab bar.
        foreach ((string side, int v) in new[] { ("left", 10), ("right", 10), ("top", 8), ("bottom", 8) })
            mTabs.AddThemeConstantOverride("margin_" + side, v);
        mTabs.AddChild(tabs);
        tb.AddChild(mTabs);
        tb.AddChild(UiKit.Rule(2));

        PanelContainer head = new();
        head.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink, null, 0, 0, padH: 12, padV: 5));
        HBoxContainer h = UiKit.HBox(8);
        h.AddChild(HeadCell("", 0)); h.AddChild(HeadCell("JUGADOR", 1)); h.AddChild(HeadCell("POS", 2));
        _sortAge = SortButton("EDAD", "age");
        h.AddChild(Cell(_sortAge, 3));
        h.AddChild(HeadCell("B/L", 4)); h.AddChild(Help.WithHelp(HeadCell("PERSONALIDAD", 5), "personalidad"));
        _sortPot = SortButton("POT", "pot");
        h.AddChild(Cell(_sortPot, 6));
        // El botón de orden del potencial también lleva su guía.
        _ = Help.WithHelp(_sortPot, "potencial", false);
        Label skills = Help.WithHelp(UiKit.Label("ATRIBUTOS CLAVE (1–20)", 13, Palette.OnInk, Fonts.Spaced(Fonts.DisplayBold, 1)), "draft_rangos");
        // One header label spans the five attribute columns: 5 × 56 + 32 = 312 px, where 32 is the
        // four 8 px separations between five cells.
        skills.CustomMinimumSize = new Vector2(W[7] * 5 + 32, 0);
        h.AddChild(skills);
        h.AddChild(HeadCell("", ActCol));
        head.AddChild(h);
        tb.AddChild(head);

        int user = C.State.UserTeamId;
        // Row order here follows the pool order; Sort then moves the panels.
        foreach (int pid in D.Pool)
        {
            if (C.League.Players.TryGetValue(pid, out Player? p))
            {
                _rows[pid] = BuildRow(p, user);
            }
        }
        Sort();
        tb.AddChild(UiKit.Scroll(_rowBox));
        return box;
    }

    /// <summary>
    /// A flat header button that sets the sort key. It calls Sort and then ApplyFilter, which
    /// re-sorts as well, except on the picked tab, where it orders by pick instead.
    /// </summary>
    Button SortButton(string text, string key)
    {
        Button b = new() { Text = text, Flat = true };
        b.FocusMode = FocusModeEnum.None;
        b.Alignment = HorizontalAlignment.Center;
        b.AddThemeFontOverride("font", Fonts.Spaced(Fonts.DisplayBold, 1));
        b.AddThemeFontSizeOverride("font_size", 13);
        b.AddThemeColorOverride("font_color", Palette.OnInk);
        b.AddThemeColorOverride("font_hover_color", Palette.Gold);
        b.Pressed += () => { _sort = key; Sort(); ApplyFilter(); };
        return b;
    }

    /// <summary>Fija el ancho de la columna; con ancho 0 se estira desde un
    /// mínimo de 150.</summary>
    static Control Cell(Control c, int i)
    {
        // Column 1, the only zero in W, expands from a 150 px minimum. The others get their fixed
        // width, and every cell is centred vertically.
        if (W[i] == 0) { c.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill; c.CustomMinimumSize = new Vector2(150, c.CustomMinimumSize.Y); }
        else c.CustomMinimumSize = new Vector2(W[i], c.CustomMinimumSize.Y);
        c.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return c;
    }

    /// <summary>Equipo de la provincia natal del novato; si no hay, el del
    /// usuario.</summary>
    Team BirthTeam(Player p) => C.League.Teams.FirstOrDefault(t => t.Abbr == p.BirthProvince) ?? User;

    /// <summary>
    /// Builds one row panel, appends it to _rowBox and fills it through UpdateRow. A left click
    /// anywhere on the row opens the player card; the pick button calls UserPick, which branches by
    /// mode.
    /// </summary>
    Row BuildRow(Player p, int user)
    {
        PanelContainer row = new() { CustomMinimumSize = new Vector2(0, 54), MouseFilter = MouseFilterEnum.Stop };
        row.MouseDefaultCursorShape = CursorShape.PointingHand;
        row.AddThemeStyleboxOverride("panel", RowBox);
        HBoxContainer inner = UiKit.HBox(8);
        row.AddChild(inner);

        // Any status other than DraftPool counts as already drafted; such a row uses its new
        // team's shirt, while an undrafted one uses the birth province team in street clothes.
        bool sc = p.Status != PlayerStatus.DraftPool;
        // A drafted player's team comes from TeamId. An undrafted one uses BirthTeam, which falls
        // back to the user's team when no team's abbreviation matches the birth province.
        Team ow = sc ? C.League.Team(p.TeamId) : BirthTeam(p);
        // Camiseta del equipo sobre el retrato; sin fichar, de calle.
        Control portHost = new() { ClipContents = true, CustomMinimumSize = new Vector2(62, 48), MouseFilter = MouseFilterEnum.Ignore };
        Portrait port = new(ow, p.Id, true, 48);
        if (!sc) port.StreetClothes(p.Id);
        port.Position = new Vector2(0, 2);
        portHost.AddChild(port);
        inner.AddChild(Cell(portHost, 0));

        Label name = UiKit.Label(p.FullName, 15, Palette.Ink, Fonts.BodyBold);
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        Label src = UiKit.Label(DraftAttrs.Origin(p), 11, Palette.InkSoft, Fonts.Mono);
        src.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        inner.AddChild(Cell(UiKit.VBox(-2, name, src), 1));
        // La posición en una cajita con borde de tinta
        PanelContainer posBox = new() { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        posBox.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.Ink, 2, 3, padH: 6));
        posBox.AddChild(UiKit.Label(PositionInfo.Abbr(p.Position), 15, Palette.Ink, Fonts.Display));
        HBoxContainer posHost = UiKit.HBox(0, posBox);
        inner.AddChild(Cell(posHost, 2));
        inner.AddChild(Cell(UiKit.Label($"{p.Age(C.State.Year)}", 13, Palette.Ink, Fonts.Mono), 3));
        inner.AddChild(Cell(UiKit.Label($"{Fmt.Hand(p.Bats)}/{Fmt.Hand(p.Throws)}", 13, Palette.Ink, Fonts.Mono), 4));
        inner.AddChild(Cell(UiKit.Label(PlayerText.Personality(p.Personality), 13, Palette.Ink, Fonts.BodySemi), 5));
        Label pot = UiKit.Label("", 22, Palette.Ink, Fonts.Display, HorizontalAlignment.Center);
        inner.AddChild(Cell(pot, 6));

        // Pitchers and hitters have different key attribute sets. The loop below always fills five
        // columns, adding empty cells after the last key so every row keeps the same layout.
        DraftAttrs.Attr[] keys = p.IsPitcher ? DraftAttrs.KeyPitcher : DraftAttrs.KeyHitter;
        Label[] vals = new Label[keys.Length];
        // vals has one entry per key, so empty padding columns have no label; UpdateRow only
        // indexes up to keys.Length.
        for (int i = 0; i < 5; i++)
        {
            if (i >= keys.Length)
            { inner.AddChild(Cell(new Control { MouseFilter = MouseFilterEnum.Ignore }, 7 + i)); continue; }
            vals[i] = UiKit.Label("", 13, Palette.Ink, Fonts.MonoSemi);
            VBoxContainer keyBox = UiKit.VBox(-3, UiKit.Label(keys[i].Key, 10, Palette.InkSoft, Fonts.Mono), vals[i]);
            inner.AddChild(Cell(keyBox, 7 + i));
        }

        // One button serves both modes: offline it picks, online and off turn it toggles the
        // player in your list.
        Button pick = UiKit.PrimaryButton("Elegir", () => UserPick(p));
        pick.FocusMode = FocusModeEnum.None;
        // En vivo el botón también gestiona Mi lista.
        if (Online) Help.WithHelp(pick, "mi_lista", false);
        Label took = UiKit.Label("", 11, Palette.Ink, Fonts.Mono);
        TextureRect pgLogo = Art.Picture(null, 28);
        HBoxContainer tookBox = UiKit.HBox(4, took, CardLink.Wrap(pgLogo));
        Control actHost = new Control { MouseFilter = MouseFilterEnum.Pass };
        HBoxContainer mineBox = UiKit.HBox(0, pick, tookBox);
        mineBox.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        mineBox.Alignment = BoxContainer.AlignmentMode.Center;
        actHost.AddChild(mineBox);
        actHost.CustomMinimumSize = new Vector2(W[ActCol], 34);
        inner.AddChild(Cell(actHost, ActCol));

        // Only a left-button press opens the card; other buttons and releases are ignored.
        row.GuiInput += e =>
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) OpenFicha(p);
        };
        _rowBox.AddChild(row);
        Row r = new() { P = p, Panel = row, Port = port, Pot = pot,
            Vals = vals, Pick = pick, Took = tookBox, TookNo = took, TookLogo = pgLogo };
        UpdateRow(r);
        return r;
    }

    /// <summary>
    /// Rewrites everything on a row that can change: the shown grade, the key attributes, pick
    /// button visibility and text, and the drafted marker. Exact scouting decides whether the
    /// values shown are true or estimated.
    /// </summary>
    void UpdateRow(Row r)
    {
        Player p = r.P;
        bool exact = Scouting.Exact(p, C.State.UserTeamId);
        string grade = Scouting.GradeShown(p, exact, C.League, C.State.UserTeamId);
        r.Pot.Text = grade;
        // Grade text longer than one character gets a smaller size and the soft ink colour; a
        // single character shows at 22 in full ink.
        r.Pot.AddThemeFontSizeOverride("font_size", grade.Length > 1 ? 17 : 22);
        r.Pot.AddThemeColorOverride("font_color", grade.Length > 1 ? Palette.InkSoft : Palette.Ink);
        DraftAttrs.Attr[] keys = p.IsPitcher ? DraftAttrs.KeyPitcher : DraftAttrs.KeyHitter;
        for (int i = 0; i < keys.Length; i++)
        {
            (int act, int pot, _) = DraftAttrs.Shown(p, keys[i], exact);
            r.Vals[i].Text = DraftAttrs.Text(act, pot);
            // Colour comes from the integer mean of current and potential, e.g. 8 and 14 give a
            // tone of 11.
            r.Vals[i].AddThemeColorOverride("font_color", RulerBar.Tone((act + pot) / 2));
        }
        bool signed = p.Status != PlayerStatus.DraftPool;
        // The button shows only for undrafted players, and only online or when the user is on the
        // clock. Online it then reads "Elegir" on your turn; off turn it reads "#3 ✓" for the
        // third entry of your list or "+ Lista" when the player is not in it.
        r.Pick.Visible = !signed && (Online || C.UserOnTheClock);
        // En vivo, fuera de turno, el botón dice la posición en Mi lista.
        if (Online) r.Pick.Text = MyLiveTurn ? "Elegir" : MyList.IndexOf(p.Id) is int i && i >= 0 ? $"#{i + 1} ✓" : "+ Lista";
        // Elegido: número del pick y logo del equipo que lo eligió.
        r.Took.Visible = signed;
        if (signed)
        {
            // Looks up the pick that took this player for its number. The number is left empty if
            // none matches.
            DraftPick? mine = D.Picks.FirstOrDefault(k => k.PlayerId == p.Id);
            r.TookNo.Text = mine is not null ? $"#{mine.Number}" : "";
            r.TookLogo.Texture = Art.Logo(C.League.Team(p.TeamId).Abbr);
            CardLink.Point(r.TookLogo, CardRef.Team(p.TeamId));
            r.TookLogo.CustomMinimumSize = new Vector2(LogoWidth(r.TookLogo.Texture, 28), 28);
        }
    }

    /// <summary>Ancho del logo según su proporción a la altura dada.</summary>
    static float LogoWidth(Texture2D? t, float h) => t is not null ? h * t.GetWidth() / t.GetHeight() : h;

    /// <summary>
    /// Reorders row panels only; visibility is left to ApplyFilter. Age sorts by birth year
    /// descending, so the youngest come first. Potential sorts by the index of the shown grade's
    /// first character, then by shorter grade text, then by last name.
    /// </summary>
    void Sort()
    {
        // The shown grade is recomputed for each key lookup, so the sort follows whatever scouting
        // currently shows.
        IEnumerable<Row> ordered = _rows.Values;
        // "Edad" prioriza al más joven; el resto, el potencial (desempate: el apellido)
        ordered = _sort == "age"
            ? ordered.OrderBy(r => r.P.BirthYear * -1).ThenBy(r => r.P.LastName)
            : ordered.OrderBy(r => PlayerText.GradeIndex(Scouting.GradeShown(r.P, Scouting.Exact(r.P, C.State.UserTeamId), C.League, C.State.UserTeamId)[..1]))
                .ThenBy(r => Scouting.GradeShown(r.P, Scouting.Exact(r.P, C.State.UserTeamId), C.League, C.State.UserTeamId).Length)
                .ThenBy(r => r.P.LastName);
        int idx = 0;
        // MoveChild to a running index rebuilds the child order to match the sorted sequence.
        foreach (Row r in ordered) _rowBox.MoveChild(r.Panel, idx++);
        if (_sortPot is not null) _sortPot.Text = _sort == "pot" ? "POT ▾" : "POT";
        if (_sortAge is not null) _sortAge.Text = _sort == "age" ? "EDAD ▾" : "EDAD";
    }

    /// <summary>
    /// On the picked tab, rows go in pick order (picks without a row are skipped); on every other
    /// tab they go through Sort. Each row's visibility then follows the tab, and all tab styles are
    /// rebuilt so only the selected one is inked.
    /// </summary>
    void ApplyFilter()
    {
        string p = User.Abbr;
        if (_tab == "Elegidos")
        {
            int idx = 0;
            foreach (DraftPick pk in D.Picks)
                if (_rows.TryGetValue(pk.PlayerId, out Row? r)) _rowBox.MoveChild(r.Panel, idx++);
        }
        else Sort();
        foreach (Row r in _rows.Values)
        {
            bool free = r.P.Status != PlayerStatus.DraftPool;
            PanelContainer pp = r.Panel;
            // The picked tab shows only drafted players; every other tab shows only undrafted
            // ones, narrowed by role or by a birth province equal to the user team's abbreviation.
            bool show = _tab switch
            {
                "Elegidos" => free,
                "Bateadores" => !free ? !r.P.IsPitcher : false,
                "Lanzadores" => !free ? r.P.IsPitcher : false,
                "Mi provincia" => !free && r.P.BirthProvince == p,
                _ => !free,
            };
            pp.Visible = show;
        }
        for (int i = 0; i < _tabs.Count; i++)
        {
            // StartsWith rather than equality, so the last tab still matches after its text gains
            // the pick count below.
            bool sel = _tabs[i].Text.StartsWith(_tab.ToUpperInvariant(), StringComparison.Ordinal);
            StyleBoxFlat box = ThemeFactory.BoxCached(sel ? Palette.Ink : Palette.Card, Palette.Ink, 2, 4, 11, 3);
            _tabs[i].AddThemeStyleboxOverride("normal", box);
            _tabs[i].AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(sel ? Palette.Ink : Palette.Paper, Palette.Ink, 2, 4, 11, 3));
            _tabs[i].AddThemeStyleboxOverride("pressed", box);
            _tabs[i].AddThemeColorOverride("font_color", sel ? Palette.Card : Palette.Ink);
            _tabs[i].AddThemeColorOverride("font_hover_color", sel ? Palette.Card : Palette.Ink);
        }
        // Relies on the picked tab being the last one created in BuildTable.
        Button last = _tabs[^1]; last.Text = $"ELEGIDOS ({D.Picks.Count})";
    }

    // ------------------------------------------------------------- headers

    void RefreshAll() { RefreshHeader(); foreach (Row r in _rows.Values) UpdateRow(r); ApplyFilter(); }

    /// <summary>
    /// Refreshes everything above the table from the draft state: status text, ticket, upcoming
    /// strip, own slots, the Sub-23 count, position needs and the sim bar. The draft is treated as
    /// three rounds of equal length.
    /// </summary>
    void RefreshHeader()
    {
        DraftState d = D;
        int remaining = Draft.Available(C.League, d).Count();
        // Example: 30 picks give 10 per round.
        int perRound = d.Order.Count / 3;
        // Math.Max keeps the division defined when the order has fewer than three picks, and Min
        // caps the round at 3. Example: Next 23 with 10 per round gives round 3.
        int round = Math.Min(3, d.Next / Math.Max(1, perRound) + 1);
        _status.Text = d.Done ? $"Draft completo · {d.Order.Count} picks · {remaining} sin elegir"
            : $"Ronda {round} de {3} · Pick {d.Next + 1} de {d.Order.Count} · {remaining} disponibles";

        // Ticket del reloj.
        bool me = Online ? MyLiveTurn : C.UserOnTheClock;
        // Online, while someone else is on a running server clock, the ticket switches to
        // NextPickTicket; otherwise it shows the pick on the clock.
        _ticket.AddThemeStyleboxOverride("panel", me ? TicketMe : TicketBox);
        // En vivo, con otro en el reloj, el ticket enseña tu próximo pick.
        if (Online && GameState.Online?.DraftClock is not null && !d.Done && !me) NextPickTicket(d, perRound);
        else
        {
            _tTab.Text = d.Done ? "DRAFT CERRADO" : me ? "TE TOCA" : "EN EL RELOJ";
            _tBig.Text = d.Done ? $"{d.Order.Count} / {d.Order.Count}" : $"R{round} · PICK {d.Next + 1}";
            _tBig.AddThemeColorOverride("font_color", me ? Palette.Red : Palette.Ink);
            _tBig.AddThemeFontSizeOverride("font_size", me ? 44 : 38);
            // No team on the clock leaves onClock null, which hides the logo.
            Team? onClock = d.OnTheClock is int tid ? C.League.Team(tid) : null;
            CardLink.SetShown(_tLogo, onClock is not null && !me);
            if (onClock is not null && !me)
            {
                CardLink.Point(_tLogo, CardRef.Team(onClock.Id));
                _tLogo.Texture = Art.Logo(onClock.Abbr);
                _tLogo.CustomMinimumSize = new Vector2(LogoWidth(_tLogo.Texture, 46), 46);
            }
            // When not done and not the user's turn, a team is expected on the clock, so onClock
            // is read without a null check.
            _tSub.Text = d.Done ? (Online ? "El comisionado cierra el draft" : "Cierra el draft para abrir la pretemporada")
                : me ? "Elige en la tabla o en la Ficha"
                : $"{onClock!.Province} elige…";
            // Offline on your turn no timer runs, so the bar is hidden; online it tracks the
            // server clock through LiveTicket.
            _tBar.Visible = !d.Done && (!me || Online);

            if (Online) LiveTicket();
        }
        // Cinta de próximos picks.
        for (int i = 0; i < StripLen; i++)
        {
            // Example: Next 4 makes chip 0 show index 5, labelled #6, and chip 9 show index 14,
            // labelled #15.
            int n = d.Next + 1 + i;
            var ch = _chips[i];
            ch.fromPick.Visible = n < d.Order.Count;
            if (!ch.fromPick.Visible) continue;
            bool mine = d.Order[n] == C.State.UserTeamId;
            // El logo enlaza a la ficha de su equipo; en tus picks va "TÚ".
            CardLink.SetShown(ch.logo, !mine);
            ch.me.Visible = mine;
            if (!mine)
            {
                CardLink.Point(ch.logo, CardRef.Team(d.Order[n]));
                ch.logo.Texture = Art.Logo(C.League.Team(d.Order[n]).Abbr);
                ch.logo.CustomMinimumSize = new Vector2(LogoWidth(ch.logo.Texture, 40), 40);
            }
            Label hl = ch.has; hl.Text = $"#{n + 1}";
            hl.AddThemeColorOverride("font_color", mine ? Palette.Red : Palette.Ink);
            // With 10 per round, index 10 shows the badge R2 and indices 11 to 19 show none.
            ch.frame.Visible = n % perRound == 0;   // el rótulo de ronda marca la primera de cada una
            Label fl = ch.overall;
            fl.Text = $"R{n / perRound + 1}";
        }
        // The end marker appears once the pick on the clock is within two places of the last
        // index. Example: 30 picks show it from Next 28.
        _stripEnd.Visible = d.Next + 1 >= d.Order.Count - 1;

        // Slots: posición pendiente o el jugador ya escogido.
        bool traded = d.OriginalOrder.Count == d.Order.Count;
        // When the original and current orders have the same length, each index can be compared to
        // mark picks received in trades. focus becomes the first slot not yet reached, used for
        // scrolling.
        int focus = -1;
        for (int i = 0; i < _slots.Length; i++)
        {
            var s = _slots[i];
            int idx = _mineIdx[i];
            // Pick recibido en un cambio: se marca el equipo de origen.
            bool trap = traded && d.OriginalOrder[idx] != d.Order[idx];
            // Reads like "R2 · #14", or "R2 #14" with "vía" plus the original team's abbreviation
            // when the pick came in a trade.
            s.order.Text = $"R{idx / Math.Max(1, perRound) + 1}{(trap ? "" : " ·")} #{idx + 1}"; s.origin.Visible = trap; if (trap) s.origin.Text = $"vía {C.League.Team(d.OriginalOrder[idx]).Abbr}";
            // focus is the first own slot at or after the pick on the clock; it stays −1 when all
            // own picks are past.
            if (focus < 0 && idx >= d.Next) focus = i;
            // Assumes Picks is indexed by order position, so Picks[idx] is the pick made at that
            // slot.
            DraftPick? pk = idx < d.Picks.Count ? d.Picks[idx] : null;
            bool got = pk is not null;
            s.port.Visible = got;
            s.posLbl.GetParent<Control>().Visible = got;   // la etiqueta de la casilla
            s.has.Visible = !got;
            s.frame.AddThemeStyleboxOverride("panel", got
                ? ThemeFactory.BoxCached(Palette.Paper, Palette.Ink, 2, 4)
                : ThemeFactory.BoxCached(new Color(0, 0, 0, 0), new Color(Palette.Ink, 0.35f), 2, 4));
            if (got)
            {
                Player gotP = C.League.Player(pk!.PlayerId);
                // Tu pick se dibuja con tu camiseta
                s.port.Apply(User, gotP.Id);
                s.port.Reveal = 1f;
                s.posLbl.Text = $"{gotP.LastName} · {PositionInfo.Abbr(gotP.Position)}";
            }
            else
            {
                // Example: slot index 14 with Next 11 reads "en 3 picks"; zero reads "¡Ahora!".
                int gap = idx - d.Next;
                s.has.Text = gap != 0 ? $"en {gap} pick{(gap == 1 ? "" : "s")}" : "¡Ahora!";
            }
        }
        // Scrolls so the slot before the focus is leftmost, clamped to leave three slots in view.
        // Example: 5 slots with focus 3 give clamp(2, 0, 2) × 94 = 188 px. With no focus left, the
        // index is Length − 1 = 4, which clamps to 2.
        if (_slotScroll is not null)
            _slotScroll.ScrollHorizontal = _slotTarget = Math.Clamp((focus < 0 ? _slots.Length : focus) - 1, 0, _slots.Length - 3) * (SlotW + SlotGap);

        // Sub-23: el aviso del tope se adelanta a la pretemporada.
        int over = Sub23Count;
        // The cap is 15. Example: 18 players shows "18/15" in red and asks to release 3 in
        // preseason.
        _s23.Text = $"{over}/{15}";
        _s23.AddThemeColorOverride("font_color", over > 15 ? Palette.Red : Palette.Ink);
        _s23Warn.Text = over > 15 ? $"Pasa de {15}: libera {over - 15} en la pretemporada." : "";
        _s23Warn.Visible = over > 15;

        // Mis posiciones necesarias en el Sub-23
        List<string> needs = Needs();
        // Repeated needs are grouped, so a position missing twice reads as its abbreviation
        // followed by ×2.
        _need.Text = needs.Count == 0 ? "Sin huecos por posición"
            : "Faltan: " + string.Join(" · ", needs.GroupBy(n => n).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key));
        RefreshSimBar();
    }

    /// <summary>
    /// Lists the missing players in the user's Sub-23 squad, one entry per missing player. Hitter
    /// needs come from PlayerGenerator.Sub23Hitters, and pitchers need six, each missing one added
    /// as "L".
    /// </summary>
    internal List<string> Needs()
    {
        List<Player> squad = RosterAI.Sub23Squad(C.League, C.State.UserTeamId, C.State.Year).ToList();
        List<string> req = [];
        // Each distinct position's required count is how often it appears in Sub23Hitters.
        // Example: listed twice with one such player in the squad adds one entry.
        foreach (IGrouping<Position, Position> g in PlayerGenerator.Sub23Hitters.GroupBy(x => x))
            for (int i = squad.Count(p => p.Position == g.Key); i < g.Count(); i++) req.Add(PositionInfo.Abbr(g.Key));
        // Pitchers are counted by role, not position, against a fixed target of six.
        for (int i = squad.Count(p => p.IsPitcher); i < 6; i++) req.Add("L");
        return req;
    }

    /// <summary>
    /// Fills the band with the pick's team colour, portrait and text. The user's own logo is not
    /// drawn in the bleed. Without animation, every part goes straight to its final state. With
    /// animation, the shirt is removed and the wipe, portrait reveal and text fade run in parallel.
    /// </summary>
    void ShowLast(DraftPick pick, bool animate)
    {
        Team team = C.League.Team(pick.TeamId);
        Player pp = C.League.Player(pick.PlayerId);
        bool mine = team.Id == C.State.UserTeamId;
        // La revelación: la banda de color barre con el logo del equipo y la
        // camiseta se pinta al final (bible §5).
        Color team0 = Art.Bleed(team);
        _bleed.Set(team0, mine ? null : Art.LogoBig(team.Abbr));   // tu propio logo no se dibuja
        _lastPort.Visible = true; _lastInfo.Visible = true;
        _lastPort.Apply(team, pp.Id);      // el pick es de equipo real: siempre de camiseta
        _lastPort.SetSeam(team0.Lightened(0.35f));
        _lastTab.Text = $"{(mine ? "TU PICK" : "ÚLTIMO PICK")} · R{pick.Round} #{pick.Number}";
        _lastName.Text = pp.FullName.ToUpperInvariant();
        _lastLine.Text = $"{PositionInfo.Abbr(pp.Position)} · {pp.Age(C.State.Year)} AÑOS · DE {pp.BirthPlace.ToUpperInvariant()}";

        // Kills any running reveal first, so back-to-back picks never leave two tweens writing the
        // same properties.
        _pickTween?.Kill();
        if (!animate)
        {
            _lastPort.Reveal = 1f; _bleed.Wipe = 1f; _lastInfo.Modulate = Colors.White;
            return;
        }
        // Apply has already set the team; street clothes hide the shirt until the Reveal tween
        // brings it back.
        _lastPort.StreetClothes(pp.Id);    // sin camiseta hasta que el telón la descubre
        _bleed.Wipe = 0f;
        _lastInfo.Modulate = new Color(1, 1, 1, 0);
        // Parallel timings: the wipe runs 0.5 s, the portrait reveal 0.75 s after a 0.12 s delay,
        // and the text fades in over 0.35 s after 0.15 s.
        _pickTween = CreateTween().SetParallel();
        _pickTween.TweenMethod(Callable.From<float>(v => _bleed.Wipe = v), 0f, 1f, 0.5f).SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
        _pickTween.TweenMethod(Callable.From<float>(v => _lastPort.Reveal = v), 0f, 1f, 0.75f).SetDelay(0.12f)
            .SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.InOut);
        _pickTween.TweenProperty(_lastInfo, "modulate:a", 1f, 0.35f).SetDelay(0.15f);
    }

    /// <summary>
    /// Common step for every pick, offline or live: the pool row switches to the new team's shirt,
    /// fully revealed, and is updated, then the band shows the pick.
    /// </summary>
    void OnPicked(DraftPick pick, bool animate)
    {
        if (_rows.TryGetValue(pick.PlayerId, out Row? r))
        { Team team = C.League.Team(pick.TeamId); r.Port.Apply(team, r.P.Id); r.Port.Reveal = 1f; UpdateRow(r); }
        ShowLast(pick, animate);
    }

    // ------------------------------------------------------------ motor

    void AiPick(bool animate)
    {
        // Returns without picking online, when the draft is done, or on the user's turn, so a
        // stray timer or the Next button never picks for the user.
        if (Online || D.Done || C.UserOnTheClock) return;   // el tuyo lo eliges en la mesa
        // The elapsed time of the advance plus the UI refresh is reported to the perf probe under
        // "draft.pick".
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        DraftPick? pick = C.DraftAdvance();   // un pick de la IA
        if (pick is null) return;
        OnPicked(pick, animate);
        AfterPicks();
        double ms = System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        Perf.PerfProbe.Cost("draft.pick", ms);
    }

    /// <summary>
    /// Runs after any batch of picks: resets every pick button from the clock and pool status, then
    /// refreshes the header and the table filter.
    /// </summary>
    void AfterPicks()
    {
        bool me = C.UserOnTheClock;
        // Same visibility rule as in UpdateRow, applied to every row at once since the turn may
        // have changed.
        foreach (Row r in _rows.Values) r.Pick.Visible = (me || Online) && r.P.Status == PlayerStatus.DraftPool;
        RefreshHeader();
        ApplyFilter();
    }

    /// <summary>
    /// Online, your turn sends a live pick and off turn toggles the list. Offline, the pick is only
    /// allowed on the user's clock, and the non-exact values and grade are captured first so the
    /// reveal can compare them with the real ones.
    /// </summary>
    internal void UserPick(Player p)
    {
        if (Online)
        {
            if (MyLiveTurn) { LivePick(p); return; }
            ToggleList(p);     // fuera de turno, añade o quita de tu lista (bible §11)
            return;
        }
        // Off the clock offline, the call is ignored; the table hides the button then, but the
        // card or debug helpers can still reach this.
        if (!C.UserOnTheClock) return;
        // Lo que el scouting mostraba antes de fichar, para la revelación.
        Dictionary<string, (int v, int pot)> shown = [];
        foreach (DraftAttrs.Attr a in DraftAttrs.Hitter.Concat(DraftAttrs.Pitcher).Concat(DraftAttrs.Mental).SelectMany(g => g.Rows))
        {
            (int, int, int) raw = DraftAttrs.Shown(p, a, exact: false);
            shown[a.Name] = (raw.Item1, raw.Item2);
        }
        string grade = Scouting.GradeShown(p, false, C.League, C.State.UserTeamId);
        // DraftPlayer returns an error message or null. On error nothing has changed and the toast
        // is the only effect.
        string? err = C.DraftPlayer(p.Id);
        if (err is not null) { _shell.Toast(err); return; }
        GameState.Save();
        _ficha.Close(resume: false);   // ya fichado, no hace falta la ficha
        DraftPick pick = D.Picks[^1];
        OnPicked(pick, animate: false);
        // The timer is stopped and not rescheduled here; picking resumes only when Schedule runs
        // again, as through Resume.
        AfterPicks(); StopAuto();
        _reveal.Show(p, pick, shown, grade);
    }

    /// <summary>
    /// Opening the card stops the AI clock. Resume restarts it, and Busy keeps Schedule from
    /// starting it while either popup is visible.
    /// </summary>
    internal void OpenFicha(Player p) { StopAuto(); _ficha.Show(p); }
    internal void Resume() => Schedule();
    /// <summary>
    /// Schedule checks this, so no automatic pick lands while the card or the reveal is open.
    /// </summary>
    internal bool Busy => _ficha.Visible || _reveal.Visible;

    /// <summary>Pick en vivo pendiente de que el servidor lo confirme: guarda lo
    /// que se mostraba para la revelación cuando llegue el pick.</summary>
    (Player p, Dictionary<string, (int v, int pot)> shown, string grade)? _livePending;

    /// <summary>
    /// async void: sends the pick and keeps the snapshot in _livePending until the server's pick
    /// event arrives. An error reply clears the pending state and shows a toast.
    /// </summary>
    async void LivePick(Player p)
    {
        // A second click while a pick is pending is ignored, so one request is in flight at most.
        if (GameState.Online is not { } on || _livePending is not null) return;
        // Igual que offline: la revelación compara con lo que el scouting mostraba.
        Dictionary<string, (int v, int pot)> shown = [];
        foreach (DraftAttrs.Attr a in DraftAttrs.Hitter.Concat(DraftAttrs.Pitcher).Concat(DraftAttrs.Mental).SelectMany(g => g.Rows))
        {
            (int, int, int) raw = DraftAttrs.Shown(p, a, exact: false);
            shown[a.Name] = (raw.Item1, raw.Item2);
        }
        _livePending = (p, shown, Scouting.GradeShown(p, false, C.League, C.State.UserTeamId));
        // A null reply means accepted. The reveal waits for OnLivePick to receive the matching
        // player.
        if (await on.DraftPick(p.Id) is { } err)
        {
            _livePending = null;
            _shell.Toast(err);
        }
    }

    /// <summary>
    /// Handles every server pick, animated. If it is the one the user sent, the pending reveal
    /// opens. Otherwise an automatic pick for the user brings a toast. An automatic pick for
    /// another human owner, found by team abbreviation, sets _lastAuto for the live band, and any
    /// other pick clears it.
    /// </summary>
    void OnLivePick(DraftPick pick, bool auto)
    {
        if (!IsInsideTree()) return;
        OnPicked(pick, animate: true);
        AfterPicks();   // el reloj pasa y "TE TOCA" al siguiente
        // Matched by player id, so a pick that differs from the one sent does not open the reveal.
        if (_livePending is { } w && w.p.Id == pick.PlayerId)
        {
            _livePending = null;
            _ficha.Close(resume: false);
            _reveal.Show(w.p, pick, w.shown, w.grade);
        }
        else if (auto && pick.TeamId == C.State.UserTeamId)
            _shell.Toast("Se acabó tu tiempo: tu lista eligió a " + C.League.Player(pick.PlayerId).FullName + ".");
        // Team distingue homónimos, Username no es único (bible §11)
        MemberDto? actor = GameState.Online?.Detail.Members.FirstOrDefault(m => m.Team == C.League.Team(pick.TeamId).Abbr);
        // Pick automático de otro dueño ausente: se anuncia en la banda (bible §11).
        _lastAuto = auto && actor is not null && pick.TeamId != C.State.UserTeamId
            ? $"#{pick.Number} · {actor.Username} no está: su lista eligió a {C.League.Player(pick.PlayerId).FullName} ({PositionInfo.Abbr(C.League.Player(pick.PlayerId).Position)})"
            : null;
    }

    /// <summary>En vivo la banda cambia según el estado: quién está en el
    /// reloj, el draft sin reloj o el draft terminado.</summary>
    void RefreshLiveStrip()
    {
        // Rebuilds the live band from scratch each call: the finished draft, a draft with no clock
        // that lists members and their connection, or the team on the clock with its mode.
        if (!Online || !IsInsideTree()) return;
        if (GameState.Online is not { } on) return;
        UiKit.ClearChildren(_liveRow);
        _liveClock = null;
        DraftClockDto? dc = on.DraftClock;
        // Ausente: un dueño humano sin conexión por el que elige la IA (bible §11).
        bool absent = dc is not null && !dc.Human && C.IsHuman(dc.TeamId) && dc.TeamId != C.State.UserTeamId;
        // absent is true when the AI holds the clock for a human team other than the user's. The
        // band then turns red with cream text.
        Label LiveInfo(string t) => UiKit.Label(t.ToUpperInvariant(), 12, absent ? Palette.Card : Palette.Gold, Fonts.Spaced(Fonts.DisplayBold, 2));
        _live.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(
            absent ? Palette.Red : NavyC, Palette.Ink, 3, 0, 0, 0, 4));
        // The draining bar only makes sense for a human clock, which has a deadline.
        _liveDrain.Visible = dc?.Human == true;
        // A finished draft takes precedence over any clock state.
        if (D.Done)
        {
            _liveRow.AddChild(LiveInfo("Draft completo"));
            _liveRow.AddChild(UiKit.Label($"{D.Order.Count} picks · el comisionado cierra el draft y abre la pretemporada", 13, Palette.OnInk, Fonts.Mono));
            return;
        }
        // With no clock running, the band lists each member with a green or red dot and a count of
        // those connected.
        if (dc is null)
        {
            _liveRow.AddChild(LiveInfo("Draft en vivo · cerrado"));
            foreach (MemberDto m in on.Detail.Members)
            {
                TextureRect lg = Art.Picture(Art.Logo(m.Team), 30, 34);
                Panel dot = new Panel { CustomMinimumSize = new Vector2(10, 10), SizeFlagsVertical = SizeFlags.ShrinkCenter };
                dot.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(m.Online ? LiveC : Palette.Red, Palette.OnInk, 1, 5));
                _liveRow.AddChild(UiKit.HBox(6, lg, dot, UiKit.Label(m.Username, 13, m.Online ? Palette.OnInk : RedOnNavy, Fonts.BodyBold)));
            }
            _liveRow.AddChild(UiKit.Spacer(true));
            _liveRow.AddChild(UiKit.Label($"{on.Detail.Members.Count(m => m.Online)} de {on.Detail.Members.Count} conectados", 12, new Color(Palette.OnInk, 0.8f), Fonts.Mono));
            return;
        }
        // The on-clock layout: the number, the team logo, who is picking, a hint on the right and
        // either a countdown or waiting dots.
        Team ot = C.League.Team(dc.TeamId);
        _liveRow.AddChild(LiveInfo($"En el reloj · #{dc.Number}"));
        _liveRow.AddChild(Art.Picture(Art.Logo(ot.Abbr), 42, 48));
        bool mineTurn = on.MyDraftTurn;
        // Priority: your turn, then a human director (the province when none is named), then the
        // AI picking normally, then an absent owner whose list picks.
        _liveRow.AddChild(UiKit.Label(
            mineTurn ? "TU TURNO" : dc.Human ? dc.Director ?? ot.Province : !absent ? $"IA · {ot.Province}" : $"{dc.Director ?? ot.Abbr} no está: elige su lista",
            mineTurn ? 20 : 18, Palette.OnInk, Fonts.BodyBold));
        // For the AI's normal turn the hint shows the last automatic-pick announcement when one
        // exists.
        Label right = UiKit.Label(
            mineTurn ? "Elegir en la tabla o en la Ficha · si se acaba, tu lista"
            : dc.Human ? "elige en vivo · si se acaba su tiempo, su lista"
            : !absent ? _lastAuto ?? "elige en 2 s, con la revelación del uniforme"   // o el anuncio del último pick automático
            : "su lista primero, la IA si se acabó",
            12, new Color(Palette.OnInk, 0.8f), Fonts.Mono);
        right.ClipText = true;
        right.SizeFlagsHorizontal = SizeFlags.Expand | SizeFlags.Fill;
        _liveRow.AddChild(right);
        // Only a human clock gets a countdown label, and LiveTicket writes into it.
        if (dc.Human)
        {
            _liveClock = UiKit.Label("", 44, Palette.Gold, Fonts.Display);
            _liveRow.AddChild(_liveClock);
        }
        // La IA no tiene reloj: puntos de espera.
        else _liveRow.AddChild(UiKit.Label("···", 40, !absent ? Palette.Gold : Palette.Card, Fonts.Display));
        // The new clock label is empty, so the cached second is reset to force the next write.
        _liveShown = -1;
    }

    /// <summary>Ticket en vivo mientras elige otro: cuándo llega tu próximo pick.</summary>
    void NextPickTicket(DraftState d, int perRound)
    {
        // Shown online while another team picks: finds the user's first order index at or after
        // Next, or −1 when none remains.
        int me = C.State.UserTeamId;
        // Example: Next 7 with the user at index 9 shows "R1 · #10" (with at least 10 per round)
        // and "En 2 picks".
        int yo = d.Order.Select((t, i) => (t, i)).Where(x => x.t == me && x.i >= d.Next).Select(x => x.i).DefaultIfEmpty(-1).First();
        _tTab.Text = "TU PRÓXIMO PICK"; _tLogo.Visible = false; _tBar.Visible = false;
        _tBig.AddThemeColorOverride("font_color", Palette.Ink);
        _tBig.AddThemeFontSizeOverride("font_size", 38);
        // With no own pick left, the ticket shows a dash.
        if (yo < 0) { _tBig.Text = "—"; _tSub.Text = "Ya pasaron tus picks"; return; }
        _tBig.Text = $"R{yo / Math.Max(1, perRound) + 1} · #{yo + 1}";
        // One pick away names the team now on the clock instead of a count.
        int en = yo - d.Next;
        _tSub.Text = en == 1 ? "Ya casi: después de " + C.League.Team(d.Order[d.Next]).Abbr : $"En {en} picks";
    }

    /// <summary>
    /// Called when the server clock changes: rebuilds the band and updates undrafted rows, because
    /// the turn changes the button text. It then refreshes the header and filter and keeps frame
    /// processing tied to the clock.
    /// </summary>
    void OnLiveClock()
    {
        if (!IsInsideTree()) return;
        _liveShown = -1;
        RefreshLiveStrip();
        foreach (Row r in _rows.Values) if (r.P.Status == PlayerStatus.DraftPool) UpdateRow(r);
        AfterPicks();
        // Autopick: con tu turno en vivo, elige el mejor disponible a los 2 s.
        if (MyLiveTurn && DuelScreen.AutoPick)
            GetTree().CreateTimer(2.0).Timeout += () =>
            {
                // The 2 s timer runs outside this node's life, so it checks again that the screen
                // is alive and that the turn is still yours.
                if (!IsInsideTree() || !MyLiveTurn) return;
                // Picks the available player with the lowest grade index of the true potential
                // grade, not the shown one.
                if (Draft.Available(C.League, D).OrderBy(x => PlayerText.GradeIndex(x.PotentialGrade)).FirstOrDefault() is { } p)
                    UserPick(p);
            };
        // Processing runs only while a clock exists; _Process also turns itself off.
        SetProcess(GameState.Online?.DraftClock is not null);
    }

    /// <summary>
    /// Seconds left are rounded up and floored at zero. Example: 42.3 s left shows 43 as "0:43",
    /// and 75 s shows "1:15". _liveShown skips frames within the same second.
    /// </summary>
    void LiveTicket()
    {
        if (GameState.Online is not { } on || on.DraftClock is not { } dc || D.Done) return;
        // The bar fill is 1 − remaining / 60, assuming a 60 s window; 45 s left gives 0.25. The
        // gold drain below is the band width × remaining / 60, clamped to 0..1.
        int left = (int)Math.Ceiling(Math.Max(0, on.DraftClockEndsAt - NetDuel.Clock));
        if (left == _liveShown) return;
        _liveShown = left;
        // Reloj en minutos y segundos.
        string t = $"{left / 60}:{left % 60:00}";
        if (_liveClock is not null) _liveClock.Text = t;
        // Only on the user's turn does the ticket follow the server clock.
        if (on.MyDraftTurn)   // el subtítulo y la barra del ticket siguen tu reloj (bible §11)
        {
            _tSub.Text = "Elige en la tabla o en la Ficha";
            _tBar.Value = (float)Math.Clamp(1 - (on.DraftClockEndsAt - NetDuel.Clock) / 60f, 0, 1);
        }
        // Pick humano: la barra dorada se vacía al ritmo del reloj.
        if (dc.Human) _liveDrain.CustomMinimumSize = new Vector2((float)(_live.Size.X * Math.Clamp((on.DraftClockEndsAt - NetDuel.Clock) / 60f, 0, 1)), 5);
    }

    /// <summary>
    /// Per frame only while a server clock exists; otherwise it switches itself off.
    /// </summary>
    public override void _Process(double delta)
    {
        if (GameState.Online?.DraftClock is null) { SetProcess(false); return; }
        LiveTicket();
    }

    /// <summary>
    /// Toggles the player in a copy of the list: removed if present, otherwise appended at the end.
    /// The change goes through GameState.Act, and on error only a toast appears.
    /// </summary>
    void ToggleList(Player p)
    {
        List<int> l = [.. MyList];
        // Remove returns false when absent, which is the case that appends.
        if (!l.Remove(p.Id)) l.Add(p.Id);
        // On success the row, the open card and the shell chrome are refreshed to show the new
        // position.
        if (GameState.Act(new SetDraftPrefs(l)) is { } err) { _shell.Toast(err); return; }
        if (_rows.TryGetValue(p.Id, out Row? r)) UpdateRow(r);
        if (_ficha.Visible) _ficha.Show(p);
        _shell.UpdateChrome();
    }

    /// <summary>
    /// Label for the card's action. Drafted players get an empty label. Online, your turn offers
    /// the pick; off turn the label states list membership. Offline, it says pick now, wait for
    /// your next pick, or plain "Elegir" when no own pick remains.
    /// </summary>
    internal string PickLabel(Player p)
    {
        if (p.Status != PlayerStatus.DraftPool) return "";
        if (Online && MyLiveTurn) return $"Elegir · pick {D.Next + 1}";
        if (Online)
        {
            int i = MyList.IndexOf(p.Id);
            return i < 0 ? "Añadir a mi lista" : $"En mi lista · #{i + 1} (quitar)";
        }
        // Both pick labels use Next + 1, the 1-based number of the pick on the clock.
        if (C.UserOnTheClock) return $"Elegir · pick {D.Next + 1}";
        // Gives the 1-based number of the user's next pick. FirstOrDefault returns 0 when none
        // remains, which selects plain "Elegir".
        int idx = D.Order.Select((t, i) => (t, i)).Where(x => x.t == C.State.UserTeamId && x.i >= D.Next).Select(x => x.i + 1).FirstOrDefault();
        return idx > 0 ? $"Elegir · espera tu pick {idx}" : "Elegir";
    }

    /// <summary>
    /// Same rule as the pick button's visibility: online or on the clock, and only undrafted
    /// players.
    /// </summary>
    internal bool CanPick(Player p) => (Online || C.UserOnTheClock) && p.Status == PlayerStatus.DraftPool;
    internal Career Career => C;

    // ------------------------------------------------ barra de simulación

    void StopAuto() { _auto.Stop(); _barTween?.Kill(); _tBar.Value = 0; }

    /// <summary>
    /// Always stops first, so there is never more than one running timer or bar tween. It restarts
    /// only offline, inside the tree, with the draft open, the user off the clock and no popup
    /// open.
    /// </summary>
    void Schedule()
    {
        StopAuto();
        // El draft en vivo no corre timers locales: manda el servidor (bible §11).
        if (Online || !IsInsideTree() || D.Done || C.UserOnTheClock || Busy) return;
        // Timer and bar tween share AutoSeconds, so the bar fills as the pick fires.
        _auto.Start(AutoSeconds);
        _barTween = CreateTween();
        _barTween.TweenMethod(Callable.From<float>(v => _tBar.Value = v), 0f, 1f, AutoSeconds);
    }

    /// <summary>Botones de simulación del draft en la barra inferior.</summary>
    public void FillSimBar(HBoxContainer bar)
    {
        // The sim bar buttons. Next makes one AI pick and reschedules; it does nothing on the
        // user's turn. "Hasta mi turno" runs picks up to the user's turn, and "Simular resto" runs
        // the rest and saves. In both batches only the last pick animates, because each ShowLast
        // kills the previous tween.
        _bNext = UiKit.Button("Siguiente ›", () => { if (!C.UserOnTheClock) { AiPick(true); Schedule(); } });
        _bMine = UiKit.Button("Hasta mi turno »", () =>
        {
            StopAuto();
            // StopAuto runs first so the timer cannot add a pick while the batch is applied.
            List<DraftPick> made = C.DraftToUserTurn();
            // Each pick still goes through OnPicked so every row and the band stay in sync.
            for (int i = 0; i < made.Count; i++) OnPicked(made[i], animate: i == made.Count - 1);
            AfterPicks(); Schedule();
        });
        _bRest = UiKit.Button("Simular resto", () =>
        {
            StopAuto();
            // The rest of the draft runs here; Schedule is not called, since nothing remains to
            // time.
            List<DraftPick> made = C.DraftSimRest();
            for (int i = 0; i < made.Count; i++) OnPicked(made[i], animate: i == made.Count - 1);
            GameState.Save();
            AfterPicks();
        });
        // Closing is handed to the shell and shown only once the draft is done.
        _bClose = UiKit.PrimaryButton("Cerrar draft", () => _shell.FinishDraft());
        _simInfo = UiKit.Mono("");
        foreach (Button b in new[] { _bNext, _bMine, _bRest }) b.FocusMode = FocusModeEnum.None;
        bar.AddChild(_bNext); bar.AddChild(_bMine); bar.AddChild(_bRest); bar.AddChild(_bClose);
        bar.AddChild(UiKit.Spacer()); bar.AddChild(_simInfo);
        RefreshSimBar();
    }

    /// <summary>
    /// Updates visibility and enablement of the sim bar: while the draft is open the three sim
    /// buttons show, and once it is done only Close shows.
    /// </summary>
    void RefreshSimBar()
    {
        // A guard for a bar that has not been built or has been freed, since RefreshHeader calls
        // this on every refresh.
        if (_bNext is null || !GodotObject.IsInstanceValid(_bNext)) return;   // barra aún sin crear o liberada
        DraftState d = D;
        bool me = C.UserOnTheClock;
        // True while the user still owns an order index at or after the pick on the clock.
        bool hasPickAhead = d.Order.Select((t, i) => (t, i)).Any(x => x.t == C.State.UserTeamId && x.i >= d.Next);
        _bNext.Visible = _bMine!.Visible = _bRest!.Visible = !d.Done;
        _bClose!.Visible = d.Done;
        // Both buttons are disabled on the user's turn, and "Hasta mi turno" also when no own pick
        // remains.
        _bNext.Disabled = me; _bMine.Disabled = me || !hasPickAhead;
        _simInfo!.Text = d.Done ? "Los no elegidos desaparecen · la EIDE rellena hasta 15"
            : me ? "Te toca: elige en la tabla o en la Ficha" : "La IA elige sola · 1 pick cada 1,4 s";
    }

    // ------------------------------------------------------ helpers DEBUG

    internal void DebugOpenFicha()
    {
        // Opens the best available hitter: false sorts before true, so hitters come first, then
        // the lowest grade index.
        if (Draft.Available(C.League, D).OrderBy(x => x.IsPitcher).ThenBy(x => PlayerText.GradeIndex(x.PotentialGrade)).FirstOrDefault() is Player p) OpenFicha(p);
    }

    internal void DebugUserPick()
    {
        // Picks the best grade overall, with hitters first on ties, through the normal UserPick
        // path.
        if (Draft.Available(C.League, D).OrderBy(x => PlayerText.GradeIndex(x.PotentialGrade)).ThenBy(x => x.IsPitcher).FirstOrDefault() is Player p) UserPick(p);
    }
}
