/*
 * Resolves one park's raw data into concrete colors, clamped numbers and ready-built records for
 * stands, scoreboards and light towers. Each optional hex string is either parsed or replaced by a
 * fallback, and most fallbacks are derived from the team color. For that reason the constructor
 * resolves the team color before anything else. For builds each style through the private
 * constructor and keeps it in a static cache, so later calls with the same abbreviation return the
 * same instance. Spec and KindOfTower are helpers that the constructor calls for boards and for
 * per-tower kinds.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>One <see cref="ParkData"/>'s stands, decoded to the live <see cref="DuelStand"/>'s shape and stored
/// as concrete colors.</summary>
public sealed class ParkStyle
{
    /// <summary>
    /// Off-white fallback for arches and facades, and the color the default bench blends toward.
    /// </summary>
    private static readonly Color Cream = new(0.93f, 0.92f, 0.88f, 1f);
    /// <summary>
    /// Keyed by abbreviation and only ever added to, so each abbreviation's style is built at most
    /// once.
    /// </summary>
    private static readonly Dictionary<string, ParkStyle> Cache = new();

    public string Abbr { get; }
    public Color Team { get; }
    public float Bearing { get; }
    public Color Wall { get; }
    public Color? WallTop { get; }
    public Color Dugout { get; }
    public Color Arch { get; }
    public bool Seats { get; }
    public IReadOnlyList<StandSector> Stands { get; }
    public BoardSpec Board { get; }
    /// <summary>Segundo display (null = un solo panel).</summary>
    public BoardSpec Board2 { get; }
    public IReadOnlyList<ParkData.Prop> Props { get; }
    public Color? DistCol { get; }
    public Color? DistBg { get; }
    public IReadOnlyList<ParkData.ExtraBoard> ExtraBoards { get; }
    /// <summary>The light towers' default kind.</summary>
    public TowerKind Towers { get; }
    public Color Tower { get; }
    /// <summary>The resolved light towers.</summary>
    public IReadOnlyList<TowerSpec> TowerList { get; }
    /// <summary>Warning-track stripe just inside the wall (null = none).</summary>
    public Color? WallTrim { get; }
    /// <summary>Foul‑pole color.</summary>
    public Color PoleCol { get; }
    public IReadOnlyList<ParkData.WallNum> WallNums { get; }
    public bool InfieldPath { get; }
    public float? InfieldBasePaths { get; }
    /// <summary>Wall color sections (at most four), each with From ≤ To.</summary>
    public IReadOnlyList<(float From, float To, Color Col)> WallSections { get; }
    public ParkData.OuterWall OuterWall { get; }
    /// <summary>Upper band above the facade: its color and share.</summary>
    public (Color Col, float Share)? WallUpper { get; }
    public int CityBlocks { get; }
    public ParkData.City City { get; }
    public float Apron { get; }
    public int Trees { get; }
    public int Palms { get; }
    public IReadOnlyList<ParkData.Cluster> Clusters { get; }
    public IReadOnlyList<ParkData.Landmark> Landmarks { get; }
    public IReadOnlyList<ParkData.Slogan> Slogans { get; }

    // Forwarded to the board
    public BoardKind BoardKindOf => Board.Kind;
    public float BoardAngle => Board.Angle;

    /// <summary>The style for <paramref name="abbr"/>, falling back to a single default stand when the park has
    /// no data. Cached per abbreviation.</summary>
    public static ParkStyle For(string abbr) =>
        Cache.TryGetValue(abbr, out var cached) ? cached : Cache[abbr] = new ParkStyle(abbr, ParkData.For(abbr));

    /// <summary>
    /// A null or empty string gives the fallback; any other string is parsed as an HTML hex color.
    /// </summary>
    private static Color C(string hex, Color fallback) => string.IsNullOrEmpty(hex) ? fallback : Color.FromHtml(hex);

    private ParkStyle(string abbr, ParkData.Park d)
    {
        Abbr = abbr;
        // The Bleed hex of the abbreviation's Art.Teams entry is used when that entry exists and
        // is non-null; otherwise a fixed grey-blue is used.
        var team = Art.Teams.TryGetValue(abbr, out var a) && a != null ? Color.FromHtml(a.Bleed) : new Color(0.3f, 0.35f, 0.45f);
        Team = team;
        // Per-stand defaults: a neutral grey roof, a bench 62% of the way from team to Cream, and
        // a fascia 12% darker than team. With the grey-blue team, the bench's red channel is 0.3 +
        // 0.62 × (0.93 − 0.3) ≈ 0.69.
        var roof0 = new Color(0.6f, 0.61f, 0.6f);
        var bench0 = team.Lerp(Cream, 0.62f);
        var fascia0 = team.Darkened(0.12f);
        // Without park data, a single stand from 120 to −120 with depth 18 and roof 0.6 stands in,
        // and the rest of the constructor reads this object like any loaded park.
        if (d == null) d = new ParkData.Park
        {
            Abbr = abbr,
            Stands = { new ParkData.Sector { From = 120, To = -120, Depth = 18, Roof = 0.6f } },
        };
        Bearing = d.Bearing;
        Wall = C(d.Wall?.Col, team);
        WallTop = string.IsNullOrEmpty(d.WallTop) ? null : Color.FromHtml(d.WallTop);
        Dugout = C(d.Dugout, team.Darkened(0.1f));
        Arch = C(d.Arch, Cream);
        Seats = d.Seats;
        Stands = d.Stands.Select(x =>
        {
            var from = x.From; var to = x.To; var depth = x.Depth; var roof = x.Roof;
            var c = C(x.RoofCol, roof0); var b = C(x.Bench, bench0); var f = C(x.Fascia, fascia0);
            var eye = x.Eye; var solar = x.Solar; Color? bench2 = string.IsNullOrEmpty(x.Bench2) ? null : Color.FromHtml(x.Bench2);
            // The split is kept in [0, 1], so 1.4 becomes 1 and −0.2 becomes 0.
            var split = Mathf.Clamp(x.Split, 0f, 1f);
            // A facade color exists only when Facade and its Col are both non-null; an empty Col
            // string then falls back to Cream.
            var face = x.Facade?.Col is null ? null : (Color?)C(x.Facade.Col, Cream);
            var wear = x.Facade?.Panels ?? 0f;
            var facadeCol = string.IsNullOrEmpty(x.Facade?.PanelCol) ? null : (Color?)Color.FromHtml(x.Facade.PanelCol);
            var blocksCol = string.IsNullOrEmpty(x.Blocks?.Col) ? null : (Color?)Color.FromHtml(x.Blocks.Col);
            // The segment count defaults to 2 and is held to 1–15, so N = 20 gives 15 and N = 0
            // gives 1.
            var nSeg = Mathf.Clamp(x.Blocks?.N ?? 2, 1, 15);
            // The gap defaults to 1 and is held to 0.2–1.
            var gap = Mathf.Clamp(x.Blocks?.W ?? 1f, 0.2f, 1f);
            var stairsCol = string.IsNullOrEmpty(x.Blocks?.Stairs) ? null : (Color?)Color.FromHtml(x.Blocks.Stairs);
            // Only the exact string "concrete" marks a solid roof; any other value, including
            // null, leaves it false.
            var solid = x.RoofKind == "concrete";
            return new StandSector(from, to, depth, roof, c, b, f, eye, solar, bench2, split, face, wear,
                facadeCol, blocksCol, nSeg, gap, stairsCol, solid);
        }).ToList();
        var hasSn1 = d.Board2 != null;                                               // alnora flags are per display here
        // A lone board carries the alnora mark unless it says otherwise; with a second board the
        // first defaults to unmarked and the second to marked.
        Board = Spec(d.Board, team, d.Board.Alnora ?? !hasSn1);
        Board2 = hasSn1 ? Spec(d.Board2, team, d.Board2.Alnora ?? true) : null;
        Props = d.Props;
        DistCol = string.IsNullOrEmpty(d.DistCol) ? null : Color.FromHtml(d.DistCol);
        DistBg = string.IsNullOrEmpty(d.DistBg) ? null : Color.FromHtml(d.DistBg);
        ExtraBoards = d.ExtraBoards;
        // A missing or unrecognised kind falls back to Ladder, the same mapping KindOfTower
        // applies per tower.
        Towers = d.Towers.Kind switch
        {
            "pole"    => TowerKind.Pole,
            "lattice" => TowerKind.Lattice,
            _         => TowerKind.Ladder,
        };
        Tower = C(d.Towers.Col, team.Darkened(0.25f));
        // When no positions are listed, four towers are placed at Th −120, −60, 60 and 120, with
        // every other field left at its default.
        var towers = d.Towers.At.Count > 0
            ? d.Towers.At
            : [new ParkData.TowerAt { Th = -120 }, new ParkData.TowerAt { Th = -60 }, new ParkData.TowerAt { Th = 60 }, new ParkData.TowerAt { Th = 120 }];
        // Park-wide secondary tower color, defaulting to Tower darkened by 30%.
        var col2 = C(d.Towers.Col2, Tower.Darkened(0.3f));
        // Each tower falls back to the park-wide kind, lean and color. Its secondary color is its
        // own Col2 when set. Failing that, if it has its own Col and the park sets no Col2, the
        // secondary is that color darkened 30%, so it follows the override. Otherwise it is the
        // park-wide col2. The lamp color takes the tower's value, then the park's, and is null if
        // both are empty. Lamps default to on.
        TowerList = towers.Select(t => new TowerSpec(
            t.Th, t.R,
            t.Kind is null ? Towers : KindOfTower(t.Kind),
            t.Lean ?? d.Towers.Lean,
            C(t.Col, Tower),
            t.Col2 is null ? (t.Col is not null && d.Towers.Col2 is null ? C(t.Col, Tower).Darkened(0.3f) : col2)
                           : C(t.Col2, col2),
            t.Banner,
            string.IsNullOrEmpty(t.LampCol ?? d.Towers.LampCol) ? null : Color.FromHtml((t.LampCol ?? d.Towers.LampCol)!),
            t.Lamps ?? true)).ToList();
        WallTrim = string.IsNullOrEmpty(d.Wall?.Trim) ? null : Color.FromHtml(d.Wall.Trim);
        // The pole color falls back to a fixed gold hex when the wall gives none.
        PoleCol = C(d.Wall?.PoleCol, Color.FromHtml("#E2B83A"));
        WallNums = d.Wall?.Nums;
        InfieldPath = d.Infield?.Path ?? false;
        var bp = d.Infield?.BasePaths;
        // Only positive base-path values are kept, clamped to 0.6–5: 8 gives 5, while 0, a
        // negative value or a missing one gives null.
        InfieldBasePaths = bp is > 0 ? Mathf.Clamp(bp.Value, 0.6f, 5f) : null;
        // Any sections beyond the fourth are dropped. Endpoints are reordered, so (30, −10)
        // becomes (−10, 30), and a missing color becomes a dark default.
        WallSections = (d.Wall?.Sections ?? []).Take(4)
            .Select(s => (Mathf.Min(s.From, s.To), Mathf.Max(s.From, s.To), C(s.Col, Color.FromHtml("#1E222B"))))
            .ToList();
        OuterWall = d.Wall?.Outer;
        // The upper band's share is held to 0.1–0.9, so a share of 0 still draws a tenth of the
        // band.
        WallUpper = d.Wall?.Upper is { } up ? (C(up.Col, Color.FromHtml("#1C1D21")), Mathf.Clamp(up.Share, 0.1f, 0.9f)) : null;
        CityBlocks = d.Blocks;
        Trees = d.Trees;
        Palms = d.Palms;
        City = d.City;
        Apron = d.Apron;
        Clusters = d.Clusters;
        Landmarks = d.Landmarks;
        Slogans = d.Slogans;
    }

    /// <summary>
    /// Maps "pole" and "lattice" to their kinds; every other string becomes Ladder.
    /// </summary>
    private static TowerKind KindOfTower(string k) => k switch
    {
        "pole" => TowerKind.Pole,
        "lattice" => TowerKind.Lattice,
        _ => TowerKind.Ladder,
    };

    /// <summary>
    /// Builds one scoreboard record. "led" maps to Video, "mechanical" to Mechanical, and anything
    /// else to Old. The alnora flag is decided by the caller.
    /// </summary>
    private static BoardSpec Spec(ParkData.Board b, Color team, bool alnora)
    {
        var kind = b.Kind switch
        {
            "led" => BoardKind.Video,
            "mechanical" => BoardKind.Mechanical,
            _ => BoardKind.Old,
        };
        // The frame defaults to team darkened 35%, and the legs default to the frame darkened a
        // further 20%.
        var face = C(b.Face, Color.FromHtml("#1C2620"));
        var frame = C(b.Frame, team.Darkened(0.35f));
        // The angle is held to ±34, so 50 becomes 34.
        var angle = Mathf.Clamp(b.Angle, -34f, 34f);
        // A zero or negative width or height takes the kind's default: 46 × 20 for Video and 42 ×
        // 17 otherwise. Poles default to 2 and are held to 1–5. The title logo goes on top only
        // for the exact string "top". Emblems are kept only when their Art has at least one entry.
        return new BoardSpec(angle, kind,
            b.W > 0 ? b.W : kind == BoardKind.Video ? 46 : 42,
            b.H > 0 ? b.H : kind == BoardKind.Video ? 20 : 17,
            face, frame, C(b.Legs, frame.Darkened(0.2f)),
            string.IsNullOrEmpty(b.Lamp) ? null : Color.FromHtml(b.Lamp),
            string.IsNullOrEmpty(b.Stripe) ? null : Color.FromHtml(b.Stripe),
            b.Title ?? "", C(b.TitleCol, Color.FromHtml("#F4EFE2")),
            b.Footer, C(b.FooterCol, Color.FromHtml("#F2C230")), b.Sub, b.Toppers,
            b.Base, alnora, b.R, b.Panels,
            string.IsNullOrEmpty(b.TitleBg) ? null : Color.FromHtml(b.TitleBg),
            b.TitleLogo, b.TitleLogoAt == "top", Mathf.Clamp(b.Poles ?? 2, 1, 5),
            b.Emblems is { Art.Length: > 0 } ? b.Emblems : null);
    }

    /// <summary>The board angle of <paramref name="abbr"/>'s park.</summary>
    public static float BoardAngleOf(string abbr) => For(abbr).Board.Angle;

    /// <summary>Per-park default wear (0.28 newest – 0.9 oldest); 0.55 for any other park.</summary>
    public static float AutoWear(string abbr) => abbr switch
    {
        "SSP" => 0.28f,
        "MTZ" => 0.45f, "VCL" => 0.5f, "IND" => 0.55f, "CFG" => 0.55f, "CAV" => 0.55f, "GRA" => 0.55f, "SCU" => 0.55f,
        "CMG" => 0.6f, "LTU" => 0.6f, "GTM" => 0.6f, "MAY" => 0.75f, "PRI" => 0.8f, "ART" => 0.85f,
        "HOL" => 0.9f, "IJV" => 0.9f,
        _ => 0.55f,
    };
}
