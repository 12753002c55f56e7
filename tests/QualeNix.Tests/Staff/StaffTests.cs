/*
 * Runs against one shared fixture that has already been played into the offseason. The season-goal
 * test only reads the fixture's own career. Every other test loads a private copy from the save,
 * so buying, firing, offering and closing the receso never leak between tests. The tests cover
 * goal judging and points, the save round-trip of staff and GMs, purchase rules in the perk tree,
 * firing, renewals, offers to free agents, and closing the receso.
 */
using Microsoft.Data.Sqlite;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;
using QualeNix.Staff;
using Xunit;

namespace QualeNix.Tests.Staff;

/// <summary>
/// El cuerpo técnico en el receso: las metas que se juzgan al cerrar la temporada, el árbol que
/// se compra con sus puntos, despidos, renovaciones, ofertas al mercado y el cierre del receso.
/// </summary>
public sealed class StaffTests(StaffFixture f) : IClassFixture<StaffFixture>
{
    /// <summary>
    /// Contract lengths tried one at a time in the renewal test; all of them lie inside the 1 to 3
    /// range that Extend accepts.
    /// </summary>
    static readonly int[] Years = [1, 2, 3];

    [Fact]
    public void Season_goals_are_judged_at_the_seasons_end_and_pay_points()
    {
        var c = f.C;
        var staff = c.League.Staff!;
        var standings = c.AllStandings();
        int champion = c.State.ChampionId!.Value;
        Assert.Equal(SeasonPhase.Offseason, c.State.Phase);
        foreach (var t in c.League.Teams)
        {
            var gm = staff.Gm(t.Id);
            // This is the same list instance captured before the season, so judging is expected to
            // fill in the existing goals rather than replace the list.
            Assert.Same(f.GoalsAtStart[t.Id], gm.Goals);
            Assert.Equal(3, gm.Goals.Count);
            foreach (var g in gm.Goals)
            {
                Assert.Equal(f.Season, g.Season);
                Assert.NotEqual(GoalResult.Pending, g.Result);
                // Points per result: Superada pays 2, Cumplida pays 1, and anything else pays 0.
                Assert.Equal(g.Result switch { GoalResult.Superada => 2, GoalResult.Cumplida => 1, _ => 0 }, g.Points);
                Assert.Equal((g.Result, g.Reached), SeasonGoals.Progress(c, g));
                if (g.Kind == GoalKind.Wins) Assert.Equal(standings.First(r => r.Team.Id == t.Id).W, g.Reached);
                // The champion is expected to reach 3 on both playoff goals and to surpass them.
                if (g.Kind is GoalKind.Playoffs or GoalKind.Final && t.Id == champion)
                    Assert.Equal((3, GoalResult.Superada), (g.Reached, g.Result));
                // A team that played in no series reaches 0 and fails its playoff goals.
                if (g.Kind is GoalKind.Playoffs or GoalKind.Final && !c.State.Series.Any(s => s.Involves(t.Id)))
                    Assert.Equal((0, GoalResult.Fallada), (g.Reached, g.Result));
            }
            // GM points equal the starting points plus the goal points, so 4 plus 2, 1 and 0 gives
            // 7.
            Assert.Equal(f.PointsAtStart[t.Id] + gm.Goals.Sum(g => g.Points), gm.Points);
        }
        Assert.Contains(c.NewsFor(c.State.UserTeamId), n => n.Title == "Metas de la temporada");
    }

    [Fact]
    public void The_staff_and_a_bought_node_come_back_from_the_save()
    {
        // Load leaves the copy with no store, so the save below has to open its own store on a new
        // file.
        var c = f.Load();
        int me = c.State.UserTeamId;
        var m = c.League.Staff!.Of(me).First(x => !x.Expiring);
        // One point is enough for exactly one node, as the zero left after the purchase shows.
        c.League.Staff.Gm(me).Points = 1;
        Assert.True(StaffSystem.BuyNode(c, me, m.Id, StaffTree.DefaultNext(m)).Ok);
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"alnora-staff-{Guid.NewGuid():N}.db");
        try
        {
            // The using block disposes the writer before the file is read back.
            using (var store = SqliteCareerStore.Open(path)) store.Save(c);
            var back = SqliteCareerStore.Load(path);
            back.Store.Dispose();
            var (was, now) = (c.League.Staff, back.League.Staff!);
            Assert.Equal(was.NextId, now.NextId);
            // Path and PaidBy are joined into strings so the tuples compare by their contents.
            Assert.Equal(was.Members.Select(x => (x.Id, x.FullName, x.Role, x.Perk, x.TeamId, x.ContractSeasons, string.Join(",", x.Path), string.Join(",", x.PaidBy))),
                now.Members.Select(x => (x.Id, x.FullName, x.Role, x.Perk, x.TeamId, x.ContractSeasons, string.Join(",", x.Path), string.Join(",", x.PaidBy))));
            foreach (var (id, gm) in was.Gms)
            {
                Assert.Equal(gm.Points, now.Gm(id).Points);
                Assert.Equal(gm.Goals.Select(g => (g.Kind, g.Title, g.Result, g.Reached, g.Points)),
                    now.Gm(id).Goals.Select(g => (g.Kind, g.Title, g.Result, g.Reached, g.Points)));
            }
        }
        finally
        {
            // Pooled SQLite connections keep the file open; clearing them lets the database and
            // its -wal and -shm files be deleted.
            SqliteConnection.ClearAllPools();
            foreach (var x in new[] { path, path + "-wal", path + "-shm" })
                if (File.Exists(x)) File.Delete(x);
        }
    }

    [Fact]
    public void A_tree_node_is_bought_with_the_gms_points_and_closes_the_other_side()
    {
        var c = f.Load();
        int me = c.State.UserTeamId;
        var s = c.League.Staff!;
        var gm = s.Gm(me);
        var m = s.Of(me).OrderBy(x => x.Id).First(x => !x.Expiring);
        var node = StaffTree.DefaultNext(m);
        // The sibling node one tier up that the default choice does not take.
        var other = StaffTree.At(m.Role, m.Tier + 1).First(d => d.Id != node).Id;
        // A tier-2 node of another role: Director if the member is a Scout, otherwise Scout.
        var foreign = StaffTree.At(m.Role == StaffRole.Scout ? StaffRole.Director : StaffRole.Scout, 2)[0].Id;
        var mods = s.Mods(me);

        // With no points, the points message comes back; with one point, the role and team checks
        // are reported instead.
        gm.Points = 0;
        Assert.Equal("No tienes puntos suficientes.", StaffSystem.CannotBuy(c, me, m.Id, node));
        gm.Points = 1;
        Assert.Equal("Esa casilla no es de su rol.", StaffSystem.CannotBuy(c, me, m.Id, foreign));
        Assert.Equal("No trabaja en tu equipo.", StaffSystem.CannotBuy(c, me, s.FreeAgents.First().Id, node));
        Assert.True(StaffSystem.BuyNode(c, me, m.Id, node).Ok);
        Assert.True(m.Has(node));
        // After the purchase the member is at tier 2 with one tree point, the GM's only point is
        // spent, and one tier is paid by this team.
        Assert.Equal((2, 1, 0, 1), (m.Tier, m.TreePoints, gm.Points, m.PaidTiers(me)));
        // The team's mods are a new object after the purchase, and StaffEffects matches a fresh
        // build.
        Assert.NotSame(mods, s.Mods(me));
        Assert.Equal(StaffMods.Build(s.Of(me)).Rookies, StaffEffects.For(c.League, me).Rookies);

        gm.Points = 1;
        // Even with a point restored, the other node of the same tier is refused.
        Assert.Equal("Ese lado se cerró.", StaffSystem.CannotBuy(c, me, m.Id, other));
        Assert.Equal("Ya la tiene.", StaffSystem.CannotBuy(c, me, m.Id, node));

        // A new career built with the same arguments is still before the offseason, so the phase
        // message comes back even for a member id taken from another career.
        var fresh = Career.New("pretemporada", "SCU", 2024, 11UL);
        Assert.False(StaffSystem.Step(fresh, fresh.State.UserTeamId).Open);
        Assert.Equal("El staff solo cambia en el receso.", StaffSystem.CannotBuy(fresh, fresh.State.UserTeamId, m.Id, node));
    }

    [Fact]
    public void A_fired_staffer_hurts_morale_and_will_not_come_back_this_receso()
    {
        var c = f.Load();
        int me = c.State.UserTeamId;
        var s = c.League.Staff!;
        var m = s.Of(me).OrderBy(x => x.Id).First(x => !x.Expiring);
        var morale = c.League.Players.Values.Where(p => p.TeamId == me && p.Status <= PlayerStatus.Cantera)
            .ToDictionary(p => p.Id, p => p.Morale);

        Assert.True(StaffSystem.Fire(c, me, m.Id).Ok);
        Assert.True(m.Free);
        Assert.Equal((me, me), (m.FiredBy, m.LeftTeamId));
        Assert.Null(s.Holder(me, m.Role));
        // Each player loses 6 morale, clamped to 0..100, so 4 becomes 0.
        Assert.All(morale, kv => Assert.Equal(Math.Clamp(kv.Value - 6, 0, 100), c.League.Player(kv.Key).Morale, 6));
        // Fit is 0 for the team that fired him, and that team's offers are refused.
        Assert.Equal(0, StaffSystem.Fit(c, m, me, 3));
        Assert.Equal($"A {m.FullName} no le interesa.", StaffSystem.MakeOffer(c, me, m.Id, 3).Error);
        Assert.Equal("No trabaja en tu equipo.", StaffSystem.Fire(c, me, m.Id).Error);

        // Closing the receso fills the empty role with someone else and clears FiredBy.
        StaffSystem.CloseReceso(c);
        Assert.NotNull(s.Holder(me, m.Role));
        Assert.NotEqual(me, m.TeamId);
        Assert.Null(m.FiredBy);
    }

    [Fact]
    public void An_expiring_staffer_renews_only_when_hot_and_otherwise_goes_to_the_market()
    {
        var c = f.Load();
        int me = c.State.UserTeamId;
        var s = c.League.Staff!;
        var settled = s.Of(me).First(x => !x.Expiring);
        Assert.Equal("Su contrato no termina en este receso.", StaffSystem.ExtendOpinion(c, me, settled.Id, 2).Error);
        var exp = s.Of(me).First(x => x.Expiring);
        Assert.Equal("El contrato es de 1 a 3 temporadas.", StaffSystem.Extend(c, me, exp.Id, 4).Error);

        // Each length gets its own copy, because a failed renewal sends the member to the market
        // and a successful one changes his contract.
        foreach (int years in Years)
        {
            var copy = f.Load();
            var m = copy.League.Staff!.Get(exp.Id)!;
            var band = StaffSystem.ExtendOpinion(copy, me, m.Id, years).Band;
            var r = StaffSystem.Extend(copy, me, m.Id, years);
            Assert.Equal(band, r.Band);
            // Extend is expected to succeed only on a Caliente band; otherwise TeamId becomes 0.
            Assert.Equal(band == TradeInterest.Caliente, r.Ok);
            if (r.Ok) Assert.Equal((me, years), (m.TeamId, m.ContractSeasons));
            else Assert.Equal(($"{m.FullName} no renueva: se va al mercado.", 0), (r.Error, m.TeamId));
        }
    }

    [Fact]
    public void Offers_go_to_interested_free_agents_for_an_open_seat_and_the_receso_fills_every_seat()
    {
        var c = f.Load();
        int me = c.State.UserTeamId;
        var s = c.League.Staff!;
        var gm = s.Gm(me);
        var seat = s.Of(me).First(x => x.Expiring).Role;
        var taken = s.Of(me).First(x => !x.Expiring).Role;
        // A filled role answers any free agent of that role with a "Ya tienes" error.
        Assert.StartsWith($"Ya tienes {StaffPerks.RoleName(taken)}", StaffSystem.Opinion(c, me, s.FreeAgents.First(x => x.Role == taken).Id, 2).Error);

        // Free agents for the expiring seat whose opinion of a 3-season offer is Interesado or
        // higher in enum order.
        var keen = s.FreeAgents.Where(x => x.Role == seat)
            .Where(x => StaffSystem.Opinion(c, me, x.Id, 3).Band >= TradeInterest.Interesado).ToList();
        // There must be more candidates than the cap, so the last one can hit the limit.
        Assert.True(keen.Count > StaffSystem.MaxOffersPerRole);
        foreach (var x in keen.Take(StaffSystem.MaxOffersPerRole)) Assert.True(StaffSystem.MakeOffer(c, me, x.Id, 3).Ok);
        // A second offer to the same person replaces the first: the count stays at the cap and the
        // years become 2.
        Assert.True(StaffSystem.MakeOffer(c, me, keen[0].Id, 2).Ok);
        Assert.Equal(StaffSystem.MaxOffersPerRole, gm.Offers.Count);
        Assert.Equal(2, gm.Offers.Single(o => o.StaffId == keen[0].Id).Years);
        Assert.Equal($"Ya tienes {StaffSystem.MaxOffersPerRole} ofertas para {StaffPerks.RoleName(seat)}.",
            StaffSystem.MakeOffer(c, me, keen[^1].Id, 3).Error);

        Assert.True(StaffSystem.WithdrawOffer(c, me, keen[0].Id).Ok);
        Assert.Equal("No tienes oferta por él.", StaffSystem.WithdrawOffer(c, me, keen[0].Id).Error);
        Assert.Equal(StaffSystem.MaxOffersPerRole - 1, gm.Offers.Count);

        StaffSystem.CloseReceso(c);
        // Every team ends with one member per role, so its sorted roles equal all StaffRole
        // values.
        Assert.All(c.League.Teams, t => Assert.Equal(Enum.GetValues<StaffRole>(), s.Of(t.Id).Select(x => x.Role).Order()));
        Assert.All(s.Gms.Values, g => Assert.Empty(g.Offers));
        Assert.All(s.Of(me), x => Assert.False(x.Expiring));
        // New goals are set for the next season, and the judged ones are kept in LastGoals.
        Assert.Equal(f.Season + 1, gm.Goals[0].Season);
        Assert.Equal(f.Season, gm.LastGoals[0].Season);
        Assert.Contains(c.NewsFor(me), n => n.Title == "Cierra el receso del staff");
    }
}
