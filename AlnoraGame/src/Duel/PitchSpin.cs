namespace Alnora.Game.Duel;

/// <summary>Efecto de un lanzamiento.</summary>
public enum PitchSpin { Back, Side, None, Lazy, Corkscrew }
