/*
 * A modal scouting card that opens over the draft screen for one player and lets the user draft
 * him from it. The constructor builds the whole widget tree once and keeps references only to the
 * parts that change. Show then fills those parts for a given player and makes the overlay visible.
 * Close hides it and, when asked, calls back into the screen's Resume. Column and Show share the
 * _attr map, so every attribute row built at startup is later found by its group and name.
 * Clicking the shade, pressing "Cerrar" or firing ui_cancel all close with resume, while the pick
 * button hands the player to the screen's UserPick.
 */
using System;
using System.Linq;
using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Util;
using QualeNix.Development;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>La ficha del scout sin salir del draft: te paras en una fila, ves sus atributos y,
/// si está disponible, le pones la camiseta. El picado no pierde su sitio ni su reloj.</summary>
public partial class DraftFicha : Control
{
    /// <summary>
    /// The owning screen supplies the career, roster needs, Sub-23 count, pick label and rules, and
    /// receives UserPick and Resume.
    /// </summary>
    private readonly DraftScreen _screen;
    /// <summary>
    /// Stays null until the first Show, which is why the pick button's handler checks for null
    /// before calling UserPick.
    /// </summary>
    private Player? _p;

    private readonly ShowcaseTile _tile = new ShowcaseTile();
    private readonly Portrait _port;
    private readonly Label _posBadge, _band, _eyebrow, _name, _pers, _origin, _region;
    private readonly Label _report, _persTitle;
    /// <summary>
    /// Four fixed slots: indices 0 and 1 hold pros and indices 2 and 3 hold cons, in both the
    /// constructor and Show.
    /// </summary>
    private readonly Label[] _pc = new Label[4];
    private readonly Label _fitText, _fitPos, _hint, _knew;
    private readonly PanelContainer _bandBox, _fit;
    private readonly PotCoin _coin = new PotCoin(98);
    private readonly Control _persChip;
    /// <summary>
    /// Keys are "GroupTitle|AttrName". Column writes them and Show reads them with the indexer, so
    /// a group or row missing from Column would throw in Show.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (Label val, RulerBar bar)> _attr = new();
    private readonly VBoxContainer _hitCol, _pitCol;
    private readonly Button _pick;

    public DraftFicha(DraftScreen screen)
    {
        _screen = screen;
        // Hidden until Show is called, so the overlay can live in the tree from the start.
        Visible = false;
        Theme = ThemeFactory.Shared;
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks on the overlay from reaching the draft screen underneath.
        MouseFilter = MouseFilterEnum.Stop;

        var shade = ControlExt.Full(new ColorRect { Color = new Color(Palette.Ink, 0.60f) });
        // Any mouse button press on the darkened backdrop closes the card and resumes the draft.
        shade.GuiInput += (e) => { if (e is InputEventMouseButton b && b.Pressed) Close(true); };
        AddChild(shade);

        // The holder ignores the mouse, so clicks outside the panel fall through to the shade and
        // close the card. The panel's Stop filter keeps clicks inside it from doing the same.
        var holder = ControlExt.Full(new CenterContainer { MouseFilter = MouseFilterEnum.Ignore });
        AddChild(holder);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(1180, 0), MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 4, 6, 22, 16, 8));
        holder.AddChild(panel);

        var col = UiKit.VBox(14);
        panel.AddChild(col);

        // ---- la cara: retrato grande en tintas de glifo sobre su tela y su etiqueta de posición
        var head = UiKit.HBox(20);
        col.AddChild(head);

        var frame = new PanelContainer { CustomMinimumSize = new Vector2(232, 262), ClipContents = true };
        frame.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.Ink, 3, 4, 0, 0, 3));
        frame.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        // Built against the user's team only so it exists; Show re-applies it with the player's
        // real team and id.
        _port = new Portrait(screen.Career.UserTeam, 0, false, 212);
        _port.Position = new Vector2(2, 18);
        var photo = new Control { MouseFilter = MouseFilterEnum.Ignore };
        photo.AddChild(_tile);
        photo.AddChild(_port);
        _posBadge = UiKit.Label("", 17, Palette.Ink, Fonts.Display);
        var badge = new PanelContainer { Position = new Vector2(8, 8) };
        badge.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 3, 7, 1));
        badge.AddChild(_posBadge);
        photo.AddChild(badge);
        _band = UiKit.Label("", 14, Palette.Card, Fonts.Spaced(Fonts.Display, 1), HorizontalAlignment.Center);
        _bandBox = new PanelContainer();
        _bandBox.AddChild(_band);
        _bandBox.SetAnchorsPreset(LayoutPreset.BottomWide);
        // With the bottom-wide anchor, this negative top offset makes the band a strip 30 pixels
        // tall across the foot of the photo.
        _bandBox.OffsetTop = -30;
        photo.AddChild(_bandBox);
        frame.AddChild(photo);
        head.AddChild(frame);

        var info = UiKit.Expand(UiKit.VBox(10));
        head.AddChild(info);

        _eyebrow = UiKit.Label("", 11, Palette.InkSoft, Fonts.Spaced(Fonts.Mono, 2));
        _name = UiKit.Label("", 48, Palette.Ink, Fonts.Display);
        _pers = ChipVal(); _origin = ChipVal(); _region = ChipVal();
        // The help text wrapped here is a placeholder; Show re-attaches help that fits each
        // player's personality.
        _persChip = Help.WithHelp(Chip("PERSONALIDAD", _pers, ink: true), "personalidad");
        var chips = UiKit.HBox(6, _persChip,
            Chip("NACIÓ EN", _origin), Help.WithHelp(Chip("REGIÓN", _region), "region"));
        // El monedón bajo su rótulo: la pista de su techo, la misma moneda de la plantilla.
        var potBox = UiKit.VBox(2,
            Help.WithHelp(UiKit.Label("POTENCIAL", 10, Palette.InkSoft, Fonts.Spaced(Fonts.Mono, 2),
                HorizontalAlignment.Center), "potencial", true),
            Help.WithHelp(_coin, "potencial"));
        info.AddChild(UiKit.HBox(18, UiKit.Expand(UiKit.VBox(5, _eyebrow, _name, chips)), potBox));

        // ---- el informe + lo que el scout ha visto (carácter y pros/contras) + la huella del equipo
        var lower = UiKit.HBox(18);
        info.AddChild(lower);

        // Izquierda del informe: el informe del scout.
        var report = new IndexCard { SizeFlagsVertical = SizeFlags.ShrinkBegin, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1.15f };
        _report = UiKit.Label("", 13, Palette.Ink, Fonts.Mono);
        _report.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _report.CustomMinimumSize = new Vector2(300, 0);
        _report.AddThemeConstantOverride("line_spacing", 5);
        report.AddChild(UiKit.VBox(3,
            Help.WithHelp(UiKit.Label("INFORME DEL SCOUT", 10, Palette.Red, Fonts.Spaced(Fonts.Mono, 2)), "informe_scout", true),
            _report,
            UiKit.Label("— Comisión Nacional de Captación", 11, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Right)));
        lower.AddChild(report);

        // Derecha del informe: lo observado del carácter (pricon) y su huella en la casa (fitcap).
        var right = UiKit.Expand(UiKit.VBox(4));
        // El título lleva el nombre del tipo (se cambia con la ficha).
        _persTitle = UiKit.Label("", 18, Palette.Ink, Fonts.Spaced(Fonts.Display, 1));
        right.AddChild(_persTitle);
        // Rows 0 and 1 get a "+" in Bands[4] and rows 2 and 3 get a "−" in Bands[0]. Show relies
        // on this split when it fills pros and cons.
        for (int i = 0; i < 4; i++)
        {
            _pc[i] = UiKit.Label("", 13, Palette.Ink, Fonts.Body);
            _pc[i].AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _pc[i].CustomMinimumSize = new Vector2(240, 0);
            var lead = UiKit.Label(i < 2 ? "+" : "−", 16, i < 2 ? DataTable.Bands[4] : DataTable.Bands[0],
                Fonts.Display);
            lead.CustomMinimumSize = new Vector2(12, 0);
            lead.VerticalAlignment = VerticalAlignment.Top;
            right.AddChild(UiKit.HBox(6, lead, UiKit.Expand(_pc[i])));
        }
        _fitPos = UiKit.Label("", 15, Palette.Card, Fonts.Display);
        var tag = new PanelContainer();
        tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(DataTable.Bands[4], null, 0, 2, 6));
        tag.AddChild(_fitPos);
        _fitText = UiKit.Label("", 13, Palette.Ink, Fonts.BodySemi);
        _fit = new PanelContainer();
        _fit.AddChild(UiKit.HBox(8, tag, _fitText));
        right.AddChild(_fit);
        lower.AddChild(right);

        var board = new PanelContainer();
        board.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Paper, Palette.Ink, 2, 4, 14, 12, 0));
        var grid = UiKit.HBox(26);
        // The hitter and pitcher columns share one stack and Show makes only one of them visible;
        // the mental column sits beside them and is always shown.
        _hitCol = Column(DraftAttrs.Hitter);
        _pitCol = Column(DraftAttrs.Pitcher);
        grid.AddChild(UiKit.Expand(UiKit.VBox(0, _hitCol, _pitCol)));
        grid.AddChild(UiKit.Expand(Column(DraftAttrs.Mental)));
        // El rótulo y el pie hablan por el scout: el sello compartido y la regla de la tabla.
        _knew = UiKit.Label("", 10, Palette.Ink, Fonts.Spaced(Fonts.Mono, 1));
        var stamp = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkEnd };
        stamp.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 3, 6));
        stamp.AddChild(_knew);
        Help.WithHelp(stamp, "draft_rangos");
        board.AddChild(UiKit.VBox(4, stamp, grid));
        col.AddChild(board);
        var rule = UiKit.Rule(2);
        rule.Color = new Color(Palette.Ink, 0.18f);
        col.AddChild(rule);
        _hint = UiKit.Mono("", 12, null);
        // The button is rebuilt neither per player nor per pick: Show changes its text, visibility
        // and enabled state instead.
        _pick = UiKit.PrimaryButton("Elegir", () => { if (_p != null) _screen.UserPick(_p); });
        _pick.AddThemeFontSizeOverride("font_size", 22);
        // Él es la cabeza y "Elegir" el mandato: el cerrar queda a su lado, sin voz propia.
        var close = UiKit.Button("Cerrar", () => Close(true));
        col.AddChild(UiKit.HBox(10, UiKit.Expand(_hint), close, _pick));
    }

    private static Label ChipVal() => UiKit.Label("", 14, Palette.Ink, Fonts.BodySemi);

    private static Control Chip(string label, Label value, bool ink = false)
    {
        // Cromo de clase: cartulina sobre filo de tinta. El de la personalidad va en tinta (el
        // color de la clase) para señalar que aquí se hacen las cosas.
        var box = new PanelContainer();
        box.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(ink ? Palette.Ink : Palette.Paper, Palette.Ink, 2, 3, 8, 2));
        // Only the personality chip sits on an ink background, so its value label is recoloured to
        // the card colour to stay readable.
        if (ink) value.AddThemeColorOverride("font_color", Palette.Card);
        box.AddChild(UiKit.HBox(5,
            UiKit.Label(label, 10, ink ? Color.FromHtml("#E2B54A") : Palette.InkSoft, Fonts.Mono),
            value));
        return box;
    }

    /// <summary>Una columna de atributos: título de grupo, filas con rótulo, número y barra.</summary>
    private VBoxContainer Column(DraftAttrs.Group[] groups)
    {
        var col = UiKit.VBox(3);
        foreach (var g in groups)
        {
            col.AddChild(UiKit.Label(g.Title.ToUpperInvariant(), 13, Palette.Red,
                Fonts.Spaced(Fonts.Display, 2)));
            col.AddChild(UiKit.Rule(2));
            foreach (var a in g.Rows)
            {
                var name = UiKit.Label(a.Name, 15, Palette.Ink, Fonts.DisplayBold);
                name.CustomMinimumSize = new Vector2(150, 0);
                var val = UiKit.Label("", 19, Palette.Ink, Fonts.Display, HorizontalAlignment.Right);
                val.CustomMinimumSize = new Vector2(48, 0);
                var bar = UiKit.Expand(new RulerBar(180, 13));
                var row = UiKit.HBox(10, name, val, bar);
                // Cada calificación lleva su letra pequeña: qué mide y cómo te cambia el partido.
                var h = PlayerDialog.AttrHelp(a.Name, g.Title == "Pitcheo");
                if (h != null) { Help.WithHelp(row, h); Help.WithHelp(name, h, true); }
                col.AddChild(row);
                // Registers the row under the key that Show's refresh loop rebuilds from the same
                // group title and row name.
                _attr[g.Title + "|" + a.Name] = (val, bar);
            }
            col.AddChild(UiKit.Spacer(false, false, 6));
        }
        return col;
    }

    public void Show(Player p)
    {
        _p = p;
        var c = _screen.Career;
        // A player still in the draft pool counts as free, meaning undrafted and pickable.
        bool free = p.Status == PlayerStatus.DraftPool;
        // When Exact holds for the user's team, the card shows exact values instead of scout
        // ranges, everywhere it asks for tuya.
        bool tuya = Scouting.Exact(p, c.State.UserTeamId);
        // A free player is dressed by the team whose Abbr matches his birth province, or by the
        // user's team if none matches. A drafted player uses the team that holds him.
        var adn = free
            ? (c.League.Teams.FirstOrDefault(t => t.Abbr == p.BirthProvince) ?? c.UserTeam)
            : c.League.Team(p.TeamId);

        _tile.Set(free ? null : Art.Bleed(adn));
        _port.Apply(adn, p.Id);
        // Drafted players show the fully revealed portrait; free ones are drawn in street clothes.
        if (!free) _port.Reveal = 1f; else _port.StreetClothes(p.Id);
        _posBadge.Text = PositionInfo.Abbr(p.Position);
        // Draft may be null, and then pick is null too.
        var pick = c.State.Draft?.Picks.FirstOrDefault(k => k.PlayerId == p.Id);
        // A drafted player in round 2 at number 14 reads "ELEGIDO · R2 #14 ·" plus the team
        // abbreviation. A non-free player with no pick record falls back to "SIN EQUIPO".
        _band.Text = !free && pick != null ? $"ELEGIDO · R{pick.Round} #{pick.Number} · {adn.Abbr}" : "SIN EQUIPO";
        _bandBox.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(
            free ? Palette.Red : Palette.Ink, Palette.Ink, 0, 0, 6, 4));

        _eyebrow.Text = $"{DraftAttrs.Role(p).ToUpperInvariant()} · {p.Age(c.State.Year)} AÑOS · BATEA {Fmt.Hand(p.Bats)} · TIRA {Fmt.Hand(p.Throws)}";
        _name.Text = p.FullName.ToUpperInvariant();
        _pers.Text = PlayerText.Personality(p.Personality);
        _origin.Text = DraftAttrs.Origin(p);
        _region.Text = PlayerText.Region(p.PreferredRegion);
        _coin.Set(Scouting.GradeShown(p, tuya, c.League, c.State.UserTeamId));
        _report.Text = ScoutReport.For(p, tuya);
        _persTitle.Text = PlayerText.Personality(p.Personality).ToUpperInvariant() + " · CARÁCTER";

        // Pros y contras: verdes delante, rojos detrás; lo que sobra se apaga.
        var (pros, cons) = PlayerText.ProsCons(p.Personality);
        // With one pro and two cons, slot 0 shows the pro, slot 1 is empty and hidden, and slots 2
        // and 3 show both cons. Hiding the parent row also hides its +/− sign.
        for (int i = 0; i < 4; i++)
        {
            string t = i < 2 ? (i < pros.Length ? pros[i] : "") : (i - 2 < cons.Length ? cons[i - 2] : "");
            _pc[i].Text = t;
            ((Control)_pc[i].GetParent()).Visible = t != "";
        }

        // The roster-fit panel only makes sense for someone you could still draft.
        _fit.Visible = free;
        if (free)
        {
            var posAbbr = PositionInfo.Abbr(p.Position);
            bool covers = _screen.Needs().Contains(posAbbr);
            // The count assumes this pick joins the Sub-23, so a count of 12 reads "quedaría
            // 13/15".
            int after = _screen.Sub23Count + 1;
            _fitPos.Text = posAbbr;
            _fitText.Text = covers
                ? $"Llena un hueco en tu Sub-23 · quedaría {after}/15"
                : $"Su posición ya está cubierta · quedaría {after}/15";
            // A covered need tints the panel with Bands[4] at 10% alpha; an already-covered
            // position uses Bands[2].
            _fit.AddThemeStyleboxOverride("panel",
                ThemeFactory.BoxCached(new Color(covers ? DataTable.Bands[4] : DataTable.Bands[2], 0.10f), Palette.Ink, 2, 3, 8, 4));
            ((PanelContainer)_fitPos.GetParent()).AddThemeStyleboxOverride("panel",
                ThemeFactory.BoxCached(covers ? DataTable.Bands[4] : DataTable.Bands[2], null, 0, 2, 6));
        }

        bool pitcher = p.IsPitcher;
        _hitCol.Visible = !pitcher;
        _pitCol.Visible = pitcher;
        // Only the visible column and the mental groups are refreshed, so the hidden column keeps
        // the previous player's numbers until it is shown again.
        foreach (var g in (pitcher ? DraftAttrs.Pitcher : DraftAttrs.Hitter).Concat(DraftAttrs.Mental))
            foreach (var a in g.Rows)
            {
                // Shown yields the displayed value, the other end of the range and the potential
                // figure used for the bar; when val equals best the value is exact.
                var (val, best, bpot) = DraftAttrs.Shown(p, a, tuya);
                var w = _attr[g.Title + "|" + a.Name];
                w.val.Text = DraftAttrs.Text(val, best);
                w.val.AddThemeColorOverride("font_color",
                    RulerBar.Tone(val == best ? bpot : (val + best) / 2));
                w.bar.Set(val, best, bpot);
            }

        Help.Attach(_persChip, PlayerDialog.PersonalityHelp(p.Personality));
        // Home players, whose birth province matches the user's team, get a short-range stamp.
        // Everyone else who isn't yours shows plain scout ranges.
        _knew.Text = tuya ? "EXACTO · ES TUYO" : (p.BirthProvince == c.UserTeam.Abbr) ? "EIDE DE CASA · RANGO CORTO" : "RANGOS DEL SCOUT";
        _hint.Text = tuya ? "" : free
            ? "Al elegirlo verás sus atributos exactos."
            : "Rival: los rangos se estrechan al enfrentarlo.";
        // Drafted players can't be picked, so the button only appears for free ones, and the
        // screen still decides whether it is enabled.
        _pick.Visible = free;
        _pick.Text = _screen.PickLabel(p).ToUpperInvariant();
        _pick.Disabled = !_screen.CanPick(p);

        Visible = true;
    }

    public void Close(bool resume)
    {
        // Makes Close idempotent, so a second close never calls Resume twice.
        if (!Visible) return;
        Visible = false;
        // Close(false) only hides the card and leaves resuming to the caller.
        if (resume) _screen.Resume();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only a visible card reacts to ui_cancel. Marking the input handled stops the same press
        // from also reaching the draft screen.
        if (Visible && e.IsActionPressed("ui_cancel"))
        {
            Close(true);
            GetViewport().SetInputAsHandled();
        }
    }
}
