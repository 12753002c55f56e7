using Godot;

namespace Alnora.Game.Duel;

/// <summary>One announcer spire. <c>Th</c> its height, <c>Lean</c> its cant.</summary>
public sealed record TowerSpec(
    float Th, float? R, TowerKind Kind, float Lean, Color Col, Color Col2,
    ParkData.TowerBanner Banner = null, Color? LampCol = null, bool Lamps = true)
{
    /// <summary>The scaffold's colour: the lamp colour if set, else the tower's own.</summary>
    public Color Rack => LampCol ?? Col;
}
