using System.Text.Json.Nodes;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Util;

namespace QualeNix.Generation;

/// <summary>
/// Atributos de personalidad y vida asociados a cada jugador: rasgos de
/// mente separados de la habilidad, personalidad (con efecto sobre el
/// rendimiento), y lugar de nacimiento (con la región que le resta a la
/// presión de traspaso).
/// </summary>
public static class PlayerTraits
{
    public const int SalaryCap = 100_000_000;
    public const int MinSalary = 500_000;
    /// <summary>OVR por encima del cual el mercado empieza a pagar.</summary>
    public const double SalaryFloorOvr = 34;
    /// <summary>Escala de la curva convexa @see MarketSalary.</summary>
    public const double SalaryCurve = 12_500;
    public const int RookieYears = 3;
    /// <summary>Sal del repertorio de lanzamientos sembrado por el id.</summary>
    public const ulong PitchSalt = 0x9A7C_3E55;

    public static (int L, int R) Split(int baseValue, Hand bats, Rng rng)
    {
        // The absolute value keeps the gap non-negative. Switch hitters keep only 30% of it. Each
        // side moves by half the gap, with the weaker side facing the hitter's own hand.
        double gap = Math.Abs(rng.Gaussian(4.5, 3));
        if (bats == Hand.S) gap *= 0.3;
        var d = gap / 2;
        return bats == Hand.L
            ? (RatingMath.Clamp(baseValue - d), RatingMath.Clamp(baseValue + d))
            : (RatingMath.Clamp(baseValue + d), RatingMath.Clamp(baseValue - d));
    }

    public static MindRatings Mind(Rng rng, int age)
    {
        int Axe(double m, double sd) => RatingMath.Clamp(rng.Gaussian(m, sd));
        return new MindRatings
        {
            Clutch = Axe(50, 10),
            Leadership = Axe(44 + Math.Max(0, age - 24) * 0.8, 10),
            Consistency = Axe(48 + Math.Max(0, age - 22) * 0.4, 10),
            GameSense = Axe(48 + Math.Max(0, age - 22) * 0.4, 10),
            Durability = Axe(52 - Math.Max(0, age - 30) * 0.8, 10),
        };
    }

    public static Personality PickPersonality(Rng rng, double talent)
    {
        // The Estrella band grows with talent above 55 and is capped at +0.12. Example: talent 70
        // gives 0.08 + 0.12 = 0.20, so Bonchero keeps the remaining 0.20. Talent 55 or lower gives
        // 0.08, leaving 0.32.
        double star = 0.08 + Math.Clamp((talent - 55) * 0.008, 0, 0.12);
        double roll = rng.NextDouble();
        // The subtractions walk cumulative bands: Lider 0–0.15, Profesional up to 0.40, Guerrero
        // up to 0.60, then Estrella.
        if ((roll -= 0.15) < 0) return Personality.Lider;
        if ((roll -= 0.25) < 0) return Personality.Profesional;
        if ((roll -= 0.2) < 0) return Personality.Guerrero;
        if ((roll -= star) < 0) return Personality.Estrella;
        return Personality.Bonchero;
    }

    /// <summary>
    /// Lugar de nacimiento: casi siempre la provincia del equipo; un 10% de
    /// jugadores nacidos en otra región (un cuasi-importado).
    /// </summary>
    public static void Birth(Player p, string provinceAbbr, Rng rng, bool mayBeFromElsewhere)
    {
        string home = provinceAbbr;
        if (mayBeFromElsewhere && rng.Chance(0.10))
            home = rng.Pick(LeagueData.Provinces).Abbr;

        var towns = LeagueData.Birthplaces[home];
        p.BirthProvince = home;
        p.BirthPlace = towns[rng.Next(0, towns.Length)];
        p.PreferredRegion = LeagueData.RegionOf(home);
    }

    /// <summary>
    /// Asigna rasgos de mente, personalidad y procedencia a un jugador
    /// recién generado.
    /// </summary>
    public static void Assign(Player p, string provinceAbbr, int year, Rng rng,
        double talent, bool veteran)
    {
        p.Mind = Mind(rng, p.Age(year));
        p.Personality = PickPersonality(rng, talent);
        // The leader bonus is applied after Mind so it stacks on the age-based draw and is still
        // clamped.
        if (p.Personality == Personality.Lider)
            p.Mind.Leadership = RatingMath.Clamp(p.Mind.Leadership + 10);

        // Only veterans may be born outside the team's province.
        Birth(p, provinceAbbr, rng, mayBeFromElsewhere: veteran);
        p.Morale = Math.Clamp(rng.Gaussian(62, 8), 30, 90);
        // MoraleRef stores the starting morale as its reference value.
        p.MoraleRef = p.Morale;
        p.PotentialGrade = PlayerText.GradeFor(p.Potential);
    }

    /// <summary>
    /// Sueldo de mercado anual por capacidad y edad. La curva es convexa
    /// (OVR² por encima de un suelo): pagar por ligar el All-Star es
    /// inviable con un tope de 100 M y el reparto lo refleja.
    /// </summary>
    public static int MarketSalary(Player p, int year)
    {
        int ovr = p.Overall;
        int age = p.Age(year);
        double above = Math.Max(0, ovr - SalaryFloorOvr);
        // Example: OVR 60 at age 22 gives 500,000 + 12,500 × 26² = 8,950,000. The 0.8 factor makes
        // that 7,160,000, which rounds to 7,200,000.
        double ask = MinSalary + SalaryCurve * above * above;
        if (age <= 22) ask *= 0.8;      // rookie aún sin precio de mercado
        if (age >= 34) ask *= 0.85;     // cae la demanda por plaza
        return RoundSalary(ask);
    }

    /// <summary>
    /// Qué pide un jugador para quedarse (años siguientes) o para firmar:
    /// el precio de mercado corregido por su personalidad y por la región que
    /// le quedaría (el traspaso presiona, no lo decide solo).
    /// </summary>
    public static int Asking(Player p, int year, Region teamRegion)
    {
        double ask = MarketSalary(p, year);
        bool atHome = teamRegion == p.PreferredRegion;

        // Profesional ignores the region entirely. Estrella's 1.3 stacks on the region factor, so
        // an away star asks 1.15 × 1.3 ≈ 1.5 × market.
        if (p.Personality == Personality.Profesional) { }
        else if (atHome) ask *= p.Personality == Personality.Bonchero ? 0.8 : 0.9;
        else ask *= 1.15;

        if (p.Personality == Personality.Estrella) ask *= 1.3;
        return RoundSalary(ask);
    }

    /// <summary>
    /// Firma un contrato nuevo con <paramref name="team"/> según lo que pide
    /// el jugador y su edad.
    /// </summary>
    public static void NewContract(Player p, Team team, int year, Rng rng,
        Promise promise = Promise.Ninguna)
    {
        int age = p.Age(year);
        p.Contract = new Contract
        {
            Salary = Asking(p, year, LeagueData.RegionOf(team.Abbr)),
            Years = age <= 24 ? rng.Next(2, 5) : (age >= 33 ? 1 : rng.Next(1, 4)),
            Promise = promise,
        };
    }

    /// <summary>
    /// Sueldo de rookie según su techo: los prospectos de élite cobran más,
    /// pero siempre por debajo del tope salarial.
    /// </summary>
    public static int RookieSalary(Player p) =>
        PlayerText.GradeIndex(string.IsNullOrEmpty(p.PotentialGrade)
            ? PlayerText.GradeFor(p.Potential) : p.PotentialGrade) switch
        {
            0 => 2_000_000,
            1 => 1_400_000,
            2 => 900_000,
            _ => MinSalary,
        };

    public static void RookieContract(Player p) =>
        p.Contract = new Contract { Salary = RookieSalary(p), Years = RookieYears };

    public static int RoundSalary(double v) =>
        Math.Max(MinSalary, (int)(Math.Round(v / 100_000) * 100_000));

    /// <summary>
    /// Firma contratos a toda la plantilla de un equipo: los firmes (Líder,
    /// Estrella o al azar) entre los nueve mejores bateadores reciben promesa
    /// de titular, y entre los cinco mejores brazos con resistencia, de
    /// rotación. El presupuesto queda en el tope salarial.
    /// </summary>
    public static void RosterContracts(Team team, List<Player> roster, int year, Rng rng)
    {
        var keep = roster.Where(p => !p.IsPitcher).OrderByDescending(p => p.Overall)
            .Take(9).Select(p => p.Id).ToHashSet();
        // Pitch is read unconditionally for pitchers, so every pitcher in the roster needs a
        // Pitch.
        var keepArms = roster.Where(p => p.IsPitcher && p.Pitch!.Stamina >= 50)
            .OrderByDescending(p => p.Overall).Take(5).Select(p => p.Id).ToHashSet();

        foreach (var p in roster)
        {
            var promise = Promise.Ninguna;
            bool firm = p.Personality is Personality.Lider or Personality.Estrella || rng.Chance(0.35);
            // Titular is checked first. Because keep holds only non-pitchers, the two promises
            // never compete for the same player.
            if (firm && keep.Contains(p.Id)) promise = Promise.Titular;
            else if (firm && keepArms.Contains(p.Id)) promise = Promise.Rotacion;

            NewContract(p, team, year, rng, promise);
        }
        // The budget is set to the cap regardless of the salaries just signed.
        team.Budget = SalaryCap;
    }

    /// <summary>
    /// Brazo (tiro) base por posición: el jardín derecho, la tercera y el
    /// campocorto tiran más; la primera, el DH y la segunda, menos.
    /// </summary>
    public static int ArmBase(Position pos) => pos switch
    {
        Position.RF => 62,
        Position.B3 or Position.SS => 59,
        Position.C => 56,
        Position.P => 54,
        Position.LF => 50,
        Position.CF => 48,
        Position.B1 => 46,
        Position.DH => 44,
        Position.B2 => 41,
        _ => 50,
    };

    /// <summary>
    /// Brazo derivado para fichas antiguas: anclado a la posición y a la
    /// defensa, con ruido ±12 propio del jugador —un hash determinista del id,
    /// no el Rng, así las fichas migradas caen siempre al mismo valor—.
    /// </summary>
    public static int ArmSeed(int id, Position pos, int defense)
    {
        // The hash depends only on the id, so a migrated record gets the same arm on every load.
        // It never draws from a shared Rng, which leaves other generated values unchanged.
        ulong h = Mix((ulong)(uint)id * 11400714819323198485UL ^ 3080850493UL);
        double lo = (h & 0xFFFF_FFFFUL) / 4294967296.0;
        double hi = (h >> 32) / 4294967296.0;
        // lo and hi each fall in [0, 1), so lo + hi − 1 falls in [−1, 1) and is weighted toward 0.
        // Times 12 this gives noise within ±12. Example: RF with defense 70 is 62 + 16 = 78 before
        // noise.
        double noise = (lo + hi - 1) * 12;
        return RatingMath.Clamp(Math.Round(ArmBase(pos) + 0.8 * (defense - 50) + noise));
    }

    public static int ArmSeed(Player p) => ArmSeed(p.Id, p.Position, p.Bat.Defense);

    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 13787848793156543929UL;
        z = (z ^ (z >> 27)) * 10723151780598845931UL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// Completa el brazo de una ficha que no lo tiene. La posición puede venir
    /// como número o como nombre.
    /// </summary>
    public static bool FillArm(JsonObject node)
    {
        if (node["Bat"] is not JsonObject b || b["Arm"] != null) return false;
        // A missing Id seeds from 0 here but from 1 in UpgradeJson's split.
        int id = node["Id"]?.GetValue<int>() ?? 0;
        var pos = node["Position"] is JsonValue jv
            ? (jv.TryGetValue<int>(out var pi) ? (Position)pi
               : Enum.TryParse<Position>(jv.GetValue<string>(), out var ps) ? ps : Position.CF)
            : default;
        b["Arm"] = ArmSeed(id, pos, b["Defense"]?.GetValue<int>() ?? 50);
        return true;
    }

    /// <summary>
    /// Movimiento para lanzadores creados antes de este atributo: la media de
    /// velocidad y control con ruido ±15 determinista por id; nunca consume
    /// el Rng.
    /// </summary>
    public static int MovementSeed(int id, int velocity, int control)
    {
        ulong h = Mix((ulong)(uint)id * 15111065706836454659UL ^ 1292887457UL);
        double lo = (h & 0xFFFF_FFFFUL) / 4294967296.0;
        double hi = (h >> 32) / 4294967296.0;
        // The noise has the same triangular shape as in ArmSeed, scaled to ±15 around the mean.
        // Example: velocity 70 and control 50 centre on 60.
        return RatingMath.Clamp(Math.Round((velocity + control) / 2.0 + (lo + hi - 1) * 15));
    }

    public static PitchType[] PitchesSeed(int id) =>
        PitchRepertoire.Draw(new Rng(Mix((ulong)(uint)id * 11694633085474628615UL ^ PitchSalt)));

    /// <summary>
    /// Completa el pitcheo de una ficha: el movimiento si falta, y el
    /// repertorio si falta o no es válido.
    /// </summary>
    public static bool FillPitching(JsonObject node, bool names = false)
    {
        if (node["Pitch"] is not JsonObject p) return false;
        int id = node["Id"]?.GetValue<int>() ?? 0;
        bool changed = false;
        if (p["Movement"] == null)
        {
            p["Movement"] = MovementSeed(id, p["Velocity"]?.GetValue<int>() ?? 50,
                p["Control"]?.GetValue<int>() ?? 50);
            changed = true;
        }
        PitchType[]? saved = null;
        if (p["Pitches"] is JsonArray ja)
        {
            var list = new List<PitchType>();
            foreach (var t in ja)
            {
                if (t is not JsonValue v) continue;   // tolerant: ignores odd forms
                if (v.TryGetValue<int>(out var n)) list.Add((PitchType)n);
                else if (v.TryGetValue<string>(out var s) && Enum.TryParse<PitchType>(s, true, out var e))
                    list.Add(e);
            }
            saved = list.ToArray();
            // Un repertorio válido se deja como está; si no, se normaliza o,
            // vacío, se siembra del id.
            if (PitchRepertoire.IsValid(saved)) return changed;
        }
        // A non-empty invalid list is normalized. An empty list, or a missing or non-array Pitches
        // value, is seeded from the id.
        var fresh = saved is { Length: > 0 } ? PitchRepertoire.Normalize(saved) : PitchesSeed(id);
        var arr = new JsonArray();
        foreach (var t in fresh)
            arr.Add(names ? JsonValue.Create(t.ToString()) : JsonValue.Create((int)t));
        p["Pitches"] = arr;
        return true;
    }

    /// <summary>
    /// Normaliza una ficha de jugador en JSON al formato actual: desdobla
    /// contacto y poder en L/R con un Rng sembrado por el id, completa brazo y
    /// pitcheo y quita el ojo. Idempotente.
    /// </summary>
    public static string UpgradeJson(string json)
    {
        var root = JsonNode.Parse(json)!.AsObject();

        // The ContactL check is what makes this method idempotent. A record that was already split
        // skips the whole block.
        if (root["Bat"] is JsonObject b && b["ContactL"] == null)
        {
            int contact = b["Contact"]?.GetValue<int>() ?? 50;
            int power = b["Power"]?.GetValue<int>() ?? 50;
            int def = b["Defense"]?.GetValue<int>() ?? 50;
            // With no arm stored, the arm falls back to defense, so the 70/30 blend below leaves
            // defense unchanged.
            int arm = b["Arm"]?.GetValue<int>() ?? def;
            int bats = root["Bats"]?.GetValue<int>() ?? 0;
            int id = root["Id"]?.GetValue<int>() ?? 1;
            // Seeding from the id keeps the L/R split reproducible for the same record. Contact
            // must be split before power so each draws the same values from this Rng every time.
            var rng = new Rng((ulong)id * 7919UL + 17);
            var (cL, cR) = Split(contact, (Hand)bats, rng);
            var (pL, pR) = Split(power, (Hand)bats, rng);
            b["ContactL"] = cL;
            b["ContactR"] = cR;
            b["PowerL"] = pL;
            b["PowerR"] = pR;
            // La defensa absorbe parte del brazo: 70 % defensa, 30 % brazo.
            b["Defense"] = RatingMath.Clamp(def * 0.7 + arm * 0.3);
            b.Remove("Contact");
            b.Remove("Power");
        }
        FillArm(root);
        FillPitching(root);
        if (root["Bat"] is JsonObject b2) b2.Remove("Eye");
        return root.ToJsonString();
    }

    /// <summary>
    /// Rellena, para una liga ya cargada y sin tocar la plantilla, los rasgos
    /// de mente, la personalidad y la procedencia de cada jugador al que aún
    /// no se le asignaron, y prepara el tope salarial de los equipos antiguos.
    /// </summary>
    public static void Backfill(League league, int year)
    {
        foreach (var p in league.Players.Values)
        {
            // A non-empty BirthProvince marks a player as already assigned, so reruns leave them
            // untouched.
            if (!string.IsNullOrEmpty(p.BirthProvince)) continue;
            // This per-player seed makes the backfill reproducible. The Rng picks a province only
            // when the player has no team.
            var rng = new Rng((ulong)p.Id * 104729 + 3);
            var team = league.Teams.FirstOrDefault(t => t.Id == p.TeamId);
            Assign(p, team?.Abbr ?? rng.Pick(LeagueData.Provinces).Abbr, year, rng,
                p.Overall, veteran: true);
        }
        // Equipos sin presupuesto (ligas guardadas antes de los contratos):
        // se firma a la plantilla activa y la cantera queda sin contrato.
        foreach (var team in league.Teams.Where(t => t.Budget <= 0))
        {
            var rng = new Rng((ulong)team.Id * 31337);
            var roster = league.Players.Values
                .Where(p => p.TeamId == team.Id && p.Status == PlayerStatus.Active).ToList();
            RosterContracts(team, roster, year, rng);
            foreach (var p in league.Players.Values
                     .Where(p => p.TeamId == team.Id && p.Status == PlayerStatus.Cantera))
                p.Contract = new Contract { Salary = 0, Years = 0 };
        }
    }
}
