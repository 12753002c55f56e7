// Stand-in: part of the plain stand-in for the ALNORA game server (README.md). The in-game update
// (AlnoraGame/src/App/Updater.cs): the packages are the zips laid in data/updates/<platform>/,
// one per version, named <version>.zip (for instance data/updates/Linux/1.1.0.zip).
//   GET update/latest?platform=P&version=V → {version, url} of the newest package for P, 204 if none is newer
//   GET update/package/{platform}/{version} → the zip
namespace Alnora.Server;

public sealed class Updates
{
    private static string Root => Data.Sub("updates");

    /// <summary>Las versiones que hay para una plataforma, de la más nueva a la más vieja.</summary>
    private static IEnumerable<(Version Version, string Name, string File)> Packages(string platform)
    {
        var dir = Path.Combine(Root, Path.GetFileName(platform));
        if (!Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, "*.zip")
            .Select(f => (Name: Path.GetFileNameWithoutExtension(f), File: f))
            .Where(x => Version.TryParse(x.Name, out _))
            .Select(x => (Version.Parse(x.Name), x.Name, x.File))
            .OrderByDescending(x => x.Item1);
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("update/latest", (string? platform, string? version) =>
        {
            if (string.IsNullOrEmpty(platform)) return Http.Error("Falta la plataforma.");
            var newest = Packages(platform).FirstOrDefault();
            if (newest.File is null || Version.TryParse(version, out var mine) && newest.Version <= mine) return Results.NoContent();
            return Results.Ok(new { version = newest.Name, url = $"update/package/{Uri.EscapeDataString(platform)}/{newest.Name}" });
        });

        app.MapGet("update/package/{platform}/{version}", (string platform, string version) =>
            Packages(platform).FirstOrDefault(p => p.Name == version) is { File: { } file }
                ? Results.File(file, "application/zip", Path.GetFileName(file))
                : Http.Error("No hay ese paquete.", 404));
    }
}
