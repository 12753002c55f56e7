/*
 * Builds the online league hub from `GameState.Online` and the shell's career. It shows a grid of
 * team plates for each zone, an optional strip of live scores, an optional strip of trades under
 * review, and a bottom strip with the ready count, the league code and the invite and reopen
 * actions. The constructor lays everything out once, and the screen has no refresh logic of its
 * own. A change such as a veto shows only after `_shell.Refresh` rebuilds it. `Plate`, `LiveStrip`
 * and `Strip` only read league data. `ReviewStrip`, `InviteFriend` and `ReopenSlot` also wire
 * buttons that act through `GameState.Act`, `OnlineClient` or the `OnlineLeague` object, and they
 * report back through the shell's `Toast`, `Alert`, `Confirm` and `Popup`.
 */
using Godot;
using QualeNix.Season;
using System.Linq;
using QualeNix.Models;
using Alnora.Game.Online;
using Alnora.Game.Ui;
using System.Collections.Generic;
using System.Threading.Tasks;
using QualeNix.Development;
using QualeNix.Online;
using QualeNix.Trade;

namespace Alnora.Game.Screens;

/// <summary>
/// El hub de la liga: la sala donde los GMs humanos se preparan.
/// Miembros, quién ya confirmó, quién está desconectado, quién lleva la nómina
/// inválida y cuántos equipos dirige la IA. Lo ve y le actúa todo el que está
/// conectado; el comisionado, además, reabre plazas.
/// </summary>
public partial class LigaScreen : VBoxContainer
{
    /// <summary>
    /// Green used for the LISTO badge and for the dot beside a friend who is online.
    /// </summary>
    static readonly Color Ok = Color.FromHtml("#1F7A45");
    /// <summary>
    /// Dark background shared by the three strips and by the score panel on a plate.
    /// </summary>
    static readonly Color Navy = Color.FromHtml("#141A31");

    /// <summary>
    /// Kept after construction because the button callbacks need the career and the shell's dialog
    /// and toast services.
    /// </summary>
    readonly Shell _shell;
    public LigaScreen(Shell shell)
    {
        _shell = shell;
        AddThemeConstantOverride("separation", 16);

        var league = GameState.Online;
        // Without an online league, only a title is added and the constructor returns, so none of
        // the plates or strips exist.
        if (league is null)
        {
            AddChild(UiKit.Title("Sin liga en línea", 30));
            return;
        }

        var career = shell.Career;
        // Keyed by team abbreviation, so a team without a member maps to null and is drawn as an
        // AI plate. `ToDictionary` throws if two members report the same team.
        var byAbbr = league.Detail.Members.ToDictionary(m => m.Team);

        // The zones always appear in this order. Each gets a caption and an 8-column grid, so a
        // zone with 10 teams wraps onto two rows.
        foreach (var zone in new[] { Zone.Occidental, Zone.Oriental })
        {
            AddChild(UiKit.Label(zone == Zone.Occidental ? "OCCIDENTAL" : "ORIENTAL",
                13, Palette.InkSoft, Fonts.Spaced(Fonts.DisplayBold, 2), HorizontalAlignment.Left));
            var grid = new GridContainer { Columns = 8 };
            grid.AddThemeConstantOverride("h_separation", 12);
            // The live game is found with `FirstOrDefault` on home or away, so a team in several
            // live games shows only the first.
            foreach (var t in career.League.Teams.Where(x => x.Zone == zone))
                grid.AddChild(Plate(t, byAbbr.GetValueOrDefault(t.Abbr), t.Id == league.TeamId,
                    league.Live.FirstOrDefault(g => g.Home == t.Abbr || g.Away == t.Abbr)));
            AddChild(grid);
        }

        if (league.Live.Count > 0) AddChild(LiveStrip(league));

        // `ReviewStrip` returns null when there is nothing to review, and then no strip is added.
        var review = ReviewStrip(league);
        if (review is not null) AddChild(review);

        AddChild(Strip(league));
    }

    /// <summary>
    /// Builds one team card. A null member means the AI runs the team: the card is faded to 55%
    /// opacity, the head gets a faint tint instead of the team art, there is no connection dot, and
    /// the badge reads IA. When `me` is true, the card gets a gold, thicker border.
    /// </summary>
    static Control Plate(Team t, MemberDto m, bool me, LiveGameDto live)
    {
        var ai = m is null;
        var col = UiKit.VBox(0);
        var card = new PanelContainer
        {
            CustomMinimumSize = new Vector2(132, 0),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        card.AddThemeStyleboxOverride("panel",
            ThemeFactory.Box(Palette.Card, me ? Palette.Gold : Palette.Ink, me ? 4 : 3, 0, 0, 0, ai ? 0 : 3));
        if (ai) card.Modulate = new Color(1, 1, 1, 0.55f);
        card.AddChild(col);

        var head = new PanelContainer { CustomMinimumSize = new Vector2(0, 96) };
        var headStyle = ThemeFactory.Box(ai ? new Color(Palette.Ink, 0.1f) : Art.Bleed(t), Palette.Ink, 0, 0, 0, 0, 0);
        headStyle.BorderWidthBottom = 3;
        head.AddThemeStyleboxOverride("panel", headStyle);
        // During a live game the logo shrinks from 76×96 to 64×80 and is pinned to the top. This
        // leaves room for the score panel, which sits at the bottom of the 96-pixel head.
        var logo = live is not null
            ? Art.Picture(Art.Logo(t.Abbr), 64, 80)
            : Art.Picture(Art.Logo(t.Abbr), 76, 96);
        logo.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        logo.SizeFlagsVertical = live is not null ? SizeFlags.ShrinkBegin : SizeFlags.ShrinkCenter;
        head.AddChild(CardLink.Wrap(logo, CardRef.Team(t.Id)));

        // Only human members get the connection dot: green when online, red when offline.
        if (m is not null)
        {
            var dot = new Panel
            {
                CustomMinimumSize = new Vector2(12, 12),
                SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
                SizeFlagsVertical = SizeFlags.ShrinkBegin
            };
            dot.AddThemeStyleboxOverride("panel",
                ThemeFactory.BoxCached(m.Online ? Color.FromHtml("#4FC06E") : Palette.Red, Palette.Ink, 2, 6, 0, 0, 0));
            dot.TooltipText = m.Online ? "Conectado" : "Desconectado";
            // The corner container ignores the mouse, so it does not block the logo link
            // underneath it except over the dot itself.
            var corner = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
            corner.AddThemeConstantOverride("margin_top", 6);
            corner.AddThemeConstantOverride("margin_right", 6);
            corner.AddChild(dot);
            head.AddChild(corner);
        }

        if (live is not null)
        {
            // The score is written from this team's side, with its own runs first. For example, an
            // away team trailing 3 to 5 in the bottom of the 7th shows "3-5 · 7ª ▼".
            var home = live.Home == t.Abbr;
            var score = new PanelContainer
            {
                SizeFlagsVertical = SizeFlags.ShrinkEnd,
                MouseFilter = MouseFilterEnum.Ignore
            };
            score.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Navy, Navy, 0, 0, 6, 1, 0));
            var runs = UiKit.Label(
                $"{(home ? live.HomeRuns : live.AwayRuns)}-{(home ? live.AwayRuns : live.HomeRuns)} · {live.Inning}ª {(live.Bottom ? "▼" : "▲")}",
                18, Palette.OnInk, Fonts.Display);
            runs.HorizontalAlignment = HorizontalAlignment.Center;
            score.AddChild(runs);
            head.AddChild(score);
        }
        col.AddChild(head);

        // AI teams show a dash. An offline member's name turns red, and an online member's name
        // stays in ink.
        var name = UiKit.Label(m?.Username ?? "—", 14,
            m is { Online: false } ? Palette.Red : Palette.Ink, Fonts.BodyBold);
        name.ClipText = true;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        if (m?.Commissioner == true) name.WithHelp("comisionado");
        var nameBox = new MarginContainer();
        nameBox.AddThemeConstantOverride("margin_left", 8);
        nameBox.AddThemeConstantOverride("margin_right", 8);
        nameBox.AddThemeConstantOverride("margin_top", 6);
        nameBox.AddChild(name);
        col.AddChild(nameBox);

        // The badge is chosen by precedence. A live game with a human member comes first: "vivo"
        // gives EN VIVO, "pausa" gives EN PAUSA, and any other state gives SUSPENDIDO. Then come
        // AI, an invalid roster, ready, and finally pending. An AI team in a live game therefore
        // still reads IA.
        var (text, bg, fg) = live is not null && m is not null
            ? (live.State == "vivo" ? "● EN VIVO" : live.State == "pausa" ? "EN PAUSA" : "SUSPENDIDO", Palette.Red, Palette.Card)
            : m is null ? ("IA", new Color(Palette.Ink, 0.2f), Palette.InkSoft)
            : m.Issues.Count > 0 ? ("INVÁLIDA", Palette.Red, Palette.Card)
            : m.Ready ? ("LISTO", Ok, Palette.Card)
            : ("PENDIENTE", Palette.Gold, Palette.Ink);

        var badge = new PanelContainer();
        badge.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(bg, bg == Palette.Card ? fg : bg, 2, 3, 4, 1, 0));
        var status = UiKit.Label(text, 14, fg, Fonts.Spaced(Fonts.DisplayBold, 1));
        status.HorizontalAlignment = HorizontalAlignment.Center;
        badge.AddChild(status);
        // The roster issues, joined one per line, take priority as the tooltip. Otherwise a human
        // gets live-game help or ready help, and an AI badge gets none.
        if (m is not null && m.Issues.Count > 0)
            badge.TooltipText = string.Join("\n", m.Issues);
        else if (live is not null && m is not null)
            badge.WithHelp(live.State == "vivo" ? "reloj_duelo" : "suspendido");
        else if (m is not null)
            badge.WithHelp("listo");

        var badgeBox = new MarginContainer();
        foreach (var side in new[] { "margin_left", "margin_right" })
            badgeBox.AddThemeConstantOverride(side, 8);
        badgeBox.AddThemeConstantOverride("margin_top", 4);
        badgeBox.AddThemeConstantOverride("margin_bottom", 8);
        badgeBox.AddChild(badge);
        col.AddChild(badgeBox);
        return card;
    }

    /// <summary>
    /// One entry per live game, with the away logo on the left and the home logo on the right, for
    /// example "3 - 5". A state suffix is added only for "pausa" and "suspendido".
    /// </summary>
    static Control LiveStrip(OnlineLeague league)
    {
        var box = new PanelContainer();
        box.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Navy, Palette.Ink, 3, 0, 20, 8, 4));
        var row = UiKit.HBox(16);

        var tag = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, Palette.Red, 0, 2, 8, 2, 0));
        tag.AddChild(UiKit.Label("EN VIVO", 13, Palette.Card, Fonts.Spaced(Fonts.DisplayBold, 2)));
        row.AddChild(tag);

        foreach (var g in league.Live)
            row.AddChild(UiKit.HBox(10,
                CardLink.Wrap(Art.Picture(Art.Logo(g.Away), 40, 44), CardRef.TeamOf(g.Away)),
                UiKit.Label($"{g.AwayRuns} - {g.HomeRuns}", 34, Palette.OnInk, Fonts.Display),
                CardLink.Wrap(Art.Picture(Art.Logo(g.Home), 40, 44), CardRef.TeamOf(g.Home)),
                UiKit.Label($"{g.Inning}ª {(g.Bottom ? "▼" : "▲")}" +
                    (g.State == "pausa" ? " · en pausa" : g.State == "suspendido" ? " · suspendido" : ""),
                    18, Palette.Gold, Fonts.DisplayBold)));

        row.AddChild(UiKit.Spacer(true, false, 0));
        row.AddChild(UiKit.Label("Solo el marcador: no se puede entrar a mirar.",
            12, new Color(Palette.OnInk, 0.75f), Fonts.Mono));
        box.AddChild(row);
        return box;
    }

    /// <summary>
    /// Una fila por cada cambio ejecutado que aún se puede vetar y por cada cambio
    /// aprobado en esta jornada en el que el comisionado es parte. El comisionado
    /// ve el botón de veto en los primeros. Lo ve todo el que está conectado; el
    /// nombre del GM desconectado va en rojo.
    /// </summary>
    Control ReviewStrip(OnlineLeague league)
    {
        // Two sources feed this strip. The first is trades still open to veto. The second is
        // accepted offers between humans, from the current jornada and phase, in which the
        // commissioner's team is one of the two sides.
        var c = _shell.Career;
        var reviewed = c.State.Trades.Vetoable.ToList();
        var confirmed = c.State.Trades.Offers
                          .Where(o => o.Status == OfferStatus.Aceptada
                                      && HumanTrades.IsHumanOffer(c, o)
                                      && (o.FromTeamId == c.State.CommissionerTeamId || o.ToTeamId == c.State.CommissionerTeamId)
                                      && o.Jornada == c.State.Jornada && o.Phase == c.State.Phase)
                          .ToList();
        // Returning null tells the constructor to add nothing.
        if (reviewed.Count == 0 && confirmed.Count == 0) return null;

        var box = new PanelContainer();
        box.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Navy, Palette.Ink, 3, 0, 18, 10, 4));
        var rows = UiKit.VBox(6);
        rows.AddChild(UiKit.HBox(18,
            Help.WithHelp(UiKit.Label("CAMBIOS EN REVISIÓN", 12, Palette.Gold,
                Fonts.Spaced(Fonts.DisplayBold, 2)), "revision_veto", true),
            UiKit.Label("Solo el comisionado veta, hasta el próximo avance. Vetar lo deshace: cada pieza vuelve a su equipo.",
                12, new Color(Palette.OnInk, 0.75f), Fonts.Mono)));

        // Shows the member's username if a member holds the team, and the abbreviation otherwise.
        // An offline GM is shown in a light red that stays readable on the dark background.
        Label Team(int team) {
            var m = league.Detail.Members.FirstOrDefault(x => x.Team == c.League.Team(team).Abbr);
            return UiKit.Label(m?.Username ?? c.League.Team(team).Abbr, 16,
                m is { Online: false } ? new Color("#F08A8A") : Palette.OnInk, Fonts.BodyBold);
        }

        // Each row is preceded by a rule, including the first, which separates it from the header
        // line.
        void Row(int a, int b, string what, Control right, Control act)
        {
            var text = UiKit.VBox(2, UiKit.HBox(6, Team(a),
                    UiKit.Label("⇄", 16, Palette.Gold, Fonts.Display), Team(b)),
                UiKit.Label(what, 12, new Color(Palette.OnInk, 0.85f), Fonts.Mono)
                    .Also(l => l.ClipText = true));
            text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            var row = UiKit.HBox(12,
                CardLink.Wrap(Art.Picture(Art.Logo(c.League.Team(a).Abbr), 40, 44), CardRef.Team(a)),
                UiKit.Label("⇄", 24, Palette.Gold, Fonts.Display),
                CardLink.Wrap(Art.Picture(Art.Logo(c.League.Team(b).Abbr), 40, 44), CardRef.Team(b)),
                text, right);
            if (act is not null) row.AddChild(act);
            rows.AddChild(UiKit.Rule());
            rows.AddChild(row);
        }

        static Control Tag(string text, Color bg, Color fg) {
            var p = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
            p.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(bg, bg, 0, 0, 8, 2));
            p.AddChild(UiKit.Label(text, 13, fg, Fonts.Spaced(Fonts.DisplayBold, 1), HorizontalAlignment.Left));
            return p;
        }

        foreach (var t in reviewed)
        {
            var what = Trades.Describe(c, t.Give) + " por " + Trades.Describe(c, t.Get) + " · vence al avanzar";
            Control act = null;
            // Only the commissioner gets the veto button. Other players see the same row without
            // an action.
            if (league.Commissioner)
            {
                var id = t.OfferId;
                var a = c.League.Team(t.FromTeamId).Abbr;
                var b = c.League.Team(t.ToTeamId).Abbr;
                // The click first opens a confirmation that spells out where each side's pieces
                // return. The veto runs only after that confirmation.
                act = UiKit.PrimaryButton("Vetar", () => _shell.Confirm("Veto del comisionado",
                    $"¿Vetar {a} ⇄ {b}? {Trades.Describe(c, t.Give)} vuelve a {c.League.Team(t.FromTeamId).Province}; " +
                    $"{Trades.Describe(c, t.Get)} vuelve a {c.League.Team(t.ToTeamId).Province}. Los dos GMs reciben una nota en el Buzón.",
                    () => {
                        // A non-null return is an error message, shown in an alert while the
                        // screen stays as it is. On success, `Refresh` rebuilds the screen so the
                        // vetoed row disappears.
                        var error = GameState.Act(new VetoTrade(id));
                        if (error is not null) { _shell.Alert("Veto", error); return; }
                        _shell.Toast("Cambio vetado."); _shell.Refresh();
                    }));
            }
            Row(t.FromTeamId, t.ToTeamId, what, Tag("EJECUTADO · PIEZAS BLOQUEADAS", Palette.Gold, Palette.Ink), act);
        }
        // Approved trades only inform, so they pass no action control.
        foreach (var o in confirmed)
            Row(o.FromTeamId, o.ToTeamId, Trades.Describe(c, o.Give) + " por " + Trades.Describe(c, o.Get),
                Tag("APROBADO · EL COMISIONADO ES PARTE", Ok, Palette.Card), null);

        box.AddChild(rows);
        return box;
    }

    /// <summary>
    /// Bottom strip: the ready count, the pending and invalid-roster details, and the league code
    /// with its actions.
    /// </summary>
    Control Strip(OnlineLeague league)
    {
        var detail = league.Detail;
        var box = new PanelContainer();
        box.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Navy, Palette.Ink, 4, 0, 22, 14, 5));
        var row = UiKit.HBox(24);
        box.AddChild(row);

        // The numerator comes from `league.ReadyCount`, while the denominator and the missing list
        // come from `detail.Members`. For example, this shows 3/5.
        var ready = UiKit.VBox(-8,
            Help.WithHelp(UiKit.Label("LISTOS", 13, Palette.Gold, Fonts.Spaced(Fonts.DisplayBold, 2)),
                "listo", true),
            UiKit.HBox(0,
            UiKit.Label($"{league.ReadyCount}", 64, Palette.OnInk, Fonts.Display),
            UiKit.Label($"/{detail.Members.Count}", 64, new Color(Palette.OnInk, 0.5f), Fonts.Display)));
        row.AddChild(ready);

        var who = UiKit.Expand(UiKit.VBox(4));
        who.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Each pending GM is listed as "username (ABBR)" and joined with " · ".
        var missing = detail.Members.Where(m => !m.Ready).Select(m => $"{m.Username} ({m.Team})").ToList();
        who.AddChild(UiKit.Label(
            missing.Count == 0 ? "Todos los GMs están listos." : "Faltan: " + string.Join(" · ", missing),
            13, Palette.OnInk, Fonts.Mono));
        // One line per member with roster issues. Its tooltip lists the issues, one per line.
        foreach (var m in detail.Members.Where(m => m.Issues.Count > 0))
        {
            var l = UiKit.Label(m.Team + " tiene la nómina inválida: si se avanza, la IA la arregla y le avisa.",
                13, new Color(Palette.OnInk, 0.7f), Fonts.Mono);
            l.WithHelp("nomina_invalida");
            l.TooltipText = string.Join("\n", m.Issues);
            who.AddChild(l);
        }
        // The invited names are appended only when at least one invitation is pending.
        who.AddChild(UiKit.Label(
            $"{detail.FreeTeams.Count} equipos libres los dirige la IA." +
            (detail.InvitedUsernames.Count > 0 ? " Invitados: " + string.Join(", ", detail.InvitedUsernames) + "." : ""),
            13, new Color(Palette.OnInk, 0.7f), Fonts.Mono));
        row.AddChild(who);

        var actions = UiKit.VBox(8);
        actions.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        actions.AddChild(UiKit.HBox(10,
            UiKit.Label("CÓDIGO", 12, Palette.Gold, Fonts.Spaced(Fonts.DisplayBold, 2)),
            UiKit.Label(detail.Code, 24, Palette.OnInk, Fonts.Spaced(Fonts.MonoSemi, 4)),
            UiKit.Button("Copiar", () => {
                // Copies the league code to the system clipboard so it can be shared outside the
                // game.
                DisplayServer.ClipboardSet(detail.Code);
                _shell.Toast("Código copiado");
            })));
        var more = UiKit.HBox(8, UiKit.Button("Invitar amigo", () => InviteFriend(league)));
        // The button appears only for the commissioner, and only if there is at least one
        // non-commissioner member. Those members are the only ones `ReopenSlot` lists.
        if (league.Commissioner && detail.Members.Any(m => !m.Commissioner))
            more.AddChild(UiKit.Button("Reabrir plaza", () => ReopenSlot(league)));
        actions.AddChild(more);
        row.AddChild(actions);
        return box;
    }

    /// <summary>
    /// Fetches the friend list. An `OnlineError` is shown as an alert and stops here, before any
    /// popup opens.
    /// </summary>
    async Task InviteFriend(OnlineLeague league)
    {
        FriendsResponse friends;
        try { friends = await OnlineClient.Friends(); }
        catch (OnlineError e) { _shell.Alert("Invitar", e.Message); return; }

        // Members are excluded by user id, and pending invitations by username. A friend who is in
        // either set is not offered.
        var inLeague = league.Detail.Members.Select(m => m.UserId).ToHashSet();
        var candidates = friends.Friends
            .Where(x => !inLeague.Contains(x.UserId) && !league.Detail.InvitedUsernames.Contains(x.Username))
            .ToList();
        var box = UiKit.VBox(8);
        box.CustomMinimumSize = new Vector2(420, 0);
        if (candidates.Count == 0) box.AddChild(UiKit.Paragraph(
            "No tienes amigos sin invitar. Agrégalos en el lobby En línea, o comparte el código de la liga.", 15));
        // Declared before the loop so each button's closure can close the popup. It is assigned
        // only when `Popup` returns, and the null-conditional covers a click before that.
        AcceptDialog dlg = null;
        foreach (var f in candidates)
        {
            var user = f.Username;
            box.AddChild(UiKit.HBox(10,
                UiKit.Label(f.Online ? "●" : "○", 14, f.Online ? Ok : Palette.InkSoft, Fonts.Body),
                UiKit.Expand(UiKit.Label(user, 16, Palette.Ink, Fonts.BodyBold)),
                UiKit.PrimaryButton("Invitar", () => { dlg?.QueueFree(); league.Invite(user); })));
        }
        // The height is 150 plus 52 per candidate, capped at 520. For example, 3 friends give 306,
        // 8 give 520, and no friends gives 150.
        dlg = _shell.Popup(box, "Invitar a la liga",
            new Vector2I(500, System.Math.Min(520, 150 + candidates.Count * 52)));
    }

    /// <summary>
    /// Lists every non-commissioner member with a reopen button. The commissioner's own slot cannot
    /// be reopened from here.
    /// </summary>
    void ReopenSlot(OnlineLeague league)
    {
        var box = UiKit.VBox(8);
        box.CustomMinimumSize = new Vector2(460, 0);
        box.AddChild(UiKit.Paragraph(
            "El equipo pasa a la IA y su GM sale de la liga. Otro GM podrá entrar con el código o una invitación.", 15));
        AcceptDialog dlg = null;
        foreach (var m in league.Detail.Members.Where(m => !m.Commissioner))
        {
            // The closures below use these values for the member of this iteration.
            var abbr = m.Team;
            var user = m.Username;
            box.AddChild(UiKit.HBox(10,
                Art.Picture(Art.Logo(abbr), 34, 44),
                UiKit.Expand(UiKit.Label(user, 16, Palette.Ink, Fonts.BodyBold)),
                UiKit.Button("Reabrir", () => {
                    // Hoja encima de hoja: el peek se cierra en el acto y el comisionado
                    // confirma con calma. Así no puede reabrir una plaza por equivocarse
                    // con el botón que tiene al lado.
                    dlg?.QueueFree();
                    // Only after confirmation does the league reopen the slot, which it identifies
                    // by the team abbreviation.
                    _shell.Confirm("Reabrir plaza",
                        $"¿Sacar a {user} de la liga? {abbr} pasa a la IA.",
                        () => league.Reopen(abbr));
                })));
        }
        dlg = _shell.Popup(box, "Reabrir plaza", new Vector2I(540, 420));
    }
}
