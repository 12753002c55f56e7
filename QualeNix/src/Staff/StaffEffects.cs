using QualeNix.Models;

namespace QualeNix.Staff;

/// <summary>
/// Lo que el staff de cada equipo hace al mundo: química, lesiones, crecimiento, conocimiento de
/// los rivales y del draft. Sin staff (o sin equipo) todo queda en su valor neutro.
/// </summary>
public static class StaffEffects
{
    static readonly StaffMods Neutral = new();

    public static StaffMods For(League league, int teamId)
        => teamId != 0 && league.Staff is { } s ? s.Mods(teamId) : Neutral;

    /// <summary>La química con el vestuario del staff: el choque de Estrellas se suaviza, se suma
    /// su bono y no baja de su piso. Siempre en 0-100.</summary>
    public static double Chemistry(League league, int teamId, double score, int stars)
    {
        var m = For(league, teamId);
        // The caller already took stars × (stars − 1); EstrellaClash 0.5 gives half of it back.
        score += stars * Math.Max(0, stars - 1) * (1 - m.EstrellaClash);
        score += m.ChemBonus;
        return Math.Clamp(Math.Max(score, m.ChemFloor), 0, 100);
    }

    public static double InjuryRisk(League league, Player p)
    {
        var m = For(league, p.TeamId);
        return p.IsPitcher ? m.InjuryPitchers : m.InjuryBatters;
    }

    public static double InjuryLength(League league, Player p)
    {
        var m = For(league, p.TeamId);
        return p.IsPitcher ? m.InjuryLengthPitchers : m.InjuryLengthBatters;
    }

    /// <summary>El crecimiento de ese jugador en el receso de esa temporada; null sin staff.</summary>
    public static StaffGrowth? Growth(League league, Player p, int season)
        => p.TeamId != 0 && league.Staff is not null ? new StaffGrowth(For(league, p.TeamId), season) : null;

    /// <summary>Cuánto enseña cada juego contra un rival.</summary>
    public static double LearnScale(League league, int teamId) => For(league, teamId).Learn;

    /// <summary>Conocimiento de los prospectos de su provincia y de los de fuera al llegar al draft.</summary>
    public static double PoolKnowledgeHome(League league, int teamId) => For(league, teamId).PoolHome;
    public static double PoolKnowledgeAway(League league, int teamId) => For(league, teamId).PoolAway;

    /// <summary>Ojo de águila: ve la letra de potencial de todos.</summary>
    public static bool SeesPotential(League league, int teamId) => For(league, teamId).SeesPotential;
}

/// <summary>Los efectos del staff de un equipo sobre el crecimiento de una temporada.</summary>
public sealed class StaffGrowth(StaffMods mods, int season)
{
    /// <summary>Multiplicador del crecimiento (o, si baja, del declive) de este receso.</summary>
    public double Scale(Player p, int age, double growth) => mods.Growth(p, age, season, growth);

    /// <summary>Puntos extra en un atributo.</summary>
    public double Extra(Player p, int age, string rating) => mods.Extra(p, age, rating);
}

/// <summary>Lo que el staff hace a la moral de cada jornada.</summary>
public static class StaffMoraleExt
{
    /// <summary>Cuánto duele una derrota: por grupos, con piso <see cref="StaffMods.MinLossScale"/>.</summary>
    public static double LossScale(StaffMods m, Player p, int year)
    {
        double s = m.LossAll * (p.IsPitcher ? m.LossPitchers : m.LossBatters);
        if (p.Age(year) <= 23) s *= m.LossYoung;
        return Math.Max(s, StaffMods.MinLossScale);
    }

    /// <summary>Cuánto pesa la banca; los novatos de primer año, nada con Los míos.</summary>
    public static double BenchScale(StaffMods m, Player p, int year)
    {
        if (m.RookieBenchFree && (p.DebutSeason is null || p.DebutSeason == Season.Career.SeasonNumberFor(year))) return 0;
        return m.Bench * (p.Personality == Personality.Estrella ? m.EstrellaBench : 1);
    }

    /// <summary>Jugar lejos de su región: nada con Puertas abiertas.</summary>
    public static double Region(StaffMods m, double delta) => m.RegionFree ? 0 : delta;

    /// <summary>Puntos que sube el nivel de reposo de la moral.</summary>
    public static double RestBonus(StaffMods m, Player p, int year)
    {
        int age = p.Age(year);
        return m.Rest + (p.IsPitcher ? m.RestPitchers : m.RestBatters)
             + (age <= 23 ? m.RestYoung : 0)
             + (p.IsPitcher && age >= 30 ? m.RestVetPitchers : 0);
    }
}
