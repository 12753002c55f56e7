namespace Alnora.Game.Duel;

/// <summary>Qué está haciendo la figura en la toma en curso.</summary>
public enum FigMove { None, Dive, Field, Reach, Throw, Receive, Tag, Slide }
