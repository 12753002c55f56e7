using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using Alnora.Game;
using Alnora.Game.Duel;

namespace Alnora.Lab;

/// <summary>
/// The <b>figure lab</b>: jogs one figurín in place and renders it with the <em>real</em>
/// shipped shaders — jersey, toon band, ink shell, face — on a flat ground whose shader draws
/// a capsule shadow projected along the sun.
///
/// <para>The shaders and <c>lab_params.json</c> are polled and hot-reloaded; a shader that
/// fails to compile is put back to its last good code.</para>
///
/// <para><b>Operator knobs:</b> Left/Right turn the camera ±15°, Up/Down zoom, R resets both.
/// <code>--lab-shot PATH</code> (plus <c>--lab-t</c>, <c>--lab-size</c>, <c>--lab-yaw</c>,
/// <c>--lab-zoom</c>, <c>--lab-focus</c>, <c>--lab-role</c>) renders one frame to a PNG and
/// quits; <c>--lab-anim</c> (with <c>--lab-mirror</c>) shows <see cref="FigAnimLab"/> instead.</para>
///
/// <para>Window placement: the last position and size the user chose are kept across
/// restarts (see <see cref="FixWindow"/>/<see cref="SaveWinRect"/>).</para>
/// </summary>
public sealed partial class FigLab : Node3D
{
    const float JogSpd = 3.2f;
    static float Fov => LabParams.P.Camera.Fov;
    static readonly Color Paper = Color.FromHtml("#F1E6CF");
    readonly FigActor _a = new() { Role = FigRole.Fielder };
    readonly LabRig _rig = new();
    readonly Camera3D _cam = new() { Fov = Fov, Near = 0.05f, Far = 50f };
    readonly MeshInstance3D _ground = new();
    ShaderMaterial _groundMat;
    static readonly float S = 1.0633432f;
    Vector3 _sun = new Vector3(-0.55f, 1f, -0.42f).Normalized();
    float _t; // sim time
    const string GroundPath = "res://src/Lab/FigLab/shaders/lab_ground.gdshader";

    // -- command line -----------------------------------------------------------------
    float? _cliYaw, _cliZoom, _cliFocus;   // a set value is authoritative; a null one defaults to the JSON
    string _cliRole;
    float _kYaw;   // key-nudge yaw offset (Left/Right ±15°) — added onto the yaw for one session, never written anywhere
    float _kZoom = 1f;   // key-nudge zoom factor (Up/Down)
    Camera3D _shotCam;                      // the 3D camera the SubViewport renders through in --lab-shot mode
    string _shot;                           // --lab-shot output path
    SubViewport _vp;
    int _shotFrames;
    Vector2I _shotSize = new(1200, 900);

    // -- hot reload -------------------------------------------------------------------
    // Watched-source mtime poll, twice a second.
    readonly List<Watched> _watch = [];
    DateTime _paramsMtime;
    double _pollT;
    LabLogger _log;

    // -- window geometry --------------------------------------------------------------
    // The user's last placement survives restarts in WinFile. FixWindow re-applies our own
    // rect a few times during start-up; after that SaveWinRect writes back only a rect that
    // differs from ours, i.e. one the user moved or resized.
    const string WinFile = "user://figlab_window.txt";
    Rect2I _winRect;
    /// <summary>In-process age of the window, accumulated in <see cref="_Process"/> until the
    /// last placement pass.</summary>
    double _winFixT;
    static readonly double[] WinFixAt = [.25, .70, 1.50, 3.0];   // re-place the window this many seconds in

    // -- animation preview (--lab-anim) -----------------------------------------------
    // Hands the window to FigAnimLab instead of the 3D figure.
    bool _anim, _animMirror;

    // -- shadow: capsules projected along the sun onto the ground shader --------------
    readonly Vector2[] _sa = new Vector2[16], _sb = new Vector2[16];
    readonly float[] _sr = new float[16];

    // ---------------------------------------------------------------------------------
    public override void _Ready()
    {
        ParseArgs();
        if (_anim)
        {
            var cl = new CanvasLayer();
            var anim = new FigAnimLab();
            anim.Configure(_shot, _t, _animMirror);
            cl.AddChild(anim);
            AddChild(cl);
            GetWindow().ContentScaleMode = Window.ContentScaleModeEnum.Disabled;
            DisplayServer.WindowSetTitle("Figurín lab · mocap");
            if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            SetProcess(false);
            SetProcessUnhandledInput(false);
            // These nodes were never added to the tree, so they must be freed explicitly.
            _rig.Free(); _cam.Free(); _ground.Free();   // never added to the tree
            return;
        }
        _log = new LabLogger();
        OS.AddLogger(_log);
        var pp = ProjectSettings.GlobalizePath("res://src/Lab/FigLab/lab_params.json");
        // The current mtime is recorded here so PollParams does not reload the file it just
        // loaded.
        _paramsMtime = File.Exists(pp) ? File.GetLastWriteTimeUtc(pp) : default;
        var loaded = LabParams.Load(out var err);
        if (loaded != null) LabParams.P = loaded;
        else GD.Print("FigLab: lab_params.json ERROR, using the defaults: " + err);

        LabMats.ApplyJersey(LabParams.P.Jersey);
        _cam.Fov = Fov;

        SetKit();
        _a.Pos = Vector2.Zero; _a.Z0 = 0f;
        AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = Paper,
                TonemapMode = Godot.Environment.ToneMapper.Linear,
            },
        });

        var groundShader = LabMats.FromFile(GroundPath);
        _groundMat = new ShaderMaterial { Shader = groundShader };
        _ground.Mesh = new PlaneMesh { Size = new Vector2(8f, 8f) };
        _ground.MaterialOverride = _groundMat;
        _ground.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(_ground);

        AddChild(_rig);
        _rig.Bind(_a);
        AddChild(_cam);
        _cam.Current = true;
        PlaceCam();

        Watch("res://src/Lab/FigLab/shaders/lab_toon.gdshader", LabMats.Toon);
        Watch("res://src/Lab/FigLab/shaders/lab_ink.gdshader", LabMats.InkShader);
        Watch("res://src/Lab/FigLab/shaders/lab_jersey.gdshader", LabMats.Jersey);
        Watch("res://src/Lab/FigLab/shaders/lab_face.gdshader", LabFace.Shader);
        Watch(GroundPath, groundShader);
        ReadSun();

        GetWindow().ContentScaleMode = Window.ContentScaleModeEnum.Disabled;

        if (_shot != null)
        {
            _vp = new SubViewport
            {
                Size = _shotSize, Msaa3D = Viewport.Msaa.Msaa4X,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always, TransparentBg = false,
            };
            // The capture renders through its own camera inside the SubViewport.
            _shotCam = new Camera3D { Fov = Fov, Near = _cam.Near, Far = _cam.Far,
                Transform = _cam.Transform };
            _vp.AddChild(_shotCam); AddChild(_vp); _shotCam.Current = true;
            var full = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen());
            // The capture window is a small fixed rect. The image size comes from _shotSize, not
            // from the window.
            _winRect = new Rect2I(full.Position + new Vector2I(40, 40), new Vector2I(320, 240));
        }
        else
        {
            GetViewport().Msaa3D = Viewport.Msaa.Msaa4X;
            _winRect = LoadWinRect();
        }

        FixWindow();
        DisplayServer.WindowSetTitle("Figurín lab");

        Step();
        GD.Print($"FigLab: {(_shot != null ? $"capture t={_t:0.###} → {_shot}" : "running")}; watching " +
                 string.Join(", ", _watch.Select(x => x.Res)));
    }
    /// <summary>Force the window to the one state we want: windowed first (and nothing else
    /// on that pass), then borderless, always-on-top and resize-disabled cleared, then our
    /// size and position.</summary>
    void FixWindow()
    {
        if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            // Changing the mode is the only thing done on this pass. The flags, size and position
            // are applied by a later FixWindow call, once the window is windowed.
            return;
        }
        foreach (var flag in new[] { DisplayServer.WindowFlags.Borderless, DisplayServer.WindowFlags.AlwaysOnTop, DisplayServer.WindowFlags.ResizeDisabled })
            if (DisplayServer.WindowGetFlag(flag))
                DisplayServer.WindowSetFlag(flag, false);

        if (DisplayServer.WindowGetSize() != _winRect.Size) DisplayServer.WindowSetSize(_winRect.Size);
        if (DisplayServer.WindowGetPosition() != _winRect.Position) DisplayServer.WindowSetPosition(_winRect.Position);
    }
    /// <summary>The user's own last placement, validated against what is on screen: a record
    /// of the wrong size or on no screen is deleted and the default (top-right quarter of the
    /// current screen) is used.</summary>
    static Rect2I LoadWinRect()
    {
        var usable = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen());
        // The cap is half the usable area, but never below 320×240. On a 1920×1040 usable area
        // that gives 960×520, placed flush at the top-right.
        var cap    = new Vector2I(Mathf.Max(320, usable.Size.X / 2), Mathf.Max(240, usable.Size.Y / 2));
        var def    = new Rect2I(new Vector2I(usable.Position.X + usable.Size.X - cap.X, usable.Position.Y), cap);
        var p = ProjectSettings.GlobalizePath(WinFile);
        if (File.Exists(p))
        {
            try
            {
                // A malformed number or fewer than four values throws and falls through to the
                // default. In that case the file is kept.
                var v = File.ReadAllText(p).Split(',').Select(int.Parse).ToArray();
                var r = new Rect2I(v[0], v[1], v[2], v[3]);
                bool fits = r.Size.X >= 320 && r.Size.Y >= 240 && r.Size.X <= cap.X && r.Size.Y <= cap.Y;
                if (fits)
                {
                    for (int i = 0; i < DisplayServer.GetScreenCount(); i++)
                        if (DisplayServer.ScreenGetUsableRect(i).Grow(60).Encloses(r)) return r;
                }
                // Reached only when the size is out of range or no screen encloses the rect.
                File.Delete(p);   // off every screen, or not even the right shape — don't keep trying
            }
            catch { /* keep the default */ }
        }
        return def;
    }
    void SaveWinRect()
    {
        if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed) return;
        var r = new Rect2I(DisplayServer.WindowGetPosition(), DisplayServer.WindowGetSize());
        // A rect equal to the last one applied or saved means the user has not moved or resized
        // the window.
        if (r == _winRect) return;   // still where we put it -> nothing the user did
        _winRect = r;
        try { File.WriteAllText(ProjectSettings.GlobalizePath(WinFile), $"{r.Position.X},{r.Position.Y},{r.Size.X},{r.Size.Y}"); }
        catch { /* best effort */ }
    }
    /// <summary>Role comes from <c>--lab-role</c> if given, else from the params; the kit is
    /// rebuilt from the params.</summary>
    void SetKit()
    {
        var kp = LabParams.P.Kit;
        var roleS = (_cliRole ?? kp.Role).ToLowerInvariant();
        // Any role other than batter or pitcher, in any letter case, becomes Fielder.
        _a.Role = roleS == "batter" ? FigRole.Batter : roleS == "pitcher" ? FigRole.Pitcher : FigRole.Fielder;
        _a.Kit = new FigKit
        {
            Id = 1, Name = "LAB", Num = kp.Num, ThrowsL = kp.ThrowsL, Skin = kp.Skin,
            Team = LabKit.Team(kp.Team, kp.Home, kp.Colors),
        };
    }
    void PollParams()
    {
        var pp = ProjectSettings.GlobalizePath("res://src/Lab/FigLab/lab_params.json");
        DateTime m;
        try { m = File.Exists(pp) ? File.GetLastWriteTimeUtc(pp) : default; } catch { return; }
        if (m == _paramsMtime) return;
        _paramsMtime = m;
        var p = LabParams.Load(out var err);
        if (p == null) { GD.Print("FigLab: lab_params.json ERROR, keeping the last good params: " + err); return; }
        LabParams.P = p;
        // Cached meshes are dropped before the rig is rebuilt, so the rebuild picks up the new
        // params. The rig is then rebound because Rebuild replaces its parts.
        LabMeshes.Invalidate();
        LabMats.ApplyJersey(p.Jersey);
        SetKit();
        _rig.Rebuild();
        _rig.Bind(_a);
        _cam.Fov = Fov;
        if (_shotCam != null) _shotCam.Fov = Fov;   // --lab-shot renders through this camera
        PlaceCam();
        GD.Print($"FigLab: reloaded lab_params.json ({DateTime.Now:HH:mm:ss})");
    }
    /// <summary>Look-at orbit around an aim point on the figure's vertical axis. The aim is
    /// the focus height if one is set, else it slides from AimLo to AimHi as the zoom grows.</summary>
    void PlaceCam()
    {
        var cam = LabParams.P.Camera;
        var yaw = (_cliYaw ?? cam.Yaw) + _kYaw;
        // The floor of 0.1 keeps the Dist / zoom division finite.
        var zoom = Mathf.Max(0.1f, (_cliZoom ?? cam.Zoom) * _kZoom);
        var focus = _cliFocus ?? cam.Focus;
        // Without a focus height, the aim is AimLo at zoom 1 and AimHi at zoom 2.5 and above. At
        // zoom 1.75 it is halfway between them. Any negative focus means "not set".
        var aim = focus >= 0 ? focus : Mathf.Lerp(cam.AimLo, cam.AimHi, Mathf.Clamp((zoom - 1f) / 1.5f, 0f, 1f));
        var target = new Vector3(0f, aim, 0f);
        // The camera distance shrinks as zoom grows: zoom 2 halves Dist.
        var az = Mathf.DegToRad(cam.Az + yaw); var dr = cam.Dist / zoom;
        // Elev is the raw y component before normalising, not an angle. Elev 1 gives a 45°
        // downward view.
        var dir = new Vector3(Mathf.Sin(az), cam.Elev, Mathf.Cos(az)).Normalized();
        var eye = target + dir * dr;
        var t3 = new Transform3D(Basis.LookingAt(target - eye, Vector3.Up), eye);
        _cam.Transform = t3;
        if (_shotCam != null) _shotCam.Transform = t3;
    }
    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventKey k || !k.Pressed) return;
        switch (k.Keycode)
        {
            case Key.R:     _kYaw = 0; _kZoom = 1; break;          // reset the key nudges
            case Key.Left:  _kYaw -= 15f; break;
            case Key.Right: _kYaw += 15f; break;
            // Key zoom stays within 0.25 to 4, reached in ×1.25 steps.
            case Key.Up:    _kZoom = Mathf.Min(4f, _kZoom * 1.25f); break;
            case Key.Down:  _kZoom = Mathf.Max(0.25f, _kZoom / 1.25f); break;
            default: return;
        }
        PlaceCam();
    }

    // =============================================================== input --
    void ParseArgs()
    {
        var a = OS.GetCmdlineUserArgs();
        for (int i = 0; i < a.Length; i++)
        {
            // A flag given last reads an empty value. Its parse fails, the setting stays
            // unchanged, and the extra i++ simply ends the loop.
            var nxt = i + 1 < a.Length ? a[i + 1] : "";
            switch (a[i])
            {
                case "--lab-shot": _shot = nxt; i++; break;
                // The invariant culture makes "0.5" parse the same whatever the system locale is.
                case "--lab-t": if (TryFloat(nxt, out var tv)) _t = tv; i++; break;
                case "--lab-yaw": if (TryFloat(nxt, out var yv)) _cliYaw = yv; i++; break;
                // A zoom of 0.1 or less is ignored, leaving the JSON value in use.
                case "--lab-zoom": if (TryFloat(nxt, out var zv) && zv > 0.1f) _cliZoom = zv; i++; break;
                case "--lab-focus": if (TryFloat(nxt, out var fv)) _cliFocus = fv; i++; break;   // m above the feet; overrides AimLo/AimHi
                case "--lab-role": _cliRole = nxt; i++; break;
                case "--lab-size":
                    var wh = nxt.Split('x');
                    if (wh.Length == 2 && int.TryParse(wh[0], out var w) && int.TryParse(wh[1], out var h))
                        _shotSize = new Vector2I(Mathf.Max(16, w), Mathf.Max(16, h));
                    i++; break;
                case "--lab-anim": _anim = true; break;
                case "--lab-mirror": _animMirror = true; break;
            }
        }
        // Relative capture paths would land in whatever cwd the job inherited — resolve
        // now, while we still know it (res:// and user:// are left for _Process's
        // GlobalizePath).
        if (_shot != null && !_shot.StartsWith("/") && !_shot.StartsWith("res://") && !_shot.StartsWith("user://"))
            _shot = Path.GetFullPath(_shot);
    }
    internal static bool TryFloat(string v, out float x) =>
        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out x);

    public override void _Process(double delta)
    {
        // Time is frozen in shot mode, so the capture shows exactly the pose at --lab-t.
        if (_shot == null) _t += (float)delta;
        _pollT -= delta;
        if (_pollT <= 0)
        {
            _pollT = 0.5;
            Poll();
            PollParams();
            // 3.0 is the last WinFixAt entry. Saving earlier could record a rect caught
            // mid-placement. Shot mode never saves, so its 320×240 capture window never overwrites
            // the user's placement.
            if (_winFixT > 3.0 && _shot == null) SaveWinRect();   // after the placement passes, only a user move ever differs
        }
        if (_winFixT <= 3.0)
        {
            // Each WinFixAt time fires once, on the frame whose step crosses it, even when a long
            // frame crosses several at once.
            double t0 = _winFixT; _winFixT += delta;
            foreach (double v in WinFixAt)
                if (t0 < v && _winFixT >= v) FixWindow();
        }
        Step();
        // Eight frames pass before the grab so the SubViewport has rendered the posed figure with
        // the final uniforms. The pre-increment means the capture fires exactly once.
        if (_shot != null && _vp != null && ++_shotFrames == 8)
        {
            var img = _vp.GetTexture().GetImage();
            var dst = (_shot.StartsWith("res://") || _shot.StartsWith("user://"))
                ? ProjectSettings.GlobalizePath(_shot) : _shot;
            var err = img.SavePng(dst);
            GD.Print(err == Error.Ok ? $"FigLab: saved {dst} ({img.GetWidth()}×{img.GetHeight()}, t={_t:0.###})"
                                     : $"FigLab: could not save {dst}: {err}");
            AppShutdown.Quit(GetTree(), 0);
        }
    }

    /// <summary>One frame of the jog: the gait phase follows the lab time, the actor is posed
    /// with that locomotion pose, the rig follows, and the lens uniforms and the shadow are
    /// brought up to date.</summary>
    void Step()
    {
        // Gait phase in radians, wrapped to [0, τ). One stride cycle takes 3.7 / JogSpd ≈ 1.156 s
        // of lab time. For example, at _t = 1 s the phase is 3.2 / 3.7 ≈ 0.865 of a turn, about
        // 5.43 rad.
        float a = _t * JogSpd * Mathf.Tau / 3.7f % Mathf.Tau;
        var loc = FigPose.Loco(in FigPose.Stand, JogSpd, a);
        _a.Pose(in loc, 0f, -1.5707964f, Vector2.Zero, true);
        _rig.Apply(_a, S);

        // In shot mode the lens uniforms must match the SubViewport's size, not the small
        // window's.
        var vp2 = _vp == null ? GetWindow().Size : _vp.Size;
        // Focal length in pixels for the current render height: (height / 2) / tan(fov / 2). With
        // a 900 px view and a 50° fov this is 450 / tan 25° ≈ 965 px.
        LabMats.SetFocal(vp2.Y * 0.5f / Mathf.Tan(Mathf.DegToRad(Fov) * 0.5f));
        // Pixel scale is 1 at a 900 px tall view and 1.33 at 1200 px, so on-screen widths follow
        // the render height.
        LabMats.SetPxScale(vp2.Y / 900f);

        UpdateShadow();
    }

    // =============================================================== look -----
    Vector2 P(Vector3 w) { var q = w - _sun * (w.Y / _sun.Y); return new Vector2(q.X, q.Z); }

    /// <summary>Projects the body's capsules along the sun onto the ground and hands them to
    /// the ground shader, centred between the two feet.</summary>
    void UpdateShadow()
    {
        var root = LabParts.Root(_a, S);
        var J = _a.J;
        int n = 0;
        // The arrays hold 16 entries and 14 segments are written below. Any segment beyond 16
        // would run off the end of _sa, _sb and _sr.
        void Seg(int i, int j, float r) { _sa[n] = P(root * J[i]); _sb[n] = P(root * J[j]); _sr[n] = r; n++; }
        // A segment from a joint to itself has zero length, so it draws a round blob of that
        // radius.
        Seg(0, 1, 0.15f); Seg(3, 4, 0.08f); Seg(5, 6, 0.1f); Seg(2, 2, 0.13f);
        Seg(5, 11, 0.085f); Seg(6, 12, 0.085f);
        Seg(11, 13, 0.06f); Seg(12, 14, 0.06f);
        Seg(13, 15, 0.055f); Seg(14, 16, 0.055f);
        Seg(3, 7, 0.055f); Seg(4, 8, 0.055f);
        Seg(7, 9, 0.05f); Seg(8, 10, 0.05f);
        // The shadow centre is the midpoint of joints 13 and 14, the far ends of the two lower-leg
        // segments.
        var bc = (P(root * J[13]) + P(root * J[14])) * 0.5f;

        _groundMat.SetShaderParameter("seg_n", n);
        _groundMat.SetShaderParameter("seg_a", _sa);
        _groundMat.SetShaderParameter("seg_b", _sb);
        _groundMat.SetShaderParameter("seg_r", _sr);
        _groundMat.SetShaderParameter("feet", bc);
    }

    void ReadSun()
    {
        var d = RenderingServer.ShaderGetParameterDefault(LabMats.Toon.GetRid(), "sun_dir");
        if (d.VariantType == Variant.Type.Vector3)
        {
            var v = d.AsVector3();
            // A near-zero or near-horizontal direction is rejected so that P never divides by a
            // tiny sun Y. The previous _sun stays in use.
            if (v.LengthSquared() > 1e-6f && v.Y > 0.05f) _sun = v.Normalized();
        }
        LabMats.SetSun(_sun);
    }

    // =========================================================== hot reload --
    sealed class Watched
    {
        public Shader Shader;
        public DateTime Mtime;
        public string Res = "";
        public string Path = "";
        public string Good = "";
    }


    void Watch(string res, Shader sh)
    {
        var path = ProjectSettings.GlobalizePath(res);
        _watch.Add(new Watched
        {
            Res = System.IO.Path.GetFileName(path), Path = path, Shader = sh,
            Good = sh.Code, Mtime = File.GetLastWriteTimeUtc(path),
        });
    }
    void Poll()
    {
        foreach (var w in _watch)
        {
            DateTime m;
            try { m = File.GetLastWriteTimeUtc(w.Path); } catch { continue; }
            if (m == w.Mtime) continue;
            w.Mtime = m;
            string code;
            try { code = File.ReadAllText(w.Path); }
            catch (Exception e) { GD.Print($"FigLab: can't read {w.Res}: {e.Message}"); continue; }
            // Equal text is skipped so a touch-only save does not recompile.
            if (code == w.Shader.Code) continue;   // mtime moved but content didn't

            // Compile errors are caught by the lab logger around the setter.
            _log.Begin();
            // Assigning Code recompiles the shader. Only errors logged between Begin and End are
            // collected, so nothing may run in between.
            w.Shader.Code = code;
            var errors = _log.End();
            if (errors.Count > 0)
            {
                GD.Print($"FigLab: {w.Res} COMPILE ERROR, keeping the last good version:");
                foreach (var s in errors) GD.Print("    " + s);
                // The failed code is replaced at once, so the material never keeps rendering a
                // broken shader.
                w.Shader.Code = w.Good;    // keep what is on screen proven-good
            }
            else
            {
                w.Good = code;
                GD.Print($"FigLab: reloaded {w.Res} ({DateTime.Now:HH:mm:ss})");
                // The sun is re-read only after a good compile, so a failed edit keeps the
                // previous sun.
                if (w.Shader == LabMats.Toon) ReadSun();   // the sun direction is read from the toon shader
            }
        }
    }
}
