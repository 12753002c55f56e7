/*
 * Exercises trades on fresh careers. It covers proposals the AI judges by interest band and rule
 * checks, and AI offers to the user that are accepted, rejected or left to expire. It also covers
 * trades between two human GMs, which swap players at once but stay locked until the commissioner
 * vetoes them. Each test builds its own career, so no state crosses between tests.
 */
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Trade;
using QualeNix.Util;
using Xunit;

namespace QualeNix.Tests.Trade;

/// <summary>La mesa de Cambios: propuestas a la IA, ofertas de la IA y cambios entre GMs con veto.</summary>
public sealed class TradeTests
{
    /// <summary>
    /// Every test starts from a new career built with the same arguments.
    /// </summary>
    static Career New() => Career.New("cambios", "IND", 2024, 7UL);

    static List<TradePiece> Of(params Player[] ps) => ps.Select(TradePiece.Of).ToList();

    /// <summary>
    /// Non-pitchers on the active roster, excluding catchers.
    /// </summary>
    static IEnumerable<Player> Hitters(Career c, int team) =>
        c.League.ActiveRoster(team).Where(p => !p.IsPitcher && p.Position != Position.C);

    [Fact]
    public void A_trade_the_ai_likes_is_made_and_a_poor_or_blocked_one_is_refused()
    {
        var c = New();
        int me = c.State.UserTeamId, rival = c.League.Teams.First(t => t.Id != me).Id;
        var star = Hitters(c, me).OrderByDescending(p => p.Overall).First();
        var mine = Hitters(c, me).OrderBy(p => p.Overall).ToList();
        var theirStar = Hitters(c, rival).OrderByDescending(p => p.Overall).First();
        var junk = Hitters(c, rival).OrderBy(p => p.Overall).First();

        // Nothing picked, or nothing asked for: no offer to propose yet.
        Assert.False(Trades.Evaluate(c, rival, Of(), Of()).CanPropose);
        // Giving players without asking for anything in return is also not proposable.
        Assert.False(Trades.Evaluate(c, rival, Of(mine[0]), Of()).CanPropose);

        // The weakest hitter offered for the rival's best is judged Frio, and nothing moves.
        var (ok, eval, _) = c.ProposeTrade(rival, Of(mine[0]), Of(theirStar));
        Assert.False(ok);
        Assert.Equal(TradeInterest.Frio, eval.Band);
        Assert.Equal(rival, theirStar.TeamId);

        // Generous, but over the limit of pieces: the check blocks what the band would accept.
        (ok, eval, _) = c.ProposeTrade(rival, Of(star, mine[0], mine[1], mine[2]), Of(junk));
        Assert.False(ok);
        Assert.Equal(TradeInterest.Caliente, eval.Band);
        Assert.Contains($"Máximo {Trades.MaxPieces} piezas por lado.", eval.Check.Errors);

        // Stores a rivalry scored 80 under the pair's key, with the lower id as A; the check then
        // blocks trades between the two teams.
        c.State.Rivalries[Rivalries.Key(me, rival)] = new RivalryPair { A = Math.Min(me, rival), B = Math.Max(me, rival), Score = 80 };
        (ok, eval, _) = c.ProposeTrade(rival, Of(star), Of(junk));
        Assert.False(ok);
        Assert.Contains(eval.Check.Errors, e => e.StartsWith("Con un clásico no hay cambios"));
        // Cleared so the next, identical proposal is judged without the rivalry.
        c.State.Rivalries.Clear();

        (ok, eval, _) = c.ProposeTrade(rival, Of(star), Of(junk));
        // Accepted: star and junk change teams at once.
        Assert.True(ok);
        Assert.Equal(TradeInterest.Caliente, eval.Band);
        Assert.Equal(rival, star.TeamId);
        Assert.Equal(me, junk.TeamId);
        // The star now belongs to the rival, so offering him again fails the ownership check.
        Assert.Contains("Una de las piezas ya no es de quien la ofrece.", Trades.Evaluate(c, rival, Of(star), Of(theirStar)).Check.Errors);
    }

    [Fact]
    public void An_ai_offer_is_accepted_or_rejected_and_one_left_unfulfillable_expires()
    {
        var c = New();
        int me = c.State.UserTeamId;
        // Fewer than the 40 the list keeps, so none is trimmed away.
        var offers = new List<TradeOffer>();
        // Seeds 1 to 399 are tried until 30 offers exist; a seed may yield no offer.
        for (ulong i = 1; offers.Count < 30 && i < 400; i++)
            if (Trades.OfferToUser(c, new Rng(i)) is { } o) offers.Add(o);
        var a = offers[0];
        // Two offers share a piece when any key appears in both.
        bool Shares(TradeOffer x, TradeOffer y) => x.Give.Concat(x.Get).Any(p => y.Give.Concat(y.Get).Any(q => q.Key == p.Key));
        // b shares nothing with a, so accepting a cannot affect it.
        var b = offers.First(o => o != a && !Shares(o, a));
        // stale asks for a piece that a also asks for, so once a is accepted it is expected to be
        // Caducada.
        var stale = offers.First(o => o != a && a.Get.Any(p => o.Get.Any(q => q.Key == p.Key)));
        Assert.Contains(c.NewsFor(me), n => n.Title == "Oferta de " + c.League.Team(a.FromTeamId).Province);

        // Null means the offer was accepted without error, and a's pieces swap teams.
        Assert.Null(c.AcceptOffer(a.Id));
        Assert.Equal(OfferStatus.Aceptada, a.Status);
        Assert.All(a.Get.Where(x => x.IsPlayer), x => Assert.Equal(a.FromTeamId, c.League.Player(x.PlayerId).TeamId));
        Assert.All(a.Give.Where(x => x.IsPlayer), x => Assert.Equal(me, c.League.Player(x.PlayerId).TeamId));
        Assert.Equal(OfferStatus.Caducada, stale.Status);

        c.RejectOffer(b.Id);
        Assert.Equal(OfferStatus.Rechazada, b.Status);
        Assert.All(b.Get.Where(x => x.IsPlayer), x => Assert.Equal(me, c.League.Player(x.PlayerId).TeamId));
        // Rejected and accepted offers both read as no longer available.
        Assert.Equal("La oferta ya no está disponible.", c.AcceptOffer(b.Id));
        Assert.Equal("La oferta ya no está disponible.", c.AcceptOffer(a.Id));
        Assert.DoesNotContain(c.OpenOffers, o => o.Id == a.Id || o.Id == b.Id || o.Id == stale.Id);
    }

    [Fact]
    public void A_trade_between_gms_locks_its_pieces_until_the_commissioner_vetoes_it()
    {
        var c = New();
        var ids = c.League.Teams.Select(t => t.Id).Where(t => t != c.State.UserTeamId).ToList();
        // b and boss are made human and boss becomes commissioner, while ai stays computer-run.
        int a = c.State.UserTeamId, b = ids[0], boss = ids[1], ai = ids[2];
        c.AddHuman(b);
        c.AddHuman(boss);
        c.State.CommissionerTeamId = boss;
        // A Líder if there is one: losing him costs his old teammates morale, which the veto gives back.
        var pa = Hitters(c, a).OrderByDescending(p => p.Personality == Personality.Lider).ThenBy(p => p.Id).First();
        var pb = Hitters(c, b).OrderBy(p => p.Id).First();
        var mate = c.League.ActiveRoster(a).First(p => p.Id != pa.Id);
        var moraleMate = mate.Morale;

        Assert.Equal("Las ofertas entre GMs son entre dos equipos humanos.", HumanTrades.Propose(c, a, ai, Of(pa), Of(pb)));
        Assert.Null(HumanTrades.Propose(c, a, b, Of(pa), Of(pb)));
        var offer = c.State.Trades.Offers.First(o => o.FromTeamId == a && o.ToTeamId == b);
        Assert.Equal(OfferStatus.Nueva, offer.Status);
        Assert.True(HumanTrades.IsHumanOffer(c, offer));
        // The proposer cannot answer his own offer.
        Assert.Equal("La oferta ya no está disponible.", HumanTrades.Respond(c, a, offer.Id, true));

        // Accepting swaps the players at once, and they then stay locked.
        Assert.Null(HumanTrades.Respond(c, b, offer.Id, true));
        Assert.Equal(OfferStatus.Aceptada, offer.Status);
        Assert.Equal(b, pa.TeamId);
        Assert.Equal(a, pb.TeamId);
        Assert.True(HumanTrades.Locked(c, TradePiece.Of(pa)));
        // A locked player cannot be released.
        Assert.StartsWith("Está en un cambio que el comisionado aún puede vetar", c.Release(pb.Id));
        Assert.Contains("Una de las piezas está en un cambio que el comisionado aún puede vetar.",
            Trades.Check(c, b, a, Of(pa), Of(Hitters(c, a).First(p => p.Id != pb.Id))).Errors);

        // Only the commissioner's team may veto.
        Assert.Equal("Solo el comisionado puede vetar un cambio.", HumanTrades.Veto(c, a, offer.Id));
        // The veto returns both players and restores the teammate's morale.
        Assert.Null(HumanTrades.Veto(c, boss, offer.Id));
        Assert.Equal(a, pa.TeamId);
        Assert.Equal(b, pb.TeamId);
        Assert.Equal(moraleMate, mate.Morale, 6);
        Assert.Equal(OfferStatus.Vetada, offer.Status);
        Assert.False(HumanTrades.Locked(c, TradePiece.Of(pa)));
        // A vetoed trade cannot be vetoed again.
        Assert.Equal("Ese cambio ya no se puede vetar.", HumanTrades.Veto(c, boss, offer.Id));
        Assert.Contains(c.NewsFor(b), n => n.Title.StartsWith("Cambio vetado"));
    }

    [Fact]
    public void A_gm_offer_can_be_rejected_or_withdrawn_and_a_commissioner_party_trade_has_no_veto()
    {
        var c = New();
        var ids = c.League.Teams.Select(t => t.Id).Where(t => t != c.State.UserTeamId).ToList();
        int a = c.State.UserTeamId, b = ids[0];
        c.AddHuman(b);
        // Team a is both commissioner and a party, so its trades get no veto.
        c.State.CommissionerTeamId = a;
        var pa = Hitters(c, a).OrderBy(p => p.Id).ToList();
        var pb = Hitters(c, b).OrderBy(p => p.Id).ToList();

        Assert.Null(HumanTrades.Propose(c, a, b, Of(pa[0]), Of(pb[0])));
        // The newest proposal is read at index 0, as the second and third proposals show.
        var first = c.State.Trades.Offers[0];
        Assert.Null(HumanTrades.Respond(c, b, first.Id, false));
        Assert.Equal(OfferStatus.Rechazada, first.Status);

        Assert.Null(HumanTrades.Propose(c, a, b, Of(pa[1]), Of(pb[1])));
        var second = c.State.Trades.Offers[0];
        // Only the proposer can withdraw.
        Assert.Equal("La oferta ya no está disponible.", HumanTrades.Withdraw(c, b, second.Id));
        Assert.Null(HumanTrades.Withdraw(c, a, second.Id));
        Assert.Equal(OfferStatus.Retirada, second.Status);

        Assert.Null(HumanTrades.Propose(c, a, b, Of(pa[2]), Of(pb[2])));
        var third = c.State.Trades.Offers[0];
        Assert.Null(HumanTrades.Respond(c, b, third.Id, true));
        Assert.Equal(b, pa[2].TeamId);
        // The trade was accepted, yet nothing is vetoable because the commissioner took part.
        Assert.Empty(c.State.Trades.Vetoable);
        Assert.Equal("Ese cambio ya no se puede vetar.", HumanTrades.Veto(c, a, third.Id));
    }
}
