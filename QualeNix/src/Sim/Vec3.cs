namespace QualeNix.Sim;

/// <summary>Vector de tres componentes.</summary>
public readonly record struct Vec3(double X, double Y, double Z);
