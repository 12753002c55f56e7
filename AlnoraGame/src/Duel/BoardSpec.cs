/*
 * Holds the settings for one board as an immutable record: angle, size, colors, text and toppers,
 * with optional parts defaulting to null, false or two poles.
 */
using System.Collections.Generic;
using Godot;
using static Alnora.Game.Duel.ParkData;

namespace Alnora.Game.Duel;

/// <summary>
/// Record equality compares every field by value, but Toppers, Panels and Emblems are compared by
/// reference unless those types define their own equality.
/// </summary>
public sealed record BoardSpec(
    float Angle, BoardKind Kind, float W, float H,
    Color Face, Color Frame, Color Legs, Color? Lamp, Color? Stripe,
    string Title, Color TitleCol, string Footer, Color FooterCol, string Sub,
    IReadOnlyList<string> Toppers, BoardBase Base, bool Alnora,
    float? R = null,
    BoardPanels Panels = null,
    Color? TitleBg = null, string TitleLogo = null, bool TitleLogoTop = false,
    int Poles = 2,
    BoardEmblems Emblems = null);
