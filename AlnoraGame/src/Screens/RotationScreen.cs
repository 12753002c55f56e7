/*
 * Builds the rotation and bullpen screen for the user's team: five starter cards, a closer panel
 * with its picker, and a table of the remaining pitchers with fatigue meters. The constructor
 * reads the active roster and the staff that LineupAI reports, and every picker is filled from one
 * sorted pitcher list, so all dropdowns list the same pitchers in the same order. Saving reads the
 * five starter pickers and the closer picker, checks them, sends a SetRotation action, saves and
 * refreshes the shell. The automatic button sends SetRotation with nulls instead.
 */
namespace Alnora.Game.Screens;

using Godot;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using QualeNix.Sim;
using QualeNix.Util;
using Alnora.Game.Duel;
using Alnora.Game.Ui;

/// <summary>
/// Rotación de cinco (automática o ajustada) y bullpen con su fatiga.
/// </summary>
public partial class RotationScreen : VBoxContainer
{
    public RotationScreen(Shell shell)
    {
        Career career = shell.Career;
        Team team = career.UserTeam;
        // Pitchers are sorted by stamina, highest first, with ties broken by last name; this order
        // drives both the picker items and the relief table rows.
        List<Player> pitchers = career.League.ActiveRoster(team.Id)
            .Where(p => p.IsPitcher).OrderByDescending(p => p.Pitch.Stamina)
            .ThenBy(p => p.LastName).ToList();
        Staff staff = LineupAI.StaffFor(team, career.League);
        // A non-null override marks the rotation as manual, which switches the tab label to
        // "Manual" and colours it red.
        bool manual = team.RotationOverride != null;

        AddThemeConstantOverride("separation", 12);
        AddChild(UiKit.HBox(18,
            Help.WithHelp(UiKit.Title("Rotación y bullpen", 32), "rotacion5", true),
            Help.WithHelp(UiKit.Tab(manual ? "Manual" : "Automática",
                manual ? Palette.Red : Palette.Ink), "automatica"),
            UiKit.Mono("Rotación de 5 · el abridor necesita ~4 jornadas de descanso · fatiga 0–100%", 13)));

        List<OptionButton> pickers = new();
        HBoxContainer columns = UiKit.HBox(14);
        AddChild(columns);

        for (int s = 0; s < 5; s++)
        {
            // The staff rotation can hold fewer than five ids; missing slots get null and render a
            // head plus a bare picker.
            int? pitcherId = s < staff.Rotation.Count ? staff.Rotation[s] : (int?)null;
            Player? pl = pitcherId is { } pid ? career.League.Player(pid) : null;
            // Gives how many turns remain before slot s comes up. With RotationIndex 7, 7 % 5 = 2,
            // so slot 2 gives 0 (imminent), slot 4 gives 2 and slot 1 gives ((1 - 2) + 5) % 5 = 4;
            // adding 5 keeps the C# remainder non-negative.
            int cell = ((s - team.RotationIndex % 5) + 5) % 5;
            bool imminent = cell == 0;

            PanelContainer board = UiKit.Expand(new PanelContainer());
            board.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(
                Palette.Card, imminent ? Palette.Red : Palette.Ink, 2, 6, 2, 2, 3));
            board.ClipContents = true;

            VBoxContainer content = UiKit.VBox(0);
            board.AddChild(content);

            PanelContainer head = new();
            head.AddThemeStyleboxOverride("panel",
                ThemeFactory.BoxCached(imminent ? Palette.Red : Palette.Ink, null, 0, 0, 10, 3));
            // Before the Draft phase the tag reads "PRÓXIMO" for the imminent slot, otherwise the
            // current jornada plus the slot's offset (jornada 20, offset 3 gives "J23"); from the
            // Draft on it is empty.
            head.AddChild(UiKit.HBox(0,
                UiKit.Label($"ABRIDOR {s + 1}", 15, Palette.Card, Fonts.Display),
                UiKit.Spacer(true, false),
                UiKit.Label(career.State.Phase < SeasonPhase.Draft
                    ? (imminent ? "PRÓXIMO" : $"J{career.State.Jornada + cell}") : "",
                    13, Palette.Card, Fonts.DisplayBold)));
            content.AddChild(head);

            if (pl != null)
            {
                PanelContainer hero = new();
                hero.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0)));
                hero.AddChild(new Portrait(team, pl.Id, true, 128));
                content.AddChild(CardLink.Wrap(hero, CardRef.Player(pl.Id)));

                PitchingLine line = career.Stats.PitchingFor(pl.Id);
                // Fatigue is rounded to a whole percent, and that one value feeds both the meter
                // and the label.
                int fatigue = (int)Math.Round(pl.Fatigue);
                VBoxContainer block = UiKit.VBox(4);
                MarginContainer margin = new();
                foreach (string side in new[] { "margin_left", "margin_right" })
                    margin.AddThemeConstantOverride(side, 10);
                margin.AddThemeConstantOverride("margin_top", 6);
                margin.AddThemeConstantOverride("margin_bottom", 8);
                margin.AddChild(block);
                block.AddChild(CardLink.Name(pl.FullName, 15, CardRef.Player(pl.Id),
                    Fonts.BodyBold));
                block.AddChild(UiKit.Mono(
                    $"{line.W}-{line.L} · {Fmt.Era(line.Era)} PCL · {line.SO} K"));
                block.AddChild(Help.WithHelp(
                    UiKit.Mono(PitchArsenal.Line(pl)), "tipo_lanzamiento"));
                block.AddChild(Help.WithHelp(UiKit.HBox(8,
                    UiKit.Label("FATIGA", 12, Palette.Ink, Fonts.DisplayBold),
                    MeterBar(fatigue), UiKit.Label($"{fatigue}%", 12,
                        FatigueColor(fatigue), Fonts.MonoSemi)), "cansancio"));

                // The picker starts on the current starter; pickers are appended in slot order, so
                // that order becomes the rotation order on save.
                OptionButton picker = Picker(pitchers, pl.Id);
                pickers.Add(picker);
                block.AddChild(picker);
                content.AddChild(margin);
            }
            else
            {
                // An empty slot's picker gets no explicit selection.
                OptionButton picker = Picker(pitchers, null);
                pickers.Add(picker);
                content.AddChild(picker);
            }
            columns.AddChild(board);
        }

        HBoxContainer below = UiKit.Expand(UiKit.HBox(22), true, true);
        AddChild(below);

        VBoxContainer bullpen = UiKit.VBox(8);
        bullpen.CustomMinimumSize = new Vector2(320, 0);
        bullpen.AddChild(UiKit.Heading("Cerrador"));
        // The closer picker is created here but added after the closer panel, so it sits below it.
        OptionButton closerPick = Picker(pitchers, staff.Closer);
        // The closer panel is shown only when the staff has a closer.
        if (staff.Closer is { } closerId)
        {
            Player closer = career.League.Player(closerId);
            PitchingLine line = career.Stats.PitchingFor(closerId);
            PanelContainer hero = new()
            {
                ClipContents = true,
            };
            hero.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(
                Palette.Card, Palette.Ink, 3, 6, 3, 3, 4));
            PanelContainer visual = new();
            visual.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0)));
            visual.AddChild(new Portrait(team, closerId, true, 112));
            VBoxContainer copy = UiKit.VBox(2,
                CardLink.Name(closer.FullName, 16, CardRef.Player(closerId), Fonts.BodyBold),
                UiKit.Label($"{line.SV} SV", 30, Palette.Ink, Fonts.Display),
                UiKit.Mono(Fmt.Era(line.Era) + " PCL · " + line.IPDisplay + " EL"));
            copy.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            MarginContainer copyFrame = new();
            copyFrame.AddThemeConstantOverride("margin_left", 12);
            copyFrame.AddThemeConstantOverride("margin_right", 12);
            copyFrame.AddChild(copy);
            hero.AddChild(UiKit.HBox(0, CardLink.Wrap(visual, CardRef.Player(closerId)),
                UiKit.Expand(copyFrame)));
            bullpen.AddChild(hero);
        }
        bullpen.AddChild(closerPick);
        // Stays empty until a save attempt fails its checks or SetRotation returns an error.
        Label status = UiKit.Paragraph("");
        bullpen.AddChild(status);
        bullpen.AddChild(UiKit.HBox(10,
            Help.WithHelp(UiKit.Button("Automática", () =>
            {
                // Passing nulls clears the manual override; the result of Act is not checked on
                // this path.
                GameState.Act(new SetRotation(null, null));
                GameState.Save();
                shell.Refresh();
            }), "automatica"),
            UiKit.PrimaryButton("Guardar rotación", () =>
            {
                // Each item's id is a player id, so these are the chosen player ids in slot order;
                // Godot returns -1 for a picker with nothing selected.
                List<int> chosen = pickers.Select(p => p.GetSelectedId()).ToList();
                int closer = closerPick.GetSelectedId();
                // Repeating a pitcher leaves fewer than five distinct ids, e.g. the same id in two
                // slots gives 4, and nothing is sent.
                if (chosen.Distinct().Count() != 5) { status.Text = "Elige cinco abridores distintos."; return; }
                if (chosen.Contains(closer)) { status.Text = "El cerrador no puede estar en la rotación."; return; }
                // A negative closer id, meaning no selection, is sent as no closer. A non-null
                // error is shown and the save is skipped.
                string? error = GameState.Act(new SetRotation(chosen, closer < 0 ? null : closer));
                if (error != null) { status.Text = error; return; }
                GameState.Save();
                shell.Toast("Rotación guardada");
                shell.Refresh();
            })));
        below.AddChild(bullpen);

        VBoxContainer relief = UiKit.Expand(UiKit.VBox(8), true, true);
        relief.AddChild(UiKit.Heading("Bullpen"));
        RowTable table = new(
            new RowTable.Col("", 62),
            new RowTable.Col("Relevista", 180, default, true),
            new RowTable.Col("L", 30, HorizontalAlignment.Center),
            new RowTable.Col("VEL·CTL·MOV", 92, HorizontalAlignment.Center),
            new RowTable.Col("PCL", 52, HorizontalAlignment.Right),
            new RowTable.Col("EL", 52, HorizontalAlignment.Right),
            new RowTable.Col("Fatiga", 150, default, false, "cansancio"));
        // Relievers are the sorted pitchers outside the saved rotation and closer. This uses the
        // staff, not the picker choices, so the table only changes after a refresh.
        foreach (Player p in pitchers.Where(p =>
            !staff.Rotation.Contains(p.Id) && p.Id != staff.Closer))
        {
            PitchingLine line = career.Stats.PitchingFor(p.Id);
            int fatigue = (int)Math.Round(p.Fatigue);
            // Each row is 48 high and opens the player's page when clicked.
            table.AddRow(48, new Control[]
                {
                    RosterScreen.PortraitCell(team, p.Id, 44),
                    UiKit.VBox(0,
                        RowTable.Text(p.FullName, 15),
                        RowTable.Mono(PitchArsenal.Line(p), 11, null, false)),
                    RowTable.Mono(Fmt.Hand(p.Throws), 14, null, false),
                    RowTable.Mono($"{RatingMath.Display(p.Pitch.Velocity)}·{RatingMath.Display(p.Pitch.Control)}·{RatingMath.Display(p.Pitch.Movement)}", 14),
                    RowTable.Mono(Fmt.Era(line.Era)),
                    RowTable.Mono(line.IPDisplay, 13, null, false),
                    UiKit.HBox(6, MeterBar(fatigue), UiKit.Label($"{fatigue}%", 12,
                        FatigueColor(fatigue), Fonts.MonoSemi)),
                },
                false, () => shell.OpenPlayer(p.Id));
        }
        relief.AddChild(UiKit.Scroll(table));
        below.AddChild(relief);
    }

    /// <summary>
    /// Adds one item per pitcher, with the player id as the item id, a label showing ratings and
    /// arsenal, and " · LES" for injured players. A given id is turned into an item index before
    /// selecting it.
    /// </summary>
    private static OptionButton Picker(List<Player> pitchers, int? selected)
    {
        OptionButton button = new()
        {
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            FitToLongestItem = false,
            ClipText = true,
        };
        foreach (Player p in pitchers)
        {
            button.AddItem($"{p.ShortName} (VEL {RatingMath.Display(p.Pitch.Velocity)} · CTL {RatingMath.Display(p.Pitch.Control)} · MOV {RatingMath.Display(p.Pitch.Movement)} · RES {RatingMath.Display(p.Pitch.Stamina)} · {PitchArsenal.Line(p)}){(p.IsInjured ? " · LES" : "")}", p.Id);
        }
        if (selected is { } id) button.Select(button.GetItemIndex(id));
        return button;
    }

    /// <summary>
    /// Above 45 is red, 16 to 45 is gold, and 15 or less is green; so 45 shows gold and 46 shows
    /// red.
    /// </summary>
    private static Color FatigueColor(int f) => f > 45 ? Palette.Red : (f > 15 ? Palette.Gold : Palette.Green);

    /// <summary>
    /// With the default width of 0 the box expands to fill its row; otherwise it keeps the given
    /// width. The box is always 8 high.
    /// </summary>
    private static Control MeterBar(int f, int width = 0)
    {
        Control box = new() { CustomMinimumSize = new Vector2(width, 8) };
        if (width == 0) box.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        box.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        ColorRect track = new() { Color = new Color(Palette.Ink, 0.10f) };
        track.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        ColorRect fill = new()
        {
            Color = FatigueColor(f),
            AnchorBottom = 1,
            AnchorRight = Math.Clamp(f / 100f, 0, 1),
        };
        // The track is added first so the fill draws on top of it.
        box.AddChild(track);
        box.AddChild(fill);
        return box;
    }
}
