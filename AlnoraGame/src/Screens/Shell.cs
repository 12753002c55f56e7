/*
 * Hosts the persistent game frame: a side navigation, a top status bar, a content column that
 * swaps screens, and a bottom bar of advance controls, all rebuilt from the career on every
 * navigation and refresh. Navigation builds the next screen through a ScreenStage in time-budgeted
 * slices on SceneTree.ProcessFrame, either off-view to the right or hidden in place, reveals it
 * once complete, and takes the replaced screens apart a slice per frame. Local advances run a
 * JornadaRun on a worker task; SimPoll feeds its finished days to a SimScene, refreshes the
 * screen, and one poll later handles why the run stopped. Online, the bar becomes ready and
 * commissioner controls, and league events refresh or keep the current screen and surface result
 * plates. Pending lineup edits are committed before navigation, saves and advances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using Alnora.Game.Perf;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// The persistent frame around every screen: top status bar, side navigation,
/// and a content column that swaps screens without recreating the shell.
/// </summary>
public partial class Shell : HBoxContainer
{
    /// <summary>
    /// Read through GameState on every access rather than cached, so the shell shows whatever
    /// career GameState holds; most members dereference it with ! and so need a loaded career.
    /// </summary>
    public Career? Career => GameState.Career;

    /// <summary>
    /// Host used to leave for the main menu, the online screen or a duel.
    /// </summary>
    readonly Main _main;
    readonly SideNav _side;
    /// <summary>
    /// Child 0 is the current screen, including one still being staged; replaced screens follow it
    /// until OnStageFrame removes them. CurrentLineup, CurrentScreen and the sim bar's screen
    /// checks all read child 0.
    /// </summary>
    readonly MarginContainer _content = new();
    /// <summary>
    /// Reused list handed to the side nav on every BuildNav.
    /// </summary>
    readonly List<SideNav.Entry> _navEntries = new();
    readonly HBoxContainer _top = new();
    readonly HBoxContainer _simBar = new();
    /// <summary>
    /// Resolved name of the last screen shown: Refresh re-shows it, ShowExtra records it as the
    /// return target, and the sim bar hides links to the screen already open.
    /// </summary>
    string _currentName = "Inicio";

    public Shell(Main main)
    {
        _main = main;
        // No gap, so the side nav and the column meet flush.
        AddThemeConstantOverride("separation", 0);

        // Offline the foot holds save and main-menu actions, online a single way back to the
        // online screen. Career! means the shell can only be built once GameState has a career.
        _side = new SideNav(Career!.UserTeam, Online is null
            ? new[]
            {
                new SideNav.FootAction("Guardar", () =>
                {
                    // Pending lineup edits are committed first so the save includes them.
                    CommitLineup(false);
                    GameState.Save();
                    Toast("Partida guardada");
                }, 82),
                new SideNav.FootAction("Menú principal", () =>
                {
                    // A leaving commit of the lineup before the shell is replaced.
                    LeaveLineup();
                    _main.ShowMenu();
                }),
            }
            : new[]
            {
                new SideNav.FootAction("‹ En línea", () =>
                {
                    LeaveLineup();
                    _main.ShowOnline();
                }),
            });
        // Every side-nav pick goes through Navigate, so it is dropped during a sim run and commits
        // the lineup first.
        _side.Selected += Navigate;
        AddChild(_side);

        // The column stacks the top bar, the content area and the fixed sim bar.
        var column = UiKit.Expand(UiKit.VBox(0));

        // Top status bar
        var bar = new PanelContainer();
        bar.AddThemeStyleboxOverride("panel", ThemeFactory.Box(Palette.Card, Palette.Ink, 0, 0, 20, 8));
        ((StyleBoxFlat)bar.GetThemeStylebox("panel")).BorderWidthBottom = 3;
        _top.AddThemeConstantOverride("separation", 18);
        bar.AddChild(_top);
        column.AddChild(bar);

        // Content
        _content.AddThemeConstantOverride("margin_left", 24);
        // StageAside and Unaside read these four margins back to size a staged screen to the exact
        // area it will occupy.
        _content.AddThemeConstantOverride("margin_right", 16);
        _content.AddThemeConstantOverride("margin_top", 14);
        _content.AddThemeConstantOverride("margin_bottom", 10);
        UiKit.Expand(_content);
        column.AddChild(_content);

        // Fixed sim bar
        var simPanel = new PanelContainer();
        var simStyle = ThemeFactory.Box(Palette.PaperDark, Palette.Ink, 0, 0, 20, 8);
        // Only the top edge of the sim bar is thickened, mirroring the top bar's bottom edge.
        simStyle.BorderWidthTop = 3;
        simPanel.AddThemeStyleboxOverride("panel", simStyle);
        _simBar.AddThemeConstantOverride("separation", 10);
        simPanel.AddChild(_simBar);
        column.AddChild(simPanel);

        AddChild(column);

        _side.Track(bar, simPanel);

        // League events are subscribed only in online mode and removed again in _ExitTree.
        if (Online is not null)
        {
            Online.Changed += OnLeagueChanged;
            Online.Notice += OnLeagueNotice;
        }

        // Fotos primero, jugadores durante el guardado posterior al partido.
        Portrait.PrimeAllMetaAsync();
        AddChild(new StaffWarm());

        CardOpen.Bind(this);
        // Online careers open on the league screen and offline ones on the home screen; CloseExtra
        // falls back to the same choice.
        Navigate(Online != null ? "Liga" : "Inicio");
        SeasonAwardsScreen.MaybeShowOnline(this);
    }

    static Alnora.Game.Online.OnlineLeague? Online => GameState.Online;
    public Main MainNode => _main;

    /// <summary>
    /// The ProcessFrame handler is a SceneTree signal, so it is removed explicitly or OnStageFrame
    /// would keep running for a shell that has left; the half-built stage is abandoned and pending
    /// teardown enumerators are dropped.
    /// </summary>
    public override void _ExitTree()
    {
        UnhookStage();
        _stage?.Abandon();
        _stage = null;
        _apart.Clear();
        CardOpen.Unbind(this);
        if (Online is not null)
        {
            Online.Changed -= OnLeagueChanged;
            Online.Notice -= OnLeagueNotice;
        }
    }

    void OnLeagueChanged()
    {
        // League events can arrive after the shell left the tree or after the career was cleared;
        // both are ignored.
        if (!IsInsideTree() || GameState.Career is null) return;

        // A pending result plate is taken from the league and shown before the screen itself is
        // handled.
        var plate = Online?.TakePlate();
        if (plate is not null)
        {
            // When the awards ceremony is due the plate folds straight into a top-bar chip, except
            // over the trade screen, where it opens in the corner instead.
            if (SeasonAwardsScreen.DueOnline(this)
                && !(_content.GetChildCount() > 0 && _content.GetChild(0) is TradeScreen))
                ShowOnlineChip(plate);   // En la portada: no se abre encima del trabajo
            else ShowOnlinePlate(plate);
        }

        // During the draft the draft screen stays in place and only the chrome is rebuilt on each
        // league update.
        if (_content.GetChildCount() > 0
            && _content.GetChild(0) is DraftScreen && Career!.State.Phase == SeasonPhase.Draft)
        {
            UpdateChrome();
            return;
        }
        // The trade screen refreshes in place and keeps the ticket being worked on instead of
        // being recreated.
        if (_content.GetChildCount() > 0 && _content.GetChild(0) is TradeScreen live)
        { UpdateChrome(); live.RefreshKeepingTicket(); return; }

        if (SeasonAwardsScreen.MaybeShowOnline(this)) return; // rebuild chain

        // If the recess step is showing and the phase has moved past Offseason, the ceremony is
        // closed and CloseExtra returns to the screen it replaced.
        if (_content.GetChildCount() > 0
            && _content.GetChild(0) is SeasonAwardsScreen awards)
        {
            // Premios sólo se refresca. La etapa del receso sigue durante toda la ceremonia.
            if (!awards.IsRecesoStep || Career!.State.Phase == SeasonPhase.Offseason)
                UpdateChrome();
            else
                CloseExtra();
            return;
        }

        // Every other screen is rebuilt from the new league state, carrying unsaved lineup work
        // across.
        Refresh();
    }

    /// <summary>
    /// Notices arriving while the shell is out of the tree are dropped.
    /// </summary>
    void OnLeagueNotice(string text)
    { if (IsInsideTree()) Alert("Liga en línea", text); }

    /// <summary>
    /// Name-to-factory table of the navigable screens. Its order is the side-nav order built in
    /// BuildNav, its first entry is Show's fallback for unknown names, and the names are the keys
    /// Navigate, OpenTrade and the sim bar pass around.
    /// </summary>
    static readonly (string Name, Func<Shell, Control> Make)[] Screens =
    {
        ("Inicio", s => new HomeScreen(s)),
        ("Liga", s => new LigaScreen(s)),
        ("Buzón", s => new InboxScreen(s)),
        ("Nómina", s => new RosterScreen(s)),
        ("Alineación", s => new LineupScreen(s)),
        ("Rotación", s => new RotationScreen(s)),
        ("Calendario", s => new CalendarScreen(s)),
        ("Tabla", s => new StandingsScreen(s)),
        ("Estadísticas", s => new StatsScreen(s)),
        ("Premios", s => new PremiosScreen(s)),
        ("Staff", StaffScreen.Make),
        ("Sub-23", s => new CanteraScreen(s)),
        ("Cambios", s => new TradeScreen(s)),
        ("Draft", s => new DraftScreen(s)),
        ("Historia", s => new HistoryScreen(s)),
    };

    /// <summary>
    /// Read once from the user command-line arguments. With --no-stage a screen is built in one
    /// unbounded step and replaced screens are removed without being taken apart.
    /// </summary>
    static readonly bool NoStage =
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--no-stage") >= 0;

    /// <summary>
    /// With --stage-hidden the next screen is built hidden inside the column instead of off-view to
    /// the right.
    /// </summary>
    static readonly bool StageHidden =
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--stage-hidden") >= 0;

    // QA: tiempos de la simulación en consola. No afecta al producto.
    static readonly bool QaSimTrace =
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--qa-sim") >= 0;

    /// <summary>
    /// Per-frame budgets in milliseconds: LeaveBudgetMs caps taking replaced screens apart,
    /// StageBudgetMs and HiddenBudgetMs cap building an off-view or in-place stage, and
    /// ShowWithinMs is how soon after a frame's start a finished stage may still be revealed in
    /// that frame.
    /// </summary>
    const double LeaveBudgetMs = 2;
    const double StageBudgetMs = 5;
    const double HiddenBudgetMs = 7;
    const double ShowWithinMs = 7;
    /// <summary>
    /// NavBudgetMs caps building inside the Show call itself; NavFrameMs is the target for the
    /// whole navigation frame, and the following frame gets only what is left of it.
    /// </summary>
    const double NavBudgetMs = 4;
    const double NavFrameMs = 12;

    /// <summary>
    /// Screen being built for the latest navigation; null when nothing is staging.
    /// </summary>
    ScreenStage? _stage;
    /// <summary>
    /// True while OnStageFrame is subscribed to SceneTree.ProcessFrame, so HookStage and
    /// UnhookStage never subscribe or remove twice.
    /// </summary>
    bool _stageHooked;
    /// <summary>
    /// Set while replaced screens still wait to be taken apart or removed.
    /// </summary>
    bool _dropLeaving;
    /// <summary>
    /// Whether the current stage sits off-view as a top-level node, which changes its budget and
    /// how it is revealed.
    /// </summary>
    bool _aside;
    /// <summary>
    /// Process frame and milliseconds spent in the last Show call, used to size the next frame's
    /// building budget.
    /// </summary>
    ulong _navFrame;
    double _navMs;
    /// <summary>
    /// Screens already replaced but not yet removed from the column.
    /// </summary>
    readonly List<Node> _leaving = new();
    /// <summary>
    /// Teardown enumerator per replaced screen, kept so taking a large screen apart resumes across
    /// frames.
    /// </summary>
    readonly Dictionary<Node, IEnumerator<bool>> _apart = new();

    public bool Staging => _stage != null;

    /// <summary>
    /// Requests made during a run are dropped, not queued; otherwise the lineup gets a leaving
    /// commit before the screen changes.
    /// </summary>
    public void Navigate(string name)
    {
        if (SimBusy) return; // the run owns the nav until it resolves
        LeaveLineup();
        Show(name);
    }

    void Show(string name)
    {
        // A name not in the table yields the default tuple, whose factory is null; the current
        // extra screen's factory is tried next, and failing both the first table entry is shown
        // and recorded as current.
        var (_, make) = Screens.FirstOrDefault(s => s.Name == name);
        if (make is null && name == _extraName && _extraMake is not null)
            (name, make) = (name, _extraMake);
        if (make is null) (name, make) = Screens[0];
        _currentName = name;
        var t0 = Stopwatch.GetTimestamp();

        // Converts a Stopwatch tick difference to milliseconds for the perf probe.
        double Ms(long a, long b) => (b - a) * 1000.0 / Stopwatch.Frequency;

        // A stage still building from the previous navigation is dropped outright.
        if (_stage is not null)
        { _stage.Abandon(); _content.RemoveChild(_stage.Screen); NodeReaper.Bury(_stage.Screen); _stage = null; }

        var t5 = Stopwatch.GetTimestamp();
        // The factory runs synchronously here; ScreenStage then steps the new screen to completion
        // under the budgets and reports its piece count to the perf probe.
        var screen = make(this);
        var t6 = Stopwatch.GetTimestamp();

        // The screens already in the column leave: paused now, taken apart frame by frame.
        foreach (var n in _content.GetChildren())
            if (n is Node node && !_leaving.Contains(node))
            {
                // Replaced screens stop processing at once but stay in the column until the new
                // one is revealed; the Contains check keeps a screen already leaving from being
                // listed twice.
                node.ProcessMode = ProcessModeEnum.Disabled;
                _leaving.Add(node);
            }

        var stage = new ScreenStage(screen);

        // Build the next screen beside the current one, then swap once it is complete.
        _aside = !NoStage && !StageHidden && _content.Size.X > 0;
        if (_aside) StageAside(screen);

        // The new screen is hidden and paused but becomes child 0 right away, so the chrome
        // rebuilt next already treats it as the current screen.
        screen.Visible = false;
        screen.ProcessMode = ProcessModeEnum.Disabled;
        _content.AddChild(screen);
        _content.MoveChild(screen, 0);
        _stage = stage;
        var t7 = Stopwatch.GetTimestamp();
        // Chrome must follow the child-0 swap, because the sim bar chooses its contents from the
        // screen at child 0.
        BuildNav(); BuildTop(); BuildSimBar();
        var t8 = Stopwatch.GetTimestamp();
        // The budget counts from the start of Show, so time spent in the factory and the chrome is
        // already deducted from it.
        StepStage(t0, NavBudgetMs);

        // Recorded for OnStageFrame, which gives the following frame only what remains of
        // NavFrameMs.
        _navFrame = Engine.GetProcessFrames();
        _navMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;

        if (PerfProbe.Active)
        {
            PerfProbe.Cost("nav.clear", Ms(t0, t5));
            PerfProbe.Cost("nav.make", Ms(t5, t6));
            PerfProbe.Cost("nav.add", Ms(t6, t7));
            PerfProbe.Cost("nav.chrome", Ms(t7, t8));
            PerfProbe.Cost("nav.pieces", stage.Pieces);
        }
    }

    // Fuera de la vista, a la derecha del área de contenido, como nodo de nivel superior.
    void StageAside(Control screen)
    {
        // Content margins in the order left, right, top, bottom.
        var m = new[]
        {
            _content.GetThemeConstant("margin_left"), _content.GetThemeConstant("margin_right"),
            _content.GetThemeConstant("margin_top"), _content.GetThemeConstant("margin_bottom"),
        };
        var rect = _content.GetGlobalRect();
        screen.TopLevel = true;
        // Placed past the content's right edge plus a full viewport width, so it draws off-screen:
        // a content rect ending at x 1600 in a 1920-wide viewport puts it at x 3584, level with
        // the content top plus the top margin.
        screen.Position = new Vector2(rect.End.X + 64 + GetViewportRect().Size.X, rect.Position.Y + m[2]);
        // Sized to the content rect less its margins, so its layout while building matches the
        // size it will have in the column.
        screen.Size = new Vector2(rect.Size.X - m[0] - m[1], rect.Size.Y - m[2] - m[3]);
    }

    /// <summary>
    /// Undoes StageAside: back under the container at the margin offset, sized to the content area,
    /// with a queued sort so the container lays it out again.
    /// </summary>
    void Unaside(Control screen)
    {
        var m = new[]
        {
            _content.GetThemeConstant("margin_left"), _content.GetThemeConstant("margin_right"),
            _content.GetThemeConstant("margin_top"), _content.GetThemeConstant("margin_bottom"),
        };
        var size = _content.Size;
        screen.TopLevel = false;
        screen.Position = new Vector2(m[0], m[2]);
        screen.Size = new Vector2(size.X - m[0] - m[1], size.Y - m[2] - m[3]);
        _content.QueueSort();
    }

    /// <summary>Step the active stage under a cost-ceiling budget.</summary>
    void StepStage(long frameStart, double budgetMs)
    {
        if (_stage is null) return;
        var rate = Stopwatch.Frequency;
        var now = Stopwatch.GetTimestamp();
        // Step receives a timestamp deadline. NoStage gives no limit; otherwise the deadline is
        // frameStart plus the budget but never earlier than now, e.g. 4 ms on a 10 MHz stopwatch
        // is frameStart plus 40000 ticks.
        bool complete = _stage.Step(NoStage ? long.MaxValue
            : Math.Max(now, frameStart + (long)(budgetMs * rate / 1000)));
        if (PerfProbe.Active)
            PerfProbe.Cost("nav.attach", Stopwatch.GetElapsedTime(now).TotalMilliseconds);
        // A finished stage is revealed now only with NoStage, when it is off-view and already
        // visible so it has drawn once, or while the frame is within ShowWithinMs of its start (&&
        // binds tighter than ||). Otherwise the ProcessFrame handler is hooked to reveal it, or
        // keep building it, on a later frame.
        if (complete && (NoStage
            || (_aside && _stage.Screen.Visible || Stopwatch.GetTimestamp() - frameStart < (long)(ShowWithinMs * rate / 1000))))
            RevealStage();
        else
            HookStage();
    }

    // Runs every process frame while a stage is building or old screens are leaving.
    void OnStageFrame()
    {
        // Vigila cada frame; corta sólo con presupuesto.
        if (_dropLeaving)
        {
            // Cleared first and set again by any screen that runs out of budget, so the teardown
            // stays scheduled until every replaced screen is gone.
            _dropLeaving = false;
            var tLeave = Stopwatch.GetTimestamp();
            // One deadline shared by all replaced screens in this frame.
            var deadline = tLeave + (long)(LeaveBudgetMs * Stopwatch.Frequency / 1000.0);
            // Walks backwards so RemoveAt does not shift entries still to visit.
            for (int i = _leaving.Count - 1; i >= 0; i--)
            {
                var n = _leaving[i];
                if (GodotObject.IsInstanceValid(n) && n is CanvasItem { Visible: true })
                    continue; // a later navigation brought it back; it is current again

                if (GodotObject.IsInstanceValid(n) && n.GetParent() == _content)
                {
                    if (!NoStage)
                    {
                        // The enumerator is created on first visit and kept in _apart, so each
                        // frame resumes where the last one stopped.
                        if (!_apart.TryGetValue(n, out var it))
                            _apart[n] = it = ScreenStage.TakeApart(n).GetEnumerator();
                        bool remaining = true;
                        // Steps until the screen is fully taken apart or the shared deadline
                        // passes; once it has passed, later screens get no steps this frame.
                        while (remaining && Stopwatch.GetTimestamp() < deadline)
                            remaining = it.MoveNext();
                        // Unfinished: it stays listed and flags another pass next frame.
                        if (remaining) { _dropLeaving = true; continue; }
                        _apart.Remove(n);
                    }
                    // Only a fully dismantled screen, or any screen under NoStage, is detached and
                    // handed to NodeReaper.
                    _content.RemoveChild(n);
                    NodeReaper.Bury(n);
                }
                // Screens already freed or moved out of the column are simply forgotten.
                _apart.Remove(n);
                _leaving.RemoveAt(i);
            }
            if (PerfProbe.Active)
                PerfProbe.Cost("nav.leave", Stopwatch.GetElapsedTime(tLeave).TotalMilliseconds);
        }

        // An off-view stage that is still hidden is not stepped: it turns visible from the second
        // frame after navigation and is stepped again from the frame after that, so it has drawn
        // off-screen before the swap.
        if (_stage is not null && _aside && !_stage.Screen.Visible)
        {
            // Fuera de vista: se hace visible un frame después de navegar para que llegue a dibujarse.
            if (Engine.GetProcessFrames() > _navFrame + 1)
                _stage.Screen.Visible = true;
        }
        else if (_stage is not null)
        {
            // The navigation frame and the one after it share NavFrameMs: 9 ms spent in Show
            // leaves 3 ms, 15 ms is clamped up to 1 ms, and 2 ms would leave 10 but is capped at 5
            // off-view or 7 in place.
            var budget = _aside ? StageBudgetMs : HiddenBudgetMs;
            if (Engine.GetProcessFrames() <= _navFrame + 1)
                budget = Math.Clamp(NavFrameMs - _navMs, 1, budget);
            StepStage(Stopwatch.GetTimestamp(), budget);
        }
        // The handler unsubscribes itself once nothing is staging and nothing is left to take
        // apart.
        if (_stage is null && !_dropLeaving) UnhookStage();
    }

    void RevealStage()
    {
        // _stage is cleared before the swap, so Staging reports false and OnStageFrame treats
        // building as done.
        var stage = _stage;
        _stage = null;

        // Replaced screens are hidden rather than removed; their teardown runs over later frames.
        foreach (var n in _leaving)
            if (GodotObject.IsInstanceValid(n) && n is CanvasItem c) c.Visible = false;

        var tReveal = Stopwatch.GetTimestamp();
        // An off-view stage is pulled back into the column before it is shown and unpaused.
        if (_aside) Unaside(stage!.Screen);
        stage!.Screen.Visible = true;
        stage.Screen.ProcessMode = ProcessModeEnum.Inherit;
        if (PerfProbe.Active)
            PerfProbe.Cost("nav.reveal", Stopwatch.GetElapsedTime(tReveal).TotalMilliseconds);

        if (_leaving.Count > 0)
        {
            _dropLeaving = true;   // se deshacen una a una mientras la nueva pieza ya reparte
            HookStage();
        }
    }

    /// <summary>
    /// Subscribes at most once, and only when the main loop is a SceneTree.
    /// </summary>
    void HookStage()
    {
        if (_stageHooked || Engine.GetMainLoop() is not SceneTree tree) return;
        _stageHooked = true;
        tree.ProcessFrame += OnStageFrame;
    }

    /// <summary>
    /// Does nothing when not subscribed.
    /// </summary>
    void UnhookStage()
    {
        if (!_stageHooked || Engine.GetMainLoop() is not SceneTree tree) return;
        _stageHooked = false;
        tree.ProcessFrame -= OnStageFrame;
    }

    /// <summary>
    /// Name and factory of the one screen outside the Screens table that Show may resolve, plus the
    /// name to return to when it closes.
    /// </summary>
    string? _extraName;
    string? _extraReturn;
    Func<Shell, Control>? _extraMake;

    /// <summary>Full-area screen (e.g. a review) outside the navigation rota; hands
    /// focus back to whatever was current when it closes.</summary>
    public void ShowExtra(string name, Func<Shell, Control> make)
    {
        LeaveLineup();
        // The return target survives reopening from the extra screen itself: from "Tabla",
        // ShowExtra("Review") records "Tabla", and a second ShowExtra("Review") while it is
        // current keeps it.
        if (_currentName != name) _extraReturn = _currentName;
        _extraName = name;
        _extraMake = make;
        Show(name);
    }

    public void CloseExtra()
    {
        // Falls back to the league or home screen when no return target was recorded; the extra
        // fields are cleared before Navigate so Show stops resolving the extra name.
        var back = _extraReturn ?? (Online != null ? "Liga" : "Inicio");
        _extraName = null;
        _extraMake = null;
        _extraReturn = null;
        Navigate(back);
    }

    /// <summary>Advance the receso: the next owed step, else the next full cycle.</summary>
    public void ContinueReceso()
    {
        // The extra screen is dropped first; if a staff step is owed it opens and nothing else
        // happens.
        _extraName = null;
        _extraMake = null;
        _extraReturn = null;
        if (StaffStepScreen.OpenStep(this)) return;

        var league = Online;
        // Online, the shell moves to the league screen and only the commissioner asks the league
        // to advance the phase.
        if (league != null)
        {
            Navigate("Liga");
            if (league.Commissioner)
                SimIfAsync(() => league.Advance(AdvanceStep.Fase));
            return;
        }

        // Offline the offseason is processed in one go, the view moves to the draft, and the
        // hall-of-fame card opens for the season number read after processing.
        Sim(c => c.ProcessOffseason(), goTo: "Draft");
        HallOfFameClassCard.Open(this, Career!, Career!.State.SeasonNumber);
    }

    public void Refresh()
    {
        // Una pulsación de Cambiar no espera al desmontaje.
        var keep = CurrentLineup?.Unsaved;
        // Show does not commit the lineup, so unsaved edits are read before the rebuild and handed
        // to the new LineupScreen, which is child 0 as soon as Show returns even while still
        // staging.
        Show(_currentName);
        if (keep != null) CurrentLineup?.KeepWork(keep);
    }

    /// <summary>
    /// Only the screen at child 0 counts, so a lineup screen that is leaving is never committed.
    /// </summary>
    LineupScreen? CurrentLineup => _content.GetChildCount() <= 0 ? null
        : _content.GetChild(0) as LineupScreen;

    /// <summary>
    /// With no lineup screen there is nothing to commit and the result is true; a false result
    /// stops every sim and advance path that checks it.
    /// </summary>
    bool CommitLineup(bool leaving) => CurrentLineup?.Commit(leaving) ?? true;
    public void LeaveLineup() => CommitLineup(true);

    /// <summary>Aviso de alineación inválida en la barra; mientras lo hay, los botones
    /// de avanzar quedan deshabilitados.</summary>
    Label? _lineupLock;

    /// <summary>
    /// Does nothing unless BuildSimBar created the warning label for a lineup screen. Each
    /// registered advance button is disabled while a problem exists, and otherwise re-enabled
    /// unless it was marked "off" when created.
    /// </summary>
    public void LineupLock(string? problem)
    {
        if (_lineupLock is not { } lbl || !GodotObject.IsInstanceValid(lbl)) return;
        lbl.Visible = problem != null;
        lbl.TooltipText = problem ?? "";
        foreach (var b in _simActions)
            if (GodotObject.IsInstanceValid(b))
                b.Disabled = problem != null || b.HasMeta("off");
    }

    // The advance controls add themselves here so LineupLock can grey them as one.
    readonly List<Button> _simActions = new();

    void SimIf(Action run)
    {
        if (CommitLineup(false)) run();
    }

    /// <summary>
    /// Once the lineup is committed, also waits for GameState.Sent before making the online call.
    /// </summary>
    async Task SimIfAsync(Func<Task> run)
    {
        if (!CommitLineup(false)) return;
        await GameState.Sent;
        await run();
    }

    public bool PerfFocusFirstNav() => _side.FocusFirst();

    /// <summary>Screen currently in the content column (keyboard-audit access).</summary>
    public Control? CurrentScreen =>
        _content.GetChildCount() > 0 ? (Control)_content.GetChild(0) : null;
    /// <summary>The side navigation, for mouse-free walkthroughs (keyboard audit).</summary>
    public SideNav Nav => _side;
    public void SetNavLocked(bool locked) => _side.SetLocked(locked);

    Button SimAction(Button b)
    {
        if (b.Disabled) b.SetMeta("off", true); // stays greyed when the lock lifts
        // Disabled must already be set when the button is wrapped; a Disabled set afterwards is
        // not remembered and LineupLock may re-enable it.
        _simActions.Add(b);
        return b;
    }

    void BuildNav()
    {
        // Badges come from the user team's unread news and the open trade offers; the league badge
        // reads ready GMs over members, e.g. "3/8".
        var me = Career!.State.UserTeamId;
        var unread = Career.NewsFor(me).Count(n => !n.IsReadBy(me));
        var pendingTrades = Career.OpenOffers.Count();

        _navEntries.Clear();
        foreach (var (name, _) in Screens)
        {
            // The draft entry exists only in the draft phase and the league entry only online.
            if (name == "Draft" && Career.State.Phase != SeasonPhase.Draft) continue;
            if (name == "Liga" && Online == null) continue;
            var badge = name == "Liga" ? $"{Online!.ReadyCount}/{Online.Detail.Members.Count}"
                : name == "Buzón" && unread > 0 ? unread.ToString()
                : name == "Cambios" && pendingTrades > 0 ? pendingTrades.ToString() : null;
            // During the playoffs the standings entry is labelled "Postemporada" but keeps "Tabla"
            // as its key.
            var label = name == "Tabla" && Career.State.Phase == SeasonPhase.Playoffs
                ? "Postemporada" : name;
            _navEntries.Add(new SideNav.Entry(name, label, SideNav.GroupOf(name), badge));
        }

        _side.SetEntries(_navEntries);
        // Highlights _currentName, which Show has already set for the screen being built.
        _side.SetActive(_currentName);
    }

    void BuildTop()
    {
        // Rebuilt from scratch on each call; First throws if the user team has no standings row.
        UiKit.ClearChildren(_top);
        var team = Career!.UserTeam;
        var row = Career.AllStandings().First(r => r.Team.Id == team.Id);

        _top.AddChild(UiKit.Label(team.Province.ToUpperInvariant(), 30, Palette.Ink, font: Fonts.Display));
        _top.AddChild(UiKit.Label($"{row.W}-{row.L}", 26, Palette.Red, font: Fonts.Display));

        var zone = team.Zone == Zone.Occidental ? "OCCIDENTAL" : "ORIENTAL";
        // The zone rank appears only once the team has played a game.
        if (row.W + row.L > 0)
            _top.AddChild(UiKit.Label(
                $"{Fmt.Ordinal(row.Rank).ToUpperInvariant()} {zone}", 20, Palette.InkSoft,
                font: Fonts.DisplayBold));

        _top.AddChild(UiKit.Spacer());
        _top.AddChild(UiKit.Label(
            $"{Career.State.SeasonNumber} SERIE NACIONAL · {Career.PhaseLabel.ToUpperInvariant()}",
            17, Palette.InkSoft, font: Fonts.DisplayBold));

        var s = Career.State;
        // Playoff jornadas continue the count after 90, so jornada 93 reads "J3".
        var jornada = s.Phase switch
        {
            SeasonPhase.Regular => $"JORNADA {s.Jornada} / 90",
            SeasonPhase.Playoffs => $"POSTEMPORADA · J{s.Jornada - 90}",
            SeasonPhase.Offseason => "FIN DE TEMPORADA",
            SeasonPhase.Draft => "RECESO",
            _ => "PRETEMPORADA",
        };
        var phasePill = new PanelContainer();
        phasePill.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Palette.Ink, null, 0, 4, 12, 5));
        phasePill.AddChild(UiKit.Label(jornada, 16, Palette.OnInk, font: Fonts.DisplayBold));
        _top.AddChild(Help.WithHelp(phasePill, "jornadas"));

        // The online summary chip goes in last, once the rest of the row exists.
        SimHeader();
    }

    /// <summary>Rebuild nav, top bar and sim bar after a state change.</summary>
    public void UpdateChrome()
    {
        BuildNav();
        BuildTop();
        BuildSimBar();
    }

    /// <summary>Roster inválido: lo anuncia en la barra y devuelve true para bloquear el avance.</summary>
    bool RosterLock()
    {
        // The first issue is shown and the rest counted: three issues read "... (+2)", and the
        // tooltip lists all of them.
        var issues = Career!.RosterIssues;
        if (issues.Count == 0) return false;
        var lbl = UiKit.Label("Arregla tu roster: " + issues[0] + (issues.Count > 1 ? $" (+{issues.Count - 1})" : ""),
            16, Palette.Red, font: Fonts.BodySemi);
        lbl.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        lbl.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        lbl.TooltipText = string.Join("\n", issues);
        _simBar.AddChild(lbl);
        // No link to Cambios when the trade screen is already open.
        if (_currentName != "Cambios")
            _simBar.AddChild(UiKit.Button("Ir a Cambios", () => Navigate("Cambios")));
        // A disabled advance button with a no-op action keeps the bar's shape; returning true
        // tells the caller to add nothing else.
        var adv = Help.WithHelp(
            UiKit.PrimaryButton(Career.State.Phase == SeasonPhase.Preseason ? "Iniciar temporada" : "Avanzar jornada", () => { }),
            "roster");
        adv.Disabled = true;
        _simBar.AddChild(adv);
        return true;
    }

    /// <summary>Open the trade workbench asking for a player.</summary>
    public void OpenTrade(int? teamId, int playerId)
    {
        // An open trade screen is asked directly; otherwise the request is parked for
        // TakeTradePreset, which hands it over once and clears it. During a run Navigate drops the
        // request and the preset stays parked.
        if (_content.GetChildCount() > 0 && _content.GetChild(0) is TradeScreen t)
        { t.Ask(teamId, playerId); return; }
        _tradePreset = (teamId, playerId);
        Navigate("Cambios");
    }

    public (int? TeamId, int? PlayerId)? TakeTradePreset()
    { var p = _tradePreset; _tradePreset = null; return p; }

    (int? TeamId, int? PlayerId)? _tradePreset;

    void BuildSimBar()
    {
        // Each rebuild starts from an empty bar and an empty list of advance buttons, so
        // LineupLock only touches current buttons.
        UiKit.ClearChildren(_simBar);
        _simActions.Clear();
        _lineupLock = null;
        // The lineup warning exists only under a lineup screen and starts hidden.
        if (CurrentLineup != null)
        {
            _lineupLock = UiKit.Label("Arregla la alineación", 16, Palette.Red,
                font: Fonts.BodySemi);
            _lineupLock.MouseFilter = MouseFilterEnum.Stop;
            _lineupLock.Visible = false;
            _simBar.AddChild(_lineupLock);
        }
        FillSimBar();
        // Applied after filling, so the lock covers every button just added.
        LineupLock(CurrentLineup?.Problem);
    }

    void FillSimBar()
    {
        // Screens that drive their own flow fill the bar themselves, checked in this order: the
        // awards ceremony, a staff step that asks to, and the All-Star screen.
        if (_content.GetChildCount() > 0
            && _content.GetChild(0) is SeasonAwardsScreen awards)
        { awards.FillSimBar(_simBar); return; }
        if (_content.GetChildCount() > 0
            && _content.GetChild(0) is StaffStepScreen step && step.FillsSimBar)
        { step.FillSimBar(_simBar); return; }
        if (_content.GetChildCount() > 0
            && _content.GetChild(0) is AllStarScreen asr)
        { asr.FillSimBar(_simBar); return; }

        // Online league mode takes over play: one shared clock instead of local sims
        if (Online is not null) { OnlineSimBar(Online); return; }

        var phase = Career!.State.Phase;
        // Roster problems block advancing here only in the regular season and playoffs; preseason
        // checks them itself below.
        if ((phase == SeasonPhase.Regular || phase == SeasonPhase.Playoffs)
            && RosterLock()) return;

        switch (phase)
        {
            case SeasonPhase.Regular:
                // At the All-Star break the usual advance buttons give way to viewing, simulating
                // or playing that game.
                if (Career.AllStarBreak)
                {
                    var lbl = UiKit.Label(
                       $"Juego de Estrellas tras la J{Career.PendingAllStar!.Jornada}: juégalo o simúlalo antes de la próxima jornada.",
                        16, Palette.Ink, font: Fonts.BodySemi);
                    lbl.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
                    lbl.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                    // En pantallas estrechas el texto se recorta para que quepan los botones.
                    lbl.ClipText = true;
                    lbl.CustomMinimumSize = new Vector2(40, 0);
                    lbl.TooltipText = lbl.Text;
                    _simBar.AddChild(lbl);
                    _simBar.AddChild(UiKit.Button("Ver convocados", () => AllStarScreen.Open(this, false)));
                    _simBar.AddChild(SimAction(UiKit.Button("Simular", () => SimIf(() => AllStarScreen.Simulate(this, null)))));
                    _simBar.AddChild(SimAction(UiKit.PrimaryButton("Jugar Juego de Estrellas", () => SimIf(() => AllStarScreen.Play(this)))));
                    break;
                }
                // The play button appears only when the user's team has a game today.
                var today = Career.UserGameToday();
                if (today != null)
                    _simBar.AddChild(SimAction(UiKit.PrimaryButton("Jugar mi juego",
                        () => SimIf(() => _main.ShowDuel(today)))));
                _simBar.AddChild(SimAction(UiKit.Button("Avanzar jornada", () => Advance(1))));
                var left = Career.JornadasLeftInSeries;
                // The jornadas left in the series are read when the bar is built and fixed into
                // the button.
                _simBar.AddChild(SimAction(UiKit.Button($"Avanzar serie ({left})", () => Advance(left))));
                _simBar.AddChild(SimAction(UiKit.Button("Avanzar 6 jornadas", () => Advance(6))));
                // 999 stands for the end of the phase: TabFor names the run by it and AfterRun
                // does not report an early stop for it.
                _simBar.AddChild(SimAction(UiKit.PrimaryButton("Hasta fin de serie regular", () => Advance(999))));
                _simBar.AddChild(UiKit.Spacer());
                _simBar.AddChild(UiKit.Mono(
                    $"{Career.RegularJornadasLeft} jornadas restantes", 13));
                break;

            case SeasonPhase.Playoffs:
                var pToday = Career.UserGameToday();
                if (pToday != null)
                    _simBar.AddChild(SimAction(UiKit.PrimaryButton("Jugar mi juego",
                        () => SimIf(() => _main.ShowDuel(pToday)))));
                _simBar.AddChild(SimAction(UiKit.Button("Avanzar juego", () => Advance(1))));
                // Up to seven games, stopping earlier once SeriesDone's predicate holds.
                _simBar.AddChild(SimAction(UiKit.Button("Hasta fin de serie", () => Advance(7, SeriesDone()))));
                _simBar.AddChild(SimAction(UiKit.PrimaryButton("Hasta fin de postemporada", () => Advance(999))));
                _simBar.AddChild(UiKit.Spacer());
                // Game number is games played plus one: a series at 2-1 shows "juego 4 de 7".
                var mine = Career.State.Series.FirstOrDefault(s => !s.Done && s.Involves(Career.State.UserTeamId));
                if (mine != null)
                    _simBar.AddChild(UiKit.Mono(
                        $"{mine.RoundName} · juego {mine.HighWins + mine.LowWins + 1} de 7", 13));
                break;

            case SeasonPhase.Offseason:
                _simBar.AddChild(UiKit.Label(
                    "La temporada terminó. Los premios están en Premios; el cuadro de honor abre el receso.",
                    16, Palette.Ink, font: Fonts.BodySemi));
                _simBar.AddChild(UiKit.Spacer());
                // Processing the recess opens the awards ceremony rather than running the
                // offseason directly.
                _simBar.AddChild(SimAction(UiKit.PrimaryButton("Procesar receso", () => SimIf(() => SeasonAwardsScreen.OpenReceso(this)))));
                break;

            case SeasonPhase.Draft:
            {
                // On the draft screen the bar belongs to that screen.
                if (_content.GetChildCount() > 0
                    && _content.GetChild(0) is DraftScreen draft)
                { draft.FillSimBar(_simBar); break; }
                _simBar.AddChild(UiKit.Label(
                    $"Draft de novatos: {Career.State.Draft?.Order.Count ?? 0} picks en 3 rondas.",
                    16, Palette.Ink, font: Fonts.BodySemi));
                _simBar.AddChild(UiKit.Spacer());
                _simBar.AddChild(UiKit.PrimaryButton("Ir al draft",
                    () => Navigate("Draft")));
                break;
            }

            case SeasonPhase.Preseason:
                // Excess over the Sub-23 limit of 15 blocks the season start: an excess of 2 reads
                // "17/15 · libera 2".
                var excess = Career.Sub23Excess;
                if (excess > 0)
                {
                    var lbl = Help.WithHelp(UiKit.Label(
                        $"Sub-23: {15 + excess}/15 · libera {excess} antes de iniciar la temporada.",
                        16, Palette.Red, font: Fonts.BodySemi), "sub23_exceso");
                    _simBar.AddChild(lbl);
                    _simBar.AddChild(UiKit.Spacer());
                    if (_currentName != "Sub-23")
                        _simBar.AddChild(UiKit.Button("Ir al Sub-23", () => Navigate("Sub-23")));
                    var start = UiKit.PrimaryButton("Iniciar temporada", () => { });
                    start.Disabled = true;
                    _simBar.AddChild(start);
                }
                else if (!RosterLock())
                {
                    _simBar.AddChild(UiKit.Label(
                        "Pretemporada: decide quién sube del Sub-23, fija alineación y rotación.",
                        16, Palette.Ink, font: Fonts.BodySemi));
                    _simBar.AddChild(UiKit.Spacer());
                    // Starting the season runs locally through Sim and lands on the home screen.
                    _simBar.AddChild(SimAction(UiKit.PrimaryButton("Iniciar temporada",
                        () => Sim(c => c.StartSeason(), goTo: "Inicio"))));
                }
                break;

            default:
                _simBar.AddChild(UiKit.Spacer());
                break;
        }
    }

    /// <summary>Online league bar: I play my own pace; only the commissioner advances it.</summary>
    void OnlineSimBar(Alnora.Game.Online.OnlineLeague league)
    {
        // Once ready, a plain button withdraws readiness; before that it is an advance action, so
        // a lineup problem disables it and the lineup is committed before readiness is sent.
        var me = league.Me;
        var ready = me?.Ready == true;
        var readyBtn = ready
            ? UiKit.Button("Listo ✓", () => league.SetReady(false))
            : SimAction(UiKit.PrimaryButton("Marcar listo", () =>
                SimIfAsync(() => league.SetReady(true))));
        if (ready) readyBtn.AddThemeColorOverride("font_color", Palette.Green);
        _simBar.AddChild(Help.WithHelp(readyBtn, "listo"));

        // ─── legibility: say what's missing / where the clock stands ───
        var phase = Career!.State.Phase;
        var issues = Career.IssuesOf(league.TeamId);
        var clock = phase == SeasonPhase.Draft ? league.DraftClock : null;
        // Status text by priority: roster issues of this team, then in the draft either the size
        // of the user's preference list before a live clock exists or the live clock, else the
        // count of ready GMs.
        var text = issues.Count > 0
            ? "Nómina inválida: " + issues[0] + " Si se avanza así, la IA la arregla."
            : phase == SeasonPhase.Draft && clock is null
                ? $"Mi lista: {Career.State.Draft?.Prefs.GetValueOrDefault(league.TeamId)?.Count ?? 0} prospectos · el servidor elige por ella."
            : phase == SeasonPhase.Draft
                ? league.MyDraftTurn ? "Draft en vivo: ¡te toca elegir!"
                    : $"Draft en vivo · pick {clock!.Number} · {clock.Team} en el reloj · tu lista elige si no estás"
            : $"{league.ReadyCount} de {league.Detail.Members.Count} GMs listos";
        var status = UiKit.Label(text, 15,
            issues.Count > 0 ? Palette.Red : Palette.Ink, font: Fonts.BodySemi);
        status.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        status.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        if (issues.Count > 0) status.TooltipText = string.Join("\n", issues);
        else Help.WithHelp(status, phase != SeasonPhase.Draft ? "listo"
            : league.DraftClock != null ? "draft_vivo" : "mi_lista");
        _simBar.AddChild(status);

        // Non-commissioners get the status only; advancing is left to the commissioner.
        if (!league.Commissioner)
        {
            _simBar.AddChild(Help.WithHelp(UiKit.Mono(
                "Solo el comisionado puede avanzar la liga", 13), "comisionado"));
            return;
        }

        // ─── step controls, gated on server-reported busy/live ───
        var live = league.LiveRunning;
        // Live games block every step except in the draft; the banner reads "PARTIDO ... termine"
        // for one game and "PARTIDOS ... terminen" for more.
        var seriesBlocked = live > 0 && phase != SeasonPhase.Draft;
        if (seriesBlocked)
            _simBar.AddChild(UiKit.Label(
                $"HAY {live} PARTIDO{(live == 1 ? "" : "S")} EN VIVO EN CURSO · Avanzar espera a que term{(live == 1 ? "ine" : "inen")}",
                15, Palette.Red, font: Fonts.DisplayBold));

        // Each step button sends its AdvanceStep through SimIfAsync and is disabled before
        // registration while the league is busy or games are live, so the lineup lock keeps it
        // disabled.
        Button StepBtn(string label, AdvanceStep step, bool primary = false)
        {
            var b = primary
                ? UiKit.PrimaryButton(label, () => SimIfAsync(() => league.Advance(step)))
                : UiKit.Button(label, () => SimIfAsync(() => league.Advance(step)));
            b.Disabled = league.Busy || seriesBlocked;
            return SimAction(b);
        }

        switch (phase)
        {
            case SeasonPhase.Regular:
                _simBar.AddChild(StepBtn("Avanzar jornada ›", AdvanceStep.Jornada));
                break;

            case SeasonPhase.Playoffs:
                // A playoff game advances with the same jornada step.
                _simBar.AddChild(StepBtn("Avanzar juego ›", AdvanceStep.Jornada));
                break;

            case SeasonPhase.Offseason:
                // Arranca la ceremonia de premios, como al jugar en solitario.
                var recess = SimAction(UiKit.PrimaryButton("Procesar receso ›", () => SeasonAwardsScreen.OpenReceso(this)));
                recess.Disabled = league.Busy;
                _simBar.AddChild(recess);
                break;

            case SeasonPhase.Draft:
                // Before a live clock exists and while the draft is unfinished, the commissioner
                // can open the live draft, shown beside how many GMs are connected.
                if (league.DraftClock is null && Career!.State.Draft is { Done: false })
                {
                    var online = league.Detail.Members.Count(m => m.Online);
                    _simBar.AddChild(UiKit.Mono($"{online} de {league.Detail.Members.Count} GMs conectados", 13));
                    _simBar.AddChild(UiKit.GoldButton("Abrir draft en vivo", () => league.OpenLiveDraft()));
                }
                // One phase step either closes a finished draft or runs the remaining picks from
                // the lists; it is primary only for closing a finished draft without a live clock.
                _simBar.AddChild(StepBtn(Career!.State.Draft is { Done: true } ? "Cerrar draft ›"
                    : league.DraftClock != null ? "Ejecutar resto por listas"
                    : "Ejecutar draft por listas", AdvanceStep.Fase,
                    league.DraftClock is null && Career.State.Draft is { Done: true }));
                break;

            case SeasonPhase.Preseason:
                _simBar.AddChild(StepBtn("Iniciar temporada ›", AdvanceStep.Fase, primary: true));
                break;
        }

        if (league.Busy)
            _simBar.AddChild(UiKit.Mono("Avanzando…", 13));
    }

    /// <summary>
    /// Finishing the draft runs locally and moves to the Sub-23 screen.
    /// </summary>
    public void FinishDraft()
        => Sim(c => c.FinishDraft(), goTo: "Sub-23");

    /// <summary>The user's own playoff series must finish before 'fast forward'
    /// stops — otherwise it hands back control mid-round with nothing to show.</summary>
    Func<bool>? SeriesDone()
    {
        // With the user's series unfinished, fast-forward stops when that series is done.
        // Otherwise it waits for every series of the lowest unfinished round: rounds 2 and 3 open
        // gives round 2. With none open the round is 0, nothing matches, and All is true at once.
        var st = Career!.State;
        var mine = st.Series.FirstOrDefault(s => !s.Done && s.Involves(st.UserTeamId));
        if (mine is not null) return () => mine.Done;
        int round = st.Series.Where(s => !s.Done).Select(s => s.Round).DefaultIfEmpty(0).Min();
        return () => st.Series.Where(s => s.Round == round).All(s => s.Done);
    }

    void Advance(int jornadas, Func<bool>? done = null) => RunAdvance(jornadas, done);

    void Pregame(ScheduledGame g, Action play, Action sim, Action simRest)
    {
        // Dialog offering to play the user's game, simulate it, or simulate all the rest; Cancel
        // is the simulate choice.
        var home = Career!.League.Team(g.HomeId);
        var away = Career.League.Team(g.AwayId);
        var dlg = new ConfirmationDialog
        {
            Title = "TU JUEGO",
            OkButtonText = "JUGAR",
            CancelButtonText = "SIMULAR",
            Theme = ThemeFactory.Shared,
            DialogHideOnOk = true,
        };
        var body = UiKit.VBox(10);
        var round = g.Phase == GamePhase.Playoff ? "POSTEMPORADA"
            : Fmt.Jornada(g.Jornada, SeasonPhase.Regular).ToUpperInvariant();
        // A rivalry word is appended to the round label unless the teams are cordial.
        var rivalry = Rivalries.Level(Career!.State, g.HomeId, g.AwayId);
        if (rivalry != RivalryLevel.Cordial) round += " · " + Rivalries.Word(rivalry).ToUpperInvariant();
        body.AddChild(new MatchupCard(
            away, home, round, $"{away.Abbr} @ {home.Abbr}",
            $"Estadio {home.Ballpark}").LinkTeams());
        body.AddChild(UiKit.Paragraph(
            "Juega el partido duelo a duelo (≈ 8–10 min) o simúlalo al instante con el mismo motor.",
            15));
        dlg.AddChild(body);
        var btnAll = dlg.AddButton("SIMULAR TODOS", false, "all");
        foreach (var b in new[] { dlg.GetOkButton(), dlg.GetCancelButton(), btnAll })
            Help.WithTip(b, "jugar_simular");
        bool handled = false;
        dlg.Confirmed += () => { handled = true; dlg.QueueFree(); play(); };
        dlg.Canceled += () => { if (handled) return; handled = true; dlg.QueueFree(); sim(); };
        dlg.CustomAction += action =>
        {
            // Only the "all" action is handled; it hides the dialog before freeing it and
            // simulates the rest.
            if (action == "all") { handled = true; dlg.Hide(); dlg.QueueFree(); simRest(); }
        };

        AddChild(dlg);
        dlg.PopupCentered(new Vector2I(820, 330));
    }

    // ---------------------------------------------------------------- support

    public void OpenPlayer(int playerId) => CardOpen.Player(playerId);

    /// <summary>Open any box score from anywhere in the app.</summary>
    public void OpenBoxScore(int gameId) => CardOpen.Game(gameId);

    /// <summary>Modal dialog around hand-built content; staged content finishes
    /// building inside the dialog.</summary>
    public AcceptDialog Popup(Control content, string title, Vector2I size, Node? host = null)
    {
        var t0 = Stopwatch.GetTimestamp();
        // Content that implements IStagedBuild gets a ScreenStage and finishes building inside the
        // open dialog, timed from the same start.
        var stage = content is IStagedBuild ? new ScreenStage(content) : null;
        var dlg = new AcceptDialog
        {
            Title = title.ToUpperInvariant(),
            OkButtonText = "CERRAR",
            Theme = ThemeFactory.Shared,
        };
        dlg.AddChild(content);
        // The dialog frees itself on either close.
        dlg.Confirmed += () => dlg.QueueFree();
        dlg.Canceled += () => dlg.QueueFree();
        // The parent is the given host while still valid, else the topmost exclusive window found
        // by ModalTop, so the dialog opens above any open modal.
        var parent = host is not null && GodotObject.IsInstanceValid(host) ? host : ModalTop();
        parent.AddChild(dlg);
        dlg.PopupCentered(size);
        if (PerfProbe.Active)
            PerfProbe.Cost("popup.window", Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
        if (stage is not null) ScreenStage.InPopup(dlg, content, stage, t0, NoStage);
        return dlg;
    }

    public void Confirm(string title, string text, Action onOk)
    {
        var dlg = new ConfirmationDialog
        {
            Title = title.ToUpperInvariant(),
            DialogText = text,
            OkButtonText = "ACEPTAR",
            CancelButtonText = "CANCELAR",
            Theme = ThemeFactory.Shared,
        };
        // The callback runs before the dialog is freed; cancelling only frees it.
        dlg.Confirmed += () => { onOk(); dlg.QueueFree(); };
        dlg.Canceled += () => dlg.QueueFree();
        ModalTop().AddChild(dlg);
        dlg.PopupCentered(new Vector2I(460, 170));
    }

    /// <summary>Where a new modal must live to stay on top: inside the topmost open
    /// exclusive window, or the shell itself when none is open.</summary>
    internal Node ModalTop()
    {
        // Walks down at most eight levels; at each level the last visible, exclusive window not
        // queued for deletion becomes the host. Shell, then dialog A, then dialog B returns B; a
        // shell with none returns itself.
        Node host = this;
        for (int depth = 0; depth < 8; depth++)
        {
            Window? top = null;
            foreach (var child in host.GetChildren())
                if (child is Window w && w.Visible && w.Exclusive
                    && !w.IsQueuedForDeletion()) top = w;
            if (top is null) break;
            host = top;
        }
        return host;
    }

    public void Alert(string title, string text)
    {
        // Alerts go through Popup, so they too land above any open modal.
        var lbl = UiKit.Paragraph(text, 15);
        lbl.CustomMinimumSize = new Vector2(420, 0);
        Popup(lbl, title, new Vector2I(480, 200));
    }

    public void Toast(string text)
    {
        // Pinned near the top centre, 100 px left of the middle; it holds 1.4 s, fades out over
        // 0.4 s, and the tween's last step frees it.
        var p = UiKit.Tab(text, Palette.Green);
        p.SetAnchorsPreset(LayoutPreset.CenterTop);
        p.Position = new Vector2(Size.X / 2 - 100, 8);
        AddChild(p);
        var tw = CreateTween();
        tw.TweenInterval(1.4);
        tw.TweenProperty(p, "modulate:a", 0.0, 0.4);
        tw.TweenCallback(Callable.From(p.QueueFree));
    }

    // Runs a local state change, saves, then navigates or rebuilds the current screen.
    void Sim(Action<Career> action, string? goTo = null)
    {
        // A refused lineup commit cancels the whole step, including the navigation.
        if (!CommitLineup(false)) return;
        try
        {
            // The save happens only if the action completed; a failure is shown and logged, and
            // the screen is rebuilt either way so it shows the state as it now stands.
            action(Career!);
            GameState.Save();
        }
        catch (Exception ex)
        {
            Alert("Error", ex.Message);
            GD.PushError(ex.ToString());
        }
        if (goTo != null) Navigate(goTo); else Refresh();
    }

    // -------------------------------------------------------------- the sim run

    /// <summary>True while a run owns the screen; buttons and input stand down until it resolves.</summary>
    public bool SimBusy => _run is not null;

    /// <summary>The content column in global coords — where the pregame waits and the review shows.</summary>
    internal Rect2 ColumnRect
    {
        get
        {
            // Spans the content's parent column from the content's top edge to the column's
            // bottom, so it leaves out the top bar but includes the sim bar.
            var region = _content.GetParent<Control>().GetGlobalRect();
            float top = _content.GlobalPosition.Y;
            return new Rect2(region.Position.X, top, region.Size.X, region.End.Y - top);
        }
    }

    SimScene Scene
    {
        get
        {
            if (_sim is not null) return _sim;
            // Created on first use together with the input blocker, both children of the shell.
            // Continued reads the after-plate action before CloseRun clears it and runs it once
            // the run is over; ToTable calls CloseRun first because Navigate is dropped while a
            // run is set.
            _sim = new SimScene(this)
            {
                Continued = () => { var after = _afterPlate; CloseRun(); after?.Invoke(); },
                ToTable = () => { CloseRun(); Navigate("Tabla"); },
                Covering = on => { if (GodotObject.IsInstanceValid(Nav)) Nav.Covered = on; },
                // El aviso de la barra nombra el día que se está simulando.
                DayStarted = d => { if (_simLockLabel is not null && GodotObject.IsInstanceValid(_simLockLabel))
                                        _simLockLabel.Text = "● SIMULANDO " + d.Title + "…"; },
            };
            AddChild(_sim);
            _blocker = new SimBlocker();
            AddChild(_blocker);
            return _sim;
        }
    }

    SimScene? _sim;

    /// <summary>The online summary plate; folds into a chip in the top bar.</summary>
    SimCorner? _corner;

    /// <summary>
    /// Shown while a run is locked and the sim scene has not opened yet.
    /// </summary>
    SimBlocker? _blocker;
    /// <summary>
    /// A non-null run is what SimBusy reports; it stays set through the pregame dialog and the end
    /// plate until EndRun.
    /// </summary>
    JornadaRun? _run;
    /// <summary>
    /// Background task that runs the jornadas and saves; SimPoll watches it from the main thread.
    /// </summary>
    Task<RunStop>? _work;
    /// <summary>
    /// "SIMULANDO" label at the front of the locked sim bar; DayStarted renames it for each day.
    /// </summary>
    Label? _simLockLabel;

    /// <summary>
    /// Day folded into the top-bar chip, and day last shown in the corner plate, which becomes the
    /// chip when the plate folds.
    /// </summary>
    PlateDay? _chipDay, _cornerDay;

    /// <summary>What the user asked for, so the column can tell how the run went.</summary>
    int? _segTotal;
    int _segStart, _segRequested;
    bool _segStar;
    SeasonPhase _runPhase;
    /// <summary>
    /// User-zone positions at run start, compared with the end positions to draw movement arrows.
    /// </summary>
    Dictionary<int, int>? _ranksAtStart;
    string _runTab = "";

    /// <summary>
    /// QA hook: when set, AfterRun answers the pregame dialog itself, "all" simulating the rest and
    /// any other value simulating the game.
    /// </summary>
    internal static string? QaPregame;

    /// <summary>En línea: la pastilla del resumen pendiente va en la barra superior.</summary>
    void SimHeader()
    {
        _ = Scene;  // la escena existe antes de que llegue el primer bloque
        if (Online is null || _chipDay is not { } day) return;
        // Opening the chip folds the corner plate and reviews that day in the sim scene.
        var chip = new SimChip(day, () => { _corner?.Fold(); Scene.Review(day); });
        _top.AddChild(chip);
        // Inserted before the last two items, the season label and phase pill: in a six-item row
        // it goes to index 4, after the spacer.
        _top.MoveChild(chip, Math.Max(0, _top.GetChildCount() - 2));
    }

    /// <summary>What to do once the user closes the column of a finished run.</summary>
    Action? _afterPlate;

    /// <summary>Header of a run, named after the command that started it.</summary>
    static string TabFor(SeasonPhase phase, int jornadas) =>
        jornadas == 1 ? "● SIMULANDO"
        : phase == SeasonPhase.Regular && jornadas == 999 ? "● HASTA FIN DE SERIE REGULAR"
        : phase == SeasonPhase.Regular && jornadas == 6 ? "● AVANZAR 6 JORNADAS"
        : phase == SeasonPhase.Regular ? "● AVANZAR SERIE"
        : phase == SeasonPhase.Playoffs && jornadas == 999 ? "● HASTA FIN DE POSTEMPORADA"
        : "● HASTA FIN DE SERIE";

    void RunAdvance(int jornadas, Func<bool>? done)
    {
        // Refused while a run is active or the lineup cannot be committed.
        if (_run is not null || !CommitLineup(false)) return;
        var career = Career!;
        // At the All-Star break the run is built but held; it starts through Resume only after the
        // break dialog resolves.
        if (career.AllStarBreak)
        {
            var pending = new JornadaRun(career, jornadas, done);
            AllStarBreakDialog.Ask(this, () => Resume(pending));
            return;
        }
        _run = new JornadaRun(career, jornadas, done);
        _runPhase = career.State.Phase;
        _runTab = TabFor(career.State.Phase, jornadas);
        // Segment figures and starting ranks are captured before any work, so the column and
        // summary can compare against them.
        _segTotal = _run.Total;
        _segRequested = _run.Requested;
        _segStar = _run.StopsAtAllStar;
        _segStart = career.State.Jornada;
        _ranksAtStart = Ranks(career);
        Launch(simFirst: false);
    }

    /// <summary>Continues a run held at the All-Star break once the break is resolved.</summary>
    void Resume(JornadaRun run)
    {
        // Also ignored once the shell has left the tree, since the break dialog may resolve after
        // that.
        if (_run is not null || !IsInsideTree()) return;
        var career = Career!;
        // The break may still be pending, in which case the question is asked again.
        if (career.AllStarBreak)
        {
            AllStarBreakDialog.Ask(this, () => Resume(run));
            return;
        }
        _run = run;
        _runPhase = run.Phase;
        _runTab = TabFor(run.Phase, run.Jornadas);
        _segStart = career.State.Jornada;
        // The segment covers what remains of the request: a 999 run after 45 steps leaves 954,
        // capped by the regular jornadas remaining, say 45. Outside the regular season the total
        // is known only when a single game remains.
        var left = run.Jornadas - run.Steps;
        _segTotal = career.State.Phase != SeasonPhase.Regular
            ? (left == 1 ? 1 : null)
            : Math.Min(left, career.RegularJornadasLeft);
        _segRequested = left;
        // A resumed segment does not carry the All-Star marker.
        _segStar = false;
        _ranksAtStart = Ranks(career);
        Launch(simFirst: false);
    }

    void Launch(bool simFirst)
    {
        var run = _run!;
        var scene = Scene;
        // The UI is locked before the worker starts, and a paused sim scene resumes, as after the
        // pregame dialog.
        LockSim(true);
        if (scene.IsOpen) scene.Pause(false);
        var t0 = Stopwatch.GetTimestamp();

        // run.Work and the save run on a thread-pool thread; the days it produces are read back on
        // the main thread in SimPoll.
        _work = Task.Run(() =>
        {
            var stop = run.Work(simFirst);
            GameState.Save();
            return stop;
        });
        _workT0 = t0;
        // Scene polling is switched on here and switched off in SimPoll once the work is done.
        scene.Poll(true);
    }

    long _workT0;

    internal void SimPoll()
    {
        // A step deferred by the previous poll runs alone in this poll.
        if (_simNext is not null) { var n2 = _simNext; _simNext = null; n2(); return; }
        if (_run is not { } run || _work is not { } work || _sim is not { } scene) return;
        // Each finished day goes to the scene, which opens on the first day and hides the blocker
        // that covered the wait.
        while (run.Days.TryDequeue(out var day))
        {
            if (!scene.IsOpen)
            {
                scene.Open(_runTab, _segTotal, _segRequested, _segStar, _segStart);
                if (_blocker is not null) _blocker.Visible = false;
            }
            scene.Feed(day);
        }
        // The run resolves only when the worker has finished and the scene has shown every day.
        if (!work.IsCompleted || !scene.Drained) return;
        _work = null;
        scene.Poll(false);
        // Unlocked before deciding what comes next, so Refresh rebuilds a live bar.
        LockSim(false);

        if (QaSimTrace)
            GD.Print($"QA sim: hilo {Stopwatch.GetElapsedTime(_workT0).TotalMilliseconds:0} ms · {run.Steps} jornadas · {(work.IsFaulted ? "falló" : work.Result.ToString())}");

        // A failed run closes the scene, ends the run, rebuilds the screen and reports the base
        // exception.
        if (work.IsFaulted)
        {
            var ex = work.Exception?.GetBaseException();
            GD.PushError(ex?.ToString() ?? "sim");
            if (scene.IsOpen) scene.Close();
            EndRun();
            Refresh();
            Alert("Error", ex?.Message ?? "Error al simular.");
            return;
        }

        var stop = work.Result;
        var tRefresh = Stopwatch.GetTimestamp();
        // The screen is rebuilt with the run's results before the stop reason is handled.
        Refresh();
        if (QaSimTrace) GD.Print($"QA sim: refrescar {Stopwatch.GetElapsedTime(tRefresh).TotalMilliseconds:0.0} ms");

        scene.Poll(true);
        // AfterRun waits one more poll so the refreshed screen draws first.
        _simNext = () => { scene.Poll(false); AfterRun(run, stop); };
    }

    /// <summary>Deferred to the next poll so the refreshed screen gets a frame first.</summary>
    Action? _simNext;

    void AfterRun(JornadaRun run, RunStop stop)
    {
        var scene = Scene;
        switch (stop)
        {
            // The scene pauses while the pregame dialog decides: playing ends the run and opens
            // the duel, simulating relaunches the same run with simFirst, and simulating all also
            // sets SimAll first.
            case RunStop.UserGame:
                var g = run.StopGame!;
                if (scene.IsOpen) scene.Pause(true);
                Pregame(g,
                    play: () =>
                    {
                        if (_sim?.IsOpen ?? false) _sim.Close();
                        EndRun();
                        _main.ShowDuel(g);
                    },
                    sim: () => Launch(true),
                    simRest: () => { run.SimAll = true; Launch(true); });
                // QA: pulsa el botón real del popup.
                if (QaPregame is { } how) QaAnswerPregame(how);
                break;

            case RunStop.AllStar:
                // The run stops after J45; J46 follows the All-Star game.
                const int nextJornada = 46;
                // Without an open scene the break question is asked at once; otherwise it waits
                // until the summary is closed.
                if (!scene.IsOpen)
                {
                    EndRun();
                    AllStarBreakDialog.Ask(this, () => Resume(run));
                    break;
                }
                // La pregunta del parón llega cuando se cierra el resumen.
                _afterPlate = () => AllStarBreakDialog.Ask(this, () => Resume(run));
                // The request is named only when it was cut short and asked for more than one
                // jornada.
                var interrupcion = run.Steps < run.Jornadas && _segRequested > 1
                    ? $"Pediste {_segRequested} jornadas. La J{nextJornada} se juega después del Juego de Estrellas."
                    : $"La J{nextJornada} se juega después del Juego de Estrellas.";
                EndPlate($"SE DETUVO TRAS LA J{nextJornada - 1} · JUEGO DE ESTRELLAS", interrupcion);
                break;

            default:
                // With no scene open the run ends here; otherwise it stays active through the end
                // plate, so navigation is dropped until the plate is closed.
                if (!scene.IsOpen) { EndRun(); break; }
                _afterPlate = null;
                // Counts as stopped when fewer steps ran than asked, the request was not 999, and
                // the phase changed: from the regular season that means the playoffs began,
                // otherwise the postseason ended.
                var stopped = run.Steps < run.Jornadas && run.Jornadas != 999
                    && Career!.State.Phase != run.Phase;
                if (stopped && run.Phase == SeasonPhase.Regular) EndPlate("SE DETUVO: FIN DE LA SERIE REGULAR", "Empieza la postemporada.");
                else if (stopped) EndPlate("SE DETUVO: FIN DE LA POSTEMPORADA", "La temporada terminó.");
                else EndPlate();
                break;
        }
    }

    void EndPlate(string? whyTab = null, string? whyText = null)
    {
        var scene = Scene;
        var tSummary = Stopwatch.GetTimestamp();
        // A summary is built only for runs of more than one day.
        var summary = scene.Days.Count > 1 ? BuildSummary(scene.Days) : null;
        double msSummary = Stopwatch.GetElapsedTime(tSummary).TotalMilliseconds;
        scene.End(summary, whyTab, whyText);
        if (QaSimTrace)
            GD.Print($"QA sim: resumen {msSummary:0.0} ms + placa {Stopwatch.GetElapsedTime(tSummary).TotalMilliseconds - msSummary:0.0} ms");
    }

    /// <summary>Closes the column of a finished run and ends the run.</summary>
    void CloseRun()
    {
        // _afterPlate is cleared here, so a caller that needs it reads it first.
        _afterPlate = null;
        if (_sim?.IsOpen == true) _sim.Close();
        EndRun();
    }

    /// <summary>
    /// Clears the run state and lifts the nav lock; the rest of the UI lock was already lifted by
    /// LockSim(false) in SimPoll.
    /// </summary>
    void EndRun()
    {
        _run = null;
        _work = null;
        _simNext = null;
        if (_blocker is not null) _blocker.Visible = false;
        if (GodotObject.IsInstanceValid(Nav)) SetNavLocked(false);
    }

    void LockSim(bool on)
    {
        // Recursively disables every button under the sim bar; unlocking does not re-enable them,
        // the bar is rebuilt instead.
        void Disable(Node n)
        {
            foreach (var c in n.GetChildren())
            {
                if (c is BaseButton b) b.Disabled = true;
                Disable(c);
            }
        }
        // The content stops processing while a run is on.
        _content.ProcessMode = on ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;
        // The blocker covers the wait only until the scene opens.
        if (_blocker is not null) _blocker.Visible = on && !(_sim?.IsOpen ?? false);
        if (!on) return;
        SetNavLocked(true);
        Disable(_simBar);
        // The lock label is reused while it is still in the bar, otherwise recreated at the front.
        if (_simLockLabel is null || !GodotObject.IsInstanceValid(_simLockLabel)
            || _simLockLabel.GetParent() != _simBar)
        {
            _simLockLabel = UiKit.Label("● SIMULANDO…", 17, Palette.Red, font: Fonts.Display);
            _simBar.AddChild(_simLockLabel);
            _simBar.MoveChild(_simLockLabel, 0);
        }
    }

    Dictionary<int, int> Ranks(Career c)
    {
        var r = new Dictionary<int, int>();
        var tabla = c.ZoneStandings(c.UserTeam.Zone);
        // 1-based positions in the user's zone, keyed by team id.
        for (int i = 0; i < tabla.Count; i++) r[tabla[i].Team.Id] = i + 1;
        return r;
    }

    SimSummary BuildSummary(IReadOnlyList<PlateDay> days)
    {
        var career = Career!;
        var s = new SimSummary();
        var first = days[0];
        var last = days[^1];
        // Title spans the first and last day.
        s.Title = first.Short + "–" + last.Short;

        // La tanda en orden, con cartel; lo que no se jugó (serie ya cerrada) no está.
        var mis = new List<(string Fecha, PlateGame M)>();
        foreach (var d in days)
            if (d.Mine is { } m) mis.Add((d.Short, m));
        // Record over the user's games: 6 games with 4 wins read "TU TANDA 4-2"; with no user
        // games only the day count is shown.
        int won = mis.Count(m => m.M.UserWon);
        s.Count = mis.Count == 0 ? $"{days.Count} JORNADAS"
            : $"{days.Count} JORNADAS · TU TANDA {won}-{mis.Count - won}";
        // Only the last eight of the user's games are listed: with 10, the first 2 are skipped.
        foreach (var m in mis.Skip(Math.Max(0, mis.Count - 8)))
            s.Mine.Add(m);

        // The table we are all looking at, in its new order, movement and all.
        if (!last.Playoff)
        {
            var zone = career.UserTeam.Zone;
            s.TableTitle = zone == Zone.Occidental ? "TABLA · OCCIDENTAL" : "TABLA · ORIENTAL";
            var tabla = career.ZoneStandings(zone);
            for (int i = 0; i < tabla.Count; i++)
            {
                var row = tabla[i];
                // A team missing from the starting ranks counts as unmoved.
                int before = _ranksAtStart?.GetValueOrDefault(row.Team.Id, i + 1) ?? i + 1;
                int now = i + 1;
                int delta = before - now; // positivo: subió
                // Fifth at the start and third now gives delta 2, shown as ▲2 in green; a drop
                // shows ▼ in red and no change a muted "=".
                s.Table.Add(new SimSummary.TableLine(
                    $"{now}", row.Team.Abbr, $"{row.W}-{row.L}", Fmt.GB(row.GB),
                    delta > 0 ? $"▲{delta}" : delta < 0 ? $"▼{-delta}" : "=",
                    delta > 0 ? Palette.Green : delta < 0 ? Palette.Red : Palette.Muted,
                    row.Team.Id == career.State.UserTeamId));
            }
        }
        else
        {
            s.TableTitle = "POSTEMPORADA · SERIES";
            // Playoffs list the latest round that has games played, defaulting to round 1, two
            // lines per series with a check on the winner.
            var round = career.State.Series.Where(x => x.GamesPlayed > 0).Select(x => x.Round).DefaultIfEmpty(1).Max();
            foreach (var x in career.State.Series.Where(x => x.Round == round))
            {
                bool mine = x.Involves(career.State.UserTeamId);
                s.Table.Add(new SimSummary.TableLine($"{x.HighSeed}", career.League.Team(x.HighId).Abbr,
                    $"{x.HighWins}", "", x.WinnerId == x.HighId ? "✓" : "", Palette.Green, mine));
                s.Table.Add(new SimSummary.TableLine($"{x.LowSeed}", career.League.Team(x.LowId).Abbr,
                    $"{x.LowWins}", "", x.WinnerId == x.LowId ? "✓" : "", Palette.Green, mine));
            }
        }

        // Stars of the tanda, computed once.
        var userTeam = career.UserTeam;
        // Hitters sum home runs and RBIs across the user's boxes; the ace is the user side's
        // winning pitcher with the most strikeouts, an earlier game keeping a tie.
        var hitters = new Dictionary<int, (int HR, int RBI)>();
        (int Id, int K, int Outs, int R, string Fecha)? ace = null;
        foreach (var (name, g) in mis)
        {
            var box = g.Box;
            if (box is null) continue;
            var mine = g.UserHome ? box.Home : box.Away;
            foreach (var b in mine.Batters)
            {
                var t = hitters.GetValueOrDefault(b.PlayerId);
                hitters[b.PlayerId] = (t.HR + b.Line.HR, t.RBI + b.Line.RBI);
            }
            if (box.WinPitcherId is { } wp
                && mine.Pitchers.FirstOrDefault(p => p.PlayerId == wp) is { } pl
                && (ace is null || pl.Line.SO > ace.Value.K))
                ace = (wp, pl.Line.SO, pl.Line.Outs, pl.Line.R, name);
        }
        var gates = new List<PortraitSlot>();
        if (hitters.Count > 0)
        {
            // Top hitter by home runs, then RBIs, shown only with at least one home run.
            var top = hitters.OrderByDescending(kv => kv.Value.HR).ThenByDescending(kv => kv.Value.RBI).First();
            if (top.Value.HR > 0 && career.League.Players.TryGetValue(top.Key, out var p))
            {
                var slot = new PortraitSlot(userTeam, p.Id, true, 64);
                gates.Add(slot);
                s.Stars.Add(new SimSummary.Star(slot, null, p.FullName,
                    $"{QualeNix.Models.PositionInfo.Abbr(p.Position)} #{p.JerseyNumber}",
                    $"{top.Value.HR} HR y {top.Value.RBI} CI en la tanda · {career.Stats.BattingFor(p.Id, last.Playoff ? QualeNix.Models.GamePhase.Playoff : QualeNix.Models.GamePhase.Regular).HR} HR en la temporada"));
            }
        }
        if (ace is { } a && career.League.Players.TryGetValue(a.Id, out var lan))
        {
            var slot = new PortraitSlot(userTeam, lan.Id, true, 64);
            gates.Add(slot);
            // Innings come from outs: 20 outs read "6.2".
            s.Stars.Add(new SimSummary.Star(slot, null, lan.FullName,
                $"LAN #{lan.JerseyNumber}",
                $"G en la {a.Fecha} · {a.Outs / 3}{(a.Outs % 3 > 0 ? $".{a.Outs % 3}" : "")} entradas, {a.R} carreras, {a.K} ponches"));
        }

        // La racha más larga de la liga, si llega a tres.
        if (!last.Playoff)
        {
            StandingRow? longest = null;
            int len = 0;
            foreach (var r in career.AllStandings())
            {
                // A streak is a letter then a count; a length of one or an unparsable count is
                // skipped, and a tie keeps the first team found. 'G' reads as wins, anything else
                // as losses, and only three or more is shown.
                if (r.Streak.Length <= 1 || !int.TryParse(r.Streak[1..], out var n) || n <= len) continue;
                len = n;
                longest = r;
            }
            if (longest is not null && len >= 3)
                s.Stars.Add(new SimSummary.Star(null, longest.Team.Abbr, null, null,
                    $"{len} " + (longest.Streak[0] == 'G' ? "victorias seguidas: la mejor racha de la liga" : "derrotas seguidas: la peor racha de la liga")));
        }

        // Portrait slots are filled through ArtGate, passed 1.5, skipping slots already freed.
        if (gates.Count > 0)
            s.Gate = new ArtGate(() => { foreach (var sl in gates) if (GodotObject.IsInstanceValid(sl)) sl.Fill(); }, 1.5);
        return s;
    }

    void ShowOnlinePlate(PlateDay day)
    {
        // The corner plate is made once; folding it turns its day into the top-bar chip.
        if (_corner is null)
        {
            _corner = new SimCorner();
            _corner.Folded = () =>
            {
                _chipDay = _cornerDay;
                if (IsInsideTree()) BuildTop();
            };
            AddChild(_corner);
        }
        _cornerDay = day;
        // Opening the plate clears any chip.
        _chipDay = null;
        BuildTop();
        _corner.Play(day);
    }

    /// <summary>Resumen en línea sin abrir la placa: se pliega en la barra superior.</summary>
    void ShowOnlineChip(PlateDay day)
    {
        _cornerDay = day;
        // An open corner plate is folded, and its Folded callback turns this day into the chip.
        if (_corner is { Visible: true }) { _corner.Fold(); return; }
        _chipDay = day;
        BuildTop();
    }

    void QaAnswerPregame(string how)
    {
        // Finds the pregame dialog among direct children by its title; "all" sends the custom
        // action, anything else a cancel, which simulates the game.
        foreach (Node c in GetChildren())
            if (c is ConfirmationDialog d && d.Title == "TU JUEGO")
            {
                if (how == "all") { d.EmitSignal(AcceptDialog.SignalName.CustomAction, "all"); return; }
                d.EmitSignal(AcceptDialog.SignalName.Canceled);
                return;
            }
    }

    /// <summary>
    /// QA entry points into the advance run, the sim scene and the online plate.
    /// </summary>
    internal void QaAdvance(int jornadas, bool seriesDone = false) => RunAdvance(jornadas, seriesDone ? SeriesDone() : null);
    internal SimScene QaScene => Scene;
    internal void QaOnline(PlateDay d) => ShowOnlinePlate(d);
    internal SimCorner? QaCorner => _corner;
}
