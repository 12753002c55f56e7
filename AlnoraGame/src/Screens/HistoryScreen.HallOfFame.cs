/*
 * Builds the Hall of Fame page of the history screen as an iterator, with a table of induction
 * classes on the left and a plaque preview on the right. Classes come from both inductees and
 * votes, newest first. Each class gets a header band summing up its vote, one clickable row per
 * inductee, and an optional band of near misses. Every row is stored in _hofRows with its player
 * id so ShowPlaque can restyle the selection later. The method suspends after each row, so the
 * page fills in as the caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;
using static Alnora.Game.Ui.UiKit;
using static Alnora.Game.Ui.Ledger;

namespace Alnora.Game.Screens
{
    public partial class HistoryScreen : VBoxContainer
    {
        private IEnumerable<bool> BuildSalon(VBoxContainer page)
        {
            var d = _d;
            // Votes are merged in so that a class where nobody entered still gets its band and
            // vote summary.
            var classes = d.Hof.Select(e => e.ClassSeason).Concat(d.Votes.Select(v => v.ClassSeason))
                .Distinct().OrderByDescending(x => x).ToList();
            if (classes.Count == 0)
            {
                page.AddChild(UiKit.Paragraph(
                    "Todavía no hay votaciones. Un jugador entra a la papeleta " +
                    "5 temporadas después de retirarse, y entra al Salón si su carrera y sus premios pasan la línea de 300 puntos.", 15));
                // Nothing else is added when there is no data, including the plaque panel.
                yield break;
            }

            var body = UiKit.Expand(UiKit.HBox(18), true);
            page.AddChild(body);
            var table = Loose(UiKit.Expand(new LedgerTable(new[] {
                new LCol("Miembro", 200, Expand: true), new LCol("Pos", 40, HorizontalAlignment.Center),
                new LCol("Equipos", 110), new LCol("Carrera", 180), new LCol("Valor", 70, HorizontalAlignment.Right)}, true, 14), true, true));
            foreach (var cls in classes)
            {
                var entries = d.Hof.Where(e => e.ClassSeason == cls).OrderByDescending(e => e.Score).ToList();
                var vote = d.Votes.FirstOrDefault(v => v.ClassSeason == cls);
                var line = vote != null
                    ? $"línea {vote.Line:0} puntos · {vote.Ballots} en la papeleta · " + (entries.Count > 0 ? $"{entries.Count} entra{(entries.Count == 1 ? "" : "n")}" : "nadie entró")
                    : $"{entries.Count} miembro{(entries.Count == 1 ? "" : "s")}";
                var band = UiKit.HBox(12, UiKit.Label($"CLASE {cls} SN", 18, Palette.OnInk, Fonts.Display),
                    UiKit.Label(line, 12, Palette.OnInk, Fonts.Mono));
                table.AddBand(band, Palette.Ink);
                foreach (var e in entries)
                {
                    var plq = new PCell(44, 15);
                    table.Track(plq.Face);
                    // Picks the team for the plaque face: the uniform team if one is set, else the
                    // first listed team, else the user's team.
                    int tid = e.Plaque.UniformTeamId ?? (e.Plaque.Teams.Count > 0 ? e.Plaque.Teams[0].TeamId : _c.State.UserTeamId);
                    plq.Set(T(tid), e.PlayerId, PName(e.PlayerId), Plaque.SpanOf(e.Plaque));
                    var chips = new Chips(4, 24f);
                    chips.Set(_c, e.Plaque.Teams.Select(t => t.TeamId).ToList());
                    var row = table.AddRow(56, plq.Root, RowTable.Mono(PositionInfo.Abbr(e.Plaque.Position), 13),
                        chips.Root, Ell(RowTable.Mono(Plaque.NumbersLine(e.Plaque), 12), 20), RowTable.Big(Plaque.Signed(e.Plaque.CareerValue), 22));
                    // Flags rows for players who played for the user's team, and ShowPlaque reuses
                    // this flag when it restyles rows.
                    row.Mine = e.Plaque.Teams.Any(t => t.TeamId == _c.State.UserTeamId);
                    var entry = e;
                    row.OnClick(() => ShowPlaque(entry));
                    _hofRows.Add((row, e.PlayerId));
                    yield return Warm(row);
                }
                if (vote != null && vote.NearMisses.Count > 0)
                {
                    // The shortfall is floored at 1, so a score of 299.7 against a line of 300
                    // reads "le faltaron 1" instead of rounding to 0.
                    var nm = string.Join("   ", vote.NearMisses.Select(n => $"{PName(n.PlayerId)} · {n.Score:0} pts, le faltaron {Math.Max(1, vote.Line - n.Score):0}"));
                    var m = Ell(UiKit.Label("Se quedan cerca: " + nm, 12, Palette.InkSoft, Fonts.Mono), 20);
                    m.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                    table.AddBand(m, Palette.RowAlt);
                }
            }
            body.AddChild(table);
            var right = Loose(UiKit.VBox(8));
            right.CustomMinimumSize = new Vector2(420, 0);
            right.AddChild(H2("La placa", 20));
            if (d.Hof.Count > 0)
            {
                // Adds one more suspension before the plaque panel is built.
                yield return true;
                _plaque = new Plaque(0.8f);
                right.AddChild(_plaque);
                right.AddChild(UiKit.Mono("Elige un miembro para ver su placa.", 12));
                // Runs after the loop because ShowPlaque needs both _plaque and the filled
                // _hofRows. It previews the first entry in d.Hof, which is not necessarily the top
                // score.
                ShowPlaque(d.Hof[0]);
            }
            else
                right.AddChild(UiKit.Paragraph("Nadie ha entrado todavía.", 15));
            body.AddChild(right);
        }

        private void ShowPlaque(HallOfFameEntry e)
        {
            // Clicks do nothing before the plaque exists, and also when there are no members.
            if (_plaque == null) return;
            _plaque.Set(_c, e, _d.BestRank.GetValueOrDefault(e.PlayerId));
            // Restyles every stored row so that only rows with the chosen player id appear
            // selected.
            foreach (var (row, pid) in _hofRows)
                row.AddThemeStyleboxOverride("panel", Ledger.RowBox(row.Mine, 16, selected: pid == e.PlayerId));
        }
    }
}
