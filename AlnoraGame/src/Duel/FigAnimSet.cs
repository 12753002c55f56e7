using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// The figurine's baked clips, loaded once from res://assets/figurin/anim/manifest.json and named for the roles
/// that play them. Each entry of its "clips" array holds: name, family, frames, joints, rate, loop [a, b],
/// bat, travel, cycleUnits/speedUnits/travelUnits, j (frames × joints × 3), root (frames × 3, optional),
/// events {name: seconds} and marks {bag|ball: [x, y]}; "file" may point to a JSON file beside the manifest that
/// holds the clip's arrays instead. Without the manifest the set is empty and the figures fall back to
/// <see cref="FigPose"/>.
/// </summary>
public sealed class FigAnimSet
{
    const string Dir = "res://assets/figurin/anim/";

    static FigAnimSet _set;

    /// <summary>The loaded set, or null while no clip is loaded (the procedural poses take over).</summary>
    public static FigAnimSet Current => _set is { _all.Count: > 0 } s ? s : null;

    readonly List<FigAnimClip> _all = new();
    public IReadOnlyList<FigAnimClip> Clips => _all;
    /// <summary>Metres per clip unit.</summary>
    public float MetresPerUnit = 1.0957f;

    public FigAnimClip Pitch, PitchSidearm, WindupFull, PitchIdle,
        CatcherReceive, CatcherIdle, CatcherRetrieve,
        FielderReady, FielderSet, RunnerLead, RunLoop, RunTurn,
        GroundThrow, ThrowFlip, ThrowSide, ThrowOver, ThrowCrowhop,
        SlideHead, SlideFeet, DiveLayout, DiveInfield, FlyCatch, ReceiveThrow, DpPivot, HbpReact,
        Swing, SwingMiss, Take, BatStance;
    /// <summary>Swing and stance per batting style 0..4 (see <see cref="FigKit.BatStyle"/>); a missing style falls
    /// back to <see cref="Swing"/> and <see cref="BatStance"/>.</summary>
    public readonly FigAnimClip[] Swings = new FigAnimClip[5], Stances = new FigAnimClip[5];

    /// <summary>True for the swing clips, whose contact pose meets the ball a little early.</summary>
    public bool IsSwing(FigAnimClip c) =>
        c != null && (c == Swing || c == SwingMiss || Array.IndexOf(Swings, c) >= 0);

    /// <summary>Loads the set the first time it is asked for; later calls return the same set.</summary>
    public static FigAnimSet EnsureLoaded()
    {
        if (_set != null) return _set;
        _set = new FigAnimSet();
        try { _set.Load(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            GD.PushWarning("FigAnimSet: manifest unreadable (" + e.Message + "); figures use procedural poses");
            _set = new FigAnimSet();
        }
        return _set;
    }

    void Load()
    {
        string text = ReadText(Dir + "manifest.json");
        if (text == null) return;
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.TryGetProperty("metresPerUnit", out var mpu)) MetresPerUnit = mpu.GetSingle();
        foreach (var e in root.GetProperty("clips").EnumerateArray())
        {
            var c = Parse(e);
            if (c == null) continue;
            _all.Add(c);
            Assign(c);
        }
    }

    static string ReadText(string path)
    {
        if (!Godot.FileAccess.FileExists(path)) return null;
        using var f = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
        return f?.GetAsText();
    }

    static FigAnimClip Parse(JsonElement e)
    {
        var c = new FigAnimClip
        {
            Name = e.GetProperty("name").GetString() ?? "",
            Family = e.TryGetProperty("family", out var fam) ? fam.GetString() ?? "" : "",
        };
        JsonDocument side = null;
        try
        {
            var data = e;
            if (e.TryGetProperty("file", out var file) && ReadText(Dir + file.GetString()) is { } ft)
            {
                side = JsonDocument.Parse(ft);
                data = side.RootElement;
            }
            c.Frames = Int(data, e, "frames");
            c.JointCount = Math.Min(FigAnimClip.MaxJ, Int(data, e, "joints"));
            c.Rate = Float(data, e, "rate", 30f);
            c.J = Floats(data, e, "j") ?? [];
            c.Root = Floats(data, e, "root");
            // A clip whose arrays do not cover its frames is skipped whole.
            if (c.Frames <= 0 || c.JointCount <= 0 || c.J.Length < c.Frames * c.JointCount * 3
                || (c.Root != null && c.Root.Length < c.Frames * 3))
            {
                GD.PushWarning($"FigAnimSet: clip {c.Name} has short arrays; skipped");
                return null;
            }
        }
        finally { side?.Dispose(); }
        c.Duration = e.TryGetProperty("duration", out var du) ? du.GetSingle() : (c.Frames - 1) / c.Rate;
        if (e.TryGetProperty("loop", out var lp) && lp.GetArrayLength() == 2)
        { c.LoopA = lp[0].GetInt32(); c.LoopB = lp[1].GetInt32(); }
        c.Bat = e.TryGetProperty("bat", out var bat) && bat.GetBoolean();
        c.Travel = e.TryGetProperty("travel", out var tr) && tr.GetBoolean();
        c.CycleUnits = Float(e, e, "cycleUnits", 0f);
        c.SpeedUnits = Float(e, e, "speedUnits", 0f);
        c.TravelUnits = Float(e, e, "travelUnits", 0f);
        if (e.TryGetProperty("events", out var ev) && ev.ValueKind == JsonValueKind.Object)
        {
            var list = new List<(string, float)>();
            foreach (var p in ev.EnumerateObject()) list.Add((p.Name, p.Value.GetSingle()));
            list.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            c.Events = list.ToArray();
        }
        if (e.TryGetProperty("marks", out var mk) && mk.ValueKind == JsonValueKind.Object)
            foreach (var p in mk.EnumerateObject())
            {
                var v = new Vector2(p.Value[0].GetSingle(), p.Value[1].GetSingle());
                // The ball has its own mark; any other key names a bag.
                if (p.Name == "ball") { c.MarkBall = v; c.HasBall = true; }
                else if (!c.HasBag) { c.MarkBag = v; c.HasBag = true; }
            }
        c.ResolveEvents();
        return c;
    }

    static int Int(JsonElement a, JsonElement b, string k) =>
        a.TryGetProperty(k, out var v) || b.TryGetProperty(k, out v) ? v.GetInt32() : 0;

    static float Float(JsonElement a, JsonElement b, string k, float d) =>
        a.TryGetProperty(k, out var v) || b.TryGetProperty(k, out v) ? v.GetSingle() : d;

    static float[] Floats(JsonElement a, JsonElement b, string k)
    {
        if (!a.TryGetProperty(k, out var v) && !b.TryGetProperty(k, out v)) return null;
        var r = new float[v.GetArrayLength()];
        int i = 0;
        foreach (var x in v.EnumerateArray()) r[i++] = x.GetSingle();
        return r;
    }

    /// <summary>Files a clip under the role its name gives it.</summary>
    void Assign(FigAnimClip c)
    {
        switch (c.Name)
        {
            case "pitch": Pitch = c; break;
            case "pitch_sidearm": PitchSidearm = c; break;
            case "windup_full": WindupFull = c; break;
            case "pitch_idle": PitchIdle = c; break;
            case "catcher_receive": CatcherReceive = c; break;
            case "catcher_idle": CatcherIdle = c; break;
            case "catcher_retrieve": CatcherRetrieve = c; break;
            case "fielder_ready": FielderReady = c; break;
            case "fielder_set": FielderSet = c; break;
            case "runner_lead": RunnerLead = c; break;
            case "run_loop": RunLoop = c; break;
            case "run_turn": RunTurn = c; break;
            case "ground_throw": GroundThrow = c; break;
            case "throw_flip": ThrowFlip = c; break;
            case "throw_side": ThrowSide = c; break;
            case "throw_over": ThrowOver = c; break;
            case "throw_crowhop": ThrowCrowhop = c; break;
            case "slide_head": SlideHead = c; break;
            case "slide_feet": SlideFeet = c; break;
            case "dive_layout": DiveLayout = c; break;
            case "dive_infield": DiveInfield = c; break;
            case "fly_catch": FlyCatch = c; break;
            case "receive_throw": ReceiveThrow = c; break;
            case "dp_pivot": DpPivot = c; break;
            case "hbp_react": HbpReact = c; break;
            case "swing": Swing = c; break;
            case "swing_miss": SwingMiss = c; break;
            case "take": Take = c; break;
            case "bat_stance": BatStance = c; break;
            default:
                if (c.Name.Length == 7 && c.Name.StartsWith("swing_") && c.Name[6] is >= '0' and <= '4')
                    Swings[c.Name[6] - '0'] = c;
                else if (c.Name.Length == 8 && c.Name.StartsWith("stance_") && c.Name[7] is >= '0' and <= '4')
                    Stances[c.Name[7] - '0'] = c;
                break;
        }
    }
}
