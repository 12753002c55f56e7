using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Sim;
using Alnora.Game.App;
using QualeNix.Persistence;
using Alnora.Game.Audio;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Perf;
using Alnora.Game.Render;
using Alnora.Game.Screens;
using Alnora.Game.Ui;
using Environment = System.Environment;

namespace Alnora.Game;

public partial class Main : Control
{
    Control _current = null!;
    PaperBackground _paper = null!;
    /// <summary>Reloj del movimiento para grabar vídeo (--write-movie): avanza con el delta de cada frame y no con el tiempo real, así el vídeo sale igual en cualquier máquina. Solo corre cuando hay ruta de vídeo (<see cref="Engine.GetWriteMoviePath"/>).</summary>
    double _movieMs;
    FriendlyHome? _friendlyHome;
    bool _friendlyOpening;

    public override void _Process(double delta)
    {
        _movieMs += delta * 1000;
        DuelArt.MovieMs = (ulong)_movieMs;
    }

    public override void _Ready()
    {
        // The updater runs before anything else; when it asks to quit, no option is read and no
        // scene is built.
        if (Updater.Boot()) { AppShutdown.Quit(GetTree()); return; }
        bool movie = Engine.GetWriteMoviePath().Length > 0;
        // Per-frame processing exists only to drive the movie clock, so it is switched off when no
        // video is being written.
        SetProcess(movie);
        if (movie)
        {
            // The movie clock starts from the real ticks at start-up and from then on only
            // advances by frame deltas, so recorded animations do not jump at the first frame.
            _movieMs = Time.GetTicksMsec();
            DuelArt.MovieMs = (ulong)_movieMs;
        }
        // Both the default for new threads and the current culture are set to invariant, so number
        // parsing and formatting (for example "1.5" or "0.00") give the same result on any system
        // locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string[] args = OS.GetCmdlineUserArgs();
        // `--pitch-feel` elige la variante del lanzamiento del duelo (a, b, c o d).
        int pfArg = Array.IndexOf(args, "--pitch-feel");
        if (pfArg >= 0)
        {
            string pfId = pfArg + 1 < args.Length ? args[pfArg + 1] : "";
            if (!ArcadeDuel.UsePitchFeel(pfId)) GD.PushWarning($"--pitch-feel {pfId}: usa a, b, c o d (queda {ArcadeDuel.PitchFeel})");
        }
        int si = Array.IndexOf(args, "--sim-seasons");
        if (si >= 0)
        {
            // A missing or non-numeric count after --sim-seasons falls back to 3 seasons.
            RunHeadless(si + 1 < args.Length && int.TryParse(args[si + 1], out int s) ? s : 3);
            AppShutdown.Quit(GetTree());
            return;
        }
        int ep = Array.IndexOf(args, "--export-parks");
        if (ep >= 0 && ep + 1 < args.Length) { ParkExport.Write(args[ep + 1]); AppShutdown.Quit(GetTree()); return; }
        int qs = Array.IndexOf(args, "--qa-make-saves");
        if (qs >= 0) { QaMakeSaves(qs + 1 < args.Length && args[qs + 1] == "clean"); AppShutdown.Quit(GetTree()); return; }
        // Settings are loaded only after the headless, export and save-making paths have returned,
        // so those runs never read settings.cfg.
        Settings.Load();
        // El ajuste «Movimiento reducido» se puede forzar desde la línea de órdenes: solo afecta a esta sesión y no se escribe en settings.cfg.
        if (Array.IndexOf(args, "--reduced-motion") >= 0 || Array.IndexOf(args, "--no-reduced-motion") >= 0)
        {
            // When both flags are given, --reduced-motion wins.
            bool reduced = Array.IndexOf(args, "--reduced-motion") >= 0;
            Settings.OverrideReducedMotion(reduced);
            GD.Print($"QA ajustes: movimiento reducido {(reduced ? "SÍ" : "NO")} forzado (--{(reduced ? "" : "no-")}reduced-motion; solo esta sesión, settings.cfg no cambia)");
        }
        // Sin pantalla completa guardada, la ventana se maximiza; no en headless, con --windowed, pantallazos, perf ni sesión en línea.
        if (!Settings.Fullscreen && DisplayServer.GetName() != "headless" && Array.IndexOf(EngineArgs(), "--windowed") < 0 && Array.IndexOf(args, "--screenshot") < 0 && Array.IndexOf(args, "--perf") < 0 && Array.IndexOf(args, "--online-session") < 0)
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Maximized);
        // Con el renderizador de compatibilidad el juego no funciona: se avisa y se sale.
        if (DisplayServer.GetName() != "headless"
            && RenderingServer.GetCurrentRenderingMethod() == "gl_compatibility"
            && Array.IndexOf(args, "--qa-allow-gl") < 0)
        {
            OS.Alert("ALNORA Manager necesita una tarjeta gráfica con Vulkan (Windows) o Metal (Mac).\n\nActualiza los controladores de la tarjeta gráfica y vuelve a abrir el juego.", "ALNORA Manager");
            AppShutdown.Quit(GetTree());
            return;
        }
        // La calibración va antes de todo: si el equipo no aguanta el juego se sale sin haber cargado nada pesado.
        if (!RenderTier.Init()) { AppShutdown.Quit(GetTree()); return; }
        Theme = ThemeFactory.Shared;
        _paper = new PaperBackground();
        AddChild(_paper);
        if (Array.IndexOf(args, "--no-audio") < 0) AddChild(new AudioHub());
        // Sin música en los pantallazos ni al grabar vídeo con --wait, salvo que se pida con --menu-music o --qa-menu-music.
        MenuMusic.Enabled = (Array.IndexOf(args, "--screenshot") < 0 && (!movie || Array.IndexOf(args, "--wait") < 0)) || Array.IndexOf(args, "--menu-music") >= 0
            || Array.IndexOf(args, "--qa-menu-music") >= 0;
        // --no-menu-music is applied last, so it overrides every flag that turns the music on.
        if (Array.IndexOf(args, "--no-menu-music") >= 0) MenuMusic.Enabled = false;
        // El canal en línea cuelga de Main para seguir entre pantallas.
        AddChild(new OnlineOverlay(this));
        HookFriendly();
        Help.Prepare(this);
        var bsc = Array.IndexOf(args, "--ball-cycle");
        if (bsc >= 0 && bsc + 1 < args.Length) AddChild(new BallStyleQa(args[bsc + 1]));
        // Closing the window is handled in _Notification, so the lineup can be left and the
        // shutdown run through AppShutdown.
        GetTree().AutoAcceptQuit = false;
        // Los QA de cuenta, de datos falsos y de amistoso no arrancan el cliente en línea.
        if (Array.IndexOf(args, "--qa-account") < 0 && Array.IndexOf(args, "--online-mock") < 0 && Array.IndexOf(args, "--qa-friendly") < 0) OnlineClient.Boot();
        // The menu is mounted before the lobby, QA drivers and screenshots, because they all act
        // on a scene that is already shown.
        ShowMenu();
        if (Array.IndexOf(args, "--online-lobby") >= 0) ShowOnline();
        var qa = Array.IndexOf(args, "--qa-account-live"); if (qa >= 0 && qa + 1 < args.Length) { var role = args[qa + 1]; _ = Task.Run(async () => await QaDriveAccount.Run(this, role)); }
        var qfl = Array.IndexOf(args, "--qa-friendly-live");
        if (qfl >= 0 && qfl + 1 < args.Length) _ = QaFriendlyLive();
        // Se arranca tras montar el menú, y nunca en pantallazos ni perf.
        if (Array.IndexOf(args, "--screenshot") < 0 && Array.IndexOf(args, "--perf") < 0) MemLog.Start(this);
        if (Array.IndexOf(args, "--qa-menu-music") >= 0)
        {
            if (WantsWindow()) _ = ApplyCmdlineWindow();
            QaMenuMusic();
            return;
        }
        int si2 = Array.IndexOf(args, "--screenshot");
        if (si2 >= 0 && si2 + 1 < args.Length) { _ = Qa(args, args[si2 + 1]); return; }
        int pi = Array.IndexOf(args, "--perf");
        if (pi >= 0)
        {
            // A value after --perf is taken as the scenario only if it does not start with "--";
            // otherwise the scenario is "menu".
            RunPerf(pi + 1 < args.Length && !args[pi + 1].StartsWith("--") ? args[pi + 1] : "menu", args);
            return;
        }
        // Recording with --wait and no --screenshot goes through the screenshot path with an empty
        // name.
        if (movie && Array.IndexOf(args, "--wait") >= 0) { _ = Qa(args, ""); return; }
        // Al final, con la escena ya montada: ventana pedida por la línea de órdenes.
        if (WantsWindow()) _ = ApplyCmdlineWindow();
    }

    /// <summary>Los argumentos del motor: los que van antes de <code>--</code>, o todos si no lo hay.</summary>
    static string[] EngineArgs() { var all = Environment.GetCommandLineArgs(); int cut = Array.IndexOf(all, "--"); return cut < 0 ? all : all[..cut]; }

    /// <summary>Ventana a las órdenes con <code>--windowed</code> o en modo sesión en línea; nunca en headless.</summary>
    static bool WantsWindow() => DisplayServer.GetName() != "headless" && (Array.IndexOf(EngineArgs(), "--windowed") >= 0 || Array.IndexOf(OS.GetCmdlineUserArgs(), "--online-session") >= 0);

    /// <summary>Pone la ventana en modo ventana y aplica <code>--resolution</code> y <code>--position</code>; en modo sesión sin resolución usa el tamaño de sesión.</summary>
    async Task ApplyCmdlineWindow()
    {
        var args = EngineArgs();
        // Up to 600 frames are waited for the window to leave maximized or fullscreen; the mode is
        // requested again every 20 frames, since a single request may not take effect while the
        // window is still settling.
        for (int i = 0; i < 600 && DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed; i++)
        {
            if (i % 20 == 0) DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        // Resolution and position are only applied once the window is windowed, so a maximized
        // state cannot override them.
        var size = ArgValue("--resolution", args).Split('x');
        if (size.Length == 2 && int.TryParse(size[0], out int w) && int.TryParse(size[1], out int h)) DisplayServer.WindowSetSize(new Vector2I(w, h));
        else if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--online-session") >= 0) DisplayServer.WindowSetSize(SessionWindow);
        var pos = ArgValue("--position", args).Split(',');
        if (pos.Length == 2 && int.TryParse(pos[0], out int x) && int.TryParse(pos[1], out int y)) DisplayServer.WindowSetPosition(new Vector2I(x, y));
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Only the first press counts; key repeats while held are ignored so the mode does not
        // toggle back and forth.
        if (e is not InputEventKey { Pressed: true, Echo: false } k) return;
        // Ventana ⇄ pantalla completa: F11, o F con Cmd o Ctrl. La elección se guarda en los ajustes.
        if (k.Keycode == Key.F11 || (k.Keycode == Key.F && (k.MetaPressed || k.CtrlPressed)))
        {
            var mode = DisplayServer.WindowGetMode();
            // Both fullscreen modes count as fullscreen; leaving either one returns the window to
            // maximized, not to a plain window.
            bool was = mode is DisplayServer.WindowMode.ExclusiveFullscreen or DisplayServer.WindowMode.Fullscreen;
            DisplayServer.WindowSetMode(was ? DisplayServer.WindowMode.Maximized : DisplayServer.WindowMode.ExclusiveFullscreen);
            Settings.Fullscreen = !was; Settings.Save();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Notification(int what)
    {
        // The check on Quitting keeps a second close request from running the shutdown twice.
        if (what == NotificationWMCloseRequest && !AppShutdown.Quitting)
        {
            (_current as Shell)?.LeaveLineup();
            AppShutdown.Quit(GetTree());
        }
    }

    void Swap(Control next)
    {
        // The old screen is taken out of the tree before it is freed, so it is gone from the
        // layout this frame even though freeing waits until the frame ends.
        if (_current != null) { RemoveChild(_current); _current.QueueFree(); }
        MemLog.Mark(next.GetType().Name);
        _current = next;
        // The paper background is visible only under Shell.
        _paper.Visible = next is Shell;
        // La música sigue entre pantallas de menú; la de carga no la para.
        if (next is MainMenuScreen or NewCareerScreen or LoadGameScreen or SettingsScreen or QuickGameScreen or OnlineScreen or AccountScreen) MenuMusic.Enter();
        else if (next is not LoadingScreen) MenuMusic.Leave(0.8f);
        next.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(next);
    }

    public void ShowMenu()
    {
        GameState.Close();
        // The save list is scanned on every return to the menu; the time is logged only when it
        // exceeds 30 ms.
        double scan = SaveIndex.Scan();
        if (scan > 30) GD.Print($"SaveIndex: {SaveIndex.All.Count} partidas en {scan:0} ms");
        ShowLoaded(MainMenuScreen.QueueAssets, () => new MainMenuScreen(this));
    }

    void ShowLoaded(Func<int> queue, Func<Control> make)
    {
        // When nothing is queued the screen is built at once and the loading screen is never
        // shown.
        if (queue() == 0) { Swap(make()); return; }
        LoadingScreen? ls = null;
        // The loader callback is deferred and checks that the loading screen is still current, so
        // a screen swapped in meanwhile is not replaced when loading finishes late.
        ls = new LoadingScreen(() => Callable.From(() => { if (_current == ls) Swap(make()); }).CallDeferred());
        Swap(ls);
    }

    public void ShowNewCareer()
    {
        LeaveMenu();
        ShowLoaded(NewCareerScreen.QueueAssets, () => new NewCareerScreen(this));
    }

    public void ShowLoadGame() => ShowLoaded(LoadGameScreen.QueueAssets, () => new LoadGameScreen(this));

    public void ShowSettings() => ShowLoaded(() => { MenuParts.RequestCommon(); return Art.PendingCount; }, () => new SettingsScreen(this));

    public void ShowAccount(AccountScreen.MockData? mock = null) => ShowLoaded(AccountScreen.QueueAssets, () => new AccountScreen(this, mock));

    /// <summary>Al salir del menú se sueltan sus imágenes, las ilustraciones de equipo y los escudos grandes; <c>keepIllustrations</c> conserva las ilustraciones.</summary>
    void LeaveMenu(bool keepIllustrations = false)
    {
        Art.Release("res://assets/menu/");
        if (!keepIllustrations) Art.Release("res://assets/illustrations/teams/");
        Art.ReleaseBigLogos();
    }

    CanvasLayer? _curtainLayer;
    public void ContinueCareer(SaveSummary s, MainMenuScreen menu, Action<string>? onFail = null)
    {
        // While a curtain is running, further requests to continue are ignored; Rollback clears
        // the guard.
        if (_curtainLayer != null) return;
        // Con «Movimiento reducido» no hay cortina.
        if (Settings.ReducedMotion)
        {
            GD.Print("Continuar: movimiento reducido, sin cortina");
            // If the save fails to load, the menu is left in place and only the error message
            // reaches the caller.
            try { GameState.Load(s.Path); } catch (Exception e) { onFail?.Invoke(e.Message); return; }
            LeaveMenu();
            ShowShell();
            return;
        }
        var illu = s.Abbr != null && Art.IsLoaded(Art.IllustrationPath(s.Abbr)) ? Art.TeamIllustration(s.Abbr) : null;
        // With no team abbreviation, or no province for it, the save's name is used as the label.
        string labelName = s.Abbr == null ? s.Name
            : (LeagueData.Provinces.FirstOrDefault(x => x.Abbr == s.Abbr)?.Province ?? s.Name);
        string[] packTake = ["CONTINUAR", labelName.ToUpperInvariant(), SaveIndex.PhaseLine(s).ToUpperInvariant(),
            SaveIndex.Record(s), SaveIndex.PlaceLine(s).ToUpperInvariant(), "ALNORA MANAGER"];
        // The illustration is used only if it is already loaded, so the curtain never waits on a
        // load.
        BrandCurtain.Art[]? packArt = illu == null ? null : [new(2, illu, 720), new(3, illu, 720)];
        // Layer 50 keeps the curtain above the screens, which live on the default layer.
        var layer = new CanvasLayer { Layer = 50 };
        var curtain = new BrandCurtain(6, 600, packTake, packArt);
        layer.AddChild(curtain);
        AddChild(layer);
        _curtainLayer = layer;
        MenuMusic.Leave(0.8f);
        ulong t0 = Time.GetTicksMsec();
        curtain.Run(() =>
        {
            try { GD.Print($"Continuar: cliente y escenas listas al cortar la cortina ({Time.GetTicksMsec() - t0} ms)"); GameState.Load(s.Path); }
            catch (Exception e) { Rollback(); onFail?.Invoke(e.Message); return; }
            LeaveMenu();
            ShowShell();
        }, Rollback);

        void Rollback()
        {
            layer.QueueFree();
            _curtainLayer = null;
            // Back on the menu (a failed load) the music returns; the Shell keeps it off.
            if (_current is not Shell) MenuMusic.Enter();
        }
    }

    public void ShowShell() => Swap(new Shell(this));

    public void ShowDuel(ScheduledGame g, DuelSetup? setup = null)
    {
        var c = GameState.Career!;
        // The career is saved before the live game starts, so the state before the game is on
        // disk.
        GameState.Save();
        Swap(new DuelScreen(this, c.StartLiveGame(g), setup));
    }

    /// <summary>Partido de práctica (<see cref="QuickGameScreen"/>).</summary>
    public void ShowPracticeDuel(QualeNix.Sim.LiveGame live, DuelSetup setup) => Swap(new DuelScreen(this, live, setup));

    /// <summary>«Partido de práctica»: pasa por la pantalla de carga antes de abrir la suya.</summary>
    public void ShowQuickGame()
    {
        LeaveMenu();
        LoadingScreen? ls = null;
        ls = new LoadingScreen(() => Callable.From(() => { if (_current == ls) Swap(new QuickGameScreen(this)); }).CallDeferred());
        Swap(ls);
    }

    /// <summary>Entrada de QA: abre <see cref="OnlineScreen"/> con datos falsos de la API para pantallazos.</summary>
    internal void ShowOnlineMock(OnlineScreen.MockData data) => Swap(new OnlineScreen(this, data));

    public void ShowOnline()
    {
        GameState.Close();
        LeaveMenu();
        Swap(new OnlineScreen(this));
    }

    static DuelSetup? DevSetup(QualeNix.Season.Career c, Func<string, string, string> arg)
    {
        string park = arg("--park", "");
        string hourName = arg("--hour", "dia");
        // Any hour name other than "noche" or "tarde" means day.
        Hour hour = hourName == "noche" ? Hour.Noche : hourName == "tarde" ? Hour.Tarde : Hour.Dia;
        var parkTeam = park.Length > 0 ? c.League.Teams.FirstOrDefault(x => x.Abbr == park) : null;
        // With no park team found and day time, no setup is returned and the game's own defaults
        // apply.
        return parkTeam != null || hour != Hour.Dia ? new DuelSetup(null, parkTeam, hour) : null;
    }

    /// <summary>Abre el juego en vivo de un partido en línea. Si ya hay un duelo en pantalla no hace nada.</summary>
    public async void ShowOnlineDuel(System.Guid gameId)
    {
        var league = GameState.Online;
        if (league == null || GameState.Career == null) return;
        // A second request while a duel is already shown does nothing.
        if (_current is DuelScreen) return;
        Notify("Abriendo el juego en vivo…");
        try
        {
            var live = await NetDuel.Open(gameId, GameState.Career.League, league.TeamId);
            // If the online league was replaced or closed while the game was opening, the opened
            // game is closed and not shown.
            if (!ReferenceEquals(GameState.Online, league)) { live.Close(); return; } // la liga en línea cambió mientras se abría el juego
            Swap(new DuelScreen(this, live));
        }
        catch (OnlineError e) { Notify(e.Message); }
        catch (Exception e) { GD.PushError(e.ToString()); Notify("No se pudo abrir el juego en vivo."); }
    }

    /// <summary>Final de un juego en línea: vuelve a la liga y la recarga.</summary>
    public void FinishOnlineGame()
    {
        // A friendly game returns to its own screen, not to the league.
        if (FinishFriendlyGame()) return; // un amistoso se cierra aparte
        ShowShell();
        var league = GameState.Online; if (league != null) { league.Reload(); league.RefreshToday(); }
    }

    /// <summary>Aviso en la pantalla visible: en <see cref="Shell"/> como toast; en otra pantalla, a la consola.</summary>
    public void Notify(string text) { if (_current is Shell sh) sh.Toast(text); else GD.Print(text); }

    public void FinishLiveGame(QualeNix.Sim.LiveGame live)
    {
        // Even when finishing or saving the game fails, the error is logged and the shell is still
        // shown, so the player is not left on the duel screen.
        try { GameState.Career!.FinishLiveGame(live); GameState.Save(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
        ShowShell();
    }

    /// <summary>--sim-seasons: simula temporadas sin pantallas sobre una base aparte, que se borra antes de empezar.</summary>
    static void RunHeadless(int seasons)
    {
        // The simulation uses its own database; the file and its SQLite -wal and -shm companions
        // are deleted first, so every run starts from empty.
        string probePath = Path.Combine(GameState.SavesDir, "_headless_sim.db");
        foreach (var leftover in new[] { probePath, probePath + "-wal", probePath + "-shm" })
            if (File.Exists(leftover)) File.Delete(leftover);
        // A fixed seed makes repeated runs produce the same seasons.
        var c = QualeNix.Season.Career.New("headless", "IND", GameState.CurrentSeasonYear(), 2026UL);
        c.Store = SqliteCareerStore.Open(probePath);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int n = 0; n < seasons; n++)
        {
            var sw2 = System.Diagnostics.Stopwatch.StartNew();
            c.StartSeason();
            c.SimToPhaseEnd();
            // League totals are read after the first call, at the end of the regular season,
            // before the playoffs are simulated.
            var (reg, pit) = c.Stats.LeagueTotals(GamePhase.Regular);
            c.SimToPhaseEnd();
            // The second call runs the playoffs, which set the champion read here.
            var champ = c.League.Team(c.State.ChampionId!.Value);
            GD.Print($"{c.State.SeasonNumber} SN: campeón {champ.Province} | AVG {reg.Avg:.000} PCL {pit.Era:0.00} | {sw2.ElapsedMilliseconds} ms");
            foreach (var a in c.LastSummary!.Awards.Take(3)) GD.Print($"   {a.Name}: {c.League.Player(a.PlayerId).FullName} ({c.League.Team(a.TeamId).Abbr}) {a.Detail}");
            c.ProcessOffseason();
            c.DraftSimRest();
            c.FinishDraft();
            // The under-23 roster trim is applied only to the user's team.
            c.TrimSub23(c.State.UserTeamId);
        }
        var top = c.Store.CareerBattingLeaders("HR", 1).FirstOrDefault();
        if (top != null) GD.Print($"Líder histórico HR: {c.League.Player(top.PlayerId).FullName} {top.Display}");
        GD.Print($"Total: {sw.ElapsedMilliseconds} ms, {c.Store.SeasonSummaries().Count} temporadas guardadas en {probePath}");
        c.Store.Dispose();
    }

    /// <summary>QA de la pantalla de alineación: registra su estado al inicio y al final, y con <c>--qa-keys</c>, <c>--qa-drag</c>, <c>--qa-pause</c> y <c>--qa-then</c> pulsa teclas, arrastra, espera o navega/pulsa un botón, anotando lo que queda guardado.</summary>
    async Task QaLineup(Shell shell, string[] args)
    {
        // Six frames are waited so the lineup screen is mounted before it is audited.
        for (int i = 0; i < 6; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); // a que la pantalla monte
        var lineup = FindChild<LineupScreen>(shell); if (lineup == null) return;
        GD.Print("QA lineup: inicio → " + lineup.Audit() + " · guardada: " + LineupText());
        var keys = ArgValue("--qa-keys", args);
        if (keys.Length > 0) await lineup.DebugKeys(keys);
        // --qa-hold mantiene sujeto el último arrastre.
        var drag = ArgValue("--qa-drag", args);
        if (drag.Length > 0) await lineup.DebugDrag(drag, Array.IndexOf(args, "--qa-hold") >= 0);
        var after = FindChild<LineupScreen>(shell);
        if (after != null) GD.Print("QA lineup: final → " + after.Audit());
        var pause = ArgValue("--qa-pause", args); var then = ArgValue("--qa-then", args);
        if (pause.Length > 0)
        {
            // The league version is noted before the pause, so the log shows whether an update
            // from the server arrived during it.
            int before = GameState.Online?.Version ?? 0;
            // The timer runs while the tree is paused and counts real time, not process time.
            await ToSignal(GetTree().CreateTimer(double.Parse(pause, CultureInfo.InvariantCulture), true, false, false), SceneTreeTimer.SignalName.Timeout);
            var back = FindChild<LineupScreen>(shell);
            if (back != null) GD.Print($"QA lineup: tras la pausa (versión {before} → {GameState.Online?.Version ?? 0}) → {back.Audit()} · guardada: {LineupText()}");
        }
        if (then.Length > 0)
        {
            // «nav:…» navega por el menú; si no, se pulsa el botón con ese texto.
            if (then.StartsWith("nav:")) shell.Navigate(then[4..]);
            else if (FindButton(shell, then[4..]) is Button b)
            {
                // The button rectangle is in canvas coordinates; the root transform turns its
                // centre into window coordinates for the injected click.
                var r = b.GetGlobalRect(); var at = GetTree().Root.GetFinalTransform() * r.GetCenter(); // del lienzo a la ventana
                GD.Print("QA lineup: botón «" + b.Text + "» " + (b.Disabled ? "BLOQUEADO" : "activo"));
                foreach (var press in new[] { true, false })
                {
                    // A press and a release are sent, with two frames after each, so the button
                    // sees a full click.
                    Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = press, Position = at, GlobalPosition = at, ButtonMask = press ? MouseButtonMask.Left : 0 });
                    for (int i = 0; i < 2; ++i) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
            }
            else GD.Print("QA lineup: no hay botón «" + then[4..] + "»");
            for (int i = 0; i < 4; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            GD.Print($"QA lineup: tras {then} → jornada {GameState.Career?.State.Jornada} · guardada: {LineupText()}");
            if (GameState.Online is { } league)
            {
                // In online mode, the wait is for the sent state and then a short time for the
                // server's echo before the result is logged.
                await GameState.Sent;
                await ToSignal(GetTree().CreateTimer(1.5), SceneTreeTimer.SignalName.Timeout); // el eco del servidor
                GD.Print($"QA lineup (en línea): servidor versión {league.Version} · listo {league.Me?.Ready} · jornada {GameState.Career?.State.Jornada} · guardada: {LineupText()}");
            }
        }
    }

    static TradeScreen? FindTrade(Shell shell) => FindChild<TradeScreen>(shell);

    /// <summary>El botón visible con ese texto, recorriendo toda la escena.</summary>
    static Button? FindButton(Node n, string text)
    {
        foreach (var ch in n.GetChildren())
        {
            // The match ignores case, and hidden buttons are skipped.
            if (ch is Button b && string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase) && b.IsVisibleInTree()) return b;
            if (FindButton(ch, text) is { } hit) return hit;
        }
        return null;
    }

    /// <summary>
    /// This is a depth-first search that returns the first match in child order, or null.
    /// </summary>
    static T? FindChild<T>(Node n) where T : Node
    {
        foreach (var ch in n.GetChildren())
        {
            if (ch is T t) return t;
            if (FindChild<T>(ch) is { } hit) return hit;
        }
        return null;
    }

    static DraftScreen? FindDraft(Node n)
    {
        // The node itself is checked as well as its descendants.
        if (n is DraftScreen d) return d;
        foreach (var ch in n.GetChildren()) if (FindDraft(ch) is { } hit) return hit;
        return null;
    }
}
