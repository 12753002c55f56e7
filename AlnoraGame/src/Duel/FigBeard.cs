namespace Alnora.Game.Duel;

/// <summary>Beard style; the order follows the names in the artist's hair.json (ninguna, completa, chivo, bigote, pocos).</summary>
public enum FigBeard : byte { Ninguna, Completa, Chivo, Bigote, Pocos }
