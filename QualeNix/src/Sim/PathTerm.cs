namespace QualeNix.Sim;

/// <summary>Un nudo del perfil de velocidad: en la posición U del vuelo (0…1), la velocidad por Mult.</summary>
public readonly record struct SpeedKnot(double U, double Mult);

/// <summary>
/// Nudillo: entre ZigsMin y ZigsMax cambios de dirección repartidos desde From hasta el plato,
/// cada uno con una amplitud entre AmpMin y AmpMax y corrido hasta ±Jitter pasos (≤ 0.5).
/// </summary>
public sealed record ZigzagSpec(int ZigsMin, int ZigsMax, double From, double AmpMax, double AmpMin, double Jitter);

/// <summary>
/// Un término de desviación lateral de la trayectoria. Rige en el tramo Start…End del vuelo.
/// <para>· <b>Break</b>: un quiebre de Size hacia Side; la bola viaja recta hacia un punto corrido y
/// quiebra al blanco. Late reparte el quiebre como p^Sharp; Ease como 1 − (1 − p)^Ease.</para>
/// <para>· <b>Arc</b>: sale Size hacia Side, llega al máximo en Peak y vuelve (pendiente con Sharp).</para>
/// <para>· <b>Sine</b>: Cycles vueltas con amplitud de AmpFrom a AmpTo; OneSide las deja todas del lado Side.</para>
/// Todo término vale 0 al soltar y al llegar: la bola cruza el plato donde se tiró.
/// </summary>
public sealed record PathTerm(
    PathKind Kind, PitchSide Side, double Size, BreakShape Shape, double Start, double End,
    double Sharp, double Peak, double Ease, double AmpFrom, double AmpTo, double Cycles, bool OneSide)
{
    /// <summary>Desviación en u (0…1) a escala 1, positiva hacia Side; el que llama pone brazo y escala.</summary>
    public double At(double u)
    {
        double span = End - Start;
        double p = span > 0 ? Math.Clamp((u - Start) / span, 0, 1) : u >= Start ? 1 : 0;
        switch (Kind)
        {
            case PathKind.Break:
            {
                double b = Shape == BreakShape.Ease ? 1 - Math.Pow(1 - p, Ease) : Math.Pow(p, Sharp);
                return Size * (b - Math.Clamp(u, 0, 1));
            }
            case PathKind.Arc:
            {
                double h = p <= Peak
                    ? 1 - Math.Pow(1 - p / Peak, Sharp)
                    : 1 - Math.Pow((p - Peak) / (1 - Peak), Sharp);
                return Size * h;
            }
            default:
            {
                double s = Math.Sin(2 * Math.PI * Cycles * p);
                return (AmpFrom + (AmpTo - AmpFrom) * p) * (OneSide ? Math.Abs(s) : s);
            }
        }
    }
}
