/*
 * Builds the trades page of the history screen as an iterator, so the caller can spread the work
 * across frames between yields. With no trades it adds one paragraph and stops. Otherwise it
 * builds a season index on the left and a table on the right with one row per trade. Index entries
 * and _tradeSeasons are filled in the same order, so index position i means season
 * _tradeSeasons[i].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.History;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// El Historial en pantalla. Es todo lo que ha pasado en la liga:
/// <para>
/// <b>Cambios</b> entre equipos: quién cedió, quién recibió y en qué
/// temporada, filtrables por temporada y por equipo.
/// </para>
/// </summary>
public partial class HistoryScreen : VBoxContainer
{
    private IEnumerable<bool> BuildCambios(VBoxContainer page)
    {
        var d = _d;

        // =====================================================================
        // CAMBIOS
        // =====================================================================
        if (d.Trades.Count == 0)
        {
            page.AddChild(UiKit.Paragraph(
                "Todavía no se ha hecho ningún cambio. Cada cambio, tuyo o " +
                "entre equipos de la IA, queda aquí con lo que dio cada lado.", 15));
            // Ending here means no table, index or handlers are created by this method.
            yield break;
        }

        var tbody = UiKit.Expand(UiKit.HBox(18), true, true);
        page.AddChild(tbody);

        var idxCol = UiKit.VBox();
        idxCol.CustomMinimumSize = new Vector2(180, 0);

        _tradeIndex = UiKit.Expand(new LedgerIndex(), true, true);
        _tradeIndex.AddGroup("Temporada");
        _tradeIndex.AddItem("Todas", d.Trades.Count.ToString());
        // -1 pairs with the "Todas" entry at index position 0, keeping both lists aligned.
        _tradeSeasons.Add(-1);

        // Seasons are listed newest first. For example, trades in seasons 3, 3 and 5 give Todas
        // (3), then season 5 (1), then season 3 (2).
        foreach (var g in d.Trades.GroupBy(t => t.Season).OrderByDescending(g => g.Key))
        {
            _tradeIndex.AddItem(Ledger.Sn(g.Key), g.Count().ToString());
            _tradeSeasons.Add(g.Key);
        }

        idxCol.AddChild(_tradeIndex);
        tbody.AddChild(idxCol);

        var tcol = Loose(UiKit.Expand(UiKit.VBox(), true, true));

        _tradeSub = UiKit.Mono("");
        _tradeTeam = new TeamFilter(_c);
        tcol.AddChild(UiKit.HBox(12, Ledger.H2("Cambios"), _tradeSub));
        tcol.AddChild(_tradeTeam.Root);
        // The first yield comes once the header and team filter are in place.
        yield return true;

        _tradeTable = UiKit.Expand(new LedgerTable(new[]
            {
                new LCol("Serie", 70),
                new LCol("Equipo", 76, HorizontalAlignment.Center), new LCol("Entrega", 250, Expand: true),
                new LCol("Equipo", 76, HorizontalAlignment.Center), new LCol("Entrega", 250, Expand: true),
                new LCol("Tipo", 92, HorizontalAlignment.Center),
            }), true, true);

        _tradeEmpty = UiKit.Mono("", 13);
        _tradeEmpty.Visible = false;
        tcol.AddChild(_tradeEmpty);
        tcol.AddChild(_tradeTable);

        tbody.AddChild(tcol);

        // Un cambio por fila; cada lado del trueque va en su columna.
        foreach (var t in d.Trades)
        {
            var (a, ap) = Pieces(t, t.TeamA);
            var (b, bp) = Pieces(t, t.TeamB);
            // Row height follows the side with more lines, counted as at least one. For example, 3
            // against 1 gives 3*36+10 = 118, while 0 against 0 gives 46, which is raised to the 56
            // floor below.
            int lines = Math.Max(1, Math.Max(ap, bp));

            var when = UiKit.VBox(-4,
                RowTable.Big(Ledger.Sn(t.Season), 18),
                RowTable.Mono(TradeWhen(t), 12, Palette.InkSoft));
            when.MouseFilter = Control.MouseFilterEnum.Ignore;

            var type = UiKit.VBox(4);
            type.MouseFilter = Control.MouseFilterEnum.Ignore;

            var chip = Ledger.Pill(out var lab);
            // Any kind other than Human or OnlineClub shows as IA.
            var (txt, tone) = t.Kind switch
            {
                TradeKind.Human => ("HUMANO", 2),
                TradeKind.OnlineClub => ("EN LÍNEA", 2),
                _ => ("IA", 1)
            };
            Ledger.SetPill(chip, lab, txt, tone);
            chip.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            type.AddChild(chip);
            if (t.Vetoed)
            {
                var veto = Ledger.Pill(out var l2);
                Ledger.SetPill(veto, l2, "VETADO", 3);
                veto.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
                type.AddChild(veto);
                // A vetoed trade dims both sides to half opacity and adds a second pill.
                a.Modulate = b.Modulate = new Color(1, 1, 1, 0.5f);
            }

            var row = _tradeTable.AddRow(
                Math.Max(56, lines * 36 + 10),
                when, Ledger.TeamLogo(T(t.TeamA).Abbr, 72, 40), a,
                Ledger.TeamLogo(T(t.TeamB).Abbr, 72, 40), b, type);

            // Rows involving the user's team are flagged.
            row.Mine = t.Involves(_c.State.UserTeamId);
            // Each row is kept with its trade, so season and team filters can act on them later.
            _tradeRows.Add((row, t));
            yield return Warm(row);
        }

        // Handlers are attached only after every row exists. Pick(0) then selects "Todas" as the
        // starting view.
        _tradeIndex.Picked += OnTradeSeasonPicked;
        _tradeTeam.Picked += ShowTrades;
        _tradeIndex.Pick(0);
    }    
}
