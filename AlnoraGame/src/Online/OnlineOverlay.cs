using System;
using System.Linq;
using Godot;
using QualeNix.Online;
using Alnora.Game.Screens;
using Alnora.Game.Ui;

namespace Alnora.Game.Online;

/// Global, SIEMPRE encima de cualquier pantalla (estilo CanvasLayer del
/// chat). Dos superficies:
/// 1. Una franja superior mientras te invitan (Aceptar/Ahora no). Ahí se
///    queda hasta que contestas o expira.
/// 2. Los avisos del partido RÁPIDO: la invitación en vivo — una esquina, no
///    una franja (un reto no es tu jornada de liga) que baja sola —,
///    "Esperando su respuesta" y los avisos breves.
public partial class OnlineOverlay : CanvasLayer
{
    static readonly Color Navy = Color.FromHtml("#141A31");
    readonly Main _main;
    readonly PanelContainer _strip = new() { Visible = false };
    readonly Label _title = new(), _who = new(), _sub = new(), _clock = new();
    readonly Control _track = new()
    {
        CustomMinimumSize = new Vector2(0, 5),
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        ClipContents = true,
    };
    readonly ColorRect _drain = new() { Color = Palette.Gold };
    readonly TextureRect _logo = new()
    {
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        CustomMinimumSize = new Vector2(76, 76),
    };
    GameInviteDto _inv;
    Guid? _accepted;                 // aceptada: sigue hasta el game_ready
    double _endsAt, _total;
    int _shown = -1;

    /// QA dev: acepta SOLO, para medir el arranque del partido jugado por
    /// invitación sin un clic humano.
    public static bool AutoAccept;

    const float ToastW = 430f;       // tamaño SIEMPRE: el estado cabe solo

    readonly PanelContainer _ft = new() { Visible = false };     // ── El reto, en vivo, en una esquina ──
    readonly PanelContainer _sent = new() { Visible = false };   // "Esperando su respuesta"
    readonly PanelContainer _note = new() { Visible = false };   // aviso breve (no estás / se va / caducó)
    readonly Label _ftTab = new(), _ftName = new(), _ftVerb = new(), _ftSub = new(), _ftClock = new(), _ftHint = new();
    readonly Control _ftTrack = new()
    {
        CustomMinimumSize = new Vector2(0, 5),
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        ClipContents = true,
    };
    readonly ColorRect _ftDrain = new() { Color = Palette.Red };
    readonly RivalCell _ftCell = new();
    Control _ftKeys;
    readonly Label _sentWho = new(), _sentClock = new(), _noteText = new();
    FriendlyChallengeDto _ftShown;
    bool _ftActive, _cardsSuspended;
    double _ftGuardUntil, _noteUntil;
    int _ftSecs = -1, _sentSecs = -1;
    const float Guard = 0.4f;        // 400 ms sin Enter/Esc

    public OnlineOverlay(Main main)
    {
        _main = main;
        Layer = 20;
        _strip.Theme = ThemeFactory.Shared;
        _strip.AddThemeStyleboxOverride("panel",
            ThemeFactory.Box(Navy, Palette.Ink, 3, 0, 18, 0, 5));
        _strip.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        // Izquierda libre (contadores + "¿Saliste?"), derecha libre (551).
        _strip.OffsetLeft = 252; _strip.OffsetRight = -20; _strip.OffsetTop = 58;
        var col = UiKit.VBox(0);
        var row = UiKit.HBox(18);
        row.CustomMinimumSize = new Vector2(0, 104);

        var logoFrame = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        logoFrame.AddThemeStyleboxOverride("panel",
            ThemeFactory.Box(Palette.Card, Palette.Paper, 3, 4, 4, 4, 0));
        logoFrame.AddChild(_logo);
        row.AddChild(logoFrame);

        Style(_title, 12, Palette.Gold, Fonts.Spaced(Fonts.DisplayBold, 2));
        Style(_who, 34, Palette.OnInk, Fonts.Display);
        Style(_sub, 12, new Color(Palette.OnInk, .8f), Fonts.Mono);
        var texts = UiKit.VBox(2, _title, _who, _sub);
        texts.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        texts.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(texts);

        Style(_clock, 64, Palette.Gold, Fonts.Display);
        _clock.ClipText = false;
        _clock.CustomMinimumSize = new Vector2(120, 0);
        _clock.HorizontalAlignment = HorizontalAlignment.Right;
        _clock.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(_clock);

        var accept = UiKit.GoldButton("Aceptar", () => Answer(true), 130);
        var decline = UiKit.Button("Ahora no", () => Answer(false), 130);
        // The buttons take no focus, so keys pressed in the screen below cannot trigger them.
        foreach (BaseButton b in new BaseButton[] { accept, decline })
            b.FocusMode = Control.FocusModeEnum.None;
        var actions = UiKit.VBox(8, accept, decline);
        actions.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(actions);
        col.AddChild(row);

        _track.AddChild(_drain);
        col.AddChild(_track);
        _strip.AddChild(col);
        AddChild(_strip);

        OnlineClient.GameInvite += OnInvite;
        OnlineClient.GameInviteResult += OnResult;
        BuildFriendly();
    }

    static void Style(Label l, int size, Color c, Font f)
    {
        l.AddThemeFontOverride("font", f); l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", c); l.ClipText = true;
        l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    }

    public override void _ExitTree()
    {
        OnlineClient.GameInvite -= OnInvite;
        OnlineClient.GameInviteResult -= OnResult;
        UnhookFriendly();
    }

    void OnInvite(GameInviteDto i)
    {
        OnlineLeague L = GameState.Online;
        if (L == null || L.Id != i.LeagueId) return;
        _inv = i;
        // _total is kept at least 1 so the bar width never divides by zero when the invite arrives
        // with 0 seconds.
        _total = Math.Max(1, i.Seconds);
        _endsAt = NetDuel.Clock + i.Seconds;
        _logo.Texture = Art.Logo(i.FromTeam);
        _title.Text = $"INVITACIÓN A JUGAR · JORNADA {i.Jornada}";
        _who.Text = $"{i.From} te invita a jugar en vivo";
        _sub.Text = $"{i.FromTeam} contra {i.ToTeam} · si no contestas, el juego queda pendiente";
        // Resetting to -1 forces the first tick to write the clock, even if the new invite has the
        // same second count as the last one.
        _shown = -1;
        _drain.Size = new Vector2(0, 5);
        _strip.Visible = true;
        // Cards are suspended while the strip is showing, and Hide releases them unless the invite
        // was accepted.
        CardOpen.Suspend(true);   // detrás del modal no hay valla que lo deje cerrar
        SetProcess(true);
        // QA only: answers by itself after two seconds, to time the start of a game reached by
        // invitation.
        if (AutoAccept) GetTree().CreateTimer(2).Timeout += () => Answer(true);
    }

    async void Answer(bool accept)
    {
        GameInviteDto i = _inv;
        if (i == null) return;
        if (accept) _accepted = i.Id;
        // Only declining restores cards; accepting keeps them suspended through the game load, and
        // the result handler leaves it that way when Accepted is true.
        Hide(restoreCards: !accept);   // aceptar conserva la supresión para la carga
        if (accept) CardOpen.CloseAll();
        try
        {
            string st = await OnlineClient.Invoke<string>("RespondGameInvite", i.Id, accept);
            if (st != null) Notify(st);
        }
        catch (OnlineError e) { Notify(e.Message); }
    }

    void OnResult(GameInviteResult r)
    {
        OnlineLeague L = GameState.Online;
        // An answer can arrive after the strip was closed locally, so both the live invite and the
        // already accepted id count as ours.
        bool wasAccepter = _inv?.Id == r.InviteId || _accepted == r.InviteId;
        bool wasProposer = L?.Sent?.Id == r.InviteId;
        // A declined or expired result restores cards, while an accepted one keeps the suspension
        // for the duel load.
        if (_inv?.Id == r.InviteId) Hide(restoreCards: !r.Accepted);
        if (_accepted == r.InviteId) _accepted = null;
        if (wasProposer) L.ClearSent();
        // Results for duels we neither received nor proposed end here, so a spectator is never
        // moved into someone else's game.
        if (!wasAccepter && !wasProposer) return;  // de otro duelo: nada
        // La invitación en vivo también la ven los que miran la liga: `game` es
        // opcional, y llevar a NADIE a un juego ajeno sería imperdonable.
        if (r.Accepted && r.GameId is { } g) { _main.ShowOnlineDuel(g); return; }
        if (wasProposer && r.Reason != null)
            Notify(r.Reason);
    }

    void Notify(string text) => _main.Notify(text);

    void Hide(bool restoreCards = true)
    {
        _strip.Visible = false;
        // Processing stays on while any quick-match surface is visible, because _Process also
        // drives their clocks.
        if (!FriendlyBusy) SetProcess(false);  // sobre un duelo Process queda vivo
        _inv = null;
        if (restoreCards) CardOpen.Suspend(false);
    }

    public override void _Process(double delta)
    {
        bool ft = TickFriendly();
        // With no league invite, processing stops only when no quick-match surface is live either.
        if (_inv == null) { if (!ft) SetProcess(false); return; }
        double left = _endsAt - NetDuel.Clock;
        // Expiry is measured against NetDuel.Clock, so the strip closes at the server deadline
        // even when frames were skipped.
        if (left <= 0) { Hide(restoreCards: true); return; }
        // The gold bar shrinks in proportion to the time left; for example, with 30 of 60 seconds
        // left on a 400 px track it is 200 px wide.
        _drain.Size = new Vector2((float)(_track.Size.X * left / _total), 5);
        int s = (int)Math.Ceiling(left);
        // The label is rebuilt only when the whole second changes; for example, 75 seconds shows
        // as 1:15.
        if (s != _shown) { _shown = s; _clock.Text = $"{s / 60}:{s % 60:00}"; }
    }

    bool FriendlyBusy => _ft.Visible || _sent.Visible || _note.Visible;

    /// La invitación en vivo: una esquina con Aceptar/Rechazar, su reloj y su
    /// cola; además el aviso del reto enviado y el aviso breve.
    void BuildFriendly()
    {
        _ft.Theme = ThemeFactory.Shared;
        _ft.AddThemeStyleboxOverride("panel",
            ThemeFactory.Box(Palette.Card, Palette.Ink, 3, 6, 14, 10, 5));
        TopRight(_ft, 26, ToastW);
        var col = UiKit.VBox(8);
        var tagRow = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        tagRow.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 0, 3, 8, 2, 0));
        Style(_ftTab, 12, Palette.Paper, Fonts.Spaced(Fonts.DisplayBold, 2));
        _ftTab.ClipText = false;
        _ftTab.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        tagRow.AddChild(_ftTab);
        col.AddChild(tagRow);
        Style(_ftName, 26, Palette.Red, Fonts.Display);
        Style(_ftVerb, 26, Palette.Ink, Fonts.Display);
        _ftName.ClipText = false;              // el nombre NO se corta
        _ftName.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        _ftVerb.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        Style(_ftSub, 12, Palette.InkSoft, Fonts.Mono);
        var texts = UiKit.VBox(0, UiKit.HBox(6, _ftName, _ftVerb), _ftSub);
        texts.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        texts.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        col.AddChild(UiKit.HBox(12, _ftCell, texts));

        var yes = AccountUi.Red("Aceptar", () => AnswerFriendly(true));
        var no = AccountUi.Ink("Rechazar", () => AnswerFriendly(false), 15, focusable: false);
        // Enter is handled in _Input, so the button takes no focus; otherwise Enter would also
        // press it.
        yes.FocusMode = Control.FocusModeEnum.None;   // Enter es la del ANCLA
        Style(_ftClock, 22, Palette.Ink, Fonts.Display);
        _ftClock.ClipText = false;
        _ftClock.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        _ftClock.HorizontalAlignment = HorizontalAlignment.Right;
        // Las mismas pastillas que el menú; el reloj a la derecha.
        _ftKeys = UiKit.HBox(8, yes, MenuParts.Key("Enter"), UiKit.Spacer(false, false, 6f), no,
            MenuParts.Key("Esc"), UiKit.Spacer(true, false, 0f), _ftClock);
        foreach (Node child in _ftKeys.GetChildren())
            if (child is Control c) c.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        col.AddChild(_ftKeys);
        Style(_ftHint, 12, Palette.Red, Fonts.MonoSemi);
        _ftHint.Visible = false;
        col.AddChild(_ftHint);
        _ftTrack.AddChild(_ftDrain);
        col.AddChild(_ftTrack);
        _ft.AddChild(col);
        AddChild(_ft);

        _sent.Theme = ThemeFactory.Shared;
        _sent.AddThemeStyleboxOverride("panel",
            ThemeFactory.Box(Palette.Ink, Palette.Ink, 3, 6, 16, 10, 5));
        TopRight(_sent, 26, 380);
        var tag = new Label();
        Style(tag, 12, MenuParts.BandGold, Fonts.Spaced(Fonts.DisplayBold, 2));
        tag.Text = "RETO ENVIADO · PARTIDO RÁPIDO";
        tag.ClipText = false;
        tag.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        Style(_sentWho, 22, Palette.OnInk, Fonts.Display);
        Style(_sentClock, 22, MenuParts.BandGold, Fonts.Display);
        _sentClock.ClipText = false;
        _sentClock.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        var cancel = AccountUi.Ink("Cancelar", () => Friendly.Cancel(), 14, false);
        var top = UiKit.HBox(10, UiKit.Expand(_sentWho), _sentClock);
        var row = UiKit.HBox(8, UiKit.Label("Esperando su respuesta", 12,
            new Color(Palette.OnInk, .75f), Fonts.Mono), UiKit.Spacer(true, false, 0f), cancel,
            MenuParts.Key("Esc"));
        foreach (Node child in row.GetChildren())
            if (child is Control c) c.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _sent.AddChild(UiKit.VBox(6, tag, top, row));
        AddChild(_sent);

        _note.Theme = ThemeFactory.Shared;
        _note.AddThemeStyleboxOverride("panel",
            ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 4, 14, 8, 3));
        TopRight(_note, 26, 380);
        Style(_noteText, 15, Palette.Ink, Fonts.BodyBold);
        _noteText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteText.ClipText = false;
        _note.AddChild(_noteText);
        AddChild(_note);

        Friendly.Changed += OnFriendlyChanged;
        Friendly.Notice += OnFriendlyNotice;
        OnlineClient.ChallengeArrived += OnChallengeArrived;
    }

    void UnhookFriendly()
    {
        Friendly.Changed -= OnFriendlyChanged;
        Friendly.Notice -= OnFriendlyNotice;
        OnlineClient.ChallengeArrived -= OnChallengeArrived;
    }

    static void TopRight(Control c, float top, float w)
    {
        // Ancla la esquina: crece HACIA ATRÁS, nunca desborda fuera de pantalla.
        c.AnchorLeft = c.AnchorRight = 1; c.AnchorTop = c.AnchorBottom = 0;
        // The control is anchored to the right edge: it is w wide and ends 20 px inside it, so for
        // w = 430 it runs from -450 to -20.
        c.OffsetRight = -20; c.OffsetLeft = -20 - w; c.OffsetTop = top;
        c.GrowHorizontal = Control.GrowDirection.Begin;
    }

    void OnFriendlyChanged()
    {
        FriendlyChallengeDto inc = Friendly.Incoming;
        // An inline rematch is drawn on its own card, so the corner toast treats it as absent and
        // hides if it was showing.
        if (inc is { Rematch: true } && Friendly.InlineRematch) inc = null;  // sale en su tarjeta
        // The toast is rebuilt only for a new challenge object, so repeated Changed events leave
        // its clock and focus state alone.
        if (inc != null && !ReferenceEquals(inc, _ftShown)) ShowToast(inc);
        else if (inc == null && _ft.Visible) HideToast();
        // El aviso "Esperando su respuesta" sobra mientras el lobby está en pantalla.
        bool sent = Friendly.Outgoing is { } rs && (!rs.Rematch || !Friendly.InlineRematch)
            && Friendly.Lobby == null;
        if (sent && !_sent.Visible)
        {
            // El nombre del rival se coge del propio envío, no de la caché del equipo.
            _sentWho.Text = Friendly.Outgoing.To.ToUpperInvariant() ?? "";
            _sentSecs = -1;
        }
        // The corner has room for one panel; an incoming challenge takes priority over the waiting
        // panel.
        _sent.Visible = sent && !_ft.Visible;
        if (FriendlyBusy) SetProcess(true);
    }

    // La revancha trae el equipo en el reto; si no, el favorito del amigo se pide aparte.
    void OnChallengeArrived(FriendlyChallengeDto c)
    {
        // A rematch carries the team, so no lookup is needed; otherwise the cell shows the initial
        // until the favorite team arrives.
        if (c.Rematch && c.FromTeam != null) _ftCell.SetTeam(c.FromTeam);
        else { _ftCell.SetTeam(null); LookUpFavorite(c); }
    }

    async System.Threading.Tasks.Task LookUpFavorite(FriendlyChallengeDto c)
    {
        try
        {
            FriendsResponse r = await OnlineClient.Friends();
            // The friends list can come back after this challenge was replaced or answered, so the
            // team is applied only if the same challenge is still shown.
            if (_ftShown?.Id == c.Id &&
                r.Friends.FirstOrDefault(x => x.UserId == c.FromUserId)?.FavoriteTeam is { } t)
                _ftCell.SetTeam(t);
        }
        catch (OnlineError) { }
    }

    void ShowToast(FriendlyChallengeDto c)
    {
        _ftShown = c;
        _ftCell.SetInitial(c.From);
        _ftTab.Text = c.Rematch ? "REVANCHA · PARTIDO RÁPIDO" : "RETO · PARTIDO RÁPIDO";
        _ftName.Text = c.From.ToUpperInvariant();
        _ftVerb.Text = c.Rematch ? "pide la revancha" : "te reta";
        _ftSub.Text = c.Rematch ? "mismos equipos y hora · cambian los lados"
            : "a un Partido rápido · él elige parque y hora";
        _ftSecs = -1;
        _ftActive = false;
        _ftDrain.Size = new Vector2(0, 5);
        _ft.Visible = true;
        _sent.Visible = false;
        _note.Visible = false;
        // La supresión del CLICK sigue a la PIEZA (si hay franja de invitación de
        // liga arriba, ya colgó la del mismo botón): ponla al aparecer, suéltala
        // al irse.
        if (!_strip.Visible && !_cardsSuspended) { CardOpen.Suspend(true); _cardsSuspended = true; }
        SetProcess(true);
        // QA only: the id check keeps a stale timer from answering a different challenge shown
        // later.
        if (AutoAccept) GetTree().CreateTimer(2).Timeout +=
            () => { if (_ftShown?.Id == c.Id) AnswerFriendly(true); };   // QA
    }

    void HideToast()
    {
        _ft.Visible = false;
        _ftShown = null;
        _ftActive = false;
        if (_cardsSuspended)
        {
            _cardsSuspended = false;
            // While the league strip is showing, card suspension stays in place, because the strip
            // still depends on it.
            if (!_strip.Visible) CardOpen.Suspend(false);  // no pises la franja en vivo
        }
    }

    void OnFriendlyNotice(string text)
    {
        _noteText.Text = text;
        _noteUntil = NetDuel.Clock + 4;
        // The note never covers a live challenge, and it stays hidden until its four seconds run
        // out.
        _note.Visible = !_ft.Visible;
        SetProcess(true);
    }

    /// Clic o tecla: oculta el aviso y contesta.
    async void AnswerFriendly(bool accept)
    {
        if (_ftShown == null) return;
        // The toast hides before the await, so a second click or key press finds _ftShown null and
        // returns.
        HideToast();
        string msg = await Friendly.Respond(accept);
        if (msg != null) OnFriendlyNotice(msg);
    }

    /// Tecla sólo si no hay duelo abierto debajo, o si éste lo permite.
    bool MayFocus() => _main.CurrentScreen is not DuelScreen d || d.NoticeMayFocus;

    /// Cuenta atrás, aviso breve y rotación segura. true mientras anden vivos.
    bool TickFriendly()
    {
        double now = NetDuel.Clock;
        if (_ft.Visible && _ftShown is { } c)
        {
            double left = Friendly.IncomingEndsAt - now;
            if (left <= 0) HideToast();
            else
            {
                // Sin foco, la fila de teclas baja al 45 % y sale la pista.
                bool active = MayFocus();
                // On gaining focus, Enter and Esc are ignored for Guard seconds, so a key already
                // held for the game below does not answer the challenge.
                if (active && !_ftActive) _ftGuardUntil = now + Guard;
                // _ftSecs below zero marks a freshly shown toast, so its key row and hint are set
                // on the first tick even if focus did not change.
                if (active != _ftActive || _ftSecs < 0)
                {
                    _ftActive = active;
                    _ftKeys.Modulate = new Color(1, 1, 1, active ? 1f : .45f);
                    _ftHint.Visible = !active;
                    _ftHint.Text = "Juegas un partido: pausa (Esc) para contestar";
                }
                // «Encima de todo» SOLO en pie: en pausa el aviso tapaba el
                // panel de opciones.
                if (active && GetParent() is { } p && GetIndex() != p.GetChildCount() - 1)
                    p.MoveChild(this, -1);
                // The divisor is at least 1 so a zero-second challenge still draws without
                // dividing by zero.
                _ftDrain.Size = new Vector2((float)(_ftTrack.Size.X * left / Math.Max(1d, c.Seconds)), 5);
                int s = (int)Math.Ceiling(left);
                if (s != _ftSecs) { _ftSecs = s; _ftClock.Text = $"{s / 60}:{s % 60:00}"; }
            }
        }
        if (_sent.Visible)
        {
            if (Friendly.Outgoing == null) _sent.Visible = false;   // lobby / caducó
            else
            {
                // A negative time left is held at zero, so the waiting clock stops at 0:00 rather
                // than showing a negative value.
                int s = (int)Math.Ceiling(Math.Max(0, Friendly.OutgoingEndsAt - now));
                if (s != _sentSecs) { _sentSecs = s; _sentClock.Text = $"{s / 60}:{s % 60:00}"; }
                // The waiting panel raises the layer to the top on every tick while it is visible,
                // so screens opened later do not cover it.
                if (GetParent() is { } p && GetIndex() != p.GetChildCount() - 1)
                    p.MoveChild(this, -1);
            }
        }
        // Notes close by time alone, four seconds after the last notice.
        if (_note.Visible && now > _noteUntil) _note.Visible = false;
        _ftCell.Tick();
        return FriendlyBusy;
    }

    /// Enter/Esc contestan el reto con foco; Esc cancela el reto enviado si no
    /// hay duelo debajo.
    public override void _Input(InputEvent e)
    {
        // Only key events are used here, and F11 always passes through untouched.
        if (e is not InputEventKey k || k.Keycode == Key.F11) return;
        if (_ft.Visible && _ftActive)
        {
            // With focus, every key is consumed, including releases and repeats, so none of them
            // reach the game below.
            GetViewport().SetInputAsHandled();
            // Only a fresh press after the guard time counts as an answer.
            if (!k.Pressed || k.Echo || NetDuel.Clock < _ftGuardUntil) return;
            switch (k.Keycode)
            {
                case Key.Enter or Key.KpEnter: AnswerFriendly(true); break;
                case Key.Escape: AnswerFriendly(false); break;
            }
        }
        else if (_sent.Visible && !_ft.Visible && k.Keycode == Key.Escape
            && _main.CurrentScreen is not DuelScreen)
        {
            // Cancelar SIN duelo debajo: con él, Esc es el suyo.
            GetViewport().SetInputAsHandled();
            if (k.Pressed && !k.Echo) Friendly.Cancel();
        }
    }

    internal void QaToast(FriendlyChallengeDto c, string team)
    {
        ShowToast(c);
        _ftCell.SetTeam(team);
    }

    /// Celda del rival: el escudo de su equipo cuando ya está cargado; si no,
    /// su inicial.
    sealed partial class RivalCell : Control
    {
        static readonly StyleBoxFlat Frame = ThemeFactory.Box(new Color(0, 0, 0, 0), Palette.Ink, 2, 4, 0, 0, 0);
        string _team, _initial = "";
        bool _waiting;

        public RivalCell()
        {
            CustomMinimumSize = new Vector2(64, 64);
            MouseFilter = MouseFilterEnum.Ignore;
            SizeFlagsVertical = SizeFlags.ShrinkCenter;
        }

        public void SetInitial(string user)
        {
            // An empty name shows "?" so the cell always has something to draw.
            _initial = user.Length > 0 ? user[..1].ToUpperInvariant() : "?";
            QueueRedraw();
        }

        public void SetTeam(string team)
        {
            _team = team;
            // An unloaded crest is requested and the cell waits; Tick switches to the crest once
            // loading is no longer in progress.
            if (team != null && !Art.IsLoaded(Art.CapMarkPath(team)))
            { Art.Request(Art.CapMarkPath(team)); Art.StartPending(); _waiting = true; }
            QueueRedraw();
        }

        public void Tick()
        {
            if (!_waiting || _team == null) return;
            // The cell keeps waiting only while the threaded load is still in progress; a finished
            // or failed load ends the wait.
            if (!Art.IsLoaded(Art.CapMarkPath(_team))
                && ResourceLoader.LoadThreadedGetStatus(Art.CapMarkPath(_team))
                    == ResourceLoader.ThreadLoadStatus.InProgress) return;
            _waiting = false;
            Art.CapMark(_team);
            QueueRedraw();
        }

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            // The crest is drawn only once loaded and only for a known team; in every other case
            // the initial is shown.
            if (_team != null && !_waiting && Art.Teams.TryGetValue(_team, out TeamArt t))
                AccountArt.TeamCell(this, r, _team, Color.FromHtml(t.Bleed), 6, 56);
            else
            {
                DrawRect(r, Palette.Ink);
                Font f = Fonts.Display;
                Vector2 s = f.GetStringSize(_initial, HorizontalAlignment.Left, -1, 40);
                // The 0.62 factor lifts the glyph so its visible height sits roughly centered in
                // the cell.
                DrawString(f, new Vector2((Size.X - s.X) / 2, (Size.Y + s.Y * .62f) / 2),
                    _initial, HorizontalAlignment.Left, -1, 40, Palette.Paper);
            }
            DrawStyleBox(Frame, r);
        }
    }
}
