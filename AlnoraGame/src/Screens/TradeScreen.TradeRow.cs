/*
 * Builds the row widgets the trade screen uses to list players and draft picks and to add them to
 * or remove them from a trade. TradePanel holds the tab names and the position groups used to
 * filter that list. A TradeRow builds its whole layout once in the constructor and is then
 * refilled by ShowPlayer or ShowPick. Each of those ends by calling UpdateState, which restyles
 * the row and its button from the owning TradeScreen's trade state. Clicks and button presses are
 * passed back to that screen through Toggle, OpenFicha and Fix. PieceSlot declares the fields for
 * a slot that shows one trade piece.
 */
using System;
using System.Linq;
using Godot;
using QualeNix.Development;
using QualeNix.Generation;
using QualeNix.Models;
using Pos = QualeNix.Models.Position;
using QualeNix.Season;
using QualeNix.Util;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class TradeScreen
{

    /// <summary>LISTA DE JUGADORES: tabs que ordenan/filtran la lista, con grupos por posición
    /// (receptores / cuadro / jardines / designados / abridores / relevistas).</summary>
    private partial class TradePanel : PanelContainer
    {
        private static readonly string[] Tabs = ["Roster", "Sub-23", "Picks"];

        /// <summary>Grupos por posición para filtrar la lista.</summary>
        private static readonly (string, Func<Player, bool>)[] Groups =
        [
            ("RECEPTORES", p => p.Position == Pos.C),
            ("CUADRO", p => p.Position is Pos.B1 or Pos.B2 or Pos.B3 or Pos.SS),
            ("JARDÍN", p => p.Position is Pos.LF or Pos.CF or Pos.RF),
            ("DESIGNADO", p => p.Position == Pos.DH),
            ("ABRIDORES", p => p.IsPitcher && p.PreferredRole == PitcherRole.Starter),
            ("RELEVISTAS", p => p.IsPitcher && p.PreferredRole != PitcherRole.Starter),
        ];
    }

    private partial class TradeRow : PanelContainer
    {
        /// <summary>
        /// Normal is the resting row style. In is the highlight used while the row's piece is part
        /// of the trade.
        /// </summary>
        private static readonly StyleBoxFlat Normal = RowStyle(Palette.Card);
        private static readonly StyleBoxFlat In = RowStyle(Color.FromHtml("#F4E2B0"));

        /// <summary>
        /// Hitter attributes, one per pill, so all four pills are filled.
        /// </summary>
        private static readonly DraftAttrs.Attr[] KH =
        [
            new DraftAttrs.Attr("CON", "Contacto", p => p.Bat.Contact),
            new DraftAttrs.Attr("POD", "Poder", p => p.Bat.Power),
            new DraftAttrs.Attr("FIL", "Fildeo", p => p.Bat.Defense),
            new DraftAttrs.Attr("BRA", "Brazo", p => p.Bat.Arm),
        ];

        /// <summary>
        /// Pitcher attributes. When a player has no pitching data, each value falls back to 50, so
        /// the pill still shows a number.
        /// </summary>
        private static readonly DraftAttrs.Attr[] KP =
        [
            new DraftAttrs.Attr("VEL", "Velocidad", p => p.Pitch?.Velocity ?? 50),
            new DraftAttrs.Attr("CTL", "Control", p => p.Pitch?.Control ?? 50),
            new DraftAttrs.Attr("RES", "Resistencia", p => p.Pitch?.Stamina ?? 50),
        ];

        private readonly TradeScreen _o;
        private readonly Control _art;
        private readonly Portrait _port;
        private readonly TextureRect _logo;
        private readonly Label _name;
        private readonly Label _pos, _pot, _sal, _age, _sub;   // por fila: jugador y pick no usan todas
        private readonly CardLink _nameLink;          // el nombre lleva a la ficha del jugador
        private readonly PanelContainer _posBox;      // la caja cuadrada de la POSICIÓN
        private readonly AttrPill[] _pills;         // 4; el pitcher usa 3
        private readonly HBoxContainer _line2;      // pills: el PICK las oculta
        private readonly Button _act;

        /// <summary>
        /// After ShowPlayer or ShowPick, exactly one of these is set, and that decides whether the
        /// row stands for a player or a pick.
        /// </summary>
        private Player? _p;
        private TradePiece? _pick;

        public TradeRow(TradeScreen o)
        {
            _o = o;
            CustomMinimumSize = new Vector2(0, 58);
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            AddThemeStyleboxOverride("panel", Normal);

            HBoxContainer row = UiKit.HBox(8);
            AddChild(row);
            // Clipping keeps the portrait inside the 50×54 box. Ignore lets clicks on the art
            // reach the row's own GuiInput.
            _art = new Control { ClipContents = true, CustomMinimumSize = new Vector2(50, 54), MouseFilter = MouseFilterEnum.Ignore };
            _port = new Portrait(o.Career.UserTeam, 0, true, 52) { Position = new Vector2(0, 3) };
            _art.AddChild(_port);
            // The logo and the portrait share the art box. The Show methods swap their visibility,
            // so only one appears at a time.
            _logo = Art.Picture(null, 34, 48);   // para el PICK: recuadro, sin ficha encima
            _logo.Position = new Vector2(1, 10);
            _art.AddChild(_logo);
            row.AddChild(_art);
            _name = UiKit.Label("", 15, Palette.Ink, Fonts.BodyBold);
            _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _name.CustomMinimumSize = new(60, 0);   // que el nombre no se lleve la fila: la posición debe verse SIEMPRE
            _nameLink = CardLink.Wrap(_name);       // ficha del jugador al clic
            _posBox = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkCenter };
            _posBox.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(new(0, 0, 0, 0), Palette.Ink, 2, 3, 5));
            _pos = UiKit.Label("", 13, Palette.Ink, Fonts.Display, HorizontalAlignment.Center);
            _pos.CustomMinimumSize = new(22, 0);
            _posBox.AddChild(_pos);
            _pot = UiKit.Label("", 18, Palette.Ink, Fonts.Display, HorizontalAlignment.Center);
            _pot.CustomMinimumSize = new(30, 0);
            Help.WithHelp(_pot, "potencial");
            _sal = UiKit.Label("", 13, Palette.Ink, Fonts.Mono, HorizontalAlignment.Right);
            _sal.CustomMinimumSize = new(58, 0);
            HBoxContainer line1 = UiKit.HBox(6, _nameLink, _posBox, _pot, _sal);
            _age = UiKit.Label("", 11, Palette.InkSoft, Fonts.Mono, HorizontalAlignment.Center);
            _sub = UiKit.Label("", 11, Palette.InkSoft, Fonts.Mono);   // 2ª línea del PICK
            _sub.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _sub.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // Four pills are always created. ShowPlayer hides the last one for pitchers.
            _pills = [.. Enumerable.Range(0, 4).Select(_ => new AttrPill())];
            _line2 = UiKit.HBox(4, [.. _pills.Cast<Control>()]);
            VBoxContainer col = UiKit.VBox(3, line1, _line2, _sub);   // pills debajo del nombre
            col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            col.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            col.MouseFilter = MouseFilterEnum.Ignore;
            row.AddChild(col);
            _act = new Button { FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new(34, 32), SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
            _act.AddThemeFontOverride("font", Fonts.Display);
            _act.Pressed += Act;
            VBoxContainer rail = UiKit.VBox(1, _act, _age);
            rail.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            rail.MouseFilter = MouseFilterEnum.Ignore;
            row.AddChild(rail);

            // A left click on the row body opens the player's card for a player row. For a pick
            // row it toggles the pick in or out of the trade, the same as pressing its button.
            GuiInput += e => { if (e is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left) { if (_p is not null) o.OpenFicha(_p); else if (_pick is not null) o.Toggle(_pick); } };
        }

        private static StyleBoxFlat RowStyle(Color bg)
        {
            StyleBoxFlat b = ThemeFactory.Box(bg, new Color(Palette.Ink, 0.12f), 0, 8, 8, 2);
            // The bottom border acts as the divider between rows.
            b.BorderWidthBottom = 1;   // el divisor de siempre: pasó a ser borde de la caja, para que el resaltado siga redondeado
            return b;
        }

        /// <summary>
        /// When non-null, this is the label of a fix action for this player. The button then runs
        /// Fix instead of the usual add or remove. ShowPick always clears it.
        /// </summary>
        private string? _fix;

        public void ShowPlayer(Player p, Team team, string? fix)
        {
            _p = p;
            _pick = null;
            _fix = fix;
            Career c = _o.Career;
            // Exact tells the scouting calls whether to show true values or scouted estimates for
            // this player as seen by the user's team.
            bool exact = Scouting.Exact(p, c.State.UserTeamId);
            _port.Visible = true; _logo.Visible = false;
            _port.Apply(team, p.Id);
            _name.Text = p.FullName;
            _nameLink.TooltipText = p.FullName; _nameLink.Target = CardRef.Player(p.Id);
            _posBox.Visible = true;
            _pos.Text = PositionInfo.Abbr(p.Position);
            string pot = Scouting.GradeShown(p, exact, c.League, c.State.UserTeamId);
            _pot.Text = pot;
            // A grade shown with more than one character is drawn smaller and in the soft ink
            // colour, so it fits the 30-pixel box.
            _pot.AddThemeFontSizeOverride("font_size", pot.Length > 1 ? 14 : 18);
            _pot.AddThemeColorOverride("font_color", pot.Length > 1 ? Palette.InkSoft : Palette.Ink);
            // A salary of zero or less is shown as a dash instead of an amount.
            _sal.Text = p.Contract.Salary > 0 ? PlayerText.Cup(p.Contract.Salary) : "—";
            DraftAttrs.Attr[] atts = p.IsPitcher ? KP : KH;
            for (int i = 0; i < atts.Length; i++)
            {
                (int shown, int conf, int _) = DraftAttrs.Shown(p, atts[i], exact);
                _pills[i].Set(atts[i].Key, shown, conf);
            }
            // For a pitcher only three pills are filled. The fourth keeps its earlier values, so
            // it has to be hidden here.
            _pills[3].Visible = atts.Length > 3;   // KP trae 3 (VEL CTL RES), KH 4
            _age.Text = $"{p.Age(c.State.Year)} a";
            // Player rows show the pill line and hide the pick's subtitle. ShowPick does the
            // reverse.
            _line2.Visible = true; _sub.Visible = false;
            UpdateState();
        }

        public void ShowPick(TradePiece pick, string whose, int projected)
        {
            _pick = pick;
            _p = null;
            _fix = null;
            _port.Visible = false; _logo.Visible = true;
            // The logo comes from the pick's original team, not from the team that holds it now.
            _logo.Texture = Art.Logo(_o.Career.League.Team(pick.OriginalTeamId).Abbr);
            _name.Text = $"Pick R{pick.Round} · {pick.Year}";
            // A null target means clicking the name opens no card for a pick.
            _nameLink.TooltipText = ""; _nameLink.Target = null;
            _posBox.Visible = false;
            _pot.Text = "";
            _sal.Text = "";
            _age.Text = "";
            _sub.Text = $"{whose} · proy. nº {projected}";
            _line2.Visible = false; _sub.Visible = true;
            UpdateState();
        }

        public void UpdateState()
        {
            // The trade identity is built from the player, or else is the pick itself. On a row
            // never filled, both are null and nothing is restyled.
            TradePiece? id = _p is not null ? TradePiece.Of(_p) : _pick;
            if (id is null) return;
            bool bundled = _o.InTrade(id);
            AddThemeStyleboxOverride("panel", bundled ? In : Normal);
            // Pills shrink from 68 to 60 wide in fix mode to make room for the wider 54-pixel fix
            // button.
            Vector2 ps = new(_fix is not null ? 60 : 68, 24);
            foreach (AttrPill pl in _pills) pl.CustomMinimumSize = ps;

            // Fix mode keeps the button enabled whether or not the trade window is open or the
            // side is full, and skips the +/− styling below.
            if (_fix is not null)
            {
                _act.Text = _fix.ToUpperInvariant();
                _act.AddThemeFontSizeOverride("font_size", 12);
                _act.Disabled = false;
                _act.CustomMinimumSize = new(54, 30);
                _act.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(Palette.Card, Palette.Red, 2, 4, 6, 2));
                _act.AddThemeColorOverride("font_color", Palette.Red);
                return;
            }
            bool full = _o.SideFull(id);
            _act.Text = bundled ? "−" : "+";
            _act.AddThemeFontSizeOverride("font_size", 20);
            _act.CustomMinimumSize = new(34, 32);   // vuelve a la medida normal tras el modo fix
            // The button is disabled while the trade window is closed. It is also disabled when
            // adding would exceed a full side. Removing a piece already in the trade stays
            // possible even when the side is full.
            _act.Disabled = !_o.Career.TradeWindowOpen || (!bundled && full);
            _act.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(bundled ? Palette.Ink : Palette.Card, Palette.Ink, 2, 4, 6));
            _act.AddThemeColorOverride("font_color", bundled ? Palette.Card : Palette.Ink);
        }

        // El +/− de la fila, o la acción del fix cuando la fila la lleva.
        private void Act()
        {
            // The fix action applies only to player rows. Without a fix, the press toggles the
            // row's piece just like a row click on a pick.
            if (_fix is not null && _p is not null) { _o.Fix(_p, _fix); return; }
            TradePiece? id = _p is not null ? TradePiece.Of(_p) : _pick;
            if (id is not null) _o.Toggle(id);
        }
    }

    private partial class PieceSlot : PanelContainer
    {
        /// <summary>
        /// These fields mirror TradeRow's art, name and link parts, plus an empty-state label, a
        /// remove button and the piece being shown.
        /// </summary>
        private readonly TradeScreen _o;
        private readonly Control _art;
        private readonly Portrait _port;
        private readonly TextureRect _logo;
        private readonly Label _name, _line, _empty;
        private readonly CardLink _nameLink;
        private readonly Button _x;
        private readonly HBoxContainer _row;
        private TradePiece? _piece;

    }
}
