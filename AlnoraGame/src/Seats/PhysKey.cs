namespace Alnora.Game.Seats;

/// <summary>Tecla física de los asientos: la posición en el teclado, no la letra que escribe.
/// Cada tramo (A..Z, fila de números Num0..Num9, teclado numérico Kp0..Kp9) va seguido y en
/// orden, porque SeatKeys y SeatMap calculan sus entradas por desplazamiento dentro del tramo;
/// todos los valores quedan por debajo de 56, el tamaño de sus tablas.</summary>
public enum PhysKey
{
    None,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Num0, Num1, Num2, Num3, Num4, Num5, Num6, Num7, Num8, Num9,
    Kp0, Kp1, Kp2, Kp3, Kp4, Kp5, Kp6, Kp7, Kp8, Kp9,
    KpDivide, KpMultiply, KpSubtract,
    Up, Down, Left, Right,
    Enter, KpEnter,
}
