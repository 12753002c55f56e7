namespace Alnora.Game.Duel.Plate3D;

/// <summary>Calidad del contacto: el lado de la animación de swing (swingStrong/
/// swingWeak/swingMiss).</summary>
public enum SwingKind : byte { Solid, Weak, Miss }
