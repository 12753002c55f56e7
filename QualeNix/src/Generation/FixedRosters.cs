using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using QualeNix.Models;

namespace QualeNix.Generation;

/// <summary>
/// Planteles fijos embebidos como recurso JSON (rosters.json). Al cargarlos se corre el año de
/// nacimiento de cada jugador para que su edad cuadre con el año jugado, y el potencial nunca
/// queda por debajo del nivel actual. Al leer el recurso se completan los datos de brazo y de
/// pitcheo que falten.
/// </summary>
public static class FixedRosters
{
    public sealed class RosterFile
    {
        public int BaseYear { get; set; }
        public List<Player> Players { get; set; } = [];
    }

    public static readonly JsonSerializerOptions Json = new()
    {
        IgnoreReadOnlyProperties = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    public const string ResourceName = "QualeNix.rosters.json";

    public const string SourcePath = "src/Core/Generation/Data/rosters.json";

    private static string? _cached;

    public static List<Player> Load(int year)
    {
        // The raw JSON is cached, not the players: every call deserializes fresh objects, so the
        // year shift below never builds up across calls.
        _cached ??= ReadResource();
        var file = JsonSerializer.Deserialize<RosterFile>(_cached, Json)
                   ?? throw new InvalidDataException("rosters.json vacío.");
        // Example: BaseYear 2020 and year 2025 give d = 5, so every birth year moves 5 later and
        // each age stays as it was in the snapshot.
        var d = year - file.BaseYear;
        foreach (var p in file.Players)
        {
            // El snapshot se tomó en file.BaseYear; se corre el año de nacimiento al año jugado.
            p.BirthYear += d;
            // Raising Potential to at least Overall keeps the rule that potential is never below
            // the current level.
            p.Potential = Math.Max(p.Potential, p.Overall);
        }
        return file.Players;
    }

    private static string ReadResource()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidDataException("Falta el recurso QualeNix.rosters.json.");
        using var reader = new StreamReader(stream);
        return FillArms(reader.ReadToEnd(), out _);
    }

    /// <summary>Completa en el JSON de planteles los datos de brazo y de pitcheo que falten. Devuelve el
    /// JSON sin tocar si ningún jugador cambió; <paramref name="filled"/> cuenta los jugadores completados.</summary>
    public static string FillArms(string json, out int filled)
    {
        filled = 0;
        var doc = JsonNode.Parse(json)!.AsObject();
        if (doc["Players"] is not JsonArray arr) return json;

        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            // The non-short-circuit | makes FillPitching run even when FillArm already returned
            // true.
            if (PlayerTraits.FillArm(o) | PlayerTraits.FillPitching(o, true)) filled++;
        }
        // The input string comes back unchanged when nothing was filled, so callers can detect no
        // change by comparing the two.
        return filled == 0 ? json : doc.ToJsonString(Json);
    }

    public static string Serialize(int baseYear, IEnumerable<Player> players) =>
        JsonSerializer.Serialize(new RosterFile { BaseYear = baseYear, Players = [.. players] }, Json);
}
