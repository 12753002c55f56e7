using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using QualeNix.Models;
using Alnora.Game;
using Alnora.Game.Duel;

namespace Alnora.Lab;

/// <summary>A lab sheet of the figurine animation clips: each clip plays in its own cell,
/// posed by the baked player and drawn by the game's own painter. It can also save a single
/// screenshot or a numbered frame sequence.</summary>
public sealed partial class FigAnimLab : Node2D
{
    private readonly List<(FigAnimClip c, FigActor a)> _cells = new();
    private readonly List<Vector2> _centre = new();   // the centre of each clip's reach, to keep it on its own cell
    private readonly Dictionary<string, List<(string k, Vector2 m)>> _marks = new();
    private readonly FigPainter _painter = new();
    private readonly FigBatch _batch = new();
    private readonly Vector3[] _s = new Vector3[20], _b = new Vector3[20];
    private readonly Vector2[] _quad = new Vector2[4];   // the bag's footprint, at its place in the world
    private readonly Vector2[] _ring = new Vector2[5];   // …and its outline
    private static readonly Color Paper = new("#F1E6CF"), Ink = FigPainter.Ink,
        Grass = new("#B9B48A"), Bag = new("#FBF7EC"), Ball = new("#FFFFFF");
    private static readonly float[] Speeds = { 1f, 1.4f, 0.25f };
    private FigAnimSet _set;
    private float _t;
    private int _speed;
    private bool _paused;
    private bool _mirror;
    private string _shot;
    private int _shotFrames;
    private Font _font;
    private int _cols = 6;
    private HashSet<string> _only;     // --lab-clips a,b,c: which clips to show
    private bool _root;                // --lab-root: clips play where the root takes them
    private float _fig = .5f;
    private float? _hd;                // --lab-hd (°): the heading, overriding the role's own
    private string _seq;               // --lab-seq DIR: render _seqN frames and quit (a real video)
    private float _seqFps = 30f, _seqDur = -1;
    private int _seqTick, _seqN;

    // sequence mode: the first frames read back from the viewport can be stale, so we
    // wait a few frames, then draw the clip from i/fps and save it: it IS frame i, for any fps.
    private const int SeqWarm = 4;
    private bool _ball;                // --lab-ball: draw the ball too
    public void Configure(string shot, float t, bool mirror)
    { _shot = shot; _t = t; _mirror = mirror; _paused = shot != null; }

    /// <summary>Reads the lab's command-line switches: --lab-clips A,B,C, --lab-cols N,
    /// --lab-root, --lab-ball, --lab-hd DEG, --lab-fig F, --lab-seq DIR, --lab-seq-fps N
    /// and --lab-seq-dur S.</summary>
    private void ParseReview()
    {
        static float Num(string v, float d) => float.TryParse(v, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var f) ? f : d;
        var args = OS.GetCmdlineUserArgs();
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            var v = i + 1 < args.Length ? args[i + 1] : "";
            if (a == "--lab-clips")
            {
                _only = new HashSet<string>(v.Split(',', StringSplitOptions.RemoveEmptyEntries));
                i++;
            }
            else if (a == "--lab-cols")
            {
                // At least one column; a bad number falls back to 6.
                _cols = Math.Max(1, (int)Num(v, 6));
                i++;
            }
            else if (a == "--lab-root") _root = true;
            else if (a == "--lab-ball") _ball = true;
            else if (a == "--lab-hd")
            {
                _hd = Mathf.DegToRad(Num(v, 0)); i++;
            }
            else if (a == "--lab-fig")
            {
                // The figure's size as a share of the cell's height, kept between 5% and 100%.
                _fig = Math.Clamp(Num(v, .5f), .05f, 1.0f); i++;
            }
            else if (a == "--lab-seq") { _seq = Path.GetFullPath(v); i++; }
            else if (a == "--lab-seq-fps") { _seqFps = Math.Max(1, Num(v, 30)); i++; }
            else if (a == "--lab-seq-dur") { _seqDur = Num(v, -1); i++; }
        }
    }

    private void LoadMarks()
    {
        using var f = Godot.FileAccess.Open("res://assets/figurin/anim/manifest.json", Godot.FileAccess.ModeFlags.Read);
        // No manifest means no marks; the sheet still draws.
        if (f == null) return;
        using var doc = JsonDocument.Parse(f.GetAsText());
        foreach (var c in doc.RootElement.GetProperty("clips").EnumerateArray())
        {
            // Clips without a marks object get no entry, and so draw no bags or ball.
            if (!c.TryGetProperty("marks", out var m) || m.ValueKind != JsonValueKind.Object) continue;
            var list = new List<(string, Vector2)>();
            foreach (var k in m.EnumerateObject())
                list.Add((k.Name, new Vector2(k.Value[0].GetSingle(), k.Value[1].GetSingle())));
            _marks[c.GetProperty("name").GetString()] = list;
        }
    }
    public override void _Ready()
    {
        ParseReview();
        _set = FigAnimSet.EnsureLoaded();
        LoadMarks();
        _font = ThemeDB.FallbackFont;
        FigKit.LoadSkins();
        var ind = LabKit.Team("IND", true);
        var scu = LabKit.Team("SCU", false);
        var id = 0;
        // the sheet: one cell per clip, each figure with its own kit, skin and number
        foreach (var c in _set.Clips)
        {
            if (_only != null && !_only.Contains(c.Name)) continue;
            var a = new FigActor
            {
                Role = c.Family switch
                {
                    "pitcher" => FigRole.Pitcher, "batter" => FigRole.Batter,
                    "runner" => FigRole.Runner, "catcher" => FigRole.Catcher, _ => FigRole.Fielder
                },
                Kit = new FigKit
                {
                    Id = id, Name = c.Name.ToUpperInvariant(), Num = (7 + id * 3).ToString(),
                    Skin = id % 6, Team = id % 2 == 0 ? ind : scu
                },
                SwingK = 1f, Pos = Vector2.Zero
            };
            _cells.Add((c, a));
            // With --lab-root the clip moves through the world, so its reach is centred to keep it
            // inside its cell; without it the root stays at the cell's centre.
            _centre.Add(_root ? PathCentre(c) : Vector2.Zero);
            id++;
        }
        if (_seq != null)
        {
            Directory.CreateDirectory(_seq);
            var d = _seqDur;
            // With no --lab-seq-dur, the sequence lasts as long as the longest clip, one-shots
            // counting their 0.4 s rest. Example: a 1.2 s one-shot and a 1.5 s loop give 1.6 s, or
            // 48 frames at 30 fps.
            if (d <= 0) foreach (var (c, _) in _cells) d = Math.Max(d, c.Loops ? c.Duration : c.Duration + .4f);
            _seqN = Math.Max(1, (int)MathF.Round(d * _seqFps));
            // The sequence drives time itself, so normal playback is paused.
            _paused = true; _t = 0;
        }
        GD.Print($"FigAnimLab: {_cells.Count} clips, " +
                 (_seq != null ? $"sequence {_seqN} frames → {_seq}"
                  : (_shot != null ? $"capture t={_t:0.###} → {_shot}" : "running")));
    }

    /// <summary>The centre of a clip's whole reach — the root's excursion and the mark table,
    /// sampled thirty times a second.</summary>
    private Vector2 PathCentre(FigAnimClip c)
    {
        // Starts with an inverted box so the first sample sets both corners.
        var lo = new Vector2(1e9f, 1e9f); var hi = -lo;
        // The small epsilon lets float steps still take the sample at the clip's last instant.
        for (float t = 0; t <= c.Duration + 1e-4f; t += 1f / 30f)
        {
            c.Sample(t, _s, false, out var j);
            var p = ClipXY(_s[0], j);
            lo = lo.Min(p); hi = hi.Max(p);
        }
        if (_marks.TryGetValue(c.Name, out var ms)) foreach (var (_, m) in ms) { lo = lo.Min(m); hi = hi.Max(m); }
        return (lo + hi) * .5f;
    }

    /// <summary>A joint's place on the ground plane, turned by the root's heading and moved
    /// by its travel.</summary>
    private static Vector2 ClipXY(Vector3 j, Vector3 root)
    {
        var ch = MathF.Cos(root.Z); var sh = MathF.Sin(root.Z);
        return new Vector2(root.X + j.X * ch - j.Y * sh, root.Y + j.X * sh + j.Y * ch);
    }
    /// <summary>A joint's position at time t, on the clip's ground plane, with its height.</summary>
    private Vector3 JointAt(FigAnimClip c, float t, int j)
    {
        c.Sample(Math.Clamp(t, 0, c.Duration), _b, _mirror, out var root);
        var p = ClipXY(_b[j], root);
        return new Vector3(p.X, p.Y, _b[j].Z);
    }

    /// <summary>Where the ball is at time t, and whether it is to be drawn at all.</summary>
    private bool BallAt(FigAnimClip c, float t, out Vector3 p)
    {
        p = default;
        // Joints 9 and 10 are swapped when mirrored, so the same hand throws in both views; 3/4
        // and 7/8 are swapped the same way below.
        int fo = _mirror ? 9 : 10, so = _mirror ? 10 : 9;
        // A clip with no catch time falls back to its field time; a negative value means neither
        // exists.
        float rel = c.ReleaseT, rec = c.CatchT >= 0 ? c.CatchT : c.FieldT;
        float imp = c.Event("impact", -1);
        bool retrieve = c.Name == "catcher_retrieve";
        float dir = _mirror ? -1f : 1f;
        if (imp >= 0)
        {
            // an impact: the ball comes in to the contact point, then leaves it
            var f = JointAt(c, imp, _mirror ? 4 : 3);
            // The contact point sits 35% of the way from joint 3 towards joint 7 at the impact
            // moment.
            var th = f + (JointAt(c, imp, _mirror ? 8 : 7) - f) * 0.35f;
            // The ball shows only from 0.25 s before impact until 1.2 s after it.
            if (t < imp - 0.25f) return false;
            if (t <= imp)
            {
                var a = (imp - t) / 0.25f;
                // Before impact a runs from 1 down to 0, so the ball comes in along a straight
                // line and lands on the contact point exactly at impact.
                p = th + new Vector3(-1.2f * a, 5.5f * a * dir, 0.4f * a); return true;
            }
            float u = t - imp;
            if (u > 1.2f) return false;
            // After impact the ball follows a toss with half-gravity 4.9, kept 0.03 above the
            // ground so it never sinks below.
            var h = Math.Max(0.03f, th.Z + 1.2f * u - 4.9f * u * u);
            p = new Vector3(th.X + 1.4f * u, th.Y - 1.1f * u * dir, h);
            return true;
        }
        if (rec >= 0 && t < rec)
        {
            var h = JointAt(c, rec, retrieve ? fo : so);
            if (retrieve || c.Name == "ground_throw")
            {
                p = retrieve
                    ? new Vector3(h.X, h.Y, 0.04f)                           // on the ground
                    : h + new Vector3(4f * (rec - t), 0, 0);                 // rolling in to the glove
                if (!retrieve) p.Z = Math.Max(0.04f, p.Z);
                // A retrieved ball is shown on the ground for any time before the catch; a ground
                // throw's ball rolls in only over its last second.
                return t > rec - (retrieve ? 99 : 1f);
            }
            float s = rec - t;
            if (s > 0.45f) return false;
            var v = c.Name == "dp_pivot" ? new Vector3(-0.44f, -0.9f * dir, 0) : new Vector3(1, 0, 0);
            // The added lift is zero at s = 0 and s = 0.45, so the arc starts and ends at the
            // hand's height.
            p = h + v * (9 * s) + new Vector3(0, 0, 2.2f * s * (0.45f - s) * 4);
            return true;
        }
        if (rel >= 0 && t >= rel)
        {
            var h = JointAt(c, rel, fo);
            float s = t - rel;
            // After release the ball is drawn for 0.5 s only.
            if (s > 0.5f) return false;
            var v = new Vector3(1, 0, 0);
            p = h + v * (22f * s) + new Vector3(0, 0, 0.6f * s - 4.9f * s * s);
            return true;
        }
        if (rec >= 0)                                          // caught: the ball rides in a hand
        {
            // When a release follows the catch, the ball moves to the throwing hand at most 0.18 s
            // after the catch, or halfway to the release if that is sooner.
            float rcov = rel > rec ? rec + Math.Min(0.18f, (rel - rec) * .5f) : 1e9f;
            p = JointAt(c, t, retrieve || t >= rcov ? fo : so);
            return true;
        }
        // Pitcher clips hold the ball in the throwing hand even with no release time.
        if (rel >= 0 || c.Family == "pitcher")
        { p = JointAt(c, t, fo); return true; }     // held in the throwing hand
        return false;                               // no ball in this clip
    }

    /// <summary>The way a role faces on the sheet.</summary>
    private static float Heading(string family) => family switch
    {
        "pitcher" => -MathF.PI / 2f,
        "catcher" => MathF.PI / 2f,
        "batter" => 0f,
        "runner" => -0.35f,
        _ => -MathF.PI / 2f
    };

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey k && k.Pressed)
        {
            switch (k.Keycode)
            {
                case Key.Space: _paused = !_paused; break;
                case Key.Right: _t += 1f / 60f; break;
                // Stepping back stops at zero; stepping forward has no upper limit, since each
                // cell wraps its own time.
                case Key.Left: _t = Math.Max(0, _t - 1f / 60f); break;
                case Key.M: _mirror = !_mirror; break;
                case Key.S: _speed = (_speed + 1) % Speeds.Length; break;
                case Key.Escape: AppShutdown.Quit(GetTree()); break;
                // Other keys return early, so they cause no redraw.
                default: return;
            }
            QueueRedraw();
        }
    }

    public override void _Process(double delta)
    {
        if (_seq != null)
        {
            int i = _seqTick++;
            // The first SeqWarm+1 ticks (0..4) only pose and redraw; the viewport image is saved
            // from tick 5 on, so each capture shows the pose set one tick earlier.
            if (i > SeqWarm)
            {
                int n = i - SeqWarm - 1;                 // zero-based output frame
                GetViewport().GetTexture().GetImage()
                    .SavePng(Path.Combine(_seq, $"f_{n:0000}.png"));
                // Stops right after the last of _seqN frames is written; the count is always at
                // least 1, so a zero or negative duration still yields one frame.
                if (n + 1 >= _seqN) { GD.Print($"FigAnimLab: wrote {_seqN} frames to {_seq}"); AppShutdown.Quit(GetTree()); return; }
            }
            // Sequence frames are timed by tick count, never by delta, so frame n holds the pose
            // at n/fps whatever the real frame rate. Example: at 30 fps, tick 8 saves output frame
            // 3 and then poses t = 4/30 s for the next save.
            _t = Math.Max(0, i - SeqWarm) / _seqFps;   // deterministic: frame n IS time n/fps
            QueueRedraw();
            return;
        }
        if (!_paused) _t += (float)delta * Speeds[_speed];
        QueueRedraw();
        // A screenshot is read back only on the sixth processed frame, so the first frames, which
        // can be stale, never reach the file.
        if (_shot != null && ++_shotFrames == 6)
        {
            var img = GetViewport().GetTexture().GetImage();
            var err = img.SavePng(_shot);
            GD.Print(err == Error.Ok ? $"FigAnimLab: saved {_shot} ({img.GetWidth()}×{img.GetHeight()}, t={_t:0.###})"
                                     : $"FigAnimLab: could not save {_shot}: {err}");
            AppShutdown.Quit(GetTree());
        }
    }

    public override void _Draw()
    {
        var vp = GetViewportRect().Size;
        DrawRect(new Rect2(Vector2.Zero, vp), Paper);
        // No more columns than clips, so a short list fills the width.
        int cols = Math.Min(_cols, Math.Max(1, _cells.Count));
        int rows = (_cells.Count + cols - 1) / cols;
        const float head = 40f;
        var cw = vp.X / cols; var ch = (vp.Y - head) / Math.Max(1, rows);
        DrawString(_font, new Vector2(14, 26),
                   $"Figurín · clips  t={_t:0.00}s  ×{Speeds[_speed]:0.##}{(_mirror ? "  ZURDO" : "")}" +
                   $"{(_paused && _seq == null ? "  (pausa)" : "")}   Space · ←/→ · M · S",
                   HorizontalAlignment.Left, -1, 16, Ink);
        for (int i = 0; i < _cells.Count; i++)
        {
            var (c, a) = _cells[i];
            var cell = new Rect2(i % cols * cw, head + i / cols * ch, cw, ch);
            DrawRect(cell.Grow(-4), new Color(Grass, .35f), true);
            // This length must match the one used to size the sequence, or the last frames would
            // cut a one-shot's rest short.
            float len = c.Loops ? c.Duration : c.Duration + .4f;     // a one-shot rests 0.4s
            // Every cell shares one clock and wraps it by its own length, so clips of different
            // lengths drift apart over time.
            float tc = _t % len;
            // Past its end a one-shot holds its final pose until the cell's time wraps.
            c.Sample(Math.Min(tc, c.Duration), _s, _mirror, out var root);
            FigAnimClip.ToActor(_s, a);
            a.BatBaked = c.Bat;
            a.BatK = _s[18]; a.BatT = _s[19];
            a.Mirror = _mirror;
            a.Kit.ThrowsL = _mirror;
            a.Kit.Bats = _mirror ? Hand.L : Hand.R;
            var hd = (_hd ?? Heading(c.Family))
                   + (_mirror && c.Family == "batter" ? MathF.PI : 0f);   // a left-handed batter stands in the other box
            float r = ch * _fig;
            var cam = new FigCam { Half = new(cell.GetCenter().X, cell.Position.Y + ch * (_root ? .6f : .66f)),
                                   C = Vector2.Zero, Z = 26f, S = r / 45.479202f };
            // Centres are taken from unmirrored samples, so mirroring flips their Y to match the
            // mirrored pose.
            var ctr = _centre[i]; if (_mirror) ctr.Y = -ctr.Y;
            float hc = MathF.Cos(hd), hs = MathF.Sin(hd);
            // Maps clip ground coordinates to the cell: shift by the reach centre, turn by the
            // heading, scale to the figure's size.
            Vector2 W(Vector2 u) { var v = u - ctr; return new Vector2(v.X * hc - v.Y * hs, v.X * hs + v.Y * hc) * cam.S; }
            if (_root)
            {
                a.Pos = W(new Vector2(root.X, root.Y));
                a.Hd = hd + root.Z;     // the root's own turn on top of the cell's heading
            }
            else { a.Pos = Vector2.Zero; a.Hd = hd; }
            if (_marks.TryGetValue(c.Name, out var ms))
                foreach (var (k, mu) in ms)
                {
                    var m = _mirror ? new Vector2(mu.X, -mu.Y) : mu;
                    // Without --lab-root the figure stays at the origin, so marks are shifted by
                    // the root's travel to stay put relative to the figure.
                    if (!_root) m -= new Vector2(root.X, root.Y);
                    var u = W(m);
                    if (k != "ball")
                    {
                        // a bag: its square footprint, filled and outlined
                        const float h = .19f;
                        for (int j = 0; j < 4; j++)
                        {
                            var o = W(m + new Vector2(j == 0 || j == 3 ? -h : h, j < 2 ? -h : h));
                            _ring[j] = _quad[j] = cam.ToS(o.X, o.Y);
                        }
                        _ring[4] = _ring[0];
                        DrawColoredPolygon(_quad, Bag);
                        DrawPolyline(_ring, Ink, 1.5f);
                        continue;
                    }
                    DrawCircle(cam.ToS(u.X, u.Y), Math.Max(2.5f, .045f * cam.S * 26f), Ball);
                    DrawArc(cam.ToS(u.X, u.Y), Math.Max(2.5f, .045f * cam.S * 26f), 0, Mathf.Tau, 16, Ink, 1.2f);
                }
            _painter.Draw(this, _batch, a, cam);
            _batch.Flush(GetCanvasItem());
            if (_ball && BallAt(c, Math.Min(tc, c.Duration), out var bp))
            {
                // The ball gets the same root shift as the marks, so it lines up with the figure
                // in both modes.
                var u = W(_root ? new Vector2(bp.X, bp.Y) : new Vector2(bp.X - root.X, bp.Y - root.Y));
                var s = cam.ToS(u.X, u.Y);
                var rr = Math.Max(3.5f, .075f * cam.S * 26f);
                DrawCircle(s, rr * .9f, new Color(0, 0, 0, .18f));   // its shadow on the ground
                // The ball is lifted on screen by its height, so its shadow stays on the ground
                // point below it.
                var hb = s - new Vector2(0, bp.Z * cam.S * 26f * .9f);
                DrawCircle(hb, rr, Ball);
                DrawArc(hb, rr, 0, Mathf.Tau, 16, Ink, 1.2f);
            }
            // the event stamp: the event firing near this moment, bar plants and lifts
            string stamp = "";
            foreach (var (n, t) in c.Events)
                if (!n.StartsWith("plant")
                    && !n.StartsWith("lift")
                    && MathF.Abs(t - tc) < .1f) stamp = n.ToUpperInvariant();
            DrawString(_font, cell.Position + new Vector2(10, 20), c.Name, HorizontalAlignment.Left, -1, 15, Ink);
            DrawString(_font, cell.Position + new Vector2(10, 38),
                $"{Math.Min(tc, c.Duration):0.00}/{c.Duration:0.00}s {stamp}", HorizontalAlignment.Left, -1, 12,
                stamp.Length > 0 ? new Color("#962818") : Ink);
        }
    }
}
