using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;

namespace Alnora.Game.Perf;

/// <summary>
/// Runtime instrumentation that measures the real frame: per-frame timing, GC activity, texture memory, draw calls, node
/// counts. Sections are recorded between <see cref="Begin"/> and <see cref="End"/> and written out by
/// <see cref="Report"/> and <see cref="WriteJson"/>.
/// <para>
/// Design that keeps the measurement honest: the frame clock is stamped in a <see cref="Node._Process"/> with
/// <c>ProcessPriority</c> = <c>int.MaxValue</c>, so every ordinary node's <c>_Process</c> has returned before the stamp and
/// the delta between two stamps is the cost of one rendered frame start-to-start; nothing is added to the measured spans.
/// </para>
/// </summary>
public partial class PerfProbe : Node
{
    /// <summary>A frame longer than this (in ms) is counted as a hitch and is a candidate for the section's worst frames.</summary>
    public const double HitchMs = 25.0;
    /// <summary>A frame longer than this (in ms) is counted in the section's <c>Over12_5Ms</c>.</summary>
    public const double SlowMs = 12.5;
    private const int CostCapacity = 8192;

    private readonly List<double> _frames = new(CostCapacity);
    private readonly List<double> _draws = new(CostCapacity);
    private readonly List<double> _at = new(CostCapacity);
    private ulong _last;
    private ulong _begin;
    private int _gc0, _gc1, _gc2;
    private bool _rec;

    /// <summary>Static so <see cref="Cost"/> does nothing while nobody is listening.</summary>
    private static readonly Dictionary<string, List<double>> Costs = new(32);
    /// <summary>True only WHILE recording.</summary>
    public static bool Active { get; private set; }

    public PerfProbe()
    {
        ProcessMode = ProcessModeEnum.Always;
        // Runs this node's _Process after every other node so the stamp closes the frame; Always
        // keeps it stamping while the tree is paused.
        ProcessPriority = int.MaxValue;
    }

    /// <summary>The five pipeline compilation counters (canvas, mesh, surface, draw, specialization).</summary>
    public static int[] Pipelines() => new[]
    {
        (int)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsCanvas),
        (int)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsMesh),
        (int)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSurface),
        (int)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw),
        (int)Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSpecialization),
    };

    public static void Cost(string name, double ms)
    {
        // Costs is static and shared by every probe, so a Cost call between sections is dropped
        // rather than accumulated.
        if (!Active) return;
        // Lists are kept across sections and only cleared in Begin, so a name measured once stays
        // allocated; End skips names with no samples.
        if (!Costs.TryGetValue(name, out var a)) Costs[name] = a = new List<double>(CostCapacity);
        a.Add(ms);
    }

    public void Begin(bool keepLast = false)
    {
        _frames.Clear(); _draws.Clear(); _at.Clear();
        // Clears all shared cost lists, including ones another probe filled, so only one section
        // should be recording at a time.
        foreach (var l in Costs.Values) l.Clear();
        // Default FLUSHES the previous-frame stamp: otherwise the first frame of a measured section spans whatever ran
        // before it and MaxMs reports that as a render hitch. keepLast keeps that span in the section.
        if (!keepLast) _last = 0;
        _begin = Time.GetTicksUsec();
        _rec = true;
        Active = true;
        // GC and pipeline counters are process-wide; End reports the difference, which includes
        // work not caused by the measured frames.
        _gc0 = GC.CollectionCount(0); _gc1 = GC.CollectionCount(1); _gc2 = GC.CollectionCount(2);
        _pipe0 = Pipelines();
    }

    private int[] _pipe0 = new int[5];
    public readonly List<Section> Sections = new();

    /// <summary>One measured section as written by <see cref="WriteJson"/>; renaming a field changes the JSON.</summary>
    public sealed record Section(
        string Name, int Frames, double AvgMs, double P50Ms, double P95Ms, double P99Ms, double MaxMs,
        int Hitches, double AvgDrawCalls, double MaxDrawCalls, double TextureMemMb, double ObjectCount, double OrphanNodes,
        Dictionary<string, double[]> Costs, double[][] Worst, int[] GcCollections, double MaxFirst2sMs, int[] Pipelines,
        int Over12_5Ms = 0, double P999Ms = 0);

    public Section End(string name)
    {
        // Clearing Active first stops Cost from adding to the lists while they are enumerated
        // below.
        _rec = false;
        Active = false;
        var ord = _frames.OrderBy(x => x).ToArray();
        // Nearest-rank percentile on the sorted frames: index ceil(q*n)-1, clamped to the last
        // element. With 200 frames, Q(0.95) takes ord[189] and Q(0.999) takes ord[199], the max;
        // an empty section gives 0.
        double Q(double q) => ord.Length == 0 ? 0 : ord[Math.Min(ord.Length - 1, (int)Math.Ceiling(q * ord.Length) - 1)];
        var costs = Costs
            .Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, kv =>
            {
                var s = kv.Value.OrderBy(x => x).ToArray();
                // Entry order is the JSON contract read by Report: [avg, median, max, count, p99].
                // Median is the upper middle, s[n/2], so 4 samples give s[2].
                return new[] { s.Average(), s[s.Length / 2], s[^1], s.Length, s[Math.Max(0, (int)Math.Ceiling(0.99 * s.Length) - 1)] };
            });
        var sec = new Section(
            name, ord.Length,
            ord.Length == 0 ? 0 : ord.Average(), Q(0.5), Q(0.95), Q(0.99), ord.Length == 0 ? 0 : ord[^1],
            ord.Count(x => x > HitchMs),
            _draws.Count == 0 ? 0 : _draws.Average(), _draws.Count == 0 ? 0 : _draws.Max(),
            (double)Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed) / 1048576.0,
            (double)Performance.GetMonitor(Performance.Monitor.ObjectCount),
            (double)Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount),
            costs,
            Enumerable.Range(0, _frames.Count)
                .Where(i => _frames[i] > HitchMs)
                .OrderByDescending(i => _frames[i])
                .Take(8)
                .Select(i => new[] { _at[i], _frames[i] })
                .ToArray(),
            new[] { GC.CollectionCount(0) - _gc0, GC.CollectionCount(1) - _gc1, GC.CollectionCount(2) - _gc2 },
            Enumerable.Range(0, _frames.Count).Where(i => _at[i] <= 2.0).Select(i => _frames[i]).DefaultIfEmpty(0).Max(),
            Pipelines().Zip(_pipe0, (a, b) => a - b).ToArray(),
            ord.Count(x => x > SlowMs),
            Q(0.999));
        // Sections only grows; Begin does not clear it, so Report and WriteJson cover every
        // section since the probe was created.
        Sections.Add(sec);
        return sec;
    }

    public override void _Process(double delta)
    {
        var now = Time.GetTicksUsec();
        // The first frame after a flushed Begin is only stamped, never recorded, because _last is
        // 0; a section therefore holds one frame fewer than the frames it spans.
        if (_rec && _last != 0)
        {
            // Ticks are microseconds: a 16667 µs gap records 16.667 ms. Both operands are ulong,
            // and the clock only moves forward, so the subtraction cannot wrap.
            _frames.Add((now - _last) / 1000.0);
            // Seconds since Begin, used to place worst frames in time and to pick the frames
            // counted in MaxFirst2sMs.
            _at.Add((now - _begin) / 1e6);
            _draws.Add(Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame));
        }
        _last = now;
    }

    /// <summary>Formats the recorded sections as a text table, headed by the engine version, video adapter, renderer and
    /// window settings at the time of the call.</summary>
    public string Report(Viewport vp)
    {
        var b = new StringBuilder();
        var win = vp.GetWindow();
        b.AppendLine($"== ALNORA perf · Godot {Engine.GetVersionInfo()["string"]} · {RenderingServer.GetVideoAdapterName()} · {RenderingServer.GetCurrentRenderingMethod()}");
        b.AppendLine($"   {Alnora.Game.Render.RenderTier.Describe()} · video memory {(double)Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0:0} MB at the end");
        b.AppendLine($"   window {win.Size.X}×{win.Size.Y} (mode {win.Mode}) · screen scale {DisplayServer.ScreenGetScale():0.##} · refresh {DisplayServer.ScreenGetRefreshRate():0} Hz · vsync {DisplayServer.WindowGetVsyncMode()} · max_fps {Engine.MaxFps}");
        b.AppendLine($"   {"section",-16} {"frames",6} {"avg",7} {"p50",7} {"p95",7} {"p99",7} {"max",7} {"hitch",6} {"draws",6} {"texMB",7} {"objs",7} {"orphan",6}");
        foreach (var s in Sections)
        {
            b.AppendLine($"   {s.Name,-16} {s.Frames,6} {s.AvgMs,7:0.00} {s.P50Ms,7:0.00} {s.P95Ms,7:0.00} {s.P99Ms,7:0.00} {s.MaxMs,7:0.00} {s.Hitches,6} {s.AvgDrawCalls,6:0} {s.TextureMemMb,7:0.0} {s.ObjectCount,7:0} {s.OrphanNodes,6:0}");
            b.AppendLine($"      p99.9 {s.P999Ms:0.00} ms · frames over {SlowMs} ms: {s.Over12_5Ms}");
            b.AppendLine($"      .NET GC collections gen0/1/2: {s.GcCollections[0]}/{s.GcCollections[1]}/{s.GcCollections[2]} · worst frame in the first 2 s: {s.MaxFirst2sMs:0.0} ms · pipelines compiled canvas/mesh/surface/draw/spec: {string.Join("/", s.Pipelines)}");
            if (s.Worst.Length > 0) b.AppendLine("      worst: " + string.Join("  ", s.Worst.Select(w => $"{w[1]:0.0} ms @ {w[0]:0.00}s")));
            // Indices follow the order built in End: 4 is p99, 2 is max, 3 is count.
            foreach (var (key, c) in s.Costs) b.AppendLine($"      {key}: avg {c[0]:0.00} ms · median {c[1]:0.00} · p99 {c[4]:0.00} · max {c[2]:0.00} · n={c[3]:0}");
        }
        return b.ToString();
    }

    public void WriteJson(string path) => File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(Sections, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
}
