namespace QualeNix.Generation;

/// <summary>
/// Pool de ids de retrato para jugadores. Cada jugador recibe uno estable según su id.
/// </summary>
public static class FacePool
{
    /// <summary>Ids de retrato del pool joven.</summary>
    public static readonly int[] Young =
    {
        0, 2, 4, 6, 8, 10, 13, 14, 16, 17, 18, 20, 22, 23, 25, 30, 31, 36, 44, 45, 48, 49,
        51, 54, 58, 59, 60, 64, 65, 66, 69, 70, 75, 77, 78, 79, 83, 92, 93, 102, 105, 114,
        118, 119, 124, 128, 130, 131, 132, 139, 141, 142, 144, 146, 147, 152, 154, 158,
        159, 164, 168, 170, 171, 180, 187, 188, 201, 205, 208, 211, 215, 219, 220, 221,
        223, 232, 233, 236, 237, 239, 241, 245, 246, 254, 259, 262, 265, 278, 280, 283,
        285, 290, 296, 297, 303, 305, 306, 314, 321, 325, 326, 331, 332, 342, 343, 348,
        349, 351, 358, 360, 363, 365, 368, 369, 371, 379, 381, 382, 385, 389, 393, 394,
        395, 397, 398, 399, 400, 403, 404, 405, 406, 409, 410, 413, 419, 422, 425, 430,
        432, 436, 445, 449, 454, 467, 471, 478, 480, 483, 485, 487, 489, 491,
    };

    /// <summary>Portrait id de un jugador (estable para su vida en toda la app).</summary>
    public static int YoungFor(int playerId) =>
        Young[(int)(((uint)playerId * 2654435761u) % (uint)Young.Length)];
}
