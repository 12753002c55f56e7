namespace Alnora.Game.Seats;

/// <summary>Asiento del juego: solitario o uno de los dos jugadores del
/// hot-seat local.</summary>
public enum Seat { Solo, P1, P2 }
