using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Trade;
using Alnora.Game.Screens;
using Godot;

namespace Alnora.Game.Online;

/// <summary>
/// Datos fijos para validar las pantallas online sin red (`--online-mock`): lobby con ligas,
/// invitaciones y amigos, y una carrera online preparada para distintas fases.
/// </summary>
public static class OnlineMock
{
    private static readonly Guid Me = Guid.Parse("00000000-0000-0000-0000-00000000000a");

    private static Guid U(int n) => Guid.Parse($"00000000-0000-0000-0000-{n:D12}");

    public static void Show(Main main, string what, string role, string screen, string f2 = "", string f3 = "")
    {
        OnlineLeague.MockUser = Me;

        if (what == "lobby")
        {
            main.ShowOnlineMock(Lobby());
            return;
        }

        // Carrera online con seis mesas humanas; el comisionado depende del rol.
        var c = Career.New("Liga de los socios", "SSP", GameState.CurrentSeasonYear(), seed: 2026UL);
        c.State.Online = true;
        int Id(string ab) => c.League.Teams.First(t => t.Abbr == ab).Id;
        var members = new (string team, string user, Guid id, bool online, bool ready)[]
        {
            ("SSP", "director_gallo", Me, true, true),
            ("IND", "guajiro27", U(2), true, true),
            ("SCU", "la_avispa", U(3), true, false),
            ("VCL", "naranjero", U(4), false, true),
            ("PRI", "vueltabajo", U(5), false, false), // desconectada
            ("HOL", "cachorro_hlg", U(6), true, true),
        };
        // Declared here but only assigned further down. Member captures it, and C# requires it to
        // be assigned before Member is first called. Line 68 must therefore stay above the Select
        // that builds memDtos.
        Guid comId;
        MemberDto Member((string team, string user, Guid id, bool online, bool ready) h) => new(
            h.id, h.user, h.team, h.id == comId, h.ready, h.online, c.IssuesOf(Id(h.team)));
        // Humans are registered before StartSeason, so the season starts with all six tables under
        // human control.
        foreach (var h in members) c.AddHuman(Id(h.team));
        // The commissioner team has to agree with comId below. "dir" gives IND, whose user is
        // U(2). Any other role gives SSP, whose user is Me.
        c.State.CommissionerTeamId = Id(role == "dir" ? "IND" : "SSP");
        c.StartSeason();
        // An F3 stage replaces the default 60-day setup. PrepareF3 drives the career to its own
        // phase instead.
        if (f3.Length > 0)
        {
            PrepareF3(c, f3, Id);   // ver PrepareF3
        }
        else
        {
            // 60 jornadas jugadas y los LI de SCU con contrato por vencer.
            c.SimJornadas(60);
            // ToList copies the query so the Status changes are not made while the roster is still
            // being enumerated.
            foreach (var exp in c.League.ActiveRoster(Id("SCU")).Where(p => p.Position == Position.LF).ToList())
                exp.Contract.Years = 1;
        }
        comId = role == "dir" ? U(2) : Me;
        var memDtos = members.Select(Member).ToList();
        // A fresh league code is made on every run, so nothing may depend on it being stable
        // between runs.
        var code = Guid.NewGuid();
        var detail = new LeagueDetail(
            code, "Liga de los socios", "R4T9WB", comId, 42,
            c.State.Phase.ToString(), c.State.Jornada,
            memDtos,
            c.League.Teams.Where(t => !c.IsHuman(t.Id)).Select(t => t.Abbr).ToList(),
            new List<string> { "matancero" });
        var league = OnlineLeague.Mock(c, detail, Id("SSP"));
        // F2: invitación y partidas en vivo simuladas, sin red.
        if (f2.Length > 0) MockF2(c, league, f2, Id);
        // «turno» / «ausente»: reloj del draft en vivo sobre la mesa en turno
        // (42 s para «turno», casi agotado para «ausente»).
        if (f3 == "turn" || f3 == "absent")
            if (c.State.Draft is { Done: false } dr)
            {
                // This assumes an unfinished draft always has a team on the clock. A null here
                // throws.
                int tid = dr.OnTheClock!.Value;
                // If no human owns the team on the clock, this returns the default tuple and
                // m.user is null.
                var m = members.FirstOrDefault(h => Id(h.team) == tid);
                league.MockDraftClock(new DraftClockDto(
                    dr.Picks.Count + 1, tid, c.League.Team(tid).Abbr,
                    f3 == "turn" ? 42 : 0.3, f3 == "turn", m.user));
            }
        main.ShowShell();
        if (screen.Length > 0)
        {
            var shell = main.GetChildren().OfType<Shell>().FirstOrDefault();
            if (shell is not null)
            {
                shell.Navigate(screen);
                // Mesa de traspaso con contraparte real: tercer jugador de campo de menor nivel de IND.
                if (f3 == "trade")
                {
                    // Picks the lowest-rated position player of SSP. First throws if no position
                    // player is on the roster.
                    var sso = c.League.ActiveRoster(Id("SSP")).Where(p => !p.IsPitcher).OrderBy(p => p.Overall).First();
                    // Skip(2) takes the third-lowest of IND, so the roster needs at least three
                    // non-pitchers.
                    var comp = c.League.ActiveRoster(Id("IND")).Where(p => !p.IsPitcher).OrderBy(p => p.Overall).Skip(2).First();
                    // The counterpart table is opened first and SSP's own table second.
                    shell.OpenTrade(Id("IND"), comp.Id);
                    shell.OpenTrade(Id("SSP"), sso.Id);
                }
                if (f3 == "offer") // bandeja abierta con una oferta real: la de PRI a SSP
                    Callable.From(() => FindChild<TradeScreen>(shell)?.DebugOpenOffers()).CallDeferred();
            }
        }
    }

    /// <summary>
    /// Depth-first, pre-order search. It returns the first T met, so a shallower or earlier sibling
    /// wins over a deeper one.
    /// </summary>
    private static T? FindChild<T>(Node n) where T : Node
    {
        foreach (var ch in n.GetChildren())
        {
            if (ch is T hit) return hit;
            if (FindChild<T>(ch) is { } deep) return deep;
        }
        return null;
    }

    /// <summary>Deja la carrera lista para una prueba F3: «draft»/«turn»/«absent» llegan al draft
    /// del receso y adelantan picks; «offer»/«veto» simulan 10 jornadas y plantan traspasos.</summary>
    private static void PrepareF3(Career c, string f3, Func<string, int> id)
    {
        // LI players are excluded, so trades never pick the players whose contracts line 65 marks
        // as expiring.
        Player Low(int t) => c.League.ActiveRoster(t).Where(p => !p.IsPitcher && p.Position != Position.LF)
            .OrderBy(p => p.Overall).First();
        int sso = id("SSP"), ind = id("IND"), scu = id("SCU"), pri = id("PRI"), hol = id("HOL");
        if (f3 == "draft" || f3 == "turn" || f3 == "absent")
        {
            // Two phase ends followed by the offseason bring the career to the draft. Without them
            // State.Draft is still null and the next line throws.
            c.SimToPhaseEnd();
            c.SimToPhaseEnd();
            c.ProcessOffseason();
            var dm = c.State.Draft!;
            // 5 picks automáticos; «turn» sigue hasta el turno de SSP, «absent» hasta el de PRI.
            for (int i = 0; i < 5; i++) c.DraftAutoPick();
            // For "draft", stopAt is -1 and the loop below is skipped, so only the 5 fixed picks
            // are made.
            int stopAt = f3 == "turn" ? sso : f3 == "absent" ? pri : -1;
            // The 48-pick cap ends the loop even if the target team never comes on the clock.
            for (int g = 0; stopAt > 0 && g < 48 && !dm.Done && dm.OnTheClock != stopAt; g++)
                c.DraftAutoPick();
            return;
        }
        // offer / veto: 10 jornadas de temporada regular.
        c.SimJornadas(10);
        if (f3 == "offer")
        {
            // Oferta de PRI al SSP del comisionado.
            HumanTrades.Propose(c, pri, sso, new() { TradePiece.Of(Low(pri)) }, new() { TradePiece.Of(Low(sso)) });
        }
        if (f3 == "veto")
        {
            // IND ofrece un jugador a SCU por otro más una selección; SCU acepta.
            HumanTrades.Propose(c, ind, scu, new() { TradePiece.Of(Low(ind)) },
                new() { TradePiece.Of(Low(scu)), TradePiece.Pick(Trades.PickYears(c.State)[0], 2, scu) });
            // This takes the offer at index 0 to be the one just proposed. The same holds for line
            // 157, so it depends on the order of Offers.
            HumanTrades.Respond(c, scu, c.State.Trades.Offers[0].Id, accept: true);
            // Canje entre SSP y HOL; HOL acepta.
            HumanTrades.Propose(c, sso, hol, new() { TradePiece.Of(Low(sso)) }, new() { TradePiece.Of(Low(hol)) });
            HumanTrades.Respond(c, hol, c.State.Trades.Offers[0].Id, accept: true);
        }
    }

    /// <summary>Invitaciones y partidas en vivo simuladas: «sent» es la invitación enviada por SSP
    /// a su rival del día, «live» pone partidas en juego y «invite» recibe una invitación del rival
    /// por la misma ruta que el push.</summary>
    private static void MockF2(Career c, OnlineLeague league, string f2, Func<string, int> id)
    {
        int sso = id("SSP");
        var g = c.UserGameToday();
        // With no game today the rival defaults to PRI, and no game ids are sent (0 is used).
        string rival = g is null ? "PRI" : c.League.Team(g.HomeId == sso ? g.AwayId : g.HomeId).Abbr;
        // The rival has to be human for an invitation between two tables to make sense.
        if (g is not null && !c.IsHuman(id(rival))) c.AddHuman(id(rival));
        var me = g is null ? null : new TodayGameDto(g.Id, g.Jornada,
            c.League.Team(g.HomeId).Abbr, c.League.Team(g.AwayId).Abbr, rival, RivalHuman: true,
            RivalDirector: "vueltabajo", RivalOnline: true, LiveId: null, Played: false);
        var live = new List<LiveGameDto>();
        GameInviteDto? invite = null;
        switch (f2)
        {
            case "sent":
                invite = new GameInviteDto(Guid.NewGuid(), league.Id, g?.Id ?? 0,
                    "director_gallo", "SSP", rival, c.State.Jornada, Seconds: 52);
                break;
            case "live":
                live.Add(new LiveGameDto(Guid.NewGuid(), 1, "HOL", "IND", 2, 3, 5, false, "vivo"));
                if (g is not null) // Mi partido ya en juego
                {
                    live.Add(new LiveGameDto(Guid.NewGuid(), g.Id,
                        c.League.Team(g.HomeId).Abbr, c.League.Team(g.AwayId).Abbr,
                        1, 1, 3, true, "pausa"));
                    // live[^1] is the game added just above. It links the day's game to its live
                    // entry.
                    me = me! with { LiveId = live[^1].Id };
                }
                break;
            // The invitation enters through OnlineClient after the screen is built, the same way a
            // pushed message arrives.
            case "invite": // llega diferida, como el push
                Callable.From(() => OnlineClient.MockInvite(new GameInviteDto(Guid.NewGuid(), league.Id,
                    g?.Id ?? 0, "vueltabajo", rival, "SSP", c.State.Jornada, Seconds: 47))).CallDeferred();
                break;
        }
        league.MockLive(live, me, invite);
    }

    /// <summary>«--online-open»: reanuda la sesión guardada, abre la primera liga de la cuenta
    /// y entra a su hub (o a la pantalla pedida).</summary>
    public static async Task OpenFirst(Main main, string screen)
    {
        // Each failure logs an error and stops before any screen is shown.
        if (!await OnlineClient.Resume()) { GD.PushError("--online-open: no hay sesión guardada"); return; }
        var ls = await OnlineClient.Leagues();
        if (ls.Count == 0) { GD.PushError("--online-open: la cuenta no tiene ligas"); return; }
        // Only the first league the account returns is opened.
        await OnlineLeague.Open(ls[0].Id);
        main.ShowShell();
        if (screen.Length > 0)
        {
            var shell = main.GetChildren().OfType<Shell>().FirstOrDefault();
            shell?.Navigate(screen);
        }
    }

    /// <summary>
    /// The lobby data does not come from a career. Its member lists repeat the users of Show by
    /// hand, so edits must be made in both places.
    /// </summary>
    private static OnlineScreen.MockData Lobby()
    {
        MemberDto M(Guid id, string user, string team, bool com, bool ready, bool online) =>
            new(id, user, team, com, ready, online, new List<string>());

        var friends = new FriendsResponse(
            Friends: new List<FriendDto>
            {
                new FriendDto(U(2), "guajiro27", true),
                new FriendDto(U(6), "cachorro_hlg", true),
                new FriendDto(U(3), "la_avispa", true),
                new FriendDto(U(7), "tunero", true),
                new FriendDto(U(4), "naranjero", false),
            },
            Incoming: new List<FriendRequestDto> { new FriendRequestDto(Guid.NewGuid(), U(8), "elzurdo") },
            Outgoing: new List<FriendRequestDto> { new FriendRequestDto(Guid.NewGuid(), U(9), "matancero") });

        var leagueA = Guid.NewGuid();
        var leagueB = Guid.NewGuid();
        var leagues = new List<LeagueSummary>
        {
            new LeagueSummary(leagueA, "Liga de los socios", "SSP", Commissioner: true,
                Phase: "Regular", Jornada: 61, Humans: 6, Ready: 4, Version: 42),
            new LeagueSummary(leagueB, "Copa del barrio", "CAV", Commissioner: false,
                Phase: "Draft", Jornada: 0, Humans: 3, Ready: 1, Version: 17),
        };

        var mine = new Dictionary<Guid, List<MemberDto>>
        {
            [leagueA] = new()
            {
                M(Me, "director_gallo", "SSP", true, true, true),
                M(U(2), "guajiro27", "IND", false, true, true),
                M(U(3), "la_avispa", "SCU", false, false, true),
                M(U(4), "naranjero", "VCL", false, true, false),
                M(U(5), "vueltabajo", "PRI", false, false, false),
                M(U(6), "cachorro_hlg", "HOL", false, true, true),
            },
            [leagueB] = new()
            {
                M(Me, "director_gallo", "CAV", false, false, true),
                M(U(7), "tunero", "LTU", true, true, true),
                M(U(4), "naranjero", "VCL", false, false, false),
            },
        };

        var invites = new List<InviteDto>
        {
            new(Guid.NewGuid(), Guid.NewGuid(), "La Peña de Holguín", "cachorro_hlg",
                Humans: 4, Phase: "Regular", Jornada: 12,
                FreeTeams: new List<string> { "PRI", "ART", "MAY", "IJV", "CFG", "CAV", "CMG", "LTU", "GRA", "GTM", "MTZ", "VCL" }),
        };

        return new OnlineScreen.MockData("director_gallo", leagues, friends, invites, mine);
    }
}
