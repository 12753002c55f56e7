namespace Alnora.Lab;

/// <summary>Catálogo de piezas físicas del personaje (Lab).</summary>
public enum LabMesh
{
    Shoe, Sock, Blouse, Thigh, Sleeve,
    /// <summary>Piezas físicas separadas del brazo.</summary>
    Upper, Fore, Hand,
    /// <summary>Guante.</summary>
    Glove,
    /// <summary>Guante de primera base.</summary>
    Glove1B,
    /// <summary>Cintura separada del pecho.</summary>
    Hips,
    /// <summary>Cinturón.</summary>
    Belt,
    // El torso partido en tronco+cuello.
    Chest, Neck,
    // La cabeza y el cabello.
    Head, Hair,
    // Gorra = corona + visera; casco con orejeras.
    Crown, Bill, Helmet, FlapL, FlapR,
    /// <summary>Bate.</summary>
    Bat,
    /// <summary>
    /// Count stays last so its value equals the number of pieces; new pieces go before it, and
    /// inserting anywhere shifts later values.
    /// </summary>
    Count,
}
