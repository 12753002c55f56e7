/*
 * Builds and drives the trade ticket, where the user puts up to three pieces on each side and then
 * proposes, accepts, rejects or counters a trade. UpdateTicket chooses between the view for an AI
 * club (interest meter, band word, rivalry tag, quote) and the view for a human manager, and
 * UpdateSides fills the shared parts. Offers to AI clubs go straight to the local career C, then
 * are mirrored with GameState.Sync and saved. Offers involving a human manager in online play go
 * through GameState.Act instead, and the error string it returns decides the outcome. The methods
 * share _give, _get, _rival and _counterOf, and call RefreshAll after every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Development;
using QualeNix.Models;
using Pos = QualeNix.Models.Position;
using QualeNix.Season;
using QualeNix.Online;
using QualeNix.Trade;
using QualeNix.Util;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class TradeScreen : VBoxContainer, IStagedBuild
{
    /// <summary>
    /// Ensures the skeleton and the ticket controls exist before any of them are written, then
    /// hands human rivals to their own view.
    /// </summary>
    private void UpdateTicket(bool animate = true)
    {
        EnsureSkeleton();
        EnsureTicket();
        if (HumanRival)
        {
            UpdateHumanTicket();
            return;
        }

        // The AI view hides the human panel and shows the five controls that only it uses.
        _human.Visible = false;
        _ask.Visible = _meter.Visible = _word.Visible = _who.Visible = _quote.Visible = true;
        StyleProposeAi();

        // A single evaluation feeds the meter, the band word, its colour, the quote, and the
        // checks and propose state in UpdateSides.
        var eval = Trades.Evaluate(C, _rival, _give, _get);
        var mine = C.League.Team(Me);
        var theirs = C.League.Team(_rival);

        _ask.Text = "¿QUÉ OPINA " + theirs.Province.ToUpperInvariant() + "?";
        // For the Ninguno band the meter gets null instead of the ratio.
        _meter.Set(eval.Band != TradeInterest.Ninguno ? eval.Ratio : null, animate);
        _word.Text = Trades.BandWord(eval.Band).ToUpperInvariant();
        // Only the three named bands get meter colours; any other band, Ninguno included, falls
        // back to InkSoft.
        _word.AddThemeColorOverride("font_color", eval.Band switch
        {
            TradeInterest.Caliente => TradeMeter.Hot,
            TradeInterest.Tibio => TradeMeter.Warm,
            TradeInterest.Frio => TradeMeter.Cold,
            _ => Palette.InkSoft,
        });

        _who.Text = "SU GM";
        CardLink.Point(_who, CardRef.Team(_rival));

        var level = Rivalries.Level(C.State, Me, _rival);
        // The tag is hidden only at Cordial; Encendida uses the warm colour, Clasico red, and any
        // other level soft ink.
        _rivalTag.Visible = level != RivalryLevel.Cordial;
        _rivalText.Text = "RIVALIDAD " + Rivalries.Word(level).ToUpperInvariant();
        _rivalTag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(level switch
        {
            RivalryLevel.Encendida => TradeMeter.Warm,
            RivalryLevel.Clasico => Palette.Red,
            _ => Palette.InkSoft,
        }, null, 0, 3, 8, 1, 0));

        _quote.Text = "«" + eval.Phrase + "»";
        UpdateSides(eval.Check, eval.CanPropose);
    }

    /// <summary>Lo que los dos tickets comparten, el de un club de la IA y el de un gerente: los
    /// dos lados con sus piezas, las nóminas contra el tope, los avisos y «Proponer cambio».</summary>
    private void UpdateSides(TradeCheck check, bool canPropose)
    {
        var mine = C.League.Team(Me);
        var theirs = C.League.Team(_rival);
        // Each side's cost is the sum of Trades.Salary over its pieces. The header shows the count
        // over the fixed cap of three, and adds the cost only when it is above zero, e.g. "OFRECES
        // 2/3 · " followed by the formatted salary.
        int giveCost = _give.Sum(p => Trades.Salary(C.League, p));
        int getCost = _get.Sum(p => Trades.Salary(C.League, p));
        _giveHead.Text = $"OFRECES  {_give.Count}/{3}{(giveCost > 0 ? " · " + PlayerText.Cup(giveCost) : "")}";
        _getHead.Text = $"RECIBES  {_get.Count}/{3}{(getCost > 0 ? " · " + PlayerText.Cup(getCost) : "")}";

        _giveLogo.Texture = Art.Logo(mine.Abbr);
        _getLogo.Texture = Art.Logo(theirs.Abbr);
        PointLogos(mine, theirs);

        // Filled slots show their piece. Empty slots get a placeholder, and the flag is true only
        // for the first empty slot (i equals the count), which is where the next piece would go.
        for (int i = 0; i < 3; i++)
        {
            if (i < _give.Count)
                _giveSlots[i].Show(_give[i]);
            else
                _giveSlots[i].Empty(i == 0 ? "Elige de tu roster" : "+ otra pieza", i == _give.Count);

            if (i < _get.Count)
                _getSlots[i].Show(_get[i]);
            else
                _getSlots[i].Empty(i == 0 ? "Elige del roster rival" : "+ otra pieza", i == _get.Count);
        }

        // Row 0 is the user's team and row 1 the rival. The track gets current and post-trade
        // payroll as fractions of budget: now 80, after 95, budget 100 gives 0.8 and 0.95.
        foreach (var (row, team) in new[] { (0, mine), (1, theirs) })
        {
            int now = Market.Payroll(C.League, team.Id);
            int after = Trades.PayrollAfter(C.League, team.Id, Me, _give, _get);
            _pay[row].Logo.Texture = Art.Logo(team.Abbr);
            _pay[row].Track.Set((float)now / team.Budget, (float)after / team.Budget);
            // The arrow appears only when payroll changes; exceeding the budget after the trade
            // turns the text red and semibold.
            _pay[row].Text.Text = after == now ? PlayerText.Cup(now) : PlayerText.Cup(now) + " → " + PlayerText.Cup(after);
            _pay[row].Text.AddThemeColorOverride("font_color", after > team.Budget ? Palette.Red : Palette.Ink);
            _pay[row].Text.AddThemeFontOverride("font", after > team.Budget ? Fonts.MonoSemi : Fonts.Mono);
        }

        // Line fills the _checks labels in order and silently drops messages once every label is
        // used; shown is then used to hide the leftover labels.
        int shown = 0;
        void Line(string text, Color color)
        {
            if (shown >= _checks.Length) return;
            var label = _checks[shown++];
            label.Text = text;
            label.AddThemeColorOverride("font_color", color);
            label.Visible = true;
        }

        // Errors always show, but warnings are skipped while both sides are empty.
        bool emptyTicket = _give.Count == 0 && _get.Count == 0;
        foreach (string error in check.Errors)
            Line("× " + error, Palette.Red);
        if (!emptyTicket)
        {
            foreach (string warning in check.Warnings)
                Line("! " + warning, Color.FromHtml("#7A5A12"));
        }
        // The green all-clear needs both a proposable ticket and zero warnings.
        if (canPropose && check.Warnings.Count == 0)
            Line("Nómina y roster en regla para los dos equipos.", Palette.Green);
        for (int i = shown; i < _checks.Length; i++)
            _checks[i].Visible = false;

        _propose.Disabled = !canPropose;
    }

    /// <summary>
    /// Human rivals take the online path. The ticket lists are copied first because they are
    /// cleared on success, and the copies still feed Sync and the result dialog.
    /// </summary>
    private void Propose()
    {
        if (HumanRival)
        {
            ProposeToHuman();
            return;
        }

        var get = _get.ToList();
        var rival = C.League.Team(_rival);
        var give = _give.ToList();
        // On success the same proposal is mirrored with Sync, the ticket is emptied, and the game
        // is saved before the screen redraws.
        var (ok, eval, _) = C.ProposeTrade(_rival, give, get);
        if (ok)
        {
            GameState.Sync(new ProposeTradeToAi(_rival, give, get));
            _give.Clear();
            _get.Clear();
            GameState.Save();
            RefreshAll();
            _shell.UpdateChrome();
            _result.Show(true, rival, "Trato hecho. Bienvenidos a la familia.", get);
            return;
        }

        // A refusal in the Tibio band gets an encouraging reply; any other band gets a flat
        // refusal plus the club's own phrase.
        string reply = eval.Band == TradeInterest.Tibio
            ? "Casi. Mejora un poco la oferta y lo cerramos."
            : "No nos interesa así. " + eval.Phrase;
        _result.Show(false, rival, reply, null);
    }

    /// <summary>
    /// Online offers from a human manager go through AcceptHuman. The arriving pieces are copied
    /// before acceptance so the result dialog can list them.
    /// </summary>
    public void AcceptOffer(TradeOffer o)
    {
        if (GameState.Online != null && HumanTrades.IsHumanOffer(C, o))
        {
            AcceptHuman(o);
            return;
        }

        var from = C.League.Team(o.FromTeamId);
        var arriving = o.Give.ToList();
        string? error = C.AcceptOffer(o.Id);
        // The offers panel closes whether or not acceptance failed; on failure the screen still
        // refreshes so it matches the current state.
        _offers.Close();
        if (error != null)
        {
            _shell.Alert("Oferta", error);
            RefreshAll();
            return;
        }

        GameState.Sync(new AcceptOffer(o.Id));
        _give.Clear();
        _get.Clear();
        GameState.Save();
        RefreshAll();
        _shell.UpdateChrome();
        _result.Show(true, from, "Sabía que lo ibas a ver claro.", arriving);
    }

    /// <summary>
    /// For an online human offer the rejection goes only through GameState.Act, with no local Sync
    /// or Save; local offers are rejected on C, then synced and saved.
    /// </summary>
    public void RejectOffer(TradeOffer o)
    {
        if (GameState.Online != null && HumanTrades.IsHumanOffer(C, o))
        {
            string? error = GameState.Act(new RejectOffer(o.Id));
            if (error != null)
                _shell.Alert("Oferta", error);
            UpdateHeader();
            _shell.UpdateChrome();
            return;
        }

        C.RejectOffer(o.Id);
        GameState.Sync(new RejectOffer(o.Id));
        GameState.Save();
        UpdateHeader();
        _shell.UpdateChrome();
    }

    /// <summary>
    /// Loads an offer into the ticket with the sides swapped: what the sender asks for (o.Get)
    /// becomes what the user gives, and what the sender gives becomes what the user gets.
    /// </summary>
    public void OpenOffer(TradeOffer o)
    {
        _offers.Close();
        SetRival(o.FromTeamId, false);
        // _counterOf is set only for online human offers, so a later Propose sends a CounterOffer
        // instead of a fresh proposal.
        _counterOf = GameState.Online != null && HumanTrades.IsHumanOffer(C, o) ? o : null;
        _give.Clear();
        _give.AddRange(o.Get);
        _get.Clear();
        _get.AddRange(o.Give);
        RefreshAll();
    }

    /// <summary>
    /// Uses the rival member's username, falling back to the team abbreviation. With no pending
    /// counter it sends ProposeTradeToAi even to a human manager.
    /// </summary>
    private void ProposeToHuman()
    {
        var give = _give.ToList();
        var get = _get.ToList();
        string name = RivalMember?.Username ?? C.League.Team(_rival).Abbr;
        string? error = _counterOf != null
            ? GameState.Act(new CounterOffer(_counterOf.Id, give, get))
            : GameState.Act(new ProposeTradeToAi(_rival, give, get));
        // On error the ticket is kept intact so the user can adjust it and retry.
        if (error != null)
        {
            _shell.Alert("Oferta", error);
            return;
        }

        _shell.Toast(_counterOf != null ? "Contraoferta enviada a " + name + "." : "Oferta enviada a " + name + ".");
        _counterOf = null;
        _give.Clear();
        _get.Clear();
        RefreshAll();
        _shell.UpdateChrome();
    }

    /// <summary>
    /// The offers panel is closed before the action runs. After success, the message depends on
    /// whether the accepted offer id appears in the vetoable list.
    /// </summary>
    private void AcceptHuman(TradeOffer o)
    {
        var from = C.League.Team(o.FromTeamId);
        var arriving = o.Give.ToList();
        _offers.Close();
        string? error = GameState.Act(new AcceptOffer(o.Id));
        if (error != null)
        {
            _shell.Alert("Oferta", error);
            RefreshAll();
            return;
        }

        _give.Clear();
        _get.Clear();
        RefreshAll();
        _shell.UpdateChrome();
        bool vetoable = C.State.Trades.Vetoable.Any(v => v.OfferId == o.Id);
        _result.Show(true, from, vetoable
            ? "Trato hecho. El comisionado puede vetarlo hasta el próximo avance."
            : "Trato hecho. Aprobado: el comisionado es parte.", arriving);
    }

    /// <summary>
    /// Does nothing if the current rival is no longer a league team. Otherwise it drops pieces
    /// whose holder is no longer the expected side, e.g. a player who has since moved to another
    /// club.
    /// </summary>
    public void RefreshKeepingTicket()
    {
        EnsureSkeleton();
        if (!C.League.Teams.Any(t => t.Id == _rival))
            return;

        _give.RemoveAll(x => Trades.Holder(C, x) != Me);
        _get.RemoveAll(x => Trades.Holder(C, x) != _rival);
        // The counter target is looked up again and becomes null unless the offer still exists
        // with status Nueva, so a stale counter falls back to a plain proposal.
        if (_counterOf != null)
            _counterOf = C.State.Trades.Offers.FirstOrDefault(o => o.Id == _counterOf.Id && o.Status == OfferStatus.Nueva);

        RefreshAll();
        // Reopening the visible offers panel rebuilds its contents.
        if (_offers.Visible)
            _offers.Open();
    }

    /// <summary>
    /// Builds a one-for-one ticket from the first active non-pitcher on each roster and proposes it
    /// to the team with the given abbreviation.
    /// </summary>
    internal void DebugSendTo(string abbr)
    {
        EnsureSkeleton();
        var target = C.League.Teams.First(t => t.Abbr == abbr);
        SetRival(target.Id, true);
        _give.Clear();
        _get.Clear();
        _give.Add(TradePiece.Of(Pick(Me)));
        _get.Add(TradePiece.Of(Pick(target.Id)));
        RefreshAll();
        Propose();

        Player Pick(int team) => C.League.ActiveRoster(team).First(p => !p.IsPitcher);
    }

    /// <summary>
    /// Opens the first human offer as a counter, adds the lowest-overall rival non-pitcher not
    /// already in the trade, and sends it.
    /// </summary>
    internal void DebugCounter()
    {
        EnsureSkeleton();
        var offer = C.OpenOffers.FirstOrDefault(x => HumanTrades.IsHumanOffer(C, x));
        if (offer == null)
        {
            GD.PushError("--online-trade counter: no hay oferta de un GM");
            return;
        }

        OpenOffer(offer);
        var extra = C.League.ActiveRoster(_rival)
            .Where(p => !p.IsPitcher && !InTrade(TradePiece.Of(p)))
            .OrderBy(p => p.Overall)
            .First();
        _get.Add(TradePiece.Of(extra));
        RefreshAll();
        Propose();
    }

    internal void DebugAcceptHuman()
    {
        var offer = C.OpenOffers.FirstOrDefault(x => HumanTrades.IsHumanOffer(C, x));
        if (offer == null)
        {
            GD.PushError("--online-trade accept: no hay oferta de un GM");
            return;
        }
        AcceptOffer(offer);
    }

    internal void DebugOpenOffers()
    {
        _offers.Open();
    }

    /// <summary>
    /// Unknown ids are ignored. The rival switches only when the player belongs to neither side,
    /// and a player already on the ticket is not added twice.
    /// </summary>
    public void Ask(int? team, int playerId)
    {
        EnsureSkeleton();
        if (!C.League.Players.TryGetValue(playerId, out var player))
            return;

        if (player.TeamId != Me && player.TeamId != _rival)
            SetRival(player.TeamId, false);

        var piece = TradePiece.Of(player);
        if (!InTrade(piece))
            (player.TeamId == Me ? _give : _get).Add(piece);

        // The oldest pieces are trimmed first: asking for a fourth player on one side drops the
        // piece at index 0.
        while (_give.Count > 3)
            _give.RemoveAt(0);
        while (_get.Count > 3)
            _get.RemoveAt(0);
        RefreshAll();
    }

    public void DebugDemo(string mode)
    {
        EnsureSkeleton();
        var league = C.League;

        // Keeps generating offers for at most 12 attempts, stopping early once two are open.
        if (mode == "offers")
        {
            var rng = new Rng(11ul);
            for (int i = 0; i < 12 && C.OpenOffers.Count() < 2; i++)
                Trades.OfferToUser(C, rng);
            UpdateHeader();
            _offers.Open();
            return;
        }

        // Picks a rivalry involving the user by score, the highest for "clasico" and the second
        // highest for "rival", then continues as "demo".
        if (mode == "rival" || mode == "clasico")
        {
            var pair = C.State.Rivalries.Values
                .Where(r => r.A == Me || r.B == Me)
                .OrderByDescending(r => r.Score)
                .Skip(mode == "rival" ? 1 : 0)
                .FirstOrDefault();
            if (pair != null)
                SetRival(pair.A == Me ? pair.B : pair.A, false);
            mode = "demo";
        }

        // Both lists exclude pitchers and catchers; the user's list runs from most to least
        // expensive, the rival's from cheapest up.
        var mine = league.ActiveRoster(Me)
            .Where(p => !p.IsPitcher && p.Position != Pos.C)
            .OrderByDescending(p => p.Contract.Salary)
            .ToList();
        var theirs = league.ActiveRoster(_rival)
            .Where(p => !p.IsPitcher && p.Position != Pos.C)
            .OrderBy(p => p.Contract.Salary)
            .ToList();

        _give.Clear();
        _get.Clear();
        if (mode == "demo")
        {
            // Gives the user's fourth-highest salary for the rival's second-most expensive and
            // cheapest players.
            _give.Add(TradePiece.Of(mine[3]));
            _get.Add(TradePiece.Of(theirs[theirs.Count - 2]));
            _get.Add(TradePiece.Of(theirs[0]));
        }
        else if (mode == "full")
        {
            foreach (var p in mine.OrderByDescending(p => p.FullName.Length).Take(3))
                _give.Add(TradePiece.Of(p));
            foreach (var p in theirs.OrderByDescending(p => p.FullName.Length).Take(3))
                _get.Add(TradePiece.Of(p));
        }
        else if (mode == "warm")
        {
            // Tries every one-for-one pair until one is rated Tibio; if none is, the last pair
            // tried stays on the ticket.
            bool found = false;
            foreach (var m in mine)
            {
                foreach (var t in theirs)
                {
                    _give.Clear();
                    _get.Clear();
                    _give.Add(TradePiece.Of(m));
                    _get.Add(TradePiece.Of(t));
                    if (Trades.Evaluate(C, _rival, _give, _get).Band == TradeInterest.Tibio)
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                    break;
            }
        }
        else if (mode == "over")
        {
            // Executes the trade directly, bypassing the ticket, proposal and evaluation.
            Trades.Execute(C, Me, _rival,
                new List<TradePiece> { TradePiece.Of(mine[mine.Count - 1]) },
                new List<TradePiece> { TradePiece.Of(theirs[0]), TradePiece.Of(theirs[1]) });
            RefreshAll();
            _shell.UpdateChrome();
            return;
        }
        else
        {
            // Any other mode, including "result", puts the user's most expensive player against
            // the rival's cheapest, and "result" also proposes it.
            _give.Add(TradePiece.Of(mine[0]));
            _get.Add(TradePiece.Of(theirs[0]));
        }

        RefreshAll();
        if (mode == "result")
            Propose();
    }

    /// <summary>
    /// Links the two side logos and both payroll-row logos to their team cards.
    /// </summary>
    private void PointLogos(Team me, Team riv)
    {
        CardLink.Point(_giveLogo, CardRef.Team(me.Id));
        CardLink.Point(_getLogo, CardRef.Team(riv.Id));
        CardLink.Point(_pay[0].Logo, CardRef.Team(me.Id));
        CardLink.Point(_pay[1].Logo, CardRef.Team(riv.Id));
    }
}
