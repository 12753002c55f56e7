/*
 * Drives the game from command-line QA and performance runs: it opens help cards, title screens
 * and dialogs through synthetic input or debug hooks, waits on scene-tree timers, and prints
 * results for the logs. QaMenuShots, QaMenuMusic and RunPerf walk fixed sequences of screens and
 * then quit with an exit code; RunPerf wraps each measured phase in a PerfProbe Begin/End pair
 * before printing the report. The last part records where an online friendly returns:
 * NoteFriendlyHome stores _friendlyHome from the current screen before the lobby replaces it, and
 * FriendlyGoHome reads it back. Most steps read the shared _current field, so they wait for the
 * expected screen type before casting it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Godot;
using QualeNix.Online;
using Alnora.Game.Audio;
using Alnora.Game.Online;
using Alnora.Game.Perf;
using Alnora.Game.Render;
using Alnora.Game.Screens;
using Alnora.Game.Ui;
using Music = Alnora.Game.Audio.MenuMusic;

namespace Alnora.Game;

public partial class Main : Control
{
    /// <summary>
    /// Abre la tarjeta de ayuda del control con el id dado (en el
    /// duelo, con F1) por hover, clic o F1, y comprueba que se abrió.
    /// Si se da closeKey, la cierra con esa tecla y vuelve a contar
    /// las ventanas.
    /// </summary>
    private async Task QaHelp(string id, string mode, string closeKey = "")
    {
        // A few frames pass before any lookup so that controls built on this frame can lay out
        // before their rects are read.
        await WaitFrames(8);
        // The id "duelo" skips control lookup and synthetic mouse input: F1 alone opens its card,
        // and mode only chooses the wait at the end.
        if (id == "duelo")
        {
            TapKey(Godot.Key.F1);
            await WaitFrames(2);
        }
        else
        {
        // El control se busca por id, en la ventana visible (un
        // diálogo encima de una pantalla) y, tras ella, en el árbol
        // entero.
        Control? ctl = null;
        // FindChildren searches recursively and includes unowned nodes; LastOrDefault takes the
        // last visible Window in tree order, and with none visible the root viewport is searched.
        var owner = GetTree().Root.FindChildren("*", "Window", true, false)
            .OfType<Window>().LastOrDefault(w => w.Visible) ?? GetTree().Root;
        // id may hold several candidates separated by commas, and the first one that resolves
        // wins. For example, with "a,b" where only b is found, id becomes "b" and later logs name
        // it.
        foreach (var t in id.Split(','))
        {
            ctl = Alnora.Game.Ui.Help.FindTarget(owner, t) ??
                  Alnora.Game.Ui.Help.FindTarget(GetTree().Root, t);
            if (ctl != null) { id = t; break; }
        }
        // With no match, id keeps its original, possibly comma-separated, value, and the card is
        // opened by id without any simulated input.
        if (ctl == null)
        {
            GD.Print($"QA help: no hay control visible con '{id}'; se abre directamente");
            Alnora.Game.Ui.Help.Open(id, this);
        }
        else
        {
            var gr = ctl.GetGlobalRect();
            // The pointer aims at the vertical centre, at most 40 px in from the left edge. A rect
            // at (100,200) of size 300x50 gives min(150,40)=40, so (140,225); a 60x20 rect gives
            // min(30,40)=30, so (130,210).
            var at = new Godot.Vector2(gr.Position.X + MathF.Min(gr.Size.X * 0.5f, 40f),
                                       gr.Position.Y + gr.Size.Y * 0.5f);
            // Si nace dentro de una Window, GlobalPosition es local a
            // esa ventana.
            if (ctl.GetViewport() is Window w0 && w0 != GetTree().Root) at += w0.Position;
            // Four motion events, one per frame, move the pointer 1 px right each time with a
            // non-zero Relative, so the control sees actual movement over x..x+3 rather than a
            // single jump.
            for (int i = 0; i < 4; i++)
            {
                var mm = new InputEventMouseMotion();
                mm.Position = mm.GlobalPosition = at + new Godot.Vector2(i, 0);
                mm.Relative = Godot.Vector2.Right;
                Input.ParseInputEvent(mm);
                await WaitFrames(1);
            }
            if (mode == "click")
            {
                // A press and then a release at x+3, the last hovered point, form one full left
                // click on the same frame.
                foreach (bool pr in new[] { true, false })
                {
                    var mb = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pr };
                    mb.Position = mb.GlobalPosition = at + new Godot.Vector2(3, 0);
                    Input.ParseInputEvent(mb);
                }
            }
            else if (mode == "f1")
                TapKey(Godot.Key.F1);
            GD.Print($"QA help: '{id}' en {ctl.GetType().Name} ({at.X:0},{at.Y:0}) · {mode}");
        }
        }
        // Hover mode waits 1.3 s instead of 0.8 s, which gives a card opened by hovering extra
        // time to appear before IsOpen is sampled.
        await ToSignal(GetTree().CreateTimer(mode == "hover" ? 1.3 : 0.8), SceneTreeTimer.SignalName.Timeout);
        GD.Print($"QA help: tarjeta abierta = {Alnora.Game.Ui.Help.IsOpen}");
        if (!string.IsNullOrEmpty(closeKey) && Alnora.Game.Ui.Help.IsOpen)
        {
            // The dialog count is taken before the key so the log shows it before and after the
            // close. Any closeKey other than enter or space, including an unknown one, maps to
            // Escape.
            var windows = OpenDialogCount();
            TapKey(closeKey switch {
                "enter" => Godot.Key.Enter,
                "space" => Godot.Key.Space,
                _ => Godot.Key.Escape,
            });
            await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
            GD.Print($"QA help: cerrada con {closeKey} → tarjeta abierta = {Alnora.Game.Ui.Help.IsOpen}, " +
                     $"ventanas {windows} → {OpenDialogCount()}");
        }
    }

    /// <summary>
    /// Abre la pantalla del título que pida --screen (Cargar o
    /// Ajustes) y, tras el tiempo de --wait, hace su captura. Con
    /// --menu-focus levanta el realce por teclado del título y con
    /// --salir-dialog el aviso de salir.
    /// </summary>
    private async Task QaMenu(string[] args, Func<string, string, string> arg)
    {
        // Only one branch runs: Cargar, Ajustes, or the menu flags. The menu flags apply only when
        // the current screen is already MainMenuScreen.
        string screen = arg("--screen", "");
        bool any = false;
        if (screen == "Cargar")
        {
            ShowLoadGame();
            await WaitForScreen<LoadGameScreen>();
            any = true;
            if (_current is LoadGameScreen lg0)
            {
                string f0 = arg("--load-focus", "");
                // --load-focus goes through int.Parse, so a non-numeric value throws instead of
                // being ignored.
                if (f0 is { Length: > 0 }) lg0.DebugFocus(int.Parse(f0));
                if (Array.IndexOf(args, "--borrar-dialog") >= 0)
                {
                    // The delete dialog is raised two frames after the load screen is current, not
                    // on the same frame it appears.
                    await WaitFrames(2);
                    lg0.DebugDelete();
                }
            }
        }
        else if (screen == "Ajustes")
        {
            ShowSettings();
            await WaitForScreen<SettingsScreen>();
            any = true;
            if (_current is SettingsScreen ss && arg("--settings-focus", "") is { Length: > 0 } fs)
                ss.DebugFocus(int.Parse(fs));
        }
        else if (_current is MainMenuScreen m0)
        {
            await WaitFrames(4);
            string mf = arg("--menu-focus", "");
            if (mf is { Length: > 0 }) { m0.DebugFocus(int.Parse(mf)); any = true; }
            if (Array.IndexOf(args, "--salir-dialog") >= 0) { m0.DebugSalir(); any = true; }
            if (Array.IndexOf(args, "--menu-continue") >= 0) { m0.DebugOpen("cont"); any = true; }
            // --menu-keys pulsa teclas en el menú en marcha y reporta
            // el realce tras cada una.
            string mk = arg("--menu-keys", "");
            if (mk is { Length: > 0 })
            {
                await QaMenuKeys(m0, mk, arg("--menu-keys-dir", ""));
                any = true;
            }
        }
        // The final wait happens when an action ran or --wait was given, with a default of 1.6 s.
        // InvariantCulture makes "0.5" parse with a dot whatever the system locale. With no
        // screen, no flags and no --wait, the method returns at once.
        if (any || arg("--wait", "").Length > 0)
            await ToSignal(GetTree().CreateTimer(double.Parse(arg("--wait", "1.6"),
                System.Globalization.CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
    }

    /// <summary>
    /// Pulsa las teclas dadas en el menú en marcha y reporta el
    /// realce tras cada una, con capturas en --menu-keys-dir.
    /// </summary>
    private async Task QaMenuKeys(MainMenuScreen m, string keys, string dir)
    {
        // CreateDirectory does nothing when the folder already exists, so repeated runs can reuse
        // the same dir.
        if (dir.Length > 0) Directory.CreateDirectory(dir);
        await ToSignal(GetTree().CreateTimer(0.4), SceneTreeTimer.SignalName.Timeout);
        // Item4 of DebugFocusState is logged under the "con partida" label. The baseline is
        // numbered 00 and captured as index 0, so capture indexes match the log numbers.
        GD.Print($"QA menu-keys: con partida = {m.DebugFocusState.Item4} · " +
                 $"00 inicio → {DescribeFocus(m.DebugFocusState)}");
        await Capturar(0);
        // Keys are comma-separated, with blanks trimmed and empty entries dropped: "Up, ,Enter"
        // gives ["Up","Enter"].
        var names = keys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int i = 0; i < names.Length; i++)
        {
            var k = names[i].ToLowerInvariant() switch {
                "up" => Godot.Key.Up,
                "down" => Godot.Key.Down,
                "left" => Godot.Key.Left,
                "right" => Godot.Key.Right,
                "enter" => Godot.Key.Enter,
                "esc" or "escape" => Godot.Key.Escape,
                "space" => Godot.Key.Space,
                "tab" => Godot.Key.Tab,
                _ => Godot.Key.None,
            };
            // An unknown name is logged and skipped without a capture, but numbering uses i + 1,
            // so later keys keep their place in the list. In "up,foo,down", down is logged as 03.
            if (k == Godot.Key.None) { GD.Print($"QA menu-keys: tecla desconocida '{names[i]}'"); continue; }
            // Press and release are queued back to back, so each name counts as exactly one tap.
            foreach (bool pressed in new[] { true, false })
                Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = pressed });
            await ToSignal(GetTree().CreateTimer(0.3), SceneTreeTimer.SignalName.Timeout);
            await CapturarVideo(4);
            // A key such as Enter can navigate away or free the menu. In that case the new screen
            // type is logged, one last capture is taken, and the loop stops.
            bool still = GodotObject.IsInstanceValid(m) && ReferenceEquals(_current, m);
            GD.Print($"QA menu-keys: {i + 1:00} {names[i]} → " +
                     (still ? DescribeFocus(m.DebugFocusState) : $"fuera del menú ({_current?.GetType().Name})"));
            await Capturar(i + 1);
            if (!still) break;
        }
    }

    /// <summary>
    /// Recorre el menú, Cargar y Ajustes, con sus diálogos, y guarda
    /// un pantallazo de cada uno en dir; con una partida legible
    /// también los de Continuar.
    /// </summary>
    private async Task QaMenuShots(string dir)
    {
        Directory.CreateDirectory(dir);
        // The timer keeps running while the tree is paused (processAlways) and follows the engine
        // time scale.
        async Task Wait(double s) =>
            await ToSignal(GetTree().CreateTimer(s, true, false, false), SceneTreeTimer.SignalName.Timeout);

        await Wait(1.4);
        await Shot("menu");
        // The focus and exit-dialog shots need the title menu to be current; if it is not, the run
        // goes straight to Cargar.
        if (_current is MainMenuScreen m0)
        {
            m0.DebugFocus(1);
            await Wait(2.2);
            await Shot("menu_focus");
            m0.DebugSalir();
            await Wait(0.9);
            await Shot("salir");
        }
        ShowLoadGame();
        await WaitForScreen<LoadGameScreen>();
        await Wait(1.2);
        await Shot("cargar");
        if (_current is LoadGameScreen lg0)
        {
            // The delete dialog is raised on the load screen and shot before moving on to Ajustes.
            lg0.DebugDelete();
            await Wait(0.8);
            await Shot("borrar");
        }
        ShowSettings();
        await WaitForScreen<SettingsScreen>();
        await Wait(0.6);
        await Shot("ajustes");
        ShowMenu();
        await WaitForScreen<MainMenuScreen>();
        // The Continuar and inicio shots are taken only when SaveIndex.Latest exists and is
        // readable. Focus is set to the first entry before "cont" is opened.
        if (_current is MainMenuScreen m1 && SaveIndex.Latest is { Readable: true })
        {
            m1.DebugFocus(0);
            await Wait(1.0);
            m1.DebugOpen("cont");
            await Wait(1.9);
            await Shot("continuar");
            await Wait(4.5);
            await Shot("inicio");
        }
        // The game state is closed and the app quits with 0 whatever was captured.
        GameState.Close();
        AppShutdown.Quit(GetTree(), 0);
    }

    /// <summary>
    /// Comprueba que la música sigue o cambia como debe al pasar por
    /// el menú, Ajustes (con el volumen a 0 y a 10), Cargar, Partido
    /// rápido y un duelo con su menú de pausa. Sale con 1 si algo
    /// falló.
    /// </summary>
    private async void QaMenuMusic()
    {
        GameIntro.QaSkip = true;
        int fails = 0;
        // -1 is a sentinel: the first delta is position + 1, so a track at 3.2 s gives a delta of
        // 4.2 and counts as moving.
        double last = -1;

        // Probe compares Music.Position with the previous sample, and an increase counts as
        // moving; cont is the expectation that it is moving. Only mismatches are printed, so the
        // logged reason is "corre por clip" (expected stopped, but moved) or "parado" (expected
        // moving, but stopped). gap is only printed.
        void Probe(string ctx, string sit, bool cont, float gap = 0f)
        {
            double now = Music.Position;
            double delta = now - last;
            bool moves = delta > 0;
            string reason = moves ? (cont ? "corre por música instalada" : "corre por clip") : "parado";
            if (cont != moves) { fails++; GD.Print($"QA música {ctx}: FALLO {sit} — {reason}, gap {gap:0.00} s"); }
            last = now;
        }
        void ProbeVolume(string sit, bool cont, float gap) => Probe("Ajustes", sit, cont, gap);
        async Task Wait(double s) =>
            await ToSignal(GetTree().CreateTimer(s, true, false, false), SceneTreeTimer.SignalName.Timeout);

        await WaitForScreen<MainMenuScreen>();
        await Wait(2.0);
        Probe("menú", "on", true);

        ShowSettings();
        await WaitForScreen<SettingsScreen>();
        await Wait(1.0);
        // From here each probe compares against the sample just before it, so the Ajustes probe
        // checks that the position has not advanced since the menu probe.
        Probe("Ajustes", "on", false);
        int saveVol = Settings.MusicVolume;
        Settings.MusicVolume = 0;
        AudioBuses.ApplySettings();
        // The volume probes run right after ApplySettings with no wait between them, each against
        // the sample just taken.
        ProbeVolume("0", true, 0f);
        Settings.MusicVolume = 10;
        AudioBuses.ApplySettings();
        ProbeVolume("10", false, 0f);
        // The player's own music volume is restored before leaving Ajustes.
        Settings.MusicVolume = saveVol;
        AudioBuses.ApplySettings();

        ShowMenu();
        await WaitForScreen<MainMenuScreen>();
        await Wait(1.0);
        Probe("menú (de Ajustes)", "on", false);

        ShowLoadGame();
        await WaitForScreen<LoadGameScreen>();
        await Wait(1.0);
        Probe("Cargar partida", "on", false);

        ShowMenu();
        await WaitForScreen<MainMenuScreen>();
        await Wait(1.0);
        Probe("menú (de Cargar)", "on", false);

        ShowQuickGame();
        await WaitForScreen<QuickGameScreen>();
        await Wait(1.0);
        Probe("Partido rápido", "on", false);
        // Play runs only if Partido rápido is really current; the duel probes then expect the
        // music to stay still while fading and once off.
        if (_current is QuickGameScreen qg) qg.Play();
        await WaitForScreen<DuelScreen>();
        await Wait(0.3);
        Probe("duelo (+0.3 s)", "fading", false);
        await Wait(1.2);
        Probe("duelo (+1.5 s)", "off", false);
        await Wait(1.5);
        // One Escape tap is meant to open the duel's pause menu.
        foreach (bool pr in new[] { true, false }) Input.ParseInputEvent(new InputEventKey
        { Keycode = Godot.Key.Escape, PhysicalKeycode = Godot.Key.Escape, Pressed = pr });
        await Wait(0.6);
        // The pause menu is searched among Main's descendants only while a DuelScreen is current.
        // Its state is logged but does not add to fails.
        bool paused = _current is DuelScreen && FindChildren("*", "", true, false)
            .OfType<PauseMenu>().Any(p => p.Visible);
        GD.Print("QA música menú: Esc en el duelo · menú de pausa " + (paused ? "abierto" : "NO abierto"));
        Probe("duelo (pausa)", "off", false);
        if (_current is DuelScreen pa)
            typeof(DuelScreen).GetMethod("PauseExit", BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(pa, null);
        await WaitForScreen<MainMenuScreen>();
        await Wait(2.0);
        // Resetting last makes the delta position + 1 again: a position of 0.0 gives a delta of
        // 1.0 and counts as moving.
        last = -1;
        Probe("menú (del duelo)", "on", true);

        GD.Print(fails == 0 ? "QA música menú: OK" : $"QA música menú: {fails} FALLA(S)");
        await Wait(0.3);
        // The exit code is 1 when any probe failed and 0 otherwise, after a short pause.
        AppShutdown.Quit(GetTree(), fails == 0 ? 0 : 1);
    }

    /// <summary>
    /// Crea las seis partidas de prueba de la pantalla de Cargar o,
    /// con clean, borra sus archivos.
    /// </summary>
    static void QaMakeSaves(bool clean)
    {
        // (nombre, club, jornadas a simular, fase, antigüedad en días);
        // con jornadas negativas la temporada queda sin empezar.
        foreach (var (name, club, games, phase, days) in new[] {
            ("Industriales", "IND", 31, 0, 0.02),
            ("Santiago de Cuba", "SCU", 0, 2, 4.0),
            ("Pinar del Río", "PRI", -1, 0, 6.1),
            ("Villa Clara", "VCL", 62, 0, 14.0),
            ("Matanzas", "MTZ", 0, 1, 21.0),
            ("Holguín", "HOL", 9, 0, 40.0)})
        {
            // Each career file is named from the slug of its name. The .db file and its -wal and
            // -shm companions are handled together, both for deletion and for re-dating.
            string dst = System.IO.Path.Combine(GameState.SavesDir, GameState.Slug(name) + ".db");
            if (clean)
            {
                foreach (var p in new[] { dst, dst + "-wal", dst + "-shm" })
                    if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
                continue;
            }
            var career = GameState.NewCareer(name, club);
            // Tracing the table: Industriales starts the season and simulates 31 jornadas.
            // Santiago runs two phase ends with offseason processing and no jornadas. Matanzas
            // runs one phase end. Pinar, at -1, never starts the season.
            if (games >= 0)
            {
                career.StartSeason();
                if (phase >= 1) career.SimToPhaseEnd();
                if (phase >= 2)
                {
                    career.SimToPhaseEnd();
                    career.ProcessOffseason();
                }
                if (games > 0) career.SimJornadas(games);
            }
            // Timestamps are set after Save and Close so that they are the last change made to
            // these files here.
            GameState.Save();
            GameState.Close();
            // Cada archivo se fecha hacia atrás los días indicados.
            var when = DateTime.Now.AddDays(-days);
            foreach (var p in new[] { dst, dst + "-wal", dst + "-shm" })
                if (System.IO.File.Exists(p)) System.IO.File.SetLastWriteTime(p, when);
            GD.Print($"QA partida: {name} ({club})");
        }
    }

    /// <summary>
    /// Mide el rendimiento del modo pedido (intro, duel, soak, shell,
    /// carrera o el menú) y escribe el informe; con --perf-out,
    /// también en JSON.
    /// </summary>
    private async void RunPerf(string mode, string[] args)
    {
        // The intro is skipped in every mode except the one that measures it.
        GameIntro.QaSkip = mode != "intro";
        var probe = new PerfProbe();
        AddChild(probe);

        async Task Wait(double s) =>
            await ToSignal(GetTree().CreateTimer(s, true, false, false), SceneTreeTimer.SignalName.Timeout);

        void DropSave(string name)
        {
            string db = System.IO.Path.Combine(GameState.SavesDir, GameState.Slug(name) + ".db");
            foreach (var p in new[] { db, db + "-wal", db + "-shm" })
                if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
        }

        // Steps measures four phases: 16 steps 1.2 s apart (cold), 3 s idle, 16 more steps 1.2 s
        // apart (warm), and 16 steps 0.15 s apart (mash). That is about 19.2 + 3 + 19.2 + 2.4 s of
        // measurement, followed by a 1.5 s tail.
        async Task Steps(Action<int> step, string tag)
        {
            probe.Begin(false);
            for (int i = 0; i < 16; i++) { step(1); await Wait(1.2); }
            probe.End(tag + "-cold");
            probe.Begin(false);
            await Wait(3.0);
            probe.End(tag + "-idle");
            probe.Begin(false);
            for (int i = 0; i < 16; i++) { step(1); await Wait(1.2); }
            probe.End(tag + "-warm");
            probe.Begin(false);
            for (int i = 0; i < 16; i++) { step(1); await Wait(0.15); }
            probe.End(tag + "-mash");
            await Wait(1.5);
        }

        if (WantsWindow())
        {
            await ApplyCmdlineWindow();
            GD.Print($"perf: window {DisplayServer.WindowGetSize(0)} ({DisplayServer.WindowGetMode(0)}) from --windowed");
        }
        await WaitFrames(30);
        // --shot-size takes the form WxH, for example "1280x720" splits into two integers; any
        // other form is ignored. The max size is set before the size so that the requested size is
        // not limited by an earlier max size.
        var size = ArgOr("--shot-size", "", args).Split('x');
        if (size.Length == 2 && int.TryParse(size[0], out int sw) && int.TryParse(size[1], out int sh))
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed, 0);
            DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, true, 0);
            DisplayServer.WindowSetMaxSize(new Vector2I(sw, sh), 0);
            DisplayServer.WindowSetSize(new Vector2I(sw, sh), 0);
            await WaitFrames(10);
            GD.Print($"shot-size: window {DisplayServer.WindowGetSize(0)}");
        }

        if (mode == "duel" || mode == "intro")
        {
            // Duel and intro wait up to 1200 frames for shader warmup to finish, then two more
            // frames.
            for (int i = 0; i < 1200 && !ShaderWarmup.BootDone; i++) await WaitFrames(1);
            await WaitFrames(2);
        }
        // Soak hands the whole run to DuelSoak and quits with 0, skipping the report below.
        if (mode == "soak")
        {
            await DuelSoak.Run(this, args);
            AppShutdown.Quit(GetTree(), 0);
            return;
        }
        if (mode != "duel" && mode != "intro")
        {
            var boot = System.Diagnostics.Stopwatch.StartNew();
            // Other modes wait up to 6000 frames for the title menu. The timing starts after the
            // 30 startup frames above, which the log line notes.
            for (int i = 0; i < 6000 && _current is not MainMenuScreen; i++) await WaitFrames(1);
            GD.Print($"Pantalla de carga hasta el menú: {boot.ElapsedMilliseconds} ms (+30 frames de arranque)");
            await WaitFrames(10);
        }

        if (mode == "intro")
        {
            var career = GameState.NewCareer("zz perf intro", ArgOr("--team", "SSP", args));
            career.StartSeason();
            // Intro simulates three jornadas, then up to six more (tries 0 to 5) until the user
            // has a game today; if none turns up, ShowDuel receives null.
            for (int d = 0; d < 3; d++) career.SimJornada();
            int tries = 0;
            while (career.UserGameToday() == null && tries++ < 6) career.SimJornada();
            probe.Begin(false);
            ShowDuel(career.UserGameToday(), null);
            await Wait(21.0);
            probe.End("intro");
            GameState.Close();
            DropSave("zz perf intro");
        }

        if (mode == "duel")
        {
            var career = GameState.NewCareer("zz perf benchmark", ArgOr("--team", "SSP", args));
            career.StartSeason();
            int tries = 0;
            while (career.UserGameToday() == null && tries++ < 6) career.SimJornada();
            probe.Begin(false);
            ShowDuel(career.UserGameToday(), null);
            await WaitFrames(10);
            // duel-open ends when the duel is no longer DebugCovered or after 600 frames,
            // whichever comes first.
            for (int i = 0; i < 600 && _current is DuelScreen { DebugCovered: true }; i++) await WaitFrames(1);
            probe.End("duel-open");
            probe.Begin(false);
            await Wait(5.0);
            probe.End("duel-pick");
            if (_current is DuelScreen ds) ds.DebugReveal(true, 0, false);
            probe.Begin(false);
            await Wait(5.0);
            probe.End("duel-reveal");
            GameState.Close();
            DropSave("zz perf benchmark");
        }
        else if (mode == "shell" && _current is MainMenuScreen)
        {
            var career = GameState.NewCareer("zz perf shell", ArgOr("--team", "SSP", args));
            career.StartSeason();
            // The shell career starts with ten simulated jornadas so the shell has a season in
            // progress to show.
            career.SimJornadas(10, false);
            ShowShell();
            await WaitFrames(30);
            if (_current is Shell shell) await ShellPerf.Run(shell, probe);
            GameState.Close();
            DropSave("zz perf shell");
        }
        else if (mode == "carrera" && _current is MainMenuScreen)
        {
            ShowNewCareer();
            for (int i = 0; i < 6000 && _current is not NewCareerScreen; i++) await WaitFrames(1);
            await WaitFrames(10);
            // Steps runs only if the new-career screen appeared within the 6000-frame wait.
            if (_current is NewCareerScreen nc) await Steps(n => nc.DebugStep(n), "carrera");
        }
        else if (_current is MainMenuScreen menu)
        {
            // Any other mode, including an unknown one, measures the title menu when the menu is
            // current.
            await Steps(n => menu.DebugStep(n), "menu");
            if (Array.IndexOf(args, "--perf-toast") >= 0)
            {
                probe.Begin(false);
                // A mocked incoming challenge is shown for 4 s, then Friendly state is cleared,
                // and the whole span is measured as menu-reto.
                OnlineClient.MockChallenge(new FriendlyChallengeDto(Guid.NewGuid(), Guid.NewGuid(),
                    "rival_perf", Friendly.Me, "yo", 30, false, null, null, null, null));
                await Wait(4.0);
                Friendly.QaSet(null, null, null, null, null);
                await Wait(1.0);
                probe.End("menu-reto");
            }
        }

        // The text report is always printed; JSON is written only when --perf-out is non-empty.
        GD.Print(probe.Report(GetViewport()));
        string perfOut = ArgOr("--perf-out", "", args);
        if (perfOut != "")
        {
            probe.WriteJson(perfOut);
            GD.Print("Perf JSON: " + perfOut);
        }
        GameState.Close();
        AppShutdown.Quit(GetTree(), 0);
    }

    internal Control CurrentScreen => _current;

    private void HookFriendly()
    {
        // Init runs before the handlers are attached. Calling HookFriendly again would attach
        // every handler a second time, and the lambda cannot be detached.
        Friendly.Init();
        Friendly.LobbyOpened += OnFriendlyLobby;
        Friendly.Starting += OnFriendlyStart;
        Friendly.LobbyGone += () =>
        {
            // When the lobby disappears, the app goes home only if the lobby screen is current and
            // still in its lobby state.
            if (_current is FriendlyLobbyScreen { IsLobby: true }) FriendlyGoHome();
        };
    }

    /// <summary>Anota a qué pantalla se vuelve al terminar un
    /// amistoso online, según la que está abierta.</summary>
    private void NoteFriendlyHome()
    {
        // Lobby screens and friendly duels keep the home noted earlier. A non-friendly duel is
        // left and then falls through to the career check. Account, Quick and Shell are recorded
        // directly, and anything else becomes Shell with an open career or Menu without one.
        switch (_current)
        {
            case FriendlyLobbyScreen:
                return;
            case DuelScreen duel:
                if (duel.IsFriendly) return;
                duel.LeaveForFriendly();
                break;
            case AccountScreen:
                _friendlyHome = FriendlyHome.Account;
                return;
            case QuickGameScreen:
                _friendlyHome = FriendlyHome.Quick;
                return;
            case Shell shell:
                shell.LeaveLineup();
                _friendlyHome = FriendlyHome.Shell;
                return;
        }
        _friendlyHome = GameState.Career != null ? FriendlyHome.Shell : FriendlyHome.Menu;
    }

    private void OnFriendlyLobby()
    {
        // An already open lobby screen just switches to the lobby view.
        if (_current is FriendlyLobbyScreen lobby)
        {
            lobby.ShowLobby();
            return;
        }
        // The home must be noted before ShowFriendlyScreen replaces _current, because
        // NoteFriendlyHome reads the screen that is open now.
        NoteFriendlyHome();
        ShowFriendlyScreen(FriendlyLobbyScreen.Mode.Lobby);
    }

    private void ShowFriendlyScreen(FriendlyLobbyScreen.Mode mode, string? error = null)
    {
        LeaveMenu(false);
        // The screen is built by the factory passed to ShowLoaded, together with the lobby's asset
        // queue, and error travels with it.
        ShowLoaded(FriendlyLobbyScreen.QueueAssets, () => new FriendlyLobbyScreen(this, mode, error));
    }

    internal void QaFriendlyScreen(FriendlyLobbyScreen.Mode mode) => ShowFriendlyScreen(mode);

    public void FriendlyGoHome()
    {
        Friendly.LeftGame();
        // The lobby art is released unless the player returns to Shell.
        if (_friendlyHome != FriendlyHome.Shell) FriendlyLobbyScreen.ReleaseArt();
        switch (_friendlyHome)
        {
            // Shell is chosen only while a career exists; otherwise, like Menu, it falls through
            // to ShowMenu.
            case FriendlyHome.Shell when GameState.Career != null:
                ShowShell();
                return;
            case FriendlyHome.Account:
                ShowAccount(null);
                return;
            case FriendlyHome.Quick:
                ShowQuickGame();
                return;
        }
        ShowMenu();
    }
}
