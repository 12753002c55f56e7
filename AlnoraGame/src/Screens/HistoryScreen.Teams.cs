/*
 * Builds the history screen's teams page as an iterator, so the caller drives construction by
 * enumerating it, and nothing after a yield runs until the next step. It first fills a ranked
 * table with one clickable row per team. It then pre-builds a hidden single-team view with a
 * summary band, a season table, a head-to-head list, playoff series and franchise records. Every
 * row there is created empty up front and kept in a field list (_tvRows, _h2hRows, _serRows,
 * _frRows) so other code can fill rows in place. Record adds headers and blank rows to the
 * franchise card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.History;
using QualeNix.Models;
using Alnora.Game.Audio;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.UiKit;

namespace Alnora.Game.Screens;

public partial class HistoryScreen : VBoxContainer
{
    private IEnumerable<bool> BuildEquipos(VBoxContainer page)
    {
        // Copied into a local so the sort and row lambdas below read one snapshot of _d.
        var d = _d;
        var cols = new LCol[]
        {
            new("", 92, HorizontalAlignment.Center),
            new("Títulos", 170),
            new("Último", 76),
            new("G-P", 104, HorizontalAlignment.Right),
            new("Ave", 60, HorizontalAlignment.Right),
            new("Mejor temporada", 160), new("Postemporadas", 116, HorizontalAlignment.Center),
            new("Sequía", 150, HorizontalAlignment.Right),
            new("", 30, HorizontalAlignment.Center),
        };
        var teamList = Loose(UiKit.Expand(new LedgerTable(cols, true, 14), true, true));
        // Sorts by titles, most first, then by win percentage; a team with no games counts as 0
        // instead of dividing by zero, so 50-30 ranks as 0.625 and 0-0 as 0.
        var teams = _c.League.Teams.OrderByDescending(t => d.Summaries[t.Id].Titles).ThenByDescending(t => d.Summaries[t.Id].W + d.Summaries[t.Id].L > 0 ? (double)d.Summaries[t.Id].W / (d.Summaries[t.Id].W + d.Summaries[t.Id].L) : 0);
        foreach (var t in teams)
        {
            var s = d.Summaries[t.Id];
            // Last season the team won the title, or null if it never did, which shows as "—" in
            // the "Último" column.
            var last = d.TeamSeasons[t.Id].LastOrDefault(r => r.Champion);

            Control lastCell;
            // Teams without a title get a "never champion" pill in the drought column instead of a
            // count.
            if (s.Titles == 0)
            {
                var pill = Ledger.Pill(out var pillText, 12);
                Ledger.SetPill(pill, pillText, "NUNCA CAMPEÓN", 3);
                lastCell = pill;
            }
            else
            {
                // A drought of 0 means the team is the reigning champion; otherwise it pluralises,
                // so 1 gives "1 temporada" and 3 gives "3 temporadas".
                string drought = s.CurrentDrought != 0 ? $"{s.CurrentDrought} temporada{(s.CurrentDrought != 1 ? "s" : "")}" : "Campeón vigente";
                lastCell = RowTable.Mono(drought, 13);
            }

            var trophies = new TrophyRow(26, 130) { Count = s.Titles };
            var row = teamList.AddRow(50,
                Ledger.TeamLogo(t.Abbr, 84, 42),
                HBox(8, Label(s.Titles.ToString(), 24, s.Titles > 0 ? Palette.Ink : Palette.Muted, Fonts.Display), trophies),
                RowTable.Mono(last != null ? Ledger.Sn(last.Season) : "—", 13),
                RowTable.Mono($"{s.W}-{s.L}", 13),
                RowTable.Mono(s.W + s.L > 0 ? Fmt.Pct((double)s.W / (s.W + s.L)) : "—", 13),
                RowTable.Mono(s.Best != null ? $"{s.Best.W}-{s.Best.L} · {Ledger.Sn(s.Best.Season)}" : "—", 13),
                RowTable.Mono($"{s.PlayoffAppearances} de {s.Seasons}", 13),
                lastCell,
                RowTable.Big("›", 22));
            // Flags the user's own team row.
            row.Mine = t.Id == _c.State.UserTeamId;
            int id = t.Id;
            // The click handler uses id, the value copied just above, so each row opens its own
            // team.
            row.OnClick(() => { AudioHub.Ui("page"); OpenTeam(id); });
            // Each team row is a pause point in construction.
            yield return Warm(row);
        }

        // _teamList is only assigned after every team row has been yielded, so it stays unset
        // while the table is still being built.
        _teamList = teamList;
        page.AddChild(teamList);

        // Vista de un equipo
        _teamView = UiKit.Expand(VBox(10), true, true);
        // The single-team view starts hidden; OpenTeam and CloseTeam switch between it and the
        // team list.
        _teamView.Visible = false;
        page.AddChild(_teamView);
        var back = Button("← Equipos", CloseTeam);
        back.FocusMode = FocusModeEnum.None;
        _tvTitle = Label("", 30, Palette.Ink, Fonts.Display);
        _tvSpan = Mono("");
        _tvTitleLink = new CardLink(_tvTitle);
        _teamView.AddChild(HBox(14, back, _tvTitleLink, Spacer(), _tvSpan));

        // Banda de resumen del equipo: un bloque por cifra, separados por una regla fina.
        var band = new PanelContainer();
        band.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 0, 0, 3));
        var bandFrame = HBox(0);
        band.AddChild(bandFrame);
        string[] bandLabels = { "Títulos", "G-P histórico", "Mejor", "Peor", "Racha ganadora", "Racha perdedora", "Sequía" };
        // Builds one cell per label. The (value, span) pair is appended to _band in label order,
        // so _band[i] belongs to bandLabels[i].
        for (int i = 0; i < bandLabels.Length; i++)
        {
            var value = Label("", 26, Palette.Ink, Fonts.Display);
            var span = Ledger.Ell(Label("", 11, Palette.InkSoft, Fonts.Mono), 20);
            Control valueCell = value;
            // Only the first cell, titles, also gets a trophy row beside its number.
            if (i == 0)
            {
                _bandTrophies = new TrophyRow(24, 96);
                valueCell = HBox(8, value, _bandTrophies);
            }
            var cell = UiKit.Expand(VBox(-2, Ledger.Kick(bandLabels[i]), valueCell, span), true, false);
            var outer = new MarginContainer();
            outer.AddThemeConstantOverride("margin_left", 12);
            outer.AddThemeConstantOverride("margin_right", 8);
            outer.AddThemeConstantOverride("margin_top", 6);
            outer.AddThemeConstantOverride("margin_bottom", 6);
            outer.AddChild(cell);
            outer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // Los títulos ocupan el bloque mayor de la banda.
            outer.SizeFlagsStretchRatio = i == 0 ? 1.4f : 1f;
            // A 1-pixel rule goes before every cell except the first, so the seven cells are split
            // by six rules.
            if (i > 0)
            {
                bandFrame.AddChild(new ColorRect
                {
                    Color = Ledger.RuleInk,
                    CustomMinimumSize = new Vector2(1, 0),
                });
            }
            bandFrame.AddChild(outer);
            _band.Add((value, span));
        }
        _teamView.AddChild(band);
        yield return true;

        // escenario = temporadas + cara a cara + columna de la derecha
        var stage = UiKit.Expand(HBox(14), true, true);
        _teamView.AddChild(stage);

        _tvSeasons = Loose(UiKit.Expand(new LedgerTable(new LCol[]
            {
                new("Serie", 56),
                new("G-P", 56, HorizontalAlignment.Right),
                new("Zona", 44, HorizontalAlignment.Center),
                new("Postemp.", 96),
                new("MVP del equipo", 110, HorizontalAlignment.Left, true),
                new("Líderes", 112),
            }, true, 13), true, true));

        // The season table gets as many rows as the longest season history of any team, so any
        // team fits without adding rows later. This needs at least one entry in TeamSeasons, since
        // Max throws on an empty sequence.
        int maxSeries = d.TeamSeasons.Values.Max(l => l.Count);

        for (int i = 0; i < maxSeries; i++)
        {
            var p = new PCell(32, 14);
            _tvSeasons.Track(p.Face);
            var pill = Ledger.Pill(out var season, 11);
            var ser = Label("", 11, Palette.Ink, Fonts.Mono);
            var champLabel = Label("CAMPEÓN SUB-23", 10, Palette.Red, Fonts.Spaced(Fonts.DisplayBold, 1));
            champLabel.Visible = false;
            var seasonWrap = VBox(0, pill, champLabel);
            // The wrapper ignores the mouse itself, so it does not act as a hit target over the
            // row.
            seasonWrap.MouseFilter = MouseFilterEnum.Ignore;
            var row = _tvSeasons.AddRow(44, RowTable.Big("", 17),
                RowTable.Mono("", 13), RowTable.Mono("", 13), seasonWrap, p.Root,
                ser);
            // Reaches into the row's layout: its first child is an HBoxContainer, and that
            // container's first three children are the Big and two Mono labels passed to AddRow.
            // This cast breaks if AddRow changes how it lays out cells.
            var rowBox = (HBoxContainer)row.GetChild(0);
            _tvRows.Add((row, (Label)rowBox.GetChild(0), (Label)rowBox.GetChild(1), (Label)rowBox.GetChild(2), pill, season, p, (ser, champLabel)));
            yield return Warm(row);
        }

        stage.AddChild(_tvSeasons);

        // Cara a cara contra cada rival
        var h2hCol = Loose(VBox(0));
        // A loading label shown at the top of the head-to-head list.
        _h2hWait = Mono("Cargando…");
        h2hCol.AddChild(_h2hWait);
        // One row for each rival, which is every team but the one shown, hence Count - 1. The
        // "SSP" logo is only an initial value until a row is filled.
        for (int i = 0; i < _c.League.Teams.Count - 1; i++)
        {
            var logo = Ledger.Logo("SSP", 44, 26);
            var record = Label("", 12, Palette.Ink, Fonts.Mono).Also(s => s.CustomMinimumSize = new Vector2(58, 0));
            var pct = new PctBar { CustomMinimumSize = new Vector2(40, 8), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
            var pctLabel = Label("", 10, Palette.Red, Fonts.Mono).Also(s => s.CustomMinimumSize = new Vector2(44, 0));
            var h2hRow = new PanelContainer
            {
                CustomMinimumSize = new Vector2(0, 30),
            };
            h2hRow.AddThemeStyleboxOverride("panel", Ledger.RowBox());
            h2hRow.AddChild(HBox(6, Ledger.Link(logo), record, pct, pctLabel));
            h2hCol.AddChild(h2hRow);
            _h2hRows.Add((h2hRow, logo, record, pct, pctLabel));
            yield return Warm(h2hRow);
        }

        var h2hCard = LedgerCard.Titled("Cara a cara", "reg. · playoff", Scroll(h2hCol), out _, 18);
        h2hCard.CustomMinimumSize = new Vector2(236, 0);
        stage.AddChild(h2hCard);

        // Columna de la derecha: series de play-off y récords de la franquicia.
        const int serW = 44, roundW = 66;
        var rightCol = Loose(VBox(10));
        rightCol.CustomMinimumSize = new Vector2(306, 0);

        var serList = Loose(VBox(0));
        // Playoff-series rows are sized by d.MaxSeries, not by the local maxSeries used for the
        // season table.
        for (int i = 0; i < d.MaxSeries; i++)
        {
            var season = Label("", 11, Palette.Ink, Fonts.Mono).Also(s => s.CustomMinimumSize = new Vector2(serW, 0));
            var bracket = Label("", 10, Palette.InkSoft, Fonts.Mono).Also(s => s.CustomMinimumSize = new Vector2(roundW, 0));
            var logo = Ledger.Logo("SSP", 40, 24);
            var round = Label("", 17, Palette.Ink, Fonts.Display).Also(s => s.CustomMinimumSize = new Vector2(34, 0));
            var status = Ledger.Ell(Label("", 11, Palette.InkSoft, Fonts.Mono), 20).Also(s => s.SizeFlagsHorizontal = SizeFlags.ExpandFill);
            var row = new PanelContainer
            {
                CustomMinimumSize = new Vector2(0, 30),
            };
            row.AddThemeStyleboxOverride("panel", Ledger.RowBox());
            row.AddChild(HBox(6, season, bracket, Ledger.Link(logo), round, status));
            serList.AddChild(row);
            _serRows.Add((row, season, bracket, logo, round, status));
            yield return Warm(row);
        }

        var serWrap = Scroll(serList);
        serWrap.CustomMinimumSize = new Vector2(0, 186);
        // The card's subtitle label comes back through out into _serSub so it can be changed
        // later.
        var serCard = LedgerCard.Titled("Series de playoff", "", serWrap, out _serSub, 18);
        rightCol.AddChild(serCard);

        _frList = Loose(VBox(0));
        _frWait = Mono("Cargando…");
        _frList.AddChild(_frWait);

        // The franchise card is built in three blocks, each a header followed by blank rows.
        // _frRows therefore holds the leader rows first, then the season-record rows (also
        // FranchiseLeaders.Length of them), then FranchiseGame.Length single-game rows.
        Record("Líderes de la franquicia");
        for (int i = 0; i < FranchiseLeaders.Length; i++)
        {
            // null! passes null on purpose to ask Record for a blank row; the ! only silences the
            // nullable warning.
            Record(null!);
        }

        Record("Récords de temporada");
        for (int i = 0; i < FranchiseLeaders.Length; i++)
        {
            Record(null!);
        }
        yield return true;

        Record("Récords de un juego");
        for (int i = 0; i < FranchiseGame.Length; i++)
        {
            Record(null!);
        }

        var card = LedgerCard.Titled("Franquicia", "líderes y récords", Scroll(_frList), out _, 18);
        card.SizeFlagsVertical = SizeFlags.ExpandFill;

        rightCol.AddChild(card);
        stage.AddChild(rightCol);
    }

    /// <summary>
    /// One line of the franchise card: with a title, a kicker over the block that follows; with
    /// null, an empty hidden row (face, category, who, value) that FillRecordRow fills later.
    /// </summary>
    private void Record(string title)
    {
        // A non-null title adds only a bottom-aligned kicker header and returns, so no entry is
        // added to _frRows for headers.
        if (title != null)
        {
            var head = Ledger.Kick(title, 12);
            head.CustomMinimumSize = new Vector2(0, 26);
            head.VerticalAlignment = VerticalAlignment.Bottom;
            _frList.AddChild(head);
            return;
        }
        var face = new LedgerFace(30, true) { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var num = Label("", 10, Palette.InkSoft, Fonts.Spaced(Fonts.DisplayBold, 1));
        var who = Ledger.Ell(Label("", 12, Palette.Ink, Fonts.BodySemi), 20);
        var value = Label("", 18, Palette.Ink, Fonts.Display, HorizontalAlignment.Right);
        value.CustomMinimumSize = new Vector2(52, 0);
        var text = VBox(-3, num, new CardLink(who));
        text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The text stack takes no mouse input itself; the name inside it is wrapped in its own
        // CardLink.
        text.MouseFilter = MouseFilterEnum.Ignore;
        // Blank rows start hidden.
        var row = new PanelContainer { CustomMinimumSize = new Vector2(0, 40), Visible = false };
        row.AddThemeStyleboxOverride("panel", Ledger.RowBox());
        row.AddChild(HBox(8, new CardLink(face), text, value));
        _frList.AddChild(row);
        // The tuple order (row, face, num, who, value) is the layout that code reading _frRows
        // expects.
        _frRows.Add((row, face, num, who, value));
    }
}
