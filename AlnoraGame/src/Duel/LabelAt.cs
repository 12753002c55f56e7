namespace Alnora.Game.Duel;

/// <summary>Which side of a figure its name tag sits on.</summary>
public enum LabelAt { Above, Below, Left, Right }
