using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using FileAccess = Godot.FileAccess;
using QualeNix.Generation;
using QualeNix.Models;
using Alnora.Game.Perf;

namespace Alnora.Game.Ui;

/// <summary>
/// Visual identity per team. Every club color is on the league's official
/// style sheet (ref/ALNORA_complete_style_sheet/); this registry mirrors it for code
/// that isn't a UiBrand theme variation. Anything painted from team data
/// should go through For(), so a repaint is a one-file change.
/// </summary>
public sealed record TeamArt(string Bleed, string Cap, string Body, string Sleeves);

public static class Art
{
    public const string IllustrationsDir = "res://assets/illustrations/teams/";

    static readonly Dictionary<string, Texture2D> Cache = new();
    static readonly Queue<string> Pending = new();
    static readonly HashSet<string> Queued = new();
    static readonly HashSet<string> Started = new();
    static readonly List<string> Ready = new();
    static readonly HashSet<string> Discard = new();

    /// The team's registered art, or one built from its own colors when the
    /// team isn't in the registry.
    public static TeamArt For(Team t)
    {
        if (!Teams.TryGetValue(t.Abbr, out var a))
            return new TeamArt(t.PrimaryColor, t.PrimaryColor, t.SecondaryColor, t.PrimaryColor);
        return a;
    }

    public static Color Bleed(Team t) => Color.FromHtml(For(t).Bleed);

    /// Loaded-or-fallback, and remembered: a file missing at runtime warns
    /// once, then every later draw is a plain dictionary hit instead of
    /// Godot's per-frame
    ///     E 0:00:14:0801   load_resource: Failed loading resource […].svg.
    public static Texture2D Tex(string res)
    {
        // A hit may hold null: a path already found missing answers null from here without
        // touching the loader again.
        if (Cache.TryGetValue(res, out var hit)) return hit;
        // A direct demand means the path is wanted, so any pending discard from a release is
        // cancelled before it loads.
        Discard.Remove(res);
        Texture2D t = null;
        // A path in Started must be taken through LoadThreadedGet, which blocks until the threaded
        // load finishes; loading it again synchronously would leave that handle uncollected.
        if (Started.Remove(res))
        {
            var tr = Stopwatch.GetTimestamp();
            // The status is checked before the get only to report whether this call had to wait on
            // an unfinished load.
            bool wait = PerfProbe.Active && ResourceLoader.LoadThreadedGetStatus(res)
                == ResourceLoader.ThreadLoadStatus.InProgress;
            t = ResourceLoader.LoadThreadedGet(res) as Texture2D;
            if (wait) GD.Print($"ART wait {res} {Stopwatch.GetElapsedTime(tr).TotalMilliseconds:0.0} ms");
        }
        else if (ResourceLoader.Exists(res))
        {
            var sw = Stopwatch.GetTimestamp();
            t = GD.Load<Texture2D>(res);
            // Only the synchronous branch records the claim here; threaded loads were already
            // claimed when Request queued them.
            if (_claim is not null && IsPlayerFace(res)) _claim.Add(res);
            if (PerfProbe.Active) GD.Print($"ART sync load {res} {Stopwatch.GetElapsedTime(sw).TotalMilliseconds:0.0} ms");
        }
        else
            NotImported(res);
        // Failures are cached as null too, so a missing file warns once and every later call is a
        // dictionary hit.
        Cache[res] = t;
        return t;
    }

    /// Loaded already? "Is it in the cache", but as a read-only question
    /// rather than an empty-then-fill: Tex load-and-caches, and Tex(x) == null
    /// is then indistinguishable from a cache miss.
    public static bool IsLoaded(string res) => Cache.ContainsKey(res);

    /// Start an async load and return at once; the texture lands in the cache
    /// when CollectStarted drains whatever is still unfinished. Everything dialog-shaped,
    /// and most room-shaped, uses this — a frame that pops in is better than a
    /// game that stops while sixty PNGs decode.
    ///
    /// Paths missing from disk are reported once by StartPending and then answer
    /// from the cache, so one broken reference is one warning, not one per frame.
    public static void Request(string res)
    {
        if (Cache.ContainsKey(res)) return;
        // Re-demanded while draining: it IS wanted, so don't discard it.
        if (Started.Contains(res)) { Discard.Remove(res); return; }
        // Queued mirrors Pending so a repeated request costs one set lookup instead of a scan of
        // the queue.
        if (!Queued.Add(res)) return;
        Pending.Enqueue(res);
        if (_claim is not null && IsPlayerFace(res)) _claim.Add(res);
    }

    static HashSet<string> _claim;

    /// A region's claim on the player faces: while one is open, every faces
    /// path requested or loaded lands in it, and ReleaseClaim gives back
    /// whatever that made resident but nothing else.
    public static HashSet<string> BeginClaim() => _claim = new();
    public static void ReleaseClaim(HashSet<string> claim)
    {
        if (claim is null) return;
        // Only the open claim is closed; releasing an older claim leaves a newer one collecting.
        if (ReferenceEquals(_claim, claim)) _claim = null;
        // Empty is the common shape — most duels wear the faces already on
        // screen, so the offense and defense halves ask for the same path and
        // the second one finds it cached. And under --keep-duel-faces there is
        // nothing to do at all.
        if (claim.Count == 0 || KeepClaims) { claim.Clear(); return; }
        var t0 = Stopwatch.GetTimestamp();
        int done = 0, waits = 0, disc = 0;
        foreach (string p in claim)
        {
            // A path queued again after this claim was opened belongs to that later request, so it
            // is left alone.
            if (Queued.Contains(p)) continue;                     // still wanted by a later region
            if (Cache.Remove(p)) { done++; continue; }
            // Not cached and not started means the load already landed elsewhere or was never made
            // resident here.
            if (!Started.Contains(p)) continue;                   // already settled, or already settling
            if (ResourceLoader.LoadThreadedGetStatus(p) == ResourceLoader.ThreadLoadStatus.InProgress)
            {
                // Still loading — collecting it here would block on the read.
                // It stays in Started; CollectStarted or FinishStarted takes it
                // when it's ready or a pass ends.
                if (Discard.Add(p)) disc++;
                continue;
            }
            // A finished load must still be taken out of the loader, or its handle would keep the
            // texture alive.
            Started.Remove(p);
            Discard.Remove(p);
            ResourceLoader.LoadThreadedGet(p);                    // recollect; nothing needs holding
            waits++;
        }
        claim.Clear();
        var t1 = Stopwatch.GetTimestamp();
        // Without the Collect the textures whose only reference was a dropped
        // cache entry sit until the GC gets to them on its own.
        if (done + waits + disc > 0) Collect();
        if (PerfProbe.Active) PerfProbe.Cost("art.claim", (t1 - t0) * 1000.0 / Stopwatch.Frequency);
        if (OS.IsStdOutVerbose() || ClaimLog)
            GD.Print($"Art: caras soltadas · {done} en caché, {waits} cargas sin recoger, {disc} en vuelo · {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0.00} ms");
    }

    /// <summary>
    /// Read once at type initialisation, so the flag only takes effect from the command line at
    /// startup.
    /// </summary>
    static readonly bool KeepClaims = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--keep-duel-faces") >= 0;

    static readonly bool ClaimLog = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--soak-art") >= 0;

    /// Everything requested but not yet in the cache: queued plus in flight.
    /// A loading dialog watches this fall to zero instead of counting frames.
    public static int PendingCount => Pending.Count + Started.Count;

    /// Push the queue at the dispatcher. Always called one frame after a
    /// request: until then the whole batch is still dequeueable, and handing
    /// each file over as it is asked for would throttle the loader to its own
    /// cost instead of saturating the I/O slots.
    ///
    /// Paths that don't exist are reported once (NotImported) and cached as null.
    public static void StartPending()
    {
        // The whole batch is handed over in one pass so the loader sees every request at once.
        while (Pending.Count > 0)
        {
            string r = Pending.Dequeue();
            Queued.Remove(r);
            if (Cache.ContainsKey(r)) continue;
            // Missing paths are cached as null here so neither Request nor Tex asks the loader
            // about them again.
            if (!ResourceLoader.Exists(r)) { NotImported(r); Cache[r] = null; continue; }
            // A refused request falls back to Tex, which loads synchronously.
            if (ResourceLoader.LoadThreadedRequest(r, "Texture2D", false, ResourceLoader.CacheMode.Reuse) == Error.Ok) Started.Add(r);
            else Tex(r);
        }
    }

    /// Collect finished loads from the dispatcher, under a millisecond budget
    /// and a count cap. Returns whether loads are still in flight.
    ///
    /// Paths a release evicted while they were in flight (Discard) are
    /// collected and dropped here rather than cached.
    public static bool CollectStarted(double budgetMs, int maxCount = int.MaxValue)
    {
        var t0 = Stopwatch.GetTimestamp();
        Ready.Clear();
        // Finished paths are gathered first because Tex removes from Started, which cannot change
        // while it is being enumerated.
        foreach (var s in Started)
            if (ResourceLoader.LoadThreadedGetStatus(s) != ResourceLoader.ThreadLoadStatus.InProgress) Ready.Add(s);
        foreach (var r in Ready)
        {
            // A discarded load is still collected, to free the loader's handle, then disposed
            // instead of cached.
            if (Discard.Remove(r))
            {
                Started.Remove(r);
                (ResourceLoader.LoadThreadedGet(r) as Texture2D)?.Dispose();
                continue;
            }
            Tex(r);
            // The budget is checked after each texture, so at least one finished load is always
            // taken per call, even with a zero budget or cap. For example, maxCount 3 takes at
            // most three.
            if (--maxCount <= 0 || Stopwatch.GetElapsedTime(t0).TotalMilliseconds >= budgetMs) break;
        }
        return Started.Count > 0;
    }

    /// End a pass: recollect whatever the handles still hold so none
    /// survives it, leak nothing.
    public static int FinishStarted()
    {
        // The count is read before clearing so the caller learns how many loads were never
        // collected in time.
        int n = Started.Count;
        bool verbose = OS.IsStdOutVerbose();
        foreach (var s in Started)
        {
            // The result is thrown away; the call exists only so the loader releases its handle.
            ResourceLoader.LoadThreadedGet(s);
            if (verbose) GD.Print("Art: uncollected load " + s);
        }
        Started.Clear();
        Discard.Clear();
        Pending.Clear();
        Queued.Clear();
        return n;
    }

    /// Hand the caller its texture at once. Loads it if nobody drained it
    /// first, so the callback always has something to show — loading is meant
    /// to happen behind a screen, not afterwards.
    public static void When(string res, Action<Texture2D> ready)
    {
        // Tex blocks on an unfinished threaded load, so the callback always runs synchronously,
        // before this returns.
        ready(Tex(res));
    }

    public static void WhenAll(string[] res, Action<Texture2D[]> ready)
    {
        var tex = new Texture2D[res.Length];
        for (int i = 0; i < res.Length; i++) tex[i] = Tex(res[i]);
        ready(tex);
    }

    static void NotImported(string res)
    {
        // Without this, --export-pack (which skips unimported files instead of
        // running the import pipeline like --export-release) ships players
        // whose portraits silently vanish.
        if (FileAccess.FileExists(res))
            GD.PushError($"Asset sin importar: {res} (godot-mono --headless --path . --import)");
    }

    /// Forget every cached texture under a prefix, so its RID can be freed
    /// instead of rotting away forever in a dictionary nobody reads.
    public static void Release(string prefix)
    {
        if (Drop(prefix) > 0)
            Collect();
    }

    /// Forget exactly these paths and only these — no prefix match to step on
    /// paths a neighbouring cache shares it with (Release("assets/players/")
    /// used to take the duel's faces out from under the career's screens,
    /// which had requested them asynchronously and were still reading).
    ///
    /// Whatever is in the cache is dropped; whatever is still loading is
    /// discarded as it lands; whatever is still queued leaves the queue.
    public static void ReleaseExact(IReadOnlyList<string> paths)
    {
        var t0 = Stopwatch.GetTimestamp();
        int dropped = 0;
        HashSet<string> dequeue = null;
        foreach (var p in paths)
        {
            if (Cache.Remove(p)) dropped++;
            // An in-flight path counts as dropped only the first time it is marked, so repeats in
            // paths are not double counted.
            if (Started.Contains(p) && Discard.Add(p)) dropped++;
            if (Queued.Remove(p)) (dequeue ??= new()).Add(p);
        }
        if (dequeue is not null)
            for (int n = Pending.Count; n > 0; n--)
            {
                string r = Pending.Dequeue();
                if (!dequeue.Contains(r)) Pending.Enqueue(r);
            }
        var t1 = Stopwatch.GetTimestamp();
        if (dropped > 0) Collect();
        if (PerfProbe.Active)
        {
            PerfProbe.Cost("art.release", (t1 - t0) * 1000.0 / Stopwatch.Frequency);
            PerfProbe.Cost("art.collect", Stopwatch.GetElapsedTime(t1).TotalMilliseconds);
        }
    }

    // --- retention -----------------------------------------------------

    static int _gcStage;
    static bool _gcHooked;

    static void Collect()
    {
        // Without a SceneTree there are no frames to spread over, so one full collection runs at
        // once.
        if (Engine.GetMainLoop() is not SceneTree tree)
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, false);
            return;
        }
        // Resetting the stage restarts the sequence at gen0 when a new release arrives
        // mid-sequence, and the handler is hooked only once.
        _gcStage = 0;
        if (_gcHooked) return;
        _gcHooked = true;
        // One collection stage per frame, driven from the tree's ProcessFrame.
        tree.ProcessFrame += CollectStep;
    }

    static void CollectStep()
    {
        var t0 = Stopwatch.GetTimestamp();
        int stage = _gcStage++;
        // gen0, gen1, then a non-blocking full collection, each stage on its
        // own frame so none shares one.
        if (stage < 2) GC.Collect(stage, GCCollectionMode.Forced, true);
        else GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, false);
        if (PerfProbe.Active) PerfProbe.Cost($"art.gc{stage}", Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
        // The handler unhooks itself after the full pass, so the sequence costs nothing between
        // releases.
        if (stage >= 2 && Engine.GetMainLoop() is SceneTree tree)
        {
            tree.ProcessFrame -= CollectStep;
            _gcHooked = false;
        }
    }

    static int Drop(string prefix)
    {
        var ks = new List<string>();
        // Keys are collected before removing because the dictionary cannot change while it is
        // being enumerated.
        foreach (var k in Cache.Keys)
            if (k.StartsWith(prefix, StringComparison.Ordinal)) ks.Add(k);
        foreach (var k in ks) Cache.Remove(k);
        int dropped = ks.Count;
        foreach (var s in Started)
            if (s.StartsWith(prefix, StringComparison.Ordinal) && Discard.Add(s)) dropped++;
        // Queued paths under the prefix leave the queue; the rest keep their order.
        if (Pending.Count == 0) return dropped;
        var keep = new List<string>();
        while (Pending.Count > 0)
        {
            var r = Pending.Dequeue();
            if (r.StartsWith(prefix, StringComparison.Ordinal)) Queued.Remove(r);
            else keep.Add(r);
        }
        foreach (var r in keep)
        {
            Pending.Enqueue(r);
        }
        return dropped;
    }

    /// Every face texture the engine is actually holding: threaded loads still
    /// in flight and cache entries, next to the overall in-flight, discard and
    /// cache counts.
    public static (int InFlight, int FaceLoads, int FacePending, int FaceCached, double FaceMb, int Resident) DebugFaces()
    {
        int flight = 0, cached = 0;
        double mb = 0;
        foreach (var s in Started)
            if (IsPlayerFace(s)) flight++;
        foreach (var (path, t) in Cache)
        {
            if (t is null || !IsPlayerFace(path)) continue;
            cached++;
            // Four bytes per RGBA8 pixel, times 1.333 for mipmaps, in MiB. For example, 512×512
            // gives 1 MiB × 1.333 ≈ 1.33.
            mb += (double)t.GetWidth() * t.GetHeight() * 4 * 1.333 / (1 << 20);
        }
        // FacePending reports every discard, not just faces.
        return (Started.Count, flight, Discard.Count, cached, mb, Cache.Count);
    }

    /// Evict the face residency the engine is holding without deallocating
    /// anything: drop the cache references, drop the pending discards, pop the
    /// collected loads. The TextureRects that have these textures are still
    /// alive and still parented — they reference the Godot objects directly,
    /// not by path — so this releases what the *cache* owns, not what the
    /// scene tree owns.
    public static (int Popped, int Dropped) DebugDropFaces()
    {
        var flight = new List<string>();
        foreach (var s in Started) if (IsPlayerFace(s)) flight.Add(s);
        foreach (var p in flight)
        {
            // In-flight face loads are taken out of the loader even when unfinished, which blocks
            // until each one lands.
            ResourceLoader.LoadThreadedGet(p);
            Started.Remove(p);
            Discard.Remove(p);
        }
        var cached = new List<string>();
        foreach (var k in Cache.Keys) if (IsPlayerFace(k)) cached.Add(k);
        foreach (var k in cached) Cache.Remove(k);
        return (flight.Count, cached.Count);
    }

    public static List<(string Path, int W, int H, double Mb)> DebugSizes()
    {
        var rows = new List<(string, int, int, double)>();
        foreach (var (path, t) in Cache)
            if (t is not null)
                rows.Add((path, t.GetWidth(), t.GetHeight(), t.GetWidth() * (double)t.GetHeight() * 4 * 1.333 / (1 << 20)));
        // Largest first, so the heaviest textures head the list.
        rows.Sort((a, b) => b.Item4.CompareTo(a.Item4));
        return rows;
    }

    static bool IsPlayerFace(string res) =>
        res.StartsWith("res://assets/players/faces/", StringComparison.Ordinal);

    // --- team paths -------------------------------------------------------
    // One shape for every asset a team has, derived from its abbreviation —
    // so adding a province to LeagueData is the whole registration.

    /// The registry For() reads, built once from the league's provinces.
    public static readonly IReadOnlyDictionary<string, TeamArt> Teams =
        LeagueData.Provinces.ToDictionary(p => p.Abbr,
            p => new TeamArt(p.Primary, p.Uniform.Cap, p.Uniform.Body, p.Uniform.Sleeves));

    /// Every request a team can make, in one place: the screen that needs the
    /// identity asks with the team in hand.
    public static void RequestTeam(string abbr)
    {
        Request(IllustrationPath(abbr));
        Request(WordmarkPath(abbr));
        Request(CapMarkPath(abbr));
        Request(LogoPath(abbr));
        Request(LogoBigPath(abbr));
    }

    /// Let go of the big emblems of every province but the user's team.
    /// The chip-size set stays resident: it is what every list row and the
    /// header draw from.
    public static void ReleaseBigLogos()
    {
        // With no career loaded home is null, and every province's big emblem is dropped.
        string home = GameState.Career?.UserTeam.Abbr;
        int dropped = 0;
        foreach (var p in LeagueData.Provinces)
            if (p.Abbr != home) dropped += Drop(LogoBigPath(p.Abbr));
        if (dropped > 0) Collect();
    }

    public static string LogoPath(string abbr) => "res://assets/emblems_chip/" + abbr + ".png";
    public static string LogoBigPath(string abbr) => "res://assets/emblems/" + abbr + ".png";
    public static string WordmarkPath(string abbr) => "res://assets/wordmarks/" + abbr + ".png";
    public static string CapMarkPath(string abbr) => "res://assets/capmarks/" + abbr + ".png";
    public static string IllustrationPath(string abbr) => IllustrationsDir + abbr + ".png";

    // --- team assets ------------------------------------------------------

    public static Texture2D Wordmark(string abbr) => Tex(WordmarkPath(abbr));
    public static Texture2D CapMark(string abbr) => Tex(CapMarkPath(abbr));

    /// The chip-size emblem: a roster row, a match log and the pre-game strip
    /// all ask for this.
    public static Texture2D Logo(string abbr) =>
        Tex(LogoPath(abbr)) ?? Tex(LogoBigPath(abbr)); // a club added without its chip set says so once; the bigger one keeps its lists whole

    /// The big crest for a display doorway.
    public static Texture2D LogoBig(string abbr) => Tex(LogoBigPath(abbr));

    public static Texture2D TeamIllustration(string abbr) => Tex(IllustrationPath(abbr));

    public static Texture2D LeagueLogo => Tex("res://assets/league/ALNORA.png");
    public static Texture2D LeagueWordmark => Tex("res://assets/league/ALNORA_wordmark.png");
    public static Texture2D LeagueWordmarkCompact => Tex("res://assets/league/ALNORA_wordmark_compact.png");

    public static Texture2D Trophy => Tex("res://assets/trophies/ALNORA_trophy_cutout.png");

    // --- display ----------------------------------------------------------

    /// Where `tex` lands when fit inside `box`: within `pad` of its edges,
    /// never enlarged, never taller than `maxH`.
    public static Rect2 FitRect(Texture2D tex, Rect2 box, float pad = 0, float ax = 0.5f,
        float ay = 0.5f, float maxH = float.MaxValue)
    {
        var s = tex.GetSize();
        // The padded area clamps at zero, so a box smaller than twice the pad collapses to a
        // zero-sized rect rather than going negative.
        float w = Math.Max(0, box.Size.X - 2 * pad), h = Math.Max(0, box.Size.Y - 2 * pad);
        // The scale is capped at 1 and by maxH. For example, a 200×100 texture in a 100×100 box
        // with pad 0 gets f = 0.5, landing as 100×50.
        float f = Math.Min(Math.Min(w / s.X, h / s.Y), Math.Min(1f, maxH / s.Y));
        var sz = s * f;
        // ax and ay place the leftover space: 0.5 centres, 0 pins to the start edge, 1 to the far
        // edge.
        return new(box.Position.X + pad + (w - sz.X) * ax,
            box.Position.Y + pad + (h - sz.Y) * ay, sz);
    }

    /// An emblem stretched over a rect, modulated white unless told otherwise.
    public static void DrawLogo(CanvasItem ci, Texture2D tex, Rect2 r, Color? modulate = null)
        => ci.DrawTextureRect(tex, r, false, modulate ?? Godot.Colors.White);

    /// Paint `tex` stretched over `dst` (which may sit partly outside `bounds`)
    /// restricted to the parts that are inside — reveals a texture a corner at a
    /// time.
    public static void DrawClipped(CanvasItem ci, Texture2D tex, Rect2 dst, Vector2 bounds, Color? modulate = null)
    {
        var vis = dst.Intersection(new Rect2(Vector2.Zero, bounds));
        if (vis.Size.X <= 0 || vis.Size.Y <= 0) return;
        var img = tex.GetSize();
        // The source region is the visible part's share of dst scaled to texture pixels. For
        // example, dst 100 wide with its left 20 outside, on a 200-pixel texture, samples from x =
        // 40.
        var src = new Rect2((vis.Position - dst.Position) / dst.Size * img, vis.Size / dst.Size * img);
        ci.DrawTextureRectRegion(tex, vis, src, modulate ?? Godot.Colors.White);
    }

    // --- controls ---------------------------------------------------------

    public static Godot.TextureRect Picture(Texture2D tex, float height, float? width = null) => new()
    {
        Texture = tex, ExpandMode = Godot.TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = Godot.TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
        CustomMinimumSize = new(width ?? (tex is null ? height : height * tex.GetWidth() / tex.GetHeight()), height),
    };
}

/// An emblem in a fixed box, repainted when the box is resized.
public partial class LogoCell : Godot.Control
{
    readonly Godot.Texture2D _tex;
    const float PadShare = .07f;

    /// Alpha over the whole emblem, already painted on. 1 = unchanged.
    public float Dim = 1;

    public LogoCell(string abbr, float height, float? minWidth = null)
    {
        _tex = Art.Logo(abbr);
        MouseFilter = Godot.Control.MouseFilterEnum.Ignore;
        // Width comes from 86% of the height at the emblem's aspect ratio; without a texture the
        // box stays square.
        float w = _tex is not null ? height * .86f * _tex.GetWidth() / _tex.GetHeight() : height,
            slot = minWidth ?? 0;
        // Four spare pixels are added after rounding up, and minWidth can only widen the cell,
        // never shrink it.
        CustomMinimumSize = new(Math.Max(slot, MathF.Ceiling(w) + 4), height);
    }

    /// <summary>
    /// Drawing depends on Size, so every resize needs a redraw or the emblem keeps its old fit.
    /// </summary>
    public override void _Notification(int what) { if (what == NotificationResized) QueueRedraw(); }

    // Pad by share of the box's own height, never an absolute.
    public override void _Draw()
    {
        // The pad is rounded to whole pixels, 7% of the height, so the emblem edge lands on a
        // pixel boundary.
        if (_tex is not null) DrawTextureRect(_tex, Art.FitRect(_tex, new(Godot.Vector2.Zero, Size),
            MathF.Round(Size.Y * PadShare), 0.5f, 0.5f, float.MaxValue), false,
            new Godot.Color(1, 1, 1, Dim));
    }
}
