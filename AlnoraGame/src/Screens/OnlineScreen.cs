using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Online;
using Alnora.Game.Online;
using Alnora.Game.Ui;
using Key = Godot.Key;
namespace Alnora.Game.Screens;

/// <summary>
/// Juego en línea: cuenta, ligas, invitaciones y amigos. Dos columnas como el menú, pero la
/// izquierda son BOLETOS y la derecha es la hoja de amigos.
/// </summary>
public partial class OnlineScreen : Control
{
    private const string GameLogo = "res://assets/league/ALNORA_Manager_logo.png";
    private const string BallDisc = "res://assets/league/ALNORA_Manager_disc.png";
    private const string BallLetters = "res://assets/league/ALNORA_Manager_letters.png";

    private static readonly Color Navy = Color.FromHtml("#141A31");
    private static readonly Color Ok = Color.FromHtml("#3F9A55");
    private static readonly Color Paper2 = Palette.PaperDark;

    private static bool Calm => Settings.ReducedMotion;

    /// <summary>Prueba de UI: datos fijos, sin servidor.</summary>
    public sealed record MockData(string Username,
        List<LeagueSummary> Leagues,
        FriendsResponse Friends,
        List<InviteDto> Invites,
        Dictionary<Guid, List<MemberDto>> Members = null);
    private sealed partial class Ticket : Control
    {
        public enum Kind { League, Invite, Create, Closed }
        private static readonly StyleBoxFlat Solid = ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6);
        private static readonly StyleBoxFlat Shadow = ThemeFactory.Box(Palette.Ink, Palette.Ink, 0, 6);

        public string Key = "";
        public readonly float H;
        public Action Activate, Decline;

        private readonly Kind _kind;
        private readonly string _team;
        private readonly Texture2D _logo;
        private readonly Color _col;
        private readonly Label _name = UiKit.Label("", 38, Palette.Ink, Fonts.Display),
            _sm = UiKit.Label("", 13, Palette.InkSoft, Fonts.Mono),
            _phase = UiKit.Label("", 52, Palette.Red, Fonts.Display, HorizontalAlignment.Center),
            _stub = UiKit.Label("", 28, Palette.Ink, Fonts.Spaced(Fonts.Display, 1), HorizontalAlignment.Center);
        private readonly HBoxContainer _dirs = UiKit.HBox(12);   // los capitanes del equipo: dot + nombre
        private readonly Control _dirsClip = new Control   // recorta la tira: no debe empujar la columna
        {
            ClipContents = true, CustomMinimumSize = new Vector2(0, 18), MouseFilter = MouseFilterEnum.Ignore, Visible = false,
        };
        private readonly CenterContainer _tabBox = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        private readonly Label _decline = UiKit.Label("Rechazar ✕ · Supr", 12, Palette.Red, Fonts.MonoSemi, HorizontalAlignment.Center);
        private readonly float _bleedW;
        private const float StubW = 140;

        private float _t;                       // 0 reposo · 1 foco
        private Tween _tw;

        public Ticket(Kind kind, string team, float h)
        {
            _kind = kind; _team = team; H = h;
            _logo = team != null ? Art.Logo(team) : null;
            // team must be an abbreviation present in LeagueData.Provinces. First throws
            // InvalidOperationException otherwise, and so does the same lookup in BuildTickets.
            _col = team != null ? Art.Bleed(new Team
            {
                Abbr = team,
                PrimaryColor = LeagueData.Provinces.First(p => p.Abbr == team).Primary,
            }) : Palette.Ink;
            // Only tickets with a team get the 240 px colour plate. A null team gives a zero-width
            // spacer, and _Draw skips the plate.
            _bleedW = team != null ? 240f : 0f;

            // Closed tickets ignore the mouse: no hover focus and no click activation.
            MouseFilter = kind == Kind.Closed ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;

            var row = UiKit.HBox(0);
            row.MouseFilter = MouseFilterEnum.Ignore;
            // El plato: ancho fijo a la izquierda, lo pinta _Draw.
            row.AddChild(new Control { CustomMinimumSize = new Vector2(_bleedW, 0), MouseFilter = MouseFilterEnum.Ignore });

            var info = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
            info.AddThemeConstantOverride("margin_left", team != null ? 20 : 28);
            info.AddThemeConstantOverride("margin_right", 12);
            var col = UiKit.VBox(4, _name, _sm, _dirsClip);
            col.Alignment = BoxContainer.AlignmentMode.Center;
            col.MouseFilter = MouseFilterEnum.Ignore;
            // El título NUNCA salta de línea: si el nombre de la liga es largo, se recorta con
            // puntos.
            _name.ClipText = true;
            _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _sm.ClipText = true;
            _sm.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            // Los capitanes: si no caben todos, la tira se recorta (ver FitDirectors).
            _dirs.MouseFilter = MouseFilterEnum.Ignore;
            _dirsClip.AddChild(_dirs);
            _dirsClip.Resized += FitDirectors;
            info.AddChild(col);
            info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(info);

            // Create and closed tickets have no phase column. The others reserve 120 px so the
            // stub line sits at the same x on every ticket.
            _phase.CustomMinimumSize = new Vector2(_kind == Kind.Create || _kind == Kind.Closed ? 0 : 120, 0);
            row.AddChild(_phase);
            row.AddChild(new Control { CustomMinimumSize = new Vector2(18, 0), MouseFilter = MouseFilterEnum.Ignore });
            var stubCol = UiKit.VBox(4, _stub);
            stubCol.Alignment = BoxContainer.AlignmentMode.Center;
            stubCol.CustomMinimumSize = new Vector2(StubW, 0);
            stubCol.MouseFilter = MouseFilterEnum.Ignore;
            if (_kind == Kind.Invite) stubCol.AddChild(_decline);
            row.AddChild(stubCol);
            foreach (var l in new[] { _name, _sm, _phase, _stub, _decline })
                l.MouseFilter = MouseFilterEnum.Ignore;   // el hit lo decide el boleto, no la etiqueta

            AddChild(row);
            // The row is inset 3 px on each side. The 874 width is the 880 ticket width minus 2 *
            // 3, and h - 6 does the same vertically, so the 3 px border of the Solid box stays
            // outside the content.
            row.Position = new Vector2(3, 3);
            row.Size = new Vector2(874, h - 6);

            if (kind == Kind.Closed)   // el cerrado va apagado
            {
                _name.AddThemeColorOverride("font_color", Palette.Muted);
                _stub.AddThemeColorOverride("font_color", Palette.Muted);
            }
            if (kind == Kind.Invite) _phase.Modulate = new Color(1, 1, 1, 0.6f);

            // La etiqueta de aviso cuelga del borde superior.
            var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
            tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 4, 14, 1, 0));
            tag.AddChild(UiKit.Label(kind == Kind.Invite ? "ENTER ACEPTA" : "ENTER",
                15, Palette.Card, Fonts.Spaced(Fonts.Display, 2)));
            _tabBox.AddChild(tag);
            // The tab sits 19 px above the ticket's top edge, outside its rect. It starts fully
            // transparent.
            _tabBox.Position = new Vector2(0, -19);
            _tabBox.Size = new Vector2(880, 30);
            _tabBox.Modulate = new Color(1, 1, 1, 0);
            AddChild(_tabBox);
        }

        public void SetTexts(string name, string sm, string phase, string stub)
        {
            // The smaller line is hidden when empty, so an empty string takes no height in the
            // column.
            _name.Text = name.ToUpperInvariant(); _sm.Text = sm; _sm.Visible = sm.Length > 0;
            // Short phase texts keep the large size. "J12" (3 chars) uses 52, "PLAYOFFS" (8) and
            // "PRETEMP." (8) use 34, and the 5-char limit covers values up to "DRAFT".
            _phase.Text = phase; _phase.AddThemeFontSizeOverride("font_size", phase.Length <= 5 ? 52 : 34);
            // League and invite tickets keep the phase label even when it is empty, so every
            // ticket of those kinds lines up at the same column. Create and closed tickets drop
            // it.
            _phase.Visible = phase.Length > 0 || _kind is Kind.League or Kind.Invite;
            _stub.Text = stub;
        }

        /// <summary>Los capitanes, con su punto de presencia. Primero los desconectados y, entre
        /// iguales, tú.</summary>
        public void SetDirectors(List<MemberDto> ms, Guid me)
        {
            UiKit.ClearChildren(_dirs);
            // OrderBy on a bool puts false first, so offline members lead. Within each group,
            // UserId != me is false only for the local user, so "tú" comes first.
            foreach (var m in ms.OrderBy(m => m.Online).ThenBy(m => m.UserId != me))
            {
                var c = m.Online ? Palette.InkSoft : Palette.Red;
                var nm = m.UserId == me ? "tú" : m.Username;
                var item = UiKit.HBox(5,
                    Dot(m.Online ? DotKind.On : DotKind.Off, 9),
                    UiKit.Label(m.Online ? nm : $"{nm} · desconectado", 13, c,
                        m.Online ? Fonts.Mono : Fonts.MonoSemi));
                item.MouseFilter = MouseFilterEnum.Ignore;
                _dirs.AddChild(item);
            }
            // El último ítem es el anuncio «+N» de los que no caben.
            if (ms.Count > 0)
                _dirs.AddChild(UiKit.Label("", 13, Palette.InkSoft, Fonts.Mono));
            _dirsClip.Visible = ms.Count > 0;
            FitDirectors();
        }

        /// <summary>
        /// Cada entrada lleva su propio ancho: se mide con su fuente y su separación reales y se
        /// muestran las que quepan enteras; el resto queda detrás del «+N».
        /// </summary>
        private void FitDirectors()
        {
            // Every child but the last is a director entry, so n counts entries only. With no
            // members n is 0 and nothing is measured; with one member and its "+N" label n is 1.
            var n = _dirs.GetChildCount(false) - 1;   // el último ítem es el "+N"
            if (n <= 0) return;

            // Before the first layout the clip width is 0. The pool > 0 test below then lets every
            // entry through, and the Resized hook runs this again once the real width is known.
            var pool = _dirsClip.Size.X;
            var sep = _dirs.GetThemeConstant("separation");
            var more = (Label)_dirs.GetChild(n, false);
            var shown = 0;
            float used = 0;
            for (var i = 0; i < n; i++)
            {
                var w = ((Control)_dirs.GetChild(i, false)).GetCombinedMinimumSize().X;   // su punto + su nombre
                // When this is not the last entry, room is kept for the "+N" label that would
                // follow if the loop stopped here. For example, with n = 4 at i = 1 it measures
                // "+2", the two entries after this one.
                var gap = i < n - 1
                    ? sep + Fonts.Mono.GetStringSize($"+{n - i - 1}",
                        HorizontalAlignment.Left, -1, 13).X   // la recámara del anuncio, por si este es el último que entra
                    : 0;
                // An entry is shown only if it fits whole together with that reserved label. The
                // first entry that overflows ends the run, so the shown entries are always a
                // prefix of the list.
                if (pool > 0 && used + w + gap > pool) break;
                // The separator is added after each accepted entry, because the next entry starts
                // one separation further on.
                used += w + sep;
                shown++;
            }
            for (var i = 0; i < n; i++)
                ((CanvasItem)_dirs.GetChild(i, false)).Visible = i < shown;
            // n - shown is at least 1 whenever the label is visible. With 5 entries and 3 shown it
            // reads "+2".
            more.Text = $"+{n - shown}";
            more.Visible = shown < n;   // si todos cupieron, no hay nada de qué avisar
            // The strip is set to the clip's width and not its full content width. Mathf.Max
            // guards the negative or zero width that comes before layout.
            _dirs.Size = new Vector2(Mathf.Max(pool, 0), 18);   // el rectángulo del recorte, no el de la tira entera
        }

        /// <summary>¿El clic cae sobre «Rechazar»? (hit manual: el boleto es Stop y la etiqueta Ignore).</summary>
        public bool HitDecline(Vector2 local) =>
               _kind == Kind.Invite && _decline.Visible
            && _decline.GetGlobalRect().HasPoint(GetGlobalTransform() * local);

        public void SetFocus(bool on, bool animate)
        {
            // Any running tween is killed first so two tweens never write _t at once.
            _tw?.Kill();
            float to = on ? 1 : 0;
            if (!animate || Calm) { Apply(to); return; }
            // The tween starts from the current _t, not from 0 or 1, so a focus change in
            // mid-animation continues from where it is without jumping.
            var from = _t;
            // Ease-out sin rebote: el color entra firme y va cediendo sin pasarse.
            _tw = CreateTween();
            _tw.TweenMethod(Callable.From<float>(x => Apply(Mathf.Lerp(from, to, PosterFocus.Crisp(x)))), 0f, 1f, 0.20);
        }

        /// <summary>El foco a <paramref name="t"/> (0 reposo · 1 foco): la pestaña de aviso entra
        /// con él y el dibujo (sombra, plato, relleno) lo sigue.</summary>
        private void Apply(float t)
        {
            _t = t;
            _tabBox.Modulate = new Color(1, 1, 1, t);
            QueueRedraw();
        }

        /// <summary>El color de equipo lavado hacia gris: el fondo del plato en reposo.</summary>
        private static Color Washed(Color c) { var y = c.R * 0.30f + c.G * 0.59f + c.B * 0.11f; return new Color(y, y, y).Lerp(c, 0.62f) * new Color(0.96f, 0.96f, 0.96f); }

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            // "lead" covers every non-league kind: invites, create and closed.
            var lead = _kind != Kind.League;
            var lit = !lead || _t > 0.5f;   // el boleto de liga siempre va sólido; los demás, solo en foco
            if (lit)
            {
                // La sombra se corre con el foco; el boleto se queda encima.
                var off = lead ? new Vector2(8, 9) * _t : new Vector2(Mathf.Lerp(5, 8, _t), Mathf.Lerp(5, 9, _t));
                DrawStyleBox(Shadow, new Rect2(off, Size));
                DrawStyleBox(Solid, r);
            }
            if (_team != null)
            {
                // El plato: color de equipo lavado en reposo, pleno en foco; el logo encima.
                var plat = new Rect2(3, 3, _bleedW - 3, Size.Y - 6);
                // Invites never reach the full team colour. At full focus they stop at 85% of the
                // way from washed to pure.
                var shade = _kind == Kind.Invite ? Washed(_col).Lerp(_col, _t * 0.85f) : Washed(_col).Lerp(_col, _t);
                DrawRect(plat, shade);
                if (_logo != null)
                    Art.DrawLogo(this, _logo, Art.FitRect(_logo, plat,
                        MathF.Max(6, MathF.Round(plat.Size.Y * 0.08f))),
                        new Color(1, 1, 1, Mathf.Lerp(0.82f, 1f, _t)));
                // Un filete separa el plato de los datos.
                DrawLine(new Vector2(_bleedW + 1.5f, 3), new Vector2(_bleedW + 1.5f, Size.Y - 3), Palette.Ink, 3f);
            }
            // La marca de corte del stub: una línea discontinua.
            var notch = Size.X - 3 - StubW;
            DrawDashedLine(new Vector2(notch, 6), new Vector2(notch, Size.Y - 6),
                new Color(Palette.Ink, 0.4f), 3f, 7f, true);

            // Sin relleno, el boleto es un contorno punteado.
            if (!lit)
            {
                // A closed ticket never becomes lit: it has no mouse input, and SetFocus(false) is
                // its only call. Its dashed outline is therefore always drawn at 45% ink.
                var fc = _kind == Kind.Closed ? new Color(Palette.Ink, 0.45f) : Palette.Ink;   // el cerrado, disminuido
                const float width = 3f, left = 1.5f, top = 1.5f;
                var right = Size.X - 1.5f;
                var bottom = Size.Y - 1.5f;
                DrawDashedLine(new Vector2(left, top), new Vector2(right, top), fc, width, 10f, true);
                DrawDashedLine(new Vector2(right, top), new Vector2(right, bottom), fc, width, 10f, true);
                DrawDashedLine(new Vector2(right, bottom), new Vector2(left, bottom), fc, width, 10f, true);
                DrawDashedLine(new Vector2(left, bottom), new Vector2(left, top), fc, width, 10f, true);
            }
        }
    }

    private readonly Main _main;
    private readonly MockData _mock;
    private readonly Control _stage;
    private readonly HBoxContainer _account;
    private readonly Label _status;
    private readonly Control _lobby = new Control { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
    private readonly VBoxContainer _ticketList = UiKit.VBox(22);
    private readonly ScrollContainer _ticketScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
    private readonly VBoxContainer _friendList = UiKit.VBox(0);   // todas las filas de la derecha juntas
    private readonly ScrollContainer _friendScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
    private readonly LineEdit _code = new LineEdit { PlaceholderText = "ABC123", MaxLength = 6, CustomMinimumSize = new Vector2(0, 56) };
    private readonly LineEdit _addFriend = new LineEdit { PlaceholderText = "usuario de tu amigo", CustomMinimumSize = new Vector2(0, 36), MaxLength = 20 };
    private readonly Label _footUser = UiKit.Label("", 13, Palette.InkSoft, Fonts.Mono),
        _ligasCount = UiKit.Label("", 12, Palette.Red, Fonts.Spaced(Fonts.MonoSemi, 2));
    private readonly Control _signedOut;          // el acceso sin sesión, dentro del stage
    private readonly Control _signCardHolder = new Control { MouseFilter = MouseFilterEnum.Ignore };
    private readonly List<Ticket> _tickets = new();
    private readonly List<Row> _rows = new();
    private int _col, _li, _ri;
    private string _leftKey, _rightKey;
    private bool _busy;
    private bool _refreshQueued;
    private bool _signedIn;
    private AcceptDialog _popup;
    // Debounce del refresco en vivo: una ráfaga de eventos dispara un solo Refresh, al final.
    private const double RefreshDebounce = 0.3;
    /// <summary>
    /// Stays Guid.Empty until a session exists. Refresh sets it before ShowLobby so SetDirectors
    /// can mark "tú".
    /// </summary>
    private Guid _me;                  // mi id (de la sesión), para marcarme entre los capitanes
    private readonly PanelContainer _logoutRow = new PanelContainer();
    private readonly Label _footServer = UiKit.Label("", 12, Palette.Muted, Fonts.Mono);
    private readonly AuthPanel _auth = new AuthPanel();
    /// <summary>
    /// Filled by ShowLobby on every refresh. BuildFriends reads it to decide whether a friend row
    /// gets an invite action, so it has to be set before BuildFriends runs.
    /// </summary>
    private List<LeagueSummary> _openLeagues = new();   // las que admiten invitaciones (menos de 16 humanos)

    public OnlineScreen(Main main, MockData mock = null)
    {
        _main = main;
        _mock = mock;
        // Prewarm: los logos de todos los equipos y la marca se piden de una vez.
        foreach (var p in LeagueData.Provinces) Art.Request(Art.LogoPath(p.Abbr));
        foreach (var png in new[] { GameLogo, BallDisc, BallLetters }) Art.Request(png);
        Art.StartPending();

        SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(new PaperBackground());
        AddChild(BrandBand());

        _stage = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _stage.AnchorLeft = _stage.AnchorRight = 0.5f;
        _stage.AnchorTop = _stage.AnchorBottom = 0.5f;
        // The stage is 1440x900, centred by anchors at 0.5 with half-size offsets on each side.
        _stage.OffsetLeft = -720; _stage.OffsetRight = 720;
        _stage.OffsetTop = -450; _stage.OffsetBottom = 450;
        AddChild(_stage);                           // 1440x900 centrado, margen igual que el resto

        _account = UiKit.HBox(12);
        _status = UiKit.Label("", 14, Palette.Red, Fonts.BodySemi);
        BandContent();

        BuildLobby();
        _signedOut = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(1440, 900), Visible = false };
        _stage.AddChild(_signedOut);   // el acceso ocupa los 1440x900 del stage
        BuildSignedOut();

        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;   // mensajes de falla largos no desbordan la tira
        Place(_stage, _status, 60, 866, 880, 26);
    }

    public override void _Ready()
    {
        if (_mock != null)
        {
            // A fixed id for the mock. Which member is shown as "tú" depends on it matching a
            // member's UserId in MockData.Members.
            _me = Guid.Parse("00000000-0000-0000-0000-00000000000a");
            ShowLobby(_mock.Leagues, _mock.Friends, _mock.Invites, _mock.Members ?? new());
        }
        else
        {
            // Subscriptions are made only for the live client. _ExitTree removes the same
            // handlers, also only when there is no mock, so the two lists must stay in step.
            OnlineClient.Init();
            // Los eventos en vivo piden un refresco.
            OnlineClient.FriendsChanged += QueueRefresh;
            OnlineClient.InvitesChanged += QueueRefresh;
            OnlineClient.PresenceChanged += OnPresence;
            OnlineClient.MembersChanged += OnMembers;
            OnlineClient.VerifyRequired += OnVerify;
            _ = Start();
        }
    }

    /// <summary>
    /// The OnlineClient events outlive this screen. Without the unsubscriptions, a later event
    /// would call into a node that has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        // The auth panel is out of the tree while the lobby shows, so nothing else frees it.
        if (_auth.GetParent() == null) _auth.QueueFree();
        if (_mock != null) return;
        OnlineClient.FriendsChanged -= QueueRefresh;
        OnlineClient.InvitesChanged -= QueueRefresh;
        OnlineClient.PresenceChanged -= OnPresence;
        OnlineClient.MembersChanged -= OnMembers;
        OnlineClient.VerifyRequired -= OnVerify;
    }

    private void OnVerify()
    {
        // El servidor pide confirmar el correo: el AuthPanel pasa al paso de verificación.
        if (IsInsideTree()) ShowSignIn(verify: true);
    }

    private void OnPresence(Guid user, bool online) => QueueRefresh();
    private void OnMembers(Guid league, int version) => QueueRefresh();

    private async Task Start()
    {
        Say("Conectando…", error: false);
        // Con sesión y correo confirmado, al lobby; si no, al acceso.
        if (await OnlineClient.Resume() && OnlineClient.EmailVerified) await Refresh();
        else ShowSignIn();
    }

    private void Say(string text, bool error = true)
    {
        _status.Text = text;
        _status.AddThemeColorOverride("font_color",
            error ? Palette.Red : Palette.InkSoft);
    }

    // ---------- layout ----------
    private static void Place(Control parent, Control c, float x, float y, float w, float h)
    {
        c.Position = new Vector2(x, y);
        c.Size = new Vector2(w, h);
        parent.AddChild(c);
    }

    private static bool IsClick(InputEvent e) =>
        e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left;

    // ---------- la banda de marca ----------
    private Control BrandBand()
    {
        var band = new Panel { MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
        var s = ThemeFactory.Box(Navy, Palette.Red);
        s.BorderWidthBottom = 6;
        band.AddThemeStyleboxOverride("panel", s);
        band.AnchorLeft = 0; band.AnchorRight = 1;
        band.AnchorTop = band.AnchorBottom = 0.5f;
        band.OffsetLeft = 0; band.OffsetRight = 0;
        // These offsets are taken from the window's vertical centre. The band ends 354 px above
        // it, which is 96 px below the 900 px stage's top (-450). It reaches far upward to cover
        // tall windows.
        band.OffsetTop = -2450; band.OffsetBottom = -354;

        // El balón-marca en la esquina: una sola mancha tenue.
        var disc = new Control { MouseFilter = MouseFilterEnum.Ignore, Modulate = new Color(1, 1, 1, 0.14f) };
        disc.AnchorLeft = disc.AnchorRight = 0.5f;
        disc.AnchorTop = disc.AnchorBottom = 1;
        disc.OffsetLeft = 90; disc.OffsetRight = 470;   // 380 px, como el del menú a escala
        disc.OffsetTop = -252; disc.OffsetBottom = 128;
        foreach (var png in new[] { BallDisc, BallLetters })
        {
            var tr = new TextureRect
            {
                Texture = Art.Tex(png), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore,
            };
            tr.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            disc.AddChild(tr);
        }
        band.AddChild(disc);
        return band;
    }

    private void BandContent()
    {
        Place(_stage, Art.Picture(Art.Tex(GameLogo), 92, 92), 18, 2, 92, 92);
        Place(_stage, UiKit.Label("EN LÍNEA", 64, Palette.OnInk, Fonts.Display), 124, 4, 500, 84);

        // La sesión + volver, a la derecha.
        var rs = UiKit.HBox(14, _account);
        _account.Alignment = BoxContainer.AlignmentMode.Center;

        // El retorno al menú: que se LEA que va de vuelta.
        var back = new Button { Text = "‹ MENÚ · Esc", FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        back.AddThemeFontOverride("font", Fonts.Spaced(Fonts.Display, 1));
        back.AddThemeFontSizeOverride("font_size", 18);
        back.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 4, 14, 4, 3));
        back.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 4, 14, 4, 5));
        back.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 2, 4, 14, 4, 0));
        back.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        back.Pressed += () => _main.ShowMenu();
        rs.AddChild(back);

        rs.Alignment = BoxContainer.AlignmentMode.End;
        Place(_stage, rs, 700, 24, 710, 46);
    }

    private void SetAccount(string username)
    {
        UiKit.ClearChildren(_account);
        if (username == null) return;
        _account.AddChild(UiKit.Label(username, 15, Palette.OnInk, Fonts.Mono));
        _account.AddChild(Avatar(username, 40, Palette.OnInk));
    }

    /// <summary>
    /// name needs at least one character, since its first letter is taken with a range.
    /// </summary>
    private static Control Avatar(string name, int size, Color ring)
    {
        var box = new PanelContainer
        {
            CustomMinimumSize = new Vector2(size, size),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore
        };
        box.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Gold, ring, 2, size / 2, 0, 0, 0));
        var l = UiKit.Label(name[..1].ToUpperInvariant(), size / 2 + 1, Palette.Ink, Fonts.Display, HorizontalAlignment.Center);
        l.VerticalAlignment = VerticalAlignment.Center;
        box.AddChild(l);
        return box;
    }

    // ---------- pantalla "en línea" ----------
    private void BuildLobby()
    {
        _lobby.Size = new Vector2(1440, 900);
        _stage.AddChild(_lobby);

        // Cabecera de los boletos + cómo se mueve.
        var head = UiKit.HBox(16,
            UiKit.Label("MIS LIGAS", 12, Palette.Red, Fonts.Spaced(Fonts.MonoSemi, 2)),
            _ligasCount,
            UiKit.Spacer(),
            UiKit.Label("↑ ↓ elegir · ← → columna · Enter · Supr rechaza · Esc menú",
                12, Palette.InkSoft, Fonts.Mono));
        Place(_lobby, head, 60, 108, 880, 20);

        var pad = new MarginContainer();
        // Aire alrededor de los boletos: lo que separa uno de otro es el espacio vacío.
        pad.AddThemeConstantOverride("margin_left", 20);
        pad.AddThemeConstantOverride("margin_right", 30);
        pad.AddThemeConstantOverride("margin_top", 22);
        pad.AddThemeConstantOverride("margin_bottom", 18);
        pad.AddChild(_ticketList);
        pad.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _ticketScroll.AddChild(pad);
        Place(_lobby, _ticketScroll, 40, 124, 930, 738);

        // ----- derecha: unirse con código y amigos -----
        var join = UiKit.VBox(12);
        _code.AddThemeFontOverride("font", Fonts.Spaced(Fonts.MonoSemi, 14));
        _code.AddThemeFontSizeOverride("font_size", 30);
        _code.Alignment = HorizontalAlignment.Center;
        _code.TextChanged += t =>
        {
            var up = t.ToUpperInvariant();
            // The caret column is saved and restored around the assignment, because setting Text
            // moves the caret.
            if (up != t) { var c = _code.CaretColumn; _code.Text = up; _code.CaretColumn = c; }
        };
        _code.TextSubmitted += _ => FindLeague();
        _code.FocusEntered += () => FocusRight("code");
        join.AddChild(_code);
        var footCode = UiKit.HBox(10, UiKit.Expand(UiKit.Mono("Te lo da el comisionado.", 12)),
            RedButton("Buscar liga ›", FindLeague));
        join.AddChild(footCode);
        Place(_lobby, Plate("UNIRSE CON CÓDIGO", join), 980, 136, 410, 0);

        var friends = UiKit.VBox(0);
        _addFriend.AddThemeFontSizeOverride("font_size", 15);
        _addFriend.TextSubmitted += _ => SendFriendRequest();
        _addFriend.FocusEntered += () => FocusRight("add");
        var add = InkButton("+ Agregar", SendFriendRequest);
        // La fila de agregar, con su padding.
        var addMargin = new MarginContainer();
        foreach (var m in new[] { "margin_left", "margin_right" })
            addMargin.AddThemeConstantOverride(m, 12);
        addMargin.AddThemeConstantOverride("margin_top", 10);
        addMargin.AddThemeConstantOverride("margin_bottom", 8);
        addMargin.AddChild(UiKit.HBox(8, UiKit.Expand(_addFriend), add));
        friends.AddChild(addMargin);
        _friendScroll.AddChild(_friendList);
        _friendList.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _friendScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        friends.AddChild(_friendScroll);
        friends.SizeFlagsVertical = SizeFlags.ExpandFill;
        var friendsPlate = Plate("AMIGOS", friends, pad: false);
        Place(_lobby, friendsPlate, 980, 346, 410, 488);

        // Cerrar sesión + servidor: una fila bajo los estuches.
        var lo = new LinkButton
        {
            Text = "CERRAR SESIÓN", Underline = LinkButton.UnderlineMode.Always,
            FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        lo.AddThemeFontOverride("font", Fonts.Spaced(Fonts.DisplayBold, 1));
        lo.AddThemeFontSizeOverride("font_size", 15);
        foreach (var prop in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            lo.AddThemeColorOverride(prop, Palette.Red);
        lo.Pressed += Logout;
        _logoutRow.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(
            new Color(0, 0, 0, 0), default, 0, 3, 6, 2, 0));
        _logoutRow.AddChild(lo);
        _footServer.Text = "Servidor: " + OnlineClient.ServerUrl;
        Place(_lobby, UiKit.VBox(0, UiKit.HBox(8, _footUser, _logoutRow), _footServer), 980, 842, 420, 52);
    }

    // ---------- estuches ----------
    /// <summary>
    /// El estuche de la derecha: cuerpo crudo con borde tinta, tapa tinta con filete bermellón
    /// abajo y el título en display.
    /// </summary>
    private static Control Plate(string title, Control body, Control action = null, bool pad = true)
    {
        var c = new PanelContainer();
        c.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 6, 0, 0, 6));
        var column = UiKit.VBox(0);
        c.AddChild(column);
        var s = ThemeFactory.Box(Palette.Ink, Palette.Red, 0, 3, 16, 8);
        s.BorderWidthBottom = 4; s.CornerRadiusBottomLeft = s.CornerRadiusBottomRight = 0;
        var head = new PanelContainer(); head.AddThemeStyleboxOverride("panel", s);
        var hrow = UiKit.HBox(8, UiKit.Label(title, 30, Palette.OnInk, Fonts.Display), UiKit.Spacer());
        if (action != null) hrow.AddChild(action);
        head.AddChild(hrow);
        column.AddChild(head);
        if (pad)
        {
            var m = new MarginContainer();
            foreach (var k in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
                m.AddThemeConstantOverride(k, 16);
            m.AddChild(body);
            column.AddChild(m);
        }
        else
        {
            body.SizeFlagsVertical = SizeFlags.ExpandFill;
            column.AddChild(body);
        }
        column.SizeFlagsVertical = SizeFlags.ExpandFill;
        return c;
    }

    // ---------- botones ----------
    private static Button RedButton(string text, Action a, int size = 17)
    {
        var b = new Button { Text = text.ToUpperInvariant(), FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        b.AddThemeFontOverride("font", Fonts.Spaced(Fonts.Display, 1));
        b.AddThemeFontSizeOverride("font_size", size);
        b.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 2, 4, 12, 3, 3));
        b.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 2, 4, 12, 3, 5));
        b.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 2, 4, 12, 3, 0));
        b.AddThemeStyleboxOverride("focus", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.Ink, 3, 4, 12, 3, 0));
        foreach (var prop in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            b.AddThemeColorOverride(prop, Palette.Card);
        b.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        b.Pressed += a;
        return b;
    }

    private static Button InkButton(string text, Action a, int size = 15)
    {
        var b = new Button { Text = text.ToUpperInvariant(), FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        b.AddThemeFontOverride("font", Fonts.Spaced(Fonts.Display, 1));
        b.AddThemeFontSizeOverride("font_size", size);
        b.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 4, 10, 2, 2));
        b.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 4, 10, 2, 4));
        b.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 2, 4, 10, 2, 0));
        foreach (var prop in new[] { "font_color", "font_hover_color", "font_focus_color" })
            b.AddThemeColorOverride(prop, Palette.Ink);
        b.AddThemeColorOverride("font_pressed_color", Palette.Card);
        b.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        b.Pressed += a;
        return b;
    }

    // ---------- acceso ----------
    private void ShowSignIn(bool verify = false)
    {
        _signedIn = false;
        SetAccount(null);
        Say("", error: true);
        _lobby.Visible = false;
        _signedOut.Visible = true;
        // After a lobby the sign-in subtree was freed; it is built again around the kept panel.
        if (_auth.GetParent() == null) BuildSignedOut();

        // Con sesión sin confirmar, el panel pasa al paso de verificación en vez de parecer un usuario nuevo.
        if (verify || (OnlineClient.SignedIn && !OnlineClient.EmailVerified))
            _auth.ShowStep(AuthPanel.Step.Verify);
        else _auth.Open();
    }

    private void BuildSignedOut()
    {
        // Un boleto cerrado marca dónde aparecerán tus ligas; debajo, el acceso.
        var ticket = new Ticket(Ticket.Kind.Closed, null, 110);
        ticket.SetTexts("Tus ligas", "", "", "CERRADA");
        var login = new Control { MouseFilter = MouseFilterEnum.Ignore };
        Place(_signedOut, login, 60, 140, 880, 110);
        ticket.Size = new Vector2(880, 110);
        login.AddChild(ticket);
        ticket.SetFocus(false, false);

        _auth.Position = new Vector2(60, 280);
        _auth.Done = () => { _ = Refresh(); };
        _signedOut.AddChild(_auth);

        var host = UiKit.Mono("Servidor: " + OnlineClient.ServerUrl, 12);
        Place(_signedOut, host, 60, 760, 600, 20);
    }

    private void Logout() => _ = Do(async () =>
    {
        await OnlineClient.Logout();
        ShowSignIn();
    });

    // ---------- refresco en vivo ----------
    /// <summary>
    /// Coalesce de los eventos en vivo: el primer evento arma UN refresh a 300 ms y los
    /// siguientes se tragan. Sin sesión (o con datos de prueba) no hay nada que refrescar.
    /// </summary>
    private void QueueRefresh()
    {
        // The flag is the only thing that merges events. It is cleared inside the timer callback,
        // so any event after that arms a new timer.
        if (_refreshQueued || _mock != null || !OnlineClient.SignedIn) return;
        _refreshQueued = true;
        GetTree().CreateTimer(RefreshDebounce).Timeout += () =>
        {
            _refreshQueued = false;
            // The screen may have been freed or left the tree while the timer ran. Refreshing then
            // would touch nodes no longer shown.
            if (IsInsideTree()) _ = Refresh();
        };
    }

    private async Task Refresh()
    {
        try
        {
            // Tres lecturas en PARALELO.
            var leaguesCall = OnlineClient.Leagues();
            var friendsCall = OnlineClient.Friends();
            var invitesCall = OnlineClient.Invites();
            await Task.WhenAll(leaguesCall, friendsCall, invitesCall);
            // Los capitanes salen del detalle de cada liga, también en paralelo.
            var details = leaguesCall.Result.Select(l => Detail(l.Id)).ToList();
            await Task.WhenAll(details);
            // Leaving the screen while awaiting leaves the handlers detached. Painting after that
            // would act on a screen nobody sees.
            if (!IsInsideTree()) return;   // Esc durante el await: no pintar ni tocar la sesión

            var members = new Dictionary<Guid, List<MemberDto>>();
            foreach (var t in details)
                if (t.Result != null) members[t.Result.Id] = t.Result.Members;

            _me = OnlineClient.Session?.UserId ?? Guid.Empty;
            Say(OnlineClient.HubConnected ? "" : "Sin conexión en vivo: los cambios de tus amigos llegan al recargar.", error: false);
            ShowLobby(leaguesCall.Result, friendsCall.Result, invitesCall.Result, members);
        }
        catch (OnlineError e)
        {
            // Sin sesión o con el correo sin confirmar, al paso que corresponde; si no, el mensaje.
            if (!OnlineClient.SignedIn || e.Verify) ShowSignIn(verify: e.Verify);
            else Say(e.Message);
        }
    }

    // El detalle de una liga (sus capitanes); si falla, la liga sale sin ellos.
    private static async Task<LeagueDetail> Detail(Guid id)
    {
        try { return await OnlineClient.League(id); }
        catch (OnlineError) { return null; }
    }

    private void ShowLobby(List<LeagueSummary> leagues, FriendsResponse friends, List<InviteDto> invites,
        Dictionary<Guid, List<MemberDto>> members)
    {
        var acct = _mock?.Username ?? OnlineClient.Session?.Username ?? "";
        // _signedIn is still false on the first lobby after sign-in or after ShowSignIn. Only then
        // does the cursor reset to the first ticket in the left column.
        var first = !_signedIn;   // la primera vez: el cursor va al primer boleto
        _signedIn = true;
        SetAccount(acct);
        _signedOut.Visible = false;
        // The sign-in subtree is freed once the lobby is shown; the auth panel is kept for ShowSignIn.
        if (_auth.GetParent() == _signedOut) _signedOut.RemoveChild(_auth);
        UiKit.ClearChildren(_signedOut);
        _lobby.Visible = true;

        _footUser.Text = "Tu cuenta · " + acct + " ·";
        _footServer.Text = "Servidor: " + OnlineClient.ServerUrl;
        // An empty string for zero leagues. Otherwise "· 3" for three leagues.
        _ligasCount.Text = leagues.Count == 0 ? "" : $"· {leagues.Count}";
        // 16 is the human cap also used in the invite and preview texts. Leagues at 16 are left
        // out, so friends get no invite action when every league is full.
        _openLeagues = leagues.Where(l => l.Humans < 16).ToList();   // las llenas (16 GMs) no se invitan

        BuildTickets(leagues, invites, members);
        BuildFriends(friends);
        if (first)
        {
            _col = 0; _li = 0;
            _leftKey = _tickets.Count > 0 ? _tickets[0].Key : null;
        }
        // Seguir donde estaba; si la selección se fue, el índice anterior.
        _li = Math.Clamp(_tickets.FindIndex(t => t.Key == _leftKey) is var li && li >= 0 ? li : _li,
            0, Math.Max(0, _tickets.Count - 1));
        // The right column always has at least the code, add and logout rows, so the clamp bound
        // is never negative here.
        _ri = Math.Clamp(_rows.FindIndex(r => r.Key == _rightKey) is var ri && ri >= 0 ? ri : _ri,
            0, Math.Max(0, _rows.Count - 1));
        PaintLanes(animate: false);
    }

    // ---------- los boletos de la izquierda ----------
    private void BuildTickets(List<LeagueSummary> leagues, List<InviteDto> invites,
        Dictionary<Guid, List<MemberDto>> members)
    {
        UiKit.ClearChildren(_ticketList);
        _tickets.Clear();

        foreach (var l in leagues)
        {
            var p = LeagueData.Provinces.First(x => x.Abbr == l.Team);
            var t = new Ticket(Ticket.Kind.League, l.Team, 128);
            // Keys carry a kind prefix (L:, I:, "crear") so a league and an invite with the same
            // Guid never share a key.
            t.Key = $"L:{l.Id}";
            t.SetTexts(
                l.Name, $"{(l.Commissioner ? "Comisionado" : "GM")} · {p.Province} · {l.Ready}/{l.Humans} listos",
                PhaseShort(l.Phase, l.Jornada), "ENTRAR ›");
            if (members.TryGetValue(l.Id, out var roster)) t.SetDirectors(roster, _me);
            var id = l.Id;
            t.Activate = () => OpenLeague(id);
            AddTicket(t);
        }

        // Invitaciones pendientes; al final, el boleto de crear.
        foreach (var i in invites)
        {
            // Invites use a null team, so no plate is drawn and the constructor never runs the
            // province lookup for them.
            var t = new Ticket(Ticket.Kind.Invite, null, 112);   // sin plato: la lectura es el contorno punteado
            t.Key = $"I:{i.Id}";
            t.SetTexts(
                i.LeagueName, $"Invitación de {i.From} · {i.Humans} de 16 humanos",
                PhaseShort(i.Phase, i.Jornada), "ACEPTAR");
            var inv = i;
            t.Activate = () => AcceptInvite(inv);
            t.Decline = () => DeclineInvite(inv);
            AddTicket(t);
        }

        // The create ticket is always added last. The left column therefore never has fewer than
        // one ticket once the lobby is built.
        var crear = new Ticket(Ticket.Kind.Create, null, 96) { Key = "crear" };
        crear.SetTexts("+ Crear liga",
            leagues.Count == 0 && invites.Count == 0
                ? "Todavía no estás en ninguna liga: crea una, entra con un código o acepta una invitación."
                : "Serás el comisionado.",
            "", "CREAR ›");
        crear.Activate = CreateLeague;
        AddTicket(crear);
    }

    private void AddTicket(Ticket t)
    {
        // idx is the ticket's position in both _tickets and the list. It stays valid because
        // BuildTickets clears both and rebuilds them in the same order.
        var idx = _tickets.Count;
        _tickets.Add(t);
        // El boleto va en un hueco de tamaño fijo dentro de la lista.
        var slot = new Control { CustomMinimumSize = new Vector2(880, t.H), MouseFilter = MouseFilterEnum.Ignore };
        // Without an explicit size the ticket would stay at 0x0 inside the slot, since the slot is
        // a plain Control and not a container.
        t.Size = new Vector2(880, t.H);   // un Control libre no toma solo su tamaño pedido
        slot.AddChild(t);
        _ticketList.AddChild(slot);
        t.GuiInput += e =>
        {
            if (!IsClick(e)) return;
            // The click first moves selection to this ticket and paints, so any dialog that opens
            // shows the clicked ticket as selected.
            _col = 0; _li = idx; _leftKey = t.Key;
            PaintLanes(animate: true);
            // Un clic sobre «Rechazar» rechaza sin entrar; el resto del boleto lo activa.
            if (t.HitDecline(((InputEventMouseButton)e).Position)) t.Decline?.Invoke();
            else t.Activate?.Invoke();
        };
        t.MouseEntered += () => Hover(0, idx);
        t.MouseExited += () => Hover(-1, -1);
    }

    /// <summary>
    /// Any phase string not listed, including null, shows as preseason.
    /// </summary>
    private static string PhaseShort(string phase, int jornada) => phase switch
    {
        "Regular" => $"J{jornada}",
        "Playoffs" => "PLAYOFFS",
        "Offseason" => "RECESO",
        "Draft" => "DRAFT",
        _ => "PRETEMP.",
    };

    // ---------- las filas de la derecha ----------
    private void BuildFriends(FriendsResponse f)
    {
        UiKit.ClearChildren(_friendList);
        _rows.Clear();
        // Fila 0: código de liga (campo); fila 1: agregar amigo (campo), ambos arriba.
        _rows.Add(new Row("code", null) { Field = _code });
        _rows.Add(new Row("add", null) { Field = _addFriend });

        // Solicitudes de amistad RECIBIDAS: las primeras, con ACEPTAR / ✕.
        foreach (var r in f.Incoming)
        {
            var a = r;
            var content = UiKit.HBox(10,
                Avatar(r.Username, 32, Palette.Ink),   // la inicial con su avatar
                UiKit.Expand(UiKit.VBox(-2, UiKit.Label(r.Username.ToUpperInvariant(), 19,
                        Palette.Ink, Fonts.Display),
                    UiKit.Mono("quiere ser tu amigo", 12))),
                RedButton("Aceptar", () => AcceptFriend(a), 15),
                InkButton("✕", () => RejectFriend(a), 15));
            // The row key uses the request Id, while accept posts by request Id and reject deletes
            // by UserId.
            AddRow(new Row("R:" + r.Id, content)
            {
                Enter = () => AcceptFriend(a),
                Del = () => RejectFriend(a),
                Base = Paper2,   // fondo suave para destacar
            });
        }

        foreach (var x in f.Friends)
        {
            var a = x;
            var col = x.Online ? Palette.Ink : Palette.Red;   // offline = rojo, presencia visible
            var content = UiKit.HBox(10,
                Dot(x.Online ? DotKind.On : DotKind.Off),
                UiKit.Expand(UiKit.VBox(-2,
                    UiKit.Label(x.Username.ToUpperInvariant(), 19, col, Fonts.Display),
                    UiKit.Label(x.Online ? "Conectado" : "Desconectado", 12,
                        x.Online ? Palette.InkSoft : Palette.Red, Fonts.Mono))));
            // The action captures _openLeagues as it is now. A friend row built while every league
            // is full has no Enter action and no button.
            Action invite = _openLeagues.Count > 0 ? () => InviteTo(a.Username, _openLeagues) : null;
            if (invite != null) content.AddChild(InkButton("Invitar", invite, 15));
            AddRow(new Row("F:" + x.UserId, content) { Enter = invite });
        }

        // Solicitudes SALIENTES: pendientes, se pueden retirar.
        foreach (var s in f.Outgoing)
        {
            var o = s;
            var content = UiKit.HBox(10,
                Dot(DotKind.Pending),
                UiKit.Expand(UiKit.VBox(-2,
                    UiKit.Label(s.Username.ToUpperInvariant(), 19, Palette.InkSoft, Fonts.Display),
                    UiKit.Mono("Solicitud enviada", 12))),
                InkButton("✕", () => Withdraw(o), 15));
            // Outgoing rows have Del only. Enter does nothing for them.
            AddRow(new Row("O:" + s.UserId, content) { Del = () => Withdraw(o) });
        }

        // The empty message is added straight to the list without a Row, so it can never be
        // selected.
        if (f.Friends.Count + f.Incoming.Count + f.Outgoing.Count == 0)
        {
            var empty = UiKit.Paragraph("Agrega a tus amigos por su usuario. Cuando acepten, podrás invitarlos a tu liga.", 14);
            var em = new MarginContainer();
            foreach (var k in new[] { "margin_left", "margin_right", "margin_top" })
                em.AddThemeConstantOverride(k, 14);
            em.AddChild(empty);
            _friendList.AddChild(em);
        }

        // Ítem "Cerrar sesión" al final de la lista de la derecha.
        _rows.Add(new Row("out", _logoutRow) { Enter = Logout, Panel = _logoutRow });
        _rows[^1].Paint(false);
    }

    private void AddRow(Row r)
    {
        // idx is captured for the click handler. It matches _rows because both are rebuilt
        // together in BuildFriends.
        var idx = _rows.Count;
        _rows.Add(r);
        // El HIT lo da el panel envolvente (el contenido no recibe el clic).
        var hit = new PanelContainer { MouseFilter = MouseFilterEnum.Pass };
        hit.AddChild(r.Content);
        r.Panel = hit;    // el envolvente dibuja la banda; el contenido va sin estuche
        r.Paint(false);
        hit.GuiInput += e =>
        {
            if (IsClick(e)) { _col = 1; _ri = idx; _rightKey = r.Key; PaintLanes(animate: true); }
        };
        _friendList.AddChild(hit);
    }

    private enum DotKind { On, Off, Pending }

    // Punto de estado: verde conectado, rojo desconectado, hueco pendiente.
    private static Control Dot(DotKind k, int size = 12)
    {
        var d = new Panel { CustomMinimumSize = new Vector2(size, size), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        // The pending dot is an empty circle with a half-transparent ink ring.
        d.AddThemeStyleboxOverride("panel", k == DotKind.On
            ? ThemeFactory.BoxCached(Ok, Palette.Ink, 2, size / 2, 0, 0, 0)
            : k == DotKind.Off
                ? ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 2, size / 2, 0, 0, 0)
                : ThemeFactory.BoxCached(new Color(0, 0, 0, 0), new Color(Palette.Ink, 0.5f), 2, size / 2, 0, 0, 0));
        return d;
    }

    // ---------- navegación por fila/columna ----------
    private bool PopupOpen => _popup != null && GodotObject.IsInstanceValid(_popup) && _popup.Visible;

    /// <summary>Enfoca la fila del campo (CÓDIGO / AGREGAR) en la columna derecha, sin volver a tomar el foco.</summary>
    private void FocusRight(string key)
    {
        var i = _rows.FindIndex(r => r.Key == key);
        if (i < 0) return;
        _col = 1; _ri = i; _rightKey = key;
        PaintLanes(animate: true, grab: false);
    }

    private void PaintLanes(bool animate, bool grab = true)
    {
        for (var i = 0; i < _tickets.Count; i++)
            _tickets[i].SetFocus(_col == 0 && i == _li, animate);
        for (var i = 0; i < _rows.Count; i++)
            _rows[i].Paint(_col == 1 && i == _ri);
        // The bounds checks guard lists that are empty or shorter than the index after a rebuild.
        // Left selection always drops field focus so arrow keys stop typing.
        if (_col == 0 && _li < _tickets.Count)
        { _leftKey = _tickets[_li].Key; _ticketScroll.EnsureControlVisible(_tickets[_li]); ReleaseField(); }
        else if (_col == 1 && _ri < _rows.Count)
        {
            var r = _rows[_ri];
            _rightKey = r.Key;
            // grab is false when the field itself took focus, so the focus is not taken a second
            // time.
            if (r.Field != null) { if (grab && !r.Field.HasFocus()) r.Field.GrabFocus(); }
            else { ReleaseField(); if (r.Panel != null && _friendList.IsAncestorOf(r.Panel)) _friendScroll.EnsureControlVisible(r.Panel); }
        }
    }

    /// <summary>
    /// Suelta el foco del campo si está dentro del lobby, para que las teclas no sigan
    /// escribiendo en él.
    /// </summary>
    private void ReleaseField()
    {
        var focused = GetViewport()?.GuiGetFocusOwner() as LineEdit;
        if (focused != null && _lobby.IsAncestorOf(focused)) focused.ReleaseFocus();
    }

    private void Move(int d)
    {
        if (_col == 0)
        {
            if (_tickets.Count == 0) return;
            // Movement clamps at the ends and does not wrap.
            _li = Math.Clamp(_li + d, 0, _tickets.Count - 1);
        }
        else
        {
            if (_rows.Count == 0) return;
            _ri = Math.Clamp(_ri + d, 0, _rows.Count - 1);
        }
        PaintLanes(animate: true);
    }

    // Con un campo en foco: Esc lo suelta y vuelve a los boletos, ↑ ↓ cambian de fila, Tab y
    // ← (al inicio del texto) vuelven a la columna izquierda; → y Enter siguen siendo del campo.
    public override void _Input(InputEvent e)
    {
        // Key handling is off while a popup is open.
        if (e is not InputEventKey { Pressed: true } k || PopupOpen) return;
        var f = GetViewport().GuiGetFocusOwner() as LineEdit;
        // This runs before the GUI, so it can take arrows and Tab from a LineEdit of this screen.
        // Fields of other screens are left alone.
        if (f == null || !IsAncestorOf(f)) return;   // el campo no es de esta pantalla
        if (!_signedIn)
        {
            // Esc regresa por pasos del AuthPanel; en el primero va al menú.
            if (k.Keycode == Key.Escape && !k.Echo) { if (!_auth.Back()) _main.ShowMenu(); AcceptEvent(); }
            return;
        }
        switch (k.Keycode)
        {
            case Key.Escape:
                // Held Escape repeats are ignored, so one press leaves the field and does not go
                // on to the menu.
                if (k.Echo) return;
                f.ReleaseFocus();
                _col = 0; PaintLanes(animate: true);
                break;
            case Key.Up: Move(-1); break;
            case Key.Down: Move(1); break;
            case Key.Tab: SwitchColumn(0); break;
            case Key.Left:
                // Left leaves the field only with the caret at column 0. Otherwise it moves the
                // caret as usual.
                if (f.CaretColumn != 0) return;   // dentro del texto: el cursor se mueve
                SwitchColumn(0);
                break;
            // Right, Enter and every other key fall through to the LineEdit, which keeps submit
            // and caret movement.
            default: return;
        }
        AcceptEvent();
    }

    private void SwitchColumn(int col)
    {
        if (col == _col) return;
        _col = col;
        PaintLanes(animate: true);
    }

    /// <summary>Pasar el ratón por un boleto lo enfoca (salvo con un popup abierto).</summary>
    private void Hover(int col, int idx)
    {
        // col -1 comes from MouseExited and leaves the selection where it is. Re-entering the
        // current ticket does nothing.
        if (col < 0 || (col == _col && idx == _li)) return;
        // Hover is left-column only, so idx is a ticket index. A stale idx past a rebuilt, shorter
        // list is ignored.
        if (PopupOpen || idx >= _tickets.Count) return;
        _col = col; _li = idx;
        PaintLanes(animate: true);
    }

    // Sin campo en foco: flechas y Tab navegan, Enter activa, Supr rechaza, Esc vuelve al menú.
    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true } k || PopupOpen) return;
        if (!_signedIn)
        {
            // Esc regresa por pasos del AuthPanel; en el primero va al menú.
            if (k.Keycode == Key.Escape && !k.Echo) { if (!_auth.Back()) _main.ShowMenu(); AcceptEvent(); }
            return;
        }
        switch (k.Keycode)
        {
            case Key.Escape:
                if (k.Echo) return;
                _main.ShowMenu();
                break;
            case Key.Tab: SwitchColumn(1 - _col); break;   // Tab salta de columna
            case Key.Left: SwitchColumn(0); break;
            case Key.Right: SwitchColumn(1); break;
            case Key.Down: Move(1); break;
            case Key.Up: Move(-1); break;
            case Key.Enter:
            case Key.KpEnter:
                // Echo is ignored so holding Enter does not fire the action repeatedly.
                if (k.Echo) return;
                if (_col == 0 && _li < _tickets.Count) _tickets[_li].Activate?.Invoke();
                else if (_col == 1 && _ri < _rows.Count)
                {
                    var r = _rows[_ri];
                    // A field row takes focus instead of acting. From then on, _Input and the
                    // LineEdit handle the keys.
                    if (r.Field != null) r.Field.GrabFocus();   // código / amigo: a editar
                    else r.Enter?.Invoke();                     // amigo / salir: actúa
                }
                break;
            case Key.Delete:
                if (k.Echo) return;
                if (_col == 0 && _li < _tickets.Count) _tickets[_li].Decline?.Invoke();   // SUPR rechaza la invitación
                else if (_col == 1 && _ri < _rows.Count) _rows[_ri].Del?.Invoke();
                break;
            default: return;
        }
        AcceptEvent();
    }

    // ---------- acciones del lobby ----------
    private void FindLeague()
    {
        var code = _code.Text.Trim();
        // An empty code only focuses the field; no request is sent.
        if (code.Length == 0) { _code.GrabFocus(); return; }
        _ = Do(async () =>
        {
            var pv = await OnlineClient.Preview(code);
            PickTeam($"«{pv.Name}» · {pv.Humans} de 16 humanos · elige tu equipo", pv.FreeTeams,
                team => _ = Do(async () =>
                {
                    await OnlineClient.Post("leagues/join", new JoinRequest(code, team));
                    await OpenLeague(pv.Id);
                }));
        });
    }

    private void SendFriendRequest()
    {
        var u = _addFriend.Text.Trim();
        // An empty username focuses the field without a request.
        if (u.Length == 0) { _addFriend.GrabFocus(); return; }
        _ = Do(async () =>
        {
            await OnlineClient.Post("friends/requests", new FriendRequestBody(u));
            _addFriend.Text = "";
            Say("Solicitud enviada a " + u + ".", error: false);
            await Refresh();
        });
    }

    private void AcceptFriend(FriendRequestDto r) => _ = Do(async () =>
    {
        await OnlineClient.Post($"friends/requests/{r.Id}/accept", null);
        await Refresh();
    });

    private void RejectFriend(FriendRequestDto r) => _ = Do(async () =>
    {
        await OnlineClient.Delete($"friends/{r.UserId}");
        await Refresh();
    });

    private void Withdraw(FriendRequestDto o) => _ = Do(async () =>
    {
        await OnlineClient.Delete($"friends/{o.UserId}");
        await Refresh();
    });

    private void AcceptInvite(InviteDto i)
    {
        PickTeam($"Elige tu equipo en «{i.LeagueName}»", i.FreeTeams,
            team => _ = Do(async () =>
            {
                await OnlineClient.Post($"invites/{i.Id}/accept", new AcceptInviteRequest(team));
                await OpenLeague(i.LeagueId);
            }));
    }

    private void DeclineInvite(InviteDto i) => _ = Do(async () =>
    {
        await OnlineClient.Post($"invites/{i.Id}/decline", null);
        await Refresh();
    });

    private void InviteTo(string username, List<LeagueSummary> leagues)
    {
        // With a single open league the invite is sent at once, with no dialog.
        if (leagues.Count == 1)
        {
            _ = Do(async () =>
            {
                await OnlineClient.Post($"leagues/{leagues[0].Id}/invites", new InviteRequest(username));
                Say("Invitación enviada a " + username + ".", error: false);
            });
            return;
        }

        var list = UiKit.VBox(8);
        AcceptDialog dlg = null;
        Button first = null;
        foreach (var l in leagues)
        {
            var lid = l.Id;
            var go = RedButton("Invitar", () =>
            {
                // The dialog is freed before the request is sent.
                dlg?.QueueFree();
                _ = Do(async () =>
                {
                    await OnlineClient.Post($"leagues/{lid}/invites", new InviteRequest(username));
                    Say("Invitación enviada a " + username + ".", error: false);
                });
            }, 15);
            // The button factory turns focus off. It is turned back on here so the dialog can be
            // driven by keyboard.
            go.FocusMode = Control.FocusModeEnum.All;   // con teclado: Tab elige, Enter invita
            first ??= go;
            list.AddChild(UiKit.HBox(10, Art.Picture(Art.Logo(l.Team), 30, 40),
                UiKit.Expand(UiKit.Label(l.Name, 16, Palette.Ink, Fonts.BodyBold)), go));
        }
        dlg = Popup(list, "Invitar a " + username,
            new Vector2I(480, 140 + leagues.Count * 50));
        first?.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void CreateLeague()
    {
        var col = UiKit.VBox(12);
        col.CustomMinimumSize = new Vector2(720, 0);
        var name = new LineEdit { PlaceholderText = "Nombre de la liga", MaxLength = 40, CustomMinimumSize = new Vector2(0, 42) };
        name.AddThemeFontSizeOverride("font_size", 18);
        col.AddChild(UiKit.VBox(4, UiKit.Label("NOMBRE", 12, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 2)), name));
        col.AddChild(UiKit.Label("TU EQUIPO (SERÁS EL COMISIONADO) · ↓ y las flechas para elegir, Enter", 12,
            Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 1)));

        AcceptDialog dlg = null;
        col.AddChild(TeamGrid(LeagueData.Provinces.Select(p => p.Abbr).ToList(), team =>
        {
            var n = name.Text.Trim();
            // Names shorter than 3 characters after trimming are refused in place. The field's
            // MaxLength of 40 sets the upper bound.
            if (n.Length < 3)
            {
                name.PlaceholderText = "Escribe un nombre (3 a 40 caracteres)";
                name.GrabFocus();
                return;
            }
            dlg?.QueueFree();
            _ = Do(async () =>
            {
                var r = await OnlineClient.Post<Dictionary<string, object>>("leagues", new CreateLeagueRequest(n, team));
                // The id comes back as an untyped dictionary value, so it is read through ToString
                // before Guid.Parse. A missing "id" key throws.
                await OpenLeague(Guid.Parse(r["id"].ToString()));
            });
        }, out _));
        dlg = Popup(col, "Crear liga", new Vector2I(780, 440));
        name.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void PickTeam(string title, List<string> free, Action<string> chosen)
    {
        var col = UiKit.VBox(10);
        col.CustomMinimumSize = new Vector2(720, 0);
        col.AddChild(UiKit.Paragraph(title, 15));
        AcceptDialog dlg = null;
        col.AddChild(TeamGrid(free, t => { dlg?.QueueFree(); chosen(t); }, out var first));
        // The grid has 8 columns, so more than 8 teams need a second row and a taller dialog.
        dlg = Popup(col, "Elegir equipo", new Vector2I(780, free.Count > 8 ? 360 : 260));
        first?.CallDeferred(Control.MethodName.GrabFocus);
    }

    // Escudos sobre el color de equipo. Focus con contorno visible.
    private static Control TeamGrid(List<string> abbrs, Action<string> pick, out Button first)
    {
        var grid = new GridContainer { Columns = 8 };
        grid.AddThemeConstantOverride("h_separation", 10);
        grid.AddThemeConstantOverride("v_separation", 10);
        first = null;
        // Buttons follow the Provinces order, not the order of abbrs. Unknown or repeated
        // abbreviations in abbrs add no extra buttons.
        foreach (var p in LeagueData.Provinces.Where(p => abbrs.Contains(p.Abbr)))
        {
            var b = new Button
            {
                CustomMinimumSize = new Vector2(80, 74),
                TooltipText = p.Province,
                Icon = Art.Logo(p.Abbr),
                ExpandIcon = true,   // la imagen cabe; el fondo lo pinta el estilo del botón
                IconAlignment = HorizontalAlignment.Center,
                MouseDefaultCursorShape = CursorShape.PointingHand
            };
            var shade = Art.Bleed(new Team { Abbr = p.Abbr, PrimaryColor = p.Primary });
            b.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(shade, Palette.Ink, 2, 4, 8, 8, 2));
            b.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(shade, Palette.Ink, 3, 4, 8, 8, 5));
            b.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(shade, Palette.Red, 3, 4, 8, 8, 0));
            b.AddThemeStyleboxOverride("focus", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.Red, 3, 4, 8, 8, 5));
            var abbr = p.Abbr;
            b.Pressed += () => pick(abbr);
            // first stays null when no abbreviation matches. Callers use ?. before focusing it.
            first ??= b;
            grid.AddChild(b);
        }
        return grid;
    }

    private async Task OpenLeague(Guid id)
    {
        Say("Cargando la liga…", error: false);
        await OnlineLeague.Open(id);
        _main.ShowShell();
    }

    private async Task Do(Func<Task> call)
    {
        // A call made while another is running is dropped without a message, so double clicks and
        // key repeats cannot send a request twice.
        if (_busy) return;
        _busy = true;
        try { await call(); }
        catch (OnlineError e) { Say(e.Message); }
        finally { _busy = false; }
    }

    // Diálogo con el tema de la app y botón CERRAR.
    private AcceptDialog Popup(Control content, string title, Vector2I size)
    {
        var d = new AcceptDialog { Title = title.ToUpperInvariant(), OkButtonText = "CERRAR", Theme = ThemeFactory.Shared };
        d.AddChild(content);
        d.Confirmed += () => d.QueueFree();
        d.Canceled += () => d.QueueFree();
        AddChild(d);
        d.PopupCentered(size);
        // Only the latest dialog is tracked. PopupOpen reads this to mute the lobby keys.
        _popup = d;   // con un popup abierto, las teclas del lobby se apagan
        return d;
    }

    /// <summary>Una fila de la hoja de amigos.</summary>
    private sealed class Row
    {
        private static readonly StyleBoxFlat OnBox = Make(Palette.Highlight, 6);
        /// <summary>
        /// The rest box is transparent with no bar. Rows with a Base colour get their own cached
        /// box instead.
        /// </summary>
        private static readonly StyleBoxFlat RestBox = Make(new Color(0, 0, 0, 0), 0);

        public readonly string Key;
        public readonly Control Content;
        public Color Base = new(0, 0, 0, 0);
        // La banda (el envolvente) se llena al seleccionar; el contenido se queda quieto.
        public PanelContainer Panel;
        public LineEdit Field;
        public Action Enter, Del;

        private static StyleBoxFlat Make(Color bg, int bar)
        {
            // Sin recuadro alrededor de la fila seleccionada: solo la BANDA izquierda se pinta.
            var s = ThemeFactory.Box(bg, Palette.Red, 0, 0, 14, 9, 0);
            s.BorderWidthLeft = bar;    // 0 = sin banda
            s.BorderWidthBottom = 0;
            return s;
        }

        public Row(string key, Control content) { Key = key; Content = content; }

        public void Paint(bool on)
        {
            // Field rows have no Panel and are never painted.
            if (Panel == null) return;
            Panel.AddThemeStyleboxOverride("panel", on ? OnBox
                : Base.A > 0 ? ThemeFactory.BoxCached(Base, null, 0, 0, 14, 9, 0) : RestBox);
        }
    }
}
