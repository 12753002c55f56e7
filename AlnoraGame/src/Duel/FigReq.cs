namespace Alnora.Game.Duel;

/// <summary>One figure queued for this frame's drawing: the actor, its opacity, its name tag and which side the tag
/// prefers, and the kit colours of its team.</summary>
public struct FigReq
{
    public FigActor A;
    public float Alpha;
    public string Label;
    public LabelAt At;
    public FigTeam Team;
}
