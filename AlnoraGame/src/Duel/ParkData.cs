/*
 * Deserializes the park catalogue from JSON into nested park, wall, stand, board, tower and
 * decoration models, and serves the parks by abbreviation. The first call to For or All runs Load,
 * which reads the file named after a --parks-json argument when one is given, or else the embedded
 * resource. Load caches the resulting dictionary in _byAbbr for every later call. Three custom
 * converters let the JSON use shorthand forms: a wall as a bare colour string, a tower entry as a
 * bare angle, and a banner height as a keyword. Defaults set on model properties apply whenever a
 * key is missing from the JSON.
 */
namespace Alnora.Game.Duel;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Park data — the shared source of truth for all stadiums.
/// Per-arena identity sits in the embedded JSON (assets/parks/parks.json), loaded once.
/// Dev override: app argv `--parks-json <path>` reads the file from disk (no rebuild).
/// </summary>
public static class ParkData
{
    /// <summary>
    /// Manifest resource name looked up in the executing assembly; if no resource matches it and no
    /// --parks-json path is given, Load throws InvalidDataException.
    /// </summary>
    public const string ResourceName = "Alnora.Game.parks.json";

    /// <summary>
    /// The attribute on the type routes every WallSpec read and write, wherever a WallSpec appears,
    /// through WallConverter, so a wall can be written in short or full form.
    /// </summary>
    [JsonConverter(typeof(WallConverter))]
    public sealed class WallSpec
    {
        /// <summary>
        /// Col is the only member the string shorthand fills; all other members stay null in that
        /// case.
        /// </summary>
        public string? Col { get; set; }
        public string? Trim { get; set; }
        public string? PoleCol { get; set; }
        public List<WallNum>? Nums { get; set; }
        public List<WallSection>? Sections { get; set; }
        public OuterWall? Outer { get; set; }
        public WallUpper? Upper { get; set; }
    }

    /// <summary>
    /// These defaults apply only when an upper object is present but omits a key; with no upper key
    /// at all, WallSpec.Upper stays null.
    /// </summary>
    public sealed class WallUpper { public string Col { get; set; } = "#1C1D21"; public float Share { get; set; } = 0.6f; }

    public sealed class WallConverter : JsonConverter<WallSpec>
    {
        /// <summary>
        /// Accepts three shapes: a null token gives null, a string gives a spec whose Col is that
        /// string, and an object is read field by field.
        /// </summary>
        public override WallSpec? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null) return null;
            if (reader.TokenType == JsonTokenType.String) return new WallSpec { Col = reader.GetString() };
            // Deserializing into Raw instead of WallSpec is required here: WallSpec carries this
            // converter's attribute, so asking the serializer for a WallSpec would call Read again
            // on the same token and recurse without end.
            var o = JsonSerializer.Deserialize<Raw>(ref reader, options) ?? new Raw();
            return new WallSpec { Col = o.Col, Trim = o.Trim, PoleCol = o.PoleCol, Nums = o.Nums, Sections = o.Sections, Outer = o.Outer, Upper = o.Upper };
        }

        /// <summary>
        /// Always writes the object form, even when only Col is set, so a shorthand string that was
        /// read in comes back out as an object; Raw again avoids re-entering this converter.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, WallSpec value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, new Raw { Col = value.Col, Trim = value.Trim, PoleCol = value.PoleCol, Nums = value.Nums, Sections = value.Sections, Outer = value.Outer, Upper = value.Upper }, options);
        }

        /// <summary>
        /// Mirror of WallSpec without the converter attribute. Read and Write copy each member by
        /// hand, so a member added to WallSpec but not here would be dropped silently in both
        /// directions.
        /// </summary>
        private sealed class Raw
        {
            public string? Col { get; set; }
            public string? Trim { get; set; }
            public string? PoleCol { get; set; }
            public List<WallNum>? Nums { get; set; }
            public List<WallSection>? Sections { get; set; }
            public OuterWall? Outer { get; set; }
            public WallUpper? Upper { get; set; }
        }
    }

    /// <summary>
    /// From and To have no defaults, so a section that omits them reads both as 0.
    /// </summary>
    public sealed class WallSection { public float From { get; set; } public float To { get; set; } public string Col { get; set; } = "#1E222B"; }

    public sealed class OuterWall
    {
        public float Merlons { get; set; }
        public string Col { get; set; } = "#B9C9D6";
        public float Gap { get; set; } = 15f;
        public float H { get; set; } = 4f;
        public float W { get; set; } = 0.8f;
    }

    public sealed class WallNum { public int Ft { get; set; } public float Th { get; set; } public string? Col { get; set; } public string? Bg { get; set; } public float? Scale { get; set; } }

    /// <summary>
    /// One loose record covers every prop kind, and which fields matter depends on Kind; the
    /// nullable members stay null when absent rather than reading as 0.
    /// </summary>
    public sealed class Prop
    {
        public string Kind { get; set; } = "";
        public float Th { get; set; }
        public float R { get; set; }
        public float? X { get; set; }
        public float? Y { get; set; }
        public float? Rot { get; set; }
        public float? Scale { get; set; }
        public string? Col { get; set; }
        public string? Col2 { get; set; }
        public string? Text { get; set; }
        public string? TextCol { get; set; }
        public string? Which { get; set; }
        public string? Place { get; set; }
        public float? A { get; set; }
        public float? Q { get; set; }
        public string? Pose { get; set; }
        public string? Base { get; set; }
        public float? W { get; set; }
        public float? H { get; set; }
        public int? N { get; set; }
        public string? Pattern { get; set; }
        public string? Model { get; set; }
        public string? Species { get; set; }
        public string? Art { get; set; }
        public float? X2 { get; set; }
        public float? Y2 { get; set; }
        /// <summary>
        /// Point lists are arrays of arrays, for example [[1,2],[3,4]]; the lengths of the inner
        /// arrays are not checked here.
        /// </summary>
        public float[][]? Pts { get; set; }
        public float[][]? Trail { get; set; }
        public bool Egg { get; set; }
    }

    public sealed class Sector
    {
        public float From { get; set; }
        public float To { get; set; }
        public float Depth { get; set; }
        public float Roof { get; set; }
        /// <summary>
        /// Split defaults to 0.5 whenever a stand sector omits it, while the other floats fall back
        /// to 0 and the flags to false.
        /// </summary>
        public float Split { get; set; } = 0.5f;
        public string? RoofCol { get; set; }
        public string? Bench { get; set; }
        public string? Fascia { get; set; }
        public bool Eye { get; set; }
        public bool Solar { get; set; }
        public string? Bench2 { get; set; }
        public Facade? Facade { get; set; }
        public SeatBlocks? Blocks { get; set; }
        public string? RoofKind { get; set; }
    }

    public sealed class SeatBlocks
    {
        /// <summary>
        /// N defaults to 2 and W to 1 only when a blocks object exists; with no blocks key,
        /// Sector.Blocks stays null.
        /// </summary>
        public int N { get; set; } = 2;
        public float W { get; set; } = 1f;
        public string? Col { get; set; }
        public string? Stairs { get; set; }
    }

    public sealed class Facade { public float Panels { get; set; } public string Col { get; set; } = "#B0A898"; public string? PanelCol { get; set; } }

    public sealed class Board
    {
        public float Angle { get; set; }
        public float W { get; set; }
        public float H { get; set; }
        public string? Face { get; set; }
        public string? Frame { get; set; }
        public string? Legs { get; set; }
        public string? Lamp { get; set; }
        public string? Stripe { get; set; }
        public string? Title { get; set; }
        public string? TitleCol { get; set; }
        public string? Footer { get; set; }
        public string? FooterCol { get; set; }
        public string? TitleBg { get; set; }
        public string? TitleLogo { get; set; }
        public string? Sub { get; set; }
        public BoardBase? Base { get; set; }
        public bool? Alnora { get; set; }
        public float? R { get; set; }
        /// <summary>
        /// Kind defaults to "bulb" and Toppers to an empty list, so a board that omits these keys
        /// still has a kind and a non-null list.
        /// </summary>
        public string Kind { get; set; } = "bulb";
        public List<string> Toppers { get; set; } = new();
        public BoardPanels? Panels { get; set; }
        public string? TitleLogoAt { get; set; }
        public int? Poles { get; set; }
        public BoardEmblems? Emblems { get; set; }
    }

    public sealed class BoardEmblems
    {
        public string? Art { get; set; }
        public string At { get; set; } = "ends";
        public float Scale { get; set; } = 1f;
    }

    public sealed class BoardPanels
    {
        public string Col { get; set; } = "#1E5BC6";
        public string? Col2 { get; set; }
        public string? Left { get; set; }
        public string? Right { get; set; }
        public string? Side { get; set; }
        public float W { get; set; } = 0.13f;
        public string? Text { get; set; }
        public string? TextCol { get; set; }
    }

    public sealed class BoardBase
    {
        public string Col { get; set; } = "#2E7D46";
        public float H { get; set; } = 8f;
        public bool Gate { get; set; }
        public string? Kind { get; set; }
        public string? Col2 { get; set; }
        public int? N { get; set; }
        public bool Wings { get; set; }
    }

    public sealed class ExtraBoard
    {
        public float Angle { get; set; }
        public float W { get; set; } = 20f;
        public float H { get; set; } = 7f;
        public string Face { get; set; } = "#101112";
        public string Frame { get; set; } = "#2B2E33";
        public bool Lattice { get; set; }
        public string? Text { get; set; }
        public string? TextCol { get; set; }
    }

    public sealed class Towers
    {
        /// <summary>
        /// Lets the at list mix bare angles with full tower objects.
        /// </summary>
        [JsonConverter(typeof(TowerAtListConverter))]
        public List<TowerAt> At { get; set; } = new();
        public string? Col { get; set; }
        public string? Col2 { get; set; }
        public string Kind { get; set; } = "ladder";
        public float Lean { get; set; }
        public string? LampCol { get; set; }
    }

    public sealed class TowerBanner
    {
        public string? Text { get; set; }
        public string? Col { get; set; }
        public string? Bg { get; set; }
        public string? Art { get; set; }
        public float? Scale { get; set; }
        /// <summary>
        /// Lets at be a number, null or a keyword string, instead of only a number.
        /// </summary>
        [JsonConverter(typeof(BannerAtConverter))]
        public float? At { get; set; }
    }

    public sealed class BannerAtConverter : JsonConverter<float?>
    {
        /// <summary>
        /// Numbers pass through and null stays null. Strings are trimmed and lower-cased first, so
        /// " Mid " gives 0.5f. An empty string, "top" and "lamps" give null, and "mid" and "middle"
        /// give 0.5f. Any other string is parsed with the invariant culture, so "0.25" gives 0.25f,
        /// while "high" gives null instead of failing.
        /// </summary>
        public override float? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null) return null;
            if (reader.TokenType == JsonTokenType.Number) return reader.GetSingle();
            var s = reader.GetString()?.Trim().ToLowerInvariant();
            return s switch { "" or null or "top" or "lamps" => null, "mid" or "middle" => 0.5f, _ => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null };
        }

        public override void Write(Utf8JsonWriter writer, float? value, JsonSerializerOptions options)
        {
            // Keyword input is not preserved on output: "mid" is written back as the number 0.5
            // and "top" as JSON null.
            if (value != null) writer.WriteNumberValue(value.Value); else writer.WriteNullValue();
        }
    }

    public sealed class TowerAt
    {
        /// <summary>
        /// Th is the only value that a bare number in the at list sets; every other member stays
        /// null.
        /// </summary>
        public float Th { get; set; }
        public float? R { get; set; }
        public string? Kind { get; set; }
        public float? Lean { get; set; }
        public string? Col { get; set; }
        public string? Col2 { get; set; }
        public string? LampCol { get; set; }
        public bool? Lamps { get; set; }
        public TowerBanner? Banner { get; set; }
    }

    public sealed class TowerAtListConverter : JsonConverter<List<TowerAt>>
    {
        /// <summary>
        /// Builds the list element by element: a number such as 30 becomes a TowerAt with Th 30,
        /// and anything else is deserialized as a TowerAt object. For example, [30, {"th": -30,
        /// "lean": 5}] gives two towers. A JSON null element yields an empty TowerAt rather than a
        /// null entry. A non-array value, such as a single number, throws JsonException.
        /// </summary>
        public override List<TowerAt> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var list = new List<TowerAt>();
            if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("towers.at must be an array");
            // The loop stops with the reader on EndArray, which is the last token of the value and
            // where a converter must leave the reader.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                if (reader.TokenType == JsonTokenType.Number) list.Add(new TowerAt { Th = reader.GetSingle() });
                else list.Add(JsonSerializer.Deserialize<TowerAt>(ref reader, options) ?? new TowerAt());
            }
            return list;
        }

        public override void Write(Utf8JsonWriter writer, List<TowerAt> value, JsonSerializerOptions options)
        {
            // Writes a plain array of objects, so angles given in the bare-number shorthand are
            // written back as full objects.
            JsonSerializer.Serialize(writer, value, options);
        }
    }

    public sealed class Infield { public bool Path { get; set; } public float? BasePaths { get; set; } }

    public sealed class City { public float Rot { get; set; } public float Gap { get; set; } = 64f; public float Fill { get; set; } = 0.60f; public float HMin { get; set; } = 6f; public float HMax { get; set; } = 15f; }

    public sealed class Cluster { public float From { get; set; } public float To { get; set; } public int Count { get; set; } public string Type { get; set; } = "trees"; public float Near { get; set; } = 4f; public float Far { get; set; } = 36f; }

    public sealed class Landmark { public string Type { get; set; } = "block"; public float Th { get; set; } public float R { get; set; } public float W { get; set; } public float D { get; set; } public float H { get; set; } public float Rad { get; set; } public float Size { get; set; } public int N { get; set; } public float X1 { get; set; } public float Y1 { get; set; } public float X2 { get; set; } public float Y2 { get; set; } public string? Roof { get; set; } public string? Face { get; set; } public string? Col { get; set; } public string? Decal { get; set; } public float Rot { get; set; } }

    public sealed class Slogan { public string Where { get; set; } = "wall"; public string Text { get; set; } = ""; public string Col { get; set; } = "#FFFFFF"; public float From { get; set; } public float To { get; set; } public string? Bg { get; set; } public float Spacing { get; set; } public float Emphasis { get; set; } public string? Art { get; set; } }

    public sealed class Park
    {
        public string Abbr { get; set; } = "";
        public float Bearing { get; set; }
        public WallSpec? Wall { get; set; }
        public string? WallTop { get; set; }
        public string? Dugout { get; set; }
        public string? Arch { get; set; }
        public bool Seats { get; set; }
        /// <summary>
        /// Apron defaults to 12 when a park omits it.
        /// </summary>
        public float Apron { get; set; } = 12f;
        public int Blocks { get; set; }
        public City? City { get; set; }
        public List<Sector> Stands { get; set; } = new();
        public int Trees { get; set; }
        public int Palms { get; set; }
        /// <summary>
        /// Board starts as an empty Board, so every park has one; Board2 stays null unless the JSON
        /// provides a second board.
        /// </summary>
        public Board Board { get; set; } = new();
        public Board? Board2 { get; set; }
        public string? DistCol { get; set; }
        public string? DistBg { get; set; }
        public List<ExtraBoard> ExtraBoards { get; set; } = new();
        /// <summary>
        /// Towers starts as an empty Towers object, so a park without the key still has one with no
        /// positions; only an explicit JSON null makes it null.
        /// </summary>
        public Towers? Towers { get; set; } = new();
        public Infield? Infield { get; set; }
        public List<Cluster> Clusters { get; set; } = new();
        public List<Landmark> Landmarks { get; set; } = new();
        public List<Slogan> Slogans { get; set; } = new();
        public List<Prop> Props { get; set; } = new();
    }

    public sealed class Root { public List<Park> Parks { get; set; } = new(); }

    /// <summary>
    /// Filled on the first access through For or All and not reset anywhere, so edits to a
    /// --parks-json file take effect only after the process restarts.
    /// </summary>
    private static Dictionary<string, Park>? _byAbbr;

    /// <summary>
    /// Looks the abbreviation up with the dictionary's default case-sensitive string comparison; an
    /// unknown abbreviation returns null rather than throwing.
    /// </summary>
    public static Park? For(string abbr)
    {
        _byAbbr ??= Load();
        return _byAbbr.TryGetValue(abbr, out var p) ? p : null;
    }

    /// <summary>
    /// Returns the cached dictionary's live value collection, not a copy.
    /// </summary>
    public static IEnumerable<Park> All
    {
        get
        {
            _byAbbr ??= Load();
            return _byAbbr.Values;
        }
    }

    /// <summary>
    /// Takes the argument right after the first --parks-json; if the flag is the last argument,
    /// with nothing after it, the result is null and the embedded resource is used.
    /// </summary>
    private static string? DevPath()
    {
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "--parks-json");
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    private static Dictionary<string, Park> Load()
    {
        // Dev hook: read the (editable) parks JSON from disk so it can be changed without rebuilding.
        var dev = DevPath();
        // File.OpenRead never returns null, so the embedded resource is tried only when no dev
        // path was given; a missing or unreadable dev file throws instead of falling back.
        using var s = (dev != null ? File.OpenRead(dev) : null) ?? Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName) ?? throw new InvalidDataException("Falta el recurso Alnora.Game.parks.json (assets/parks/parks.json).");
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, NumberHandling = JsonNumberHandling.AllowReadingFromString };
        // A document that is just the literal null gives an empty Root, and so an empty catalogue.
        var root = JsonSerializer.Deserialize<Root>(s, opts) ?? new Root();
        // Keys are each park's Abbr. Two parks with the same abbreviation make ToDictionary throw
        // ArgumentException, and a park without abbr is keyed by the empty string.
        return root.Parks.ToDictionary(p => p.Abbr);
    }
}
