/*
 * Builds and drives the online account screen: signed out it shows the sign-in panel beside a
 * dashed note, and signed in it shows the member card, a 2×8 grid of caps for choosing the
 * favorite team, two logout buttons and a scrollable friends list. _Ready subscribes to
 * OnlineClient events, and Load shows the cached profile first, then fetches profile and friends
 * together and rebuilds the screen. Keyboard focus is kept by hand in two columns: _colF picks the
 * column, _lr/_lc address the left grid and buttons, and _ri/_rowKey address the right rows. Every
 * server action goes through Do, which allows one request at a time. When a MockData is given, no
 * server calls are made, which the screenshot QA path relies on, while QaLive drives the real
 * server across separate processes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Generation;
using QualeNix.Online;
using Alnora.Game.Online;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.Fonts;
using static Alnora.Game.Ui.Palette;

using static Alnora.Game.Ui.UiKit;

namespace Alnora.Game.Screens;

/// <summary>
/// La cuenta en línea. Una sola pantalla con dos caras:
///  - Sin sesión: el <see cref="AuthPanel"/> junto a una nota que explica qué da la cuenta.
///  - Con sesión: columna izquierda = el CARNÉ (usuario + equipo favorito + récord) sobre la
///    cuadrícula de 16 gorras y los botones de cerrar sesión; columna derecha = AMIGOS (agregar,
///    retar, aceptar, rechazar, retirar). Enter retas, aceptas o guardas favorito; Supr rechaza o
///    retira; Tab y las flechas mueven entre columnas.
/// </summary>
public partial class AccountScreen : Control
{
    /// <summary>
    /// Fixed design size; Layout centres a stage of this size in the window, and every hard-coded
    /// position below is relative to it.
    /// </summary>
    static readonly Vector2 StageSize = new(1440, 900);
    /// <summary>
    /// NoteMaxH is 60 × 10.5 + 6 = 636 px, so the friends card grows to ten and a half rows plus
    /// its 3 px borders and then scrolls.
    /// </summary>
    const float NoteW = 648, RowH = 60, NoteMaxH = RowH * 10.5f + 6;

    readonly Main _main;
    /// <summary>
    /// When set, the screen shows this data and skips every OnlineClient subscription and server
    /// call.
    /// </summary>
    readonly MockData? _mock;
    readonly Control _stage = new() { MouseFilter = MouseFilterEnum.Ignore };
    readonly BandDraw _band = new();
    readonly SpinLogo _mark = new(96f, 8f);
    readonly Control _bandText = new() { MouseFilter = MouseFilterEnum.Ignore };
    readonly BarDraw _bar = new();
    readonly Label _hint = UiKit.Label("", 13, InkSoft, Fonts.Mono);
    readonly Label _status = UiKit.Label("", 13, Red, Fonts.MonoSemi, HorizontalAlignment.Right);

    readonly Control _profile = new() { MouseFilter = MouseFilterEnum.Ignore };
    readonly CarneDraw _carne = new();
    readonly Label _user = UiKit.Label("", 52, Ink, Display);
    readonly Label _favName = UiKit.Label("", 24, Ink, Display);
    readonly Label _recQuick = UiKit.Label("", 38, Ink, Display);
    readonly Label _recLeagues = UiKit.Label("", 38, Ink, Display);
    /// <summary>
    /// The 16 cap tiles in grid order: index r * 8 + c, with row 0 taken from AccountArt.Occ and
    /// row 1 from AccountArt.Ori.
    /// </summary>
    readonly List<CapTile> _tiles = new();
    readonly InkTicket _out, _outAll;

    readonly Control _signedOut = new() { MouseFilter = MouseFilterEnum.Ignore };
    readonly AuthPanel _auth = new();

    readonly VBoxContainer _noteList = VBox();
    /// <summary>
    /// One Row per line in the friends card, rebuilt by BuildRows and always led by the "add" row
    /// once built.
    /// </summary>
    readonly List<Row> _rows = new();
    readonly PanelContainer _note = new();
    readonly ScrollContainer _noteScroll = new() { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
    /// <summary>
    /// A single LineEdit reused across rebuilds; BuildRows detaches it before clearing and re-adds
    /// it in the "add" row.
    /// </summary>
    readonly LineEdit _addField = AccountUi.Input("usuario", max: 20);
    readonly Label _friendsTitle = UiKit.Label("AMIGOS", 30, Ink, Display);
    readonly Label _friendsCount = UiKit.Label("", 13, InkSoft, Fonts.Mono, HorizontalAlignment.Right);

    /// <summary>
    /// Left-column focus: _colF is 0 for left and 1 for right, _lr is 0–2 and _lc the column, and
    /// _lastTile remembers the last tile index so moving up from the buttons returns near it.
    /// </summary>
    int _colF, _lr, _lc, _lastTile;
    /// <summary>
    /// Team code of the favorite, or null when none is chosen; tiles compare against it to draw the
    /// chosen border.
    /// </summary>
    string? _fav;
    /// <summary>
    /// Index of the focused row in _rows; it may point past the end while the list is empty, so
    /// readers check it against _rows.Count.
    /// </summary>
    int _ri;
    /// <summary>
    /// Key of the last focused row, used to find the same row again after BuildRows reorders or
    /// drops rows.
    /// </summary>
    string? _rowKey;
    /// <summary>
    /// _busy is Do's single-flight guard; _leaving blocks input and events once Leave has run;
    /// _signedIn tells which face is shown; _friendsQueued marks a pending debounced friends
    /// reload.
    /// </summary>
    bool _busy, _leaving, _signedIn, _friendsQueued;

    /// <summary>El panel de acceso, para QA.</summary>
    internal AuthPanel DebugAuth => _auth;
    /// <summary>
    /// Maps a flat tile index onto the grid, e.g. 10 → row 1, column 2.
    /// </summary>
    internal void DebugFocusTile(int i) => FocusLeft(i / 8, i % 8);

    /// <summary>Datos de maqueta para QA: el perfil, los amigos y si se muestra sin sesión.</summary>
    public sealed record MockData(MeResponse Me, FriendsResponse Friends, bool SignedOut = false);

    /// <summary>
    /// Builds a deterministic Guid whose last twelve digits are n zero-padded, so mock ids are
    /// distinct and stable.
    /// </summary>
    private static Guid U(int n) => Guid.Parse($"00000000-0000-0000-0000-{n:D12}");

    /// <summary>
    /// Mock account with five friends, one incoming and one outgoing request; signedOut makes
    /// _Ready show the sign-in step instead.
    /// </summary>
    public static MockData QaData(bool signedOut = false) => new(
        new MeResponse(U(10), "chiqui_gm", "chiqui@correo.example", true, "MTZ", 14, 9, 3),
        new FriendsResponse(
            new()
            {
                new FriendDto(U(1), "guajiro_73", true, "PRI", false),
                new FriendDto(U(2), "lapelota_vc", true, "VCL", false),
                new FriendDto(U(3), "tunero88", true, "LTU", true),
                new FriendDto(U(4), "avispa_scu", false, "SCU", false),
                new FriendDto(U(5), "yayo_ssp", false, "SSP", false),
            },
            new() { new FriendRequestDto(U(20), U(6), "pelotero_ij") },
            new() { new FriendRequestDto(U(21), U(7), "zurdo_cmg") }),
        signedOut);

    /// <summary>
    /// Builds every node once; which face is visible is decided later by ShowAuth or ShowProfile,
    /// so both hierarchies exist the whole time.
    /// </summary>
    public AccountScreen(Main main, MockData? mock = null)
    {
        _main = main;
        _mock = mock;
        MouseFilter = MouseFilterEnum.Pass;
        // The page background is added before the stage so the stage draws on top of it.
        AddChild(MenuParts.Page(2));
        AddChild(_stage);
        _stage.Size = StageSize;

        AddChild(_band);
        AddChild(_mark);
        var title = UiKit.Label("CUENTA", 34, OnInk, Spaced(Display, 1));
        var subtitle = UiKit.Label("TU CARNÉ DE SOCIO EN LÍNEA", 14, MenuParts.BandGold, Spaced(Fonts.DisplayBold, 3));
        title.Position = new Vector2(140, 22);
        subtitle.Position = new Vector2(140, 64);
        _bandText.AddChild(title);
        _bandText.AddChild(subtitle);
        // The "back to menu" affordance in the band: clicking it calls Leave, the same as Esc.
        var back = UiKit.HBox(10, UiKit.Label("‹ MENÚ", 20, OnInk, Spaced(DisplayBold, 1)), KeyCap("Esc"));
        back.Position = new Vector2(1214, 36); back.Size = new Vector2(150, 30);
        back.Alignment = BoxContainer.AlignmentMode.End;
        back.MouseFilter = MouseFilterEnum.Stop;
        back.MouseDefaultCursorShape = CursorShape.PointingHand;
        back.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) Leave(); };
        _bandText.AddChild(back);
        AddChild(_bandText);
        AddChild(_bar);
        _bar.AddChild(_hint);
        _bar.AddChild(_status);

        // Both faces fill the whole stage and are toggled by Visible, so their children keep their
        // stage coordinates.
        _profile.Size = StageSize;
        _stage.AddChild(_profile);
        BuildCarne();
        BuildPicker();
        // The second button is placed 12 px after the first, using the first's size once it is
        // known.
        _out = new InkTicket("Cerrar sesión", 17, false);
        _outAll = new InkTicket("Cerrar sesión en todos", 17, false);
        _out.Place(new Vector2(76, 726), _out.Size);
        _outAll.Place(new Vector2(76 + _out.Size.X + 12, 726), _outAll.Size);
        // Each ticket gets one callback that moves focus to row 2 at its own column and one that
        // runs the logout.
        PosterFocus.Wire(_out, () => FocusLeft(2, 0), Logout);
        PosterFocus.Wire(_outAll, () => FocusLeft(2, 1), LogoutAll);
        _profile.AddChild(_out);
        _profile.AddChild(_outAll);
        // Placed 30 px after both buttons, so it follows their measured widths.
        var remembered = UiKit.Label("Sesión recordada 60 días en este PC.", 12, InkSoft, Fonts.Mono);
        remembered.Position = new Vector2(76 + _out.Size.X + _outAll.Size.X + 30, 736);
        _profile.AddChild(remembered);

        BuildFriends();

        _signedOut.Size = StageSize;
        _stage.AddChild(_signedOut);
        _auth.Position = new Vector2(76, 142);
        // After a successful sign-in step the status is cleared and Load refetches everything; the
        // returned Task is not awaited.
        _auth.Done = () => { Say(""); Load(); };
        _signedOut.AddChild(_auth);
        // The explanatory note sits where the friends column would be when signed in.
        _signedOut.AddChild(new OutNote { Position = new Vector2(716, 142), Size = new Vector2(NoteW, 150) });

        // Layout runs only on resize; the band, bar and stage offset depend on the window size.
        Resized += Layout;
    }

    /// <summary>
    /// Encola la pintura de la cuenta: lo común de los menús y la gorra de cada provincia.
    /// Devuelve cuántas peticiones quedan pendientes.
    /// </summary>
    public static int QueueAssets()
    {
        // Queues the shared menu art and one cap texture per province; callers can poll the
        // returned count until it reaches zero.
        MenuParts.RequestCommon();
        foreach (var p in LeagueData.Provinces) Art.Request(Art.CapMarkPath(p.Abbr));
        return Art.PendingCount;
    }

    public override void _Ready()
    {
        // The mock path never touches OnlineClient, so _ExitTree skips unsubscribing in the same
        // case.
        if (_mock is not null)
        {
            if (_mock.SignedOut) ShowAuth(AuthPanel.Step.SignIn, false);
            else { ShowProfile(_mock.Me); BuildRows(_mock.Friends); FocusStart(); }
            return;
        }
        // Presence and friend-change events both go to QueueFriends, so bursts of live changes
        // turn into one reload.
        OnlineClient.Init();
        OnlineClient.AccountChanged += OnAccount;
        OnlineClient.FriendsChanged += QueueFriends;
        OnlineClient.PresenceChanged += OnPresence;
        OnlineClient.VerifyRequired += OnVerifyRequired;
        // The Task is discarded; Load handles OnlineError itself and checks IsInsideTree after
        // awaiting.
        _ = Load();
    }

    public override void _ExitTree()
    {
        // Unsubscribes the same four handlers added in _Ready, so a freed screen is not called
        // back.
        if (_mock is null)
        {
            OnlineClient.AccountChanged -= OnAccount;
            OnlineClient.FriendsChanged -= QueueFriends;
            OnlineClient.PresenceChanged -= OnPresence;
            OnlineClient.VerifyRequired -= OnVerifyRequired;
        }
        // Al salir se sueltan las gorras, salvo la del equipo favorito.
        var others = new List<string>();
        // The favorite's cap is kept loaded; it is read from the mock or from the current profile,
        // and with neither, every province's cap is released.
        foreach (var p in LeagueData.Provinces)
            if (p.Abbr != (_mock?.Me.FavoriteTeam ?? OnlineClient.Profile?.FavoriteTeam)) others.Add(Art.CapMarkPath(p.Abbr));
        Art.ReleaseExact(others);
    }

    private void Layout()
    {
        // Centres the 1440×900 stage, flooring to whole pixels; in a 1920×1080 window the offset
        // is (240, 90).
        var o = ((Size - StageSize) / 2).Floor();
        // In a window smaller than the stage the offset is clamped to zero, so the stage pins to
        // the top-left instead of going negative.
        o = new Vector2(Math.Max(0, o.X), Math.Max(0, o.Y));
        _stage.Position = o;
        _band.Position = Vector2.Zero; _band.Size = new Vector2(Size.X, 113);
        _mark.Position = new Vector2(o.X + 26, 6);
        _bandText.Position = new Vector2(o.X, 0);
        _bar.Position = new Vector2(0, Size.Y - 64); _bar.Size = new Vector2(Size.X, 64);
        _hint.Position = new Vector2(o.X + 76, 22); _hint.Size = new Vector2(860, 20);
        // The status label's right edge lines up with the stage's right margin: 1440 − 76 − 520 =
        // 844 px from the stage's left.
        _status.Position = new Vector2(o.X + 1440 - 76 - 520, 22); _status.Size = new Vector2(520, 20);
    }

    // --- estado -------------------------------------------------------------

    private void OnAccount()
    {
        // Events arriving after Leave or after removal from the tree are ignored.
        if (_leaving || !IsInsideTree()) return;
        // Signing out only switches faces if the profile was shown, so an already visible sign-in
        // step is not reset.
        if (!OnlineClient.SignedIn) { if (_signedIn) ShowAuth(AuthPanel.Step.SignIn); return; }
        // An unverified account always goes to the Verify step, unless that step is already up.
        if (!OnlineClient.EmailVerified)
        {
            if (_auth.Current != AuthPanel.Step.Verify || !_signedOut.Visible)
                ShowAuth(AuthPanel.Step.Verify);
            return;
        }
        // Refreshes the card only when already on the profile face; the first switch to it is left
        // to Load.
        if (_signedIn && OnlineClient.Profile is { } me) ShowProfile(me);
    }

    private void OnVerifyRequired() { if (!_leaving && IsInsideTree()) ShowAuth(AuthPanel.Step.Verify); }
    /// <summary>
    /// Presence changes carry a user and state, but the whole list is reloaded anyway through the
    /// debounce.
    /// </summary>
    private void OnPresence(Guid user, bool online) => QueueFriends();

    private async Task Load()
    {
        // Not signed in or not verified stops here with the matching auth step, before any
        // request.
        if (!OnlineClient.SignedIn) { ShowAuth(AuthPanel.Step.SignIn); return; }
        if (!OnlineClient.EmailVerified) { ShowAuth(AuthPanel.Step.Verify); return; }
        // Primero lo que ya sabemos, sin parpadeo.
        ShowProfile(OnlineClient.Profile ?? new MeResponse(OnlineClient.Session.UserId, OnlineClient.Session.Username,
            "", true, null, 0, 0, 0));
        // The cached profile, or a stub built from the session with no favorite and a zero record,
        // is shown before the requests to avoid a blank card.
        Say("Cargando…", false);
        try
        {
            var me = OnlineClient.Me();
            var fr = OnlineClient.Friends();
            // Profile and friends are requested concurrently and both must finish; if either
            // throws, the catch below runs.
            await Task.WhenAll(me, fr);
            // The screen may have been left while waiting, so nothing is touched after that.
            if (!IsInsideTree() || _leaving) return;
            // A status is shown only when the live hub is down, warning that friend changes appear
            // only on reload.
            Say(OnlineClient.HubConnected ? "" : "Sin conexión en vivo: los cambios de tus amigos llegan al recargar.", false);
            ShowProfile(me.Result);
            BuildRows(fr.Result);
            FocusStart();
            // Refreshes the notices that OnlineClient keeps for other screens, after the friends
            // list has been read.
            OnlineClient.RefreshNotices();
        }
        catch (OnlineError ex)
        {
            // A verification error or a lost session sends the user to the matching auth step;
            // other errors only show their message.
            if (!IsInsideTree()) return;
            if (ex.Verify) { ShowAuth(AuthPanel.Step.Verify); return; }
            if (!OnlineClient.SignedIn) { ShowAuth(AuthPanel.Step.SignIn); return; }
            Say(ex.Message);
            // If no rows exist yet, an empty list is built so at least the add-friend row is there
            // to focus.
            if (_rows.Count == 0) { BuildRows(new FriendsResponse(new(), new(), new())); FocusStart(); }
        }
    }

    private void ShowAuth(AuthPanel.Step step, bool focus = true)
    {
        // Switches to the signed-out face and marks it, which makes FocusLeft, PaintLeft and the
        // input handlers treat the screen as signed out.
        _signedIn = false;
        _profile.Visible = false;
        _signedOut.Visible = true;
        // Drops focus from any profile text field so keys reach the auth panel.
        ReleaseField();
        _auth.ShowStep(step, focus);
        _hint.Text = "Tab o ↑ ↓ campo · Enter sigue · Esc volver";
    }

    /// <summary>El servidor ya firmó: el carné toma al usuario, el favorito y el récord de verdad.</summary>
    private void ShowProfile(MeResponse me)
    {
        // foc is true on the first switch from signed out; the last call then paints the grid
        // without animation.
        bool foc = !_signedIn;
        _signedIn = true;
        _signedOut.Visible = false;
        _profile.Visible = true;
        _user.Text = me.Username.ToUpperInvariant();
        _fav = me.FavoriteTeam;
        // Without a favorite the card shows a soft-coloured prompt instead of a team name.
        _favName.Text = _fav is null ? "SIN ELEGIR · ELÍGELO ABAJO" : AccountArt.TeamName(_fav).ToUpperInvariant();
        _favName.AddThemeColorOverride("font_color", _fav is null ? InkSoft : Ink);
        _recQuick.Text = $"{me.QuickWins}-{me.QuickLosses}";
        _recLeagues.Text = me.LeaguesPlayed.ToString();
        _carne.Set(_fav);
        _hint.Text = "↑ ↓ elegir · ← → columna · Enter retar, aceptar o guardar · Supr rechazar · Esc menú";
        // PaintLeft(!foc) animates only when the profile was already showing, e.g. after saving a
        // favorite.
        PaintLeft(!foc);
    }

    private void Say(string text, bool error = true)
    {
        // Error messages are red by default; pass error: false for neutral progress or success
        // text.
        _status.Text = text;
        _status.AddThemeColorOverride("font_color", error ? Red : InkSoft);
    }

    private void Leave()
    {
        // Guards against a double exit; _leaving also silences input and account events from here
        // on.
        if (_leaving) return;
        _leaving = true;
        // Tells the menu which entry to focus once it is shown again.
        MainMenuScreen.ReturnFocus = "acc";
        _main.ShowMenu();
    }

    /// <summary>Una llamada a la vez: las pulsaciones dobles se tragan sin estropear nada a medias.</summary>
    private async Task Do(Func<Task> call)
    {
        // A second call while one is running returns at once and is dropped rather than queued.
        if (_busy) return;
        _busy = true;
        // Only OnlineError is handled here; the verification case goes to the Verify step and any
        // other error becomes the status text.
        try { await call(); }
        catch (OnlineError ex)
        {
            // After leaving the tree nothing is shown, but the finally still clears _busy.
            if (!IsInsideTree()) return;
            if (ex.Verify) ShowAuth(AuthPanel.Step.Verify);
            else Say(ex.Message);
        }
        finally { _busy = false; }
    }

    // --- el carné y las gorras ---------------------------------------------

    private void BuildCarne()
    {
        // The card's drawn frame comes from CarneDraw; the header and text are child controls laid
        // on top of it.
        _carne.Position = new Vector2(76, 142);
        _carne.Size = new Vector2(600, 330);
        _profile.AddChild(_carne);

        var head = UiKit.HBox(8,
            UiKit.Label("CARNÉ DE SOCIO", 20, OnInk, Spaced(Display, 2)),
            Spacer(), UiKit.Label("ALNORA MANAGER · EN LÍNEA", 12, MenuParts.BandGold, Spaced(MonoSemi, 2)));
        // Children of the header are centred vertically so the two different font sizes share a
        // middle line.
        foreach (Node n in head.GetChildren()) // centrado vertical en la cabecera
            if (n is Control ch) ch.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.Position = new Vector2(3 + 18, 3); head.Size = new Vector2(600 - 42, 41);
        _carne.AddChild(head);

        // Long usernames and team names are cut with an ellipsis rather than overflowing the card.
        _user.ClipText = true; _user.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _favName.ClipText = true; _favName.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        var copy = UiKit.VBox(2,
            AccountUi.Lbl("Usuario"),
            _user,
            UiKit.Label("Tu usuario no cambia nunca.", 12, InkSoft, Fonts.Mono),
            new Control { CustomMinimumSize = new Vector2(0, 6) },
            AccountUi.Lbl("Equipo favorito"),
            _favName,
            new Control { CustomMinimumSize = new Vector2(0, 8) },
            UiKit.HBox(12, RecordBox("Partido rápido · G-P", _recQuick), RecordBox("Ligas jugadas", _recLeagues)));
        // The text column starts at x = 228, right of the 200 px emblem panel and its 3 px
        // divider; its width is 600 − 228 − 22 = 350.
        float txt = 228;
        copy.Position = new Vector2(txt, 56);
        copy.Size = new Vector2(600 - txt - 22, 266);
        _carne.AddChild(copy);
    }

    private static Control RecordBox(string label, Label value)
    {
        // A transparent box with an ink outline that holds a small caption over the value label,
        // which ShowProfile updates in place.
        var pc = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        pc.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Ink, 2, 4, 10, 4));
        pc.AddChild(UiKit.VBox(-4,
            UiKit.Label(label.ToUpperInvariant(), 11, InkSoft, Spaced(Fonts.MonoSemi, 1)),
            value));
        return pc;
    }

    private void BuildPicker()
    {
        var head = UiKit.HBox(8, UiKit.Label("EQUIPO FAVORITO", 26, Ink, Display), Spacer(),
            UiKit.Label("← → ↑ ↓ elige · Enter guarda · su gorra es tu insignia", 12, InkSoft, Fonts.Mono));
        head.Position = new Vector2(76, 494); head.Size = new Vector2(600, 32);
        _profile.AddChild(head);

        // Builds the 16 tiles in row-major order, which is why FocusLeft and the Enter handler use
        // r * 8 + c to find a tile.
        var rows = new[] { AccountArt.Occ, AccountArt.Ori };
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < 8; c++)
            {
                var tile = new CapTile(rows[r][c]);
                // Tiles are 67×64 with 8 px across and 12 px down between them, e.g. column 3 of
                // row 1 sits at (301, 616).
                tile.Place(new Vector2(76 + c * (67 + 8), 540 + r * (64 + 12)), new Vector2(67, 64));
                // Copies of r and c so each lambda captures its own coordinates and not the loop's
                // final values.
                int rr = r, cc = c;
                PosterFocus.Wire(tile, () => FocusLeft(rr, cc), () => PickFavorite(tile.Team));
                _tiles.Add(tile);
                _profile.AddChild(tile);
            }
        var cue = UiKit.Label("Occidental arriba · Oriental abajo · de oeste a este", 12, InkSoft, Fonts.Mono);
        cue.Position = new Vector2(76, 690);
        _profile.AddChild(cue);
    }

    private void PickFavorite(string team)
    {
        // In mock mode the choice is applied only locally, by re-showing the mock profile with the
        // new team.
        if (_mock is not null) { _fav = team; ShowProfile(_mock.Me with { FavoriteTeam = team }); return; }
        // Choosing the current favorite only shows a notice and sends nothing.
        if (team == _fav) { Say(AccountArt.TeamName(team) + " ya es tu equipo favorito.", false); return; }
        // The card and grid change before the request; old is kept so a failure can restore the
        // previous team.
        var old = _fav;
        _fav = team;
        _carne.Set(team); // el carné cambia al instante; si el servidor falla se vuelve
        _favName.Text = AccountArt.TeamName(team).ToUpperInvariant();
        _favName.AddThemeColorOverride("font_color", Ink);
        PaintLeft(true);
        // The save runs through Do, so while another action is in flight this request is dropped
        // although the card already shows the new team.
        _ = Do(async () =>
        {
            try
            {
                var me = await OnlineClient.SetFavorite(team);
                if (IsInsideTree()) { ShowProfile(me); Say("Equipo favorito guardado: su gorra es tu insignia.", false); }
            }
            catch (OnlineError)
            {
                // On failure the previous team is restored on the card and in the profile shown,
                // but only if the profile face is still up.
                if (IsInsideTree() && _signedIn) { _fav = old; _carne.Set(old); ShowProfile((OnlineClient.Profile ?? _mock!.Me) with { FavoriteTeam = old }); }
                // Rethrows so Do shows the server's message in the status bar.
                throw;
            }
        });
    }

    private void Logout()
    {
        // Mock mode only reports the action in the status bar.
        if (_mock is not null) { Say("(QA) Cerrar sesión", false); return; }
        _ = Do(async () =>
        {
            // After the server call the screen returns to the sign-in step; a failure leaves the
            // profile up and shows the message through Do.
            await OnlineClient.Logout();
            if (IsInsideTree()) { Say("Sesión cerrada en este PC.", false); ShowAuth(AuthPanel.Step.SignIn); }
        });
    }

    private void LogoutAll()
    {
        // Same flow as Logout, but every session of the account is closed.
        if (_mock is not null) { Say("(QA) Cerrar sesión en todos", false); return; }
        _ = Do(async () =>
        {
            await OnlineClient.LogoutAll();
            if (IsInsideTree()) { Say("Sesión cerrada en todos tus PC.", false); ShowAuth(AuthPanel.Step.SignIn); }
        });
    }

    // --- foco: dos columnas -------------------------------------------------

    private void FocusLeft(int r, int c)
    {
        // Ignored while signed out, since the tiles and buttons are hidden then.
        if (!_signedIn) return;
        _colF = 0; _lr = r; _lc = c;
        // Only tile rows update _lastTile; focusing a logout button keeps the tile it came from.
        if (r < 2) _lastTile = r * 8 + c;
        PaintLeft(true);
        PaintRows(true);
    }

    private void PaintLeft(bool animate)
    {
        // Lights exactly the tile at (_lr, _lc) while the left column is active; each tile also
        // gets its chosen state from _fav.
        for (int i = 0; i < _tiles.Count; i++)
        {
            bool on = _signedIn && _colF == 0 && _lr == i / 8 && _lc == i % 8;
            _tiles[i].SetState(on, _tiles[i].Team == _fav, animate);
        }
        // The buttons light only when row 2 is focused, with _lc picking which one.
        _out.SetOn(_colF == 0 && _lr == 2 && _lc == 0, animate);
        _outAll.SetOn(_colF == 0 && _lr == 2 && _lc == 1, animate);
        // Moving into the left column takes focus away from the add-friend field so arrow keys
        // stop editing text.
        if (_colF == 0) ReleaseField();
    }

    private void MoveLeft(int dr, int dc)
    {
        // Vertical moves are clamped to rows 0–2; at the top or bottom edge nothing changes.
        if (dr != 0)
        {
            int r = Math.Clamp(_lr + dr, 0, 2);
            // Entering row 2 maps tile columns 0–3 to the first button and 4–7 to the second;
            // leaving row 2 upward returns to the remembered tile column, limited to 0–3 from the
            // first button and 4–7 from the second, e.g. remembered tile 13 (column 5) gives 3 or
            // 5.
            int col = r == 2 ? _lc >= 4 ? 1 : 0
                : _lr == 2 ? _lc == 0 ? Math.Min(_lastTile % 8, 3) : Math.Max(_lastTile % 8, 4)
                : _lc;
            if (r != _lr) FocusLeft(r, col);
            return;
        }
        // Row 2 has two items and the tile rows eight; going right past the last one moves into
        // the friends column.
        int max = _lr == 2 ? 1 : 7;
        int c = _lc + dc;
        // Going left past column 0 does nothing, as the left column is the first one.
        if (c > max) SwitchColumn(1);
        else if (c >= 0) FocusLeft(_lr, c);
    }

    private void SwitchColumn(int col)
    {
        // The right column cannot be entered before any rows exist.
        if (col == 1 && _rows.Count == 0) return;
        _colF = col;
        PaintLeft(true);
        PaintRows(true);
    }

    private void FocusStart()
    {
        // FindIndex looks for the first row whose key is not "add"; when one exists, focus starts
        // on it in the right column.
        int add = _rows.FindIndex(r => r.Key != "add");
        if (add >= 0) { _colF = 1; _ri = add; }
        else
        {
            // Otherwise focus goes to the favorite's tile; with no favorite, or a team not on the
            // grid (−1), Math.Max falls back to tile 0.
            int fav = _fav is not null ? _tiles.FindIndex(x => x.Team == _fav) : 0;
            _colF = 0;
            // e.g. favorite at index 12 gives row 1, column 4.
            _lr = Math.Max(0, fav) / 8; _lc = Math.Max(0, fav) % 8; _lastTile = Math.Max(0, fav);
        }
        PaintLeft(false);
        PaintRows(false, false);
    }

    /// <summary>Suelta el foco de un campo de texto del perfil.</summary>
    private void ReleaseField()
    {
        // Only fields inside the profile face are released, so the auth panel's fields keep their
        // focus.
        if (GetViewport()?.GuiGetFocusOwner() is LineEdit le && _profile.IsAncestorOf(le)) le.ReleaseFocus();
    }

    public override void _Input(InputEvent e)
    {
        // Runs before the GUI, so it can take navigation keys while a LineEdit would otherwise
        // consume them.
        if (e is not InputEventKey { Pressed: true } key || _leaving) return;
        // Only acts when a LineEdit inside this screen has focus; every other case is left to
        // _UnhandledInput.
        if (GetViewport().GuiGetFocusOwner() is not LineEdit le || !IsAncestorOf(le)) return;
        // Signed out, Esc first asks the auth panel to step back; only when it cannot does the
        // screen leave.
        if (!_signedIn)
        {
            if (key.Keycode == Key.Escape && !key.Echo) { if (!_auth.Back()) Leave(); AcceptEvent(); }
            return;
        }
        switch (key.Keycode)
        {
            // Esc in a field only drops focus from it; a second Esc then reaches _UnhandledInput
            // and leaves.
            case Key.Escape:
                if (key.Echo) return;
                le.ReleaseFocus();
                break;
            // Tab from the add field always goes to the left column.
            case Key.Tab:
                SwitchColumn(0);
                break;
            // Up and Down leave the field and move through the friends rows.
            case Key.Up: MoveRow(-1); break;
            case Key.Down: MoveRow(1); break;
            // Left leaves the field only when the caret is already at the start; otherwise it
            // moves the caret.
            case Key.Left:
                if (le.CaretColumn != 0) return;
                SwitchColumn(0);
                break;
            case Key.Right:
                return; // dentro del texto mueve el cursor
            // Unhandled keys are not accepted, so typing still reaches the LineEdit.
            default:
                return;
        }
        // Accepting stops the key from also reaching the field and _UnhandledInput.
        AcceptEvent();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Receives keys nothing else used: in practice the grid, buttons and rows, which take no
        // GUI focus themselves.
        if (e is not InputEventKey { Pressed: true } key || _leaving) return;
        if (!_signedIn)
        {
            if (key.Keycode == Key.Escape && !key.Echo) { if (!_auth.Back()) Leave(); AcceptEvent(); }
            return;
        }
        // left is read once, before any handler can change _colF.
        bool left = _colF == 0;
        switch (key.Keycode)
        {
            // Esc, Enter and Delete ignore key repeat, so holding a key fires its action once;
            // arrows repeat on purpose.
            case Key.Escape:
                if (key.Echo) return;
                Leave();
                break;
            // Tab toggles columns; SwitchColumn refuses the right column while there are no rows.
            case Key.Tab:
                SwitchColumn(1 - _colF);
                break;
            case Key.Up:
                if (left) MoveLeft(-1, 0); else MoveRow(-1);
                break;
            case Key.Down:
                if (left) MoveLeft(1, 0); else MoveRow(1);
                break;
            case Key.Left:
                if (left) MoveLeft(0, -1); else SwitchColumn(0);
                break;
            // Right in the right column does nothing, but the key is still accepted.
            case Key.Right:
                if (left) MoveLeft(0, 1);
                break;
            // Enter on a tile saves it as favorite; on row 2 column 0 it logs out, otherwise it
            // logs out everywhere.
            case Key.Enter:
            case Key.KpEnter:
                if (key.Echo) return;
                if (left)
                {
                    if (_lr < 2) PickFavorite(_tiles[_lr * 8 + _lc].Team);
                    else if (_lc == 0) Logout();
                    else LogoutAll();
                }
                else if (_ri < _rows.Count)
                {
                    var f = _rows[_ri];
                    // The add row puts the caret in its field; other rows run their Enter action,
                    // which is null for offline and busy friends.
                    if (f.Field is not null) f.Field.GrabFocus(); else f.Enter?.Invoke();
                }
                break;
            // Delete runs the row's Del action, which only request rows have: incoming rejects and
            // outgoing withdraws.
            case Key.Delete:
                if (key.Echo) return;
                if (left || _ri >= _rows.Count) break;
                _rows[_ri].Del?.Invoke();
                break;
            default:
                return;
        }
        AcceptEvent();
    }

    private static PanelContainer KeyCap(string k)
    {
        // A small paper-coloured key cap, used for the Esc hint in the header band.
        var cap = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        cap.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Paper, Paper, 1, 3, 5));
        cap.AddChild(UiKit.Label(k, 12, Ink, MonoSemi));
        return cap;
    }

    // --- la columna de los amigos -------------------------------------------

    private void BuildFriends()
    {
        // The header above the friends card; the count label is aligned to the bottom of the
        // header box.
        var head = UiKit.HBox(8, _friendsTitle, Spacer(), _friendsCount);
        _friendsCount.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        head.Position = new Vector2(716, 136); head.Size = new Vector2(NoteW, 40);
        _profile.AddChild(head);

        // The card's 3 px content margins match its 3 px border, which is where the +6 in the
        // height sums comes from.
        var card = ThemeFactory.Box(Palette.Card, Ink, 3, 6, 0, 0, 5);
        card.ContentMarginTop = card.ContentMarginBottom = 3;
        card.ContentMarginLeft = card.ContentMarginRight = 3;
        _note.AddThemeStyleboxOverride("panel", card);
        _note.ClipContents = true;
        _noteList.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _noteScroll.AddChild(_noteList);
        _note.AddChild(_noteScroll);
        _note.Position = new Vector2(716, 184);
        // Starts one row tall; BuildRows sets the real height from the row count.
        _note.Size = new Vector2(NoteW, RowH + 6);
        _profile.AddChild(_note);

        // Pressing Enter inside the field sends the request, the same as the "Enviar ›" button.
        _addField.TextSubmitted += _ => SendRequest();
        // Clicking into the field with the mouse also selects its row, so keyboard focus and the
        // highlight agree; it repaints without grabbing again.
        _addField.FocusEntered += () =>
        {
            int add = _rows.FindIndex(r => r.Key == "add");
            if (add >= 0 && !(_colF == 1 && _ri == add)) { _colF = 1; _ri = add; PaintLeft(true); PaintRows(true, false); }
        };
    }

    /// <summary>Los amigos cambiaron en vivo (aceptaron, se conectaron): se vuelven a leer, agrupando los avisos seguidos.</summary>
    private void QueueFriends()
    {
        // Skipped in mock mode, while signed out, or while a reload is already queued, so bursts
        // of events collapse into one.
        if (_friendsQueued || _mock is not null || !_signedIn || !IsInsideTree()) return;
        _friendsQueued = true;
        // Waits 0.3 s before reloading; the flag is cleared first so events after the timer fires
        // can queue again.
        GetTree().CreateTimer(0.3).Timeout += () =>
        {
            _friendsQueued = false;
            if (IsInsideTree() && _signedIn) _ = ReloadFriends();
        };
    }

    private async Task ReloadFriends()
    {
        // The new list is applied only if the screen is still up and signed in; errors go to
        // Verify or the status bar.
        try { var f = await OnlineClient.Friends(); if (IsInsideTree() && _signedIn) BuildRows(f); }
        catch (OnlineError ex) { if (!IsInsideTree()) return; if (ex.Verify) ShowAuth(AuthPanel.Step.Verify); else Say(ex.Message); }
    }

    private void BuildRows(FriendsResponse f)
    {
        // The key is taken from the current row if _ri is valid, otherwise the last remembered key
        // is kept.
        _rowKey = _ri < _rows.Count ? _rows[_ri].Key : _rowKey; // conserva la fila elegida al reconstruir
        // Whether the user was typing is recorded so the rebuild does not steal or give focus.
        bool typing = _addField.HasFocus();
        // The shared field is taken out of its old row first, so clearing the old rows does not
        // take it with them.
        _addField.GetParent()?.RemoveChild(_addField);
        ClearChildren(_noteList);
        _rows.Clear();

        // Fila 1: agregar por usuario.
        AddRow(new Row("add") { Field = _addField },
            UiKit.HBox(12, Fixed(AccountUi.Lbl("Agregar amigo"), 122), UiKit.Expand(_addField),
                AccountUi.Ink("Enviar ›", SendRequest, 16, false)));

        // Te envió una solicitud: aceptar o rechazar.
        foreach (var i in f.Incoming)
        {
            // Each row's lambdas capture this iteration's own copy of the request.
            var r = i;
            var name = NameLabel(i.Username, Ink);
            var accept = AccountUi.Red("Aceptar", () => Accept(r), 16);
            // Row buttons take no keyboard focus; keys are routed by the screen, and the buttons
            // are for mouse clicks.
            accept.FocusMode = FocusModeEnum.None;
            // Incoming rows are keyed by request id and drawn on PaperDark; Enter accepts and
            // Delete rejects.
            AddRow(new Row("R:" + i.Id) { Enter = () => Accept(r), Del = () => Reject(r), Name = name, Base = PaperDark, Action = accept },
                UiKit.HBox(12, Blank(),
                    UiKit.Expand(UiKit.VBox(-2, name, UiKit.Mono("quiere ser tu amigo", 12))),
                    accept,
                    AccountUi.Ink("✕ · Supr", () => Reject(r), 15, false)));
        }

        // Los amigos: conectados primero, luego por usuario.
        int online = 0, busyN = 0;
        // Online friends come first, then each group by username; rows are keyed by user id.
        foreach (var fr in f.Friends.OrderBy(x => x.Online ? 0 : 1).ThenBy(x => x.Username))
        {
            var fc = fr;
            // A friend counts as busy only while online, so an offline friend's busy flag is
            // ignored.
            bool busy = fr.Online && fr.Busy;
            if (fr.Online) online++;
            if (busy) busyN++;
            // Offline names are red and online names ink.
            Color col = fr.Online ? Ink : Red;
            var name = NameLabel(fr.Username, col);
            string state = !fr.Online ? "Desconectado" : busy ? "Ocupado · jugando" : "Conectado";
            Control? act = null;
            Action? cb = null;
            // Only online, not busy friends get a challenge button and an Enter action.
            if (fr.Online && !busy)
            {
                var b = AccountUi.Red("Retar ›", () => ChallengeFriend(fc), 17);
                b.FocusMode = FocusModeEnum.None;
                act = b; cb = () => ChallengeFriend(fc);
                // While challenges are not ready, the button is wrapped with a "MUY PRONTO" label
                // in an HBox.
                if (!OnlineClient.ChallengesReady)
                    act = UiKit.HBox(8, UiKit.Label("MUY PRONTO", 11, InkSoft, Spaced(MonoSemi, 1)), b);
            }
            else if (busy)
            {
                // Busy friends get a dimmed "Ocupado" marker that ignores the mouse and has no
                // action.
                var b = AccountUi.Ink("Ocupado", () => { }, 16, false);
                b.Modulate = new Color(1, 1, 1, 0.5f);
                b.MouseFilter = MouseFilterEnum.Ignore;
                act = b;
            }
            // Columns are status dot, cap (washed out when offline) and an expanding name and
            // state block.
            var content = UiKit.HBox(12, Dot(!fr.Online ? DotKind.Off : busy ? DotKind.Busy : DotKind.On),
                Cap(fr.FavoriteTeam, !fr.Online),
                UiKit.Expand(UiKit.VBox(-2, name, UiKit.Label(state, 12, fr.Online ? InkSoft : Red, Fonts.Mono))));
            if (act is not null) content.AddChild(act);
            // When the action is the wrapping HBox, child 1, the challenge button itself, becomes
            // the Row's Action so the ENTER tab sits above the button.
            AddRow(new Row("F:" + fr.UserId) { Enter = cb, Name = name,
                    Action = act is HBoxContainer hb ? hb.GetChild<Control>(1) : act },
                content);
        }

        // Solicitudes que mandaste y aún no contestan.
        foreach (var o in f.Outgoing)
        {
            // Outgoing rows are keyed by user id; both Enter and Delete withdraw the request.
            var oc = o;
            var name = NameLabel(o.Username, InkSoft);
            AddRow(new Row("O:" + o.UserId) { Del = () => Withdraw(oc), Enter = () => Withdraw(oc), Name = name },
                UiKit.HBox(12, Dot(DotKind.Pending), Blank(),
                    UiKit.Expand(UiKit.VBox(-2, name, UiKit.Mono("Solicitud enviada", 12))),
                    AccountUi.Ink("✕", () => Withdraw(oc), 16, false)));
        }

        // With no friends and no requests, a padded paragraph is added directly to the list
        // without a Row, so it is not focusable.
        if (f.Friends.Count + f.Incoming.Count + f.Outgoing.Count == 0)
        {
            var empty = new MarginContainer();
            foreach (var side in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
                empty.AddThemeConstantOverride(side, 16);
            empty.AddChild(UiKit.Paragraph("Agrega a tus amigos por su usuario. Cuando acepten, los verás aquí con su conexión y podrás retarlos.", 14));
            _noteList.AddChild(empty);
        }

        // The title counts friends only, not pending requests.
        _friendsTitle.Text = $"AMIGOS · {f.Friends.Count}";
        // e.g. 3 online with 1 busy reads "3 conectados · 1 jugando"; with no friends the label is
        // empty.
        _friendsCount.Text = f.Friends.Count == 0 ? "" : busyN > 0 ? $"{online} conectados · {busyN} jugando" : $"{online} conectados";
        // Height example: the add row alone with the empty note is 60 + 80 + 6 = 146; the add row
        // plus 5 friends and 2 requests is 8 × 60 + 6 = 486.
        float natural = _rows.Count * RowH + (f.Friends.Count + f.Incoming.Count + f.Outgoing.Count == 0 ? 80 : 0) + 6;
        // Capped at NoteMaxH; beyond that the inner ScrollContainer scrolls.
        _note.Size = new Vector2(NoteW, Math.Min(natural, NoteMaxH));
        // Refocuses the row with the same key if it still exists, otherwise keeps the old index,
        // clamped to 0..Count−1; e.g. a friend at index 3 moves to 2 after the incoming row above
        // it is accepted.
        _ri = Math.Clamp(_rows.FindIndex(r => r.Key == _rowKey) is {} k && k >= 0 ? k : _ri, 0, Math.Max(0, _rows.Count - 1));
        // Repaints without animation and grabs the field only if it was focused before the
        // rebuild.
        PaintRows(false, typing);
    }

    /// <summary>Ancho fijo y centrado vertical.</summary>
    private static Control Fixed(Control c, float w)
    {
        // Zero minimum height keeps only the width fixed, so label columns line up across rows.
        c.CustomMinimumSize = new Vector2(w, 0);
        c.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return c;
    }

    /// <summary>El hueco de la gorra en cada fila, para que las columnas casen.</summary>
    private static Control Blank() => new Control { CustomMinimumSize = new Vector2(38, 38), MouseFilter = MouseFilterEnum.Ignore };

    /// <summary>El nombre de la fila, recortado con puntos suspensivos; su color de reposo queda en la meta «rest».</summary>
    private static Label NameLabel(string user, Color col)
    {
        // Drawn white and tinted with SelfModulate, so focus can recolour it without changing the
        // theme font colour.
        var l = UiKit.Label(user.ToUpperInvariant(), 22, Colors.White, Display);
        l.SelfModulate = col;
        // Blanco y teñido por SelfModulate: la fila lo cambia al enfocarse.
        l.ClipText = true; l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // Row.Paint reads this meta to restore the resting colour when the row loses focus.
        l.SetMeta("rest", col);
        return l;
    }

    /// <summary>La gorra del favorito en la fila. Sin su código no hay gorra que poner.</summary>
    private static Control Cap(string? team, bool washed)
    {
        // Falls back to an empty 38 px slot when there is no team or its cap is not loaded yet;
        // nothing is requested here.
        if (team is null || !Art.IsLoaded(Art.CapMarkPath(team)) || Art.CapMark(team) is not { } tx) return Blank();
        var pic = Art.Picture(tx, 38);
        // At least 38×38, so rows with and without a cap keep the same column widths.
        pic.CustomMinimumSize = new Vector2(Math.Max(38, pic.CustomMinimumSize.X), 38);
        pic.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Offline friends' caps are drawn at 45% opacity.
        if (washed) pic.Modulate = new Color(1, 1, 1, 0.45f);
        return pic;
    }

    // Punto de estado: conectado, desconectado, ocupado o solicitud pendiente.
    private enum DotKind { On, Off, Busy, Pending }

    private static Control Dot(DotKind k)
    {
        // A 12 px panel whose corner radius of 6 makes it a circle; pending requests get a hollow
        // ring instead of a filled dot.
        var d = new Panel { CustomMinimumSize = new Vector2(12, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        d.AddThemeStyleboxOverride("panel", k switch
        {
            DotKind.On => ThemeFactory.BoxCached(Green, Green, 0, 6),
            DotKind.Off => ThemeFactory.BoxCached(Red, Red, 0, 6),
            DotKind.Busy => ThemeFactory.BoxCached(Gold, Gold, 0, 6),
            _ => ThemeFactory.BoxCached(new Color(0, 0, 0, 0), new Color(InkSoft, 0.8f), 2, 6)
        });
        return d;
    }

    /// <summary>
    /// State for one friends line: key, nodes to repaint, and the Enter and Delete actions the key
    /// handlers call.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// "add", "R:" + request id, "F:" + user id or "O:" + user id; BuildRows relies on these to
        /// restore focus and the QA hooks to find rows.
        /// </summary>
        public readonly string Key;
        public PanelContainer? Panel;
        public LineEdit? Field;
        public Label? Name;
        public Control? Action;
        /// <summary>La pestaña «ENTER» sobre la acción de la fila enfocada.</summary>
        public PanelContainer? Tab;
        /// <summary>
        /// Either may be null; the key handlers use ?.Invoke, so a null action makes the key do
        /// nothing.
        /// </summary>
        public Action? Enter;
        public Action? Del;
        /// <summary>
        /// Resting background; its alpha is 0 unless set, as on incoming rows.
        /// </summary>
        public Color Base;

        public Row(string key)
        {
            Key = key;
            Base = new Color(0, 0, 0, 0);
        }

        /// <summary>La fila enfocada: cara de tarjeta con borde de tinta.</summary>
        private static readonly StyleBoxFlat OnBox = MakeOn();

        /// <summary>
        /// One shared focused stylebox for every row.
        /// </summary>
        private static StyleBoxFlat MakeOn() => ThemeFactory.Box(Palette.Card, Ink, 2, 0, 16, 4);

        /// <summary>Las de reposo, una por color de fondo, con raya inferior de 2 px.</summary>
        private static readonly Dictionary<Color, StyleBoxFlat> RestBoxes = new();
        /// <summary>
        /// Resting styleboxes are cached by background colour, so each colour builds one box that
        /// all rows share.
        /// </summary>
        private static StyleBoxFlat Rest(Color bg)
        {
            // Returns the cached box when this colour was already built.
            if (RestBoxes.TryGetValue(bg, out var box)) return box;
            box = ThemeFactory.Box(bg, new Color(Ink, 0.2f), 0, 0, 16, 4);
            box.BorderWidthBottom = 2;
            box.ContentMarginLeft = box.ContentMarginRight = 18;
            return RestBoxes[bg] = box;
        }

        public void Paint(bool on)
        {
            if (Panel is null) return;
            // Focused rows use the card face with an ink border; resting rows use their cached
            // background box.
            Panel.AddThemeStyleboxOverride("panel", on ? OnBox : Base.A > 0 ? Rest(Base) : Rest(new Color(0, 0, 0, 0)));
            if (Name is not null)
                Name.SelfModulate = on ? Red : (Color)Name.GetMeta("rest");
            if (Tab is not null) Tab.Visible = on;
        }
    }

    private void AddRow(Row r, HBoxContainer content)
    {
        // idx is the row's position at creation; the click handler captures it to select this row.
        int idx = _rows.Count;
        _rows.Add(r);
        var row = new PanelContainer { MouseFilter = MouseFilterEnum.Pass, CustomMinimumSize = new Vector2(0, RowH), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Children left at plain Fill are switched to centred so short items sit in the middle of
        // the 60 px row.
        foreach (Node n in content.GetChildren()) // centrado vertical de lo que sólo rellena
            if (n is Control ch && ch.SizeFlagsVertical == SizeFlags.Fill) ch.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        content.Alignment = BoxContainer.AlignmentMode.Begin;
        row.AddChild(content);
        r.Panel = row;
        // Rows with an action get a hidden "ENTER" tab attached to the action, which Paint shows
        // only while the row is focused.
        if (r.Action is not null)
        {
            var tab = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, ZIndex = 2, Visible = false, TopLevel = false };
            var tabBox = ThemeFactory.Box(Ink, Ink, 0, 3, 6, 1, 0);
            tabBox.CornerRadiusBottomLeft = tabBox.CornerRadiusBottomRight = 0;
            tab.AddThemeStyleboxOverride("panel", tabBox);
            tab.AddChild(UiKit.Label("ENTER", 11, Paper, Spaced(Display, 1)));
            r.Tab = tab;
            r.Action.AddChild(tab);
            // The tab sits on the action's top-right corner, 6 px in and raised so it overlaps the
            // top edge by 1 px; it is recomputed on resize because the size is known only after
            // layout.
            r.Action.Resized += () =>
            {
                var ms = tab.GetCombinedMinimumSize();
                tab.Size = ms;
                tab.Position = new Vector2(r.Action.Size.X - ms.X - 6, -ms.Y + 1);
            };
        }
        // Every new row starts in its resting style; PaintRows decides focus afterwards.
        r.Paint(false);
        // El clic elige la fila y pasa a la columna derecha.
        row.GuiInput += e =>
        {
            if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
            // A click moves focus to the right column on this row and repaints both columns.
            _colF = 1; _ri = idx;
            PaintLeft(true); PaintRows(true);
        };
        // Rows are added in build order, so the index in _rows matches the visual order.
        _noteList.AddChild(row);
    }

    private void MoveRow(int d)
    {
        // With no rows it does nothing; otherwise it also moves focus to the right column.
        if (_rows.Count == 0) return;
        _colF = 1;
        // Clamped, so Up on the first row and Down on the last stay put.
        _ri = Math.Clamp(_ri + d, 0, _rows.Count - 1);
        PaintLeft(true);
        PaintRows(true);
    }

    private void PaintRows(bool animate, bool grab = true)
    {
        // Exactly one row is painted focused, and only while signed in with the right column
        // active.
        for (int i = 0; i < _rows.Count; i++) _rows[i].Paint(_signedIn && _colF == 1 && i == _ri);
        // With the left column active, or the index out of range, only the painting happens.
        if (_colF != 1 || _ri >= _rows.Count) return;
        var f = _rows[_ri];
        // Every focus change records the key, which BuildRows uses to land on the same row after a
        // rebuild.
        _rowKey = f.Key;
        if (f.Field is not null)
        {
            // The add row gets text focus unless grab is false, e.g. during rebuilds while not
            // typing.
            if (grab && !f.Field.HasFocus()) f.Field.GrabFocus();
        }
        else
        {
            ReleaseField();
            // Other rows release the field and scroll the card so the focused row is fully
            // visible.
            if (f.Panel is not null) _noteScroll.EnsureControlVisible(f.Panel);
        }
    }

    // --- acciones (ida y vuelta) --------------------------------------------

    private void SendRequest()
    {
        // The username is trimmed and lowercased before sending; an empty field only puts the
        // caret back.
        string u = _addField.Text.Trim().ToLowerInvariant();
        if (u.Length == 0) { _addField.GrabFocus(); return; }
        if (_mock is not null) { Say("(QA) Solicitud a " + u, false); return; }
        // On success the field is cleared and the list reloaded; failures leave the text for
        // correction and show the error through Do.
        _ = Do(async () =>
        {
            await OnlineClient.Post("friends/requests", new FriendRequestBody(u));
            _addField.Text = "";
            Say("Solicitud enviada a " + u + ".", false);
            // The reload runs inside the same Do call, so _busy stays set until the new list is
            // applied.
            await ReloadFriends();
        });
    }

    /// <summary>
    /// After accepting, the list and the notices are refreshed, so the request leaves both.
    /// </summary>
    private void Accept(FriendRequestDto r)
    {
        if (_mock is not null) { Say("(QA) Aceptar a " + r.Username, false); return; }
        _ = Do(async () =>
        {
            await OnlineClient.Post($"friends/requests/{r.Id}/accept");
            Say(r.Username + " ya es tu amigo.", false);
            await ReloadFriends();
            OnlineClient.RefreshNotices();
        });
    }

    private void Reject(FriendRequestDto r)
    {
        if (_mock is not null) { Say("(QA) Rechazar a " + r.Username, false); return; }
        _ = Do(async () =>
        {
            // Rejecting deletes by the requester's user id rather than the request id, then
            // refreshes like Accept.
            await OnlineClient.Delete($"friends/{r.UserId}");
            await ReloadFriends();
            OnlineClient.RefreshNotices();
        });
    }

    private void Withdraw(FriendRequestDto o)
    {
        if (_mock is not null) { Say("(QA) Retirar a " + o.Username, false); return; }
        _ = Do(async () =>
        {
            // Withdrawing uses the same delete as rejecting, addressed to the recipient's user id.
            await OnlineClient.Delete($"friends/{o.UserId}");
            Say("Solicitud a " + o.Username + " retirada.", false);
            await ReloadFriends();
        });
    }

    /// <summary>Reta a un amigo conectado a un partido.</summary>
    private void ChallengeFriend(FriendDto f) => _ = Do(async () =>
    {
        // Challenges also go through Do, so a second press while waiting is dropped.
        await OnlineClient.Challenge(f.UserId);
        Say("Reto enviado a " + f.Username + ".", false);
    });

    // --- QA -----------------------------------------------------------------

    /// <summary>Capturas de QA del chip del menú y de la cuenta con datos de maqueta.</summary>
    public static async Task Qa(Main main, string dir)
    {
        // Writes numbered PNG screenshots of the menu chip states and the account screen, all from
        // mock data.
        Directory.CreateDirectory(dir);
        var tree = main.GetTree();
        // Fr waits n rendered frames, Wait a number of seconds.
        async Task Fr(int n) { for (int i = 0; i < n; i++) await main.ToSignal(tree, SceneTree.SignalName.ProcessFrame); }
        async Task Wait(double s) => await main.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        // Polls Main's children for a node of type T for up to 1200 frames, returning null if none
        // appears.
        async Task<T?> FirstChild<T>() where T : Node
        {
            for (int i = 0; i < 1200; i++)
            {
                if (main.GetChildren().OfType<T>().FirstOrDefault() is { } n) return n;
                await Fr(1);
            }
            return null;
        }
        // Waits 3 frames for layout, then scales captures to 1440 wide keeping the aspect ratio,
        // e.g. 2880×1800 → 1440×900.
        async Task Shot(string name) { await Fr(3); Image img = main.GetViewport().GetTexture().GetImage();
            if (img.GetWidth() != 1440) img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440d / img.GetWidth()), Image.Interpolation.Lanczos); var p = Path.Combine(dir, name + ".png"); img.SavePng(p); GD.Print("QA cuenta: " + p); }
        // Las gorras de la maqueta se cargan antes de las capturas.
        string[] teams = ["MTZ", "PRI", "VCL", "LTU", "SCU", "SSP"];
        // The mock's cap textures are requested and loaded up front so the captures do not show
        // empty cap slots.
        foreach (var m in teams) Art.Request(Art.CapMarkPath(m));
        Art.StartPending();
        while (Art.CollectStarted(8.0, int.MaxValue)) await Fr(1);

        // The menu must exist first; its chip is then driven by AccountChip.Mock states and
        // captured several times.
        var menu = await FirstChild<MainMenuScreen>();
        if (menu is null) { GD.PushError("--qa-account: no menu"); return; }
        var chip = menu.DebugChip;
        AccountChip.Mock = new AccountChip.State(true, false, "", null, false, 0);
        chip.Refresh();
        menu.DebugFocus(0);
        await Wait(0.5);
        await Shot("01_menu_sin_sesion");
        AccountChip.Mock = new AccountChip.State(true, true, "chiqui_gm", "MTZ", true, 0);
        chip.Refresh();
        await Wait(0.3);
        await Shot("02_menu_con_sesion");
        menu.DebugFocus(-2);
        await Wait(0.5);
        await Shot("03_menu_foco");

        AccountChip.Mock = new AccountChip.State(true, true, "chiqui_gm", "MTZ", true, 2);
        chip.Refresh();
        menu.DebugFocus(0);
        await Wait(0.5);
        await Shot("04_menu_aviso");
        AccountChip.Mock = new AccountChip.State(true, true, "chiqui_gm", null, false, 0);
        chip.Refresh();
        await Wait(0.3);
        await Shot("05_menu_sin_verificar");
        AccountChip.Mock = new AccountChip.State(true, false, "", null, false, 0);
        chip.Refresh();
        menu.DebugFocus(-2);
        await Wait(0.5);
        await Shot("06_menu_entrar_foco");

        // Opens the account screen on the signed-in mock, then focuses tile 10 (row 1, column 2)
        // for the picker capture.
        main.ShowAccount(AccountScreen.QaData());
        var acc = await FirstChild<AccountScreen>();
        if (acc is null) { GD.PushError("--qa-account: no Cuenta"); return; }
        await Wait(0.6);
        await Shot("07_cuenta_perfil");
        acc.DebugFocusTile(10);
        await Wait(0.5);
        await Shot("08_cuenta_selector");

        // Reopens with the signed-out mock; each auth step is forced with QaState and captured in
        // turn.
        main.ShowAccount(AccountScreen.QaData(signedOut: true));
        await Fr(2);
        acc = await FirstChild<AccountScreen>();
        if (acc is null) return;
        await Wait(0.3);
        foreach (var (step, name) in new[] { (AuthPanel.Step.SignIn, "09_entrar"), (AuthPanel.Step.SignUp, "10_crear_cuenta"),
                                (AuthPanel.Step.Verify, "11_verificar"), (AuthPanel.Step.Forgot, "12_recuperar"),
                                (AuthPanel.Step.Reset, "13_nueva_contrasena") })
        {
            acc.DebugAuth.QaState(step);
            await Wait(0.35);
            await Shot(name);
        }
        // Clears the chip mock so later code sees the real account state.
        AccountChip.Mock = null;
    }

    /// <summary>Recorrido de QA contra el servidor real: crear cuenta, verificar con el código del buzón
    /// de prueba, elegir favorito, solicitudes de amistad en vivo, recuperar la contraseña y cerrar la
    /// sesión en todos. Cada rol corre en su propio proceso.</summary>
    public static async Task QaLive(Main main, string role, string run, string mailDir, string shots)
    {
        // Runs one role of a multi-process test against the real server: "a" creates and verifies
        // an account, "b" does the same plus a password reset, and "a2" watches a second session
        // of A's account.
        Directory.CreateDirectory(shots);
        var tree = main.GetTree();
        async Task Wait(double s) => await main.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        // Like the frame version in Qa, but polls every 0.1 s for up to max seconds.
        async Task<T?> FirstChild<T>(double max = 20) where T : Node
        {
            for (double t = 0; t < max; t += 0.1)
            {
                if (main.GetChildren().OfType<T>().FirstOrDefault() is { } n) return n;
                await Wait(0.1);
            }
            return null;
        }
        // Polls ok every 0.2 s for up to max seconds and checks once more at the end, so a
        // condition met on the last tick still counts.
        async Task<bool> Until(Func<bool> ok, double max)
        {
            for (double t = 0; t < max; t += 0.2)
            {
                if (ok()) return true;
                await Wait(0.2);
            }
            return ok();
        }
        async Task Shot(string name)
        {
            await Wait(0.4);
            Image img = main.GetViewport().GetTexture().GetImage();
            // Scales down only when wider than 1440; narrower captures are saved as they are.
            if (img.GetWidth() > 1440) img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440d / img.GetWidth()), Image.Interpolation.Lanczos);
            var p = Path.Combine(shots, role + "_" + name + ".png");
            img.SavePng(p);
            Log("captura " + p);
        }
        void Log(string m) => GD.Print("QA cuenta en vivo [" + role + "]: " + m);
        // El código de seis cifras del correo más reciente para esa dirección.
        string Code(string email, DateTime after)
        {
            // Mail files are matched by the address suffix and must be written no earlier than one
            // second before after; the newest match wins and its first six-digit word is the code.
            var f = new DirectoryInfo(mailDir).GetFiles("*-" + email + ".txt")
                .Where(x => x.LastWriteTimeUtc >= after.AddSeconds(-1)).OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault();
            if (f is null) return "";
            // Returns an empty string when there is no file or no six-digit number, which the
            // callers treat as "not yet".
            var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(f.FullName), @"\b(\d{6})\b");
            return m.Success ? m.Groups[1].Value : "";
        }
        async Task<string> CodeWhenSent(string email, DateTime after)
        {
            // Retries up to 50 times 0.2 s, about 10 s, before giving up with an empty string.
            for (int i = 0; i < 50; i++)
            {
                string c = Code(email, after);
                if (c.Length == 6) return c;
                await Wait(0.2);
            }
            return "";
        }

        // Usernames and addresses are built from run, so all three processes of one run agree on
        // them.
        string ua = "qa" + run + "a", ub = "qa" + run + "b", ea = ua + "@ejemplo.example", eb = ub + "@ejemplo.example";
        await FirstChild<MainMenuScreen>();
        // Waits for the menu and for the client to boot before any role starts.
        await Until(() => OnlineClient.Booted, 10);

        // Role a2 never opens the screen; it works directly through OnlineClient.
        if (role == "a2")
        {
            // Entra con la cuenta de A en cuanto exista y esté verificada.
            for (int i = 0; i < 90; i++)
            {
                try
                {
                    // Tries to sign in every 2 s, up to 90 times, until A's account exists and is
                    // verified; an unverified login is logged out and retried.
                    await OnlineClient.Login(ua, "pelota2026");
                    if (OnlineClient.EmailVerified) break;
                    await OnlineClient.Logout();
                }
                catch (OnlineError) { }
                await Wait(2);
            }
            Log($"dentro como {ua}: verificada {OnlineClient.EmailVerified}, hub {OnlineClient.HubConnected}");
            // Vigilar hasta que «Cerrar sesión en todos» tumbe esta sesión.
            for (int i = 0; i < 120; i++)
            {
                await Wait(3);
                try { if (await OnlineClient.DebugRefresh()) continue; }
                catch (OnlineError ex) { Log("refresh: " + ex.Message); continue; }
                Log($"sesión cerrada por «Cerrar sesión en todos»: SignedIn {OnlineClient.SignedIn}");
                break;
            }
            return;
        }

        // Roles a and b drive the real screen through its QA hooks.
        main.ShowAccount();
        var acc1 = await FirstChild<AccountScreen>();
        if (acc1 is null) { Log("sin Cuenta"); return; }
        await Wait(0.5);
        var auth = acc1.DebugAuth;

        if (role == "a")
        {
            // The timestamp taken before sign-up keeps mail from earlier runs out of the code
            // lookup.
            var t0 = DateTime.UtcNow;
            auth.QaRun(AuthPanel.Step.SignUp, ea, ua, "pelota2026");
            bool v = await Until(() => auth.Current == AuthPanel.Step.Verify, 15);
            Log("crear cuenta → paso " + (v ? "Verificar" : auth.Current.ToString()) + " · " + auth.QaSay);
            await Shot("01_verificar");
            // Primero un código malo y luego el bueno.
            string code = await CodeWhenSent(ea, t0);
            // Sends a code known to differ from the real one first, so the wrong-code message can
            // be captured.
            auth.QaRun(AuthPanel.Step.Verify, code == "000000" ? "111111" : "000000");
            // Waits until the panel is idle and shows a final message, one not ending with an
            // ellipsis.
            await Until(() => !auth.QaBusy && auth.QaSay.Length > 0 && !auth.QaSay.EndsWith('…'), 10);
            Log("código malo → «" + auth.QaSay + "»");
            await Shot("02_codigo_malo");
            auth.QaRun(AuthPanel.Step.Verify, code);
            // Success is the screen switching to the profile face.
            v = await Until(() => acc1.QaSignedIn, 15);
            Log($"código bueno ({code}) → perfil {v} · verificada {OnlineClient.EmailVerified} · hub {await Until(() => OnlineClient.HubConnected, 10)}");
            acc1.QaPick("MTZ");
            // Waits until the saved favorite is in OnlineClient's profile, not just on the card.
            await Until(() => OnlineClient.Profile?.FavoriteTeam == "MTZ", 10);
            Log("favorito → " + OnlineClient.Profile?.FavoriteTeam);
            // La solicitud a B se repite hasta que su cuenta exista y el envío se confirme.
            for (int i = 0; i < 60 && !acc1.QaHasFriend(ub); i++)
            {
                // Resends every 2 s until the status reports the request sent or B already shows
                // as a friend, since B's account may not exist yet.
                acc1.QaAdd(ub);
                await Wait(2);
                Log($"solicitud a {ub}: «{acc1.QaStatus}»");
                if (acc1.QaStatus.StartsWith("Solicitud enviada")) break;
            }
            // B acepta en paralelo: la amistad debe llegar en vivo.
            bool friends = await Until(() => acc1.QaHasFriend(ub), 120);
            Log($"amistad aceptada (en vivo) → {friends}");
            await Shot("03_amigos");
            // Leaves to the menu to capture the chip, waits 15 s, then reopens the account and
            // closes every session, which role a2 should notice.
            acc1.QaLeave();
            await FirstChild<MainMenuScreen>();
            await Wait(1);
            Log($"chip: {AccountChip.Now()}");
            await Shot("04_menu_chip");
            await Wait(15);
            main.ShowAccount();
            acc1 = (await FirstChild<AccountScreen>())!;
            await Until(() => acc1.QaSignedIn, 10);
            await Wait(1);
            // Signed-out state is confirmed through OnlineClient and through the auth step now
            // showing.
            acc1.QaLogoutAll();
            bool gone = await Until(() => !OnlineClient.SignedIn, 10);
            Log($"cerrar sesión en todos → fuera {gone && !OnlineClient.SignedIn} · paso {acc1.DebugAuth.Current}");
            await Shot("05_tras_cerrar_todos");
        }
        else if (role == "b")
        {
            // Same sign-up start as role a; the first code is waited for only so the resend can be
            // told apart from it.
            var t0 = DateTime.UtcNow;
            auth.QaRun(AuthPanel.Step.SignUp, eb, ub, "pelota2026");
            await Until(() => auth.Current == AuthPanel.Step.Verify, 15);
            await CodeWhenSent(eb, t0);
            var t1 = DateTime.UtcNow;
            // Waits over a second before resending; with after set to t1 + 1 s, the lookup accepts
            // only files written from t1 on, which excludes the first mail.
            await Wait(1.1);
            auth.QaRun(AuthPanel.Step.Verify, "resend");
            await Until(() => !auth.QaBusy, 10);
            Log("reenviar código → «" + auth.QaSay + "»");
            string code = await CodeWhenSent(eb, t1.AddSeconds(1));
            auth.QaRun(AuthPanel.Step.Verify, code);
            bool v = await Until(() => acc1.QaSignedIn, 15);
            Log($"verificada → {v}");
            await acc1.ToSignal(tree.CreateTimer(1), SceneTreeTimer.SignalName.Timeout);
            // Recuperar la contraseña de punta a punta y entrar con la nueva.
            await OnlineClient.Logout();
            // Each logout is confirmed by the screen leaving the profile face before the next
            // step.
            await Until(() => !acc1.QaSignedIn, 5);
            var tf = DateTime.UtcNow;
            // "Forgot" should move the panel to the Reset step, whose code then arrives by mail
            // after tf.
            auth.QaRun(AuthPanel.Step.Forgot, eb);
            await Until(() => auth.Current == AuthPanel.Step.Reset, 10);
            Log($"recuperar → paso {auth.Current}");
            await Shot("01_nueva_contrasena");
            string fc = await CodeWhenSent(eb, tf);
            // Resetting with the mailed code and a new password should sign in again; then the new
            // password is tested with a fresh sign-in.
            auth.QaRun(AuthPanel.Step.Reset, fc, "nueva2026x");
            bool back = await Until(() => acc1.QaSignedIn, 15);
            Log($"reset ({fc}) → perfil {back} · verificada {OnlineClient.EmailVerified}");
            await OnlineClient.Logout();
            await Until(() => !acc1.QaSignedIn, 5);
            // Signs in with the new password after an explicit logout, to show the reset really
            // changed it.
            auth.QaRun(AuthPanel.Step.SignIn, ub, "nueva2026x");
            bool ok = await Until(() => acc1.QaSignedIn, 15);
            Log($"entrar con la nueva → {ok}");
            acc1.QaLeave();
            await FirstChild<MainMenuScreen>();
            string from = ua;
            // Waits in the menu up to 120 s for A's request to show up as an incoming notice.
            bool notice = await Until(() => OnlineClient.IncomingRequests > 0, 120);
            Log($"esperando la solicitud de {from} en el menú → {notice} · chip {AccountChip.Now()}");
            await Shot("02_menu_aviso");
            main.ShowAccount();
            acc1 = (await FirstChild<AccountScreen>())!;
            // Waits for the incoming row, accepts it through the hook, then waits for the friend
            // row.
            await Until(() => acc1.QaHasFriend(ua, true), 15);
            acc1.QaAcceptFirst();
            bool friends = await Until(() => acc1.QaHasFriend(ua), 15);
            Log($"aceptar → amigo {friends} · aviso {OnlineClient.Notices}");
            await Shot("03_amigos");
        }
        Log("fin");
    }

    // --- ganchos de QA -------------------------------------------------------

    /// <summary>Acepta la primera solicitud recibida.</summary>
    internal void QaAcceptFirst() => _rows.FirstOrDefault(r => r.Key.StartsWith("R:"))?.Enter?.Invoke();

    /// <summary>Elige equipo favorito como si se pulsara su gorra.</summary>
    internal void QaPick(string team) => PickFavorite(team);

    /// <summary>
    /// Read-only QA views of private state; QaReload, QaLeave and QaLogoutAll call the same private
    /// methods the UI uses.
    /// </summary>
    internal bool QaSignedIn => _signedIn;
    internal string QaStatus => _status.Text;
    internal async Task QaReload() => await ReloadFriends();
    internal void QaLeave() => Leave();
    internal void QaLogoutAll() => LogoutAll();

    /// <summary>
    /// Compares against the uppercased name because NameLabel displays usernames uppercased;
    /// incoming checks "R:" rows, otherwise "F:" rows.
    /// </summary>
    internal bool QaHasFriend(string user, bool incoming = false) =>
        _rows.Any(r => r.Key.StartsWith(incoming ? "R:" : "F:") && r.Name?.Text == user.ToUpperInvariant());

    internal bool QaChallenge(string user)
    {
        // Only friend rows with an Enter action count, which NameLabel and BuildRows give only to
        // online, not busy friends.
        var row = _rows.FirstOrDefault(r => r.Key.StartsWith("F:") && r.Name?.Text == user.ToUpperInvariant());
        var enter = row?.Enter;
        if (enter is null) return false;
        // Focuses the row first, so the highlight matches what a keyboard user would see before
        // the challenge runs.
        _ri = _rows.IndexOf(row!);
        _colF = 1;
        PaintRows(false);
        enter.Invoke();
        return true;
    }
    /// <summary>
    /// Fills the add field and sends exactly as a keyboard user would.
    /// </summary>
    internal void QaAdd(string user) { _addField.Text = user; SendRequest(); }

    /// <summary>La banda de cabecera: tinta con rayas diagonales tenues y filo rojo abajo.</summary>
    private sealed partial class BandDraw : Control
    {
        /// <summary>
        /// Draws the header band; it only redraws when resized, since nothing else changes it.
        /// </summary>
        public BandDraw() => MouseFilter = MouseFilterEnum.Ignore;
        public override void _Notification(int what)
        {
            if (what == NotificationResized) QueueRedraw();
        }
        public override void _Draw()
        {
            // The ink area is the full height minus a 5 px red edge at the bottom.
            float h = Size.Y - 5;
            DrawRect(new Rect2(0, 0, Size.X, h), Ink);
            var diag = new Color(1, 1, 1, 0.035f);
            // Faint stripes 28.3 px apart slant down to the left; x runs to width + h so the
            // stripes that start past the right edge still cross the band.
            for (float x = 0; x < Size.X + h; x += 28.3f)
                DrawLine(new Vector2(x, 0), new Vector2(x - h, h), diag, 2f);
            DrawRect(new Rect2(0, h, Size.X, 5), Red);
        }
    }

    /// <summary>La barra de pie: papel oscuro con filo de tinta arriba.</summary>
    private sealed partial class BarDraw : Control
    {
        public BarDraw() => MouseFilter = MouseFilterEnum.Ignore;
        public override void _Notification(int what)
        {
            if (what == NotificationResized) QueueRedraw();
        }
        public override void _Draw()
        {
            // Fills the footer with PaperDark and draws a 3 px ink line along its top.
            DrawRect(new Rect2(Vector2.Zero, Size), PaperDark);
            DrawRect(new Rect2(0, 0, Size.X, 3), Ink);
        }
    }

    /// <summary>El carné: sombra, cara, cabecera de tinta y el panel del equipo (o un hueco punteado sin favorito).</summary>
    private sealed partial class CarneDraw : Control
    {
        /// <summary>
        /// Draws the member card by hand at a fixed 600×330, with a 44 px header and a 200 px team
        /// panel on the left.
        /// </summary>
        public const float W = 600, H = 330, Head = 44, Panel = 200;
        static readonly StyleBoxFlat Face = ThemeFactory.Box(Palette.Card, Ink, 3, 6, 0, 0, 0);
        static readonly StyleBoxFlat Shadow = ThemeFactory.Box(Ink, Ink, 0, 6, 0, 0, 0);
        string? _team;
        public CarneDraw() => MouseFilter = MouseFilterEnum.Ignore;
        /// <summary>
        /// Only stores the team and requests a redraw; _Draw reads it.
        /// </summary>
        public void Set(string? team) { _team = team; QueueRedraw(); }
        public override void _Draw()
        {
            // The shadow is the same shape shifted 5 px right and down, drawn before the face so
            // the face covers it.
            DrawStyleBox(Shadow, new Rect2(new Vector2(5, 5), Size));
            DrawStyleBox(Face, new Rect2(Vector2.Zero, Size));
            DrawRect(new Rect2(3, 3, W - 6, Head - 3), Ink);
            var emblem = new Rect2(3, Head, Panel, H - Head - 3);
            // A team with art in Art.Teams gets its cell drawn in its bleed colour; otherwise an
            // empty dashed frame is drawn.
            if (_team is not null && Art.Teams.TryGetValue(_team, out var emblemTx))
            {
                AccountArt.TeamCell(this, emblem, _team, Color.FromHtml(emblemTx.Bleed), 18, Panel);
            }
            else
            {
                DrawRect(emblem, PaperDark);
                var raya = new Color(Ink, 0.45f);
                // The frame is inset 50 px: in the 200 × 283 panel it is 100 × 183, at (53, 94).
                var marco = new Rect2(emblem.Position + new Vector2(50, 50), new Vector2(100, emblem.Size.Y - 100));
                DrawDashedLine(marco.Position, new Vector2(marco.End.X, marco.Position.Y), raya, 2, 6);
                DrawDashedLine(new Vector2(marco.End.X, marco.Position.Y), marco.End, raya, 2, 6);
                DrawDashedLine(marco.End, new Vector2(marco.Position.X, marco.End.Y), raya, 2, 6);
                DrawDashedLine(new Vector2(marco.Position.X, marco.End.Y), marco.Position, raya, 2, 6);
            }
            // A 3 px ink divider between the team panel and the text, at x = 203.
            DrawRect(new Rect2(3 + Panel, Head, 3, H - Head - 3), Ink);
        }
    }

    private sealed partial class CapTile : FocusCard
    {
        /// <summary>
        /// The team code this tile stands for; PickFavorite and the favorite comparison use it.
        /// </summary>
        public readonly string Team;
        readonly TileCell _cell;
        bool _focus, _chosen;
        public CapTile(string team)
        {
            Team = team;
            // Focus and rest share one face colour; focus shows through the border, shadow and
            // lift set here.
            Face = FaceFocus = PaperDark;
            Radius = 4;
            BorderW = 2;
            Border = new Color(Ink, 0.45f);
            Shadow = new Color(Ink, 0);
            ShadowFocus = Ink;
            ShadowAt = Vector2.Zero;
            // Focused or chosen tiles lift 4 px and show an ink shadow offset by (3, 4).
            ShadowFocusAt = new Vector2(3, 4);
            LiftBy = new Vector2(0, -4);
            Duotone = PosterFocus.NewDuotone(0);
            // The cell draws through the card's duotone material.
            _cell = new TileCell(team) { Material = Duotone };
            AddChild(_cell);
            PosterFocus.IgnoreMouse(this);
        }
        public override void _Ready()
        {
            // The cell is inset 3 px on every side, inside the border.
            _cell.Position = new Vector2(3, 3);
            _cell.Size = Size - new Vector2(6, 6);
        }
        /// <summary>Foco: borde rojo; favorito: borde de tinta. Cualquiera de los dos enciende la tarjeta.</summary>
        public void SetState(bool focus, bool chosen, bool animate)
        {
            // Skips work when nothing changed and the on state already matches, which lets
            // PaintLeft call this for every tile on every move.
            if (focus == _focus && chosen == _chosen && IsOn == (focus || chosen)) return;
            _focus = focus;
            _chosen = chosen;
            // Focus wins over chosen: red at 3 px; chosen alone is ink at 3 px; otherwise faded
            // ink at 2 px.
            Border = focus ? Red : chosen ? Ink : new Color(Ink, 0.45f);
            BorderW = focus || chosen ? 3 : 2;
            SetOn(focus || chosen, animate);
            QueueRedraw();
        }
        /// <summary>La gorra del equipo sobre su color.</summary>
        private sealed partial class TileCell : Control
        {
            /// <summary>
            /// Draws one team's cap on its colour; the colour is looked up once in the constructor.
            /// </summary>
            readonly string _team;
            readonly Color _col;
            public TileCell(string team)
            {
                _team = team;
                // Teams without an Art.Teams entry are drawn on Ink.
                _col = Art.Teams.TryGetValue(team, out var tx) ? Color.FromHtml(tx.Bleed) : Ink;
                MouseFilter = MouseFilterEnum.Ignore;
            }
            public override void _Notification(int what)
            {
                if (what == NotificationResized) QueueRedraw();
            }
            public override void _Draw() =>
                AccountArt.TeamCell(this, new Rect2(Vector2.Zero, Size), _team, _col, 5, 48);
        }
    }

    /// <summary>La nota sin sesión: qué da la cuenta, en un recuadro punteado.</summary>
    private sealed partial class OutNote : Control
    {
        public OutNote()
        {
            // Static note for the signed-out face: a title and a paragraph inside a dashed frame
            // drawn by _Draw.
            MouseFilter = MouseFilterEnum.Ignore;
            var txt = UiKit.VBox(10,
                UiKit.Label("AMIGOS", 30, InkSoft, Display),
                UiKit.Paragraph("Con tu cuenta agregas amigos por su usuario, ves quién está conectado y lo retas a un Partido rápido. El récord y tu equipo favorito viajan contigo a cualquier PC.", 15));
            txt.Position = new Vector2(26, 22);
            txt.Size = new Vector2(596, 240);
            // Ancho fijo para que el párrafo parta sus líneas.
            ((Label)txt.GetChild(1)).CustomMinimumSize = new Vector2(596, 0);
            AddChild(txt);
        }
        public override void _Draw()
        {
            var inkDash = new Color(Ink, 0.55f);
            // The frame is inset 1.5 px so the 2.5 px dashes stay inside the control's rectangle.
            var g = new Vector2(1.5f, 1.5f);
            var h = Size - g;
            DrawDashedLine(g, new Vector2(h.X, g.Y), inkDash, 2.5f, 9);
            DrawDashedLine(new Vector2(h.X, g.Y), h, inkDash, 2.5f, 9);
            DrawDashedLine(h, new Vector2(g.X, h.Y), inkDash, 2.5f, 9);
            DrawDashedLine(new Vector2(g.X, h.Y), g, inkDash, 2.5f, 9);
        }
    }
}
