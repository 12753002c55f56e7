using System;
using Godot;
using Alnora.Game.Duel;
using Alnora.Game.Ui;

namespace Alnora.Lab;

/// <summary>
/// The figure in the machine, built from the LabMeshes bodies and LabMats materials, one mesh instance per piece.
/// </summary>
public sealed partial class LabRig : Node3D
{
    /// <summary>A private copy of the display font with multichannel signed distance fields on, for the numbers.</summary>
    static Font? _numFont;
    /// <summary>
    /// Built once and cached; if the display font can't be copied as a FontFile, it falls back to
    /// the shared font unchanged.
    /// </summary>
    public static Font NumFont
    {
        get
        {
            if (_numFont != null) return _numFont;
            if (Fonts.Display is FontFile src && src.Duplicate() is FontFile copy)
            {
                copy.MultichannelSignedDistanceField = true;
                copy.MsdfSize = 48;
                copy.MsdfPixelRange = 24;
                _numFont = copy;
            }
            else _numFont = Fonts.Display;
            return _numFont;
        }
    }

    ///<summary>Build everything this rig draws with ahead of time, so the stutter happens under the loading screen
    /// and not later: the outline material, every body mesh, and the number font at the size it's measured at.</summary>
    public static void Warm()
    {
        _ = LabMats.Ink;
        // The count of 22 has to match the number of LabMesh values, or some meshes won't be built
        // here.
        for (int m = 0; m < 22; m++) LabMeshes.Mesh((LabMesh)m);
        // Measuring at size 48 makes the font build its glyphs now, ahead of use.
        _ = NumFont.GetStringSize("0123456789", HorizontalAlignment.Left, -1, 48);
    }

    /// <summary>
    /// One instance per piece, indexed by the Id's value.
    /// </summary>
    private readonly MeshInstance3D[] _mi = new MeshInstance3D[(int)LabParts.Id.Count];
    /// <summary>
    /// Whether each piece showed at the last Bind; Apply only moves pieces that are on.
    /// </summary>
    private readonly bool[] _on = new bool[(int)LabParts.Id.Count];
    readonly Sprite3D _cm;

    /// <summary>The sleeves' material, made on first use and recoloured only when the sleeve colour changes; the
    /// chest has its own jersey material.</summary>
    ShaderMaterial? _sleeveMat;
    readonly ShaderMaterial _chestMat = LabMats.JerseyMat(0);
    Color _sleeveC;
    FigActor? _a;
    /// <summary>
    /// An empty stamp means there is no number; the stamp is compared against the wanted one so a
    /// draw already in flight can be dropped.
    /// </summary>
    string _numFor = "";                     // the number texture's (number, size) stamp

    public LabRig()
    {
        for (int i = 0; i < _mi.Length; i++)
        {
            _mi[i] = new MeshInstance3D { Mesh = LabMeshes.Mesh(LabParts.MeshOf((LabParts.Id)i)), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
            // The outline, drawn over every piece.
            _mi[i].MaterialOverlay = LabMats.Ink;
            AddChild(_mi[i]);
        }
        // The cap's crest, as a flat card on the head.
        _cm = new Sprite3D { DoubleSided = false, Shaded = false, Visible = false, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps };
        _mi[(int)LabParts.Id.Head].AddChild(_cm);
    }

    /// <summary>Re-make the bodies' meshes.</summary>
    public void Rebuild()
    {
        for (int i = 0; i < _mi.Length; i++) _mi[i].Mesh = LabMeshes.Mesh(LabParts.MeshOf((LabParts.Id)i));
    }

    /// <summary>Put these colours on the doll and set which pieces show: what this team is wearing right now.</summary>
    public void Bind(FigActor a)
    {
        _a = a;
        var k = a.Kit;
        // Without a kit the rig hides as a whole, and Apply does nothing.
        Visible = k != null;
        if (k == null) return;
        var t = k.Team;

        var sc = LabParts.Over(LabParts.Id.SleeveL, t.Sleeve);                // the controls map over the team's own colours
        // The sleeve colour is taken from SleeveL's override and used on both sleeves.
        if (_sleeveMat == null || _sleeveC != sc)
        {
            _sleeveMat ??= LabMats.JerseyMat(1);
            _sleeveC = sc;
            _sleeveMat.SetShaderParameter("albedo", sc);
        }
        for (int i = 0; i < _mi.Length; i++)
        {
            var id = (LabParts.Id)i;
            var mi = _mi[i];
            // Chest and sleeves use the shared jersey materials; every other piece gets a flat
            // fill in its own colour.
            mi.MaterialOverride = id == LabParts.Id.Chest ? _chestMat : id == LabParts.Id.SleeveL || id == LabParts.Id.SleeveR ? _sleeveMat : LabMats.Fill(LabParts.ColorOf(id, k));
            _on[i] = LabParts.Used(id, a);
            _mi[i].Visible = _on[i];
        }

        var mat = _chestMat;
        var c = LabParts.Over(LabParts.Id.Chest, t.Body);
        mat.SetShaderParameter("albedo", c);
        mat.SetShaderParameter("sleeve_col", t.Sleeve);
        mat.SetShaderParameter("placket_col", c.Darkened(0.35f));
        mat.SetShaderParameter("skin_col", FigKit.Skins[k.Skin].Darkened(0.08f));
        mat.SetShaderParameter("num_col", t.Num);
        mat.SetShaderParameter("num_line", t.NumLine);
        mat.SetShaderParameter("has_wm", t.Wordmark != null);
        if (t.Wordmark != null) mat.SetShaderParameter("wordmark", t.Wordmark);

        // The number is a drawn texture (LabNumTex.Make), redrawn only when the number or the typed size changes.
        string want = k.Num.Length > 0 ? $"{k.Num}|{LabNumTex.Fs}" : "";
        if (want != _numFor)
        {
            int fs = LabNumTex.Fs;
            _numFor = want;
            mat.SetShaderParameter("has_num", false);                         // until it's drawn
            if (want.Length > 0)
                LabNumTex.Make(this, k.Num, fs, tex =>
                {
                    // The capture of want lets an older draw that finishes late fail this check
                    // instead of overwriting the newer number.
                    if (_numFor != want) return;                              // the text changed while it was drawing
                    mat.SetShaderParameter("number", tex);
                    mat.SetShaderParameter("num_fs", (float)fs);
                    mat.SetShaderParameter("has_num", true);
                });
        }

        // The cap's crest: a card on the front of the cap, raised with the cap when the face is drawn.
        var lp = LabParams.P; var bp = lp.Body; var hp = lp.Head;
        float hr = 0.188f * bp.Head, capR = hr * 1.04f * bp.Cap;              // the head's radius, and the cap's just outside it
        const float tilt = 0.6f;
        var crowned = new Basis(new Vector3(0, 1, 0), new Vector3(-MathF.Sin(tilt), 0, MathF.Cos(tilt)),
                                new Vector3( MathF.Cos(tilt), 0, MathF.Sin(tilt)));
        float lift = hp.On ? hp.CapLift * hr : 0f;
        // The card sits on the tilted cap surface, pushed a few millimetres out so it doesn't
        // flicker into the cap.
        var capXf = new Transform3D(crowned, new Vector3(capR * MathF.Cos(tilt) + 0.006f, 0, hr*0.28f + lift + capR*0.82f * MathF.Sin(tilt) + 0.004f));
        _cm.Transform = capXf;
        _cm.Visible = t.CapMark != null && !a.Helmet;                         // no crest card on the helmet
        if (_cm.Visible && t.CapMark != null)
        {
            // Fitted inside the space on the cap's front, by whichever of width and height limits first.
            _cm.Texture = t.CapMark;
            // Max(1, …) guards against a zero-sized texture.
            _cm.PixelSize = Math.Min(capR * 0.62f / Math.Max(1, t.CapMark.GetWidth()), capR * 0.58f / Math.Max(1, t.CapMark.GetHeight()));
        }
        if (hp.On)                                                            // the drawn face, under the player's settings
        {
            _mi[(int)LabParts.Id.Head].MaterialOverride = LabMats.Face;
            LabFace.Apply(LabMats.Face, hp, LabParts.ColorOf(LabParts.Id.Head, k), hr, 1.0633432f);
            GD.Print("FigLab: " + LabFace.Info);
        }
    }

    public void Apply(FigActor a, float s)
    {
        var k = a.Kit;
        if (k == null) return;
        Transform = LabParts.Root(a, s);
        for (int i = 0; i < _mi.Length; i++)
        {
            var id = (LabParts.Id)i;
            // The bat is the only piece whose visibility changes between Binds, because SwingK
            // moves every frame.
            if (id == LabParts.Id.Bat) { bool u = LabParts.Used(id, a); if (u != _on[i]) { _on[i] = u; _mi[i].Visible = u; } }
            if (_on[i]) _mi[i].Transform = LabParts.Xf(a, id);
        }
    }
}
