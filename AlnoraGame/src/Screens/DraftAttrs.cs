/*
 * Holds the attribute tables for the draft screen and the helpers that turn a player's values into
 * display text. Each Attr pairs a short label and a long name with a getter on Player, and each
 * Group bundles rows under a title. Shown converts a getter's raw value to a display rating, and
 * Text formats the resulting pair. Origin and Role build the birthplace and role labels.
 */
using System;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Util;

namespace Alnora.Game.Screens;

// Mapeo humano de atributos para el draft: etiqueta corta estable + nombre largo,
// agrupado, con bandas para los atributos ocultos. Los enum no salen al UI.
internal static class DraftAttrs
{
    /// <summary>
    /// Equals the number of entries in KeyHitter; KeyPitcher has four.
    /// </summary>
    public const int KeyCols = 5;

    public sealed record Attr(string Key, string Name, Func<Player, int> Get);

    public sealed record Group(string Title, Attr[] Rows);

    /// <summary>
    /// With exact, both bounds equal the display rating. Otherwise Scouting.Range widens it, and it
    /// receives the long Name, not the Key.
    /// </summary>
    public static (int Lo, int Hi, int Shown) Shown(Player p, Attr a, bool exact)
    {
        int shown = RatingMath.Display(a.Get(p));
        var (lo, hi) = exact ? (shown, shown) : Scouting.Range(p, a.Name, shown);
        return (lo, hi, shown);
    }

    /// <summary>
    /// Collapses equal bounds to one number: (60,60) gives "60", while (45,60) gives "45–60" with
    /// an en dash.
    /// </summary>
    public static string Text(int lo, int hi) => lo == hi ? lo.ToString() : $"{lo}–{hi}";

    public static string Origin(Player p) => p.BirthPlace + ", " + p.BirthProvince;

    public static string Role(Player p) =>
        p.IsPitcher
            ? (p.PreferredRole == PitcherRole.Starter ? "Lanzador abridor" : "Lanzador relevista")
            : PlayerDialog.PositionName(p.Position);

    public static readonly Group[] Hitter =
    {
        new("Bateo", new[]
        {
            new Attr("CONZ", "Contacto vs Z", p => p.Bat.ContactL),
            new Attr("COND", "Contacto vs D", p => p.Bat.ContactR),
            new Attr("PODZ", "Poder vs Z", p => p.Bat.PowerL),
            new Attr("PODD", "Poder vs D", p => p.Bat.PowerR),
        }),
        new("Corrido y fildeo", new[]
        {
            new Attr("VEL", "Velocidad", p => p.Bat.Speed),
            new Attr("FIL", "Fildeo", p => p.Bat.Defense),
            new Attr("BRA", "Brazo", p => p.Bat.Arm),
        }),
    };

    /// <summary>
    /// A player with no Pitch data reads 50 for every pitching attribute instead of throwing.
    /// </summary>
    public static readonly Group[] Pitcher =
    {
        new("Pitcheo", new[]
        {
            new Attr("VEL", "Velocidad", p => p.Pitch?.Velocity ?? 50),
            new Attr("CTL", "Control", p => p.Pitch?.Control ?? 50),
            new Attr("RES", "Resistencia", p => p.Pitch?.Stamina ?? 50),
        }),
    };

    public static readonly Group[] Mental =
    {
        new("Mental", new[]
        {
            new Attr("SFR", "Sangre fría", p => p.Mind.Clutch),
            new Attr("LID", "Liderazgo", p => p.Mind.Leadership),
            new Attr("CNS", "Consistencia", p => p.Mind.Consistency),
            new Attr("INT", "Inteligencia de juego", p => p.Mind.GameSense),
        }),
        new("Físico", new[] { new Attr("DUR", "Durabilidad", p => p.Mind.Durability) }),
    };

    /// <summary>
    /// Uses the combined Contact and Power values rather than the split vs Z/D ones in Hitter.
    /// </summary>
    public static readonly Attr[] KeyHitter =
    {
        new("CON", "Contacto", p => p.Bat.Contact),
        new("POD", "Poder", p => p.Bat.Power),
        new("VEL", "Velocidad", p => p.Bat.Speed),
        new("FIL", "Fildeo", p => p.Bat.Defense),
        new("BRA", "Brazo", p => p.Bat.Arm),
    };

    /// <summary>
    /// Mixes a Mind attribute, Clutch, into the pitcher's key row alongside the Pitch values.
    /// </summary>
    public static readonly Attr[] KeyPitcher =
    {
        new("CTL", "Control", p => p.Pitch?.Control ?? 50),
        new("VEL", "Velocidad", p => p.Pitch?.Velocity ?? 50),
        new("RES", "Resistencia", p => p.Pitch?.Stamina ?? 50),
        new("SFR", "Sangre fría", p => p.Mind.Clutch),
    };
}
