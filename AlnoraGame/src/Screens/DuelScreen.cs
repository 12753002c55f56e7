/*
 * Hosts an at-bat duel screen driven either by a local LiveGame or by an online NetDuel, whichever
 * the public constructor receives. The private constructor builds the ballpark, the stage and its
 * overlays, the scorebug, the pitch card, the controls, the release meter, the final layer, the
 * box score and the bench, then covers everything with an intro or loading screen and loads the
 * first plate-appearance request. Layout rectangles are given in a 1440×900 reference frame and
 * turned into anchors and offsets by PlaceAt. Hot seat is used only offline, and it sets the
 * global SeatKeys mode until the node leaves the tree. The box score may open only in certain
 * phases and always shows the newest request. FadeUi dims the registered fadeable controls while a
 * play runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Sim;
using QualeNix.Sim.Field;
using Alnora.Game.Audio;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    private const float SetBeat = 1.1f;
    private const float ArmDelay = 0.42f, AiLift = 0.45f, PlanFade = 0.18f, MinShow = 0.8f;
    /// <summary>
    /// Mirrors ArcadeDuel.MittU, so this screen and the arcade duel read the same value.
    /// </summary>
    private static readonly double MittU = ArcadeDuel.MittU;
    private const float PlayDelay = 0.05f, PlayInputGuard = 0.4f, NextBase = 1.2f, NextExtraK = 0.4f, NextExtraWalk = 1.6f;
    /// <summary>
    /// Both rectangles are in 1440×900 reference pixels; the constructor places BugR with top-left
    /// anchors and CardR anchored to the right edge through PlaceAt.
    /// </summary>
    private static readonly Rect2 BugR = new Rect2(24, 24, 432, 80), CardR = new Rect2(24, 80, 420, 200);
    private readonly Main _main;
    private readonly LiveGame _live;
    private readonly Random _r = new();
    private readonly Ballpark _park = new();
    private RunnerInset _inset;
    private readonly Scorebug _bug;
    private readonly FichasCard _card;
    private readonly Control _stage = new();
    private readonly ArcadeOverlay _ov = new();
    private readonly ReleaseMeter _meter = new();
    private readonly WipeBanner _wipe = new();
    private readonly Control _finalLayer = new();
    private readonly DuelControls _deck = new();
    private readonly ControlStrip _strip = new();
    private IReadOnlyList<PitchType> _arsenal = Array.Empty<PitchType>();
    /// <summary>
    /// Keyed by side and pitch type, with a running count of pitches seen and hits against them.
    /// </summary>
    private readonly Dictionary<(int Side, PitchType Type), (int seen, int hits)> _pitchToday = new();
    private string _netTab;
    /// <summary>
    /// BoxR is only used for its position, measured from the horizontal center; BoxTabR is anchored
    /// to the right edge like the card.
    /// </summary>
    private static readonly Rect2 BoxR = new Rect2(300, 90, 841, 340); private static readonly Rect2 BoxTabR = new Rect2(1059, 785, 310, 51);
    private readonly BoxSheet _box;
    /// <summary>
    /// Half-alpha ink backdrop, hidden until OpenBox shows it together with the box sheet.
    /// </summary>
    private readonly ColorRect _boxDim = new() { Color = new Color(Ui.Palette.Ink, 0.5f), Visible = false };
    private PaRequest _scNext;
    private float _scAt;
    private readonly List<Control> _fadeable = new();
    private Tween _uiTw;
    private Phase _phase;
    private PaRequest _req, _next;
    private bool _hnr, _pitchout;
    private PitchType _ptype;
    private double _target;
    private PitchFlight _plan, _flight;
    private PitchRelease? _release;
    private ArcadeResult _res;
    private float _relAt = -1f, _liftAt = -1f;
    private bool _speedOnBoard;
    private float _pressAt = -1f, _contactAt = -1f, _aiPressAt = -1f, _takeAt = -1f;
    private bool _pitchCalled, _swingDone;
    private float _setT, _pickAt;
    private bool _setDone;
    private float _revealAt, _nextAt, _shownAt;
    private float _reviewAt = -1f, _openAt = -1f;
    private const float ReviewIn = 0.12f, ReviewHold = 0.9f, ReviewOut = 0.25f;
    /// <summary>
    /// One slot per base.
    /// </summary>
    private Player[] _basesAfter = new Player[3];
    private FieldPlay _field;
    private ArcadeResult _pendingRes;
    private PaRequest _beforeReq;
    private bool _playStarted;
    private int _liveAway, _liveHome, _liveOuts;
    private float _holdT;
    private readonly Dictionary<int, List<(string, int)>> _today = new();
    private readonly Dictionary<(int Bat, int Pit), (int H, int V)> _vs = new();
    private static readonly IReadOnlyList<(string, int)> NoAbs = Array.Empty<(string, int)>();
    private readonly DuelSetup _setup;
    private readonly bool _hot;
    private Seat? _defSeat, _offSeat;
    private Seat _fanSeat;
    private Node _cover;
    private int _aimKey = int.MinValue;
    private string _aimText = "";
    private static readonly Dictionary<int, string> AimTexts;
    private const float HbpHold = 0.35f;
    private PaOutcome? _lastOutcome;
    private bool _takePosed, _hbpShown;
    private float _hbpTrotIn;
    private readonly CrowdScheduler _crowd = new();
    private static readonly string[] QaArgs;
    private static readonly float? QaSwing;
    private static readonly bool LogSwing;
    private static readonly double? QaEdge;
    private static readonly (double sweet, double? miss)? QaMeter;
    private bool _qaSwung, _qaLocked;
    private const string CuadroText = "La bola ya está en el cuadro";
    private const float AimFine = 0.01f, AimHoldDelay = 0.15f, AimRamp = 0.3f, AimSlow = 0.15f, AimFast = 0.9f;
    private int _holdDir;
    private int _runDir = -1;
    private int _ctlShown = int.MinValue;
    private static readonly bool QaManualField;
    private static readonly string QaMfDir;
    private float _qaThrowAt = -1f;
    private readonly HashSet<string> _qaMfGot = new();
    private int _qaMfPlays, _qaMfOut, _qaMfIn;
    private float _qaMfRev = -1f;
    private string _qaMfPending;
    private float _qaMfAt;
    private float _lastProcess;
    private readonly bool[] _liveBases = new bool[3];
    private int _liveBaseMask = -1;
    private Task<int> _simRest;
    private long _simT0;
    private static readonly bool QaSimTrace;
    private MatchupCard _finalCard;
    private Button _finalBtn;
    private int _finalWarm;
    private HashSet<string> _faces;
    private int _logTotal;
    private static readonly string QaFichasDir;
    private bool _qaFichasStarted;
    private readonly SwingReadout _lect = new();
    private bool _lectFed, _lectContact;
    private float _lectAt = -1f;
    private const float LectIn = 0.14f, LectHold = 1.8f, LectOut = 0.25f;
    private int _lectWarm;
    private const float LectBottomMax = 780f;
    private static readonly Color Navy, Live, Ok;
    private const float FrameDelay = 0.15f, FieldFrameDelay = 0.1f;
    private float _netDelay = 0.15f;
    private int _netRunDir;
    private readonly NetDuel _net;
    public static bool AutoPick;
    public static double AutoPickScatterMs;
    public static bool AutoPickHbp;
    private static readonly Random AutoPickRng;
    public static double AutoSimRest;
    public static bool QaHold;
    private NetResult _netPending;
    private (NetPlayStart, float)? _netPendingPlay;
    private bool _netPlayDone, _netSpectate, _rivalLocked, _myLocked;
    private SwingInput? _netAi;
    private readonly List<FieldFrame> _netFrames = new();
    private int _netFrameIdx, _netEvFrames;
    private int _clockShown = -1;
    private float _netPlayAt, _netLastFrameAt;
    private PanelContainer _hud, _iaBanner, _hudTag;
    private static readonly Rect2 NetBarR;
    private Panel _hudDot;
    private Label _hudName, _hudSub, _hudTagText, _hudClock, _iaText, _iaClock, _hudPick, _iaPick;
    private Control _netLayer;
    private const float AliveEvery = 5f;
    private PauseMenu.AwayCard _awayCard;
    private double _awayEndsAt;
    private float _netAliveAt = -100f;
    private float _netPausedAt = -1f;
    private bool _netActDirty, _netWinHooked, _meDroppedSeen, _rivalDroppedSeen;
    private Window _netWin;
    private Label _iaTitle;
    private string _myAbbr = "";
    private string _rivalAbbr = "";
    private readonly List<Action> _netQueue = new();
    private int _netAutoN;
    private float _netHeardAt, _netBeatAt;
    private static readonly string QaNetHbpDir;
    private int _qaHbpSeq = -1;
    private int _qaHbpShot = -1;
    private PitchFlight _qaHbpFlight;
    private float _qaHbpT0;
    private bool _qaHbpReview, _qaHbpShotsDone;
    private static readonly string QaAwaySpec;
    private static readonly bool QaManualBot;
    private static readonly string QaMbDir;
    private static readonly float? QaFieldDelay;
    private int _qaMbPlays, _qaMbSeq, _qaMbDrawn, _qaMbStarve, _qaMbCtlLast;
    private int _qaMbLagCtl = -1;
    private int _qaMbShotPlays, _qaMbShot;
    private ulong _qaMbLagT0;
    private V2 _qaMbLagPos, _qaMbBall, _qaMbBallV;
    private double _qaMbBallT = -1d;
    private float _qaMbHeldAt = -1f;
    private float _qaMbStallAt = -1f;
    private float _qaMbStallMax;
    private bool _qaMbSwitched, _qaMbThrown, _qaMbProbed, _qaMbManual;
    private string _qaMbCtl = "";
    private static readonly List<double> QaMbLags;
    private PauseMenu _pause;
    private bool _leaving;
    private int _pauseKey = int.MinValue;
    private static readonly bool QaGame;
    private static readonly string QaFlow;
    private readonly HashSet<string> _qaFlowGot = new();
    private string _qaFlowPending;
    private float _qaFlowAt;
    private float _qaOut3At = -1f;
    private static readonly string QaShots;
    private static readonly string QaZone;
    private bool _qaGotStrike, _qaGotBall, _qaGotPit, _qaSweepDone;
    private PitchFlight _qaTraced;
    private float _qaErr;
    private int _qaHold;
    private readonly int[] _qaBat = new int[6];
    private readonly int[] _qaPit = new int[6];
    private readonly Dictionary<string, int> _qaKinds = new();
    private int _qaShotStep;
    private string _qaShotPending;
    private float _qaShotAt, _qaMark;
    public static bool QaSoakField;
    private static readonly string[] QaFlowShots;
    private static readonly PitchType[] QaRep;
    private static readonly string QaPitches;
    private static readonly double QaPitchAt;
    private int _qpI, _qpStage;
    private bool _qpBat, _qpRel;
    private string _qpPending;
    private float _qpAt;
    private static readonly BattedBall[] DoubleCandidates;
    private static readonly BattedBall[] ErrorCandidates;
    private static readonly string QaHrCut;
    private bool _qaHrCutBusy;
    private int _qaHrCutN;
    private static readonly string QaHbpDir;
    private static readonly string QaPossDir;
    private int _qaPossStep = -1;
    private int _qaPossWait;
    private Vector2 _qaPossAt;
    private float _qaHbpAt = -1f;
    private int _qaHbpN;
    private static readonly string QaLecDir;
    private bool _qaLecStarted;
    private PitchCall? _qaLecCall;
    private double? _qaLecMs;
    private int _qaLecDir;
    private static readonly string QaTecDir;
    private static readonly string[] QaSendCmd;
    private static readonly string[] QaThrowCmd;
    private string _qaCmd;
    private bool _qaTecStarted;
    private static readonly bool QaKeyLog;
    private static readonly string QaVenDir;
    internal static readonly bool NoVentana;
    private bool _qaVenStarted;
    private static readonly (string, BattedBall, int[], int)[] VentanaPlays;
    private float _repAt = -1f;
    private bool _repCamIn, _repVerdictDone, _repOutDone;
    private Action _repVerdict, _repAfter;
    private float _repWait;
    private bool _bugHr;
    private static readonly string QaBug;
    private bool _qaBugStarted;
    private SideChangeTicket _ticket;
    private PaRequest _scBefore;
    private bool _scSwapped;
    private int _halfKey = -1;
    private int _halfHits0, _halfErr0;
    private static readonly string QaScDir;
    private bool _qaScStarted;
    private const string ZoneHint = "Zona usada en el lanzamiento anterior";
    private const string ZoneMovedHint = "Zona usada en el lanzamiento anterior: el punto pasa a la zona de al lado.";
    private static readonly Dictionary<PitchType, string> TypeHints;
    private bool _slideHinted;
    private int _zoneMoveHints;
    private const int ZoneMoveHintsMax = 3;
    private static readonly string QaStreak;
    private int _qsStage, _qsTaps;
    private bool _qsBat, _qsPit, _qsDone;
    private float _qsMark, _qsAt;
    private float _qsBatAt = -1f;
    private float _qsTapAt = -1f;
    private string _qsPending;
    private static readonly bool QaNetStreak;
    private int _qnTurn;
    private BenchPanel _bench, _benchJ1, _benchJ2;
    private string _subNote;
    private int _benchTeamId;
    private readonly HashSet<string> _aiSubsLogged = new();
    public static string QaShot;

    /// <summary>
    /// Falls back to the career league when the setup has none; it can still be null, so the
    /// constructor checks it before building the GameIntro cover.
    /// </summary>
    private League League => _setup.League ?? GameState.Career?.League;

    /// <summary>
    /// Offline entry point; no NetDuel is passed, so _req comes from the LiveGame.
    /// </summary>
    public DuelScreen(Main main, LiveGame live, DuelSetup setup = null) : this(main, live, null, setup) { }

    /// <summary>
    /// Online entry point; the LiveGame is null, so _req, hot seat and the cover all follow the
    /// NetDuel path.
    /// </summary>
    public DuelScreen(Main main, NetDuel net, DuelSetup setup = null) : this(main, null, net, setup) { }

    /// <summary>
    /// Build order matters: children added later draw above earlier ones, so the stage sits under
    /// the HUD and the cover is added after the other layers and draws over them.
    /// </summary>
    private DuelScreen(Main main, LiveGame live, NetDuel net, DuelSetup setup)
    {
        _main = main;
        _live = live;
        _net = net;
        // With no setup given, the duel runs in daytime, is not a practice, and has no park
        // override or event.
        _setup = setup ?? new DuelSetup(null, null, Hour.Dia, false, null, null);
        _req = net?.Current ?? live.Current;
        // Hot seat needs a local game that asks for it; an online duel is always solo on this
        // machine.
        _hot = net == null && live.HotSeat;
        // The claimed faces are handed back by ReleaseFaces when the node leaves the tree.
        _faces = Art.BeginClaim(); // se suelta al salir
        // SeatKeys.Mode is static, so the exit handler below resets it to Solo and clears QaRun,
        // keeping hot-seat mode from leaking into later screens.
        SeatKeys.Mode = _hot ? SeatMode.HotSeat : SeatMode.Solo;
        TreeExiting += () => { SeatKeys.Mode = SeatMode.Solo; SeatKeys.QaRun = null; ReleaseFaces(); };
        SetAnchorsPreset(LayoutPreset.FullRect);
        _park.SetAnchorsPreset(LayoutPreset.FullRect); AddChild(_park);
        // Uses the setup's park when one is given, otherwise the home team's.
        _park.Prepare(_setup.Park ?? _req.Home, _req.Away, _req.Home, _setup.Hour, 8f);
        // When a ballpark play ends it calls OnPlayFinished, and events during the play go to
        // OnPlayEvent.
        _park.Finished += OnPlayFinished;
        _park.PlayEvent += OnPlayEvent;
        // The stage is added right after the park, so the overlay, swing readout and wipe draw
        // above the field but below the scorebug, card and controls.
        BuildStage();
        // The runner inset is created only when NoVentana is off; otherwise _inset stays null.
        if (!NoVentana) { _inset = new RunnerInset(_park); AddChild(_inset); }
        _bug = BuildScorebug(); PlaceAt(_bug, BugR);
        AddChild(_bug);
        // ax = 1 anchors the card to the right edge, so on screens wider than 1440 it moves with
        // that edge.
        _card = BuildCard(); PlaceAt(_card, CardR, 1f, 0f); AddChild(_card);
        BuildTicket();
        AddChild(_deck);
        AddChild(_strip);
        _deck.Pitch.Picked += PickIndex;
        _strip.Pressed += OnBench;
        // In hot seat, the controls and the bench strip are tinted with each seat's color.
        if (_hot) { var c1 = SeatColor(Seat.P1); var c2 = SeatColor(Seat.P2); _deck.SetHotSeat(c1, c2); _strip.SetPair(c1, c2); }
        // Added to _fadeable, so FadeUi dims it during a play like every other registered control.
        var tab = BuildBoxTab(); PlaceAt(tab, BoxTabR, 1f); AddChild(tab); _fadeable.Add(tab);
        AddChild(_meter);
        _meter.Released += OnReleased;
        _meter.EffortSet += OnEffortSet;
        // The meter takes its hold and fade times from the same constants as this screen's arming
        // and plan fade.
        _meter.Hold = ArmDelay;
        _meter.Fade = PlanFade;
        // Ignore lets clicks pass through the final layer to the controls underneath while it has
        // nothing to show.
        _finalLayer.SetAnchorsPreset(LayoutPreset.FullRect); _finalLayer.MouseFilter = MouseFilterEnum.Ignore; AddChild(_finalLayer);
        BuildFinal();
        // Stop keeps clicks from reaching the field while the box is open, and any mouse press on
        // the backdrop closes it.
        _boxDim.SetAnchorsPreset(LayoutPreset.FullRect); _boxDim.MouseFilter = MouseFilterEnum.Stop;
        _boxDim.GuiInput += e => { if (e is InputEventMouseButton m && m.Pressed) CloseBox(); };
        AddChild(_boxDim);
        _box = new BoxSheet(_req.Away, _req.Home);
        // The box is anchored to the horizontal center, so the offset is the reference X minus
        // half the 1440 width: 300 − 720 = −420 from the center.
        _box.AnchorLeft = _box.AnchorRight = 0.5f; _box.OffsetLeft = _box.OffsetRight = BoxR.Position.X - 720f;
        _box.OffsetTop = _box.OffsetBottom = BoxR.Position.Y;
        AddChild(_box);
        BuildBench();
        var park = _setup.Park ?? _req.Home;
        if (_net != null) { NetInit(); /* después del Prepare: el start ya sembró la visual del host */ }
        // The full GameIntro needs a known league and must not be skipped by QaSkip; otherwise a
        // DuelLoading cover is used, titled with the event name or "Partido rápido" in practice,
        // or with the matchday number.
        Node cover = !GameIntro.QaSkip && League != null
            ? new GameIntro(_park, park, _req, League, _net == null ? _live.Game : null,
                _setup.Practice, _net != null, null, _setup.Event)
            : new DuelLoading(_park, _setup.Practice ? _setup.Event ?? "Partido rápido" : $"Jornada {Jornada}",
                _req.Away, _req.Home, park.Ballpark, _setup.Hour, null);
        // Kept in _cover so CoverUp can tell whether it is still showing.
        AddChild(cover); _cover = cover;
        // The stage starts fully transparent and is hidden behind the cover until something fades
        // it in.
        _stage.Modulate = new Color(1, 1, 1, 0);
        // The online message names the rival director only against a human; otherwise it says the
        // opponent is the AI.
        Log(_net != null ? $"Juego en línea{(_net.VsHuman ? $" contra {_net.RivalDirector}" : " contra la IA")}. 30 s por turno." : "Juego en vivo.");
        // The first request loads only after every widget above exists, since loading fills the
        // scorebug, card and controls.
        LoadRequest(_req, false);
        BuildPause();
    }

    /// <summary>
    /// Turns a reference rectangle into anchors and offsets. The anchor fraction times the
    /// reference size (1440 wide, 900 tall) is subtracted from the position, so the rectangle lands
    /// in the same spot at reference resolution. For CardR with ax = 1, OffsetLeft = 24 − 1440 =
    /// −1416 and OffsetRight = −996. The minimum height never shrinks below what the control
    /// already asked for.
    /// </summary>
    private static void PlaceAt(Control c, Rect2 r, float ax = 0f, float ay = 0f)
    {
        c.AnchorLeft = c.AnchorRight = ax; c.AnchorTop = c.AnchorBottom = ay;
        c.OffsetLeft = r.Position.X - ax * 1440f; c.OffsetRight = c.OffsetLeft + r.Size.X;
        c.OffsetTop = r.Position.Y - ay * 900f; c.OffsetBottom = c.OffsetTop + r.Size.Y;
        c.CustomMinimumSize = new Vector2(r.Size.X, Math.Max(c.CustomMinimumSize.Y, r.Size.Y));
    }

    /// <summary>
    /// Unlike PlaceAt, this sets an absolute position and size with no anchoring, so the control
    /// does not follow the window edges.
    /// </summary>
    private static void Place(Control c, Rect2 r)
    {
        c.Position = r.Position;
        c.Size = new Vector2(r.Size.X, r.Size.Y);
        c.CustomMinimumSize = new Vector2(r.Size.X, Math.Max(c.CustomMinimumSize.Y, r.Size.Y));
    }

    /// <summary>
    /// The stage takes mouse input and sends it to OnStageInput. Its children stack as overlay,
    /// readout and then wipe, so the wipe banner covers both.
    /// </summary>
    private void BuildStage()
    {
        _stage.SetAnchorsPreset(LayoutPreset.FullRect);
        _stage.MouseFilter = MouseFilterEnum.Stop;
        _stage.GuiInput += OnStageInput;
        AddChild(_stage);
        _ov.Park = _park; _stage.AddChild(_ov);
        _stage.AddChild(_lect); // por encima de la jugada
        _wipe.SetAnchorsPreset(LayoutPreset.FullRect); _stage.AddChild(_wipe);
    }

    private Control BuildBoxTab()
    {
        // FocusMode None keeps keyboard focus off the button, so keys meant for the duel are not
        // taken by it.
        var b = new Button { Text = "BOX SCORE · TAB", FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        b.AddThemeFontOverride("font", Fonts.MonoSemi);
        b.AddThemeFontSizeOverride("font_size", 11);
        // All four button states share the same box style and differ only in color; disabled uses
        // half-alpha ink.
        foreach (var (state, bg) in new[] { ("normal", DuelArt.Ink), ("hover", DuelArt.Red), ("pressed", DuelArt.Red), ("disabled", new Color(DuelArt.Ink, 0.5f)) })
            b.AddThemeStyleboxOverride(state, ThemeFactory.BoxCached(bg, DuelArt.Ink, 0, 0, 10, 4, 0));
        foreach (var key in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_disabled_color" })
            b.AddThemeColorOverride(key, DuelArt.Cream);
        // Toggles the box; OpenBox still refuses outside the allowed phases.
        b.Pressed += () => { if (_box.Visible) CloseBox(); else OpenBox(); };
        return b;
    }

    /// <summary>
    /// The box is blocked only while a pitch or play is in motion, i.e. in any phase not listed.
    /// </summary>
    private bool BoxAllowed => _phase is Phase.Pick or Phase.Set or Phase.Reveal or Phase.Over or Phase.SideChange;
    private bool PrePitch => _phase is Phase.Pick or Phase.Set;
    /// <summary>
    /// During a side change the queued _scNext request is newest; otherwise the pending _next wins
    /// over the current _req.
    /// </summary>
    private PaRequest LatestReq => _phase == Phase.SideChange && _scNext != null ? _scNext : _next ?? _req;

    /// <summary>
    /// Refreshes the box before showing it, so it never opens with stale figures.
    /// </summary>
    private void OpenBox() { if (!BoxAllowed) return; _box.Refresh(LatestReq, League); _boxDim.Visible = _box.Visible = true; }
    private void CloseBox() => _boxDim.Visible = _box.Visible = false;
    private void RefreshBox() { if (_box.Visible) _box.Refresh(LatestReq, League); } // lo abierto se repinta solo

#region § FADE DE UI
    /// <summary>
    /// Any running fade is killed first so two tweens never fight over the same alpha. Each
    /// fadeable control tweens in parallel to 0.1 (away) or 1 over 0.4 s. Zone and review alphas
    /// drop to zero at once when fading away but are not raised here when coming back.
    /// </summary>
    private void FadeUi(bool away)
    {
        _uiTw?.Kill();
        _uiTw = CreateTween().SetParallel(true);
        foreach (var c in _fadeable) _uiTw.TweenProperty(c, "modulate:a", away ? 0.1d : 1d, 0.4);
        _card.SetAway(away);
        if (away) { _ov.ZoneAlpha = 0f; _ov.ReviewAlpha = 0f; } // sin cruz ni zonas fantasma
    }
#endregion

    /// <summary>
    /// True only while the cover node is still valid, not queued for deletion, still a child of
    /// this screen and, if it is a CanvasItem, visible.
    /// </summary>
    private bool CoverUp => _cover != null && IsInstanceValid(_cover) && !_cover.IsQueuedForDeletion()
        && _cover.GetParent() == this && (!(_cover is CanvasItem ci) || ci.Visible);
    private bool UserBatting => _req.UserBatting;
    /// <summary>
    /// In hot seat both sides are human, so the pitcher is human even when the user bats; in solo
    /// the user pitches only when not batting.
    /// </summary>
    private bool HumanPitches => _hot || !_req.UserBatting;
    private bool HumanBats => _req.UserBatting;
    /// <summary>
    /// In hot seat the offense chooses during Pick, while the pitcher picks; in solo the batter
    /// chooses during Set, before the computer pitches.
    /// </summary>
    private bool OffensePre => _phase == (_hot ? Phase.Pick : Phase.Set);
    /// <summary>
    /// P2 plays for the home team; any other seat plays for the away team.
    /// </summary>
    private Team SeatTeam(Seat s) => s == Seat.P2 ? _req.Home : _req.Away;
}
