/*
 * Builds a procedural figurine head with neck, jacket and cap, and shows it in a window or saves
 * one PNG frame. _Ready parses the command-line arguments and loads parameters, then Build adds
 * every mesh under a rotated, scaled root and computes the pixels-per-unit scale _ppm. Place uses
 * _ppm to set the camera distance, so Build must run before Place. Arrow keys change yaw and zoom
 * and re-place the cameras. In shot mode a SubViewport with its own camera renders the frame, and
 * _Process saves it and quits.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Godot;
using Alnora.Game;
using Alnora.Game.Duel;

namespace Alnora.Lab;

// ПЕСОЧНИЦА FIGLAB · ГОЛОВА. Процедурная голова фигурки с шеей, курткой и кепкой.
// Параметры — lab_params.json.
// Usage: godot --path . scenes/FigLabHead.tscn -- [параметры]
//   --head-shot PATH       конкретный кадр: в PNG и выйти
//   --head-yaw N           поворот в кадре, град.
//   --head-zoom N --head-elev N --head-size WxH
public sealed partial class FigLabHead : Node3D
{
    private readonly Node3D _root = new();
    private readonly Camera3D _cam = new() { Fov = Fov, Near = 0.05f, Far = 50f };
    private Camera3D _shotCam;
    private SubViewport _vp;
    private Vector2I _size = new(600, 600);
    private string _shot;
    private float _yaw, _zoom = 0.8f, _elev = 4f;
    private int _frames;
    private float _ppm;
    private HeadP _p = new();
    private const float Fov = 26f;
    private static readonly float S = 1.0633432f;   // сырые 5-ед → голова в 5 CG
    private static readonly Color Paper = Color.FromHtml("#F1E6CF");

    public override void _Ready()
    {
        ParseArgs();
        _p = LoadParams();

        AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = Paper,
            TonemapMode = Godot.Environment.ToneMapper.Linear,      // цвет = заливка как есть
        } });
        // The basis columns send local X to world +Z, local Y to world +X and local Z to world up,
        // so meshes are authored Z-up; everything under _root is also scaled by S.
        _root.Transform = new Transform3D(
            new Basis(new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 1, 0)).Scaled(Vector3.One * S),
            Vector3.Zero);
        AddChild(_root);

        Build();

        AddChild(_cam);
        _cam.Current = true;
        if (_shot != null)
        {
            _vp = new SubViewport
            {
                Size = _size,
                Msaa3D = Viewport.Msaa.Msaa4X,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            };
            _shotCam = new Camera3D { Fov = Fov, Near = _cam.Near, Far = _cam.Far };
            _vp.AddChild(_shotCam);
            AddChild(_vp);
            _shotCam.Current = true;
        }

        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
        // In shot mode the window can stay small, because the PNG comes from the SubViewport at
        // _size.
        DisplayServer.WindowSetSize(_shot != null ? new Vector2I(320, 240) : new Vector2I(720, 450));
        GetWindow().ContentScaleMode = Window.ContentScaleModeEnum.Disabled;
        Place();
        GD.Print("FigLabHead: " + LabFace.Info);
    }

    // Параметры: lab_params.json или значения по умолчанию.
    private static HeadP LoadParams()
    {
        var lp = LabParams.Load(out var why);
        // LabParams.P is assigned only when loading succeeds; on failure it keeps whatever it held
        // before.
        if (lp == null) { GD.Print("FigLabHead: lab_params.json: " + why + " (defaults used)"); return new HeadP(); }
        LabParams.P = lp;
        return lp.Head;
    }

    private void Build()
    {
        float S0 = 0.188f;
        var team = LabKit.Team("IND", true, null);
        string P = PlayerName(_p.Face.Player);
        int skin = FigKit.SkinFor(_p.Face.Player);
        // Skins are reloaded only when a forced face is set, and this happens before Skins[skin]
        // is read.
        if (!string.IsNullOrEmpty(_p.Face.ForceFace)) FigKit.LoadSkins();
        Color skinCol = FigKit.Skins[skin];
        GD.Print($"FigLabHead: player {_p.Face.Player} {P}, skin {skin}");
        Vector3 F_sun = new Vector3(-0.55f, 1, -0.42f);
        var mat = new ShaderMaterial { Shader = LabFace.Shader };
        mat.SetShaderParameter("sun_dir", F_sun);
        LabFace.Apply(mat, _p, skinCol, S0, S);
        // Pixels per world unit come from the brim-to-chin gap. Example: ChinPx 500, BrimPx 300,
        // BrimZ 1, ChinZ -1 gives 200/(2·0.188)≈532 px per raw unit, and dividing by S≈1.063 gives
        // ≈500.
        _ppm = (_p.Face.ChinPx - _p.Face.BrimPx) / ((_p.Face.BrimZ - _p.Face.ChinZ) * S0) / S;

        // With _p.On the head is the procedural mesh with the face shader; otherwise it is the
        // stock head mesh with a flat skin fill.
        AddMesh(_p.On ? LabHead.Build(_p, S0, 1f).ToMesh() : LabMeshes.Mesh(LabMesh.Head),
            _p.On ? mat : (Material)LabMats.Fill(skinCol), Transform3D.Identity);               // голова
        AddMesh(LabMeshes.Mesh(LabMesh.Neck), LabMats.Fill(skinCol.Darkened(0.08f)),
            new Transform3D(new Basis(new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0)),
                new Vector3(0, 0, -0.213f)));
        AddMesh(LabMeshes.Mesh(LabMesh.Chest), LabMats.Fill(team.Body),
            new Transform3D(Basis.Identity, new Vector3(0, 0, -0.673f))); // куртка
        Vector3 capLift = new Vector3(0, 0, _p.CapLift * S0);
        AddMesh(LabMeshes.Mesh(LabMesh.Crown), LabMats.Fill(team.Cap),
            new Transform3D(Basis.Identity, capLift));                              // донышко
        AddMesh(LabMeshes.Mesh(LabMesh.Bill), LabMats.Fill(team.Cap.Darkened(0.2f)),
            new Transform3D(Basis.Identity, capLift));                                   // козырёк
        if (team.CapMark != null)
        {
            // tc is the angle in radians around the crown where the logo sits; the basis turns the
            // sprite to face outward at that angle.
            float R = S0 * 1.04f * 1.02f, tc = 0.6f;
            var bc = new Basis(new Vector3(0, 1, 0), new Vector3(-MathF.Sin(tc), 0, MathF.Cos(tc)),
                new Vector3(MathF.Cos(tc), 0, MathF.Sin(tc)));
            // PixelSize makes the texture's width span 0.62·R whatever its pixel width; Max(1, …)
            // keeps a zero-width texture from dividing by zero.
            _root.AddChild(new Sprite3D                                                 // логотип на кепке (+0.6 рад)
            {
                DoubleSided = false, Shaded = false, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
                Texture = team.CapMark, PixelSize = R * 0.62f / System.Math.Max(1, team.CapMark.GetWidth()),
                Transform = new Transform3D(bc, capLift + new Vector3(
                    R * MathF.Cos(tc) + 0.006f, 0,
                    S0 * 0.28f + R * 0.82f * MathF.Sin(tc) + 0.004f)),
            });
        }
    }

    // Имя игрока из rosters.json: "Имя Фамилия #Номер".
    public static string PlayerName(int id)
    {
        try
        {
            // The roster file is read again on every call. Any read or parse error returns "? "
            // plus the message, and an id with no match returns "?".
            using var doc = JsonDocument.Parse(File.ReadAllText(ProjectSettings.GlobalizePath("res://src/Core/Generation/Data/rosters.json")));
            foreach (var p in doc.RootElement.GetProperty("Players").EnumerateArray())
                if (p.GetProperty("Id").GetInt32() == id)
                    return p.GetProperty("FirstName").GetString() + " " + p.GetProperty("LastName").GetString()
                        + " #" + p.GetProperty("JerseyNumber").GetInt32();
        }
        catch (Exception e) { return "? " + e.Message; }
        return "?";
    }

    private void Place()
    {
        Vector2 vs = _vp != null ? _vp.Size : GetWindow().Size;
        // This is the focal length in pixels. Example: height 600 and Fov 26° give 300/tan 13° ≈
        // 1299.
        float f = vs.Y * 0.5f / MathF.Tan(Mathf.DegToRad(Fov) * 0.5f);
        LabMats.SetFocal(f);
        // Pixel-based sizes scale relative to a 900-pixel-high view.
        LabMats.SetPxScale(vs.Y / 900f);
        // With f 1299, _ppm 500 and zoom 0.8, dist ≈ 3.25.
        float dist = f / (_ppm * _zoom);                     // дистанция, где ед.S = _ppm·zoom пкс
        Vector3 pivot = new Vector3(0, -0.03f, 0);
        float yr = Mathf.DegToRad(_yaw), ev = Mathf.DegToRad(_elev);
        // The eye lies on a sphere around pivot: yaw turns about Y and elev lifts above the
        // horizon. Yaw 0 and elev 0 put the camera on +Z looking back at the pivot.
        Vector3 eye = pivot + new Vector3(MathF.Sin(yr) * MathF.Cos(ev), MathF.Sin(ev), MathF.Cos(yr) * MathF.Cos(ev)) * dist;
        var xf = new Transform3D(Basis.LookingAt(pivot - eye, Vector3.Up), eye);
        _cam.Transform = xf;
        // The shot camera copies the window camera's transform, so the PNG matches the interactive
        // view.
        if (_shotCam != null) _shotCam.Transform = xf;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only key presses count; any other key returns without re-placing the camera.
        if (e is not InputEventKey { Pressed: true } k) return;
        switch (k.Keycode)
        {
            case Key.Left: _yaw -= 15f; break;
            case Key.Right: _yaw += 15f; break;
            case Key.Up: _zoom *= 1.2f; break;
            case Key.Down: _zoom /= 1.2f; break;
            default: return;
        }
        Place();
    }

    public override void _Process(double delta)
    {
        // The counter advances only in shot mode, and saving waits until the sixth frame, giving
        // the SubViewport time to render.
        if (_shot == null || _vp == null || ++_frames != 6) return;
        var err = _vp.GetTexture().GetImage().SavePng(_shot);
        GD.Print(err == Error.Ok ? "FigLabHead: saved " + _shot : $"FigLabHead: could not save {_shot}: {err}");
        AppShutdown.Quit(GetTree());
    }

    private void ParseArgs()
    {
        var a = OS.GetCmdlineUserArgs();
        for (int i = 0; i < a.Length; i++)
        {
            // next is empty for the last argument. Each known flag consumes the following argument
            // even if it fails to parse, and unknown arguments are skipped.
            string arg = a[i], next = i + 1 < a.Length ? a[i + 1] : "";
            switch (arg)
            {
                // A relative path is resolved against the process's current directory.
                case "--head-shot": _shot = Path.GetFullPath(next); i++; break;
                case "--head-yaw": if (F(next, out var yw)) _yaw = yw; i++; break;
                // Zoom values of 0.05 or less are ignored, which keeps the distance in Place
                // finite.
                case "--head-zoom": if (F(next, out var zo) && zo > 0.05f) _zoom = zo; i++; break;
                case "--head-elev": if (F(next, out var el)) _elev = el; i++; break;
                case "--head-size":
                    var ws = next.Split('x');
                    // For example "800x600" gives 800×600; malformed input keeps the 600×600
                    // default.
                    if (ws.Length == 2 && int.TryParse(ws[0], out int w) && int.TryParse(ws[1], out int h))
                        _size = new Vector2I(w, h);
                    i++;
                    break;
            }
        }
    }

    private MeshInstance3D AddMesh(Mesh mesh, Material mat, Transform3D xf)
    {
        // Every part gets the shared Ink overlay and casts no shadow.
        var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, MaterialOverlay = LabMats.Ink, Transform = xf,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        _root.AddChild(mi);
        return mi;
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" reads the same in every locale.
    /// </summary>
    internal static bool F(string v, out float x) =>
        float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out x);
}
