namespace Alnora.Game.Duel;

/// <summary>Hair style; the order follows the names in the artist's hair.json (fade, afro, rizos, trenzas, rapado, corto).</summary>
public enum FigHair : byte { Fade, Afro, Rizos, Trenzas, Rapado, Corto }
