/*
 * Builds the trade screen's layout in three steps, with each yield return true ending one step so
 * the caller can spread the work over several calls. The steps are a header with the title, status
 * text and offers button plus a rival band, then the user's panel, a central ticket panel and the
 * rival's panel with a canvas layer, and finally the choice of rival. That last step may also
 * preload one player from _preset into the give or get list.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix;
using QualeNix.Development;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class TradeScreen : VBoxContainer, IStagedBuild
{
    private IEnumerator<bool> Stage(Godot.Collections.Dictionary content)
    {
        _status = Ui.Help.WithHelp(UiKit.Mono("", 13), "ventana", true);

        _offersBtn = Ui.Help.WithHelp(UiKit.Button("Ofertas", () => _offers.Open(), 0), "ofertas", false);
        _offersBtn.FocusMode = Control.FocusModeEnum.None;
        AddChild(UiKit.HBox(14,
            UiKit.Title("Cambios", 32),
            _status,
            UiKit.Spacer(), _offersBtn));
        var band = new PanelContainer();
        band.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 6, 12, 4, 3));
        _bandRow = UiKit.HBox(4, UiKit.Label("RIVAL", 15, Palette.InkSoft, Ui.Fonts.Spaced(Ui.Fonts.Display, 2)));
        band.AddChild(_bandRow); AddChild(band);
        yield return true;

        var row = UiKit.Expand(UiKit.HBox(14));
        _mine = new TradePanel(this, true); _theirs = new TradePanel(this, false);
        row.AddChild(UiKit.Expand(_mine));
        _ticket = new PanelContainer { CustomMinimumSize = new Vector2(320, 0) };
        _ticket.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 4, 4, 12, 8, 5));
        row.AddChild(_ticket);
        row.AddChild(UiKit.Expand(_theirs));
        AddChild(row);
        _layer = new CanvasLayer { Layer = 20 };
        AddChild(_layer);
        yield return true;

        // Precarga desde la ficha/cesión: armado por código (el usuario luego puede tocarlo).
        var p = _preset;
        // Rival order: preset rival unless it is Me, else the first open offer's sender, else the
        // last rival if it is still a league team other than Me, else the first team that is not
        // Me.
        int rival = p?.Rival is { } pr && pr != Me ? pr
            : C.OpenOffers.FirstOrDefault()?.FromTeamId is { } oid ? oid
            : _lastRival != 0 && _lastRival != Me && C.League.Teams.Any(t => t.Id == _lastRival) ? _lastRival
            : C.League.Teams.First(t => t.Id != Me).Id;
        SetRival(rival, false);
        if (p?.Player is { } id && C.League.Players.TryGetValue(id, out var pl))
        {
            var piece = TradePiece.Of(pl);
            // A player who belongs to neither side is not added to either list.
            if (pl.TeamId == Me) _give.Add(piece);
            else if (pl.TeamId == _rival) _get.Add(piece);
            if (pl.Status == PlayerStatus.Cantera)
                (pl.TeamId == Me ? _mine : _theirs).Tab = "Sub-23"; // la ficha a la vista
        }
    }
}

internal static class NodeExt
{
    /// <summary>
    /// Runs act on the node and returns that same node, so setup can be chained inside an
    /// expression.
    /// </summary>
    public static T Also<T>(this T node, System.Action<T> act) { act(node); return node; }
}
