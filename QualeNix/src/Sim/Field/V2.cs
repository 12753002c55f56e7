namespace QualeNix.Sim.Field;

using System.Text;

/// <summary>Field point / vector in meters: +x toward first base, +y toward center field.</summary>
public readonly record struct V2(double X, double Y)
{
    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator *(V2 a, double k) => new(a.X * k, a.Y * k);

    public double Length => Math.Sqrt(X * X + Y * Y);
    public double Dist(V2 b) => Math.Sqrt((X - b.X) * (X - b.X) + (Y - b.Y) * (Y - b.Y));

    public V2 Normalized
    {
        get
        {
            double len = Length;
            // Near-zero vectors return zero instead of dividing by a tiny length.
            return len < 1e-9 ? new(0, 0) : new(X / len, Y / len);
        }
    }

    /// <summary>
    /// u is not clamped, so values outside 0..1 extrapolate.
    /// </summary>
    public V2 Lerp(V2 b, double u) => new(X + (b.X - X) * u, Y + (b.Y - Y) * u);

    /// <summary>Degrees from +y (center field); negative = left-field side.</summary>
    public double FieldAngle => Math.Atan2(X, Y) * 180 / Math.PI;

    /// <summary>
    /// Overrides the record's generated ToString body so it prints only X and Y.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("X = ").Append(X).Append(", Y = ").Append(Y);
        return true;
    }
}
