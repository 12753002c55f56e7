/*
 * Builds two widgets for the trade screen. PieceSlot is one row of a trade package and shows a
 * player or a draft pick. TradeResult is a full-screen modal that stamps the offer as accepted or
 * rejected and lists the arriving players. PieceSlot passes clicks back to the owning TradeScreen:
 * the × button calls Toggle with its piece, and clicking a player row calls OpenFicha.
 * TradeResult.Show fills and animates the modal, and its button hides it again.
 */
using Godot;
using QualeNix.Development;
using QualeNix.Models;
using QualeNix.Season;
using QualeNix.Util;
using Alnora.Game.Ui;
using System.Collections.Generic;
using System.Linq;
using static Alnora.Game.Ui.ThemeFactory;
using static Godot.HorizontalAlignment;
using static Godot.PanelContainer;

namespace Alnora.Game.Screens
{
	public partial class TradeScreen
	{
		partial class PieceSlot
		{
			/// <summary>
			/// Cached panel looks: Full for a filled slot, Hole for the faint-bordered placeholder
			/// slot, and Hidden for slots that are not shown at all.
			/// </summary>
			static readonly StyleBoxFlat Full = BoxCached(Palette.Paper, Palette.Ink, 2, 4, 0, 0, 0);
			static readonly StyleBoxFlat Hole = BoxCached(new Color(0, 0, 0, 0), new Color(Palette.Ink, 0.3f), 2, 4, 0, 0, 0);
			static readonly StyleBoxFlat Hidden = BoxCached(new Color(0, 0, 0, 0), null, 0, 0, 0, 0, 0);

			public PieceSlot(TradeScreen o)
			{
				_o = o;
				CustomMinimumSize = new Vector2(0, 48);
				ClipContents = true;

				// The portrait and the team logo sit in the same clipped box. Show makes one of
				// them visible, depending on whether the piece is a player or a pick.
				_art = new Control { ClipContents = true, CustomMinimumSize = new Vector2(46, 46), MouseFilter = MouseFilterEnum.Ignore };
				_port = new Portrait(o.Career.UserTeam, 0, true, 46) { Position = new Vector2(0, 2) };
				_logo = Art.Picture(null, 32, 44);
				_logo.Position = new Vector2(1, 7);
				_art.AddChild(_port);
				_art.AddChild(_logo);

				_name = UiKit.Label("", 14, Palette.Ink, Fonts.BodyBold);
				_name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
				_line = UiKit.Label("", 11, Palette.InkSoft, Fonts.Mono);
				_line.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
				_nameLink = CardLink.Wrap(_name);

				VBoxContainer text = UiKit.VBox(-1, _nameLink, _line);
				text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				text.SizeFlagsVertical = SizeFlags.ShrinkCenter;

				_x = new Button { Text = "×", Flat = true, FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 28), SizeFlagsVertical = SizeFlags.ShrinkCenter };
				_x.AddThemeFontSizeOverride("font_size", 20);
				_x.AddThemeColorOverride("font_color", Palette.InkSoft);
				_x.AddThemeColorOverride("font_hover_color", Palette.Red);
				// The null check means pressing × on a cleared slot does nothing.
				_x.Pressed += () => { if (_piece != null) _o.Toggle(_piece); };

				_row = UiKit.HBox(8, _art, text, _x);

				_empty = UiKit.Label("", 11, Palette.InkSoft, Fonts.Mono, Center);
				_empty.SizeFlagsVertical = SizeFlags.ShrinkCenter;

				AddChild(_row);
				AddChild(_empty);

				// Only a left-button press on a slot holding a player opens that player's card.
				// Picks and empty slots ignore clicks.
				GuiInput += e =>
				{
					if ((e as InputEventMouseButton) is { Pressed: true, ButtonIndex: MouseButton.Left } &&
						_piece is { IsPlayer: true } p) _o.OpenFicha(_o.Career.League.Player(p.PlayerId));
				};
				MouseDefaultCursorShape = CursorShape.PointingHand;
			}

			/// <summary>
			/// Makes the slot visible with the Full style, then fills it from the piece. Players
			/// get a portrait, a linked name and a contract line. Picks get the original team's
			/// logo, round and year, and a projected number from Trades.ProjectedNumber.
			/// </summary>
			public void Show(TradePiece x)
			{
				_piece = x;

				AddThemeStyleboxOverride("panel", Full);
				_row.Visible = true;
				_empty.Visible = false;
				Visible = true;

				Career c = _o.Career;
				if (x.IsPlayer)
				{
					Player p = c.League.Player(x.PlayerId);
					_port.Visible = true;
					_logo.Visible = false;
					_port.Apply(c.League.Team(p.TeamId), p.Id);
					_name.Text = p.FullName;
					_nameLink.Target = CardRef.Player(p.Id);
					// Builds position, age in the current season year, then salary and years. A
					// Cantera player on zero salary shows "Sub-23" instead. For example, a
					// 24-year-old on a 3-year deal reads "<pos> · 24 a · <salary> · 3a".
					_line.Text = PositionInfo.Abbr(p.Position) + " · " + p.Age(c.State.Year) + " a · " +
						(p.Status == PlayerStatus.Cantera && p.Contract.Salary == 0 ? "Sub-23" : PlayerText.Cup(p.Contract.Salary) + " · " + p.Contract.Years + "a");
				}
				else
				{
					_port.Visible = false;
					_logo.Visible = true;
					_logo.Texture = Art.Logo(c.League.Team(x.OriginalTeamId).Abbr);
					_name.Text = "Pick R" + x.Round + " · " + x.Year;
					// A pick has no card, so the name link is cleared.
					_nameLink.Target = null;
					_line.Text = "proy. nº " + Trades.ProjectedNumber(c, x);
				}
			}

			/// <summary>
			/// Clears the piece. When next is true, the slot stays visible as a bordered
			/// placeholder showing the hint. When next is false, the slot is hidden entirely.
			/// </summary>
			public void Empty(string hint, bool next)
			{
				_piece = null;
				AddThemeStyleboxOverride("panel", next ? Hole : Hidden);
				_row.Visible = false;
				_empty.Visible = next;
				_empty.Text = hint;
				Visible = next;
			}
		}

		partial class TradeResult : Control
		{
			readonly TradeScreen _o;
			readonly Label _stamp, _who, _quote, _text;
			readonly PanelContainer _stampBox;
			readonly HBoxContainer _arrRow;
			readonly Button _ok;
			Tween _tw;
			/// <summary>
			/// The modal has three fixed portrait columns, so arrivals after the third player are
			/// not pictured.
			/// </summary>
			readonly (Control wrap, Portrait port, Label name)[] _arr = new (Control, Portrait, Label)[3];

			public TradeResult(TradeScreen o)
			{
				_o = o;
				Visible = false;
				SetAnchorsPreset(LayoutPreset.FullRect);
				MouseFilter = MouseFilterEnum.Stop;

				// Dims the screen behind the modal. This control stops mouse input, while the
				// backdrop and center container pass it through.
				AddChild(new ColorRect { Color = new Color(Palette.Ink, 0.78f), MouseFilter = MouseFilterEnum.Ignore }.Also(r => r.SetAnchorsPreset(LayoutPreset.FullRect)));

				CenterContainer modal = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
				modal.SetAnchorsPreset(LayoutPreset.FullRect);
				AddChild(modal);

				PanelContainer card = new PanelContainer { CustomMinimumSize = new Vector2(640, 0) };
				card.AddThemeStyleboxOverride("panel", BoxCached(Palette.Card, Palette.Ink, 5, 6, 24, 20, 10));
				VBoxContainer box = UiKit.VBox(12);
				box.Alignment = BoxContainer.AlignmentMode.Center;

				_stamp = UiKit.Label("", 44, Palette.Green, Fonts.Spaced(Fonts.Display, 4), Center);
				_stampBox = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
				// Built with Box rather than BoxCached, and Show changes this stylebox's border
				// colour in place on every call.
				_stampBox.AddThemeStyleboxOverride("panel", Box(new Color(0, 0, 0, 0), Palette.Green, 5, 6, 16, 0, 0));
				_stampBox.AddChild(_stamp);
				box.AddChild(_stampBox);

				_arrRow = UiKit.HBox(16);
				_arrRow.Alignment = BoxContainer.AlignmentMode.Center;
				for (int i = 0; i < 3; i++)
				{
					Control wrap = new Control { ClipContents = true, CustomMinimumSize = new Vector2(124, 134), MouseFilter = MouseFilterEnum.Ignore };
					Portrait p = new Portrait(o.Career.UserTeam, 0, false, 150);
					wrap.AddChild(p);
					Label n = UiKit.Label("", 15, Palette.Ink, Fonts.DisplayBold, Center);
					VBoxContainer col = UiKit.VBox(2, wrap, UiKit.Rule(3), n);
					_arrRow.AddChild(col);
					_arr[i] = (col, p, n);
				}
				box.AddChild(_arrRow);

				_who = UiKit.Label("", 12, Palette.InkSoft, Fonts.Spaced(Fonts.DisplayBold, 1), Center);
				_quote = UiKit.Label("", 17, Palette.Ink, Fonts.Body, Center);
				_quote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
				_text = UiKit.Label("", 14, Palette.Ink, Fonts.BodySemi, Center);
				_text.AutowrapMode = TextServer.AutowrapMode.WordSmart;

				box.AddChild(_who); box.AddChild(_quote); box.AddChild(_text);
				// The button only hides the modal. Show changes its caption but never this action.
				_ok = UiKit.PrimaryButton("Seguir", () => Visible = false);
				_ok.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
				box.AddChild(_ok);
				card.AddChild(box);
				modal.AddChild(card);
			}

			public void Show(bool ok, Team from, string quote, List<TradePiece> arrivals)
			{
				Career c = _o.Career;
				_stamp.Text = ok ? "ACEPTADO" : "RECHAZADO";
				Color color = ok ? Palette.Green : Palette.Red;
				_stamp.AddThemeColorOverride("font_color", color);
				((StyleBoxFlat)_stampBox.GetThemeStylebox("panel")).BorderColor = color;

				_who.Text = "GM DE " + from.Province.ToUpperInvariant();
				_quote.Text = "«" + quote + "»";

				// A null arrivals list becomes an empty list, and pick pieces are skipped here.
				List<Player> incoming = arrivals?.Where(x => x.IsPlayer).Select(x => c.League.Player(x.PlayerId)).ToList() ?? [];
				for (int i = 0; i < _arr.Length; i++)
				{
					// A column shows only on acceptance and only if that index has an arriving
					// player. For example, two players show columns 0 and 1 and hide column 2.
					bool show = ok && i < incoming.Count;
					_arr[i].wrap.Visible = show;
					if (show)
					{
						_arr[i].port.Apply(c.UserTeam, incoming[i].Id);
						_arr[i].name.Text = incoming[i].FullName;
					}
				}
				_arrRow.Visible = ok && incoming.Count > 0;

				int picks = arrivals?.Count(x => !x.IsPlayer) ?? 0;
				// Accepted with two players and one pick gives "Llegan al roster con su contrato.
				// Y 1 pick del draft." Accepted with only three picks gives " Y 3 picks del
				// draft." with a leading space. A rejection leaves the text empty, so it is
				// hidden.
				_text.Text = ok ? (incoming.Count > 0 ? "Llegan al roster con su contrato." : "") +
					(picks > 0 ? " Y " + picks + " pick" + (picks == 1 ? "" : "s") + " del draft." : "") : "";
				_text.Visible = ok && _text.Text.Length > 0;
				_ok.Text = ok ? "Ver mi roster" : "Seguir negociando";

				Visible = true;

				// Kills any running tween so a repeated Show restarts the animation cleanly. The
				// stamp then starts transparent at 2.2× scale.
				_tw?.Kill();
				_stampBox.Scale = new Vector2(2.2f, 2.2f);
				_stampBox.Modulate = new Color(1, 1, 1, 0);
				_tw = CreateTween().SetParallel();
				// Centres the pivot so the stamp shrinks toward its middle. It reads Size as it is
				// at this call.
				_stampBox.PivotOffset = _stampBox.Size / 2;
				// Both tweens run in parallel after a 0.1 s delay. The scale settles to 1 over
				// 0.35 s with a Back ease-out overshoot, and the fade-in takes 0.2 s.
				_tw.TweenProperty(_stampBox, "scale", Vector2.One, 0.35).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out).SetDelay(0.1);
				_tw.TweenProperty(_stampBox, "modulate:a", 1.0, 0.2).SetDelay(0.1);
			}

			/// <summary>
			/// Stops the stamp tween when the modal leaves the scene tree.
			/// </summary>
			public override void _ExitTree() => _tw?.Kill();
		}

		partial class OffersBox : Control
		{
			const int Max = 6;
			/// <summary>
			/// Back-reference to the owning screen, as in the other nested widgets.
			/// </summary>
			readonly TradeScreen _o;
			readonly Label _none;
		}
	}
}
