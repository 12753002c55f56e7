namespace QualeNix.Generation;

/// <summary>
/// Uniforme de un equipo — tres colores como hex: gorra, cuerpo y mangas.
/// </summary>
public sealed record UniformDef(string Cap, string Body, string Sleeves);
