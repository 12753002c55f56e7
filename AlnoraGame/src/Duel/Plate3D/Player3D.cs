using System;
using System.Linq;
using Godot;

namespace Alnora.Game.Duel.Plate3D;

/// <summary>
/// An animated figure (2026-08-13). The pitcher and the batter are match models — one GLB
/// each, its own skeleton and clips — instantiated straight from a PackedScene.
///
/// The clips are DRIVEN, not merely queued: the caller seeks them each frame, and
/// AnimationMixer.Advance(0) is the driver step.
///
/// Action AND return live in ONE tree: the action clip and the return clip each feed a
/// time seek, and a blend picks which of the two is showing.
/// </summary>
public sealed partial class Player3D : Node3D
{
    private AnimationTree _tree;
    public Skeleton3D Skel { get; private set; }

    /// <summary>The action clip's length and the return clip's (defaults without clips).</summary>
    public float ActionLength => _actLen;
    public float ReturnLength => _retLen;
    private float _actLen = 1, _retLen = 0.6f;
    private float _lastA = -9, _lastR = -9;
    private static readonly StringName SeekA = "parameters/SA/seek_request";
    private static readonly StringName SeekR = "parameters/SR/seek_request";
    private static readonly StringName Blend = "parameters/B/blend_amount";

    /// <summary>Instantiate a match GLB as a figure: put every mesh on layers 1 and 2, give
    /// its surfaces the kit's materials, hide the meshes whose material is named in hide,
    /// and — with an action clip named — wire the driven tree.</summary>
    public static Player3D Make(PackedScene scene, string action, Kit3D kit, bool ownSkin,
        params string[] hide)
    {
        var p = new Player3D();
        var model = scene.Instantiate<Node3D>();
        p.AddChild(model);
        foreach (MeshInstance3D mi in model.FindChildren("*", nameof(MeshInstance3D), true, false))
        {
            // Layer mask 3 is bits 1 and 2, so the figure shows to cameras and lights on either
            // layer.
            mi.Layers = 3;
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                var src = mi.GetActiveMaterial(s);
                var nm = ((src as Resource)?.ResourceName ?? "").ToLowerInvariant();
                // A hidden match still gets its override, so every surface wears a kit material.
                if (hide.Contains(nm)) mi.Visible = false;
                mi.SetSurfaceOverrideMaterial(s, kit.For(src, ownSkin));
            }
        }
        if (action != null)
        {
            var ap = model.FindChildren("*", nameof(AnimationPlayer), true, false)
                .FirstOrDefault() as AnimationPlayer;
            if (ap != null)
            {
                var names = ap.GetAnimationList();
                string pick = "", ret = "";
                foreach (var n in names)
                {
                    var nl = n.ToLowerInvariant();
                    // Any clip with "return" in its name is the return clip; the last such one
                    // wins. The action must match the lowercased name exactly.
                    if (nl.Contains("return")) ret = n;
                    else if (nl == action) pick = n;
                }
                if (pick != "")
                {
                    // Neither clip may loop: a seek past the end must hold the finished pose.
                    ap.GetAnimation(pick).LoopMode = Animation.LoopModeEnum.None;
                    p._actLen = ap.GetAnimation(pick).Length;
                    if (ret != "")
                    {
                        ap.GetAnimation(ret).LoopMode = Animation.LoopModeEnum.None;
                        p._retLen = ap.GetAnimation(ret).Length;
                    }
                    var blend = new AnimationNodeBlendTree();
                    blend.AddNode("A", new AnimationNodeAnimation { Animation = pick });
                    // Without a return clip, R plays the action clip so the blend still has two
                    // inputs.
                    blend.AddNode("R", new AnimationNodeAnimation { Animation = ret != "" ? ret : pick });
                    blend.AddNode("SA", new AnimationNodeTimeSeek());
                    blend.AddNode("SR", new AnimationNodeTimeSeek());
                    blend.AddNode("B", new AnimationNodeBlend2());
                    blend.ConnectNode("SA", 0, "A");
                    blend.ConnectNode("SR", 0, "R");
                    blend.ConnectNode("B", 0, "SA");
                    blend.ConnectNode("B", 1, "SR");
                    blend.ConnectNode("output", 0, "B");
                    p._tree = new AnimationTree { TreeRoot = blend,
                        CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual };
                    p.AddChild(p._tree);
                    // The path is taken after AddChild, since GetPathTo needs both nodes in one
                    // tree.
                    p._tree.AnimPlayer = p._tree.GetPathTo(ap);
                    p._tree.Active = true;
                }
            }
        }
        p.Skel = model.FindChildren("*", nameof(Skeleton3D), true, false).FirstOrDefault() as Skeleton3D;
        return p;
    }

    /// <summary>
    /// Drive the clips this frame. Exactly one of the two is meaningful:
    /// retT &lt; 0 reads actionT as the ACTION's seek time and blends toward it; otherwise
    /// retT is the RETURN's seek time.
    /// </summary>
    public void Drive(float actionT, float retT)
    {
        if (_tree == null) return;
        // clamp(playback, 0, length): a frame past the end holds the finished pose.
        float sa = retT < 0 ? Math.Clamp(actionT, 0, _actLen) : -1;
        float sr = retT < 0 ? -1 : Math.Clamp(retT, 0, _retLen);
        // Skip the evaluation when neither seek time changed since the last frame.
        if (sa == _lastA && sr == _lastR) return;
        _lastA = sa;
        _lastR = sr;
        if (retT < 0) { _tree.Set(SeekA, sa); _tree.Set(Blend, 0f); }
        else { _tree.Set(SeekR, sr); _tree.Set(Blend, 1f); }
        // CallbackModeProcess is Manual: a seek alone evaluates nothing — Advance(0)
        // runs the graph at the seek times, apply included.
        _tree.Advance(0);
    }

    public override void _Ready()
    {
        // Reset the last-seek memo so the first Drive is never skipped and the model shows the
        // action's first pose on entering the tree.
        _lastA = _lastR = -9;
        Drive(0, -1);
    }

    /// <summary>A bone's world position (null without one).</summary>
    public Vector3? Bone(string name)
    {
        if (Skel == null) return null;
        int i = Skel.FindBone(name);
        // The bone pose is relative to the skeleton, so it is taken through the skeleton's world
        // transform.
        return i < 0 ? null : Skel.GlobalTransform * Skel.GetBoneGlobalPose(i).Origin;
    }
}
