namespace QualeNix.Generation;

/// <summary>Un vértice de la valla: ángulo <c>Th</c> en grados desde el centro y distancia <c>Ft</c> en pies.</summary>
public readonly record struct FenceVertex(double Th, double Ft);

/// <summary>Los datos de un estadio: nombre, ciudad, capacidad, forma de la grada y de la valla.</summary>
public sealed record StadiumProfile(
    string Abbr,                 // las tres letras; obligatorio.
    string? Name,                // nombre oficial, si lo hay.
    string? Nickname,            // como lo llama la gente.
    string? City,
    int? Opened,                 // año.
    int? Capacity,               // asientos.
    int?[] FencesFt,             // distancias en pies, de izquierda a derecha; null si no se sabe.
    StandsShape Stands,
    int? Towers,
    string[] Pending)            // campos que todavía faltan por rellenar.
{
    /// <summary>Máximo de vértices de la valla.</summary>
    public const int MaxFenceVertices = 12;

    /// <summary>Las cinco distancias de <see cref="FencesFt"/>; las que faltan toman los valores por defecto 325, 360, 400, 360, 325.</summary>
    public int[] DrawFencesFt
    {
        get
        {
            // These defaults are used for any missing distance.
            int[] draw = [325, 360, 400, 360, 325];
            var fences = new int[5];
            // A short array or a null entry falls back per position, so a partly known park still
            // draws five fence points.
            for (int i = 0; i < 5; i++) fences[i] = FencesFt.Length > i && FencesFt[i] is { } v ? v : draw[i];
            return fences;
        }
    }

    /// <summary>La forma exacta de la valla, si se conoce.</summary>
    public FenceVertex[]? Fence { get; init; }

    /// <summary><see cref="Fence"/> si tiene al menos dos vértices; si no, cinco vértices a partir de <see cref="DrawFencesFt"/>.</summary>
    public FenceVertex[] FenceVertices => Fence is { Length: >= 2 } f ? f :
        [
            new FenceVertex(-45, DrawFencesFt[0]), new FenceVertex(-22.5, DrawFencesFt[1]), new FenceVertex(0, DrawFencesFt[2]),
            new FenceVertex(22.5, DrawFencesFt[3]), new FenceVertex(45, DrawFencesFt[4]),
        ];

    /// <summary>¿Está <paramref name="field"/> entre los campos de <see cref="Pending"/>?</summary>
    public bool IsPending(string field)
        => Array.Exists(Pending, p => p.StartsWith(field, StringComparison.OrdinalIgnoreCase));
}
