namespace Alnora.Game.Duel;

/// <summary>Hora del día del juego.</summary>
public enum Hour { Dia, Tarde, Noche }
