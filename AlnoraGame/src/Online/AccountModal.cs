/*
 * Builds the controls for the account screens. CodeBoxes is a six-digit code entry that paints its
 * own boxes over an invisible LineEdit. Each text change filters the input to ASCII digits, clears
 * the rejection flag and queues a redraw, and _Draw then reads the current text and focus to paint
 * every box. Each AccountUi helper creates one control, applies theme overrides, connects the
 * given action to Pressed and returns it, so callers only need to place it in a layout.
 */
using System;
using System.Linq;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Online;

/// <summary>
/// Six-digit code entry. A hidden LineEdit takes the input, and each digit is drawn in its
/// own box. The box for the next digit is highlighted while the field has focus.
/// </summary>
public partial class CodeBoxes : Control
{
	/// <summary>
	/// W spans six 48-wide boxes at a 56 stride: 5*56+48 = 328. H is also the box height used in
	/// _Draw.
	/// </summary>
	public const float W = 328f, H = 58f;

	/// <summary>
	/// The three styles are shared by every instance. In _Draw, Wrong takes precedence over Cur,
	/// and Cur over Rest.
	/// </summary>
	static readonly StyleBoxFlat Rest = ThemeFactory.Box(AccountUi.Field, Palette.Ink, 2, 4, 0, 0, 0);
	static readonly StyleBoxFlat Cur = ThemeFactory.Box(AccountUi.Field, Palette.Red, 3, 4, 0, 0, 0);
	static readonly StyleBoxFlat Wrong = ThemeFactory.Box(AccountUi.Field, Palette.Red, 2, 4, 0, 0, 0);

	public readonly LineEdit Edit;
	bool _bad;
	public string Code => Edit.Text;
	/// <summary>
	/// Only the length is checked. TextChanged strips non-digits from typed input, but Set writes
	/// text unfiltered.
	/// </summary>
	public bool Complete => Edit.Text.Length == 6;

	public bool Bad
	{
		get => _bad;
		set { _bad = value; QueueRedraw(); }       // set on rejection, cleared on next keystroke
	}

	/// <summary>Fires when Enter is pressed in the field.</summary>
	public Action Submitted;

	public CodeBoxes()
	{
		Edit = new LineEdit { MaxLength = 6, Flat = true, ContextMenuEnabled = false };
		CustomMinimumSize = new Vector2(W, H);
		SizeFlagsHorizontal = SizeFlags.ShrinkBegin;   // never stretch
		// Alpha zero hides the field's own text and caret, but the field still takes focus and
		// keys, so _Draw supplies all the visuals.
		Edit.Modulate = new Color(1, 1, 1, 0);
		// Filling the whole control means a click anywhere over the boxes focuses the hidden
		// field.
		Edit.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Edit.TextChanged += t =>
		{
			var cleaned = new string(t.Where(char.IsAsciiDigit).Take(6).ToArray());   // digits only
			// Text is written back only when filtering changed it. For example, "12a3" becomes
			// "123" and the caret moves to column 3, the end.
			if (cleaned != t) { Edit.Text = cleaned; Edit.CaretColumn = cleaned.Length; }
			// Any edit clears the rejection state, so red boxes last only until the next
			// keystroke.
			_bad = false; QueueRedraw();
		};
		Edit.TextSubmitted += _ => Submitted?.Invoke();
		// Redrawing on focus changes shows or hides the next-digit highlight.
		Edit.FocusEntered += QueueRedraw;
		Edit.FocusExited += QueueRedraw;
		AddChild(Edit);
	}

	public void Clear()
	{
		// Bad is left as it is, so a rejected state survives Clear until the next edit or until
		// Bad is reset.
		Edit.Text = ""; QueueRedraw();
	}

	public void Set(string digits)
	{
		// The digits are stored as given, without filtering, and the caret is moved to the end.
		Edit.Text = digits; Edit.CaretColumn = digits.Length; QueueRedraw();
	}

	public override void _Draw()
	{
		var digits = Edit.Text;
		var focused = Edit.HasFocus();
		var f = Fonts.MonoSemi;
		for (var i = 0; i < 6; i++)
		{
			var r = new Rect2(i * 56, 0, 48, H);
			// The current box is the index equal to the number of digits entered. With "123" and
			// focus, box 3 is highlighted; with six digits, none is.
			var cur = focused && i == Math.Min(digits.Length, 5) && digits.Length < 6;
			var sb = _bad ? Wrong : cur ? Cur : Rest;
			// The halo extends 3 px past each side of the box in translucent red.
			if (cur) DrawRect(new Rect2(r.Position - new Vector2(3, 3), r.Size + new Vector2(6, 6)), new Color(Palette.Red, 0.18f));
			DrawStyleBox(sb, r);
			if (i < digits.Length)
			{
				// DrawString takes a baseline, not the cell's top-left.
				var sz = f.GetStringSize(digits[i].ToString(), HorizontalAlignment.Left, -1, 30);
				// Horizontal centring uses (48 - width) / 2, and 40 is the baseline within the
				// 58-high box.
				DrawString(f, new Vector2(r.Position.X + (48 - sz.X) / 2, 40), digits[i].ToString(),
					HorizontalAlignment.Left, -1, 30, _bad ? Palette.Red : Palette.Ink);
			}
		}
	}
}

/// <summary>Shared controls and styles for the account screens.</summary>
public static class AccountUi
{
	public static readonly Color Field = Color.FromHtml("#FFFAF0");
	public static readonly Color OkGreen = Palette.Green;

	/// <summary>Primary button: cream upper-case label on red with an ink border.</summary>
	public static Button Red(string text, Action a, int size = 20)
	{
		var b = new Button { Text = text.ToUpperInvariant(), FocusMode = Control.FocusModeEnum.All,
			MouseDefaultCursorShape = Control.CursorShape.PointingHand };
		b.AddThemeFontOverride("font", Fonts.Spaced(Fonts.Display)); b.AddThemeFontSizeOverride("font_size", size);
		b.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 5, 16, 6, 3));
		b.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(Palette.Red, Palette.Ink, 3, 5, 16, 6, 5));
		b.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 3, 5, 16, 6, 0));
		b.AddThemeStyleboxOverride("disabled", ThemeFactory.BoxCached(Palette.Red with { A = 0.55f }, Palette.Ink with { A = 0.55f }, 3, 5, 16, 6, 0));
		// The focus style has a transparent fill, so only its border shows, as an outline over the
		// state style.
		b.AddThemeStyleboxOverride("focus", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.Ink, 3, 5, 16, 6, 6));
		foreach (var c in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color", "font_hover_pressed_color" })
			b.AddThemeColorOverride(c, Palette.Card);
		// The disabled label is dimmed separately, to alpha 0.8, to match the faded disabled fill.
		b.AddThemeColorOverride("font_disabled_color", Palette.Card with { A = 0.8f });
		b.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		b.Pressed += a; return b;
	}

	/// <summary>Secondary button: ink upper-case label on cream with an ink border.</summary>
	public static Button Ink(string text, Action a, int size = 16, bool focusable = true)
	{
		// With focusable false, the button can still be clicked but cannot be reached by keyboard
		// focus.
		var b = new Button { Text = text.ToUpperInvariant(), FocusMode = focusable ? Control.FocusModeEnum.All : Control.FocusModeEnum.None,
			MouseDefaultCursorShape = Control.CursorShape.PointingHand };
		b.AddThemeFontOverride("font", Fonts.Spaced(Fonts.DisplayBold)); b.AddThemeFontSizeOverride("font_size", size);
		b.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 4, 11, 4, 2));
		b.AddThemeStyleboxOverride("hover", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2, 4, 11, 4, 4));
		b.AddThemeStyleboxOverride("pressed", ThemeFactory.BoxCached(Palette.Ink, Palette.Ink, 2, 4, 11, 4, 0));
		b.AddThemeStyleboxOverride("focus", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.Red, 3, 4, 11, 4, 0));
		foreach (var c in new[] { "font_color", "font_hover_color", "font_focus_color" }) b.AddThemeColorOverride(c, Palette.Ink);
		// The pressed fill is ink, so the label switches to the card colour to stay readable.
		b.AddThemeColorOverride("font_pressed_color", Palette.Card);
		b.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		b.Pressed += a; return b;
	}

	/// <summary>Footnote action — underlined red link.</summary>
	public static LinkButton Link(string text, Action a, int size = 15)
	{
		var b = new LinkButton { Text = text.ToUpperInvariant(), Underline = LinkButton.UnderlineMode.Always,
			FocusMode = Control.FocusModeEnum.All, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
		b.AddThemeFontOverride("font", Fonts.Spaced(Fonts.DisplayBold)); b.AddThemeFontSizeOverride("font_size", size);
		foreach (var c in new[] { "font_color", "font_hover_color", "font_pressed_color" }) b.AddThemeColorOverride(c, Palette.Red);
		b.AddThemeColorOverride("font_focus_color", Palette.Ink);
		// Focus shows as a highlight fill with only a 2 px red bottom border.
		var f = ThemeFactory.Box(Palette.Highlight, Palette.Red, 0, 2, 2, 0, 0); f.BorderWidthBottom = 2;
		b.AddThemeStyleboxOverride("focus", f);
		b.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		b.Pressed += a; return b;
	}

	/// <summary>Small upper-case caption.</summary>
	public static Label Lbl(string text) => UiKit.Label(text.ToUpperInvariant(), 12, Palette.InkSoft, Fonts.Spaced(Fonts.MonoSemi, 2));

	/// <summary>Form field — cream fill, ink border, red border on focus, monospace text.</summary>
	public static LineEdit Input(string placeholder, bool secret = false, int max = 0, int height = 44, int size = 17)
	{
		// With the default max of 0, Godot places no length limit on the field.
		var i = new LineEdit { PlaceholderText = placeholder, Secret = secret, CustomMinimumSize = new Vector2(0, height), MaxLength = max };
		i.AddThemeFontOverride("font", Fonts.Mono); i.AddThemeFontSizeOverride("font_size", size);
		i.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(Field, Palette.Ink, 2, 4, 12, 4, 0));
		i.AddThemeStyleboxOverride("focus", ThemeFactory.BoxCached(new Color(0, 0, 0, 0), Palette.Red, 3, 4, 12, 4, 0));
		return i;
	}

	/// <summary>Masks the local part of an address, keeping its first character (or its first
	/// three when it is longer than three).</summary>
	public static string Mask(string email)
	{
		var at = email.IndexOf('@');
		// A missing '@' (-1) or a leading '@' (0) leaves no local part, so the input is returned
		// unchanged.
		if (at <= 0) return email;
		var local = email[..at];
		return (local.Length <= 3 ? local[..1] : local[..3]) + "•••" + email[at..];
	}
}
