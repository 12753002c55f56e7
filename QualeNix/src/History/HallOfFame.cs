using QualeNix.Awards;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;

namespace QualeNix.History;

/// <summary>La línea del Salón: hace falta un puntaje de <c>HallOfFame.Line</c> para
/// entrar.</summary>
public static class HallOfFame
{
	public const double Line = 300.0;

	/// <summary>Cinco recesos desde el retiro: antes nadie opina del retirado.</summary>
	public const int WaitSeasons = 5;

	// ============ pesos de la boleta ===================================
	// "Campeón nacional" es la etiqueta exacta que `RegularSeasonEnd` escribe.
	public const double TitlePoints = 3.0;   // lustro de campeonatos = 15
	// El bate de plata vale 6, el título de bateo 5.
	public const double BateDePlataPoints = 6.0;
	public const double LeaderPoints = 5.0;
	public const string ChampionAward = "Campeón nacional";

	/// <summary>Los premios hablan por sí solos; lo individual puntúa por categoría.</summary>
	public static readonly IReadOnlyDictionary<string, double> AwardPoints
		= new Dictionary<string, double>
	{
		[AwardNames.Mvp] = 25,
		[AwardNames.Pitcher] = 25,
		[AwardNames.Reliever] = 10,
		[AwardNames.Rookie] = 5,
	};

	/// <summary>A la generación mayor le toca en el último receso; ≥ su retiro + 5.</summary>
	public static int BallotSeason(int retiredSeason, int newSeason)
		=> Math.Max(retiredSeason + WaitSeasons, newSeason + 1);

	public sealed record Ballot(
		Player Player, double Score, double CareerValue, double AwardScore, double TitleScore);

	/// <summary>Lo jugado en una temporada, en carreras sobre el promedio de la liga: quien
	/// lanzó cuenta por su pitcheo, los demás por carreras creadas y robos.</summary>
	public static double SeasonValue(
		BattingLine? bat, PitchingLine? pit, double leagueRunsPerPA, double leagueEra)
		=> pit is { Outs: > 0 } p
			? AwardContext.ReliefValue(p, leagueEra)
			: bat is { } b ? b.RC - b.PA * leagueRunsPerPA + b.SB * 0.2 - b.CS * 0.4 : 0.0;

	/// <summary>La boleta de un jugador: valor de carrera de temporada regular más premios
	/// y títulos.</summary>
	public static Ballot Score(ICareerStore store, HistoryQueries q, Player p)
	{
		var lg = q.LeagueContexts();
		var bat = new Dictionary<int, BattingLine>();
		var pit = new Dictionary<int, PitchingLine>();
		foreach (var r in store.PlayerBatting(p.Id).Where(r => r.Phase == GamePhase.Regular))
			(bat.TryGetValue(r.Season, out var b) ? b : bat[r.Season] = new BattingLine()).Add(r.Line);
		foreach (var r in store.PlayerPitching(p.Id).Where(r => r.Phase == GamePhase.Regular))
			(pit.TryGetValue(r.Season, out var x) ? x : pit[r.Season] = new PitchingLine()).Add(r.Line);

		double career = 0;
		// The union takes each season once even when the player both batted and pitched in it;
		// SeasonValue then counts only the pitching if he recorded any outs.
		foreach (int s in bat.Keys.Union(pit.Keys))
		{
			// A season with no league context falls back to 0.12 runs per plate appearance and a
			// 4.50 ERA, so the player's lines still count.
			var (runs, era) = lg.TryGetValue(s, out var c) ? c : (0.12, 4.5);
			career += SeasonValue(bat.GetValueOrDefault(s), pit.GetValueOrDefault(s), runs, era);
		}
		// The title award is left out here so it is not also counted with award points; titles are
		// counted on the next line at TitlePoints each.
		double awards = p.Awards.Where(a => a.Name != ChampionAward).Sum(a => PointsFor(a.Name));
		double titles = p.Awards.Count(a => a.Name == ChampionAward) * TitlePoints;
		return new Ballot(p, career + awards + titles, career, awards, titles);
	}

	/// <summary>Puntos de cada premio, para el plato nacional y para el receso.</summary>
	public static double PointsFor(string award)
		=> AwardPoints.TryGetValue(award, out double p) ? p
			: award.StartsWith(AwardNames.BatePrefix, StringComparison.Ordinal) ? BateDePlataPoints
			: award.StartsWith("Líder en ", StringComparison.Ordinal) || award == "Campeón de bateo" ? LeaderPoints
			: award == ChampionAward ? TitlePoints : 0;

	/// <summary>Los candidatos de la clase de <paramref name="season"/>: los retirados cuya
	/// boleta toca en ese receso. La lista, ordenada por Id.</summary>
	public static List<Ballot> Candidates(Career c, int season)
	{
		// Without a SQLite store there is no history to score, so there are no candidates.
		if (c.Store is not SqliteCareerStore store) return new List<Ballot>();
		return c.League.Players.Values
			.Where(p => p.Status == PlayerStatus.Retired && p.HofBallot == season)
			.OrderBy(p => p.Id)
			.Select(p => Score(store, store.History, p))
			.ToList();
	}

	/// <summary>El receso del Salón de la Fama: fija el uniforme de los retirados, guarda el
	/// ranking del año cerrado, vota la clase de la temporada y publica la noticia.</summary>
	public static void RunReceso(Career c)
	{
		// Cleared before any early return, so a receso with no store or no candidates leaves no
		// previous class behind.
		c.History.LastHallOfFameClass.Clear();
		if (c.Store is not SqliteCareerStore store)
		{
			// Sin almacén de historia no hay ranking ni boletas que contar; el plan se tira.
			c.History.DropPending();
			return;
		}

		int season = c.State.SeasonNumber;
		var q = store.History;
		// Invalidated before the uniform pass and TopRanks, so both read the closed season.
		q.Invalidate();

		// El uniforme de un retirado sale de su estadística histórica y queda fijo.
		foreach (var r in c.League.Players.Values.Where(p =>
			p.Status == PlayerStatus.Retired && p.UniformTeamId == null && p.RetiredSeason != null))
			r.UniformTeamId = UniformTeam(store, r);

		// El ranking se toma con el año ya cerrado.
		c.History.PendingRanks = q.TopRanks(100);

		var candidates = Candidates(c, season)
			.OrderByDescending(b => b.Score).ThenBy(b => b.Player.Id).ToList();
		if (candidates.Count == 0) return;

		// Candidates arrive sorted by score, then Id, so the inducted list keeps that order in the
		// log and the news item. A score exactly at Line gets in.
		var inducted = candidates.Where(b => b.Score >= Line).ToList();
		c.History.PendingHallOfFameClasses.Add(new HallOfFameClassInfo(
			season, Line, candidates.Count,
			candidates.Where(b => b.Score < Line).Take(3).Select(b => new HallOfFameNearMiss(
				b.Player.Id, Math.Round(b.Score, 1), Math.Round(b.CareerValue, 1),
				b.AwardScore, b.TitleScore)).ToList()));
		foreach (var b in inducted)
		{
			var entry = new HallOfFameEntry(
				b.Player.Id, season, Math.Round(b.Score, 1), Plaque(store, b));
			c.History.PendingHallOfFame.Add(entry);
			c.History.LastHallOfFameClass.Add(entry);
			c.History.Log(
				PlayerEventKind.Hall, b.Player, entry.Plaque.UniformTeamId ?? b.Player.TeamId,
				num: (int)Math.Round(b.Score),
				detail: $"Exaltado al Salón de la Fama (clase {ClassLabel(season)})");
		}
		// With candidates but no inductee, the class record above is still kept and only the news
		// item is skipped.
		if (inducted.Count == 0) return;

		c.AddNews(
			$"Clase {ClassLabel(season)} del Salón de la Fama",
			(inducted.Count == 1 ? "Entra" : "Entran") + " al Salón de la Fama del béisbol cubano:\n"
			+ string.Join("\n", inducted.Select(b =>
			{
				// The plaque is read back from LastHallOfFameClass, which the loop above filled
				// for every inducted player, so First always finds a match.
				var plaque = c.History.LastHallOfFameClass.First(e => e.PlayerId == b.Player.Id).Plaque;
				string team = string.Join(", ", plaque.Teams.Select(t =>
					c.League.Teams.FirstOrDefault(x => x.Id == t.TeamId)?.Abbr ?? "?"));
				// Skip(1) drops the games count, which Plaque always adds first; at most four more
				// numbers follow, e.g. AVG, H, HR and CI for a batter.
				var nums = plaque.Numbers.Skip(1).Take(4);
				return $"{b.Player.FullName} ({PositionInfo.Abbr(b.Player.Position)}, {team}): "
					+ string.Join(", ", nums.Select(n => $"{n.Value} {n.Label}"));
			})),
			"LIGA");
	}

	public static string ClassLabel(int classSeason) => $"{classSeason} SN";

	/// <summary>El uniforme con que entra el inmortal: el cuadro donde más juegos jugó.
	/// Empate, el más reciente. Sin estadísticas, su equipo actual si lo tiene.</summary>
	public static int? UniformTeam(ICareerStore store, Player p)
	{
		var games = new Dictionary<int, (int G, int Last)>();
		foreach (var r in store.PlayerBatting(p.Id)) Tally(r.TeamId, r.Line.G, r.Season);
		foreach (var r in store.PlayerPitching(p.Id)) Tally(r.TeamId, r.Line.G, r.Season);
		// A player with no lines keeps his current team only when its Id is positive; otherwise no
		// uniform.
		if (games.Count == 0) return p.TeamId > 0 ? p.TeamId : null;
		// Most games wins; on a tie, the team with the later last season.
		return games.OrderByDescending(kv => kv.Value.G)
			.ThenByDescending(kv => kv.Value.Last).First().Key;

		void Tally(int team, int g, int season)
		{
			// A missing team starts at (0, 0), so its first line sets both the games and the
			// season.
			var (tg, last) = games.GetValueOrDefault(team);
			games[team] = (tg + g, Math.Max(last, season));
		}
	}

	/// <summary>El plato, armado desde las estadísticas de temporada regular: números de
	/// lanzador para un lanzador, de bateador para los demás.</summary>
	private static HallOfFamePlaque Plaque(SqliteCareerStore store, Ballot b)
	{
		var p = b.Player;
		var bat = store.PlayerBatting(p.Id).Where(r => r.Phase == GamePhase.Regular).ToList();
		var pit = store.PlayerPitching(p.Id).Where(r => r.Phase == GamePhase.Regular).ToList();
		// Distinct season–team pairs: a season split between two teams counts for both teams but
		// only once in Seasons.
		var seasons = bat.Select(r => (r.Season, r.TeamId)).Concat(pit.Select(r => (r.Season, r.TeamId))).Distinct().ToList();

		var plaque = new HallOfFamePlaque
		{
			Name = p.FullName,
			Position = p.Position,
			DebutSeason = p.DebutSeason,
			RetiredSeason = p.RetiredSeason,
		};
		plaque.Seasons = seasons.Select(s => s.Season).Distinct().Count();
		plaque.Teams = seasons.GroupBy(s => s.TeamId)
			.Select(g => new PlaqueTeam(g.Key, g.Min(x => x.Season), g.Max(x => x.Season),
				g.Select(x => x.Season).Distinct().Count()))
			.OrderBy(t => t.FirstSeason).ToList();

		plaque.Titles = p.Awards.Count(a => a.Name == ChampionAward);
		plaque.CareerValue = Math.Round(b.CareerValue, 1);
		plaque.AwardPoints = b.AwardScore;
		plaque.TitlePoints = b.TitleScore;
		// Retired players already got a fixed uniform earlier in the receso; this computes one
		// only if it is still null.
		plaque.UniformTeamId = p.UniformTeamId ?? UniformTeam(store, p);
		foreach (var grp in p.Awards.Where(a => a.Name != ChampionAward).GroupBy(a => a.Name))
			plaque.Awards[grp.Key] = grp.Count();

		if (p.IsPitcher)
		{
			var t = new PitchingLine();
			foreach (var r in pit) t.Add(r.Line);
			Num("J", t.G.ToString()); Num("G-P", $"{t.W}-{t.L}"); Num("PCL", t.Era.ToString("0.00"));
			Num("K", t.SO.ToString()); Num("SV", t.SV.ToString()); Num("IP", t.IPDisplay);
		}
		else
		{
			var t = new BattingLine();
			foreach (var r in bat) t.Add(r.Line);
			Num("J", t.G.ToString()); Num("AVG", t.Avg.ToString(".000")); Num("H", t.H.ToString());
			Num("HR", t.HR.ToString()); Num("CI", t.RBI.ToString()); Num("BR", t.SB.ToString());
			Num("OPS", t.Ops.ToString("0.000"));
		}
		return plaque;

		void Num(string label, string val) => plaque.Numbers.Add(new PlaqueNumber(label, val));
	}
}
