using Godot;
using Alnora.Game.Duel.Plate3D;

namespace Alnora.Game.Duel;

/// <summary>
/// The 3D on-deck view over the plate. Its models load in the background through <see cref="Plate3DAssets"/>;
/// the intro and the loading screen wait on <see cref="IsWarm"/> so its first frames (and their shader
/// compiles) happen behind the curtain.
/// </summary>
public sealed partial class PlateView : Node3D
{
    const int WarmFrames = 2;
    int _frames;

    /// <summary>True once the models are in and the view has drawn a couple of frames.</summary>
    public bool IsWarm => _frames >= WarmFrames && Plate3DAssets.Loaded;

    public override void _Ready()
    {
        Plate3DAssets.Request();
        _frames = 0;
    }

    public override void _Process(double delta)
    {
        if (_frames < WarmFrames && Plate3DAssets.Loaded) _frames++;
        if (IsWarm) SetProcess(false);
    }
}
