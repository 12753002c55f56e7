/*
 * Chooses an all-star roster for each zone, then builds a separate league that holds copies of the
 * chosen players so one exhibition game can be simulated, and picks that game's MVP from the
 * winner's box score. Build creates one award context and passes it to Select for each zone, and
 * it records the host team. BuildGame later reads that state and sets fixed lineup, rotation and
 * closer choices on two synthetic teams. Inside Select, the `used` set is shared by every step and
 * stops a player being picked twice, so the steps must run in order: lineup, bench, starting
 * pitchers, relievers, team quota, final sort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using QualeNix.Awards;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Sim;

namespace QualeNix.Season;

// Juego de Estrellas: pseudo-equipos Occidente/Oriente armados con jugadores de
// los equipos reales de cada zona (9 titulares, 4 banca, 4 abridores y
// 3 relevistas). El juego corre en una liga efímera con copias de los
// jugadores; no se persiste nada.
public static class AllStar
{
    // ---- Constantes ----
    public const int AfterJornada = 45;
    public const int OccidenteTeamId = 1001;
    public const int OrienteTeamId = 1002;
    public const int GameIdBase = 800000;               // id juego = 800000 + temporada
    public const int Bench = 4;
    public const int Starters = 4;
    public const int Relievers = 3;
    public const int RosterSize = 9 + Bench + Starters + Relievers; // 20
    public const string HostAbbr = "IND";               // sede
    public const Zone HomeZone = Zone.Occidental;       // Occidente local
    public const string AwardName = "Juego de Estrellas";
    public const string MvpDetail = "Jugador Más Valioso del Juego de Estrellas";
    public const string NewsCategory = "LIGA";
    public const ulong RngSalt = 2702539301UL;

    /// <summary>
    /// Indexed by side: entry 0 is Occidente and entry 1 is Oriente, matching the tuples BuildGame
    /// loops over.
    /// </summary>
    static readonly (string Abbr, string Province, string Nickname, string Primary, string Secondary)[] Synthetic =
    {
        ("OCC", "Occidente", "Estrellas de Occidente", "#1E3A6E", "#F4EFE4"),
        ("ORI", "Oriente",   "Estrellas de Oriente",   "#B3261E", "#F4EFE4"),
    };

    /// <summary>
    /// Every zone other than Occidental maps to Oriente, here and in TeamIdOf.
    /// </summary>
    public static string ZoneName(Zone z) => z == Zone.Occidental ? "Occidente" : "Oriente";
    public static int TeamIdOf(Zone z) => z == Zone.Occidental ? OccidenteTeamId : OrienteTeamId;

    // ---- Elección ----
    public static AllStarRoster Select(League league, AwardContext ctx, Zone zone)
    {
        var teams = league.ZoneTeams(zone).Select(t => t.Id).ToHashSet();
        var used = new HashSet<int>();
        var picks = new List<AllStarPick>();
        // Sorting the pool by Id first means later stable sorts settle equal scores the same way
        // on every run.
        var pool = league.Players.Values.Where(p => teams.Contains(p.TeamId)
            && p.Status == PlayerStatus.Active && !p.IsInjured).OrderBy(p => p.Id).ToList();
        // Players without an award value get -100 plus a hundredth of Overall, e.g. Overall 80
        // gives -99.2. They fall behind players whose award value is above that, and among
        // themselves they rank by Overall.
        double Score(Player p) => ctx.Values.TryGetValue(p.Id, out var v) ? v : -100.0 + p.Overall * 0.01;
        // The team, status and injury checks are repeated because Race draws from every player in
        // the league, not from the pool.
        bool Avail(Player p) => teams.Contains(p.TeamId) && p.Status == PlayerStatus.Active
            && !p.IsInjured && !used.Contains(p.Id);
        IEnumerable<Player> Rank(Func<Player, bool> f) => pool.Where(p => Avail(p) && f(p))
            .OrderByDescending(Score).ThenByDescending(p => p.Overall).ThenBy(p => p.Id);
        // OfType drops the nulls produced when a ranked id has no entry in league.Players.
        IEnumerable<Player> Race(RaceKind kind) => System.Linq.Enumerable.OfType<Player>(
            AwardScoring.Rank(kind, ctx).Select(c => league.Players.GetValueOrDefault(c.PlayerId)));

        // Player takes pick (records it).
        AllStarPick Take(Player p, AllStarRole role, Position pos)
        {
            // Every recorded pick goes into `used`, so later Rank and Race calls skip that player.
            used.Add(p.Id);
            var pk = new AllStarPick { PlayerId = p.Id, TeamId = p.TeamId, Position = pos, Role = role, Score = System.Math.Round(Score(p), 2) };
            picks.Add(pk);
            return pk;
        }

        // (a) Titulares: ganadores del Bate de Plata por posición; relleno con
        // jugadores de esa posición y, si aún faltan, con el mejor valor en ella.
        var titulares = new List<(Player P, Spot Spot)>();
        // Maps an outfielder's id to the outfield position assigned below.
        var ofPos = new Dictionary<int, Position>();
        foreach (var spot in BateDePlata.Spots)
        {
            // Winners gives the number of lineup slots for this spot, and each spot is filled in
            // up to three passes until it reaches that count.
            var n = BateDePlata.Winners(spot);
            var cands = Race(BateDePlata.RaceOf(spot)).Where(p => Avail(p) && !p.IsPitcher)
                .Take(n).ToList();
            // Players are marked at once so a later spot, such as DH, cannot pick the same player
            // again.
            foreach (var p in cands) used.Add(p.Id);
            if (cands.Count < n)
            {   // relleno: jugadores de esa posición
                var fb = Rank(p => !p.IsPitcher && ctx.SpotOf(p.Id) == spot).Take(n - cands.Count).ToList();
                foreach (var p in fb) used.Add(p.Id);
                cands.AddRange(fb);
            }
            if (cands.Count < n)
            {   // último recurso: mejor valor en la posición (DH: mejor bateador)
                var rest = spot != Spot.DH
                    ? pool.Where(p => Avail(p) && !p.IsPitcher)
                        .OrderByDescending(p => p.PlayerValueAt(Representative(spot))).ThenBy(p => p.Id)
                        .Take(n - cands.Count).ToList()
                    : Rank(p => !p.IsPitcher).Take(n - cands.Count).ToList();
                foreach (var p in rest) used.Add(p.Id);
                cands.AddRange(rest);
            }
            titulares.AddRange(cands.Select(p => (p, spot)));
        }
        // The starters are taken out of `used` here because Take puts them back when it records
        // them in batting order.
        foreach (var t in titulares) used.Remove(t.P.Id);

        // Jardineros: CF, RF y LF por posición natural; si no, mejor defensa (RF: mejor brazo).
        var outfielders = titulares.Where(t => t.Spot == Spot.OF).Select(t => t.P).ToList();
        // CF is assigned first, then RF, then LF. A natural player at the slot wins; otherwise CF
        // and LF go to the best Defense and RF to the best Arm. For example, with three natural LF
        // players, CF takes the best defender, RF the better arm of the other two, and LF the one
        // left.
        foreach (var slot in new[] { Position.CF, Position.RF, Position.LF })
        {
            var left = outfielders.Where(p => !ofPos.ContainsKey(p.Id)).ToList();
            if (left.Count == 0) break;
            var chosen = left.FirstOrDefault(x => x.Position == slot)
                ?? (slot == Position.RF
                    ? left.OrderByDescending(x => x.Bat.Arm).First()
                    : left.OrderByDescending(x => x.Bat.Defense).First());
            ofPos[chosen.Id] = slot;
        }

        // Orden al bate vía LineupAI.
        var slots = titulares.Select(t => new LineupSlot { PlayerId = t.P.Id, Position =
            t.Spot == Spot.OF ? ofPos[t.P.Id] : Representative(t.Spot) }).ToList();
        // LineupAI returns the slots in batting order, and each index plus one becomes that pick's
        // Order.
        var ordered = LineupAI.OrderLineup(slots, titulares.ToDictionary(t => t.P.Id, t => t.P)).Slots;
        for (int i = 0; i < ordered.Count; i++)
            Take(league.Player(ordered[i].PlayerId), AllStarRole.Titular, ordered[i].Position).Order = i + 1;

        // (b) Banca: un receptor de reserva y los mejores no lanzadores restantes.
        var catcher = Rank(p => p.Position == Position.C || ctx.SpotOf(p.Id) == Spot.C).FirstOrDefault();
        if (catcher != null) Take(catcher, AllStarRole.Banca, catcher.Position);
        foreach (var p in Rank(p => !p.IsPitcher).Take(Bench - (catcher == null ? 0 : 1)).ToList())
            Take(p, AllStarRole.Banca, p.Position);

        // (c) Abridores: 4 mejores lanzadores del Pitcho de Plata; relleno con
        // abridores y luego con cualquier lanzador.
        bool IsStarter(Player p) => ctx.Pit.TryGetValue(p.Id, out var x) && AwardContext.IsStarter(x.Line);
        // Starting pitchers are filled in three passes. Each later pass takes only the shortfall
        // still counted in picks. For example, if the race yields two available starters, the
        // second pass adds two more.
        foreach (var p in Race(RaceKind.Pitcher).Where(p => Avail(p) && p.IsPitcher).Take(Starters).ToList()) Take(p, AllStarRole.Abridor, Position.P);
        foreach (var p in Rank(p => p.IsPitcher && IsStarter(p)).Take(Starters - picks.Count(k => k.Role == AllStarRole.Abridor)).ToList()) Take(p, AllStarRole.Abridor, Position.P);
        foreach (var p in Rank(p => p.IsPitcher).Take(Starters - picks.Count(k => k.Role == AllStarRole.Abridor)).ToList()) Take(p, AllStarRole.Abridor, Position.P);

        // (d) Relevistas: 3 mejores relevistas del Pitcho de Plata; relleno con
        // mejores lanzadores restantes.
        foreach (var p in Race(RaceKind.Reliever).Where(p => Avail(p) && p.IsPitcher).Take(Relievers).ToList()) Take(p, AllStarRole.Relevista, Position.P);
        foreach (var p in Rank(p => p.IsPitcher).Take(Relievers - picks.Count(k => k.Role == AllStarRole.Relevista)).ToList()) Take(p, AllStarRole.Relevista, Position.P);

        // (e) Cupo de equipo: cada equipo real de la zona aporta al menos un
        // jugador, que reemplaza al de menor puntuación (no titular, no forzado,
        // del mismo tipo) de un equipo con dos o más elegidos.
        foreach (var team in teams.OrderBy(t => t))
        {
            // Teams that already have a pick are skipped, so each team gets at most one forced
            // player.
            if (picks.Any(k => k.TeamId == team)) continue;
            // A team's candidates are its pool players not already picked, ranked like Rank.
            var own = pool.Where(p => p.TeamId == team && !used.Contains(p.Id))
                .OrderByDescending(Score).ThenByDescending(p => p.Overall).ThenBy(p => p.Id).ToList();
            // Tries the team's best player first, then its best player of the other type (pitcher
            // or position player). The break below stops after the first replacement that
            // succeeds.
            foreach (var cand in own.Take(1).Concat(own.Where(p => !(p.IsPitcher == own[0].IsPitcher)).Take(1)))
            {
                // The replaced pick must not be a starter or an earlier forced pick, must be the
                // same type as the candidate, and must come from a team with at least two picks,
                // so that team keeps a representative. The lowest Score goes first, and ties go to
                // the higher id.
                var repl = picks.Where(k => k.Role != AllStarRole.Titular && !k.Forced && cand.IsPitcher == k.IsPitcher
                    && picks.Count(x => x.TeamId == k.TeamId) >= 2)
                    .OrderBy(k => k.Score).ThenByDescending(k => k.PlayerId).FirstOrDefault();
                if (repl == null) continue;   // único de su equipo: intacto
                // A forced pitcher keeps the role of the pitcher it replaces. A forced position
                // player can only replace a bench pick, so it goes to Banca.
                var role = cand.IsPitcher ? repl.Role : AllStarRole.Banca;
                // The new pick goes into the replaced pick's index, keeping the list's order until
                // the final sort.
                var idx = picks.IndexOf(repl);
                picks.RemoveAt(idx);
                used.Remove(repl.PlayerId);
                used.Add(cand.Id);
                picks.Insert(idx, new AllStarPick { PlayerId = cand.Id, TeamId = cand.TeamId,
                    Position = cand.IsPitcher ? Position.P : cand.Position, Role = role, Score = System.Math.Round(Score(cand), 2), Forced = true });
                break;
            }
        }

        // (f) Orden final: titulares por turno al bate; luego banca, abridores y
        // relevistas por puntuación.
        var final = picks.Where(k => k.Role == AllStarRole.Titular).OrderBy(k => k.Order)
            .Concat(new[] { AllStarRole.Banca, AllStarRole.Abridor, AllStarRole.Relevista }
                .SelectMany(r => picks.Where(k => k.Role == r).OrderByDescending(k => k.Score).ThenBy(k => k.PlayerId)))
            .ToList();

        // Starters come in batting order. Then come bench, starting pitchers and relievers, each
        // sorted by descending Score and then by id.
        return new AllStarRoster { Zone = zone, Picks = final };
    }

    // Posición representativa por spot.
    public static Position Representative(Spot s) => s switch
    {
        Spot.C => Position.C, Spot.B1 => Position.B1, Spot.B2 => Position.B2, Spot.B3 => Position.B3, Spot.SS => Position.SS, Spot.OF => Position.CF, _ => Position.DH,
    };

    // ---- Construcción ----
    public static AllStarState Build(League league, SeasonStats stats, int season, int jornada, List<StandingRow> standings, System.Func<int, int> teamGames)
    {
        // One award context serves both zones, so both selections see the same award values.
        var ctx = AwardContext.Build(league, stats, season, standings, teamGames);
        // If no team has the host abbreviation, the Occidental team with the lowest id hosts.
        // First throws if that zone has no teams.
        Team host = league.Teams.FirstOrDefault(t => t.Abbr == HostAbbr)
            ?? league.ZoneTeams(Zone.Occidental).OrderBy(t => t.Id).First();
        return new AllStarState
        {
            Season = season, Jornada = jornada, HomeZone = HomeZone,
            Occidente = Select(league, ctx, Zone.Occidental),
            Oriente = Select(league, ctx, Zone.Oriental), HostTeamId = host.Id,
        };
    }

    public static AllStarGame BuildGame(League real, AllStarState st, int year, SimEnvironment env)
    {
        var host = real.Team(st.HostTeamId);
        // The new league starts with the real league's next player id.
        var lg = new League { NextPlayerId = real.NextPlayerId };
        foreach (var (zone, side) in new[] { (Zone.Occidental, 0), (Zone.Oriental, 1) })
        {
            var sy = Synthetic[side];
            var roster = st.Of(zone);
            var team = new Team
            {
                Id = TeamIdOf(zone), Abbr = sy.Abbr, Province = sy.Province, Nickname = sy.Nickname,
                Ballpark = host.Ballpark, Zone = zone, PrimaryColor = sy.Primary, SecondaryColor = sy.Secondary,
                Strength = 100, Budget = host.Budget,
            };
            lg.Teams.Add(team);
            foreach (var pk in roster.Picks)
            {
                // Picks whose player no longer exists in the real league are skipped, and the
                // later counts only see copied players.
                if (!real.Players.TryGetValue(pk.PlayerId, out var src)) continue;
                // A serialize and deserialize round trip with the store's options gives a separate
                // object, so changes to the copy do not touch the real player.
                var copy = JsonSerializer.Deserialize<Player>(JsonSerializer.Serialize(src, SqliteCareerStore.Json), SqliteCareerStore.Json);
                copy.TeamId = team.Id;
                copy.Status = PlayerStatus.Active;
                // Injury, fatigue and benching are cleared so the copy can play no matter how
                // tired it was in the league.
                copy.InjuredJornadas = 0; copy.Fatigue = 0; copy.Benched = 0;
                copy.UniformTeamId = pk.TeamId;   // uniforme del equipo real
                lg.Players[copy.Id] = copy;
            }
            // Starters order.
            var starters = roster.Of(AllStarRole.Titular).Where(k => lg.Players.ContainsKey(k.PlayerId)).OrderBy(k => k.Order).ToList();
            // The lineup override is set only if all nine starters were copied.
            if (starters.Count == 9)
                team.LineupOverride = starters.Select(k => new LineupSlot { PlayerId = k.PlayerId, Position = k.Position }).ToList();
            var rotation = roster.Of(AllStarRole.Abridor).Where(k => lg.Players.ContainsKey(k.PlayerId)).Select(k => k.PlayerId).ToList();
            // A rotation override needs at least four copied starters. The closer is the first
            // copied reliever, which is the highest-scoring one by the final sort, or null if none
            // was copied.
            if (rotation.Count >= Starters)
            {
                team.RotationOverride = rotation;
                team.CloserOverride = roster.Of(AllStarRole.Relevista).Where(k => lg.Players.ContainsKey(k.PlayerId)).Select(k => (int?)k.PlayerId).FirstOrDefault();
            }
            // Starting at index 0 makes the first listed starter, the one with the highest score,
            // pitch the game.
            team.RotationIndex = 0;
        }
        // The away team is always the zone opposite HomeZone.
        int homeId = TeamIdOf(st.HomeZone), awayId = TeamIdOf(st.HomeZone == Zone.Occidental ? Zone.Oriental : Zone.Occidental);
        var sched = new ScheduledGame { Id = GameIdBase + st.Season, Jornada = st.Jornada, HomeId = homeId, AwayId = awayId, Phase = GamePhase.Regular };
        return new AllStarGame(lg, sched, host.Abbr, host.Id, env);
    }

    // Jugador más valioso del juego a partir del box score del ganador.
    public static (int? PlayerId, string Detail) Mvp(GameResult r, int winnerTeamId)
    {
        // If winnerTeamId matches neither side, the away side is used.
        var win = r.Home.TeamId == winnerTeamId ? r.Home : r.Away;
        var best = new Dictionary<int, double>();
        foreach (var b in win.Batters)
        {
            var L = b.Line;
            // Example: a single, a run, a walk and 1-for-4 gives 1 + 1 + 0 + 0.5 + 0 - 0.75 =
            // 1.75.
            double v = L.TB + L.R + L.RBI + 0.5 * (L.BB + L.HBP) + 0.5 * L.SB - 0.25 * (L.AB - L.H);
            // Values add up, so a player with several lines, or both a batting and a pitching
            // line, gets the combined total.
            best[b.PlayerId] = best.GetValueOrDefault(b.PlayerId) + v;
        }
        foreach (var p in win.Pitchers)
        {
            var L = p.Line;
            // Example: 2 IP, 3 SO, 0 ER, 1 H, 0 BB and the win gives 3 + 1.5 - 0 - 0.5 + 1 = 5.0.
            double v = 1.5 * L.IP + 0.5 * L.SO - 2.0 * L.ER - 0.5 * (L.H + L.BB)
                + (r.WinPitcherId == p.PlayerId || r.SavePitcherId == p.PlayerId ? 1.0 : 0.0);
            best[p.PlayerId] = best.GetValueOrDefault(p.PlayerId) + v;
        }
        // An empty box score gives no MVP and an empty detail.
        if (best.Count == 0) return (null, "");
        // Equal values go to the lower player id.
        var winner = best.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
        var pitcher = win.Pitchers.FirstOrDefault(p => p.PlayerId == winner);
        // The pitching summary is used only when the winner has no batting line at all.
        if (pitcher != null && !win.Batters.Any(b => b.PlayerId == winner))
            return (winner, $"{pitcher.Line.IPDisplay} IP, {pitcher.Line.R} C, {pitcher.Line.SO} K");
        var batting = new BattingLine();
        // All of the winner's batting lines are merged before the detail is written.
        foreach (var b in win.Batters.Where(b => b.PlayerId == winner)) batting.Add(b.Line);
        // Home runs, RBIs and steals are listed only when nonzero, giving details such as "2-4, 1
        // HR, 3 CI".
        string extras = (batting.HR > 0 ? $", {batting.HR} HR" : "")
            + (batting.RBI > 0 ? $", {batting.RBI} CI" : "") + (batting.SB > 0 ? $", {batting.SB} BR" : "");
        return (winner, $"{batting.H}-{batting.AB}{extras}");
    }
}
