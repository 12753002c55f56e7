/*
 * Builds the exhibition-match setup screen and hands the chosen match to Main. Five rows (park,
 * visitor, home, hour and who controls) each sit on a Lift card. Up/down moves the focused row and
 * left/right changes its value through Change, which routes to SetPark, StepTeam, SetHour or the
 * control stops. Each change calls Refresh to repaint and QueuePreview to debounce the park
 * preview. The selections are static, so they survive when the screen is rebuilt. After the park
 * first reports ready, _Process bakes one park thumbnail per frame. Play either builds a fresh
 * league and LiveGame or, in friend mode, opens the online picker overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Sim;
using QualeNix.Util;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.Fonts;
using static Alnora.Game.Ui.Palette;
using static Alnora.Game.Ui.UiKit;
using Help = Alnora.Game.Ui.Help;
using Settings = Alnora.Game.Ui.Settings;

namespace Alnora.Game.Screens;

/// <summary>Exhibition match setup: park, the two clubs, hour and who plays each side.</summary>
public partial class QuickGameScreen : Control
{
    // Who plays each side: the hot seat (two players on this machine) or the computer.
    const int CtlAway = 0, CtlHome = 1, CtlBoth = 2, CtlFriend = 3;
    // Hot seat (two players on one machine) is on by default.
    public static bool HotSeatEnabled { get; set; } = true;

    // --quick-hotseat opens on the hot seat. The latch keeps
    // back navigation from reopening it forcibly.
    static readonly bool HotSeatPreselect = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--quick-hotseat") >= 0;
    /// <summary>
    /// Static latch set the first time a screen applies the --quick-hotseat preselect, so only the
    /// first screen built in a run forces CtlBoth.
    /// </summary>
    static bool _hotSeatPreselected;
    /// <summary>
    /// True when the single local player takes the home side; Play uses it to choose which club id
    /// the one-player LiveGame is given.
    /// </summary>
    static bool _ctlHome => _ctl == CtlHome;

    /// <summary>
    /// Requested in the constructor so the header logo is loading before BuildHeader draws it.
    /// </summary>
    const string GameLogo = "res://assets/league/ALNORA_Manager_logo.png";
    /// <summary>
    /// Province abbreviations in LeagueData order; this order drives Cycle, thumbnail x positions
    /// and the thumbnail bake sequence.
    /// </summary>
    static readonly string[] Order = LeagueData.Provinces.Select(p => p.Abbr).ToArray();
    /// <summary>
    /// Display-only Team objects per abbreviation for the posters and the park preview; Play
    /// instead looks clubs up by abbreviation in a freshly generated league.
    /// </summary>
    static readonly Dictionary<string, Team> Teams = LeagueData.Provinces
        .ToDictionary(p => p.Abbr, p => new Team { Abbr = p.Abbr, Province = p.Province,
            Nickname = p.Nickname, Ballpark = p.Ballpark, Zone = p.Zone,
            PrimaryColor = p.Primary, SecondaryColor = p.Secondary });
    /// <summary>
    /// The default park equals the default home club, so the screen opens with the home club at its
    /// own park.
    /// </summary>
    static string _away = "VCL";
    static string _home = "IND";
    static string _parkAbbr = "IND";
    /// <summary>
    /// Index of the current control mode; it is also the index of the matching pill in _ctlPills.
    /// </summary>
    static int _ctl = CtlHome;
    /// <summary>
    /// The modes left/right steps through. Without hot seat CtlBoth is skipped: from CtlHome (index
    /// 1 of three), a step right lands on CtlFriend.
    /// </summary>
    static int[] CtlStops => HotSeatEnabled ? new[] { CtlAway, CtlHome, CtlBoth, CtlFriend } : new[] { CtlAway, CtlHome, CtlFriend };
    static Hour _hour = Hour.Tarde;
    /// <summary>
    /// Indexed by the row constants, so RPark=0 names the first legend chip and RCtl=4 the last.
    /// </summary>
    static readonly string[] RowNames = { "Parque", "Visitante", "Local", "Hora", "Controlas" };
    /// <summary>
    /// Pill i selects (Hour)i, so these names follow the first three values of Hour in order.
    /// </summary>
    static readonly string[] HourNames = { "D\u00cdA", "TARDE", "NOCHE" };

    // Reduce motion: the carousel slides and lift tweens drop to an
    // instant step, like the rest of the game.
    static bool Calm => Settings.ReducedMotion;

    // Palette.Card and Fonts.Mono: UiKit, imported as well, has methods with those names.
    static Color Card => Palette.Card;
    static Font Mono => Fonts.Mono;

    /// <summary>
    /// Navigation owner: ShowMenu on Esc or back, ShowPracticeDuel from Play, and ShowQuickGame as
    /// the duel's return callback.
    /// </summary>
    readonly Main _main;
    /// <summary>
    /// All header, card and button coordinates below are in this 1440x900 frame, anchored at the
    /// window centre with offsets of ±720 and ±450.
    /// </summary>
    readonly Control _stage;                                    // 1440x900, centred
    /// <summary>
    /// Full-width preview behind the cards; StripLift moves its vertical offsets when the park card
    /// lifts.
    /// </summary>
    readonly Ballpark _park;
    const float ParkLift = 100f;
    /// <summary>
    /// Indexed by row constant: the posters fill RAway and RHome, BuildFields fills RHour and RCtl,
    /// and BuildStrip fills RPark.
    /// </summary>
    readonly Lift[] _cards = new Lift[5];
    readonly Poster _awayP, _homeP;
    /// <summary>
    /// Control pill i stands for control mode i, so a press can assign the index straight to _ctl.
    /// </summary>
    readonly Button[] _hourPills = new Button[3], _ctlPills = new Button[4];
    /// <summary>
    /// Text switches to RETAR in friend mode, where pressing it opens the challenge picker instead
    /// of starting a match.
    /// </summary>
    readonly Label _playLabel = Label("JUGAR", 42, Card, Spaced(Display, 2));
    readonly Label _ctlNote = Label("J1 (WASD): Visitante · J2 (flechas y Num): Local", 11, InkSoft, Mono, HorizontalAlignment.Center);
    readonly PanelContainer[] _legend = new PanelContainer[5];
    readonly Label[] _legendL = new Label[5];
    readonly Label _parkName = Label("", 34, Ink, Display);
    readonly Label _parkNick = Label("", 16, InkSoft, DisplayBold);
    readonly Label _parkFacts = Label("", 12, InkSoft, Mono);
    readonly Label _parkTag = Label("", 13, Ink, Spaced(DisplayBold, 1));
    /// <summary>
    /// Shows the park's automatic wear, bucketed by WearName.
    /// </summary>
    readonly Label _wear = Label("", 12, InkSoft, Mono);
    readonly PanelContainer _tagBox = new() { MouseFilter = MouseFilterEnum.Ignore };
    /// <summary>
    /// One thumbnail per entry in Order, at the same index.
    /// </summary>
    readonly Thumb[] _thumbs = new Thumb[16];
    readonly Button _play = new();
    /// <summary>
    /// Thumbnail size on screen; each render target is 150x140, twice this, and is scaled down into
    /// it.
    /// </summary>
    const int ThumbW = 75, ThumbH = 70;
    /// <summary>
    /// Passed as the shader's world parameter for every thumbnail bake.
    /// </summary>
    static readonly Vector4 ThumbWorld = new(-95f, -25f, 95f, 152f);
    /// <summary>
    /// Focused row; it starts at RPark because the int defaults to 0.
    /// </summary>
    int _row;
    /// <summary>
    /// Generation counter: only the newest queued preview may call Prepare.
    /// </summary>
    int _previewToken;
    /// <summary>
    /// Index into Order of the next thumbnail to bake; once it reaches Order.Length every thumbnail
    /// is done.
    /// </summary>
    int _bakeNext;

    public QuickGameScreen(Main main)
    {
        // Every logo, wordmark, decal and slogan image is queued up front. StartPending begins the
        // loads, and _Process polls Loaded before baking each park's thumbnail.
        Art.Request("res://assets/league/ALNORA_wordmark_compact.png");
        Art.Request(GameLogo);
        foreach (string a in Order) { Art.Request(Art.LogoBigPath(a)); Art.Request(Art.WordmarkPath(a)); string dp = ParkShader.DecalsPath(a); if (dp != null) Art.Request(dp); string sp = ParkShader.SlogansPath(a); if (sp != null) Art.Request(sp); }
        Art.StartPending();
        // Timing is printed only under --quick-bench.
        long t0 = Stopwatch.GetTimestamp();
        foreach (string a in Order) ParkStyle.For(a);   // every park's style, once, on this screen
        ParkShader.Build(Order[0], 1f, 3f);             // compile the (shared) park shader here, not on first draw
        if (System.Array.IndexOf(Godot.OS.GetCmdlineUserArgs(), "--quick-bench") >= 0)
            GD.Print($"Estilos de parque: {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:F1} ms");
        _main = main;
        // The preselect applies only when hot seat is on, and only once per run because of the
        // latch.
        if (HotSeatEnabled && HotSeatPreselect && !_hotSeatPreselected)
        {
            _hotSeatPreselected = true;
            _ctl = CtlBoth;
        }
        // _ctl is static and may still hold CtlBoth from a visit when hot seat was on; with hot
        // seat off that pill is hidden, so fall back to the home side.
        if (!HotSeatEnabled && _ctl == CtlBoth) _ctl = CtlHome;
        SetAnchorsPreset(LayoutPreset.FullRect);

        AddChild(new PaperBackground());
        _park = new Ballpark { Wash = true };
        _park.AnchorLeft = 0f; _park.AnchorRight = 1f; _park.AnchorTop = 0.5f; _park.AnchorBottom = 0.5f;
        _park.OffsetLeft = 0f; _park.OffsetRight = 0f;
        // The park is 1100 px tall around the vertical centre, reaching 650 above it and 450
        // below; StripLift shifts both offsets together.
        _park.OffsetTop = -650f; _park.OffsetBottom = 450f;
        _park.ZoomBoost = 0.84886366f;
        AddChild(_park);

        // The stage ignores the mouse itself so empty stage space does not swallow clicks; its
        // child cards still take input.
        _stage = new Control { AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
                               OffsetLeft = -720f, OffsetRight = 720f, OffsetTop = -450f, OffsetBottom = 450f,
                               MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_stage);

        // Build order matters. Posters and field cards must exist before the Set loop touches all
        // five _cards, and Refresh reads the posters, pills, labels and thumbnails. BuildPicker
        // runs last, so the overlay is the last child and draws over everything.
        BuildHeader();
        _awayP = new Poster(this, RAway, false, new Vector2(56, 132));
        _homeP = new Poster(this, RHome, true, new Vector2(1080, 132));
        _cards[RAway] = _awayP.Card;
        _cards[RHome] = _homeP.Card;
        BuildFields();
        BuildStrip();
        // No animation at construction, so the focused card starts already lifted.
        for (int i = 0; i < Rows; i++) _cards[i].Set(i == _row, false);
        PaintLegend();
        Refresh();
        BuildPicker();
    }

    public override void _Ready()
    {
        // Queued here rather than in the constructor because QueuePreview needs the scene tree for
        // its timer.
        QueuePreview();
        // OnParkReady is what arms thumbnail baking; _ExitTree removes this handler.
        _park.ParkReady += OnParkReady;
        // Settle-in: the cards fade in one after another over the park;
        // Reduce motion shows them at once.
        if (!Calm)
        {
            // The cards fade in staggered: away starts at 0.15 s, then home, hour, control and
            // park at 0.09 s steps (0.51 s for the park), each fading over 0.55 s.
            int stg = 0;
            foreach (var c in new[] { _cards[RAway], _cards[RHome], _cards[RHour], _cards[RCtl], _cards[RPark] })
            {
                c.Root.Modulate = new(1, 1, 1, 0);
                Tween t = c.Root.CreateTween();
                t.TweenInterval(0.15 + stg++ * 0.09);
                t.TweenProperty(c.Root, "modulate:a", 1f, 0.55).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            }
        }
        _benchArg = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--quick-bench") >= 0;
        // The scripted benchmark starts 3 s after the screen is ready.
        if (_benchArg) GetTree().CreateTimer(3f).Timeout += StartBench;
    }
    bool _benchArg;
    public override void _ExitTree() => _park.ParkReady -= OnParkReady;

    // ---- header ------------------------------------------------------------

    void BuildHeader()
    {
        // Header pieces go through Place, which fixes both their size and minimum size on the
        // stage.
        TextureRect logo = Art.Picture(Art.Tex(GameLogo), 92, 92);
        Place(logo, 22, 4, 92, 92);
        Place(Label("MENÚ PRINCIPAL › PRÁCTICA", 11, Red, Spaced(Mono, 2)), 132, 6, 400, 18);
        var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, RotationDegrees = -3f };
        tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Red, Ink, 3, 0, 22, 0, 4));
        tag.AddChild(Help.WithHelp(Label("PARTIDO RÁPIDO", 50, Card, Display), "partido_rapido"));
        tag.Position = new(128, 42);
        _stage.AddChild(tag);
        var legend = new PanelContainer();
        legend.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(new Color(Card, 0.95f), Ink, 2, 15, 12, 3, 3));
        // One clickable chip per row after the arrow hint; PaintLegend later colours the focused
        // one.
        var legendRow = HBox(4, Label("↑ ↓", 12, Ink, MonoSemi));
        for (int i = 0; i < Rows; i++)
        {
            // Copy of the loop counter, so each chip's handler keeps its own row instead of the
            // final value of i.
            int r = i;
            _legendL[i] = Label(RowNames[i], 12, InkSoft, Mono);
            _legend[i] = new() { MouseDefaultCursorShape = CursorShape.PointingHand };
            _legend[i].AddChild(_legendL[i]);
            _legend[i].GuiInput += e => { if (IsClick(e)) FocusRow(r); };
            legendRow.AddChild(_legend[i]);
        }
        legend.AddChild(legendRow);
        legend.Position = new(560, 36);
        _stage.AddChild(legend);
        // FocusMode None keeps keyboard focus off the button, so Esc and the arrows reach
        // _UnhandledInput.
        var back = new Button { Text = "‹ MENÚ   Esc", FocusMode = FocusModeEnum.None,
                                MouseDefaultCursorShape = CursorShape.PointingHand };
        back.AddThemeFontOverride("font", Spaced(DisplayBold, 1));
        back.AddThemeFontSizeOverride("font_size", 17);
        back.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(Card, Ink, 2, 16, 18, 4, 3));
        back.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(Card, Ink, 2, 16, 18, 4, 5));
        back.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(Ink, Ink, 2, 16, 18, 4, 0));
        foreach (string n in new[] { "font_color", "font_hover_color", "font_focus_color" })
            back.AddThemeColorOverride(n, Ink);
        back.AddThemeColorOverride("font_pressed_color", Card);
        back.Pressed += () => _main.ShowMenu();
        back.Position = new(1240, 40);
        back.Size = new(140, 38);
        _stage.AddChild(back);
    }

    /// <summary>
    /// The focused row's chip gets a red box with card-coloured text; the others get a transparent
    /// box with soft ink.
    /// </summary>
    void PaintLegend()
    {
        for (int i = 0; i < Rows; i++)
        {
            bool on = i == _row;
            _legend[i].AddThemeStyleboxOverride("panel",
                ThemeFactory.BoxCached(on ? Red : new Color(0, 0, 0, 0), default, 0, 3, 6, 1, 0));
            _legendL[i].AddThemeColorOverride("font_color", on ? Card : InkSoft);
        }
    }

    // ---- fields --------------------------------------------------------------

    void BuildFields()
    {
        // The hour: three pills.
        var hCard = new Lift(this, RHour, new(56, 646), new(304, 58), "← → CAMBIA", 8f, 5f, new(10, 11));
        // Hour card: a HORA label followed by three pills, placed bottom-left of the stage.
        var hPills = HBox(10, Label("HORA", 11, InkSoft, Spaced(Mono, 2)));
        for (int i = 0; i < 3; i++)
        {
            int h = i;
            // FocusRow runs first so the pills are already styled as the hot row when SetHour
            // refreshes them.
            _hourPills[i] = Pill(HourNames[i], () => { FocusRow(RHour); SetHour((Hour)h); });
            hPills.AddChild(_hourPills[i]);
        }
        hCard.Fill(hPills, 14);
        _cards[RHour] = hCard;

        // Control card: the mode pills over a note line that Refresh shows only in hot-seat or
        // friend mode.
        var cCard = new Lift(this, RCtl, new(440, 646), new(560, 58), "← → CAMBIA", 8f, 5f, new(10, 11));
        var cPills = HBox(10, Label("CONTROLAS", 11, InkSoft, Spaced(Mono, 2)));
        for (int i = 0; i < 4; i++)
        {
            int n = i;
            // Assigns the pill index directly as the mode, bypassing CtlStops; the CtlBoth pill is
            // hidden when hot seat is off.
            _ctlPills[i] = Pill("", () => { FocusRow(RCtl); _ctl = n; Refresh(); });
            cPills.AddChild(_ctlPills[i]);
        }
        // The first two pills get their text in Refresh, because without hot seat it includes the
        // club nicknames.
        _ctlPills[2].Text = "DOS JUGADORES";
        _ctlPills[3].Text = "UN AMIGO";
        _ctlPills[CtlBoth].Visible = HotSeatEnabled;
        cPills.Alignment = BoxContainer.AlignmentMode.Center;
        _ctlNote.MouseFilter = MouseFilterEnum.Ignore;
        var colB = VBox(1, cPills, _ctlNote);
        colB.Alignment = BoxContainer.AlignmentMode.Center;
        cCard.Fill(colB, 14);
        _cards[RCtl] = cCard;

        _play.FocusMode = FocusModeEnum.None;
        _play.MouseDefaultCursorShape = CursorShape.PointingHand;
        // The same box is first set for normal, hover and focus; the next two lines then give
        // hover a deeper shadow and pressed a flatter one.
        foreach (string s in new[] { "normal", "hover", "focus" })
            _play.AddThemeStyleboxOverride(s, ThemeFactory.BoxCached(Red, Ink, 3, 6, 0, 0, 5));
        _play.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(Red, Ink, 3, 6, 0, 0, 8));
        _play.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(Red, Ink, 3, 6, 0, 0, 1));
        var playRow = HBox(0, _playLabel, Spacer(), Label("Enter ›", 13, Card, Mono));
        playRow.MouseFilter = MouseFilterEnum.Ignore;
        // The label row and its children ignore the mouse, so clicks anywhere on the button reach
        // the button's Pressed.
        foreach (var ch in playRow.GetChildren()) ((Control)ch).MouseFilter = MouseFilterEnum.Ignore;
        // JUGAR on the left, the key hint on the right.
        var playMargin = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        playMargin.AddThemeConstantOverride("margin_left", 22);
        playMargin.AddThemeConstantOverride("margin_right", 16);
        playMargin.AddChild(playRow);
        _play.AddChild(playMargin);
        _play.Pressed += Play;
        Place(_play, 1080, 642, 304, 66);
        // The margin is sized to fill the button only after Place has given the button its size.
        playMargin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    static Button Pill(string text, Action a)
    {
        var b = new Button { Text = text, FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        b.CustomMinimumSize = new(0, 30);
        b.AddThemeFontOverride("font", Spaced(DisplayBold, 1));
        b.AddThemeFontSizeOverride("font_size", 15);
        b.SizeFlagsVertical = SizeFlags.ShrinkCenter;            // reads as a label, not a stretched button
        b.Pressed += a;
        return b;
    }
    static void PillState(Button b, bool sel, bool hot)
    {
        // Selected pills are red while their row is focused and ink otherwise; unselected pills
        // stay card-coloured. All four button states share one box, so hover does not change the
        // look.
        var sbx = ThemeFactory.BoxCached(sel ? (hot ? Red : Ink) : Card, Ink, 2, 4, 10, 2, 0);
        foreach (string s in new[] { "normal", "hover", "focus", "pressed" }) b.AddThemeStyleboxOverride(s, sbx);
        foreach (string n in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            b.AddThemeColorOverride(n, sel ? Card : Ink);
    }

    // ---- park strip ------------------------------------------------------

    void BuildStrip()
    {
        // Park card across the full stage width; its tab hint says left/right changes the park.
        var card = new Lift(this, RPark, new(56, 728), new(1328, 152), "← → PARQUE", 8f, 5f, new(10, 11));
        var col = VBox(8);
        _parkName.ClipText = false;
        // Only the facts line trims with an ellipsis; the park name never clips.
        _parkFacts.ClipText = true;
        _parkFacts.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _parkFacts.SizeFlagsHorizontal = SizeFlags.ExpandFill;     // the line shrinks before it clips
        _tagBox.AddChild(_parkTag);
        var info = HBox(14, _parkName, _parkNick, _parkFacts, _tagBox, _wear);
        foreach (var c in new Control[] { _parkNick, _parkFacts, _tagBox, _wear })
            c.SizeFlagsVertical = SizeFlags.ShrinkCenter;        // one line each, not stretched to the tallest child
        // The tall park name sits at the bottom of the info row, while the other pieces are
        // centred.
        _parkName.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        col.AddChild(info);
        // The park thumbnails, each baked from its own park shader.
        var thumbs = new Control { CustomMinimumSize = new(0, ThumbH + 6), MouseFilter = MouseFilterEnum.Pass };
        for (int i = 0; i < Order.Length; i++)
        {
            string ab = Order[i];
            var th = new Thumb(ab, StadiumData.For(ab).Name);
            // Steps of 81.5 px (75 wide plus a 6.5 gap); the fourth thumbnail (i=3) lands at x
            // 244.5. The y of 6 is the unselected resting height, and selection raises it to 0.
            th.Position = new(i * (ThumbW + 6.5f), 6);
            // Clicking a thumbnail focuses the park row and selects that park, which may move the
            // home club through SetPark.
            th.GuiInput += e => { if (IsClick(e)) { FocusRow(RPark); SetPark(ab); } };
            _thumbs[i] = th;
            thumbs.AddChild(th);
        }
        col.AddChild(thumbs);
        card.Fill(col, 12, 10);
        // Lifting the strip card also raises the park behind the cards.
        card.Extra = StripLift;
        _cards[RPark] = card;
    }

    // The park strip's lift raises the park behind the cards, up to ParkLift pixels.
    void StripLift(float t)
    {
        // Both offsets move together, keeping the 1100 px height. At t=1 the park spans -750 to
        // 350.
        _park.OffsetTop = -650f - ParkLift * t;
        _park.OffsetBottom = 450f - ParkLift * t;
    }

    void Place(Control c, float x, float y, float w, float h)
    {
        // The minimum size is set as well as the size, so the control keeps the given size.
        c.Position = new(x, y);
        c.Size = new(w, h);
        c.CustomMinimumSize = new(w, h);
        _stage.AddChild(c);
    }

    /// <summary>
    /// Only a left-button press counts, not its release.
    /// </summary>
    static bool IsClick(Godot.InputEvent e) =>
        e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left;

    void FocusRow(int r)
    {
        // Out-of-range rows and the current row are ignored. This makes repeated hover calls
        // no-ops.
        if (r < 0 || r >= Rows || r == _row) return;
        _cards[_row].Set(false, true);
        _row = r;
        _cards[_row].Set(true, true);
        PaintLegend();
        // The pills' hot colour depends on _row, so they are repainted along with the legend.
        RefreshPills();
    }

    /// <summary>
    /// MouseExited passes -1, which is ignored: leaving a card keeps it focused, and only entering
    /// another card moves focus.
    /// </summary>
    void HoverRow(int r) { if (r >= 0 && r != _row) FocusRow(r); }

    void Change(int d)
    {
        switch (_row)
        {
            case RPark: SetPark(Cycle(_parkAbbr, d)); break;
            case RAway: StepTeam(false, d); break;
            case RHome: StepTeam(true, d); break;
            // Adding 3 before the modulo keeps the value non-negative. From Dia (0) with d=-1:
            // (0-1+3)%3 = 2, Noche. From Noche (2) with d=+1: 6%3 = 0, Dia.
            case RHour: SetHour((Hour)(((int)_hour + d + 3) % 3)); break;
            case RCtl:
                int[] stops = CtlStops;
                // If _ctl is not among the stops (CtlBoth with hot seat off), Max treats it as
                // index 0. The double modulo wraps negatives: three stops, at 0, d=-1 gives
                // ((-1)%3+3)%3 = 2.
                int at = Math.Max(0, System.Array.IndexOf(stops, _ctl));
                _ctl = stops[((at + d) % stops.Length + stops.Length) % stops.Length];
                Refresh();
                break;
        }
    }

    // Team steps skip the club already on the other side.
    static string Cycle(string abbr, int d, string skip = null)
    {
        // The do-while always takes at least one step, then keeps stepping while it lands on skip.
        // With 16 clubs: i=15, d=1 goes to 0, and to 1 if Order[0] is the club to skip.
        int i = System.Array.IndexOf(Order, abbr);
        do { i = (i + d + Order.Length) % Order.Length; } while (Order[i] == skip);
        return Order[i];
    }

    void SetPark(string abbr)
    {
        // Picking the current park does nothing, so the preview is not re-queued.
        if (abbr == _parkAbbr) return;
        // When the park was the home club's, the home club follows it;
        // landing on the visitor's park swaps the two clubs.
        bool inHome = _parkAbbr == _home;
        int awayDir = 0, homeDir = 0;
        _parkAbbr = abbr;
        if (inHome)
        {
            if (abbr == _away) { _away = _home; awayDir = 1; }
            _home = abbr;
            homeDir = 1;
        }
        Refresh(awayDir, homeDir);
        QueuePreview();
    }

    void StepTeam(bool home, int d)
    {
        // Cycle skips the club on the other side, so a step never puts the same club on both
        // sides. The park does not follow, so it may become neutral or turn into the home club's
        // park.
        if (home) _home = Cycle(_home, d, _away); else _away = Cycle(_away, d, _home);
        Refresh(home ? 0 : d, home ? d : 0);      // only the changed column slides
        QueuePreview();
    }

    void SetHour(Hour h)
    {
        if (h == _hour) return;
        _hour = h;
        // Otherwise the park gets the new hour only through the queued Prepare call below.
        if (Calm) _park.SetHour(h, false);        // Reduce motion: the stand relights in the same frame
        Refresh();
        QueuePreview();
    }

    /// <summary>
    /// Three buckets: 0.2 reads CUIDADO, 0.5 reads UN POCO, and 0.8 or more reads MUCHO.
    /// </summary>
    static string WearName(float w) => w < 0.35f ? "CUIDADO" : w < 0.7f ? "UN POCO" : "MUCHO";

    static string Facts(StadiumProfile p)
    {
        // Starts from the city. The year, capacity and each fence distance are added only when
        // present and not marked pending under their own keys.
        var sb = new System.Text.StringBuilder(p.City);
        if (p.Opened is { } opened && !p.IsPending("año")) sb.Append(" · Inaug. ").Append(opened);
        // The invariant culture groups thousands with commas, which are then swapped for spaces:
        // 41500 becomes "41 500".
        if (p.Capacity is { } capacity && !p.IsPending("capacidad")) sb.Append(" · Capacidad ").Append(capacity.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " "));
        var fenceParts = new List<string>(3);
        if (!p.IsPending("cercas"))
        {
            // Left and right are both gated on the same "bandas" key; centre needs both of its
            // keys clear.
            bool left = !p.IsPending("bandas"), center = !p.IsPending("jardín central") && !p.IsPending("centro"), right = !p.IsPending("bandas");
            // Fence slots 0, 2 and 4 are read as left, centre and right, each only if the array is
            // long enough and the value is not null.
            if (left && p.FencesFt.Length > 0 && p.FencesFt[0] is { } l) fenceParts.Add($"I {l}");
            if (center && p.FencesFt.Length > 2 && p.FencesFt[2] is { } c) fenceParts.Add($"C {c}");
            if (right && p.FencesFt.Length > 4 && p.FencesFt[4] is { } r) fenceParts.Add($"D {r}");
        }
        // If no fence distance survives, the line ends with "cercas por verificar" instead of a
        // distance list.
        sb.Append(" · ").Append(fenceParts.Count > 0 ? string.Join(" · ", fenceParts) + " pies" : "cercas por verificar");
        return sb.ToString();
    }

    // Repaints every card; only a poster whose club changed slides (direction 0: no slide).

    void Refresh(int dirAway = 0, int dirHome = 0)
    {
        // Teams is keyed by Order, so every abbreviation the screen stores resolves here.
        Team a = Teams[_away], h = Teams[_home];
        StadiumProfile stadium = StadiumData.For(_parkAbbr);
        bool p1 = _ctl == CtlBoth, vs = _ctl == CtlFriend;
        // Side tags: hot seat shows J1 on the visitor and J2 on home. CtlAway marks the visitor
        // TÚ, and CtlHome or friend mode marks home TÚ. A null tag hides it.
        _awayP.Set(a, p1 ? "J1" : _ctl == CtlAway ? "TÚ" : null, dirAway);
        _homeP.Set(h, p1 ? "J2" : _ctl == CtlHome || vs ? "TÚ" : null, dirHome);
        // The park counts as neutral whenever it is not the home club's own.
        bool neutral = _parkAbbr != _home;
        _parkName.Text = stadium.Name.ToUpperInvariant();
        _parkNick.Text = stadium.Nickname.ToUpperInvariant();
        // An empty nickname hides its label, so no blank gap is left in the row.
        _parkNick.Visible = stadium.Nickname.Length > 0;
        _parkFacts.Text = Facts(stadium);
        _parkTag.Text = neutral ? "CAMPO NEUTRAL" : "CASA DEL LOCAL";
        _parkTag.AddThemeColorOverride("font_color", neutral ? Card : Ink);
        _tagBox.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(neutral ? Red : Card, Ink, 2, 3, 8, 1, 0));
        _wear.Text = "Desgaste " + WearName(ParkStyle.AutoWear(_parkAbbr));
        // Thumb.Set returns early when the selection is unchanged and animated, so only the
        // thumbnails whose state changed slide.
        for (int i = 0; i < Order.Length; i++) _thumbs[i].Set(Order[i] == _parkAbbr, Order[i] == _home, true);
        // Without the hot seat, the side pills also name the club.
        _ctlPills[0].Text = HotSeatEnabled ? "VISITANTE" : "VISITANTE · " + a.Nickname.ToUpperInvariant();
        _ctlPills[1].Text = HotSeatEnabled ? "LOCAL" : "LOCAL · " + h.Nickname.ToUpperInvariant();
        _ctlNote.Text = vs ? "En línea: eliges a un amigo conectado; tú llevas al local, él elige su equipo"
                           : "J1 (WASD): Visitante · J2 (flechas y Num): Local";
        // The note appears only for hot seat (key bindings) or friend mode (how the online match
        // is set).
        _ctlNote.Visible = p1 || vs;
        _playLabel.Text = vs ? "RETAR" : "JUGAR";
        RefreshPills();
    }

    void RefreshPills()
    {
        // The hot flag is true only for the pills of the focused row.
        for (int i = 0; i < 3; i++) PillState(_hourPills[i], (int)_hour == i, _row == RHour);
        for (int i = 0; i < 4; i++) PillState(_ctlPills[i], _ctl == i, _row == RCtl);
    }

    void QueuePreview()
    {
        // The token is bumped even when the screen is outside the tree, so any timer already
        // pending goes stale.
        int token = ++_previewToken;
        if (!IsInsideTree()) return;
        // A 0.06 s debounce: three right presses inside that window start three timers, but only
        // the last one still matches _previewToken and calls Prepare.
        GetTree().CreateTimer(0.06).Timeout += () =>
        {
            if (token != _previewToken || !IsInstanceValid(this)) return;
            _park.Prepare(Teams[_parkAbbr], Teams[_away], Teams[_home], _hour, ParkScale());
        };
    }

    float ParkScale()
    {
        // Window height over 900, at least 1, times 3.75 and rounded up, then clamped to 4..8. At
        // 900 px that gives ceil(3.75)=4; at 1440 it gives 6; at 2160 it gives 9, clamped to 8.
        float ui = Math.Max(1f, GetTree().Root.Size.Y / 900f);
        return Mathf.Clamp(Mathf.Ceil(3.75f * ui), 4f, 8f);
    }

    void OnParkReady()
    {
        // Each ParkReady while thumbnails remain re-arms a 0.6 s timer that turns _Process on;
        // extra timers just set the same flag again.
        if (_bakeNext < Order.Length)
            GetTree().CreateTimer(0.6).Timeout += () => { if (IsInstanceValid(this)) SetProcess(true); };
    }

    /// <summary>
    /// A null path (a park without that art) counts as loaded. So does any status other than in
    /// progress, so a failed load does not hold the strip.
    /// </summary>
    static bool Loaded(string res) => res == null || Art.IsLoaded(res) || ResourceLoader.LoadThreadedGetStatus(res) != ResourceLoader.ThreadLoadStatus.InProgress;

    public override void _Process(double delta)
    {
        // The benchmark piggybacks on _Process, so it also keeps processing alive after baking
        // ends.
        if (_bench) BenchTick(delta);
        if (_bakeNext < Order.Length)
        {
            // Thumbnails bake strictly in Order, at most one per frame. If the next park's art is
            // still loading, the frame is skipped rather than moving on to a later park.
            string ab = Order[_bakeNext];
            if (Loaded(Art.LogoBigPath(ab)) && Loaded(Art.WordmarkPath(ab)) && Loaded(ParkShader.DecalsPath(ab)) && Loaded(ParkShader.SlogansPath(ab)))
            {
                Thumb th = _thumbs[_bakeNext++];
                long t0 = Stopwatch.GetTimestamp();
                // Every thumbnail uses the day hour, whatever hour is selected.
                var mat = ParkShader.Material(Teams[ab], Hour.Dia);
                _bakeMax = Math.Max(_bakeMax, Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
                if (_benchArg && _bakeNext == Order.Length) GD.Print($"Miniaturas: 16 horneadas, la más lenta {_bakeMax:F1} ms");
                mat.SetShaderParameter("world", ThumbWorld);
                th.Canvas.Material = mat;
                // Once renders a single frame into the viewport, which is then left as is.
                th.Vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
                th.ShowBake();
            }
        }
        // Processing stops once every thumbnail is baked and no benchmark is running.
        if (_bakeNext >= Order.Length && !_bench) SetProcess(false);
    }
    /// <summary>
    /// Slowest material build, reported under --quick-bench.
    /// </summary>
    double _bakeMax;

    // ---- in-game benchmark (--quick-bench) ----------------------

    bool _bench; double _benchT;
    /// <summary>
    /// Frame-time maximum and sum in seconds over the measured frames.
    /// </summary>
    double _benchMax, _benchSum;
    /// <summary>
    /// Measured frame count, the last scripted step taken, and the count of frames over 25 ms.
    /// </summary>
    int _benchN, _benchStep, _benchOver;
    /// <summary>
    /// Tick stamp of the previous frame; 0 marks the first frame.
    /// </summary>
    ulong _benchLast;

    void StartBench()
    {
        if (!IsInstanceValid(this)) return;
        // Resets every counter, so a later start measures from scratch.
        _bench = true; _benchT = 0; _benchMax = _benchSum = 0; _benchN = _benchStep = _benchOver = 0; _benchLast = 0;
        SetProcess(true);
    }

    void BenchTick(double delta)
    {
        ulong now = Time.GetTicksUsec();
        // Real frame time from the microsecond clock; only the first tick has no previous stamp
        // and falls back to Godot's delta.
        double dt = _benchLast == 0 ? delta : (now - _benchLast) / 1e6;     // real frame time
        _benchLast = now; _benchT += dt;
        // The first 0.1 s is left out of the statistics. Frames slower than 25 ms are counted as
        // over.
        if (_benchT > 0.1) { _benchMax = Math.Max(_benchMax, dt); _benchSum += dt; _benchN++; if (dt > 0.025) _benchOver++; }
        // One scripted action every 0.7 s. Since _benchStep starts at 0, the first action fires at
        // 0.7 s (step 1, a park change).
        int step = (int)(_benchT / 0.7);
        if (step > _benchStep)
        {
            _benchStep = step;
            // A six-step cycle: two park steps, then visitor, home and hour steps, then focus back
            // on the park row, each through the same methods the keys use.
            switch (step % 6)
            {
                case 0: case 1: SetPark(Cycle(_parkAbbr, 1)); break;
                case 2: FocusRow(RAway); StepTeam(false, 1); break;
                case 3: FocusRow(RHome); StepTeam(true, 1); break;
                case 4: FocusRow(RHour); SetHour((Hour)(((int)_hour + 1) % 3)); break;
                case 5: FocusRow(RPark); break;
            }
        }
        // After 12 s (about 17 actions) it prints frames, mean, max and over-25 ms count. _Process
        // then turns itself off if baking is done.
        if (_benchT > 12) { _bench = false; GD.Print($"Bench Partido rápido: {_benchN} cuadros, media {_benchSum / Math.Max(1, _benchN) * 1000:F2} ms, máx {_benchMax * 1000:F2} ms, {_benchOver} sobre 25 ms"); }
    }

    // ---- input -------------------

    public override void _UnhandledInput(Godot.InputEvent e)
    {
        // Key presses only, including echoes from a held key.
        if (e is not InputEventKey { Pressed: true } k) return;
        // While the picker is open it takes every key before the screen's own bindings.
        if (PickerKey(k)) { AcceptEvent(); return; }
        switch (k.Keycode)
        {
            // Esc and Enter ignore echoes, so holding them acts once; the arrows repeat.
            case Key.Escape: if (k.Echo) return; _main.ShowMenu(); break;
            // Adding Rows-1 wraps upward: from RPark (0) it goes to RCtl (4).
            case Key.Up: FocusRow((_row + Rows - 1) % Rows); break;
            case Key.Down: FocusRow((_row + 1) % Rows); break;
            case Key.Left: Change(-1); break;
            case Key.Right: Change(1); break;
            case Key.Enter: case Key.KpEnter: if (k.Echo) return; Play(); break;
            // Other keys return without AcceptEvent, so they stay unhandled for other nodes.
            default: return;
        }
        AcceptEvent();
    }

    public void DevSelect(string park, Hour hour)
    {
        // Unknown park abbreviations are ignored. The park goes through SetPark, so the
        // home-follows-park rule applies.
        if (System.Array.IndexOf(Order, park) < 0) return;
        SetPark(park);
        if (hour != _hour) SetHour(hour);
    }

    public void Play()
    {
        if (_ctl == CtlFriend) { OpenFriendPicker(); return; }
        // A fresh clock-seeded generator and league on every play, so exhibition rosters differ
        // each time.
        Rng rng = new(
#pragma warning disable SCS0005 // a new exhibition season every visit is the point
            (ulong)DateTime.Now.Ticks);
#pragma warning restore SCS0005
        League league = LeagueGenerator.Create(rng, GameState.CurrentSeasonYear());
        // The chosen abbreviations are resolved against the generated league's teams, not the
        // display Teams above.
        Team Find(string abbr) => league.Teams.First(t => t.Abbr == abbr);
        Team vis = Find(_away), loc = Find(_home), park = Find(_parkAbbr);
        var g = new ScheduledGame { Id = 900001, Jornada = 0, HomeId = loc.Id, AwayId = vis.Id,
                                    Phase = GamePhase.Regular };
        // Hot seat passes both club ids. Otherwise only the side the player controls is passed:
        // home for CtlHome, visitor for CtlAway.
        LiveGame live = _ctl == CtlBoth && HotSeatEnabled
            ? new LiveGame(league, rng, SimEnvironment.From(league), g, 1,
                  new[] { vis.Id, loc.Id }, null, GameState.CurrentSeasonYear(), parkOverride: park.Abbr)
            : new LiveGame(league, rng, SimEnvironment.From(league), g, 1,
                  _ctlHome ? loc.Id : vis.Id, null, GameState.CurrentSeasonYear(), parkOverride: park.Abbr);
        // The duel's callback returns to this screen, whose static selections are still set.
        _main.ShowPracticeDuel(live, new DuelSetup(league, park, _hour, true, a => _main.ShowQuickGame()));
    }

    // ---- online: challenge a friend ------------
    // The host's park and hour go to the room; only friends who are online are
    // listed, busy ones last.

    const int RPark = 0, RAway = 1, RHome = 2, RHour = 3, RCtl = 4, Rows = 5;

    /// <summary>
    /// Hidden overlay; Stop keeps clicks from reaching the cards underneath while it is open.
    /// </summary>
    readonly Control _picker = new() { Visible = false, MouseFilter = MouseFilterEnum.Stop };
    readonly PanelContainer _pkCard = new();
    readonly VBoxContainer _pkList = VBox(0);
    readonly Label _pkStatus = Label("", 13, InkSoft, MonoSemi);
    readonly AuthPanel _pkAuth = new() { Visible = false };
    /// <summary>
    /// Friends in display order with their row panel and name label; _pkI indexes this list.
    /// </summary>
    readonly List<(FriendDto f, PanelContainer c, Label name)> _pkRows = new();
    int _pkI;
    /// <summary>
    /// _pkBusy blocks a second challenge while one is in flight. _pkBuilt makes BuildPicker run its
    /// body once, although the constructor, OpenFriendPicker and QaPicker all call it.
    /// </summary>
    bool _pkBusy, _pkBuilt;

    void BuildPicker()
    {
        if (_pkBuilt) return;
        _pkBuilt = true;
        _picker.SetAnchorsPreset(LayoutPreset.FullRect);

        var backdrop = new ColorRect { Color = new(Ink, 0.45f), MouseFilter = MouseFilterEnum.Stop };
        backdrop.SetAnchorsPreset(LayoutPreset.FullRect);
        // Clicking the dimmed backdrop outside the card closes the picker.
        backdrop.GuiInput += e => { if (IsClick(e)) ClosePicker(); };
        _picker.AddChild(backdrop);

        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        _picker.AddChild(center);

        var pkBox = ThemeFactory.Box(Card, Ink, borderW: 3, padH: 22, padV: 22, shadow: 6);
        pkBox.ContentMarginBottom = 16;
        _pkCard.AddThemeStyleboxOverride("panel", pkBox);

        var ribbon = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        ribbon.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Red, Ink, 0, 3, 8, 2, 0));
        ribbon.AddChild(Label("PARTIDO RÁPIDO · EN LÍNEA", 12, Card, Spaced(DisplayBold, 2)));
        var title = Label("CONTRA UN AMIGO", 34, Ink, Display);
        var intro = Label("Retas a un amigo conectado. Tú eres el anfitrión: el parque y la hora de aquí pasan a la sala.",
            13, InkSoft, Mono);
        intro.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        intro.CustomMinimumSize = new(600, 0);

        _pkList.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        var pkHints = Alnora.Game.Ui.MenuParts.Hint(Ink,InkSoft,"↑ ↓", "amigo", "Enter", "retar", "Esc", "cerrar");

        // When sign-in finishes, the auth panel hides and the friend list loads.
        _pkAuth.Done = () => { _pkAuth.Visible = false; LoadFriends(); };
        // Space for the auth panel is reserved only while the panel is visible, since the box
        // mirrors its visibility.
        var authBox = new Control { CustomMinimumSize = new(600, 466), MouseFilter = MouseFilterEnum.Ignore };
        authBox.AddChild(_pkAuth);
        authBox.Visible = false;
        _pkAuth.VisibilityChanged += () => authBox.Visible = _pkAuth.Visible;

        var col = VBox(12, ribbon, title, intro,
                       _pkList, authBox, _pkStatus, pkHints);
        _pkCard.AddChild(col);

        center.AddChild(_pkCard);
        AddChild(_picker);
    }

    void OpenFriendPicker()
    {
        BuildPicker();
        _picker.Visible = true;
        _pkStatus.Text = "";
        // The client is initialised before its sign-in state is read.
        OnlineClient.Init();
        // Without a signed-in, verified account the list is cleared and the auth panel opens
        // instead of loading friends.
        if (!OnlineClient.SignedIn || !OnlineClient.EmailVerified)
        {
            ClearChildren(_pkList);
            _pkRows.Clear();
            _pkAuth.Visible = true;
            _pkAuth.Open();
            Say("Entra con tu cuenta para retar a un amigo.", false);
            return;
        }
        _pkAuth.Visible = false;
        // Started without awaiting; LoadFriends reports online errors itself through the status
        // line.
        _ = LoadFriends();
    }

    /// <summary>
    /// Also hides the auth panel, so the picker opens from a clean state next time.
    /// </summary>
    void ClosePicker() { _picker.Visible = false; _pkAuth.Visible = false; }

    /// <summary>
    /// Messages are red by default; progress and info lines pass false to use soft ink.
    /// </summary>
    void Say(string text, bool error = true)
    {
        _pkStatus.Text = text;
        _pkStatus.AddThemeColorOverride("font_color", error ? Red : InkSoft);
    }

    async Task LoadFriends()
    {
        Say("Buscando a tus amigos conectados…", false);
        try
        {
            // The hub is connected only when it is not already.
            if (!OnlineClient.HubConnected) await OnlineClient.ConnectHub();
            var fr = await OnlineClient.Friends();
            // If the screen left the tree or the picker closed during the awaits, the result is
            // dropped.
            if (!IsInsideTree() || !_picker.Visible) return;
            // Offline friends are dropped. Sorting on Busy puts free friends (false) first, then
            // orders by username.
            BuildPickerRows(fr.Friends.Where(x => x.Online).OrderBy(x => x.Busy).ThenBy(x => x.Username).ToList());
        }
        catch (OnlineError e)
        {
            if (!IsInsideTree()) return;
            // A verify error reopens the auth panel at its verify step before showing the message.
            if (e.Verify) { _pkAuth.Visible = true; _pkAuth.ShowStep(AuthPanel.Step.Verify); }
            Say(e.Message);
        }
    }

    void BuildPickerRows(List<FriendDto> friends)
    {
        // Rows are rebuilt from scratch every time, replacing any earlier list.
        ClearChildren(_pkList);
        _pkRows.Clear();
        foreach (var f in friends)
        {
            var row = new PanelContainer { CustomMinimumSize = new(600, 54), MouseFilter = MouseFilterEnum.Stop,
                                            MouseDefaultCursorShape = CursorShape.PointingHand };
            // Presence: green online, gold busy.
            var dot = new Panel { CustomMinimumSize = new(12, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter,
                                  MouseFilter = MouseFilterEnum.Ignore };
            dot.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(f.Busy ? Gold : Green,
                f.Busy ? Gold : Green, 0, 6, 0, 0, 0));
            var name = Label(f.Username.ToUpperInvariant(), 22, Colors.White, Display);
            var sub = Label(f.Busy ? "Ocupado · jugando" : "Conectado", 12, InkSoft, Mono);
            var go = Label(f.Busy ? "" : "RETAR ›", 18, Red, Spaced(Display, 1));
            var line = HBox(12, dot, UiKit.Expand(VBox(-2, name, sub)), go);
            foreach (Node ch in line.GetChildren())
                if (ch is Control c) { c.SizeFlagsVertical = SizeFlags.ShrinkCenter; c.MouseFilter = MouseFilterEnum.Ignore; }
            row.AddChild(line);
            // The row's index at creation, which matches its place in _pkRows; a click selects it
            // and challenges at once.
            int idx = _pkRows.Count;
            row.GuiInput += e => { if (IsClick(e)) { _pkI = idx; PaintPicker(); ChallengePicked(); } };
            _pkList.AddChild(row);
            _pkRows.Add((f, row, name));
        }
        // Keeps the selection in range. With 3 rows a stale index of 5 becomes 2; with no rows Max
        // gives 0, so it stays 0.
        _pkI = Math.Clamp(_pkI, 0, Math.Max(0, _pkRows.Count - 1));
        Say(_pkRows.Count == 0
            ? "Ninguno de tus amigos está conectado ahora. Agrégalos en Cuenta, desde el menú."
            : "", false);
        PaintPicker();
    }

    /// <summary>
    /// The selected row gets a card box and a red name; busy friends are drawn at half opacity
    /// whether selected or not.
    /// </summary>
    void PaintPicker()
    {
        for (int i = 0; i < _pkRows.Count; i++)
        {
            bool sel = i == _pkI;
            _pkRows[i].c.AddThemeStyleboxOverride("panel", sel
                ? ThemeFactory.BoxCached(Card, Ink, 2, 4, 16, 4, 3)
                : ThemeFactory.BoxCached(new(0, 0, 0, 0), new(Ink, 0.2f), 0, 0, 18, 4, 0));
            _pkRows[i].name.SelfModulate = sel ? Red : Ink;
            _pkRows[i].c.Modulate = new(1, 1, 1, _pkRows[i].f.Busy ? 0.5f : 1f);
        }
    }

    async void ChallengePicked()
    {
        // Ignored while a challenge is in flight or when the index has no row, as with an empty
        // list.
        if (_pkBusy || _pkI >= _pkRows.Count) return;
        FriendDto f = _pkRows[_pkI].f;
        if (f.Busy) { Say(f.Username + " está ocupado."); return; }
        _pkBusy = true;
        // The prefill is set before the challenge goes out and cleared if it fails. The park is
        // null when it is the home club's own, and the hour maps Dia and Noche to their words,
        // anything else to "tarde".
        Friendly.Pending = new Friendly.Prefill(_parkAbbr == _home ? null : _parkAbbr,
            _hour == Hour.Dia ? "dia" : _hour == Hour.Noche ? "noche" : "tarde", "local", _home);
        Say("Retando a " + f.Username + "…", false);
        try
        {
            await OnlineClient.Challenge(f.UserId);
            if (IsInsideTree()) ClosePicker();
        }
        catch (OnlineError e)
        {
            Friendly.Pending = null;
            if (IsInsideTree()) Say(e.Message);
        }
        finally { _pkBusy = false; }
    }

    bool PickerKey(Godot.InputEventKey k)
    {
        // Returns false only when the picker is closed; otherwise every key counts as handled.
        if (!_picker.Visible) return false;
        if (_pkAuth.Visible)
        {
            // With the auth panel up only Esc acts: the panel's Back gets the first chance, and
            // the picker closes only when Back returns false.
            if (k.Keycode == Key.Escape && !k.Echo && !_pkAuth.Back()) ClosePicker();
            return true;
        }
        switch (k.Keycode)
        {
            case Key.Escape: if (!k.Echo) ClosePicker(); break;
            // Up and down wrap, and do nothing on an empty list.
            case Key.Up: if (_pkRows.Count > 0) { _pkI = (_pkI + _pkRows.Count - 1) % _pkRows.Count; PaintPicker(); } break;
            case Key.Down: if (_pkRows.Count > 0) { _pkI = (_pkI + 1) % _pkRows.Count; PaintPicker(); } break;
            case Key.Enter: case Key.KpEnter: if (!k.Echo) ChallengePicked(); break;
        }
        return true;
    }

    internal void QaPicker(List<FriendDto> friends)      // QA hook: picker over a given friend list
    {
        BuildPicker();
        _picker.Visible = true;
        // Friend mode is set and refreshed, so the screen behind reads RETAR just as in the real
        // flow.
        _ctl = CtlFriend;
        Refresh();
        BuildPickerRows(friends);
    }

    // ---- lifting card -----------------------------------------------------
    // A card that lifts when its row takes focus: it rises, its shadow grows
    // and its tab fades in.
    sealed class Lift
    {
        /// <summary>
        /// The card panel, added straight to the stage at its resting position.
        /// </summary>
        public readonly Panel Root = new();
        /// <summary>
        /// This card's own box, whose shadow offset Apply changes.
        /// </summary>
        readonly StyleBoxFlat _sb;
        /// <summary>
        /// Resting position and the shadow offset when fully lifted.
        /// </summary>
        readonly Vector2 _base, _shadowOn;
        /// <summary>
        /// How far the card rises when lifted and its resting shadow offset on both axes.
        /// </summary>
        readonly float _dy, _shadow0;
        /// <summary>
        /// The running tween and the current lift, from 0 at rest to 1 lifted.
        /// </summary>
        Tween _tw;
        float _t;
        /// <summary>
        /// Holds the tab chip, which straddles the card's top edge.
        /// </summary>
        readonly CenterContainer _tabBox = new() { MouseFilter = MouseFilterEnum.Ignore };
        /// <summary>
        /// Optional hook called with the same lift value: the park strip raises the park, and
        /// posters wash their window.
        /// </summary>
        public Action<float> Extra;

        public Lift(QuickGameScreen s, int row, Vector2 pos, Vector2 size, string tab, float dy, float shadow0, Vector2 shadowOn)
        {
            _base = pos; _dy = dy; _shadow0 = shadow0; _shadowOn = shadowOn;
            _sb = ThemeFactory.Box(Card, Ink, borderW: 3, shadow: 6);
            Root.AddThemeStyleboxOverride("panel", _sb);
            Root.Position = pos;
            Root.Size = size;
            Root.MouseFilter = MouseFilterEnum.Stop;
            Root.MouseDefaultCursorShape = CursorShape.PointingHand;
            // A click focuses this card's row; entering focuses it via HoverRow, and the -1 sent
            // on exit is ignored there.
            Root.GuiInput += e => { if (IsClick(e)) s.FocusRow(row); };
            Root.MouseEntered += () => s.HoverRow(row);
            Root.MouseExited += () => s.HoverRow(-1);
            s._stage.AddChild(Root);

            var tabChip = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
            tabChip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Red, Ink, 3, 4, 14, 1, 0));
            tabChip.AddChild(Label(tab, 15, Card, Spaced(Display, 2)));
            _tabBox.AddChild(tabChip);
            // The tab sits 19 px above the card at full lift; Apply lowers it by up to 8 px as the
            // lift fades.
            _tabBox.Position = new Vector2(0, -19);
            _tabBox.Size = new Vector2(size.X, 30);
            Root.AddChild(_tabBox);
        }

        /// <summary>Fill the card with its field, tab kept on top.</summary>
        public void Fill(Control c, int padH, int padV = 0)
        {
            var pad = new MarginContainer { MouseFilter = MouseFilterEnum.Pass };
            pad.AddThemeConstantOverride("margin_left", padH);
            pad.AddThemeConstantOverride("margin_right", padH);
            pad.AddThemeConstantOverride("margin_top", padV);
            pad.AddThemeConstantOverride("margin_bottom", padV);
            pad.AddChild(c);
            Root.AddChild(pad);
            // Moving the tab to the last child keeps it drawn above the content added just before.
            Root.MoveChild(_tabBox, -1);
            pad.Position = Vector2.Zero;
            // The padding container spans the whole card.
            pad.Size = Root.Size;
        }

        public void Set(bool on, bool animate)
        {
            // A running tween is stopped first so two tweens never fight over the card.
            _tw?.Kill();
            float to = on ? 1 : 0;
            if (!animate || Calm) { Apply(to); return; }      // Reduce motion: the card settles in place
            // Starting from the current lift lets a reversal mid-tween continue from where the
            // card is.
            float from = _t;
            _tw = Root.CreateTween();
            // A 0.2 s tween over 0..1, shaped by PosterFocus.Crisp and mapped onto from..to.
            _tw.TweenMethod(Callable.From<float>(x => Apply(Mathf.Lerp(from, to, PosterFocus.Crisp(x)))), 0f, 1f, 0.2);
        }

        void Apply(float t)
        {
            _t = t;
            // At t=1 a field card rises 8 px and a poster 12 px. The shadow goes from (5,5) to the
            // card's lifted offset, (10,11) for the fields.
            Root.Position = _base - new Vector2(0, _dy * t);
            _sb.ShadowOffset = new(Mathf.Lerp(_shadow0, _shadowOn.X, t), Mathf.Lerp(_shadow0, _shadowOn.Y, t));
            _tabBox.Modulate = new(1, 1, 1, t);
            _tabBox.Position = new(0, -19 + 8 * (1f - t));
            Extra?.Invoke(t);
        }
    }

    // A club poster: a sunk window with stripes, the club wordmark, the side tag and
    // the arrows, above a colophon with the nickname and the zone.
    sealed partial class Poster
    {
        Color _col = Ink;                                        // the club colour, washed into the window
        /// <summary>
        /// The window's own box; its background colour is changed by Apply and Set.
        /// </summary>
        readonly StyleBoxFlat _win = ThemeFactory.Box(Ink, Ink, borderW: 3, shadow: 3);
        readonly Control _wmBox = new() { MouseFilter = MouseFilterEnum.Ignore };
        readonly TextureRect _wm = new() { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
        readonly Label _big = Label("", 56, Ink, Display, HorizontalAlignment.Center);
        readonly Label _zone = Label("", 12, InkSoft, Spaced(Mono, 1), HorizontalAlignment.Center);
        readonly ColorRect _rule = new() { Color = Red, MouseFilter = MouseFilterEnum.Ignore };
        readonly PanelContainer _you = new() { MouseFilter = MouseFilterEnum.Ignore };
        readonly Label _youL = Label("TÚ", 13, Ink, Spaced(DisplayBold, 2));
        string _abbr = "";
        /// <summary>
        /// _t is the card's lift and _hover is 1 while the pointer is over the card; the arrows
        /// show the larger of the two.
        /// </summary>
        float _t, _hover;
        Tween _slide;

        /// <summary>
        /// The poster's lifting card, which the screen stores in _cards for this row.
        /// </summary>
        public readonly Lift Card;
        readonly QuickGameScreen _s;
        readonly Button _prev, _next;

        public Poster(QuickGameScreen s, int row, bool home, Vector2 pos)
        {
            _s = s;
            // Poster card of 304x490; the window inside it is 284x306.
            Card = new Lift(s, row, pos, new(304, 490), "← → CAMBIA", 12f, 5f, new(12, 14));
            var win = new Panel { MouseFilter = MouseFilterEnum.Pass, ClipContents = true,
                                  Position = new(10, 10), Size = new(284, 306) };
            win.AddThemeStyleboxOverride("panel", _win);
            Card.Root.AddChild(win);
            // The field is inset by the window's 3 px border, so the stripes stay inside it.
            var field = new Control { ClipContents = true, MouseFilter = MouseFilterEnum.Ignore,
                                      Position = new(3, 3), Size = new(278, 300) };
            field.AddChild(new Stripes { Size = field.Size });
            win.AddChild(field);
            _wmBox.Position = new(18, 78);
            _wmBox.Size = new(248, 150);
            _wm.Size = _wmBox.Size;
            _wmBox.AddChild(_wm);
            win.AddChild(_wmBox);
            var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Position = new(10, 10) };
            tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Ink, default, 0, 3, 8, 2, 0));
            tag.AddChild(Label(home ? "LOCAL" : "VISITANTE", 11, Palette.Card, Spaced(MonoSemi, 2)));
            win.AddChild(tag);
            _you.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Paper, Ink, 2, 2, 8, 0, 0));
            _you.AddChild(_youL);
            _you.Position = new(236, 9);
            win.AddChild(_you);
            // Arrows focus the poster's row before stepping, as the keys would.
            _prev = Arrow("‹", () => { s.FocusRow(row); s.StepTeam(home, -1); });
            _next = Arrow("›", () => { s.FocusRow(row); s.StepTeam(home, 1); });
            _prev.Position = new(10, 264);
            _next.Position = new(234, 264);
            win.AddChild(_prev);
            win.AddChild(_next);
            // Hovering fades the arrows in even before the card gains focus.
            Card.Root.MouseEntered += () => { _hover = 1; Arrows(); };
            Card.Root.MouseExited += () => { _hover = 0; Arrows(); };

            var colophon = VBox(10, _big, _rule, _zone);
            colophon.Alignment = BoxContainer.AlignmentMode.Center;
            colophon.MouseFilter = MouseFilterEnum.Ignore;
            _rule.CustomMinimumSize = new(64, 5);
            _rule.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            // Pivot at the centre of the 64x5 rule.
            _rule.PivotOffset = new Vector2(32, 2.5f);
            colophon.Position = new(10, 318);
            colophon.Size = new(284, 160);
            Card.Root.AddChild(colophon);

            // The card's lift also drives the window wash and the arrows.
            Card.Extra = Apply;
        }

        static Button Arrow(string text, Action a)
        {
            var b = new Button { Text = text, FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
            b.Size = new(40, 32);
            b.AddThemeFontOverride("font", Display);
            b.AddThemeFontSizeOverride("font_size", 22);
            foreach (string s in new[] { "normal", "hover", "focus" })
                b.AddThemeStyleboxOverride(s, ThemeFactory.BoxCached(Palette.Card, Ink, 2, 4, 0, 0, 0));
            b.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(Ink, Ink, 2, 4, 0, 0, 0));
            foreach (string n in new[] { "font_color", "font_hover_color", "font_focus_color" })
                b.AddThemeColorOverride(n, Ink);
            b.AddThemeColorOverride("font_pressed_color", Palette.Card);
            b.Pressed += a;
            return b;
        }

        // The lift washes the window toward the club colour and fades the arrows in.
        void Apply(float t)
        {
            _t = t;
            // At rest the window shows the washed club colour; fully lifted it shows the full
            // colour.
            _win.BgColor = Washed(_col).Lerp(_col, t);
            Arrows();
        }

        // The arrows fade in with the lift or while the pointer is over the card.
        void Arrows()
        {
            float v = Math.Max(_t, _hover);
            // Both arrows share the fade value.
            _prev.Modulate = _next.Modulate = new(1, 1, 1, v);
            // Below 0.05 opacity the arrows let clicks pass, so invisible arrows cannot be
            // pressed.
            _next.MouseFilter = _prev.MouseFilter = v > 0.05f ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        }

        // The club colour, partly greyed and a touch darker, for the resting card.
        static Color Washed(Color c)
        {
            // Luma-weighted grey. The result keeps 62% of the colour and is darkened 4%: pure red
            // (1,0,0) gives grey 0.3, mixes to (0.734,0.114,0.114) and ends near
            // (0.705,0.109,0.109).
            float grey = c.R * 0.3f + c.G * 0.59f + c.B * 0.11f;
            return new Color(grey, grey, grey, 1f).Lerp(c, 0.62f) * new Color(0.96f, 0.96f, 0.96f, 1f);
        }

        public void Set(Team t, string you, int dir)
        {
            // Colour, side tag and zone are updated on every call, even when the club is
            // unchanged.
            _col = Art.Bleed(t);
            _win.BgColor = Washed(_col).Lerp(_col, _t);
            _you.Visible = you != null;
            if (you != null) _youL.Text = you;
            _zone.Text = "ZONA " + t.Zone.ToString().ToUpperInvariant();
            if (_abbr == t.Abbr) return;                               // the wash still follows the lift
            _abbr = t.Abbr;
            string nick = t.Nickname.ToUpperInvariant();
            // The nickname's font drops 2 at a time from 56, down to no less than 34, while it
            // measures wider than 272 px.
            int fs = 56;                                                // shrink for the long names
            while (fs > 34 && Display.GetStringSize(nick, fontSize: fs).X > 272) fs -= 2;
            // Any earlier slide is stopped, so a quick second step starts from a clean state.
            _slide?.Kill();
            if (dir == 0 || Calm)                                       // Reduce motion: no slide
            {
                _wm.Texture = Art.Wordmark(t.Abbr);
                _big.Text = nick;
                _big.AddThemeFontSizeOverride("font_size", fs);
                _wmBox.Position = new(18, 78);
                _wmBox.Modulate = Colors.White;
                return;
            }
            // The new wordmark is fetched now and shown mid-slide.
            var tex = Art.Wordmark(t.Abbr);
            _slide = _wmBox.CreateTween();
            // Out phase (0.19 s): the wordmark box moves 40 px against the step direction and
            // fades out. For dir=1 it ends at x -22.
            _slide.TweenProperty(_wmBox, "position:x", 18f - 40 * dir, 0.19).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
            _slide.Parallel().TweenProperty(_wmBox, "modulate:a", 0f, 0.19);
            _slide.TweenCallback(Callable.From(() =>
            {
                _wm.Texture = tex;
                _big.Text = nick;
                _big.AddThemeFontSizeOverride("font_size", fs);
                // The new content is placed 40 px on the opposite side (x 58 for dir=1) before
                // sliding back to 18 and fading in over 0.3 s.
                _wmBox.Position = new(18 + 40 * dir, 78);
            }));
            _slide.TweenProperty(_wmBox, "position:x", 18f, 0.3).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            _slide.Parallel().TweenProperty(_wmBox, "modulate:a", 1f, 0.3);
        }
    }

    /// <summary>Slanted stripes inside the poster's sunk window.</summary>
    sealed partial class Stripes : Control
    {
        /// <summary>
        /// White at 8% opacity, so the stripes only lighten the club colour under them.
        /// </summary>
        static readonly Color Band = new(1, 1, 1, 0.08f);
        /// <summary>
        /// One vertex buffer reused for every stripe and every instance.
        /// </summary>
        static readonly Vector2[] Quad = new Vector2[4];
        public Stripes() { MouseFilter = MouseFilterEnum.Ignore; }
        public override void _Draw()
        {
            const float width = 32f, step = 16f;
            float h = Size.Y, slant = h * 0.466f;                  // skew(-25deg): shift = h*tan25
            // Bands 16 px wide repeat every 32 px. Starting at -slant makes the slanted bands
            // cover the left edge; at 300 px tall the slant is about 140 px.
            for (float x = -slant; x < Size.X + slant; x += width)
            {
                Quad[0] = new(x, 0);
                Quad[1] = new(x + step, 0);
                Quad[2] = new(x + step - slant, h);
                Quad[3] = new(x - slant, h);
                DrawColoredPolygon(Quad, Band);
            }
        }
    }

    /// <summary>A park thumbnail: its own render target, baked once, with a frame and a home dot on top.</summary>
    sealed partial class Thumb : Control
    {
        public readonly string Abbr;
        /// <summary>
        /// Rendering stays disabled until _Process sets a single update at bake time.
        /// </summary>
        public readonly SubViewport Vp = new()
        {
            Disable3D = true, TransparentBg = false, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            Size = new(150, 140)
        };
        public readonly ColorRect Canvas = new();
        readonly TextureRect _img = new() { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore };
        readonly Panel _frame = new() { MouseFilter = MouseFilterEnum.Ignore };
        /// <summary>
        /// Home marker in the bottom-left corner, 15 px above the bottom edge.
        /// </summary>
        readonly Panel _dot = new() { MouseFilter = MouseFilterEnum.Ignore, Size = new(10, 10), Position = new(5, ThumbH - 15) };
        /// <summary>
        /// Set by ShowBake once the thumbnail has its baked image.
        /// </summary>
        public bool Baked;
        Tween _tw;
        /// <summary>
        /// Last selection state, used to skip re-animating an unchanged thumbnail.
        /// </summary>
        bool _sel;

        public Thumb(string abbr, string name)
        {
            Abbr = abbr;
            Size = new(ThumbW, ThumbH);
            TooltipText = name;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            MouseFilter = MouseFilterEnum.Stop;
            // The viewport size is in integers, so it is converted to a Vector2 for the canvas.
            Canvas.Size = (Vector2)Vp.Size;                 // shader quad is full-rect: this sets its pixel size
            Vp.AddChild(Canvas);
            AddChild(Vp);
            var back = new ColorRect { Color = Color.FromHtml("#6A6F50"), MouseFilter = MouseFilterEnum.Ignore, Size = Size };
            AddChild(back);                                 // shows until the bake lands
            _img.Size = Size;
            AddChild(_img);
            _frame.Size = Size;
            AddChild(_frame);
            _dot.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Green, Card, 2, 5, 0, 0, 0));
            AddChild(_dot);
            // Starts unselected and unanimated, at the resting height of 6.
            Set(false, false, false);
        }

        public void ShowBake()
        {
            // From now on the image shows the viewport's render target.
            _img.Texture = Vp.GetTexture();
            Baked = true;
        }

        public void Set(bool sel, bool home, bool animate)
        {
            _dot.Visible = home;
            // Unselected thumbnails are slightly dimmed and get a thinner, faint frame.
            _img.SelfModulate = sel ? Colors.White : new(0.86f, 0.86f, 0.84f, 1f);
            _frame.AddThemeStyleboxOverride("panel",
                sel ? ThemeFactory.BoxCached(new(0, 0, 0, 0), Ink, 3, 3, 0, 0, 3)
                    : ThemeFactory.BoxCached(new(0, 0, 0, 0), new(Ink, 0.35f), 2, 3, 0, 0, 0));
            // The colours above are always refreshed. An animated call with no selection change
            // stops here, so the thumbnail does not re-slide.
            if (sel == _sel && animate) return;
            _sel = sel;
            _tw?.Kill();
            // Selected thumbnails rise to y 0; the others rest at y 6.
            float to = sel ? 0 : 6;
            // Non-animated calls set the height at once and keep x as placed by BuildStrip.
            if (!animate || Calm) { Position = new(Position.X, to); return; }   // Reduce motion: the lift is instant
            _tw = CreateTween();
            _tw.TweenProperty(this, "position:y", to, 0.2).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }
    }
}
