using System.Linq;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Utilidades de pantalla: la línea de récord de un equipo, la serie particular
/// entre dos equipos y la tarjeta de un partido del calendario.
/// </summary>
public static class Helpers
{
    public static string RecordLine(StandingRow r) =>
        $"{r.Team.Abbr} {r.W}-{r.L} · racha {r.Streak} · últimos 10 {r.Last10} · dif {(r.Diff >= 0 ? "+" : "")}{r.Diff}";

    /// <summary>Ganados y perdidos de un equipo contra un rival en la temporada regular.</summary>
    public static (int Wins, int Losses) HeadToHead(Career c, int teamId, int oppId)
    {
        int w = 0, l = 0;
        // Only played regular-season games between both teams count; postseason meetings are left
        // out.
        foreach (var g in c.State.Schedule.Where(g =>
                     g.Played && g.Phase == GamePhase.Regular && g.Involves(teamId) && g.Involves(oppId)))
        {
            // Any game the team did not win counts as a loss, including one whose winner is unset.
            if (g.WinnerId == teamId) w++;
            else l++;
        }
        return (w, l);
    }

    /// <summary>Tarjeta de un partido del calendario con la serie particular y el estadio en que se juega.</summary>
    public static MatchupCard GameCard(Shell shell, ScheduledGame g, int teamId, int height = 150,
        bool withCaption = true)
    {
        Career c = shell.Career;
        Team home = c.League.Team(g.HomeId), away = c.League.Team(g.AwayId);
        // Despite its name, this holds the opponent: the away team when the franchise is home,
        // otherwise the home team.
        Team mine = g.HomeId == teamId ? away : home;
        Team franchise = c.League.Team(teamId);
        string mark, score, action;
        Godot.Color? badgeColor = null;
        if (g.Played)
        {
            bool won = g.WinnerId == teamId;
            // Extra innings are shown only past nine.
            mark = (won ? "G" : "P") + (g.Innings > 9 ? $" · {g.Innings} ENT" : "") + " · " +
                   Fmt.Jornada(g.Jornada, SeasonPhase.Regular);
            badgeColor = won ? Palette.Green : Palette.Red;
            score = $"{away.Abbr} {g.AwayRuns} – {g.HomeRuns} {home.Abbr}";
            action = "VER ANOTACIÓN";
        }
        else
        {
            mark = g.Phase == GamePhase.Playoff ? "POSTEMPORADA · " + Fmt.Jornada(g.Jornada, SeasonPhase.Regular)
                : $"JORNADA {g.Jornada} · JUEGO {(g.Jornada - 1) % 3 + 1} DE 3";
            // VS marks a home game, @ an away game.
            score = g.HomeId == teamId ? "VS " + mine.Abbr : "@ " + mine.Abbr;
            action = home.Ballpark;
            badgeColor = Palette.Ink;
        }
        string? caption = null, footnote = null;
        if (withCaption)
        {
            (int w, int l) = HeadToHead(c, teamId, mine.Id);
            caption = $"{away.Province} en {home.Province} · Estadio {home.Ballpark}";
            footnote = $"Serie particular {franchise.Abbr} {w}-{l} vs {mine.Abbr}";
        }
        var card = new MatchupCard(away, home, mark, score, action, caption, footnote, height,
            badgeColor).LinkTeams();
        // Only played games open a box score; upcoming ones have nothing to show.
        if (g.Played) card.Clicked += () => shell.OpenBoxScore(g.Id);
        return card;
    }
}
