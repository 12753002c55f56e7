/*
 * Holds every FigLab setting as one object deserialized from a JSON file: kit, camera, body sizes,
 * jersey parameters, number texture size, head and per-piece colours. Load reads the file with
 * lenient options, then Check validates array lengths, torso ring order, ranges and colour
 * strings, and the head section's own check. Any failure becomes an error message and a null
 * result. The static P is the live instance that LabMeshes reads when it builds meshes. Rings
 * turns the torso ring arrays into the vectors LabMeshData.Loft expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using QualeNix.Generation;
using Alnora.Game.Duel;

namespace Alnora.Lab;

/// <summary>All FigLab values live in one json: the kit, the camera, the body sizes,
/// the jersey parameters and the head.</summary>
public sealed class LabParams
{
    /// <summary>
    /// Resolved with ProjectSettings.GlobalizePath and read as a plain file by Load.
    /// </summary>
    public const string Res = "res://src/Lab/FigLab/lab_params.json";

    public sealed class KitP
    {
        /// <summary>
        /// Check rejects a value that matches no LeagueData.Provinces Abbr; the comparison is
        /// case-sensitive.
        /// </summary>
        public string Team { get; set; } = "IND";  // LeagueData province abbreviation
        public bool Home { get; set; } = true;
        public string Num { get; set; } = "27";
        /// <summary>
        /// Index into FigKit.Skins; Check requires 0 ≤ Skin &lt; FigKit.Skins.Length.
        /// </summary>
        public int Skin { get; set; } = 2;
        public string Role { get; set; } = "fielder";
        public bool ThrowsL { get; set; }           // left-handed
        /// <summary>
        /// Empty or null values pass Check; any other value must be a valid HTML colour.
        /// </summary>
        public Dictionary<string, string> Colors { get; set; } = new();
    }
    public KitP Kit { get; set; } = new();

    public sealed class CamP
    {
        public float Az { get; set; } = -34;
        public float Elev { get; set; } = 0.35f / 3;
        public float Dist { get; set; } = 6;
        public float Zoom { get; set; } = 1;
        public float Focus { get; set; } = -1;
        public float Fov { get; set; } = 26;
        public float AimLo { get; set; } = 0.8f;
        public float AimHi { get; set; } = 1.25f;
        public float Yaw { get; set; }
    }
    public CamP Camera { get; set; } = new();
    public sealed class BodyP
    {
        // Sizes: radii and lengths in m.
        public float Limb { get; set; } = 1.18f;    // limb and garment radii
        /// <summary>
        /// Also multiplies the bill radii in LabMeshes.
        /// </summary>
        public float Head { get; set; } = 1.0f;     // head and cap
        /// <summary>
        /// Start and end radii of the shoe capsule; unlike the other limb pieces they are not
        /// scaled by Limb.
        /// </summary>
        public float[] Shoe { get; set; } = { 0.050f, 0.042f };
        public float ToeK { get; set; } = 0.38f;
        public float[] Sock { get; set; } = { 0.045f, 0.060f };
        public float[] Blouse { get; set; } = { 0.066f, 0.060f };
        /// <summary>
        /// Multiplies the 0.4 m blouse capsule length, as ToeK does for the shoe.
        /// </summary>
        public float BlouseK { get; set; } = 0.32f;
        public float[] Thigh { get; set; } = { 0.100f, 0.068f };
        /// <summary>
        /// Rounded-cap start radius, hem radius and inner lining radius, each scaled by Limb.
        /// </summary>
        public float[] Sleeve { get; set; } = { 0.068f, 0.062f, 0.052f };
        public float[] Upper { get; set; } = { 0.050f, 0.044f };
        /// <summary>
        /// The sleeve gets 0.27·SleeveK and the bare upper arm 0.27·(1−SleeveK). The default 0.55
        /// gives 0.1485 m and 0.1215 m, and Check's exclusive bounds keep both lengths positive.
        /// </summary>
        public float SleeveK { get; set; } = 0.55f;  // share of the upper arm the sleeve covers
        public float[] Fore { get; set; } = { 0.044f, 0.034f };
        public float[] Neck { get; set; } = { 0.050f, 0.055f };
        /// <summary>
        /// Neck length is 0.213·NeckK; the default 0.6 gives 0.1278 m.
        /// </summary>
        public float NeckK { get; set; } = 0.6f;
        public float Hand { get; set; } = 0.058f;
        // glove
        public float[] Glove { get; set; } = { 0.130f, 0.105f, 0.055f }; // along/width/depth radii
        /// <summary>
        /// Multiplies the crown radius of the cap.
        /// </summary>
        public float Cap { get; set; } = 1.02f;
        public float[] Bill { get; set; } = { 0.09f, 0.1f, 0.013f };
        // Torso rings: z, then the two section radii.
        public float[][] Hips { get; set; } = {
            new[]{-0.10f, 0.170f, 0.100f}, new[]{-0.06f, 0.219f, 0.120f},
            new[]{-0.02f, 0.235f, 0.127f}, new[]{ 0.03f, 0.235f, 0.129f}, new[]{0.075f, 0.222f, 0.125f} };
        /// <summary>
        /// Like the other torso sets, Check requires at least two rings of three numbers with
        /// strictly rising z.
        /// </summary>
        public float[][] Belt { get; set; } = { new[]{0.036f, 0.240f, 0.135f}, new[]{0.056f, 0.241f, 0.137f}, new[]{0.084f, 0.232f, 0.134f} };
        public float[][] Chest { get; set; } = {
            new[]{0.050f, 0.180f, 0.115f}, new[]{0.080f, 0.196f, 0.123f}, new[]{0.100f, 0.203f, 0.129f},
            new[]{0.138f, 0.2006f, 0.130f}, new[]{0.2392f, 0.1974f, 0.130f}, new[]{0.322f, 0.2016f, 0.132f},
            new[]{0.4002f, 0.2121f, 0.126f}, new[]{0.4462f, 0.2058f, 0.116f}, new[]{0.4784f, 0.1596f, 0.094f},
            new[]{0.5014f, 0.0861f, 0.064f} };
    }
    public BodyP Body { get; set; } = new();
    public Dictionary<string, float> Jersey { get; set; } = new();
    /// <summary>
    /// Check accepts 32 to 1024 inclusive.
    /// </summary>
    public int NumPx { get; set; } = 256;

    public HeadP Head { get; set; } = new();

    /// <summary>
    /// Meshes LabMeshes has already built keep the old body sizes until LabMeshes.Invalidate clears
    /// its caches.
    /// </summary>
    public static LabParams P = new();

    /// <summary>Missing file = defaults; a parse or check error returns null with the message.</summary>
    public static LabParams Load(out string error)
    {
        error = "";
        string path = ProjectSettings.GlobalizePath(Res);
        // A missing file yields defaults with an empty error.
        if (!System.IO.File.Exists(path)) return new LabParams();
        try
        {
            // A JSON null literal also falls back to defaults, which still go through Check.
            var p = JsonSerializer.Deserialize<LabParams>(System.IO.File.ReadAllText(path), Opt) ?? new LabParams();
            p.Check();
            return p;
        }
        catch (Exception e) { error = e.Message; return null; }
    }
    /// <summary>
    /// Case-insensitive names let keys such as "sleeveK" from the error messages bind to SleeveK.
    /// </summary>
    private static readonly JsonSerializerOptions Opt = new()
    {   // comments and trailing commas allowed; numbers may be quoted
        PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Throws FormatException on the first problem found; Load turns it into the error message.
    /// Keys in PieceColors must name a LabParts.Id member, case-insensitively.
    /// </summary>
    private void Check()
    {
        // Only a minimum length is enforced; extra numbers pass and are ignored by the readers.
        void Need(float[] r, int n, string what)
        { if (r == null || r.Length < n) throw new FormatException($"body.{what} needs {n} numbers"); }
        var b = Body;
        Need(b.Shoe, 2, "shoe"); Need(b.Sock, 2, "sock"); Need(b.Blouse, 2, "blouse");
        Need(b.Thigh, 2, "thigh"); Need(b.Sleeve, 3, "sleeve"); Need(b.Upper, 2, "upper");
        Need(b.Fore, 2, "fore"); Need(b.Neck, 2, "neck"); Need(b.Glove, 3, "glove");
        Need(b.Bill, 3, "bill");
        foreach (var (rings, name) in new[] { (b.Hips, "hips"), (b.Belt, "belt"), (b.Chest, "chest") })
        {   // ≥2 rings so the loft has a centre line; rising heights so it cannot fold
            if (rings == null || rings.Length < 2) throw new FormatException($"body.{name} needs at least 2 rings");
            for (int i = 0; i < rings.Length; i++)
            {
                Need(rings[i], 3, $"{name}[{i}]");
                // Equal heights are rejected too. For example, the belt heights 0.036, 0.056 and
                // 0.084 pass.
                if (i > 0 && rings[i][0] <= rings[i - 1][0]) throw new FormatException($"body.{name}: ring heights must rise ({name}[{i}])");
            }
        }
        float sk = b.SleeveK;
        if (sk <= 0.05f || sk >= 0.95f) throw new FormatException("body.sleeveK must be between 0.05 and 0.95");
        // kit
        if (Kit.Skin < 0 || Kit.Skin >= FigKit.Skins.Length) throw new FormatException($"kit.skin must be 0–{FigKit.Skins.Length - 1}");
        if (!LeagueData.Provinces.Any(x => x.Abbr == Kit.Team)) throw new FormatException("kit.team '" + Kit.Team + "' is not a LeagueData team");
        int np = NumPx;
        if (np < 32 || np > 1024) throw new FormatException("numPx must be 32–1024");
        Head.Check();
        // every colour must parse
        foreach (var (k, v) in PieceColors)
            if (!Enum.TryParse(k, true, out LabParts.Id _) || !Color.HtmlIsValid(v)) throw new FormatException("pieceColors." + k + ": unknown piece or bad colour");
        foreach (var (k, v) in Kit.Colors)
            if (!string.IsNullOrEmpty(v) && !Color.HtmlIsValid(v)) throw new FormatException($"kit.colors.{k}: bad colour '{v}'");
    }

    /// <summary>Per-piece colour overrides: piece name → HTML colour.</summary>
    public Dictionary<string, string> PieceColors { get; set; } = new();

    /// <summary>
    /// Performs no checks itself. It copies the first three numbers of each ring as (z, vertical
    /// radius, lateral radius); for example {0.036, 0.240, 0.135} becomes a section at z 0.036 with
    /// radii 0.240 and 0.135.
    /// </summary>
    public static Vector3[] Rings(float[][] r)
    {
        var o = new Vector3[r.Length];
        for (int i = 0; i < r.Length; i++) o[i] = new Vector3(r[i][0], r[i][1], r[i][2]);
        return o;
    }
}
