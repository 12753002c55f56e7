namespace Alnora.Game.Seats;

/// <summary>Modo del acto: uno solo o hot-seat (dos en el mismo teclado).</summary>
public enum SeatMode { Solo, HotSeat }
