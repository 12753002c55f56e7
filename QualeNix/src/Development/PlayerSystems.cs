using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Staff;
using QualeNix.Util;

namespace QualeNix.Development;

/// <summary>
/// Sistemas ligados a lo que pasa en el campo:
/// - La química del vestuario nace de la personalidad y la moral de cada equipo. Cada atleta
///   tiene además un pequeño "día" propio en cada partido.
/// - Las lesiones salen de un riesgo por partido según la dureza y la personalidad.
/// - La moral se mueve con cada jornada.
/// </summary>
public static class PlayerSystems
{
    /// <summary>Química 0-100: 50 base + Líderes + Boncheros − Estrellas (la disonancia crece) + el
    /// mejor Liderazgo + la moral media del grupo; el cuerpo técnico la ajusta.</summary>
    public static double Chemistry(League league, int teamId, int year)
    {
        double score = 50;
        // bestLeader starts at 20, so a roster whose best Leadership is below 20 still counts as
        // 20.
        int stars = 0, count = 0, bestLeader = 20;
        double moraleSum = 0;
        foreach (var p in league.Players.Values)
        {
            // Only active players count; reserves and injured-list status do not affect chemistry.
            if (p.TeamId != teamId || p.Status != PlayerStatus.Active) continue;
            count++;
            moraleSum += p.Morale;
            if (p.Mind.Leadership > bestLeader) bestLeader = p.Mind.Leadership;
            switch (p.Personality)
            {
                case Personality.Lider:    score += p.Age(year) >= 30 ? 3 : 2; break;
                case Personality.Bonchero: score += 2; break;
                case Personality.Estrella: stars++; break;
            }
        }
        // A team with no active players gets a neutral 50 before staff adjustments.
        if (count == 0) return 50;
        // The penalty is stars times stars minus one, so one star costs nothing and four cost 12.
        score -= stars * Math.Max(0, stars - 1);                      // 2 estrellas = −2, 3 = −6
        score += (RatingMath.Display(bestLeader) - 10) * 0.6;         // Liderazgo alto: unifica
        // Average morale of 60 is neutral; an average of 80 adds 10 points.
        score += (moraleSum / count - 60) * 0.5;                      // moral media del grupo
        return StaffEffects.Chemistry(league, teamId, score, stars);
    }

    public static string ChemistryWord(double c) =>
        c >= 75 ? "Excelente" : c >= 60 ? "Buena" : c >= 40 ? "Normal" : c >= 25 ? "Tensa" : "Rota";

    /// <summary>"Día del jugador": desvío que cambia en cada partido. La constancia estrecha la
    /// dispersión (más ancha en un bonchero); la moral y la química mueven la media. El azar va
    /// con el partido (<paramref name="gameId"/>) y con el atleta.</summary>
    public static double DayOffset(Player p, int gameId, double chemistry)
    {
        // The seed depends only on game and player, so a replay of the same game gives the same
        // day offset.
        var rng = new Util.Rng((ulong)gameId * 0x85EBCA77UL ^ (ulong)p.Id * 0xC2B2AE3DUL ^ 0x5BD1E995UL);
        // Consistency lowers spread from 9 by 0.1 per point, with a minimum of 0.5; a Bonchero's
        // spread is 1.5 times wider.
        var spread = Math.Max(0.5, 9.0 - p.Mind.Consistency * 0.1)
                     * (p.Personality == Personality.Bonchero ? 1.5 : 1.0);   // bonchero: más irregular
        // With morale 60 and chemistry 50 the mean is zero; morale 80 and chemistry 70 raise it by
        // 1 plus 1.2.
        var tone = (p.Morale - 60) * 0.05 + (chemistry - 50) * 0.06;           // buen rollo: media más alta
        return tone + rng.Gaussian(0, spread);
    }

    /// <summary>Tras cada partido: lesiones según el riesgo de cada jugador. Jugar contra el
    /// equipo del usuario da Conocimiento.</summary>
    public static List<Player> AfterGame(League league, GameResult r, int userTeamId, Rng rng) =>
        AfterGame(league, r, t => t == userTeamId, rng, (p, _) =>
            p.Knowledge = Math.Min(1.0, p.Knowledge + 0.03));

    public static List<Player> AfterGame(League league, GameResult r, Func<int, bool> isHuman,
        Rng rng, Action<Player, int> learn)
    {
        var moraleHit = new List<Player>();
        foreach (var side in new[] { r.Home, r.Away })
        {
            var oppId = side.TeamId == r.Home.TeamId ? r.Away.TeamId : r.Home.TeamId;
            var opponentHuman = isHuman(oppId);
            var players = side.Batters.Select(b => b.PlayerId)
                .Concat(side.Pitchers.Select(p => p.PlayerId)).Distinct();
            foreach (var pid in players)
            {
                var p = league.Player(pid);
                // Learning happens before the injury roll, so injured and already injured players
                // still learn.
                if (opponentHuman) learn(p, oppId);     // aprende del rival humano
                // Base risk is 0.35% a game scaled by 1.6 minus Durability/100; Durability 60
                // gives 0.35%, and a Guerrero's risk is 25% higher.
                var risk = 0.0035 * (1.6 - p.Mind.Durability / 100.0)
                           * (p.Personality == Personality.Guerrero ? 1.25 : 1)
                           * StaffEffects.InjuryRisk(league, p);   // médico y prevención
                // An injured player draws no new injury; the short circuit also skips the RNG draw
                // for him.
                if (p.IsInjured || !rng.Chance(risk)) continue;
                // An exponential draw with mean 6 on top of 1 makes most injuries short and a few
                // long; the result is clamped to 1 to 40 jornadas.
                var scale = 1 + -Math.Log(1 - rng.NextDouble()) * 6;   // lesiones casi siempre cortas
                if (p.Personality == Personality.Guerrero) scale *= 0.7;
                scale *= StaffEffects.InjuryLength(league, p);
                p.InjuredJornadas = Math.Clamp((int)Math.Round(scale), 1, 40);
                moraleHit.Add(p);
            }
        }
        return moraleHit;
    }

    /// <summary>Al cerrar cada jornada: el ánimo de cada equipo bajo el resultado de lo jugado.</summary>
    public static void AfterJornada(League league, IReadOnlyList<GameResult> results, int year,
        Func<int, int, double>? resultScale = null)
    {
        // Por equipo: lado del resultado, y quiénes jugaron.
        var played = new Dictionary<int, (bool Won, HashSet<int> Bench, HashSet<int> Rested, int Opponent)>();
        foreach (var r in results)
        {
            var homeWon = r.Home.Runs > r.Away.Runs;
            // The tuple's last field holds the opponent's team id, passed to resultScale.
            played[r.Home.TeamId] = (homeWon,
                r.Home.Batters.Select(b => b.PlayerId).ToHashSet(),
                r.Home.Pitchers.Select(p => p.PlayerId).ToHashSet(), r.Away.TeamId);
            played[r.Away.TeamId] = (!homeWon,
                r.Away.Batters.Select(b => b.PlayerId).ToHashSet(),
                r.Away.Pitchers.Select(p => p.PlayerId).ToHashSet(), r.Home.TeamId);
        }

        foreach (var team in league.Teams)
        {
            var roster = league.ActiveRoster(team.Id).ToList();
            var dressingRoom = roster.Any(p => p.Personality == Personality.Lider);
            // The rotation is looked up only for teams that played this jornada; other teams skip
            // promise checks.
            var rotation = played.ContainsKey(team.Id) ? LineupAI.StaffFor(team, league).Rotation.ToHashSet() : null;
            var region = Generation.LeagueData.RegionOf(team.Abbr);
            var mods = StaffEffects.For(league, team.Id);

            foreach (var p in roster)
            {
                double delta = 0;
                if (played.TryGetValue(team.Id, out var game))
                {
                    var gameDelta = (game.Won ? 1.5 : -1.5) * (resultScale?.Invoke(team.Id, game.Opponent) ?? 1.0);
                    if (!game.Won)
                    {
                        if (p.Personality == Personality.Guerrero) gameDelta *= 2.0;      // se siente, no saca pecho
                        if (p.Personality == Personality.Bonchero) gameDelta *= 0.5;      // la causa lo aguanta
                        // A Lider in the room halves loss pain for everyone except Liders, on top
                        // of personality factors.
                        if (dressingRoom && p.Personality is not Personality.Lider) gameDelta *= 0.5;
                        gameDelta *= StaffMoraleExt.LossScale(mods, p, year);             // refuerzo mental
                    }
                    // A Profesional is halved on wins and losses alike, then again by 0.75 on the
                    // whole change below.
                    if (p.Personality == Personality.Profesional) gameDelta *= 0.5;
                    delta += gameDelta;

                    if (!p.IsPitcher && !p.IsInjured)
                    {
                        // Only players who batted count as having played; every jornada out of the
                        // lineup adds to the bench count.
                        if (game.Bench.Contains(p.Id)) { p.Benched = 0; delta += p.Personality == Personality.Estrella ? 0.5 : 0.2; }
                        else { p.Benched++; delta -= (p.Personality == Personality.Estrella ? 2.5 : 1.0) * StaffMoraleExt.BenchScale(mods, p, year); }
                        // A starting-role promise starts costing 2 morale a jornada from the
                        // second jornada in a row on the bench.
                        if (p.Contract.Promise == Promise.Titular && p.Benched >= 2 && !mods.TitularPromiseFree) delta -= 2.0;
                    }
                    if (p.IsPitcher && p.Contract.Promise == Promise.Rotacion && rotation is not null
                        && !rotation.Contains(p.Id) && !mods.RotationPromiseFree) delta -= 1;
                    if (p.IsPitcher && game.Rested.Contains(p.Id) && p.Personality == Personality.Estrella) delta += 0.8;
                }

                delta += region == p.PreferredRegion ? 0.15 : StaffMoraleExt.Region(mods, -0.25);   // querencia regional
                var restTarget = (p.Personality == Personality.Bonchero ? 68 : 55) + StaffMoraleExt.RestBonus(mods, p, year);
                // Morale moves 6% of the gap toward the rest level each jornada; at 35 with a
                // target of 55 that adds 1.2.
                delta += (restTarget - p.Morale) * 0.06;                  // vuelve poco a poco a su nivel de reposo
                if (p.Personality == Personality.Profesional) delta *= 0.75;
                // The floor comes from staff modifiers, so staff can raise the lowest morale
                // allowed.
                p.Morale = Math.Clamp(p.Morale + delta, mods.MoraleFloor, 100);
                // MoraleRef follows morale with a 15% lag per jornada.
                p.MoraleRef += (p.Morale - p.MoraleRef) * 0.15;           // la memoria lo alcanza
            }
        }
    }

    public static void HealDay(League league)
    {
        foreach (var p in league.Players.Values)
            if (p.InjuredJornadas > 0) p.InjuredJornadas--;
    }

    public static void RecordAwards(League league, Awards.SeasonSummary summary)
    {
        foreach (var award in summary.Awards)
            if (league.Players.TryGetValue(award.PlayerId, out var p))
                p.Awards.Add(new PlayerAward { Season = summary.Season, Name = award.Name, Detail = award.Detail });
        // Every active player on the champion's roster gets the title, including those who joined
        // late.
        if (summary.ChampionId is { } champion)
            foreach (var p in league.ActiveRoster(champion))
                p.Awards.Add(new PlayerAward { Season = summary.Season, Name = History.HallOfFame.ChampionAward });
    }
}
