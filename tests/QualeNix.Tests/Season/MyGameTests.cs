/*
 * Plays the user's game of the day through LiveGame and checks that FinishLiveGame folds it into
 * the career: the rest of the jornada, the standings, batting stats and news. While the game is
 * unfinished, a reload returns the save made before it started; the save made after FinishLiveGame
 * carries the result.
 */
using Microsoft.Data.Sqlite;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;
using Xunit;

namespace QualeNix.Tests.Season;

/// <summary>«Jugar mi juego»: Main.ShowDuel guarda y abre el juego en vivo; Main.FinishLiveGame lo
/// cierra en la carrera y guarda.</summary>
public sealed class MyGameTests : IDisposable
{
    readonly string _path = Path.Combine(Path.GetTempPath(), $"alnora-mygame-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open, so clearing them lets the database and its
        // -wal and -shm companions be deleted.
        SqliteConnection.ClearAllPools();
        foreach (var f in new[] { _path, _path + "-wal", _path + "-shm" })
            if (File.Exists(f)) File.Delete(f);
    }

    static Career Reload(string path)
    {
        var c = SqliteCareerStore.Load(path);
        // Only the loaded state is read, so its store is closed at once and leaves no connection
        // on the file.
        c.Store.Dispose();
        return c;
    }

    [Fact]
    public void My_game_played_live_counts_in_the_day_the_standings_and_the_stats()
    {
        var c = Career.New("mi juego", "VCL", 2024, 5UL);
        c.Store = SqliteCareerStore.Open(_path);
        try
        {
            c.StartSeason();
            int me = c.State.UserTeamId;
            var g = c.UserGameToday();
            // This save is what makes the mid-game reload below see the game still unplayed on
            // jornada 1.
            c.Store.Save(c);
            var live = c.StartLiveGame(g);
            Assert.Equal(me, live.UserTeamId);
            // Three pitches with no user input are not enough to end a game, so FinishLiveGame
            // must refuse.
            for (int i = 0; i < 3; i++) { live.Throw(null); live.Resolve(null); live.Submit(); }
            Assert.Equal("El juego no ha terminado.", Assert.Throws<InvalidOperationException>(() => c.FinishLiveGame(live)).Message);

            // Salir a medias no cuenta: el guardado de antes del juego lo deja por jugar.
            var left = Reload(_path);
            Assert.Equal((g.Id, false, 1), (left.UserGameToday().Id, left.UserGameToday().Played, left.State.Jornada));

            live.SimulateRest(5000);
            var r = live.Result!;
            var day = c.FinishLiveGame(live);
            c.Store.Save(c);

            // The day returns 8 results, the user's game included as the same GameResult object,
            // and the jornada moves from 1 to 2.
            Assert.Equal(8, day.Count);
            Assert.Same(r, day.Single(x => x.GameId == g.Id));
            Assert.Equal((true, r.Home.Runs, r.Away.Runs), (g.Played, g.HomeRuns, g.AwayRuns));
            Assert.Equal(2, c.State.Jornada);
            var row = c.ZoneStandings(c.UserTeam.Zone).Single(x => x.Team.Id == me);
            // With one game played, the user's row is 1–0 or 0–1, depending on the winner.
            Assert.Equal((g.WinnerId == me ? 1 : 0, g.WinnerId == me ? 0 : 1), (row.W, row.L));
            var mine = g.HomeId == me ? r.Home : r.Away;
            var lead = mine.Batters[0];
            Assert.Equal(lead.Line.H, c.Stats.Batting[new StatKey(lead.PlayerId, me, GamePhase.Regular)].H);
            Assert.Contains(c.NewsFor(me), n => n.GameId == g.Id && n.Category == "RESULTADO");

            // Lo guardado al terminar lo trae de vuelta.
            var back = Reload(_path);
            var bg = back.State.Schedule.Single(x => x.Id == g.Id);
            Assert.Equal((true, r.Home.Runs, r.Away.Runs, 2), (bg.Played, bg.HomeRuns, bg.AwayRuns, back.State.Jornada));
        }
        finally { c.Store.Dispose(); }
    }
}
