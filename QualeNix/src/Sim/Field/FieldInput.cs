namespace QualeNix.Sim.Field;

/// <summary>
/// The arcade's spatial input kernel: a key is one of 8 compass directions (1..8); 0 is no direction.
/// </summary>
public static class FieldInput
{
    /// <summary>
    /// Diagonals use this so every non-zero direction has length 1.
    /// </summary>
    private const double D = 0.7071067811865476; // 1/sqrt(2)

    /// <summary>Compass: +y = center field, -y = behind home.</summary>
    public static V2 Dir8Unit(int dir8) => dir8 is >= 0 and <= 8 ? Units[dir8] : Units[0];

    /// <summary>
    /// Index 1 is toward center field, then clockwise every 45°: 3 toward first base, 5 behind
    /// home, 7 toward third.
    /// </summary>
    private static readonly V2[] Units =
    [
        new(0, 0),
        new(0, 1),
        new(D, D),
        new(1, 0),
        new(D, -D),
        new(0, -1),
        new(-D, -D),
        new(-1, 0),
        new(-D, D)
    ];
}
