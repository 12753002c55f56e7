using QualeNix.Models;
using QualeNix.Sim.Field;
using QualeNix.Util;

namespace QualeNix.Sim;

/// <summary>
/// Duelo bateador–pitcher. Tiro, swing y resultado se resuelven de UNA SOLA vez y el resultado
/// queda fijado. El motor autónomo corre el duelo entero sin interfaz (mismo <c>Rng</c>).
/// </summary>
[Obsolete("Retired duel (DECISIONS.md §19): use ArcadeDuel (Throw, Resolve, AiPitchCall, AiSwing).")]
public static class Duel
{
    private static readonly string[] Names = ["alta adentro", "alta al medio", "alta afuera",
        "media adentro", "al medio", "media afuera", "baja adentro", "baja al medio", "baja afuera",
        "alta", "baja", "adentro", "afuera"];

    /// <summary>Nombre legible de la celda.</summary>
    public static string CellName(int cell) => Names[cell];

    /// <summary>Anillos CPU: ALTA, BAJA, ADENTRO, AFUERA.</summary>
    public static readonly string[] RingLabels = ["ALTA", "BAJA", "ADENTRO", "AFUERA"];

    /// <summary>Zona extendida del plato: borde izquierdo (lado del bateador).</summary>
    public const double B0 = -0.8;

    /// <summary>Zona extendida del plato: borde derecho.</summary>
    public const double B1 = 3.8;

    /// <summary>Celda de anillo superior CPU (sobre la zona).</summary>
    public const int CellAlta = 9;

    /// <summary>Celda de anillo inferior CPU.</summary>
    public const int CellBaja = 10;

    /// <summary>Celda de anillo izquierdo CPU (lado del bateador).</summary>
    public const int CellAdentro = 11;

    /// <summary>Celda de anillo derecho CPU.</summary>
    public const int CellAfuera = 12;

    /// <summary>Casilleros totales: 9 de zona + 4 anillos CPU.</summary>
    public const int CellCount = 13;

    /// <summary>Línea del lado del bateador más allá de la cual el pitch puede golpearlo.</summary>
    public const double HbpLine = -0.3;

    /// <summary>Probabilidad de golpe al bateador más allá de <see cref="HbpLine"/>.</summary>
    public const double HbpChance = 0.75;

    /// <summary>Caché de mapas de calor por jugador y rol.</summary>
    private static readonly Dictionary<(int PlayerId, bool AsPitcher), HeatMap> HeatCache = [];

    /// <summary>Perfil de pitcheo por defecto para quien no tiene uno.</summary>
    public static readonly PitchingRatings DefaultPitch = new() { Velocity = 25, Control = 25, Stamina = 30 };

    /// <summary>Radio de contacto base (múltiplo del semiancho).</summary>
    public static double RadiusBase = 1.2;

    /// <summary>Radio de contacto por punto de contacto.</summary>
    public static double RadiusSlope = 0.01;

    /// <summary>Probabilidad base de ponche en un swing fallado.</summary>
    public static double MissK = 0.97;

    /// <summary>Probabilidad de ponche al tomar una pelota en zona.</summary>
    public static double ZoneTakeK = 0.75;

    /// <summary>Sigma base de lectura del bateador humano.</summary>
    public static double HumanReadSigma = 0.62;

    // --- Parámetros del duelo -------------

    /// <summary>Semibanda base del timing del tiro, en unidades lógicas.</summary>
    public static double ReleaseBandBase = 0.04;

    /// <summary>Pendiente de la semibanda del timing del tiro.</summary>
    public static double ReleaseBandSlope = 0.0008;

    /// <summary>Multiplicador de la dispersión con la suelta exacta dentro de la banda.</summary>
    public static double ReleasePerfect = 0.8;

    /// <summary>Tope del multiplicador de la dispersión fuera de la banda.</summary>
    public static double ReleaseMissMax = 1.6;

    /// <summary>Escala de la subida del multiplicador fuera de la banda.</summary>
    public static double ReleaseMissScale = 0.1;

    /// <summary>Multiplicador de la dispersión sin puntería medida.</summary>
    public static double ReleaseWild = 1.8;

    /// <summary>Esfuerzo desde el que la dispersión crece y la velocidad sube.</summary>
    public static double EffortMaxFrom = 0.9;

    /// <summary>Aumento máximo de la dispersión con esfuerzo total.</summary>
    public static double EffortMaxSigma = 0.25;

    /// <summary>Velocidad extra con esfuerzo total.</summary>
    public static double EffortMaxVelo = 3.0;

    /// <summary>Esfuerzo por debajo del cual el pitch pierde velocidad.</summary>
    public static double EffortSoftFrom = 0.75;

    /// <summary>Esfuerzo con el que la pérdida de velocidad llega a su tope.</summary>
    public static double EffortSoftFloor = 0.3;

    /// <summary>Pérdida máxima de velocidad con esfuerzo bajo.</summary>
    public static double EffortSoftVelo = 8.0;

    /// <summary>Ventana del swing se cierra a los 0.5 + ventana + esto: el swing tardío
    /// es válido solo hasta acá.</summary>
    public static double SwingLateMargin = 0.12;

    /// <summary>Sigma de lectura base del CPU bateador.</summary>
    public static double SimReadSigma = 0.72;

    /// <summary>CPU pitcher: peso de las celdas de anillo al elegir el aim.</summary>
    public static double SimRingWeight = 0.3;

    /// <summary>CPU bateador: probabilidad de tomar una pelota en zona.</summary>
    public static double SimZoneTake = 0.02;

    /// <summary>CPU pitcher: cuánto se jala el aim hacia el centro de la zona.</summary>
    public static double SimAimPull = 0.15;

    /// <summary>Escala de la probabilidad de swing sin contacto aun dentro del radio.</summary>
    public static double WhiffScale = 0.15;

    /// <summary>Celda de la zona (no anillo).</summary>
    public static bool IsZone(int cell) => cell < 9;

    /// <summary>El punto cae dentro de la zona de strike.</summary>
    public static bool InZone(Pt p) => p.X >= 0 && p.X <= 3 && p.Y >= 0 && p.Y <= 3;

    /// <summary>Radio de contacto según el contacto del bateador.</summary>
    public static double Radius(double contacto) => RadiusBase + contacto * RadiusSlope;

    /// <summary>Dispersión del lanzamiento sobre el punto planeado.</summary>
    public static double Sigma(double effCtrl) => 0.12 + (100 - Math.Clamp(effCtrl, 0, 100)) * 0.0065;

    /// <summary>Tiempo de cruce: velocidad alta = la pelota llega antes.</summary>
    public static double CrossTime(double effVelo) => 1.75 - effVelo * 0.0095;

    /// <summary>Ventana punto-dulce→miss (fases).</summary>
    public static double Window(double poder) => 0.07 + poder * 0.0012;

    /// <summary>Semiancho del punto dulce ("en el barril").</summary>
    public static double Barrel(double poder) => Window(poder) * 0.35;

    /// <summary>Control efectivo: el cansancio también cuesta.</summary>
    public static double EffCtrl(PitchingRatings p, double fatigue) => p.Control - fatigue * 0.35;

    /// <summary>Velocidad efectiva.</summary>
    public static double EffVelo(PitchingRatings p, double fatigue) => p.Velocity - fatigue * 0.25;

    /// <summary>Mentalidad ante la presión. El rasgo Guerrero suma 2 puntos.</summary>
    public static double Clutch(Player x) => x.Mind.Clutch + (x.Personality == Personality.Guerrero ? RatingMath.FromDisplayPoints(2.0) : 0);

    /// <summary>Hasta qué lectura llega: Inteligencia de Juego.</summary>
    public static double Clarity(Player reader) => Math.Clamp(0.4 + reader.Mind.GameSense * 0.004, 0.3, 0.8);

    /// <summary>Números del duelo; <paramref name="ctx"/> null = neutral. <paramref name="release"/>
    /// es la barra de suelta del tiro; null = sin barra.</summary>
    public static DuelNumbers Numbers(Player b, Player p, double fatigue, DuelContext? ctx = null, PitchRelease? release = null)
    {
        ctx ??= DuelContext.Neutral;
        var pp = p.Pitch ?? DefaultPitch;
        // PlotBonus applies only in big games to the Estrella trait. It is added to the player's
        // ratings before the derived values are computed.
        var contact = b.Bat.ContactVs(p.Throws) + ctx.BatterDay + PlotBonus(b);
        var power = b.Bat.PowerVs(p.Throws) + ctx.BatterDay + PlotBonus(b);
        var eye = b.Bat.Eye + ctx.BatterDay;
        // This repeats the fatigue costs of EffCtrl and EffVelo, with the day form and the bonus
        // added on top. Changing one without the other makes them disagree.
        var ctrl = pp.Control + ctx.PitcherDay + PlotBonus(p) - fatigue * 0.35;
        var velo = pp.Velocity + ctx.PitcherDay + PlotBonus(p) - fatigue * 0.25;
        var radius = Radius(contact);
        var window = Window(power);
        var sigma = Sigma(ctrl);
        // Under pressure the batter's clutch scales radius and window together: a clutch of 40
        // gives 0.92 + 0.08 = 1.0. The pitcher's clutch tightens sigma.
        if (ctx.Pressure) // factor clutch bajo presión
        {
            var c = 0.92 + Clutch(b) * 0.002;
            radius *= c;
            window *= c;
            sigma *= 1.08 - Clutch(p) * 0.002;
        }
        // This adjustment always applies. A catcher defense of 50 gives ×1.0; below 50 the spread
        // widens.
        sigma *= 1.08 - ctx.CatcherDefense * 0.0016; // la defensa del catcher ajusta la dispersión

        // La suelta del tiro cambia la velocidad y la precisión.
        if (release is PitchRelease r)
        {
            var (dV, mult) = ReleaseEffect(r, p);
            velo += dV;
            sigma *= mult;
        }

        // The cross time comes from velo after the release change, so effort also moves when the
        // pitch arrives.
        return new DuelNumbers(radius, window, sigma, velo, CrossTime(velo), eye, contact, power);

        double PlotBonus(Player x) => ctx.BigGame && x.Personality == Personality.Estrella ? RatingMath.FromDisplayPoints(1.0) : 0;
    }

    /// <summary>Sombra: imagen desplazada de la pelota, más amplia cuanto peor el ojo.</summary>
    public static BallShadow Shadow(Pt ball, double eye, Rng rng)
    {
        var radius = Math.Clamp(1.2 - eye * 0.012, 0.15, 1.2);
        var ang = rng.NextDouble() * Math.PI * 2;
        // Taking the square root of the uniform draw spreads points evenly over the disk instead
        // of bunching them at the center.
        var dist = Math.Sqrt(rng.NextDouble()) * radius * 0.85;
        return new BallShadow(
            new Pt(ball.X + Math.Cos(ang) * dist, ball.Y + Math.Sin(ang) * dist),
            radius,
            Math.Clamp((60 - eye * 0.4) / 100, 0.15, 0.6));
    }

    /// <summary>Lectura del timing de swing (normalizado: centro 0.5, ventana centrada).</summary>
    public static TimingRead Timing(double? swingPoint, double window, double center = 0.5)
    {
        if (swingPoint is not double x) { return new TimingRead(0, "Sin swing", false, false); }
        // The barrel used here is the whole window, not Barrel(). Only the inner 35% counts as "in
        // the barrel".
        var barrel = window;
        var halfBarrel = window * 0.35;
        var off = Math.Abs(x - center);
        if (off <= halfBarrel) { return new TimingRead(1, "¡En el barril!", true, true); }
        if (off <= barrel) { return new TimingRead(0.72, "A tiempo", false, true); }
        // Past the window the quality drops 2.4 per unit from 0.38 down to 0. It reaches zero
        // about 0.158 beyond the window.
        return new TimingRead(Math.Max(0, 0.38 - (off - barrel) * 2.4), x < center ? "Adelantado" : "Atrasado", false, false);
    }

    /// <summary>El tiro: el lanzamiento real dispersa sobre el punto planeado.</summary>
    public static Pt Throw(Pt aim, double sigma, Rng rng) =>
        Clamp(new Pt(aim.X + rng.Gaussian(0, sigma), aim.Y + rng.Gaussian(0, sigma)), 0.08);

    /// <summary>El tiro con su barra de suelta: la suelta escala la dispersión una vez.</summary>
    public static Pt Throw(Pt aim, double sigma, Rng rng, PitchRelease? release, Player pitcher) =>
        Throw(aim, release is PitchRelease r ? sigma * ReleaseEffect(r, pitcher).Mult : sigma, rng);

    /// <summary>Semibanda del timing del tiro del pitcher.</summary>
    public static double ReleaseBand(Player pitcher) => ArcadeDuel.ReleaseBand(pitcher);

    /// <summary>Efecto de la suelta: cambio de velocidad y multiplicador de la dispersión según
    /// la puntería y el esfuerzo.</summary>
    public static (double Velo, double Mult) ReleaseEffect(PitchRelease r, Player pitcher)
    {
        double mult;
        // With no accuracy value, or a NaN one, the throw is treated as wild and uses ReleaseWild
        // (1.8), which is larger than the miss cap.
        if (r.Accuracy is not double accuracy || double.IsNaN(accuracy)) { mult = ReleaseWild; }
        else
        {
            var band = ReleaseBand(pitcher);
            var off = Math.Abs(accuracy);
            if (off <= band)
            {
                // Inside the band the multiplier grows with the square of the miss: at the center
                // it is ReleasePerfect (0.8); at half band it is 0.8 + 0.2 × 0.25 = 0.85; at the
                // band edge it is 1.0.
                var t = off / band;
                mult = ReleasePerfect + (1 - ReleasePerfect) * t * t;
            }
            else { mult = 1 + (ReleaseMissMax - 1) * (1 - Math.Exp(-(off - band) / ReleaseMissScale)); }
        }

        // A NaN effort counts as 0, which means the full soft-pitch speed loss.
        var effort = double.IsNaN(r.Effort) ? 0 : Math.Clamp(r.Effort, 0, 1);
        var velo = 0.0;
        if (effort > EffortMaxFrom)
        {
            // Above EffortMaxFrom the effort is rescaled to a 0..1 range. Effort 0.95 gives k =
            // 0.5, so the spread multiplier is ×1.125 and velocity goes up by 1.5.
            var k = (effort - EffortMaxFrom) / (1 - EffortMaxFrom);
            mult *= 1 + EffortMaxSigma * k;
            velo = EffortMaxVelo * k;
        }
        else if (effort < EffortSoftFrom) { velo = -EffortSoftVelo * Math.Min(1, (EffortSoftFrom - effort) / (EffortSoftFrom - EffortSoftFloor)); }

        return (velo, mult);
    }

    /// <summary>Momento hasta el que el swing es válido.</summary>
    public static double SwingDeadline(DuelNumbers n) => 0.5 + n.Window + SwingLateMargin;

    /// <summary>Aim del bateador humano a partir de la lectura de la pelota.</summary>
    public static Pt HumanBatAim(Pt ball, Player batter, DuelNumbers n, Rng rng) => ReadAim(ball, batter, n, HumanReadSigma, rng);

    /// <summary>Aim del bateador humano con los números del duelo sin cansancio.</summary>
    public static Pt HumanBatAim(Pt ball, Player batter, Player pitcher, DuelContext? ctx, Rng rng) =>
        HumanBatAim(ball, batter, Numbers(batter, pitcher, 0, ctx), rng);

    // --- CPU ---

    /// <summary>CPU pitcher: elige una celda pesando el mapa de calor del bateador y la
    /// comodidad del pitcher, y jala el punto hacia el centro.</summary>
    public static Pt AiPitchAim(Player batter, Player pitcher, Rng rng)
    {
        var hot = Heat(batter, false);
        var comfort = Heat(pitcher, true);
        // Zone weights favor the corners (1.5) over the middle (0.5); ring cells use
        // SimRingWeight. A batter's hot cell lowers the weight by 18% per point and pitcher
        // comfort raises it by 15% per point. For example, the middle cell against a batter at +2
        // gives 0.5 × 0.64 = 0.32 before the comfort factor.
        int cell = PickCell(c => (IsZone(c) ? (c == 4 ? 0.5 : c is 0 or 2 or 6 or 8 ? 1.5 : 1.0) : SimRingWeight) * (1 - hot[c] * 0.18) * (1 + comfort[c] * 0.15), rng);
        var p = RandomPointIn(cell, rng);
        // The point moves SimAimPull of the way toward the zone center (1.5, 1.5). With 0.15, a
        // ring point at X = -0.5 moves to -0.2.
        return new Pt(p.X + (1.5 - p.X) * SimAimPull, p.Y + (1.5 - p.Y) * SimAimPull);
    }

    /// <summary>CPU bateador: elige una celda, favoreciendo la zona y el centro.</summary>
    public static Pt AiBatAim(Player pitcher, Rng rng)
    {
        var comfort = Heat(pitcher, true);
        int cell = PickCell(c => (IsZone(c) ? (c == 4 ? 1.6 : 1.1) : 0.35) * (1 + comfort[c] * 0.15), rng);
        return RandomPointIn(cell, rng);
    }

    /// <summary>El CPU toma la pelota: rara vez en zona; fuera de zona según el ojo.</summary>
    public static bool AiTakes(Pt ball, double eye, Rng rng) =>
        rng.Chance(InZone(ball) ? SimZoneTake : Math.Clamp(0.25 + eye * 0.008, 0.2, 0.92));

    /// <summary>CPU bateador en la ventana: devuelve el aim de la lectura y el punto de swing
    /// (null = take).</summary>
    public static (Pt Aim, double? SwingPoint) AiBat(Pt ball, Player batter, DuelNumbers n, Rng rng)
    {
        var aim = AiReadAim(ball, batter, n, rng);
        var swing = AiTakes(ball, n.Eye, rng) ? (double?)null : AiSwingPoint(n.Contact, rng);
        return (aim, swing);
    }

    /// <summary>Timing del swing del CPU: triangular alrededor del centro, más ajustado con
    /// más contacto.</summary>
    public static double AiSwingPoint(double contact, Rng rng)
    {
        // The sum of three uniform draws minus 1.5 gives a bell-shaped value in [-1.5, 1.5]
        // centered on 0.
        double z = rng.NextDouble() + rng.NextDouble() + rng.NextDouble() - 1.5;
        // Contact narrows the spread. At contact 100 the scale is 0.07 × 1.6 = 0.112. The clamp
        // keeps the point inside (0, 1).
        return Math.Clamp(0.5 + z * (0.2 - contact * 0.0013) * 1.6, 0.02, 0.98);
    }

    /// <summary>Aim del CPU bateador a partir de la lectura de la pelota.</summary>
    public static Pt AiReadAim(Pt ball, Player batter, DuelNumbers n, Rng rng) => ReadAim(ball, batter, n, SimReadSigma, rng);

    private static Pt ReadAim(Pt ball, Player batter, DuelNumbers n, double baseSigma, Rng rng)
    {
        // Each rating above 50 shrinks the read error. The result is kept between 0.25 and 1.0
        // whatever the ratings are.
        var sigma = Math.Clamp(baseSigma - (n.Contact - 50) * 0.004 - (n.Eye - 50) * 0.002
                               - (batter.Mind.GameSense - 50) * 0.002,
            0.25, 1.0);
        return new Pt(Math.Clamp(ball.X + rng.Gaussian(0, sigma), B0, B1), Math.Clamp(ball.Y + rng.Gaussian(0, sigma), B0, B1));
    }

    /// <summary>Duelo entero CPU contra CPU: aim del pitcher, tiro, swing y resolución.</summary>
    public static DuelResult AutoDuel(Player batter, Player pitcher, double fatigue, double teamDefense, Rng rng, DuelContext? ctx = null)
    {
        var pitchAim = AiPitchAim(batter, pitcher, rng);
        var n = Numbers(batter, pitcher, fatigue, ctx);
        // The ball is thrown here and passed to Resolve as forcedBall, so Resolve does not draw a
        // second throw.
        var ball = Throw(pitchAim, n.Sigma, rng);
        var (batAim, swingPoint) = AiBat(ball, batter, n, rng);
        return Resolve(batter, pitcher, fatigue, teamDefense, batAim, pitchAim, swingPoint, rng, ball, ctx);
    }

    /// <summary>Resolución del duelo: tiro disperso, contacto y resultado.
    /// <paramref name="batAim"/> y <paramref name="pitchAim"/> son normalizados [0..3].</summary>
    public static DuelResult Resolve(Player batter, Player pitcher, double fatigue, double teamDefense,
        Pt batAim, Pt pitchAim, double? swingPoint, Rng rng, Pt? forcedBall = null, DuelContext? ctx = null, PitchRelease? release = null)
    {
        var n = Numbers(batter, pitcher, fatigue, ctx, release);
        var sigma = n.Sigma;
        var radius = n.Radius;
        // When a ball is forced in, the release scaling in Throw is skipped. Only the release
        // effect on Numbers (sigma and velocity in the result) still applies.
        var ball = forcedBall ?? Throw(pitchAim, sigma, rng);
        var dist = Pt.Dist(ball, batAim);

        var result = new DuelResult
        {
            BatAim = batAim, PitchAim = pitchAim, Ball = ball,
            Radius = radius, Sigma = sigma, Distance = dist,
            Quality = Math.Max(0, 1 - dist / radius),
            Kind = dist <= radius / 3 ? ContactKind.Barrel : dist <= radius ? ContactKind.Solid : ContactKind.Miss,
            Took = swingPoint is null, Chase = !InZone(ball),
            SwingPoint = swingPoint, Timing = Timing(swingPoint, n.Window), BallCell = CellAt(ball),
            Release = release,
        };
        result.Outcome = Roll(result, batter, n, teamDefense, rng);
        // A batted ball is built only when the plate appearance ends with the ball in play.
        if (result.Outcome == PaOutcome.InPlay) { result.Batted = BattedBallModel.From(result, batter, pitcher, n, rng); }

        return result;
    }

    private static PaOutcome Roll(DuelResult d, Player b, DuelNumbers n, double teamDefense, Rng rng)
    {
        var velo = n.EffVelo;
        var eye = n.Eye;
        // The hit-by-pitch check comes before take and swing, so a ball past HbpLine ends the duel
        // 75% of the time, whatever the batter did.
        if (d.Ball.X < HbpLine && rng.Chance(HbpChance)) { return PaOutcome.HitByPitch; }

        if (d.Took)
        {
            // Taking a pitch outside the zone walks with probability 0.52 + eye × 0.004. An eye of
            // 50 gives 72%.
            if (d.Chase) { return rng.Chance(0.52 + eye * 0.004) ? PaOutcome.Walk : PaOutcome.StrikeoutLooking; }
            return rng.Chance(ZoneTakeK) ? PaOutcome.StrikeoutLooking : PaOutcome.Walk;
        }

        if (d.Kind == ContactKind.Miss)
        {
            // The strikeout chance on a miss stays between 60% and 95%. The rest of misses become
            // foul outs.
            return rng.Chance(Math.Clamp(MissK - n.Contact * 0.0024, 0.6, 0.95)) ? PaOutcome.Strikeout : PaOutcome.FoulOut;
        }

        // Contact quality, timing, velocity above 50 and chasing all add to the whiff chance, and
        // the sum is scaled by WhiffScale. The clamp keeps it from 3% to 90%.
        var whiff = (0.05 + (1 - d.Quality) * 0.22 + (1 - d.Timing.Quality) * 0.4 + (velo - 50) * 0.002
                     + (d.Chase ? 0.08 + (50 - eye) * 0.002 : 0)) * WhiffScale;
        return rng.Chance(Math.Clamp(whiff, 0.03, 0.9)) ? PaOutcome.Strikeout : PaOutcome.InPlay;
    }

    private static int PickCell(Func<int, double> weight, Rng rng)
    {
        var total = 0.0;
        var weights = new double[CellCount];
        for (int i = 0; i < CellCount; i++)
        {
            // Every weight is raised to at least 0.1, so each cell can still be picked and the
            // total is never zero, even when a weight comes out negative.
            weights[i] = Math.Max(0.1, weight(i));
            total += weights[i];
        }

        var roll = rng.NextDouble() * total;
        for (int i = 0; i < CellCount; i++)
        {
            roll -= weights[i];
            if (roll <= 0) { return i; }
        }

        // This is only reached if floating-point rounding leaves a tiny positive remainder after
        // the last subtraction. The last cell is then the pick.
        return CellAfuera;
    }

    /// <summary>La bola divide la zona en 9 + 4 anillos; dónde cae es discreto.</summary>
    public static int CellAt(Pt p) => InZone(p)
        ? Math.Min(2, (int)Math.Floor(p.Y)) * 3 + Math.Min(2, (int)Math.Floor(p.X))
        : Math.Abs(p.Y - 1.5) - 1.5 >= Math.Abs(p.X - 1.5) - 1.5
            ? p.Y < 1.5 ? CellAlta : CellBaja
            : p.X < 1.5 ? CellAdentro : CellAfuera;

    /// <summary>Hitbox de una celda (x, y, w, h, logical).</summary>
    public static (double X, double Y, double W, double H) CellRect(int cell) => cell switch
    {
        CellAlta => (0, B0, 3, 0.8),
        CellBaja => (0, 3, 3, 0.8),
        CellAdentro => (B0, 0, 0.8, 3),
        < CellAlta => (cell % 3, cell / 3, 1, 1),
        _ => (3, 0, 0.8, 3),
    };

    /// <summary>Mantiene el punto dentro del plato extendido.</summary>
    public static Pt Clamp(Pt p, double inset = 0.05) => new(
        Math.Clamp(p.X, B0 + inset, B1 - inset), Math.Clamp(p.Y, B0 + inset, B1 - inset));

    /// <summary>Punto aleatorio dentro de la celda (zona o anillo).</summary>
    public static Pt RandomPointIn(int cell, Rng rng) => cell switch
    {
        CellAlta => new(0.2 + rng.NextDouble() * 2.6, -0.15 - rng.NextDouble() * 0.5),
        CellBaja => new(0.2 + rng.NextDouble() * 2.6, 3.15 + rng.NextDouble() * 0.5),
        CellAdentro => new(-0.15 - rng.NextDouble() * 0.5, 0.2 + rng.NextDouble() * 2.6),
        < CellAlta => new(cell % 3 + 0.15 + rng.NextDouble() * 0.7, cell / 3 + 0.15 + rng.NextDouble() * 0.7),
        _ => new(3.15 + rng.NextDouble() * 0.5, 0.2 + rng.NextDouble() * 2.6),
    };

    /// <summary>Mapa de calor del jugador por celda, determinista por jugador y rol
    /// (false = bateador, true = pitcher).</summary>
    public static HeatMap Heat(Player p, bool asPitcher)
    {
        // The cache is a shared static dictionary, so every read and write happens under this
        // lock. The first map built for a (PlayerId, AsPitcher) pair is returned from then on,
        // even if the player's data changes later.
        lock (HeatCache)
        {
            if (HeatCache.TryGetValue((p.Id, asPitcher), out var cached)) { return cached; }

            // The seed mixes the player id with the role, so each player gets two independent,
            // repeatable maps: pitcher maps add 97 and batter maps add 13. The
            // multiplication is in long and the cast to ulong keeps the bit pattern.
            var rng = new Rng((ulong)(p.Id * 2654435761L) + (asPitcher ? 97UL : 13UL));
            var value = new int[CellCount];
            var rank = new double[CellCount];
            for (int i = 0; i < CellCount; i++)
            {
                // Rounding a uniform value in [-2, 2) gives an integer from -2 to +2. The two ends
                // come out half as often as the middle values.
                var t = (int)Math.Round(rng.NextDouble() * 4 - 2); // -2..+2
                // Ring cells are capped: a pitcher reads at most +1 there. A batter reads at most
                // -1, since Math.Min(t, 0) - 1 runs from -3 to -1 and the clamp below lifts -3
                // back to -2.
                if (!IsZone(i)) { t = asPitcher ? Math.Min(t, 1) : Math.Min(t, 0) - 1; }
                if (i == 4 && !asPitcher) { t = Math.Max(t, 1); } // el centro siempre le sienta al bateador
                value[i] = Math.Clamp(t, -2, 2);
            }

            // The ranks are drawn only after all the values, from the same sequence. Changing the
            // number of draws in the value loop would shift every rank for every player.
            for (int i = 0; i < CellCount; i++) { rank[i] = rng.NextDouble(); }
            // A HeatMap holds arrays that can still be changed, and the same instance goes to
            // every caller. Writing to Value or Rank would change the map everyone sees.
            return HeatCache[(p.Id, asPitcher)] = new HeatMap(value, rank);
        }
    }

    /// <summary>Mapa de calor: valor por celda y rango de lectura de cada celda.</summary>
    public sealed record HeatMap(int[] Value, double[] Rank)
    {
        /// <summary>Valor de la celda.</summary>
        public int this[int cell] => Value[cell];

        /// <summary>Valor de la celda si la claridad alcanza a leerla; si no, null.</summary>
        public int? Known(int cell, double clarity) => Rank[cell] < clarity ? Value[cell] : null;
    }
}

/// <summary>Parámetros de la gestión de banca del CPU: pinch-hit, pinch-run, swap
/// defensivo y re-sintonía, con su conteo en <see cref="Tally"/>.</summary>
public static class AiSubs
{
    /// <summary>Índice de <see cref="Tally"/>: pinch-hits.</summary>
    public const int TPinchHit = 0;

    /// <summary>Índice de <see cref="Tally"/>: pinch-runs.</summary>
    public const int TPinchRun = 1;

    /// <summary>Índice de <see cref="Tally"/>: swaps defensivos.</summary>
    public const int TDefensive = 2;

    /// <summary>Índice de <see cref="Tally"/>: sustituciones de re-sintonía.</summary>
    public const int TFixSub = 3;

    /// <summary>Índice de <see cref="Tally"/>: intercambios de re-sintonía.</summary>
    public const int TFixSwap = 4;

    /// <summary>Inning desde el que arranca la gestión de banca del CPU.</summary>
    public static int LateInning = 7;

    /// <summary>Inning desde el que arranca la gestión defensiva.</summary>
    public static int DefInning = 8;

    /// <summary>Diferencia máxima del swap defensivo.</summary>
    public static int DefLeadMax = 3;

    /// <summary>Máx. pinch-hits por juego.</summary>
    public static int MaxPinchHit = 2;

    /// <summary>Máx. pinch-runs por juego.</summary>
    public static int MaxPinchRun = 1;

    /// <summary>Máx. swaps defensivos.</summary>
    public static int MaxDefensive = 1;

    /// <summary>Diferencia mínima de bateo vs la mano del pitcher para disparar el pinch-hit.</summary>
    public static double PinchHitMargin = 4;

    /// <summary>Escala del costo defensivo.</summary>
    public static double DefCostScale = 0.3;

    /// <summary>Pinch-run: velocidad máxima del corredor a reemplazar.</summary>
    public static int RunSlowMax = 48;

    /// <summary>Pinch-run: ganancia mínima de velocidad.</summary>
    public static int RunGain = 15;

    /// <summary>Pinch-run: velocidad mínima absoluta del corredor que entra.</summary>
    public static int RunMinSpeed = 58;

    /// <summary>Pinch-run: costo defensivo máximo.</summary>
    public static double RunMaxDefCost = 5;

    /// <summary>Defensive swap: ganancia mínima de defensa.</summary>
    public static int DefGain = 6;

    /// <summary>Defensive swap: máxima pérdida de bateo tolerada.</summary>
    public static double DefBatLossMax = 20;

    /// <summary>Cuánto le suma al score de un swap la re-sintonía de una pieza.</summary>
    public static int FixPenalty = 10;

    /// <summary>Re-sintonía: ganancia mínima sobre el score perdido.</summary>
    public static double FixMinGain = 4;

    /// <summary>Conteo por <see cref="TPinchHit"/>/<see cref="TPinchRun"/>/<see cref="TDefensive"/>/<see cref="TFixSub"/>/<see cref="TFixSwap"/>.</summary>
    public static readonly int[] Tally = new int[5];

    /// <summary>Bateador versus la mano del pitcher (contacto + poder).</summary>
    public static double BatValue(Player p, Hand pitcherThrows) =>
        0.52 * p.Bat.ContactVs(pitcherThrows) + 0.48 * p.Bat.PowerVs(pitcherThrows);

    /// <summary>Guante del jugador en la posición <paramref name="at"/>, con castigo por jugar
    /// fuera de su posición.</summary>
    public static double Glove(Player p, Position at) => at == Position.DH ? 0
        : (p.Bat.Defense - PositionInfo.OutOfPositionPenalty(p.Position, at)) * PositionInfo.DefenseWeight(at);

    /// <summary>Costo defensivo de sacar a <paramref name="outMan"/>: lo que se pierde contra
    /// el mejor guante disponible entre <paramref name="inMan"/> y la banca.</summary>
    public static double DefCost(Position at, Player outMan, Player inMan, List<Player> bench)
    {
        // The DH has no glove, so taking him out never costs defense.
        if (at == Position.DH) { return 0; }

        double best = Glove(inMan, at);
        // The incoming player is skipped in the loop because his glove was already counted. The
        // bench may include him.
        foreach (var b in bench) { if (b.Id != inMan.Id) { best = Math.Max(best, Glove(b, at)); } }

        // Only a loss counts. If someone at least as good is available, the cost is zero.
        return Math.Max(0, Glove(outMan, at) - best) * DefCostScale;
    }

    /// <summary>Posición defensiva premium (catcher, 2B, SS, CF).</summary>
    public static bool Premium(Position p) => p is Position.C or Position.B2 or Position.SS or Position.CF;
}
