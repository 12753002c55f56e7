using System;
using System.Collections.Generic;
using System.Linq;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Season
{
    /// <summary>
    /// Liga Sub 23: liga aparte, a doble vuelta en todos contra todos, con una final a dos
    /// victorias entre los primeros de cada zona.
    ///
    /// El motor es una puntuación esperada con aleatoriedad moderada (Poisson alrededor de la
    /// esperanza), desplazada por la diferencia entre el ataque de un equipo y la prevención del rival.
    /// </summary>
    public static class Sub23League
    {
        // Carreras esperadas de un equipo medio; RatingWeight es el peso de la diferencia de valoración
        // respecto a la media, HomeEdge la ventaja del equipo local y Noise la desviación del ruido
        // que se aplica a la esperanza de cada partido.
        public const int    Every = 3;          // días entre jornadas
        public const int    Rounds = 30, Innings = 7, Batters = 8, FinalWins = 2;
        public const double BaseRuns = 4.4, RatingWeight = 0.035, HomeEdge = 1.04, Noise = 0.3;
        public const int    MaxExtra = 5;
        public const ulong  RngSalt = 0x5b230c3a;

        /// <summary>Día de la jornada.</summary>
        public static int JornadaOf(int round) => round * Every;

        /// <summary>
        /// Calendario en todos contra todos por el método del círculo; la vuelta repite la ida
        /// con los locales cambiados.
        /// </summary>
        public static Sub23State NewSeason(League league, int season, Rng rng)
        {
            // Sorting before shuffling makes the schedule depend only on the rng state and not on
            // the order of league.Teams.
            var ids = league.Teams.Select(t => t.Id).OrderBy(x => x).ToList();
            rng.Shuffle(ids);
            // With an odd count, -1 is the bye slot and its pairings are dropped, so each round
            // one team rests.
            if (ids.Count % 2 == 1) ids.Add(-1);              // descanso
            int n = ids.Count, half = n - 1;
            var st = new Sub23State { Season = season };
            var ida = new List<Sub23Game>();
            for (int r = 0; r < half; r++)
            {
                for (int i = 0; i < n / 2; i++)
                {
                    int a = ids[i], b = ids[n - 1 - i];
                    if (a < 0 || b < 0) continue;               // el que descansa
                    // Alternates home and away for the fixed team across rounds, and for the rest
                    // by round plus pairing, so no club stacks up home games in the first half.
                    bool home = i == 0 ? r % 2 == 1 : (r + i) % 2 == 1;
                    ida.Add(new Sub23Game { Round = r + 1, HomeId = home ? b : a, AwayId = home ? a : b });
                }
                // Circle method: the first id stays put while the last moves to position 1, so
                // with n ids every pair meets exactly once in n - 1 rounds.
                int last = ids[n - 1]; ids.RemoveAt(n - 1); ids.Insert(1, last);   // rotación
            }
            st.Games.AddRange(ida);
            // The second half repeats the first with home and away swapped and rounds shifted by
            // half; with 16 teams that gives rounds 1-15 and 16-30, matching Rounds.
            st.Games.AddRange(ida.Select(g => new Sub23Game { Round = g.Round + half, HomeId = g.AwayId, AwayId = g.HomeId }));
            return st;
        }

        /// <summary>Valoración de plantilla: ataque (OffenseScore) y prevención (brazos + defensa de los bates).</summary>
        private readonly record struct Rating(double Off, double Prev);

        private static Rating RatingOf(League league, int teamId, int year, int round)
        {
            var roster = RosterAI.Sub23Squad(league, teamId, year).ToList();
            // Los mejores 8 bates por ataque.
            var hit = roster.Where(p => !p.IsPitcher).OrderByDescending(p => p.Bat.OffenseScore).ThenBy(p => p.Id).Take(Batters).ToList();
            // El abridor rota entre los cuatro mejores brazos; el relevo son los tres siguientes
            // por puntuación, excluido el que abre.
            var arms = roster.Where(p => p.IsPitcher && p.Pitch != null).OrderByDescending(p => p.Pitch.StuffScore).ThenBy(p => p.Id).ToList();
            // Missing hitters count as 25 points each, so a squad with fewer than 8 bats is
            // divided by 8 all the same and is penalised.
            double off = (hit.Sum(p => p.Bat.OffenseScore) + 25.0 * (Batters - hit.Count)) / Batters;
            double prev = (hit.Sum(p => p.Bat.Defense) + 25.0 * (Batters - hit.Count)) / Batters;
            double arm;
            if (arms.Count == 0) arm = 25;
            else
            {
                // The starter rotates by round over the best four arms (fewer if the squad has
                // fewer); round 1 uses the best.
                var starter = arms[(round - 1) % Math.Min(4, arms.Count)];
                var rel = arms.Where(p => p != starter).Take(3).ToList();
                // With only one arm it also covers the relief share, so arm equals its StuffScore.
                double relief = rel.Count == 0 ? starter.Pitch.StuffScore : rel.Average(p => p.Pitch.StuffScore);
                arm = 0.6 * starter.Pitch.StuffScore + 0.4 * relief;  // el relevo pesa cuatro de cada diez
            }
            // Prevention is three quarters pitching and one quarter fielding from the 8 hitters.
            return new Rating(off, 0.75 * arm + 0.25 * prev);
        }

        private static int Poisson(Rng rng, double lambda)
        {
            double l = Math.Exp(-lambda), p = 1; int k = 0;
            // Knuth's product-of-uniforms method; the 60-step cap bounds the loop, so no score
            // exceeds 59 however large lambda is.
            do { k++; p *= rng.NextDouble(); } while (p > l && k < 60);
            return k - 1;
        }

        private static void Play(Sub23Game g, Dictionary<int, Rating> ratings, double avgOff, double avgPrev, Rng rng)
        {
            var r = ratings[g.HomeId]; var v = ratings[g.AwayId];
            static double ExpectedRuns(Rating bat, Rating field, double edge, double avgO, double avgP)
                => BaseRuns * edge * Math.Exp(RatingWeight * (bat.Off - avgO) - RatingWeight * (field.Prev - avgP));
            // With N(0, 0.3) noise, exp(X) averages exp(0.045), so subtracting 0.045 keeps the
            // expected lambda at the noiseless value.
            double homeLam = ExpectedRuns(r, v, HomeEdge, avgOff, avgPrev) * Math.Exp(rng.Gaussian(0, Noise) - 0.045);
            double awayLam = ExpectedRuns(v, r, 1, avgOff, avgPrev) * Math.Exp(rng.Gaussian(0, Noise) - 0.045);
            int hr = Poisson(rng, homeLam), ar = Poisson(rng, awayLam);
            int inn = Innings;
            // Runs stay tied through extra innings until Innings + MaxExtra (12); then the home
            // side gets one run and one more inning is counted, so a game never ends level and
            // WinnerId is always set.
            while (hr == ar) { if (inn >= Innings + MaxExtra) { hr++; inn++; break; }
                // Each extra inning draws from a seventh of the game mean, so one inning's scoring
                // matches a 7-inning game on average.
                inn++; ar += Poisson(rng, awayLam / Innings); hr += Poisson(rng, homeLam / Innings); }
            g.HomeRuns = hr; g.AwayRuns = ar; g.Innings = inn; g.Played = true;
        }

        /// <summary>Valoraciones de todos los equipos en una jornada y sus medias de ataque y prevención.</summary>
        private static (Dictionary<int, Rating> Ratings, double AvgOff, double AvgPrev) Ratings(League league, int year, int round)
        {
            var ratings = league.Teams.ToDictionary(t => t.Id, t => RatingOf(league, t.Id, year, round));
            return (ratings, ratings.Values.Average(x => x.Off), ratings.Values.Average(x => x.Prev));
        }

        public static List<Sub23Game> PlayRound(League league, Sub23State st, int round, int year, Rng rng)
        {
            var games = st.Games.Where(g => g.Round == round && !g.Played).ToList();
            if (games.Count == 0) return games;
            var (ratings, avgOff, avgPrev) = Ratings(league, year, round);
            foreach (var g in games) Play(g, ratings, avgOff, avgPrev, rng);
            st.LastRound = Math.Max(st.LastRound, round);
            return games;
        }

        /// <summary>Tabla por zona: porcentaje, diferencial, duelo directo y, al final, el id.</summary>
        public static List<Sub23Row> Standings(League league, Sub23State st, Zone? zone = null)
        {
            var w = new Dictionary<int, int>(); var l = new Dictionary<int, int>();
            var rs = new Dictionary<int, int>(); var ra = new Dictionary<int, int>();
            foreach (var g in st?.Games ?? new List<Sub23Game>())
            {
                if (!g.Played) continue;
                // Every played game has a winner, because Play never leaves a tie.
                int win = g.WinnerId!.Value, lose = g.LoserId!.Value;
                w[win] = w.GetValueOrDefault(win) + 1; l[lose] = l.GetValueOrDefault(lose) + 1;
                rs[g.HomeId] = rs.GetValueOrDefault(g.HomeId) + g.HomeRuns; ra[g.HomeId] = ra.GetValueOrDefault(g.HomeId) + g.AwayRuns;
                rs[g.AwayId] = rs.GetValueOrDefault(g.AwayId) + g.AwayRuns; ra[g.AwayId] = ra.GetValueOrDefault(g.AwayId) + g.HomeRuns;
            }
            int WinsOver(int a, int b) => st?.Games.Count(g => g.Played && g.WinnerId == a && g.Involves(b)) ?? 0;
            double Pct(int id) { int t = w.GetValueOrDefault(id) + l.GetValueOrDefault(id); return t == 0 ? 0 : (double)w.GetValueOrDefault(id) / t; }
            int Diff(int id) => rs.GetValueOrDefault(id) - ra.GetValueOrDefault(id);
            var rows = new List<Sub23Row>();
            foreach (var z in new[] { Zone.Occidental, Zone.Oriental })
            {
                if (zone is Zone zz && zz != z) continue;
                var ids = league.ZoneTeams(z).Select(t => t.Id).ToList();
                ids.Sort((a, b) =>
                {
                    int c = Pct(b).CompareTo(Pct(a)); if (c != 0) return c;
                    c = Diff(b).CompareTo(Diff(a)); if (c != 0) return c;
                    // Head-to-head only decides ties in percentage and run differential; if still
                    // level, the lower id goes first.
                    c = WinsOver(b, a).CompareTo(WinsOver(a, b));  // duelo directo
                    return c != 0 ? c : a.CompareTo(b);
                });
                if (ids.Count == 0) continue;
                int bw = w.GetValueOrDefault(ids[0]), bl = l.GetValueOrDefault(ids[0]);
                for (int i = 0; i < ids.Count; i++)
                {
                    int id = ids[i];
                    int wins = w.GetValueOrDefault(id), losses = l.GetValueOrDefault(id);
                    rows.Add(new Sub23Row(id, z, wins, losses, rs.GetValueOrDefault(id), ra.GetValueOrDefault(id), i + 1,
                                          ((bw - wins) + (losses - bl)) / 2.0));
                }
            }
            return rows;
        }

        /// <summary>
        /// Juega las jornadas que falten y la final a dos victorias entre los primeros de cada zona,
        /// ordenados por porcentaje, diferencial y zona. Los partidos de la final siguen a la última jornada.
        /// </summary>
        public static void PlayFinal(League league, Sub23State st, int year, Rng rng)
        {
            if (st.Done) return;
            // Plays any rounds still pending so the final starts from complete standings.
            for (int r = st.LastRound + 1; r <= Rounds; r++) PlayRound(league, st, r, year, rng);
            var ranked = Standings(league, st).Where(x => x.Rank == 1).OrderByDescending(x => x.Pct)
                                              .ThenByDescending(x => x.Diff).ThenBy(x => x.Zone).ToList();
            // Without a leader in each zone no final is played and the champion stays null.
            if (ranked.Count < 2) return;
            st.FinalHighId = ranked[0].TeamId; st.FinalLowId = ranked[1].TeamId;
            st.Final.Clear(); st.HighWins = st.LowWins = 0;
            for (int gnum = 0; st.HighWins < FinalWins && st.LowWins < FinalWins; gnum++)
            {
                // The higher seed is at home in games 1 and 3, the lower seed in game 2.
                bool highAtHome = gnum == 1;   // el segundo partido lo abre en casa el peor clasificado
                var g = new Sub23Game
                {
                    Round = Rounds + 1 + gnum,
                    HomeId = highAtHome ? st.FinalLowId.Value : st.FinalHighId.Value,
                    AwayId = highAtHome ? st.FinalHighId.Value : st.FinalLowId.Value,
                };
                // Final games use round numbers after Rounds, so the starter rotation carries on
                // from the regular season.
                var (ratings, avgOff, avgPrev) = Ratings(league, year, g.Round);
                Play(g, ratings, avgOff, avgPrev, rng);
                st.Final.Add(g);
                // Because Play never leaves a tie, a game not won by the higher seed always counts
                // for the lower one.
                if (g.WinnerId == st.FinalHighId) st.HighWins++; else st.LowWins++;
            }
            st.ChampionId = st.HighWins >= FinalWins ? st.FinalHighId : st.FinalLowId;
            st.RunnerUpId = st.ChampionId == st.FinalHighId ? st.FinalLowId : st.FinalHighId;
        }

        public static string FinalScore(Sub23State st) =>
            st.ChampionId is null ? "" : $"{Math.Max(st.HighWins, st.LowWins)}-{Math.Min(st.HighWins, st.LowWins)}";
    }
}
