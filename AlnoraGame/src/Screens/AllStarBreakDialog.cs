/*
 * Shows a modal choice at the all-star break, and only when the career reports one. The
 * constructor builds a zone-versus-zone card, a note on who controls which zone, and the list of
 * the user's selected players. The OK button, the two custom buttons and the S/C keys all funnel
 * into Do, which acts once, closes the dialog and hands off to AllStarScreen. Esc only frees the
 * dialog and calls nothing else.
 */
using System;
using System.Linq;
using Godot;
using QualeNix;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// Asks at the all-star break: play the exhibition (Enter), simulate it (S), view the selections (C),
/// or decide later (Esc). The card shows the matchup before you decide.
public partial class AllStarBreakDialog : AcceptDialog
{
    /// <summary>
    /// _handled is shared by Do and the Canceled handler so that only the first of several possible
    /// triggers (button, key, cancel) takes effect.
    /// </summary>
    readonly Shell _shell; readonly Action _resume; bool _handled;

    /// No-op unless the career is at the all-star break.
    public static void Ask(Shell shell, Action resume)
    {
        // Outside the break nothing is created and resume is not invoked here.
        if (!shell.Career.AllStarBreak) return;
        var d = new AllStarBreakDialog(shell, resume);
        shell.AddChild(d);
        // The 820-wide content column plus the popup's margins fits this 860-wide size.
        d.PopupCentered(new Vector2I(860, 390));
    }

    AllStarBreakDialog(Shell shell, Action resume)
    {
        _shell = shell; _resume = resume;
        var c = shell.Career;
        var st = c.PendingAllStar;
        Title = "JUEGO DE ESTRELLAS"; OkButtonText = "JUGAR";
        Theme = ThemeFactory.Shared; DialogHideOnOk = true;

        var col = UiKit.VBox(14);
        col.CustomMinimumSize = new Vector2(820, 0);
        col.AddChild(new Keys(this));
        col.AddChild(Matchup(c, st));

        var zone = c.UserAllStarZone;
        // Only two zones are assumed: anything other than Occidental maps to Occidental.
        var rival = zone == Zone.Occidental ? Zone.Oriental : Zone.Occidental;
        col.AddChild(Fixed(UiKit.Paragraph(
            $"Juegas solo {AllStar.ZoneName(zone)}, la zona de tu equipo; la IA dirige {AllStar.ZoneName(rival)}. " +
            "Duelo a duelo (≈ 8–10 min), o simúlalo al instante con el mismo motor. " +
            "Sus números no cuentan para la temporada.", 16)));

        // For example, 0 picks gives the province message, 1 gives "Tu convocado: X." and 3 gives
        // "Tus 3 convocados: A, B, C."; an id missing from the league shows "?".
        var mine = c.AllStarPicksOf(c.State.UserTeamId);
        var mineLabel = UiKit.Mono(mine.Count == 0
            ? $"Ningún jugador de {c.UserTeam.Province} fue convocado."
            : (mine.Count == 1 ? "Tu convocado: " : $"Tus {mine.Count} convocados: ") +
              string.Join(", ", mine.Select(p => c.League.Players.TryGetValue(p.PlayerId, out var pl) ? pl.LastName : "?")) + ".");
        mineLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(Fixed(mineLabel));
        col.AddChild(UiKit.Mono("Enter jugar · S simular · C ver convocados · Esc decidir luego", 12, Palette.Muted));
        AddChild(col);

        var sim = AddButton("SIMULAR", false, "sim");
        var ver = AddButton("VER CONVOCADOS", false, "ver");
        foreach (Button b in new[] { GetOkButton(), sim, ver }) b.WithTip("jugar_simular");
        Confirmed += () => Do("play");
        // Cancelling does not call _resume, so the caller's flow stays paused until the dialog is
        // opened again.
        Canceled += () => { if (!_handled) { _handled = true; QueueFree(); } }; // Esc ≡ "later"
        // The action name is the third argument given to AddButton ("sim" or "ver").
        CustomAction += a => Do(a.ToString());
    }

    /// Pins a wrapping label to the dialog's inner width.
    static Label Fixed(Label l) { l.CustomMinimumSize = new Vector2(820, 0); return l; }

    void Do(string what)
    {
        // The flag is set before anything else so a key press arriving in the same frame as a
        // click is ignored.
        if (_handled) return;
        _handled = true;
        // QueueFree defers deletion, so _shell and _resume are still usable in the switch below.
        Hide(); QueueFree();
        switch (what)
        {
            // Play receives no resume callback, unlike the other two branches.
            case "play": AllStarScreen.Play(_shell); break;
            case "sim": AllStarScreen.Simulate(_shell, _resume); break;
            case "ver": AllStarScreen.Open(_shell, sheet: false, _resume); break;
        }
    }

    /// Both zones' teams as logo grids, with the scoreboard card (round, matchup, host ballpark) in the middle.
    static Control Matchup(Career c, AllStarState st)
    {
        static Zone Opp(Zone z) => z == Zone.Occidental ? Zone.Oriental : Zone.Occidental;
        var home = st.HomeZone;
        var m = new MarginContainer { CustomMinimumSize = new Vector2(0, 150) };
        var grid = UiKit.HBox(0);
        // The home zone is drawn on the right so it lines up with the "@ home" order on the card.
        foreach (Zone z in new[] { Opp(home), home })                 // rival left, tu zona right
        {
            var pan = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            var panel = ThemeFactory.Box(Palette.Paper, AllStarScreen.ZoneColor(z), 0, 0, 0, 12);
            panel.BorderColor = AllStarScreen.ZoneColor(z);
            // The 160-pixel inner margin on the side facing the centre leaves room for the
            // scoreboard card overlaid there; the outer side gets the thick zone-coloured border.
            if (z == Opp(home)) { panel.BorderWidthLeft = 10; panel.ContentMarginLeft = 18; panel.ContentMarginRight = 160; }
            else { panel.BorderWidthRight = 10; panel.ContentMarginRight = 18; panel.ContentMarginLeft = 160; }
            panel.BorderWidthTop = 2; panel.BorderWidthBottom = 2;
            pan.AddThemeStyleboxOverride("panel", panel);
            var roster = new GridContainer { Columns = 4, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            roster.AddThemeConstantOverride("h_separation", 4);
            roster.AddThemeConstantOverride("v_separation", 10);
            // Sorting by Id keeps the four-column logo grid in a stable order.
            foreach (var t in c.League.ZoneTeams(z).OrderBy(t => t.Id))
            {
                var logo = Ledger.Logo(t.Abbr, 44, 40);
                logo.CustomMinimumSize = new Vector2(44, 40);
                logo.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                roster.AddChild(Ledger.Link(logo, t.Abbr));
            }
            pan.AddChild(roster);
            grid.AddChild(pan);
        }
        m.AddChild(grid);
        // The full-size centring layer ignores the mouse so logo links outside the card stay
        // clickable.
        var mid = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var sb = new PanelContainer { CustomMinimumSize = new Vector2(290, 0) };
        sb.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 6, 10, 10, 4));
        var stamp = UiKit.Tab($"TRAS LA J{st.Jornada} · NO CUENTA", Palette.Red, 13);
        stamp.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        var row = UiKit.HBox(8,
            UiKit.Label(AllStarScreen.ZoneUpper(Opp(home)), 28, AllStarScreen.ZoneColor(Opp(home)), Fonts.Display),
            UiKit.Label("@", 22, Palette.InkSoft, Fonts.DisplayBold),
            UiKit.Label(AllStarScreen.ZoneUpper(home), 28, AllStarScreen.ZoneColor(home), Fonts.Display));
        row.Alignment = BoxContainer.AlignmentMode.Center;
        // The host is looked up by id; the caption is the host team's ballpark, not a zone.
        var ball = UiKit.Label("Estadio " + c.League.Team(st.HostTeamId).Ballpark, 12, Palette.Red, Fonts.Mono,
            HorizontalAlignment.Center);
        sb.AddChild(UiKit.VBox(2, stamp, row, ball));
        mid.AddChild(sb);
        m.AddChild(mid);
        return m;
    }

    /// Keys apply only while the dialog is up (the Control lives as long as the popup).
    partial class Keys : Control
    {
        readonly AllStarBreakDialog _d;
        public Keys(AllStarBreakDialog d) { _d = d; MouseFilter = MouseFilterEnum.Ignore; }
        public override void _UnhandledKeyInput(InputEvent e)
        {
            // Only fresh presses count; held-key echoes would otherwise fire repeatedly.
            if (e is not InputEventKey { Pressed: true, Echo: false } k) return;
            // Marking the input handled first keeps S and C from reaching other nodes after the
            // dialog closes.
            if (k.Keycode == Key.S) { GetViewport().SetInputAsHandled(); _d.Do("sim"); }                 // Enter = OK (play)
            else if (k.Keycode == Key.C) { GetViewport().SetInputAsHandled(); _d.Do("ver"); }
        }
    }
}
