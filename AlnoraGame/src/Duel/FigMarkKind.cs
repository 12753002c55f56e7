namespace Alnora.Game.Duel;

/// <summary>What the arrow over a figure marks: the ball's holder, or the fielder the player controls.</summary>
public enum FigMarkKind { Possession, Controlled }
