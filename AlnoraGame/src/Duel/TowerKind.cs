namespace Alnora.Game.Duel;

/// <summary>Tipo de torre rellena de la figura 3D: escalera, columna o celosía.</summary>
public enum TowerKind { Ladder, Pole, Lattice }
