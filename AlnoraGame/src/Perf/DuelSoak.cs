/*
 * Plays a new career's scheduled games through the duel screen and records how the process behaves
 * over time. Run parses flags, waits for the new-career screen and creates a throwaway career. For
 * each game it opens the duel, reads the screen's DebugState every frame and answers each phase
 * with synthetic key presses. It also counts actions, stalls and memory spikes. The local Probe
 * and the static Sample, ArtLine and DumpArt helpers write readings to Godot's log or to a CSV
 * list. All random choices come from one Random seeded by --qa-seed. Afterwards Run prints totals,
 * optionally writes the CSV, closes the game state and deletes the soak's save files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Season;
using Alnora.Game;
using Alnora.Game.Screens;
using Alnora.Game.Seats;
using Alnora.Game.Ui;

namespace Alnora.Game.Perf;

/// <summary>
/// QA soak: plays the scheduled games of a new career through the real duel screen,
/// drives it with synthetic key presses and logs memory readings, stalls and hitches.
/// A sample line is printed every 10 at-bats.
/// </summary>
public static class DuelSoak
{
    /// <summary>
    /// The tree is taken from main, so main must already be inside the scene tree. A non-numeric
    /// value for --soak-games, --soak-simrest or --qa-seed makes int.Parse throw before any game is
    /// played.
    /// </summary>
    public static async Task Run(Main main, string[] args)
    {
        // This is the upper bound on games; the loop below stops sooner if no user game turns up
        // or no duel screen is found.
        int games = int.Parse(Arg("--soak-games", "3"), CultureInfo.InvariantCulture);
        // QaSkip also sets how long to wait for the intro: 3 s when it is skipped, otherwise 22 s,
        // or 24 s with --soak-slow.
        GameIntro.QaSkip = Array.IndexOf(args, "--soak-intro") < 0;  // --soak-intro plays the real intro
        bool slow = Array.IndexOf(args, "--soak-slow") >= 0;
        bool gcBetween = Array.IndexOf(args, "--soak-gc") >= 0;
        string memOut = Arg("--perf-out", "");
        bool artQa = Array.IndexOf(args, "--soak-art") >= 0;
        // --soak-simrest N: once N at-bats of a game are played, skip the rest of it
        // through the duel's own rest-skip at the next Pick or Set.
        int simRestAt = int.Parse(Arg("--soak-simrest", "-1"), CultureInfo.InvariantCulture);
        bool robot = Array.IndexOf(args, "--qa-game") >= 0;  // --qa-game: the fielding is left to the robot
        // Each Probe call appends one row under this header, which is why the final message
        // reports csv.Count - 1 readings.
        var csv = new List<string> { "unix_ms,tag,context,proc_mb,priv_mb,static_mb,static_max_mb,tex_mb,buf_mb,video_mb,objs,resources,nodes,orphans,gc_heap_mb,gc_committed_mb,gc0,gc1,gc2" };
        // This is the baseline that the first Probe compares against; after that, each Probe
        // compares with the reading just before it.
        var prevM = MemProbe.Take();
        double lastMem = 0;
        string ctx = "inicio";
        int spikes = 0;
        // Probe stores one row tagged with the current ctx, flags a jump against the previous
        // reading and stamps lastMem, so slow mode can limit itself to one probe per 0.25 s.
        void Probe(string tag)
        {
            var r = MemProbe.Take();
            csv.Add(MemProbe.Csv(r, tag, ctx));
            // 30 is the jump threshold passed to MemProbe.Jump; d is logged as a signed MB change
            // and a non-empty warn counts as a spike.
            var (warn, d) = MemProbe.Jump(prevM, r, 30);
            if (warn != "") { spikes++; GD.Print($"SPIKE {warn} {d:+0;-0} MB at {tag} ({ctx}) proc={r.ProcMb:0} tex={r.TexMb:0} video={r.VideoMb:0} static={r.StaticMb:0} gc={r.GcCommittedMb:0}"); }
            prevM = r;
            lastMem = Time.GetTicksMsec() / 1000.0;
        }
        HashSet<string>? glyphKeys = null;  // --soak-slow: glyph size keys seen at the last phase change
        int dispSizes = -1;                 // --soak-slow: display font sizes seen
        var tree = main.GetTree();
        // For a given seed the sequence of draws repeats. How many draws each frame uses depends
        // on frame timing, so two runs can still differ.
        var rnd = new Random(int.Parse(Arg("--qa-seed", "1"), CultureInfo.InvariantCulture));
        var solo = SeatMap.Solo;
        // These are the pools for occasional random presses during Play: the first is used while
        // batting, the second while fielding.
        var playBat = new[] { SeatAction.Base1, SeatAction.Base2, SeatAction.Base3, SeatAction.Base4, SeatAction.SendAll, SeatAction.Brake };
        var playField = new[] { SeatAction.Base1, SeatAction.Base2, SeatAction.Base3, SeatAction.Base4, SeatAction.Cutoff, SeatAction.Switch };
        int fans = 0, locks = 0, throws = 0, swings = 0, playsBat = 0, playsField = 0;
        DuelScreen.QaSoakField = !robot;

        // Frames waits for n process frames. WaitS waits on a one-shot SceneTree timer, so its
        // delay is in real seconds, not frames.
        async Task Frames(int n) { for (int i = 0; i < n; i++) await main.ToSignal(tree, SceneTree.SignalName.ProcessFrame); }
        async Task WaitS(double s) => await main.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        // Press and release two frames apart.
        async Task Press(Key k) { Inject(k, true); await Frames(2); Inject(k, false); }
        // GK resolves the Solo seat's key for an action. With t2 it uses the first alias binding
        // for that action, and falls back to the primary key when there is none.
        Key GK(SeatAction a, bool t2)
        {
            var pk = solo.Primary(Seat.Solo, a).Key;
            if (t2) foreach (var b in solo.Bindings(Seat.Solo))
                    if (b.Action == a && b.Alias) { pk = b.Key; break; }
            return SeatKeys.GodotKey(pk);
        }
        bool Tier() => rnd.NextDouble() < 0.33;  // alias binding a third of the time
        // The fan sequence is: Bench, a 0.3–0.6 s pause, RunDown, 0.1 s, then Bench again. Only a
        // completed sequence counts as a fan.
        async Task Fan() { await Press(GK(SeatAction.Bench, Tier())); await WaitS(0.3 + rnd.NextDouble() * 0.3); await Press(GK(SeatAction.RunDown, false)); await WaitS(0.1); await Press(GK(SeatAction.Bench, false)); fans++; }

        // Wait up to 10 s for the new-career screen, then give it a second.
        double waitFrom = NowS();
        // Polls once per frame. If the screen never appears within 10 s, the soak goes on anyway
        // without the extra second.
        while (NowS() - waitFrom < 10)
        {
            await Frames(1);
            bool ready = false;
            foreach (var n in main.GetChildren()) if (n is NewCareerScreen) ready = true;
            if (ready) { await WaitS(1); break; }
        }

        // HitchCounter is parented to main so it runs with the tree for the whole soak. It is
        // reported and freed at the end.
        var hitch = new HitchCounter();
        main.AddChild(hitch);
        // The process id makes the career name differ per process. The same name is slugged at the
        // end to find and delete this soak's save files.
        string name = $"zz soak {OS.GetProcessId()}";
        var c = GameState.NewCareer(name, Arg("--team", "SSP"));
        c.StartSeason();
        int pas = 0, stalls = 0;
        double start = Time.GetTicksMsec() / 1000.0;
        Sample("inicio", 0, 0, start);
        for (int g = 0; g < games; g++)
        {
            // Simulate matchdays until the user's team has a game (at most six).
            int j = 0;
            while (c.UserGameToday() == null && j++ < 6) c.SimJornada();
            var game = c.UserGameToday();
            // A missing user game or a missing duel screen ends the whole soak, not just this
            // game.
            if (game == null) break;
            ctx = $"j{g + 1}";
            Probe("antes-duelo");
            main.ShowDuel(game);
            await Frames(4);
            DuelScreen? ds = null;
            // If several DuelScreen children exist, the last one in child order is used.
            foreach (var n in main.GetChildren()) if (n is DuelScreen x) ds = x;
            if (ds == null) break;
            if (slow)
            {
                var t0 = Time.GetTicksMsec() / 1000.0;
                while (Time.GetTicksMsec() / 1000.0 - t0 < (GameIntro.QaSkip ? 3 : 24))
                {
                    await Frames(1);
                    if (Time.GetTicksMsec() / 1000.0 - lastMem >= 0.25) Probe("presentacion");
                }
            }
            else await WaitS(GameIntro.QaSkip ? 3 : 22);
            string last = "";
            double t = Time.GetTicksMsec() / 1000.0;
            bool playSkipDecided = false;
            bool simRestSent = false;
            bool fanTried = false;
            bool abUb = false;
            double playAt = 0, flightAt = 0;
            double swingAt = 0;
            int pas0 = pas;  // at-bats before this game — the soak-simrest count is per game
            // The loop runs until the duel screen is freed or leaves the tree; IsInstanceValid is
            // checked first so the freed object is never called.
            while (GodotObject.IsInstanceValid(ds) && ds.IsInsideTree())
            {
                await Frames(1);
                var (ph, ub, _, box) = ds.DebugState;
                double now = Time.GetTicksMsec() / 1000.0;
                // During Play the batting side is the one remembered from the at-bat's earlier phases.
                if (ph == "Set" || ph == "Pick" || ph == "Meter" || ph == "Armed" || ph == "Flight")
                    abUb = ub;
                else if (ph == "Play") ub = abUb;
                if (slow)
                {
                    // Slow mode probes on every phase change, and otherwise at most every 0.25 s.
                    if (ph != last || now - lastMem >= 0.25)
                    {
                        ctx = $"j{g + 1} pa{pas}";
                        Probe(ph);
                    }
                }
                // --soak-slow: art dump at the first Pick of at-bats 0, 6 and 20.
                if (slow && ph == "Pick" && last != "Pick" && (pas == 0 || pas == 6 || pas == 20)) DumpArt(pas);
                if (slow)
                {
                    // Watches the display font's size cache for index 0. Because dispSizes starts
                    // at -1, the first reading only sets a baseline; later growth is logged
                    // together with the last cache entry and the nodes active at that moment.
                    if (Fonts.Display is FontFile ff)
                    {
                        int n = ff.GetSizeCacheList(0).Count;
                        if (dispSizes >= 0 && n > dispSizes)
                        {
                            var sl = ff.GetSizeCacheList(0);
                            var who = new System.Collections.Generic.SortedSet<string>();
                            // A hidden CanvasItem returns before its children are visited, so
                            // whole hidden subtrees are skipped. Nodes with generated names
                            // starting with "@" are listed by type only.
                            void Active(Node nd)
                            {
                                if (nd is CanvasItem ci && !ci.IsVisibleInTree()) return;
                                if (nd.IsProcessing() && nd is CanvasItem)
                                    who.Add(nd.GetType().Name + (nd.Name.ToString().StartsWith("@") ? "" : ":" + nd.Name));
                                foreach (var ch in nd.GetChildren()) Active(ch);
                            }
                            Active(main);
                            GD.Print($"GLYPHF t={(Time.GetTicksMsec() / 1000.0) - start:0.00}s {ph} pa{pas} new={sl[n - 1]} total={n} active=[{string.Join(", ", who)}]");
                        }
                        dispSizes = n;
                    }
                    // On each phase change, glyph keys that did not exist at the previous change
                    // are blamed on the phase just left, named by last.
                    if (ph != last)
                    {
                        var keys = new HashSet<string>();
                        Fonts.DebugSizeKeys(keys);
                        if (glyphKeys != null)
                        {
                            var added = new List<string>();
                            foreach (var k in keys) if (!glyphKeys.Contains(k)) added.Add(k);
                            if (added.Count > 0) GD.Print($"GLYPH+ during {last} (pa{pas}): {string.Join(" ", added)}");
                        }
                        glyphKeys = keys;
                    }
                }
                // Transitions.
                if (ph != last)
                {
                    // Each Reveal counts one at-bat, and a sample line prints on every tenth; for
                    // example, pas going from 9 to 10 prints one.
                    if (ph == "Reveal") { pas++; if (pas % 10 == 0) Sample($"j{g + 1}", pas, stalls, start); }
                    if (ph == "Play") { playAt = now; playSkipDecided = false; }
                    if (ph == "Set") fanTried = false;
                    if (ph == "Meter") locks++;
                    // A release is counted only when Armed comes directly after Meter.
                    if (ph == "Armed" && last == "Meter") throws++;
                    if (ph == "Play") { if (ub) playsBat++; else playsField++; }
                    // Each pitch gets a swing delay of 0.08–0.68 s after Flight begins.
                    if (ph == "Flight") { flightAt = now; swingAt = 0.08 + rnd.NextDouble() * 0.6; }
                    last = ph;
                    // Resetting t on every change makes t the time of entering the current phase,
                    // for both the per-phase delays and the stall check.
                    t = now;
                }
                else if (now - t > 45 && ph != "Over")
                {
                    // After a stall, t is reset, so a phase that stays stuck is reported again
                    // every 45 s, each time followed by an Enter press.
                    stalls++;
                    GD.PushError($"SOAK STALL: phase {ph} unchanged for 45 s (at-bat {pas}, game {g + 1})");
                    t = now;
                    await Press(Key.Enter);
                }
                if (box)
                {
                    // A box is open: dismiss it with Escape.
                    await Press(Key.Escape);
                    continue;
                }
                // Example: with simRestAt 5 and pas0 12, the skip is sent at the first Pick or Set
                // once pas reaches 17. It is sent at most once per game.
                if (simRestAt >= 0 && !simRestSent && pas - pas0 >= simRestAt && ph is "Pick" or "Set")
                {
                    // Skip the rest of the game through the duel's own rest-skip.
                    simRestSent = true;
                    GD.Print($"SOAK simular resto j{g + 1} tras {pas - pas0} turnos");
                    ds.QaSimRest();
                    continue;
                }
                // With the robot fielding, only the end of the game is handled here.
                if (robot && ph != "Over") continue;
                switch (ph)
                {
                    case "Pick":
                        // The delay is redrawn every frame, so the wait ends at the first frame
                        // that beats a fresh draw, which leans toward the lower bound. When ub is
                        // true this branch never presses anything.
                        if (now - t < (slow ? 1 + rnd.NextDouble() : 0.25 + rnd.NextDouble() * 0.30) || ub) break;
                        // Pitch1 + 0..2 chooses one of three consecutive actions, so Pitch1 and the two
                        // after it must stay adjacent in SeatAction.
                        if (rnd.NextDouble() < 0.5) await Press(GK(SeatAction.Pitch1 + rnd.Next(3), Tier()));
                        // A 40% chance to hold a direction for 0.1–0.4 s before the Action press.
                        if (rnd.NextDouble() < 0.4)
                        {
                            var aim = GK(rnd.NextDouble() < 0.5 ? SeatAction.RunLeft : SeatAction.RunRight, Tier());
                            Inject(aim, true); await WaitS(0.1 + rnd.NextDouble() * 0.3); Inject(aim, false);
                        }
                        if (rnd.NextDouble() < 0.06) await Fan();
                        await Press(GK(SeatAction.Action, Tier()));
                        // Backdating t by 0.2 s means that if Pick persists, the next attempt
                        // comes 0.2 s sooner than a full delay. The 45 s stall clock also restarts
                        // here.
                        t = NowS() - 0.2;
                        break;
                    case "Set":
                        if (!ub) break;
                        // fanTried is cleared only when Set is entered, so each Set gets at most
                        // one fan roll, taken after 0.15 s in the phase.
                        if (!fanTried && now - t > 0.15)
                        {
                            fanTried = true;
                            if (rnd.NextDouble() < 0.06) await Fan();
                        }
                        break;
                    case "Meter":
                        // Lock the meter after 0.3-0.6 s.
                        if (now - t > 0.30 + rnd.NextDouble() * 0.30)
                        {
                            await Press(GK(SeatAction.Action, Tier()));
                            // Restarting t means a meter that stays in Meter is pressed again only
                            // after another 0.3–0.6 s.
                            t = NowS();
                        }
                        break;
                    case "Flight":
                        // Batter's swing at a random point of the pitch's flight,
                        // once per pitch.
                        if (ub && now - flightAt >= swingAt && swingAt > 0)
                        {
                            // Setting swingAt to -1 makes the swingAt > 0 test fail, so no further
                            // swing happens until the next Flight sets a new delay.
                            swingAt = -1;
                            swings++;
                            bool tier = Tier();
                            // Every third swing or so also holds a direction, using the same
                            // binding tier as the Action press, and releases it after the press.
                            var aim = rnd.NextDouble() < 0.33 ? GK(rnd.NextDouble() < 0.5 ? SeatAction.RunLeft : SeatAction.RunRight, tier) : Key.None;
                            if (aim != Key.None) Inject(aim, true);
                            await Press(GK(SeatAction.Action, tier));
                            if (aim != Key.None) Inject(aim, false);
                        }
                        break;
                    case "Play":
                        // One second into Play there is a single 20% chance (never in slow mode)
                        // to press Enter and leave the frame.
                        if (!playSkipDecided && now - playAt > 1.0)
                        {
                            playSkipDecided = true;
                            if (!slow && rnd.NextDouble() < 0.2) { await Press(Key.Enter); break; }
                        }
                        // The per-frame chance is 3% while batting and 0.4% while fielding; the
                        // key is picked from the matching pool.
                        if (rnd.NextDouble() < (ub ? 0.03 : 0.004))
                        {
                            var pool = ub ? playBat : playField;
                            await Press(GK(pool[rnd.Next(pool.Length)], Tier()));
                        }
                        break;
                    case "Reveal":
                    case "SideChange":
                        // Not in slow mode: after 0.2–0.7 s, each frame has a 50% chance to press,
                        // choosing Enter 70% of the time and Action otherwise.
                        if (!slow && now - t > 0.2 + rnd.NextDouble() * 0.5 && rnd.NextDouble() < 0.5)
                            await Press(rnd.NextDouble() < 0.7 ? Key.Enter : GK(SeatAction.Action, Tier()));
                        break;
                    case "Over":
                        // Half a second into Over, logs the game's summary and calls DebugFinish.
                        if (now - t > 0.5) { Sample($"fin j{g + 1}", pas, stalls, start); if (slow) DumpArt(pas); ds.DebugFinish(); }
                        break;
                }
            }
            await Frames(10);
            if (slow) { ctx = $"j{g + 1}"; Probe("tras-duelo"); }
            if (artQa)
            {
                // Waits up to 600 frames for a Shell child before timing the art reading.
                for (int i = 0; i < 600 && !main.GetChildren().Any(ch => ch is Shell); i++) await Frames(1);
                await WaitS(robot ? 1.2 : 4);
                ArtLine($"tras-duelo j{g + 1}");
            }
            // Collecting twice around WaitForPendingFinalizers also reclaims objects that are only
            // released once their finalizers have run.
            if (gcBetween) { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); await Frames(4); Probe("tras-gc"); }
            ds = null;
        }
        Sample("final", pas, stalls, start);
        if (artQa)
        {
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            await Frames(6);
            ArtLine("antes de soltar");
            // DebugDropFaces returns the two counts that are then logged as uncollected loads and
            // cached faces.
            var (decl, sp) = Art.DebugDropFaces();
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            await Frames(6);
            ArtLine($"soltadas ({decl} cargas sin recoger, {sp} en caché)");
        }
        DuelScreen.QaSoakField = false;
        GD.Print($"SOAK done: {pas} at-bats, {stalls} stalls, {spikes} spikes, {(Time.GetTicksMsec() / 1000.0 - start):0} s");
        GD.Print($"SOAK keys: {locks} pitches locked (K), {throws} released by the meter, {swings} swings (K), {playsBat} plays batting, {playsField} fielding (robot), {fans} BANCA fans");
        GD.Print("SOAK hitches (frames > 25 ms): " + hitch.Report());
        hitch.QueueFree();
        // The CSV is written only when --perf-out has a value. The count excludes the header row.
        if (memOut != "") { System.IO.File.WriteAllLines(memOut, csv); GD.Print($"SOAK memory CSV: {memOut} ({csv.Count - 1} readings)"); }
        // The game state is closed first, then the soak's database file and its -wal and -shm side
        // files are deleted if present.
        GameState.Close();
        string file = System.IO.Path.Combine(GameState.SavesDir, GameState.Slug(name) + ".db");
        foreach (var p in new[] { file, file + "-wal", file + "-shm" }) if (System.IO.File.Exists(p)) System.IO.File.Delete(p);

        // Arg returns the token after the first occurrence of the flag. It returns the default
        // when the flag is absent or is the last token.
        string Arg(string k, string d) { int i = Array.IndexOf(args, k); return i >= 0 && i + 1 < args.Length ? args[i + 1] : d; }
    }

    // One-line art diagnostic for Godot's log: the art cache counts next to the
    // texture, video and node monitors.
    static void ArtLine(string tag)
    {
        // Mon converts byte monitors to MB; the node count is read directly, so it stays a plain
        // count.
        double Mon(Godot.Performance.Monitor m) => Godot.Performance.GetMonitor(m) / 1048576.0;
        var a = Art.DebugFaces();
        GD.Print(string.Format(CultureInfo.InvariantCulture,
            "ART caras {0}: sin recoger {1} ({2} caras, {3} descartadas) · en caché {4} caras ≈{5:0} MB (caché total {6}) · tex {7:0} MB · video {8:0} MB · nodos {9:0}",
            tag, a.InFlight, a.FaceLoads, a.FacePending, a.FaceCached, a.FaceMb, a.Resident,
            Mon(Godot.Performance.Monitor.RenderTextureMemUsed),
            Mon(Godot.Performance.Monitor.RenderVideoMemUsed),
            Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectNodeCount)));
    }

    // --soak-slow art dump: the art cache per set against the texture monitor,
    // the first six textures, and every font's glyph sizes and atlases.
    static void DumpArt(int pas)
    {
        var rows = Art.DebugSizes();
        var sets = new System.Collections.Generic.SortedDictionary<string, (int n, double mb)>();
        double artMb = 0;
        foreach (var (path, w, h, bytes) in rows)
        {
            var set = path[..path.LastIndexOf('/')].Replace("res://assets/", "");
            // A set seen for the first time gets the default (0, 0) from TryGetValue, so its first
            // row starts the count at 1.
            sets.TryGetValue(set, out var s);
            sets[set] = (s.n + 1, s.mb + bytes);
            artMb += bytes;
        }
        double monTex = Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTextureMemUsed) / 1048576.0;
        // Whatever texture memory the Art cache does not account for is shown as the difference
        // between the two figures.
        GD.Print($"ART pa{pas}: Art cache ≈{artMb:0} MB of tex {monTex:0} MB (outside Art ≈{monTex - artMb:0} MB)");
        foreach (var (set, s) in sets) GD.Print($"ART   {set,-28} {s.n,3} textures ≈{s.mb,6:0.0} MB");
        foreach (var (path, w, h, bytes) in rows.Take(6)) GD.Print($"ART   top {path} {w}x{h} ≈{bytes:0.0} MB");
        double glyphMb = 0;
        foreach (var (family, sz, nsizes, mb, sizes) in Fonts.DebugGlyphs())
        {
            glyphMb += mb;
            // The size list is cut to 150 characters and ends with an ellipsis when it is longer.
            GD.Print($"GLYPH {family,-30} {sz,3} sizes {nsizes,3} atlases ≈{mb,6:0.0} MB  [{(sizes.Length > 150 ? sizes[..150] + "…" : sizes)}]");
        }
        GD.Print($"GLYPH total ≈{glyphMb:0.0} MB");
    }

    /// <summary>Headless soak observables, Godot's own performance monitors + RSS, one log line.</summary>
    static void Sample(string tag, int pas, int stalls, double start)
    {
        // Monitors are read raw here; each byte figure is divided by 1048576 in the format
        // arguments.
        double Mon(Godot.Performance.Monitor m) => Godot.Performance.GetMonitor(m);
        var rss = new Godot.Collections.Array();
        long rssKb = 0;
        // RSS is read with ps only on macOS and Linux. ps reports kilobytes, so rssKb / 1024 gives
        // MB; elsewhere, or if ps fails or prints nothing parseable, rss shows 0.
        if (OS.GetName() == "macOS" || OS.GetName() == "Linux")
            if (OS.Execute("ps", new[] { "-o", "rss=", "-p", OS.GetProcessId().ToString() }, rss) == 0 && rss.Count > 0)
                long.TryParse(rss[0].AsString().Trim(), out rssKb);
        // gcMB uses GC.GetTotalMemory(false), which does not force a collection first.
        GD.Print(string.Format(CultureInfo.InvariantCulture,
            "SOAK {0,-8} t={1,5:0}s pa={2,4} rss={3,6:0}MB static={4,6:0.0}MB objs={5,6:0} nodes={6,5:0} orphan={7,4:0} texMB={8,6:0.0} gcMB={9,6:0.0} stalls={10}",
            tag, Time.GetTicksMsec() / 1000.0 - start, pas, rssKb / 1024.0,
            Mon(Godot.Performance.Monitor.MemoryStatic) / 1048576.0,
            Mon(Godot.Performance.Monitor.ObjectCount), Mon(Godot.Performance.Monitor.ObjectNodeCount),
            Mon(Godot.Performance.Monitor.ObjectOrphanNodeCount),
            Mon(Godot.Performance.Monitor.RenderTextureMemUsed) / 1048576.0,
            GC.GetTotalMemory(false) / 1048576.0, stalls));
    }

    // Synthetic key event with both keycode and physical keycode set.
    static void Inject(Key k, bool down) => Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = down });
    /// <summary>
    /// Gives seconds from Godot's millisecond tick counter, the same clock the inline
    /// Time.GetTicksMsec() / 1000.0 reads use.
    /// </summary>
    static double NowS() => Time.GetTicksMsec() / 1000.0;
}
