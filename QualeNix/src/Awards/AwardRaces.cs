using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.Awards;

/// <summary>Las carreras de premios durante la temporada: la clasificación al corte de cada jornada, lo
/// que cambia entre cortes y las portadas de los equipos humanos.</summary>
public static class AwardRaces
{
    public const int FirstJornada = 10;
    public const int Shown = 5;
    public const int Tracked = 15;
    public const string NewsCategory = "PREMIOS";
    /// <summary>Una portada a un equipo cada N jornadas, como mucho (la que toque ese día).</summary>
    public const int HeadlineEvery = 6;

    /// <summary>Calcula las carreras de premios al corte de una jornada. Los movimientos se marcan
    /// comparando con el corte anterior, que solo vale si es de la misma temporada.</summary>
    public static AwardRaceState Compute(League league, SeasonStats stats, int season, int jornada, IEnumerable<StandingRow> standings, Func<int, int> teamGames, AwardRaceState? previous, bool final)
    {
        // A snapshot from another season is ignored, so every entry in the new season starts as
        // New rather than being compared with last season's ranks.
        if (previous is not null && previous.Season != season) previous = null;

        // One context is built per call and shared by every race ranked below.
        var ctx = AwardContext.Build(league, stats, season, standings, teamGames);
        var state = new AwardRaceState { Season = season, Jornada = jornada, Final = final };
        // The races are produced in the order AwardScoring.Races lists them.
        foreach (var kind in AwardScoring.Races)
        {
            var ranked = AwardScoring.Rank(kind, ctx);
            // Only the first Tracked ids of the previous snapshot are kept, so a player who was
            // below 15th then is treated as New now.
            var prevRanking = previous?.Get(kind)?.Ranking;
            var race = new AwardRace
            {
                Kind = kind,
                Name = AwardNames.Of(kind),
                Winners = AwardScoring.Winners(kind),
                Eligible = ranked.Count,
                Ranking = ranked.Take(Tracked).Select(c => c.PlayerId).ToList(),
            };
            // Kinds numbered 4 and above format their gap as an OPS rate; the others use points.
            bool avgRate = (int)kind >= 4;
            // With no eligible players there is no leader, and the loop below adds nothing.
            double leadScore = ranked.Count > 0 ? ranked[0].Score : 0.0;
            for (int i = 0; i < ranked.Count && i < Shown; i++)
            {
                var c = ranked[i];
                int rank = i + 1;
                // IndexOf returns -1 when the player is absent, which becomes null. Otherwise the
                // 0-based index becomes a 1-based rank.
                int? prev = prevRanking?.IndexOf(c.PlayerId) is int p and >= 0 ? p + 1 : null;
                // This assumes Rank returns scores in descending order, so the gap is 0 for the
                // leader and grows down the list.
                double gap = leadScore - c.Score;
                // Example: a player who was 4th and is now 2nd gets Move Up and MoveBy 2 (4 − 2).
                // A player who was 2nd and is now 4th gets Down and −2.
                race.Top.Add(new RaceEntry
                {
                    Rank = rank, PlayerId = c.PlayerId, TeamId = c.TeamId,
                    Score = c.Score, ScoreText = c.ScoreText,
                    Gap = gap, GapText = i == 0 ? "—" : avgRate ? "a " + AwardContext.Rate(gap) + " OPS" : "a " + AwardContext.Points(gap),
                    PrevRank = prev, Move = prev is null ? RaceMove.New : prev > rank ? RaceMove.Up : prev < rank ? RaceMove.Down : RaceMove.Same, MoveBy = prev is null ? 0 : prev.Value - rank,
                    Line = c.Line, Pace = c.Pace,
                    Winning = rank <= race.Winners,
                });
            }
            // Only the first Shown entries go into Top, so Winning can mark at most Shown players.
            state.Races.Add(race);
        }
        return state;
    }

    // === Lo que ha cambiado ===

    /// <summary>Lo que ha cambiado entre dos cortes de la misma temporada: los que han entrado a repartir,
    /// los que han salido y quién manda ahora.</summary>
    public static List<RaceChange> Changes(AwardRaceState? previous, AwardRaceState current)
        => previous is null || previous.Season != current.Season ? new() : ChangesSince(previous.Races, current);

    /// <summary>Lo que ha cambiado desde el corte de las carreras dadas: los que han entrado a repartir,
    /// los que han salido y quién manda ahora.  Las carreras sin cambios en el grupo no cuentan.</summary>
    public static List<RaceChange> ChangesSince(IEnumerable<AwardRace> old, AwardRaceState current)
    {
        var changes = new List<RaceChange>();
        // ToDictionary throws if the old list holds two races of the same kind.
        var prev = old.ToDictionary(r => r.Kind);
        foreach (var race in current.Races)
        {
            // A race with no counterpart in the old snapshot produces no change.
            if (prev.GetValueOrDefault(race.Kind) is not { } before) continue;
            var oldWin = before.Top.Where(e => e.Winning).ToList();
            var newWin = race.Top.Where(e => e.Winning).ToList();
            // Players are matched by PlayerId and only among the Winning entries. A player who
            // moves within the winning group is not a change.
            var entered = newWin.Where(n => oldWin.All(o => o.PlayerId != n.PlayerId)).ToList();
            var left = oldWin.Where(o => newWin.All(n => n.PlayerId != o.PlayerId)).ToList();
            // NewLeader is the current leader even when the leader did not change.
            if (entered.Count > 0 || left.Count > 0) changes.Add(new RaceChange(race.Kind, entered, left, race.Leader));
        }
        return changes;
    }

    /// <summary>Las portadas de los equipos humanos: como mucho una cada HeadlineEvery jornadas, si desde
    /// su última portada han entrado o salido jugadores suyos del grupo que reparte un premio; si no, la
    /// marca se queda igual.</summary>
    public static List<(int teamId, string title, string text)> Headlines(League league, AwardRaceState? previous, AwardRaceState current, IEnumerable<int> humanTeams)
    {
        var headlines = new List<(int teamId, string title, string text)>();
        // Marks from another season are dropped, so every human team starts a fresh mark.
        var prev = previous is not null && previous.Season == current.Season ? previous.Headlines.ToDictionary(m => m.TeamId) : new Dictionary<int, HeadlineMark>();
        // The list is rebuilt, so a team that is no longer in humanTeams loses its mark.
        current.Headlines = new();
        foreach (int teamId in humanTeams)
        {
            // A team's first snapshot only records the baseline. It gets no headline that
            // matchday, and LastJornada 0 means no waiting period applies later.
            if (!prev.TryGetValue(teamId, out var mark)) { current.Headlines.Add(new HeadlineMark { TeamId = teamId, Baseline = WinnersOf(current) }); continue; }
            // This is the same object as in previous.Headlines, so the updates below also change
            // the previous state.
            current.Headlines.Add(mark);
            // Example: last headline at matchday 12 and current matchday 17 gives 17 − 12 = 5 < 6,
            // so it is skipped. Matchday 18 may produce a headline.
            if (mark.LastJornada > 0 && current.Jornada - mark.LastJornada < HeadlineEvery) continue;
            // Without a relevant change the baseline stays as it was, so later changes are
            // measured against the last headline, not the last matchday.
            if (Headline(league, ChangesSince(mark.Baseline, current), teamId) is not { } headline) continue;
            headlines.Add((teamId, headline.title, headline.text));
            mark.LastJornada = current.Jornada;
            mark.Baseline = WinnersOf(current);
        }
        return headlines;
    }

    /// <summary>Los que dan los premios ahora, los que entran a repartir: lo que se contaba.</summary>
    private static List<AwardRace> WinnersOf(AwardRaceState s) => s.Races.Select(r => new AwardRace { Kind = r.Kind, Name = r.Name, Winners = r.Winners, Top = r.Top.Where(e => e.Winning).ToList() }).ToList();

    /// <summary>El titular y la noticia de los cambios que tocan a un equipo (null si ninguno): con un
    /// solo cambio el titular lo nombra; con varios, los cuenta.  Cada cambio se cuenta con quiénes
    /// entran y quiénes salen.</summary>
    public static (string title, string text)? Headline(League league, IReadOnlyList<RaceChange> changes, int teamId)
    {
        var lines = new List<string>();
        string? firstChange = null;
        int n = 0;
        foreach (var change in changes)
        {
            var entered = change.Entered.Where(e => e.TeamId == teamId).ToList();
            var left = change.Left.Where(e => e.TeamId == teamId).ToList();
            if (entered.Count == 0 && left.Count == 0) continue;
            n++;
            // Here only BateOF uses the outfielder wording. This differs from the kind ≥ 4 test
            // used for the stat text.
            bool outfield = change.Kind == RaceKind.BateOF;
            string prize = AwardNames.LeadOf(change.Kind);
            string? lead = null;
            // Por posiciones: los que han entrado están sustituyendo a los que han salido.
            for (int i = 0; i < entered.Count; i++)
            {
                var e = entered[i];
                string me = $"{Name(league, e.PlayerId)} ({Abbr(league, e.TeamId)})";
                string what = (int)change.Kind >= 4 ? e.Pace : $"{e.ScoreText}, {e.Pace}";
                string them = i < left.Count ? Name(league, left[i].PlayerId) : "";
                lines.Add(!outfield ? $"{me} toma la delantera {prize}{(them != "" ? " a su compañero " + them : "")}: {what}." : $"{me} entra entre los tres primeros jardineros del Bate de Plata{(them != "" ? " en lugar de su compañero " + them : "")}: {what}.");
                // ??= keeps the first player's phrase as this race's lead.
                lead ??= outfield ? $"{Surname(league, e.PlayerId)} entra en zona de Bate de Plata entre los jardineros" : $"{Surname(league, e.PlayerId)} toma la delantera {prize}";
            }
            // Players who left are reported only beyond the number who entered, so a like-for-like
            // swap yields only the "takes the lead" line.
            for (int i = entered.Count; i < left.Count; i++)
            {
                var l = left[i];
                string me = $"{Name(league, l.PlayerId)} ({Abbr(league, l.TeamId)})";
                var nl = change.NewLeader;
                string who = nl is not null && !outfield ? $"; ahora manda {Name(league, nl.PlayerId)} ({Abbr(league, nl.TeamId)})" : "";
                lines.Add(!outfield ? $"{me} pierde la delantera {prize}{who}." : $"{me} sale de los tres primeros jardineros del Bate de Plata.");
                lead ??= outfield ? $"{Surname(league, l.PlayerId)} sale de la zona de Bate de Plata entre los jardineros" : $"{Surname(league, l.PlayerId)} pierde la delantera {prize}";
            }
            // This is overwritten on each relevant change. It is used only when n is 1, and then
            // it holds that single change's lead.
            firstChange = lead;
        }
        if (n == 0) return null;
        string title = n == 1 ? firstChange! : $"Carreras de premios: cambios en {n} carreras";
        return (title, string.Join("\n", lines));
    }

    /// <summary>
    /// Unknown ids show as "?" instead of throwing.
    /// </summary>
    private static string Name(League l, int id) => l.Players.TryGetValue(id, out var p) ? p.FullName : "?";
    private static string Surname(League l, int id) => l.Players.TryGetValue(id, out var p) ? p.LastName : "?";
    /// <summary>
    /// Unknown team ids show as "?" instead of throwing.
    /// </summary>
    private static string Abbr(League l, int id) => l.Teams.FirstOrDefault(t => t.Id == id)?.Abbr ?? "?";
}
