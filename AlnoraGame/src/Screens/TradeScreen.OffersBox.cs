/*
 * Builds a full-screen overlay, nested in the trade screen, that lists up to six open trade offers
 * from the career and lets the player accept, reject or open each one at the trading table. The
 * constructor builds six fixed rows once. Open fills them from the first six entries of
 * career.OpenOffers, hides the unused rows and stores each row's offer in _shown, so the row
 * buttons act on whatever offer was last drawn there. Each row re-runs the trade check to list
 * problems and to enable or disable Accept. A backdrop click or Cerrar hides the overlay, and
 * rejecting an offer redraws the list.
 */
using System;
using System.Linq;
using Godot;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Trade;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class TradeScreen : VBoxContainer, IStagedBuild
{
    /// <summary>Caja de ofertas en pantalla entera, encima de todo: hasta seis ofertas abiertas,
    /// cada una con aceptar, rechazar o abrir en la mesa.</summary>
    private partial class OffersBox : Godot.Control
    {
        /// <summary>
        /// The row widgets are created once and reused by every Open call. Each tuple keeps the
        /// pieces that Open rewrites for each offer.
        /// </summary>
        private readonly (PanelContainer Row, TextureRect Logo, Label Title, Label Detail, Label Warn,
            Button Accept, Button Reject, Button Open)[] _rows = new (PanelContainer, TextureRect, Label,
            Label, Label, Button, Button, Button)[6];
        /// <summary>
        /// Holds the offer drawn in each row slot, or null when the row is hidden. Button callbacks
        /// read this at click time rather than capturing an offer, so they follow the latest
        /// refill.
        /// </summary>
        private readonly TradeOffer?[] _shown = new TradeOffer?[6];

        public OffersBox(TradeScreen o)
        {
            _o = o;
            Visible = false;
            SetAnchorsPreset(LayoutPreset.FullRect);
            // Stop keeps clicks from reaching the trade screen underneath while the overlay is up.
            MouseFilter = MouseFilterEnum.Stop;

            var dim = new ColorRect { Color = new Color(Palette.Ink, 0.45f) };
            dim.SetAnchorsPreset(LayoutPreset.FullRect);
            // Any mouse press that lands on the dimmed backdrop, outside the card, closes the
            // overlay.
            dim.GuiInput += e => { if (e is InputEventMouseButton { Pressed: true }) Close(); };
            AddChild(dim);

            // Ignore lets clicks outside the card pass through this full-screen layer to the
            // backdrop, so closing by clicking outside keeps working.
            var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
            center.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(center);

            var card = new PanelContainer { CustomMinimumSize = new Vector2(880, 0) };
            card.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card,
                Palette.Ink, 4, 6, 0, 0, 8));
            var body = UiKit.VBox();

            var header = UiKit.HBox(10, UiKit.Label("Ofertas recibidas", 24, Palette.Ink,
                    Fonts.Display),
                UiKit.Spacer(),
                UiKit.Button("Cerrar", Close));
            var headerPad = new MarginContainer();
            foreach (var (side, size) in new[] { ("left", 14), ("right", 14), ("top", 10), ("bottom", 10) })
                headerPad.AddThemeConstantOverride("margin_" + side, size);
            headerPad.AddChild(header);
            body.AddChild(headerPad);
            body.AddChild(UiKit.Rule());

            for (var i = 0; i < 6; i++)
            {
                // A per-iteration copy is needed because the lambdas would otherwise share the
                // loop variable and all see 6, which is out of range for _shown.
                var idx = i;
                var logo = Art.Picture(null, 42, 52);
                var title = UiKit.Label("", 17, Palette.Ink, Fonts.DisplayBold);
                var detail = UiKit.Label("", 14, Palette.Ink, Fonts.Body);
                detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                var warn = UiKit.Label("", 12, Color.FromHtml("#7A5A12"), Fonts.BodySemi);
                warn.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                var text = UiKit.VBox(2, title, detail, warn);
                text.SizeFlagsHorizontal = SizeFlags.ExpandFill;

                var accept = UiKit.PrimaryButton("Aceptar", () =>
                {
                    // Accept does not redraw the list here, unlike Reject.
                    if (_shown[idx] is { } offer) _o.AcceptOffer(offer);
                });
                var reject = UiKit.Button("Rechazar", () =>
                {
                    if (_shown[idx] is { } offer)
                    {
                        _o.RejectOffer(offer);
                        // Redraws every row from the current OpenOffers after the rejection is
                        // handled.
                        Open();
                    }
                });
                var open = UiKit.Button("Abrir en la Mesa", () =>
                {
                    if (_shown[idx] is { } offer) _o.OpenOffer(offer);
                });
                foreach (var btn in new[] { accept, reject, open })
                {
                    // With no focus, clicking a button leaves no focus outline and keyboard focus
                    // does not land on these rows.
                    btn.FocusMode = FocusModeEnum.None;
                    btn.SizeFlagsVertical = SizeFlags.ShrinkCenter;
                }

                var rowPad = new MarginContainer();
                foreach (var (side, size) in new[] { ("left", 14), ("right", 14), ("top", 10), ("bottom", 10) })
                    rowPad.AddThemeConstantOverride("margin_" + side, size);
                rowPad.AddChild(UiKit.HBox(12, logo, text, accept, reject, open));
                var row = new PanelContainer();
                row.AddChild(rowPad);
                body.AddChild(row);
                _rows[i] = (row, logo, title, detail, warn, accept, reject, open);
            }

            // Shown only when there are no offers. Open toggles its padded parent, not the label
            // itself.
            _none = UiKit.Label("No hay ofertas nuevas. Los GMs llaman cada pocas jornadas mientras " +
                "la ventana está abierta.", 15, Palette.InkSoft, Fonts.Body);
            _none.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            var nonePad = new MarginContainer();
            foreach (var (side, size) in new[] { ("left", 14), ("right", 14), ("top", 16), ("bottom", 16) })
                nonePad.AddThemeConstantOverride("margin_" + side, size);
            nonePad.AddChild(_none);
            body.AddChild(nonePad);

            card.AddChild(body);
            center.AddChild(card);
        }

        public void Open()
        {
            var career = _o.Career;
            // Only the first six offers are listed, matching the six prebuilt rows.
            var mail = career.OpenOffers.Take(6).ToList();
            for (var i = 0; i < 6; i++)
            {
                var has = i < mail.Count;
                _rows[i].Row.Visible = has;
                // Hidden rows clear their slot, so a click on a stale row button does nothing.
                _shown[i] = has ? mail[i] : null;
                if (!has) continue;
                var offer = mail[i];
                var gm = career.League.Team(offer.FromTeamId);
                // Checks the trade from the offering team's side, using the same Give and Get
                // lists that the text describes below.
                var check = Trades.Check(career, offer.FromTeamId, offer.ToTeamId,
                    offer.Give, offer.Get);
                _rows[i].Logo.Texture = Art.Logo(gm.Abbr);

                // Una oferta de un humano va sobre fondo oscuro y avisa si está desconectado.
                var human = GameState.Online != null && HumanTrades.IsHumanOffer(career, offer)
                    ? GameState.Online!.Detail.Members.FirstOrDefault(m => m.Team == gm.Abbr)
                    : null;
                var isHuman = human != null;
                // Both branches set every style, because rows are reused. A row that last held a
                // human offer must be reset when it next holds a GM offer.
                _rows[i].Row.AddThemeStyleboxOverride("panel", isHuman
                    ? ThemeFactory.BoxCached(Color.FromHtml("#141A31"), Palette.Ink, 0, 0, 0, 0, 0)
                    : ThemeFactory.BoxCached(new Color(0, 0, 0, 0), null, 0, 0, 0, 0, 0));
                var tint = isHuman ? Palette.OnInk : Palette.Ink;
                _rows[i].Title.AddThemeColorOverride("font_color",
                    isHuman && !human!.Online ? Color.FromHtml("#F08A8A") : tint);
                _rows[i].Detail.AddThemeColorOverride("font_color", tint);
                _rows[i].Title.Text = !isHuman
                    ? $"{gm.Province.ToUpperInvariant()} · {Fmt.Jornada(offer.Jornada, offer.Phase)}"
                    : $"OFERTA DE {human!.Username.ToUpperInvariant()}" +
                       $"{(human.Online ? "" : " (DESCONECTADO)")} · " +
                       $"{gm.Province.ToUpperInvariant()} · {Fmt.Jornada(offer.Jornada, offer.Phase)}";
                _rows[i].Open.Text = isHuman ? "CONTRAOFERTAR EN LA MESA" : "ABRIR EN LA MESA";
                // Gold with ink text marks a human offer's Accept button; red with card-colored
                // text marks a GM offer. Hover uses the same color lightened by 0.12.
                _rows[i].Accept.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(
                    isHuman ? Palette.Gold : Palette.Red, Palette.Ink, 2, 4, 14, 6, 3));
                _rows[i].Accept.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(
                    (isHuman ? Palette.Gold : Palette.Red).Lightened(0.12f), Palette.Ink, 2, 4, 14, 6, 3));
                _rows[i].Accept.AddThemeColorOverride("font_color",
                    isHuman ? Palette.Ink : Palette.Card);
                _rows[i].Accept.AddThemeColorOverride("font_hover_color",
                    isHuman ? Palette.Ink : Palette.Card);
                _rows[i].Detail.Text =
                    $"Te ofrece {Trades.Describe(career, offer.Give)} por " +
                    $"{Trades.Describe(career, offer.Get)}." +
                    (isHuman ? " Si aceptas, se hace al instante; el comisionado puede vetarlo hasta " +
                        "el próximo avance." : "");
                // Errors come before warnings, joined by two spaces and capped at two. For
                // example, one error and three warnings show the error and the first warning.
                _rows[i].Warn.Text = string.Join("  ", check.Errors.Concat(check.Warnings).Take(2));
                _rows[i].Warn.Visible = _rows[i].Warn.Text.Length > 0;
                // Only Accept depends on the check. Reject and the table button stay usable even
                // for an invalid offer.
                _rows[i].Accept.Disabled = !check.Ok;
            }
            ((Control)_none.GetParent()).Visible = mail.Count == 0;
            Visible = true;
        }

        public void Close()
        {
            // Only hides the overlay. Rows and _shown keep their contents until the next Open.
            Visible = false;
        }
    }
}
