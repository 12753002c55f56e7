using System.Diagnostics;
using QualeNix.Generation;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Util;

namespace QualeNix.Development;

/// <summary>
/// Gestión automática de la plantilla de cada equipo:
/// <list type="bullet">
/// <item>Out: el que cumple 24 en el Sub-23 sube al roster o pasa a agente libre.</item>
/// <item>In: se completan los mínimos (11 P + 2 C + 12 bateadores) desde la
/// cantera o con altas de la liga provincial.</item>
/// <item>Mejora: un prospecto que supera claramente al veterano más flojo lo desplaza.</item>
/// </list>
/// </summary>
public static class RosterAI
{
	public const int RosterMax = 25;
	public const int TargetPitchers = 12;
	
	/// <summary>Mínimos del roster activo.</summary>
	public const int MinPitchers = 11;
	public const int MinCatchers = 2;
	public const int MinHitters = 12;

	// — Out: el que cumple 24 en el Sub-23 ————————————————————————————

	/// <summary>Jugadores de la cantera que ya tienen que ir al gran roster.</summary>
	public static IEnumerable<Player> MustMoveUp(League league, int teamId, int year)
		=> league.Cantera(teamId).Where(p => p.Age(year) >= LeagueGenerator.Sub23AgeOut);

	/// <summary>De la cantera, sólo los que están en edad de Sub-23 (no los de 24).</summary>
	public static IEnumerable<Player> Sub23Squad(League league, int teamId, int year)
		=> league.Cantera(teamId).Where(p => p.Age(year) < LeagueGenerator.Sub23AgeOut);

	// — Entran: In —————————————————————————————————————————————————

	/// <summary>El jugador cabe: ya tiene contrato, o su sueldo de novato entra en el presupuesto del club.</summary>
	public static bool Fits(League league, Team team, Player p, int year)
	{
		if (Market.HasContract(p)) return true;
		return Market.Payroll(league, team.Id) + PlayerTraits.RookieSalary(p) <= team.Budget;
	}

	/// <summary>Sube un jugador de la cantera al roster activo; si no tiene contrato, recibe uno de novato.</summary>
	public static void PromoteToRoster(Player p, Team team, int year, Rng rng, League? league = null)
	{
		league?.History?.Log(PlayerEventKind.Promoted, p, team.Id, 0, 0,
			$"Sube del Sub-23 al roster de {team.Abbr}");

		p.Status = PlayerStatus.Active;
		p.Benched = 0;
		if (!Market.HasContract(p)) PlayerTraits.RookieContract(p);
	}

	/// <summary>
	/// Los que cumplen 24 en el Sub-23, de mejor a peor: suben si hay sitio en el
	/// roster y cabe su sueldo; si no, pasan a agente libre. Devuelve los que se van.
	/// </summary>
	public static List<Player> AgeOut(League league, Team team, int year, Rng rng)
	{
		var left = new List<Player>();
		// Sorting best first gives the strongest players the free roster spots and the payroll
		// room. ToList takes a snapshot because promotions change the academy while the loop runs.
		foreach (var p in MustMoveUp(league, team.Id, year).OrderByDescending(p => p.Overall).ToList())
		{
			// The roster is recounted on every pass, because each promotion uses a slot.
			if (league.ActiveRoster(team.Id).Count() < RosterMax && Fits(league, team, p, year))
				PromoteToRoster(p, team, year, rng, league);
			else
			{
				Market.ToFreeAgency(league, team, p, PlayerEventKind.FreeAgent);
				left.Add(p);
			}
		}
		return left;
	}

	/// <summary>
	/// Repone el Sub-23 hasta 15 jugadores: primero hasta 6 pitchers y luego las
	/// posiciones del molde de bateadores que falten.
	/// </summary>
	public static List<Player> RefillSub23(League league, Team team, int year, PlayerGenerator gen)
	{
		var added = new List<Player>();
		int minPitchers = 6;
		for (int guard = 0; ; guard++)
		{
			// The guard of 60 stops the loop if the generator never produces the needed player.
			if (guard >= 60)
			{
				Trace.TraceError($"RefillSub23 guard hit for {team.Abbr}: {added.Count} added");
				break;
			}
			var squad = Sub23Squad(league, team.Id, year).ToList();
			if (squad.Count >= LeagueGenerator.Sub23Max) break;

			int pitchers = squad.Count(p => p.IsPitcher);
			Player prospect;
			if (pitchers < minPitchers)
				prospect = gen.Prospect(team, year, true, null);
			else
			{
				// A position listed twice in Sub23Hitters needs two players there. The first
				// position that is short is generated.
				var missing = PlayerGenerator.Sub23Hitters
					.GroupBy(x => x)
					.Where(g => squad.Count(p => p.Position == g.Key) < g.Count())
					.Select(g => g.Key)
					.ToList();
				// With no position missing, a null position lets the generator choose.
				prospect = gen.Prospect(team, year, false, missing.Count > 0 ? missing[0] : default(Position?));
			}
			prospect.Face = FacePool.YoungFor(prospect.Id);
			league.Players[prospect.Id] = prospect;
			added.Add(prospect);
		}
		return added;
	}

	/// <summary>El roster activo cubre los mínimos de pitchers, catchers y bateadores.</summary>
	public static bool MeetsMinimum(League league, int teamId)
	{
		var roster = league.ActiveRoster(teamId).ToList();
		return roster.Count(p => p.IsPitcher) >= MinPitchers
			&& roster.Count(p => p.Position == Position.C) >= MinCatchers
			&& roster.Count(p => !p.IsPitcher) >= MinHitters;
	}

	/// <summary>
	/// Llena el roster activo hasta los mínimos (o hasta el tope si
	/// <paramref name="fullRoster"/>): primero desde la cantera y, si no hay quien
	/// sirva, con altas de la liga provincial. Con el roster lleno y algún mínimo
	/// sin cubrir, libera al sobrante más flojo.
	/// </summary>
	public static List<Player> Fill(League league, Team team, int year, Rng rng, bool fullRoster, List<Player>? dropped = null)
	{
		var added = new List<Player>();
		var gen = PlayerGenerator.For(league, rng);
		for (int guard = 0; ; guard++)
		{
			if (guard >= 200)
			{
				Trace.TraceError($"Development.Fill guard hit for {team.Abbr}: {added.Count} added");
				break;
			}
			var roster = league.ActiveRoster(team.Id).ToList();
			int pitchers = roster.Count(p => p.IsPitcher);
			int catchers = roster.Count(p => p.Position == Position.C);
			// Catchers count as hitters here, so a catcher counts toward both MinCatchers and
			// MinHitters.
			int hitters = roster.Count - pitchers;
			bool needP = pitchers < MinPitchers;
			bool needC = catchers < MinCatchers;
			bool needH = hitters < MinHitters;
			bool shortHanded = needP | needC | needH;
			// Stop once every minimum is met, unless a full roster was asked for and there are
			// still fewer than RosterMax players.
			if (!shortHanded && (!fullRoster || roster.Count >= RosterMax)) break;

			if (roster.Count >= RosterMax)
			{
				// With the roster full, free a slot for the missing type. If pitchers are short,
				// cut a non-pitcher but keep catchers at their minimum. If catchers are short, cut
				// a non-catcher without dropping pitchers or hitters below their minimums.
				// Otherwise hitters are short, so cut a pitcher.
				var cut = roster
					.Where(p => needP ? !p.IsPitcher && (p.Position != Position.C || catchers > MinCatchers)
						: needC ? p.Position != Position.C && (p.IsPitcher ? pitchers > MinPitchers : hitters > MinHitters)
						: p.IsPitcher)
					.OrderBy(p => p.Overall).FirstOrDefault();
				// If nobody can be cut without breaking another minimum, give up instead of
				// looping.
				if (cut is null) break;
				Market.Release(league, team, cut);
				dropped?.Add(cut);
			}
			else
			{
				// Catchers are filled first, then pitchers, then hitters. With the minimums met,
				// pitchers are preferred until there are TargetPitchers.
				Func<Player, bool> wanted = needC ? (Player p) => p.Position == Position.C
					: needP ? (Player p) => p.IsPitcher
					: needH ? (Player p) => !p.IsPitcher
					: pitchers < TargetPitchers ? (Player p) => p.IsPitcher
					: (Player _) => true;

				var pick = league.Cantera(team.Id).Where(wanted)
					.Where(p => Fits(league, team, p, year))
					.OrderByDescending(p => p.Overall + (p.Potential - p.Overall) * 0.35)
					.FirstOrDefault();
				// When only topping up a full roster, take any academy player with Overall 38 or
				// more who fits the budget.
				if (pick is null && !shortHanded)
					pick = league.Cantera(team.Id)
						.Where(p => p.Overall >= 38 && Fits(league, team, p, year))
						.OrderByDescending(p => p.Overall + (p.Potential - p.Overall) * 0.35)
						.FirstOrDefault();

				if (pick is not null)
					PromoteToRoster(pick, team, year, rng, league);
				else if (shortHanded || (fullRoster && Market.CapRoom(league, team) >= PlayerTraits.MinSalary))
				{
					// Regional signings are generated 6 talent points below the team's level.
					double talent = gen.TalentFor(team.Strength) - 6;
					int age = rng.Next(24, 31);
					pick = needC ? gen.Hitter(team.Id, year, age, Position.C, talent)
						: needP || pitchers < TargetPitchers ? gen.Pitcher(team.Id, year, age, talent, rng.Chance(0.4))
						: gen.Hitter(team.Id, year, age, rng.Pick(PositionInfo.Fielding), talent);
					PlayerTraits.NewContract(pick, team, year, rng, Promise.Ninguna);
					// Every regional signing earns 500,000, whatever the generated contract said.
					pick.Contract!.Salary = PlayerTraits.MinSalary;
					league.Players[pick.Id] = pick;
					league.History?.Log(PlayerEventKind.Signed, pick, team.Id, 0, pick.Contract.Years,
						$"Llega a {team.Abbr} desde la liga provincial");
				}
				else break;

				added.Add(pick);
			}
		}
		// Shirt numbers are reassigned only when someone joined.
		if (added.Count > 0) gen.AssignNumbers(league.ActiveRoster(team.Id));
		return added;
	}

	/// <summary>
	/// Hasta 3 veces: el mejor de la cantera desplaza al más flojo del mismo tipo
	/// (pitcher o bateador; un catcher sólo por otro catcher) con 29 años o más, si
	/// le saca al menos 3 de OVR y la planilla queda dentro del objetivo.
	/// </summary>
	public static void Upgrade(League league, Team team, int year)
	{
		for (int step = 0; step < 3; step++)
		{
			var prospect = league.Cantera(team.Id).OrderByDescending(p => p.Overall).FirstOrDefault();
			if (prospect is null) return;

			var weak = league.ActiveRoster(team.Id)
				.Where(p => p.IsPitcher == prospect.IsPitcher && p.Age(year) >= 29)
				.Where(p => p.Position != Position.C || prospect.Position == Position.C)
				.OrderBy(p => p.Overall).FirstOrDefault();
			// The prospect must beat the weak player by at least 3 OVR. For example, 55 replaces
			// 52 but not 53.
			if (weak is null || prospect.Overall < weak.Overall + 3) return;

			// The seed depends only on the prospect and the year, so the same swap repeats the
			// same way.
			var rng = new Rng((ulong)prospect.Id * 2654435761UL + (ulong)year);
			int incoming = Market.HasContract(prospect) ? 0 : PlayerTraits.RookieSalary(prospect);
			// The weak player's salary leaves and the rookie salary comes in only if the prospect
			// has no contract. The swap stops if the result is above PayrollTarget.
			if (Market.Payroll(league, team.Id) - weak.Contract!.Salary + incoming
				> Market.PayrollTarget(team)) return;
			Market.Release(league, team, weak);
			PromoteToRoster(prospect, team, year, rng, league);
		}
	}
}
