/*
 * Exercises a career saved at the end of its season, taken from the shared StaffFixture: the save
 * summary read back for the load screen, including files that hold no career, the user's draft
 * pick with its refusals, the single-game records and the trade history. The trade test copies the
 * database file first, so its saves and veto land in the copy and not in the fixture's file.
 */
using Microsoft.Data.Sqlite;
using QualeNix.Development;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;
using QualeNix.Tests.Staff;
using QualeNix.Trade;
using Xunit;

namespace QualeNix.Tests.Season;

/// <summary>
/// Lo que se hace con una carrera guardada al terminar su temporada (la de <see cref="StaffFixture"/>):
/// la vista previa de Cargar, el draft del usuario y la Historia.
/// </summary>
public sealed class SavedCareerJobTests(StaffFixture f) : IClassFixture<StaffFixture>
{
    static void Delete(string path)
    {
        SqliteConnection.ClearAllPools();
        foreach (var x in new[] { path, path + "-wal", path + "-shm" })
            if (File.Exists(x)) File.Delete(x);
    }

    /// <summary>La tarjeta de Cargar / CONTINUAR (SaveIndex): lo que trae el resumen del guardado,
    /// y un archivo que no lo trae.</summary>
    [Fact]
    public void Save_preview_reads_the_saved_career_and_nothing_from_an_empty_or_foreign_file()
    {
        var c = f.C;
        int me = c.State.UserTeamId;
        var read = SaveSummaryData.Read(f.Path)!;
        // The summary read straight from the file must compare equal to the one built from the
        // in-memory career.
        Assert.Equal(SaveSummaryData.From(c), read);
        Assert.Equal(("SCU", f.Season, SeasonPhase.Offseason, false, "staff"),
            (read.Abbr, read.Season, read.Phase, read.Online, read.CareerName));
        var mine = c.State.Schedule.Where(g => g.Phase == GamePhase.Regular && g.Involves(me)).ToList();
        // Only regular-season games involving the user count, and any such game the user did not
        // win counts as a loss.
        Assert.Equal((mine.Count(g => g.WinnerId == me), mine.Count(g => g.WinnerId != me)), (read.Wins, read.Losses));
        Assert.Equal(90, read.Wins + read.Losses);
        // Place is 1-based, so Place 1 is index 0 of the zone standings.
        Assert.Equal(me, c.ZoneStandings(read.Zone)[read.Place - 1].Team.Id);
        // Champion is false both when ChampionId is null and when it names another team.
        Assert.Equal(c.State.ChampionId == me, read.Champion);

        // Un guardado que se abrió y nunca se escribió, y un archivo que no es una partida: sin
        // resumen (la tarjeta dice «Versión anterior») y, al cargarlo, el error que ve el menú.
        string empty = Path.Combine(Path.GetTempPath(), $"alnora-empty-{Guid.NewGuid():N}.db");
        string junk = Path.Combine(Path.GetTempPath(), $"alnora-junk-{Guid.NewGuid():N}.db");
        try
        {
            // Opening and closing a new store creates the file without writing a career into it.
            SqliteCareerStore.Open(empty).Dispose();
            File.WriteAllText(junk, "no es una partida");
            Assert.Null(SaveSummaryData.Read(empty));
            Assert.Null(SaveSummaryData.Read(junk));
            // Loading that empty save fails with InvalidDataException and the message the menu
            // shows.
            Assert.Equal("Partida vacía o dañada.", Assert.Throws<InvalidDataException>(() => SqliteCareerStore.Load(empty)).Message);
        }
        finally { Delete(empty); Delete(junk); }
    }

    /// <summary>DraftScreen: «Hasta mi turno», «Elegir» y «Cerrar draft», con sus negativas.</summary>
    [Fact]
    public void User_draft_pick_waits_for_the_turn_and_takes_only_a_prospect_in_the_pool()
    {
        var c = f.Load();
        int me = c.State.UserTeamId;
        // Processing the offseason opens the draft with another team on the clock, so an early
        // pick and closing the draft are both refused.
        c.ProcessOffseason();
        var d = c.State.Draft!;
        var first = Draft.Available(c.League, d).First();
        Assert.NotEqual(me, d.OnTheClock);
        Assert.Equal("No es tu turno en el draft.", c.DraftPlayer(first.Id));
        Assert.Equal("El draft no ha terminado.", Assert.Throws<InvalidOperationException>(() => c.FinishDraft()).Message);

        // Picks for every team ahead of the user and returns those picks, none of them the user's,
        // leaving the user on the clock.
        var before = c.DraftToUserTurn();
        Assert.NotEmpty(before);
        Assert.All(before, k => Assert.NotEqual(me, k.TeamId));
        Assert.True(c.UserOnTheClock);
        // A player just taken by another team and one on the user's active roster are both outside
        // the pool and get the same refusal.
        Assert.Equal("El jugador no está disponible en el draft.", c.DraftPlayer(before[0].PlayerId));
        Assert.Equal("El jugador no está disponible en el draft.", c.DraftPlayer(c.League.ActiveRoster(me).First().Id));

        var pick = Draft.Available(c.League, d).First();
        // A successful pick returns null instead of an error message. For example, with three
        // picks made before the user, the new pick is round 1, number 4, and the player's TeamId
        // becomes the user's at once.
        Assert.Null(c.DraftPlayer(pick.Id));
        Assert.Equal(new DraftPick(1, before.Count + 1, me, pick.Id), d.Picks[^1]);
        Assert.Equal(me, pick.TeamId);
        Assert.DoesNotContain(pick, Draft.Available(c.League, d));

        // The rest of the draft is simulated before closing it; afterwards the phase is Preseason,
        // the pick has Cantera status and DraftPlayer reports that no draft is in progress.
        c.DraftSimRest();
        c.FinishDraft();
        Assert.Equal(SeasonPhase.Preseason, c.State.Phase);
        Assert.Equal((me, PlayerStatus.Cantera), (pick.TeamId, pick.Status));
        Assert.Equal("No hay draft en curso.", c.DraftPlayer(first.Id));
    }

    /// <summary>Historia › Récords (un juego): los mejores juegos de la temporada, de la liga y del club,
    /// y los mismos tras cargar el guardado.</summary>
    [Fact]
    public void Game_records_are_the_seasons_best_games_and_come_back_from_the_save()
    {
        var c = f.C;
        int me = c.State.UserTeamId;
        var played = c.State.Schedule.Where(g => g.Played).ToList();
        var runs = c.GameRecords(GameStat.TeamRuns)[0];
        // The team-runs record takes the higher score of either side, so its value is the largest
        // single-team total among played games.
        Assert.Equal(played.Max(g => Math.Max(g.HomeRuns, g.AwayRuns)), runs.Value);
        var game = played.Single(g => g.Id == runs.GameId);
        Assert.Equal((runs.TeamRuns, runs.OppRuns), game.HomeId == runs.TeamId ? (game.HomeRuns, game.AwayRuns) : (game.AwayRuns, game.HomeRuns));
        Assert.Equal(played.Max(g => g.HomeRuns + g.AwayRuns), c.GameRecords(GameStat.CombinedRuns)[0].Value);
        Assert.Equal(played.Max(g => g.Innings), c.GameRecords(GameStat.Innings)[0].Value);
        // Passing the user's team restricts the records to games it played and counts only its own
        // runs.
        Assert.Equal(played.Where(g => g.Involves(me)).Max(g => g.HomeId == me ? g.HomeRuns : g.AwayRuns),
            c.GameRecords(GameStat.TeamRuns, me)[0].Value);

        var back = f.Load();
        foreach (var stat in Enum.GetValues<GameStat>())
        {
            var top = c.GameRecords(stat).Select(e => e.Value).ToList();
            Assert.True(top.Count <= GameRecordBook.Size);
            // Each list has at most GameRecordBook.Size entries, sorted ascending or descending as
            // GameStats.Ascending gives for the stat.
            Assert.Equal(GameStats.Ascending(stat) ? top.Order() : top.OrderDescending(), top);
            Assert.All(c.GameRecords(stat, me), e => Assert.Equal(me, e.TeamId));
            Assert.Equal(c.GameRecords(stat), back.GameRecords(stat));
            Assert.Equal(c.GameRecords(stat, me), back.GameRecords(stat, me));
        }
    }

    /// <summary>Historia › Cambios: lo guardado de la temporada, un cambio entre GMs recién hecho y su
    /// veto aún sin guardar.</summary>
    [Fact]
    public void Trade_history_joins_the_saved_trades_with_a_new_one_and_a_pending_veto()
    {
        // Backing up the fixture's save into a fresh file lets this test save and veto without
        // changing the shared database; with Pooling=False, disposing the connections releases the
        // files.
        string path = Path.Combine(Path.GetTempPath(), $"alnora-trades-{Guid.NewGuid():N}.db");
        using (var src = new SqliteConnection($"Data Source={f.Path};Mode=ReadOnly;Pooling=False"))
        using (var dst = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            src.Open();
            dst.Open();
            src.BackupDatabase(dst);
        }
        var c = SqliteCareerStore.Load(path);
        try
        {
            int me = c.State.UserTeamId, season = c.State.SeasonNumber;
            var saved = c.TradeHistory();
            // Trade history comes newest first by descending Id, and the saved season has no trade
            // for the user.
            Assert.Equal(saved.Select(t => t.Id).OrderDescending(), saved.Select(t => t.Id));
            Assert.Empty(c.TradeHistory(me));

            var ids = c.League.Teams.Select(t => t.Id).Where(t => t != me).ToList();
            int b = ids[0], boss = ids[1];
            c.AddHuman(b);
            c.AddHuman(boss);
            // Both other teams get human GMs, and the second becomes commissioner, the one who
            // vetoes below.
            c.State.CommissionerTeamId = boss;
            // Picks the cheapest non-pitcher, non-catcher by salary, with Id breaking ties so the
            // choice is the same on every run.
            Player Cheapest(int team) => c.League.ActiveRoster(team).Where(p => !p.IsPitcher && p.Position != Position.C)
                .OrderBy(p => p.Contract.Salary).ThenBy(p => p.Id).First();
            var pa = Cheapest(me);
            var pb = Cheapest(b);
            // Propose and Respond return null on success, and the accepted trade appears at once
            // in the user's history.
            Assert.Null(HumanTrades.Propose(c, me, b, [TradePiece.Of(pa)], [TradePiece.Of(pb)]));
            var offer = c.State.Trades.Offers.First(o => o.FromTeamId == me && o.ToTeamId == b);
            Assert.Null(HumanTrades.Respond(c, b, offer.Id, true));

            var row = Assert.Single(c.TradeHistory(me));
            Assert.Equal((season, me, b, TradeKind.Human, false), (row.Season, row.TeamA, row.TeamB, row.Kind, row.Vetoed));
            Assert.Contains(row.Pieces, p => (p.FromTeamId, p.ToTeamId, p.PlayerId) == (me, b, pa.Id));
            Assert.Contains(row.Pieces, p => (p.FromTeamId, p.ToTeamId, p.PlayerId) == (b, me, pb.Id));

            // Guardado, se lee una sola vez; el veto de después se ve antes de volver a guardar.
            c.Store.Save(c);
            // After the save, the trade is on disk as well as in memory, yet it is listed only
            // once and keeps its Id.
            Assert.Equal(row.Id, Assert.Single(c.TradeHistory(me)).Id);
            Assert.Null(HumanTrades.Veto(c, boss, offer.Id));
            // The veto shows before any new save. Filtering out vetoed trades leaves the user's
            // list empty, and the season filter counts the saved trades plus this one.
            Assert.True(Assert.Single(c.TradeHistory(me)).Vetoed);
            Assert.Empty(c.TradeHistory(me, includeVetoed: false));
            Assert.Equal(saved.Count + 1, c.TradeHistory(season: season).Count);
            Assert.Empty(c.TradeHistory(b, season: season - 1));
        }
        finally { c.Store.Dispose(); Delete(path); }
    }
}
