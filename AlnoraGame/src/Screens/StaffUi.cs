using System;
using System.Linq;
using Godot;
using QualeNix.Development;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Staff;
using QualeNix.Util;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Shared pieces for the staff screens: cards, chips, the home line, the
/// contract readouts, a staffer's skill and the season goal cards. Nothing
/// here keeps state; every control is built fresh per draw.
/// </summary>
public static class StaffUi
{
	/// <summary>
	/// Built once and shared; the focused card swaps to a thicker red border and a deeper shadow.
	/// </summary>
	private static readonly StyleBoxFlat CardN = ThemeFactory.Box(Palette.Card, Palette.Ink, 2, 6, 0, 0, 4);
	private static readonly StyleBoxFlat CardF = ThemeFactory.Box(Palette.Card, Palette.Red, 3, 6, 0, 0, 6);

	public static StyleBoxFlat CardStyle(bool focused) => focused ? CardF : CardN;

	public static PanelContainer Panel(Control content, int padH = 14, int padV = 12)
	{
		var panel = new PanelContainer();
		panel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, padH, padV, 4));
		panel.AddChild(content);
		return panel;
	}

	public static MarginContainer Pad(Control c, int l, int t, int r, int b)
	{
		var m = new MarginContainer();
		m.AddThemeConstantOverride("margin_left", l);
		m.AddThemeConstantOverride("margin_top", t);
		m.AddThemeConstantOverride("margin_right", r);
		m.AddThemeConstantOverride("margin_bottom", b);
		m.AddChild(c);
		return m;
	}

	/// <summary>
	/// A single-line name in the display face, upper-cased and clipped with
	/// an ellipsis rather than widening the row for a long name.
	/// </summary>
	public static Label Name(string text, int size)
	{
		var l = UiKit.Label(text.ToUpperInvariant(), size, Palette.Ink, Fonts.Display);
		l.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		l.ClipText = true;
		// A small minimum width lets a container shrink the label so the ellipsis applies instead
		// of the row widening.
		l.CustomMinimumSize = new Vector2(10, 0);
		return l;
	}

	/// <summary>A mono label on a small chip, centered vertically via the
	/// panel's own padding.</summary>
	public static PanelContainer Chip(string text, Color bg, Color border, Color fg, int size = 12)
	{
		var chip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		chip.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg, border, 1, 3, 6, 0));
		chip.AddChild(UiKit.Label(text, size, fg, Fonts.Mono));
		chip.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		chip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		return chip;
	}

	// ----- Home + attributes ---------------------------------------------

	/// <summary>
	/// The generated province behind a staffer's home abbreviation, or null
	/// when none matches — the row shows the abbreviation on its own then.
	/// </summary>
	public static ProvinceDef? Home(StaffMember m) =>
		LeagueData.Provinces.FirstOrDefault(p => p.Abbr == m.HomeProvince);

	/// <summary>
	/// Any zone other than Occidental is shown as Oriente.
	/// </summary>
	public static string ZoneShort(Zone z) => z == Zone.Occidental ? "Occ." : "Or.";

	/// <summary>"Córdoba · Occ." — the province and its zone, the
	/// abbreviation only the fallback.</summary>
	public static string HomeLine(StaffMember m) =>
		Home(m) is { } p ? $"{p.Province} · {ZoneShort(p.Zone)}" : m.HomeProvince;

	/// <summary>Personality chip + home line on the meta row.</summary>
	public static Control Meta(StaffMember m)
	{
		var row = UiKit.HBox(8, Chip(PlayerText.Personality(m.Personality), Palette.Paper, Palette.Ink, Palette.Ink));
		var home = UiKit.Mono(HomeLine(m), 12);
		home.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		home.ClipText = true;
		home.CustomMinimumSize = new Vector2(10, 0);
		row.AddChild(UiKit.Expand(home));
		return row;
	}

	// ----- Contract seasons (the receso half of the readout) --------------

	public static string ContractSeason(StaffMember m) => m.ContractSeasons > 1
		? $"CONTRATO · {m.ContractSeasons} TEMPORADAS"
		: "CONTRATO · ÚLTIMA TEMPORADA";

	/// <summary>
	/// Zero or fewer seasons left reads as expiring now.
	/// </summary>
	public static string ContractReceso(StaffMember m) => m.ContractSeasons > 0
		? (m.ContractSeasons == 1 ? "1 TEMPORADA MÁS" : $"{m.ContractSeasons} TEMPORADAS MÁS")
		: "VENCE AHORA";

	// ----- Skill + trade temperature ---------------------------------------

	/// <summary>The staffer's skill: a spaced caption, its name and the
	/// base description in the soft ink.</summary>
	public static Control Perk(StaffPerkDef def)
	{
		var box = UiKit.VBox(0);
		box.AddChild(UiKit.Label("OFICIO", 11, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 2)));
		box.AddChild(UiKit.Label(def.Name, 15, Palette.Ink, Fonts.BodyBold));
		var body = UiKit.Paragraph(def.Base, 13);
		body.AddThemeColorOverride("font_color", Palette.InkSoft);
		box.AddChild(body);
		return box;
	}

	public static Color WordColor(TradeInterest band) => band switch
	{
		TradeInterest.Caliente => TradeMeter.Hot,
		TradeInterest.Tibio => TradeMeter.Warm,
		TradeInterest.Frio => TradeMeter.Cold,
		_ => Palette.InkSoft,
	};

	// ----- Season goals ----------------------------------------------------

	/// <summary>Points a goal earns: one when met, two when beaten.</summary>
	public static int Points(GoalResult r) => r switch
	{
		GoalResult.Cumplida => 1,
		GoalResult.Superada => 2,
		_ => 0,
	};

	/// <summary>
	/// One goal card: title, status with its points, today's reading, the
	/// progress bar while the season is live, and the met/beat thresholds.
	/// </summary>
	public static Control Goal(Career c, SeasonGoal g, bool live, (GoalResult, int)? progress = null)
	{
		// A caller may pass a precomputed reading to skip recomputing progress per card.
		var (result, reached) = progress ?? SeasonGoals.Progress(c, g);
		// Only a settled goal reads as failed; a pending one without a result is still on its way.
		bool settled = g.Result != GoalResult.Pending;

		var box = UiKit.VBox(3);
		var title = UiKit.Label(g.Title, 16, Palette.Ink, Fonts.BodyBold);
		title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		title.MaxLinesVisible = 2;
		title.CustomMinimumSize = new Vector2(10, 0);
		box.AddChild(title);

		string status = result switch
		{
			GoalResult.Cumplida => "CUMPLIDA · +1",
			GoalResult.Superada => "SUPERADA · +2",
			_ => settled ? "NO CUMPLIDA · +0" : "EN CAMINO",
		};
		Color color = result switch
		{
			GoalResult.Cumplida => Palette.Ink,
			GoalResult.Superada => Palette.Green,
			_ => settled ? Palette.Muted : TradeMeter.Warm,
		};

		// Measured before the status row because that row carries the note.
		var (fill, target, beat, note) = Measure(c, g, reached);
		box.AddChild(UiKit.HBox(8, UiKit.Label(status, 16, color, Fonts.Display), UiKit.Spacer(), UiKit.Mono(note, 12)));

		if (live)
		{
			var bar = new GoalBar();
			bar.Set(fill, target, beat);
			box.AddChild(bar);
		}

		var thresholds = UiKit.Mono($"C {g.MetText} · S {g.BeatText}", 12);
		thresholds.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		thresholds.ClipText = true;
		thresholds.CustomMinimumSize = new Vector2(10, 0);
		thresholds.TooltipText = $"Cumplida: {g.MetText}\nSuperada: {g.BeatText}";
		// Stop lets the clipped thresholds receive hover so the full tooltip can show.
		thresholds.MouseFilter = Control.MouseFilterEnum.Stop;
		box.AddChild(thresholds);
		return box;
	}

	/// <summary>
	/// Where the bar stands, where its met and beat marks sit (all 0..1) and
	/// the short "today" reading beside the status.
	/// </summary>
	private static (float Fill, float Target, float Beat, string Note) Measure(Career c, SeasonGoal g, int reached)
	{
		switch (g.Kind)
		{
			case GoalKind.Wins:
			{
				// The bar runs 12% past the beat mark so a beaten goal still shows headroom; e.g.
				// beat 20 gives scale 22.4, so the target 16 sits at about 0.71 and the beat at
				// about 0.89.
				float scale = g.Beat * 1.12f;
				return (reached / scale, g.Target / scale, g.Beat / scale, $"hoy {reached} G");
			}
			case GoalKind.Chemistry:
				return (reached / 100f, g.Target / 100f, g.Beat / 100f, $"hoy {PlayerSystems.ChemistryWord(reached)} ({reached})");
			case GoalKind.Growth:
			{
				// One step past the beat keeps the beat mark short of the bar's end; e.g. beat 4
				// gives scale 5 and a beat mark at 0.8.
				float scale = g.Beat + 1;
				return (reached / scale, g.Target / scale, g.Beat / scale, $"hoy {reached}");
			}
			case GoalKind.TopFive:
				// Rank 1 fills the bar and rank 5 reaches 0.2, the met mark; e.g. 3rd gives (6 -
				// 3) / 5 = 0.6. A rank of zero or below means outside the top five and shows an
				// empty bar.
				return (reached <= 0 ? 0f : (6 - reached) / 5f, 0.2f, 1f, reached <= 0 ? "hoy fuera del top 5" : $"hoy {reached}º");
			case GoalKind.Playoffs:
			case GoalKind.Final:
			{
				// Stage reached runs 0..3 (none, playoffs, final, champion), so the marks sit at
				// thirds: playoffs are met at 1/3 and beaten at 2/3, the final is met at 2/3 and
				// beaten only by the title.
				float target = g.Kind == GoalKind.Playoffs ? 1f / 3 : 2f / 3;
				float beat = g.Kind == GoalKind.Playoffs ? 2f / 3 : 1f;
				string note = reached switch
				{
					3 => "campeón",
					2 => "en la final",
					1 => "en playoffs",
					_ => "",
				};
				// Before any stage is reached the note falls back to the team's standing, but only
				// once it has played, so an empty table shows no rank.
				if (reached == 0)
				{
					var row = c.AllStandings().FirstOrDefault(r => r.Team.Id == g.TeamId);
					if (row != null && row.W + row.L > 0)
						note = $"hoy {Fmt.Ordinal(row.Rank)} {ZoneShort(row.Team.Zone)}";
				}
				return (reached / 3f, target, beat, note);
			}
			case GoalKind.Rivalry:
				if (g.RivalId is int rivalId)
				{
					int played = c.State.Schedule.Count(x => x.Phase == GamePhase.Regular && x.Played && x.Involves(g.TeamId) && x.Involves(rivalId));
					int total = c.State.Schedule.Count(x => x.Phase == GamePhase.Regular && x.Involves(g.TeamId) && x.Involves(rivalId));
					// Max keeps the divisor at one or more when no rivalry games are scheduled.
					// The met mark is a majority of the total; e.g. 5 games give (5 / 2 + 1) / 5 =
					// 0.6.
					float scale = Math.Max(1, total);
					// The note reads wins-losses over the games already played, taking reached as
					// wins.
					return (reached / scale, (total / 2 + 1) / scale, 1f, $"hoy {reached}-{played - reached}");
				}
				break;
		}
		// Reached for an unhandled kind, or a rivalry without a rival; the bar shows empty with
		// marks at half and full.
		return (0f, 0.5f, 1f, "");
	}
}
