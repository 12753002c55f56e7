/*
 * Runs a scripted performance walk through the menu shell. By default each named screen is opened
 * twice, first cold and then warm. After that the best own hitter's and pitcher's cards are opened
 * and closed, idle time and arrow-key navigation are measured, and a summary is printed. User
 * command-line flags change the walk: one restricts the screens, one instead leaves each screen
 * early and tracks orphan nodes, and one does the same for popup cards. A FrameTrace node added
 * next to the shell logs slow frames and publishes Busy, which Reshow reads. Small recursive
 * helpers count and find nodes in the tree.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Staff;
using Alnora.Game.Screens;
using Alnora.Game.Ui;

namespace Alnora.Game.Perf;

/// <summary>Recorrido de las pantallas del menú: apertura en frío, apertura en caliente y el
/// cierre de la ficha. Lo invoca <see cref="PerfProbe"/>.</summary>
public static partial class ShellPerf
{
    /// <summary>
    /// Each entry is passed to Shell.Navigate in this order; abandon mode skips "Inicio" because it
    /// is the screen it returns to after every cut.
    /// </summary>
    public static readonly string[] Names =
    {
        "Buzón", "Nómina", "Alineación", "Rotación", "Calendario",
        "Tabla", "Estadísticas", "Premios", "Staff", "Sub-23", "Cambios", "Historia", "Inicio",
    };

    /// <summary>
    /// Returns the comma-separated list after --perf-screens, with blanks and whitespace removed,
    /// so "Tabla, Premios" gives two names. It returns null when the flag is absent or is the last
    /// argument. A non-null result also cuts the default walk short: no player cards, idle, keys or
    /// summary.
    /// </summary>
    private static string[] Only()
    {
        var args = OS.GetCmdlineUserArgs();
        int i = System.Array.IndexOf(args, "--perf-screens");
        return i >= 0 && i + 1 < args.Length
            ? args[i + 1].Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            : null;
    }

    /// <summary>
    /// Puntos de corte para el abandono prematuro: 1, 2, 4, 8, 16 y 32 fotogramas.
    /// <c>--perf-abandon-at 1,3,8</c> los cambia.
    /// </summary>
    private static int[] AbandonAt()
    {
        // Each entry goes through int.Parse, so a non-numeric entry throws a FormatException. A
        // flag given as the last argument falls back to the defaults.
        string[] args = OS.GetCmdlineUserArgs();
        int i = System.Array.IndexOf(args, "--perf-abandon-at");
        return i < 0 || i + 1 >= args.Length
            ? new[] { 1, 2, 4, 8, 16, 32 }
            : args[i + 1].Split(',', System.StringSplitOptions.RemoveEmptyEntries
                | System.StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
    }

    public static async Task Run(Shell sh, PerfProbe probe)
    {
        string[] only = Only();

        var tree = sh.GetTree();

        // Awaits n process-frame signals one by one; n of zero or less returns at once.
        async Task Frames(int n)
        {
            for (int i = 0; i < n; i++) await sh.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }

        async Task Seconds(double s)
        {
            await sh.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        }

        // Traza de los fotogramas lentos, en un nodo vivo en el árbol.
        var trace = new FrameTrace();
        // The node must be inside the tree so that _EnterTree hooks its signals and _Process runs;
        // it is freed with QueueFree when the walk ends.
        sh.GetParent().AddChild(trace);

        var career = sh.Career;
        var me = career.State.UserTeamId;
        int hitter = career.League.ActiveRoster(me).Where(p => !p.IsPitcher).OrderByDescending(p => p.Overall).First().Id;
        int pitcher = career.League.ActiveRoster(me).Where(p => p.IsPitcher).OrderByDescending(p => p.Overall).First().Id;
        int other = career.League.Teams.First(t => t.Id != career.State.UserTeamId).Id;

        if (OS.GetCmdlineUserArgs().Contains("--perf-popup-abandon"))
        {
            await PopupAbandon(sh, hitter, pitcher, other, Frames, Seconds);
            return;
        }

        if (OS.GetCmdlineUserArgs().Contains("--perf-abandon"))
        {
            await Frames(10);
            await Seconds(1.5);
            // Baseline orphan count, taken after the frame and time waits above let start-up
            // settle.
            var orphans0 = (long)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount);
            // Cada pantalla se abandona tras cada punto de corte y se vuelve a Inicio.
            foreach (string n in only ?? Names)
            {
                if (n == "Inicio") continue;
                foreach (int k in AbandonAt())
                {
                    sh.Navigate(n);
                    await Frames(k);
                    // Read before leaving the screen, so it tells whether the screen was still
                    // being built at the cut point.
                    bool staging = sh.Staging;
                    sh.Navigate("Inicio");
                    await Frames(2);
                    // Printed only when 32 is among the cut points.
                    if (k == 32) GD.Print($"perf abandon: {n} (still staging after 32 frames: {staging})");
                    if (only != null)
                    {
                        await Seconds(0.8);
                        long o = (long)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount);
                        GD.Print($"perf abandon: {n} at {k} frames (staging {staging}): orphan nodes {o}");
                    }
                }
                if (only == null)
                {
                    await Seconds(0.8);
                    long o = (long)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount);
                    GD.Print($"perf abandon: {n} done: orphan nodes {o}");
                }
            }
            await Seconds(3.0);
            long orphans = (long)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount);
            GD.Print($"perf abandon: orphan nodes {orphans0} → {orphans}");
            // The orphan list is dumped only in a debug build, and only when the count grew over
            // the whole run.
            if (orphans > orphans0 && OS.IsDebugBuild()) Node.PrintOrphanNodes();
            return;
        }

        // Dos aperturas de cada pantalla: la primera construye, la segunda encuentra los caches
        // ya calentados.
        for (int pass = 1; pass <= 2; pass++)
        {
            foreach (string n in only ?? Names)
            {
                string label = $"{pass} {n}";
                // The nav.call cost measured next covers only the synchronous part of Navigate;
                // the 1.2 s wait after it lets the probe section capture the deferred building.
                await Seconds(0.1); // que cada vista asiente antes de empezar a medir
                probe.Begin();
                trace.Mark(label);
                var sw = Stopwatch.GetTimestamp();
                sh.Navigate(n);
                PerfProbe.Cost("nav.call", Stopwatch.GetElapsedTime(sw).TotalMilliseconds);
                await Seconds(1.2);
                // Only the first pass counts nodes, since the second pass builds the same screens.
                if (pass == 1) CountNodes(sh, n);
                if (n == "Historia")
                {
                    // Sin Built no hay equipos que abrir.
                    var hist = Find<HistoryScreen>(sh);
                    // Waits at most 1200 frames for Built. probe.End comes after the wait, so the
                    // "Historia" section includes its build time.
                    for (int i = 0; i < 1200 && hist != null && !hist.Built; i++) await Frames(1);
                    probe.End(label);
                    if (hist != null)
                    {
                        // La vista de equipo, dos veces: la del propio y la de un rival.
                        foreach (var (team, id) in new[] { ("mio", career.State.UserTeamId), ("otro", other) })
                        {
                            string tl = $"{pass} Hist·{team}";
                            probe.Begin();
                            trace.Mark(tl);
                            hist.PerfOpenTeam(id);
                            await Seconds(1.2);
                            probe.End(tl);
                        }
                    }
                    // Skips the reshow and the tab walk below for this screen.
                    continue;
                }
                probe.End(label);
                // Mostrar de nuevo lo construido, medido por subárbol.
                if (OS.GetCmdlineUserArgs().Contains("--perf-reshow")
                    && sh.CurrentScreen is { } screen)
                    await Reshow(screen, n, Frames);
                if (n == "Estadísticas")
                    // Un cambio por cada pestaña, hasta volver a la primera.
                    if (Find<StatsScreen>(sh) is { } stats && Find<TabContainer>(stats) is { } tabs)
                    {
                        string tl = $"{pass} Stats·tabs";
                        probe.Begin();
                        trace.Mark(tl);
                        // With three tabs, i runs 1, 2, 3 and sets tabs 1, 2, 0, so every tab is
                        // shown once and the walk ends on the first. With zero tabs the loop does
                        // not run.
                        for (int i = 1; i <= tabs.GetTabCount(); i++) { tabs.CurrentTab = i % tabs.GetTabCount(); await Seconds(0.4); }
                        probe.End(tl);
                    }
            }

            // La ficha del mejor bateador y la del mejor lanzador propios: apertura y cierre.
            if (only == null) foreach (var (slot, id) in new[] { ("bat", hitter), ("lanz", pitcher) })
            {
                string n = $"{pass} Ficha·{slot}";
                probe.Begin();
                trace.Mark(n);
                var sw = Stopwatch.GetTimestamp();
                sh.OpenPlayer(id);
                GD.Print($"perf shell: OpenPlayer {Stopwatch.GetElapsedTime(sw).TotalMilliseconds:0.0} ms (call)");
                await Seconds(1.2);
                probe.End(n);
                string close = $"{pass} Ficha·cierra";
                probe.Begin();
                trace.Mark(close);
                (Find<PlayerDialog>(sh)?.GetParent() as AcceptDialog)?.EmitSignal(AcceptDialog.SignalName.Confirmed);
                await Seconds(0.6);
                probe.End(close);
            }
        }

        // A restricted run ends here, after freeing the trace node, without the idle, key and
        // summary stages.
        if (only != null)
        {
            trace.QueueFree();
            await Seconds(0.5);
            return;
        }

        // Reposo del menú tras el recorrido, sin tics de la propia medición.
        trace.Mark("idle");
        probe.Begin(false);
        await Seconds(3.0);
        probe.End("shell-idle");

        // Pulsaciones de navegación: foco al primer botón y 28 pulsaciones hacia abajo, coste
        // por pulsación.
        if (sh.PerfFocusFirstNav())
        {
            trace.Mark("keys");
            probe.Begin(false);
            // Each press is a pressed and a released Down key fed through Input, spaced 0.15 s
            // apart. The stage runs only if PerfFocusFirstNav returns true.
            for (int i = 0; i < 28; i++)
            {
                Input.ParseInputEvent(new InputEventKey { Keycode = Key.Down, PhysicalKeycode = Key.Down, Pressed = true });
                Input.ParseInputEvent(new InputEventKey { Keycode = Key.Down, PhysicalKeycode = Key.Down, Pressed = false });
                await Seconds(0.15);
            }
            probe.End("shell-keys");
        }

        // El resumen del primer paso: el coste de abrir cada pantalla por primera vez.
        var firsts = probe.Sections.Where(s => s.Name.StartsWith("1 ") && !s.Name.Contains('·')).ToList();
        if (firsts.Count > 0)
            GD.Print($"perf shell: first opens worst {firsts.Max(s => s.MaxMs):0.0} ms "
                + $"({firsts.OrderByDescending(s => s.MaxMs).First().Name}), frames over 25 ms {firsts.Sum(s => s.Hitches)}");

        trace.QueueFree();
        await Seconds(0.5);
    }

    /// <summary>
    /// ¿Sigue montándose la ficha de arriba? Mira si su diálogo aún tiene un
    /// <see cref="PopupDriver"/> vivo.
    /// </summary>
    internal static bool Staging()
    {
        // Looks only at the last entry of QaStack, taken as the top card. It includes internal
        // children, and a PopupDriver already queued for deletion does not count.
        var all = CardOpen.QaStack();
        if (all.Count == 0) return false;
        foreach (Node n in all[^1].Item2.GetChildren(true))
            if (n is PopupDriver d && !d.IsQueuedForDeletion()) return true;
        return false;
    }

    /// <summary>
    /// Counts n itself plus all non-internal descendants, so a leaf gives 1.
    /// </summary>
    internal static int NodeCount(Node n)
    {
        int k = 1;
        foreach (Node c in n.GetChildren(false)) k += NodeCount(c);
        return k;
    }

    /// <summary>
    /// Oculta y vuelve a mostrar cada subárbol grande de una pantalla ya construida y reporta lo
    /// que cuesta el fotograma en que reaparece.
    /// </summary>
    private static async Task Reshow(Control screen, string name, System.Func<int, Task> frames)
    {
        // The list starts with the whole screen. Walk then adds visible Control children with at
        // least 40 nodes and descends into each of them up to four levels below the screen. A
        // hidden or small control is neither listed nor searched. Because parents and their
        // children are both listed, the subtrees in the list overlap.
        var list = new List<(Control, string, int)> { (screen, name, NodeCount(screen)) };
        void Walk(Node n, string path, int depth)
        {
            foreach (Node c in n.GetChildren(false))
            {
                if (c is not Control ctl || !ctl.Visible) continue;
                int k = NodeCount(ctl);
                if (k < 40) continue;
                string p = $"{path}/{ctl.GetType().Name}#{ctl.GetIndex()}";
                list.Add((ctl, p, k));
                if (depth < 3) Walk(ctl, p, depth + 1);
            }
        }
        Walk(screen, name, 0);
        // Mejor de tres repeticiones.
        foreach (var (ctl, path, k) in list)
        {
            double best = double.MaxValue;
            for (int rep = 0; rep < 3; rep++)
            {
                // Hides the control and waits four frames, then reads Busy as a baseline and shows
                // it again. The cost is the Busy of the next frame minus the baseline: 4.0 ms
                // before and 9.5 ms after gives +5.5 ms. The lowest of three tries is kept.
                ctl.Visible = false; await frames(3);
                await frames(1);
                double b0 = FrameTrace.Busy;
                ctl.Visible = true;
                await frames(1);
                double on = FrameTrace.Busy - b0;
                best = System.Math.Min(best, on);
                await frames(2);
            }
            GD.Print($"perf reshow: {path} · {k} nodes · +{best:0.0} ms");
        }
    }

    /// <summary>
    /// Tallies nodes of the current screen by GetClass, which gives the engine class name, and
    /// prints the total with the eight most common classes. Nothing is printed when there is no
    /// current screen.
    /// </summary>
    private static void CountNodes(Shell sh, string name)
    {
        var screen = sh.CurrentScreen;
        if (screen == null) return;
        var by = new Dictionary<string, int>();
        int total = 0;
        void Walk(Node n)
        {
            total++;
            by[n.GetClass()] = by.GetValueOrDefault(n.GetClass()) + 1;
            foreach (Node c in n.GetChildren(false)) Walk(c);
        }
        Walk(screen);
        GD.Print($"perf nodes: {name} {total} · "
            + string.Join(" ", by.OrderByDescending(kv => kv.Value).Take(8).Select(kv => $"{kv.Key} {kv.Value}")));
    }

    /// <summary>
    /// Depth-first search that returns n itself when it matches, then the first match among
    /// non-internal descendants, or null if there is none.
    /// </summary>
    private static T Find<T>(Node n) where T : class
    {
        if (n is T hit) return hit;
        foreach (Node c in n.GetChildren(false))
            if (Find<T>(c) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Each opener is closed at every frame count from 1 up to one past the length of its full
    /// opening, and the orphan-node change is measured each time. Staff cards are added only when
    /// the league has staff and a holder or rival exists; the score card is added only for a played
    /// game.
    /// </summary>
    private static async Task PopupAbandon(Shell sh, int hitter, int pitcher, int other, System.Func<int, Task> frames, System.Func<double, Task> secs)
    {
        var c = sh.Career;
        var me = c.State.UserTeamId;
        await frames(10);
        await secs(3.0);

        var popups = new List<(string, System.Action)>
        {
            ("Ficha·bat", () => CardOpen.Player(hitter)),
            ("Ficha·lanz", () => CardOpen.Player(pitcher)),
            ("Equipo·mio", () => CardOpen.Team(me)),
            ("Equipo·otro", () => CardOpen.Team(other)),
            ("Premio·MVP", () => CardOpen.Award("Jugador Más Valioso")),
            ("Récord·HR", () => CardOpen.Record("HR", false, RecordBoard.Career, 0)),
        };
        if (c.League.Staff is { } staff)
        {
            var mine = staff.Holder(me, StaffRole.Director);
            if (mine != null) popups.Add(("Técnico·mio", () => CardOpen.Staff(mine.Id)));
            var rival = staff.Members.Where(m => !m.Free && m.TeamId != me)
                .OrderByDescending(m => m.Tier).FirstOrDefault();
            if (rival != null) popups.Add(("Técnico·rival", () => CardOpen.Staff(rival.Id)));
        }
        var g = c.TeamGames(me).LastOrDefault(x => x.Played);
        if (g != null) popups.Add(("Anotación", () => CardOpen.Game(g.Id)));

        /// <summary>
        /// Espera a que el recolector de nodos termine y devuelve los nodos sueltos.
        /// </summary>
        async Task<long> Reposo()
        {
            await frames(2);
            // Waits for NodeReaper to empty for at most 600 frames, with two spare frames before
            // and after, so the orphan count is not read while deletions are pending.
            for (int g = 0; g < 600 && NodeReaper.Pending > 0; g++) await frames(1);
            await frames(2);
            return (long)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount);
        }

        long total = 0;
        foreach (var (name, open) in popups)
        {
            long o0 = await Reposo();
            open();
            int len = 0;
            // len is the number of frames the card stayed staging, capped at 600. A card that
            // never stages gives 0, so the loop below closes it after one frame only.
            while (Staging() && len < 600) { await frames(1); len++; }
            CardOpen.CloseAll();
            long oFull = await Reposo() - o0;

            int bad = 0;
            long sum = 0;
            // With len 5, the card is closed after 1, 2, 3, 4, 5 and 6 frames; the last cut falls
            // just after staging ended.
            for (int k = 1; k <= len + 1; k++)
            {
                long o = await Reposo();
                open();
                await frames(k);
                bool staging = Staging();
                CardOpen.CloseAll();
                long d = await Reposo() - o;
                if (d != 0)
                {
                    bad++;
                    sum += d;
                    GD.Print($"perf popup-abandon: {name} closed after {k} frames (staging {staging}): orphan nodes {d:+0;-0}");
                }
            }
            // The total adds, for each card, the deltas from the early closes and the delta from
            // the full open and close.
            total += sum + oFull;
            GD.Print($"perf popup-abandon: {name} · open {len} frames · closed at 1–{len + 1}: "
                + $"{bad} points with orphans, {sum:+0;-0;0} nodes · full open and close {oFull:+0;-0;0}");
        }

        GD.Print($"perf popup-abandon: total orphan nodes {total:+0;-0;0}");
        if (total != 0 && OS.IsDebugBuild()) Node.PrintOrphanNodes();
    }

    /// <summary>
    /// Traza los fotogramas de más de 20 ms: reparto entre tic y dibujo, recolecciones, pipelines
    /// nuevos y memoria de texturas. <see cref="Busy"/> guarda lo que tardó el último fotograma
    /// desde el tic hasta el final del dibujo.
    /// </summary>
    private sealed partial class FrameTrace : Node
    {
        private long _last;
        private int _k;
        private int _g0;
        private int _g1;
        private int _g2;
        private int _pipes;
        private double _tex;
        private long _sig;
        private long _pre;
        private long _post;
        /// <summary>
        /// Static, so Reshow reads it without a reference to the node. It holds the milliseconds
        /// from this frame's process-frame signal to the end of drawing, and it is overwritten on
        /// every post-draw.
        /// </summary>
        public static double Busy;
        private string _label = "";
        private readonly HashSet<string> _glyphs = new();
        private readonly HashSet<string> _now = new();

        public FrameTrace()
        {
            // Always keeps tracing while the tree is paused. int.MinValue makes its _Process run
            // ahead of other nodes, so _last stamps the start of node processing.
            ProcessMode = ProcessModeEnum.Always;
            ProcessPriority = int.MinValue;
        }

        public override void _EnterTree()
        {
            // RenderingServer's events are static, so _ExitTree must detach these handlers to stop
            // calls into the node once it leaves the tree.
            GetTree().ProcessFrame += OnSignal;
            RenderingServer.FramePreDraw += OnPre;
            RenderingServer.FramePostDraw += OnPost;
        }

        public override void _ExitTree()
        {
            GetTree().ProcessFrame -= OnSignal;
            RenderingServer.FramePreDraw -= OnPre;
            RenderingServer.FramePostDraw -= OnPost;
        }

        private void OnSignal() => _sig = Stopwatch.GetTimestamp();

        private void OnPre() => _pre = Stopwatch.GetTimestamp();

        private void OnPost()
        {
            _post = Stopwatch.GetTimestamp();
            // Busy is not updated until a process-frame signal has been stamped.
            if (_sig != 0 && _post > _sig)
                Busy = (_post - _sig) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Reads the font size keys registered so far. If the current set holds more keys than all
        /// earlier sets together, the new keys are printed under the label that is ending. The
        /// label then changes, _k restarts at frame 0, and new baselines are taken.
        /// </summary>
        public void Mark(string label)
        {
            _now.Clear();
            Fonts.DebugSizeKeys(_now);
            if (_label != "" && _now.Count > _glyphs.Count)
                GD.Print("perf glyphs: " + _label + " + " + string.Join(" ", _now.Where(k => !_glyphs.Contains(k))));
            _glyphs.UnionWith(_now);
            _label = label;
            _k = 0;
            Snap();
        }

        /// <summary>
        /// Stores the GC, pipeline and texture-memory baselines that the slow-frame line subtracts.
        /// </summary>
        private void Snap()
        {
            _g0 = System.GC.CollectionCount(0);
            _g1 = System.GC.CollectionCount(1);
            _g2 = System.GC.CollectionCount(2);
            _pipes = PerfProbe.Pipelines().Sum();
            _tex = Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed) / 1048576.0;
        }

        /// <summary>
        /// ms is the time between two calls of this _Process. late is the part before this frame's
        /// signal and early the part after it: 30 ms with the signal at 26 ms gives late 26 and
        /// early 4. tick and draw print -1 when their stamps fall outside the span from _last to
        /// _sig.
        /// </summary>
        public override void _Process(double delta)
        {
            long now = Stopwatch.GetTimestamp();
            if (_last != 0)
            {
                double ms = (now - _last) * 1000.0 / Stopwatch.Frequency;
                if (ms > 20)
                {
                    int pipes = PerfProbe.Pipelines().Sum();
                    double tex = Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed) / 1048576.0;
                    double toMs = 1000.0 / Stopwatch.Frequency;
                    double late = _sig > _last ? (_sig - _last) * toMs : 0;
                    double early = ms - late;
                    double tick = _pre > _last && _pre < _sig ? (_pre - _last) * toMs : -1;
                    double draw = _post > _pre && _post < _sig ? (_post - _pre) * toMs : -1;
                    GD.Print($"perf trace: {_label} frame {_k}: {ms:0.0} ms (late {late:0.0} = tick {tick:0.0} + draw {draw:0.0} + rest · early {early:0.0}) · "
                        + $"GC +{System.GC.CollectionCount(0) - _g0}/{System.GC.CollectionCount(1) - _g1}/{System.GC.CollectionCount(2) - _g2} · "
                        + $"pipelines +{pipes - _pipes} · tex {tex - _tex:+0.0;-0.0} MB");
                }
                // The baselines are taken again after every frame, so the GC, pipeline and texture
                // deltas on a slow-frame line cover that one frame only.
                Snap();
            }
            _k++;
            _last = now;
        }
    }
}
