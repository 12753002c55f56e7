using Godot;
using Alnora.Game.Ui;
using FigMesh = Alnora.Lab.LabMesh;

namespace Alnora.Game.Duel;

/// <summary>One pooled actor node: one MeshInstance3D per part, plus the jersey number, wordmark and
/// cap-mark sprites.</summary>
public sealed partial class FigRig3D : Node3D
{
    private readonly MeshInstance3D[] _mi = new MeshInstance3D[30];
    private readonly bool[] _on = new bool[30];
    private readonly Label3D _num;
    private readonly Sprite3D _wm, _cm;
    private FigActor _a;
    private bool _numHas, _wmHas;
    private static bool _numWarm; // the first bound number shows once whatever its facing
    public Vector3 Eye; // camera position, used to show the number or wordmark by facing

    /// <summary>The display font as an MSDF copy for the jersey digits, or the display font itself when it is
    /// not a font file.</summary>
    public static Font NumFont
    {
        get
        {
            if (_numFont != null) return _numFont;
            // The duplicate keeps the shared display font unchanged; only the copy is switched to
            // MSDF so the digits stay sharp when scaled in 3D.
            if (Fonts.Display is FontFile display && display.Duplicate() is FontFile msdf)
            {
                msdf.MultichannelSignedDistanceField = true;
                msdf.MsdfSize = 48;
                msdf.MsdfPixelRange = 24;
                _numFont = msdf;
            }
            else
            {
                _numFont = Fonts.Display;
            }
            return _numFont;
        }
    }

    private static Font _numFont;

    /// <summary>Pays the material, mesh and font first-use costs up front. Call once when a pool or stack is built.</summary>
    public static void Warm()
    {
        _ = FigMats.Ink;
        // The 22 here must match the number of FigMesh meshes, or some first-use costs are paid
        // later.
        for (int i = 0; i < 22; i++)
            _ = FigMeshes.Mesh((FigMesh)i); // once per mesh
        _ = FigMeshes.Lo;
        NumFont.GetStringSize("0123456789", HorizontalAlignment.Left, -1, 48); // glyph render, once per cache entry
    }

    public FigRig3D()
    {
        for (int i = 0; i < _mi.Length; i++)
        {
            var m = new MeshInstance3D { Mesh = FigMeshes.Mesh(FigParts.MeshOf((FigParts.Id)i)), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
            m.MaterialOverlay = FigMats.Ink;
            AddChild(m);
            _mi[i] = m;
        }
        // The number sits on the chest part.
        _num = new Label3D { FontSize = 48, OutlineSize = 11, PixelSize = 0.005625f, DoubleSided = false, Shaded = false,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visible = false,
            Transform = new Transform3D(new Basis(new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(-1, 0, 0)),
                new Vector3(-0.138f, 0, 0.276f))
        };
        // Parenting the number to the chest makes it follow the chest transform with no per-frame
        // work.
        _mi[(int)FigParts.Id.Chest].AddChild(_num);
        _wm = new Sprite3D { DoubleSided = false, Shaded = false, Visible = false, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            Transform = new Transform3D(new Basis(new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0)),
                new Vector3(0.134f, 0, 0.3036f)) };
        _mi[(int)FigParts.Id.Chest].AddChild(_wm);
        // The cap mark sits on an ellipse-like cap profile at angle th = 0.6 rad; b is the radius
        // a grown by 1.04 and then 1.02, and the small constants lift it just off the surface.
        const float a = 0.188f, b = a * 1.04f * 1.02f, th = 0.6f;
        var aw = a * 0.28f;
        var cb = new Basis(new Vector3(0, 1, 0), new Vector3(-Mathf.Sin(th), 0, Mathf.Cos(th)), new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th)));
        _cm = new Sprite3D { DoubleSided = false, Shaded = false, Visible = false, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            // cap front = +X: twist the face back to +Z
            Transform = new Transform3D(cb, new Vector3(b * Mathf.Cos(th) + 0.006f, 0, aw + b * 0.82f * Mathf.Sin(th) + 0.004f)) };
        _mi[(int)FigParts.Id.Crown].AddChild(_cm);
    }

    public void Bind(FigActor a)
    {
        _a = a;
        // Without a kit the whole rig is hidden and left unbound past this point, so Apply also
        // returns early for it.
        var k = a.Kit;
        Visible = k != null;
        if (k == null) return;
        var team = k.Team;
        for (int i = 0; i < _mi.Length; i++)
        {
            var id = (FigParts.Id)i;
            // Every part gets its fill colour on each bind, so a pooled rig carries nothing over
            // from the previous actor.
            _mi[i].MaterialOverride = FigMats.Fill(FigParts.ColorOf(id, k)); // the cached shared instance
            // _on caches which parts are used; Apply only rechecks the bat, so every other part
            // keeps its bind-time visibility.
            _on[i] = FigParts.Used(id, a);
            _mi[i].Visible = _on[i];
        }
        var batter = a.Role == FigRole.Batter;
        // Only batters show a number, and an empty Num string shows none.
        _numHas = batter && k.Num.Length > 0;
        _num.Visible = false; // shown by Apply's facing test, never on Bind
        if (_numHas) { _num.Font = NumFont; _num.Text = k.Num; _num.Modulate = team.Num; _num.OutlineModulate = team.NumLine; }
        _wmHas = team.Wordmark != null;
        _wm.Visible = false; // shown by Apply's facing test, never on Bind
        // Pixel size is divided by the texture width so the wordmark is always 0.375648 units
        // wide, whatever its resolution; Max(1, …) keeps a zero-width texture from dividing by
        // zero.
        if (_wmHas) { _wm.Texture = team.Wordmark; _wm.PixelSize = 0.375648f / System.Math.Max(1, team.Wordmark.GetWidth()); }
        // A helmet covers the cap, so the cap mark is hidden then.
        _cm.Visible = team.CapMark != null && !a.Helmet;
        // Same width normalisation as the wordmark: the cap mark is always 0.12364683 units wide.
        if (_cm.Visible) { _cm.Texture = team.CapMark; _cm.PixelSize = 0.12364683f / System.Math.Max(1, team.CapMark.GetWidth()); }
    }

    public void Apply(FigActor a, float s)
    {
        var k = a.Kit;
        if (k == null) return;
        Transform = FigParts.Root(a, s);
        for (int i = 0; i < _mi.Length; i++)
        {
            var id = (FigParts.Id)i;
            // The bat is the one part whose use can change between frames, so it alone is retested
            // here; the visibility write happens only on a change.
            if (id == FigParts.Id.Bat)
            {
                var use = FigParts.Used(id, a);
                if (use != _on[i]) { _on[i] = use; _mi[i].Visible = use; }
            }
            // Hidden parts skip the transform work.
            if (_on[i]) _mi[i].Transform = FigParts.Xf(a, id);
        }
        if (!_numHas && !_wmHas) return;
        var t = Transform; // this rig's own root
        var ct = FigParts.Xf(a, FigParts.Id.Chest);
        // The chest's local +X, carried into world space by the rig root, is taken as the chest's
        // facing.
        var chestN = (t.Basis * ct.Basis.X).Normalized();
        var toCam = (Eye - (t * ct.Origin)).Normalized();
        var dot = chestN.Dot(toCam);
        // The wordmark shows when the chest faces the camera (dot above 0.35), the number when the
        // back faces it (dot below -0.3); between the two, both are hidden.
        var wmShow = _wmHas && dot > 0.35f;
        // Until the first number has been shown, it shows regardless of facing, so its first draw
        // happens once up front.
        bool numShow = _numHas && (dot < -0.3f || !_numWarm);
        if (_numHas) _numWarm = true;
        // Visibility is written only when it changes.
        if (wmShow != _wm.Visible) _wm.Visible = wmShow;
        if (numShow != _num.Visible) _num.Visible = numShow;
    }
}
