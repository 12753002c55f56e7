using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// Palette-as-one-literal discipline: every color in the interface comes from here,
/// so the default theme can change without hunting through the scene tree.
/// </summary>
public static class Palette
{
    /// <summary>Warm off-white page background.</summary>
    public static readonly Color Paper = Color.FromHtml("F1E6CF");
    /// <summary>Subtle section shading: hatches, tabs, shaded banners.</summary>
    public static readonly Color PaperDark = Color.FromHtml("E6D7B8");
    /// <summary>Half-transparent page hatch laid over the paper.</summary>
    public static readonly Color Hatch = new(0.11f, 0.14f, 0.25f, 0.045f);
    /// <summary>Card surface, a touch warmer than the page.</summary>
    public static readonly Color Card = Color.FromHtml("FBF4E4");
    /// <summary>Deep navy ink: primary text and dark surfaces.</summary>
    public static readonly Color Ink = Color.FromHtml("1C2440");
    /// <summary>Secondary text.</summary>
    public static readonly Color InkSoft = Color.FromHtml("4A5270");
    /// <summary>Tertiary and meta text.</summary>
    public static readonly Color Muted = Color.FromHtml("7A7461");
    /// <summary>Red: errors and warnings.</summary>
    public static readonly Color Red = Color.FromHtml("A83240");
    /// <summary>Soft red tint for error panels.</summary>
    public static readonly Color RedSoft = Color.FromHtml("E8C9C6");
    /// <summary>Darker red for a second red tag beside <see cref="Red"/>.</summary>
    public static readonly Color RedDeep = Color.FromHtml("7A2230");
    /// <summary>Orange-gold for tags that must read apart from <see cref="Gold"/>.</summary>
    public static readonly Color Amber = Color.FromHtml("C7741F");
    /// <summary>Positives.</summary>
    public static readonly Color Green = Color.FromHtml("2E6E3E");
    /// <summary>Secondary accent: selection and emphasis, never body text.</summary>
    public static readonly Color Gold = Color.FromHtml("C99A2E");
    /// <summary>Stripe shade for alternating table rows.</summary>
    public static readonly Color RowAlt = Color.FromHtml("F5ECD8");
    /// <summary>Highlight row and card ring.</summary>
    public static readonly Color Highlight = Color.FromHtml("F2D9A0");
    /// <summary>Text and rules over <see cref="Ink"/> surfaces.</summary>
    public static readonly Color OnInk = Color.FromHtml("F1E6CF");
}
