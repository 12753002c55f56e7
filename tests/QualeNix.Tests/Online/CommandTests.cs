/*
 * Checks that each career command survives a JSON round trip and, when applied for one team of a
 * three-GM online league, changes only that team or is refused with the career's own error text.
 * League builds the shared setup: a new online career where IND is both the user team and the
 * commissioner, with MTZ and CAV added as human teams. Send stands in for the server: it
 * serializes, deserializes, checks the decoded type and JSON, then applies the decoded copy. So
 * every test exercises the command as the server receives it. The staff test also saves to a
 * temporary SQLite file and deletes it together with its WAL and SHM side files.
 */
using Microsoft.Data.Sqlite;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Persistence;
using QualeNix.Season;
using QualeNix.Sim;
using Xunit;

namespace QualeNix.Tests.Online;

/// <summary>
/// Cada familia de comandos hace el viaje del juego al servidor: el cliente la escribe con
/// ToJson, el servidor la lee con FromJson y la aplica a la carrera de la liga como el equipo
/// del miembro que la mandó.
/// </summary>
public class CommandTests
{
    /// <summary>Una liga en línea: IND es el comisionado; MTZ y CAV, otros dos GMs.</summary>
    internal static Career League(out int ind, out int mtz, out int cav)
    {
        var c = Career.New("Liga", "IND", 2025, 11);
        c.State.Online = true;
        ind = c.State.UserTeamId;
        mtz = c.League.Teams.First(t => t.Abbr == "MTZ").Id;
        cav = c.League.Teams.First(t => t.Abbr == "CAV").Id;
        // The commissioner is the same team as the user team, which is why the veto sent by IND
        // succeeds below.
        c.State.CommissionerTeamId = ind;
        c.AddHuman(mtz);
        c.AddHuman(cav);
        return c;
    }

    /// <summary>Lo que hace el servidor con el cuerpo de POST leagues/{id}/commands.</summary>
    internal static CommandResult Send(Career c, int team, CareerCommand cmd)
    {
        var json = cmd.ToJson();
        // The null-forgiving operator assumes FromJson decodes anything ToJson wrote; the next
        // assertion checks it decoded into the same command subclass.
        var back = CareerCommand.FromJson(json)!;
        Assert.IsType(cmd.GetType(), back);
        // Re-serializing and comparing the JSON checks that every serialized field survives the
        // trip, not only the type.
        Assert.Equal(json, back.ToJson());
        // The decoded copy is what gets applied, so a field lost in serialization shows up as a
        // wrong result.
        return back.Apply(c, team);
    }

    [Fact]
    public void Lineup_and_rotation_land_on_the_sending_team()
    {
        var c = League(out var ind, out var mtz, out _);
        var roster = c.League.ActiveRoster(mtz).ToList();
        // Lineup and rotation are built from MTZ's active roster, so they are valid for MTZ and
        // not for IND.
        var lineup = LineupAI.BuildLineup(roster).Slots;
        var staff = LineupAI.BuildStaff(roster);
        var rotation = staff.Rotation.Take(5).ToList();

        Assert.True(Send(c, mtz, new SetLineup(lineup)).Ok);
        Assert.True(Send(c, mtz, new SetRotation(rotation, null)).Ok);

        var team = c.League.Team(mtz);
        // Pairs are compared instead of slot objects because the applied command holds
        // deserialized slots, which are different objects from the ones built here.
        Assert.Equal(lineup.Select(s => (s.PlayerId, s.Position)), team.LineupOverride!.Select(s => (s.PlayerId, s.Position)));
        Assert.Equal(rotation, team.RotationOverride);
        Assert.Null(c.League.Team(ind).RotationOverride);
        // Applying a command for another team must leave the user team as it was.
        Assert.Equal(ind, c.State.UserTeamId);          // el equipo del usuario vuelve a ser el de antes

        // La alineación de MTZ no vale para IND: se rechaza con el error del Career.
        var refused = Send(c, ind, new SetLineup(lineup));
        Assert.False(refused.Ok);
        Assert.Equal("La alineación no es válida para tu nómina.", refused.Error);
    }

    [Fact]
    public void Roster_moves_check_the_player_and_the_team()
    {
        var c = League(out var ind, out var mtz, out _);
        // An unknown id is refused with the missing-player message before any check on the sending
        // team.
        Assert.Equal("El jugador no existe.", Send(c, mtz, new Promote(999_999)).Error);
        var mine = c.League.Players.Values.First(p => p.TeamId == mtz && p.Status == PlayerStatus.Cantera);
        // A Sub-23 player of MTZ sent by IND fails the ownership check.
        Assert.Equal("El jugador no está en tu Sub-23.", Send(c, ind, new Promote(mine.Id)).Error);
    }

    [Fact]
    public void Trade_between_gms_is_offered_accepted_and_vetoed_by_the_commissioner()
    {
        var c = League(out var ind, out var mtz, out var cav);
        // Takes the lowest-salary pitcher on each active roster, so each side of the trade is
        // exactly one player.
        Player Pitcher(int team) => c.League.ActiveRoster(team).Where(p => p.IsPitcher).OrderBy(p => p.Contract.Salary).First();
        var a = Pitcher(mtz);
        var b = Pitcher(cav);

        // Even though the command is named for the AI, sending it to a human GM produces a pending
        // offer ("Oferta enviada.") and no immediate trade; the offer is then found in the trade
        // state.
        var sent = Send(c, mtz, new ProposeTradeToAi(cav, [TradePiece.Of(a)], [TradePiece.Of(b)]));
        Assert.True(sent.Ok, sent.Error);
        Assert.Equal("Oferta enviada.", sent.Info);
        var offer = c.State.Trades.Offers.First(o => o.FromTeamId == mtz && o.ToTeamId == cav);

        // Only the team the offer is addressed to can accept it.
        Assert.Equal("La oferta no es para ti.", Send(c, ind, new AcceptOffer(offer.Id)).Error);
        Assert.True(Send(c, cav, new AcceptOffer(offer.Id)).Ok);
        Assert.Equal((cav, mtz), (a.TeamId, b.TeamId));

        Assert.Equal("Solo el comisionado puede vetar un cambio.", Send(c, mtz, new VetoTrade(offer.Id)).Error);
        Assert.True(Send(c, ind, new VetoTrade(offer.Id)).Ok);
        // The commissioner's veto undoes the accepted trade, so each pitcher is back on the team
        // it started with.
        Assert.Equal((mtz, cav), (a.TeamId, b.TeamId));
    }

    [Fact]
    public void Draft_prefs_outside_the_draft_are_refused_and_news_is_read_per_team()
    {
        var c = League(out var ind, out var mtz, out _);
        var refused = Send(c, mtz, new SetDraftPrefs([1, 2, 3]));
        Assert.False(refused.Ok);
        Assert.Equal("No hay draft en curso.", refused.Error);

        // Welcome gives MTZ unread news, so there is something to mark.
        c.Welcome(mtz);
        Assert.Contains(c.NewsFor(mtz), n => !n.IsReadBy(mtz));
        // An empty id list marks all of the sender's news as read, as the next assertion shows.
        Assert.True(Send(c, mtz, new MarkNewsRead([])).Ok);
        Assert.All(c.NewsFor(mtz), n => Assert.True(n.IsReadBy(mtz)));
        // Read state is kept per team: IND's news stays unread.
        Assert.Contains(c.NewsFor(ind), n => !n.IsReadBy(ind));
    }

    [Fact]
    public void Staff_fire_works_for_the_employer_only_and_the_snapshot_hides_other_offers()
    {
        var c = League(out var ind, out var mtz, out _);
        c.State.Phase = SeasonPhase.Offseason;          // el staff solo cambia en el receso
        var staff = c.League.Staff!;
        var coach = staff.Members.First(m => m.TeamId == mtz);

        Assert.Equal("No trabaja en tu equipo.", Send(c, ind, new StaffFire(coach.Id)).Error);
        Assert.True(Send(c, mtz, new StaffFire(coach.Id)).Ok);
        Assert.True(coach.Free);
        Assert.Equal(mtz, coach.FiredBy);

        // Una oferta de cada uno: la copia de IND solo trae la suya.
        staff.Gm(ind).Offers.Add(new QualeNix.Staff.StaffOffer { TeamId = ind, StaffId = coach.Id, Years = 1 });
        staff.Gm(mtz).Offers.Add(new QualeNix.Staff.StaffOffer { TeamId = mtz, StaffId = coach.Id, Years = 2 });
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        try
        {
            using (var store = SqliteCareerStore.Open(path)) store.Save(c);
            // The using block has already closed the store, so ScrubOffers can open the file; it
            // strips the offers that IND must not see from the saved copy.
            StaffOnline.ScrubOffers(path, ind);
            var copy = SqliteCareerStore.Load(path);
            // The loaded store is disposed so the file is not held open when it is deleted.
            copy.Store.Dispose();
            Assert.Single(copy.League.Staff!.Gm(ind).Offers);
            Assert.Empty(copy.League.Staff!.Gm(mtz).Offers);
        }
        finally
        {
            // Pooled connections can keep the database open, so the pools are cleared before the
            // files are deleted; File.Delete does not throw on a missing file.
            SqliteConnection.ClearAllPools();
            foreach (var f in new[] { path, path + "-wal", path + "-shm" }) File.Delete(f);
        }
    }
}
