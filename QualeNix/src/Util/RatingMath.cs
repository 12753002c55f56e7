namespace QualeNix.Util;

/// <summary>
/// La escala de los atributos: internamente 1..99 (50 = promedio); en pantalla 1..20 (10 = promedio).
/// </summary>
public static class RatingMath
{
    /// <summary>Puntos internos por punto de la escala 1–20.</summary>
    public const double PointsPerDisplay = 5.0;

    /// <summary>Redondea y deja el valor dentro de la escala interna 1..99.</summary>
    public static int Clamp(double v) => (int)Math.Clamp(Math.Round(v), 1, 99);

    /// <summary>El valor interno en la escala 1–20 que se muestra (50 → 10).</summary>
    public static int Display(double v) => (int)Math.Clamp(Math.Round(v / PointsPerDisplay), 1, 20);

    /// <summary>Puntos de la escala 1–20 pasados a unidades internas.</summary>
    public static double FromDisplayPoints(double points) => points * PointsPerDisplay;

    /// <summary>
    /// La banda de color (0 = rojo … 4 = verde) de un valor de la escala 1–20: hasta 6, hasta 9,
    /// hasta 12, hasta 15 y de 16 en adelante.
    /// </summary>
    public static int Band(int display) => display switch
    {
        <= 6 => 0,
        <= 9 => 1,
        <= 12 => 2,
        <= 15 => 3,
        _ => 4,
    };
}
