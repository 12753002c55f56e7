using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>A figurine's face: hair, beard, colours and proportions, from the artist's pick for a face key or
/// a hash of that key.</summary>
public sealed class FigFace
{
    public FigHair Hair;
    public FigBeard Beard;
    public Color HairC, BeardC, BrowC;
    public float Jaw;

    private static readonly string[] HairN = { "fade", "afro", "rizos", "trenzas", "rapado", "corto" };
    private static readonly string[] BeardN = { "ninguna", "completa", "chivo", "bigote", "pocos" };
    private static readonly string[] HairHex = { "#15100C", "#1E1712", "#2A1D14", "#15100C", "#3B2716", "#1E1712", "#C79A4E", "#0F0C0A" };
    private const string Blond = "#C79A4E";

    public float EyeK = 1f, NoseK = 1f, BrowK = 1f;
    private static Dictionary<string, Dictionary<string, string>> _json; // face → {hair,beard,hairC,beardC,browC}, the artist's pick

    /// <summary>Loads the artist's face picks once from hair.json.</summary>
    public static void Load()
    {
        if (_json != null) return;
        _json = new Dictionary<string, Dictionary<string, string>>();
        // No file → every face comes from the hash; an unreadable file warns once.
        if (!Godot.FileAccess.FileExists("res://assets/players/faces/hair.json")) return;
        using var f = Godot.FileAccess.Open("res://assets/players/faces/hair.json", Godot.FileAccess.ModeFlags.Read);
        if (f == null) return;
        try
        {
            if (JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(f.GetAsText()) is { } d)
                _json = d;
        }
        catch (JsonException e)
        {
            GD.PushWarning("FigFace: hair.json unreadable (" + e.Message + "); faces fall back to the hash");
        }
    }

    private static readonly System.Collections.Generic.Dictionary<string, FigFace> ByFace = new();

    /// <summary>The face for a face key, cached: the hash face with the artist's pick laid over it where one exists.</summary>
    public static FigFace For(string face)
    {
        // The cache is keyed by face key and filled once per key, so one FigFace instance is
        // shared by every kit that uses that key.
        if (ByFace.TryGetValue(face, out var hit)) return hit;

        Load();
        var fb = FromHash(face);
        if (_json.TryGetValue(face, out var pick))
        {
            // Names not in the list keep the hash value.
            if (pick.TryGetValue("hair", out var h))  { int i = Array.IndexOf(HairN, h);  if (i >= 0) fb.Hair = (FigHair)(byte)i; }
            if (pick.TryGetValue("beard", out var b)) { int i = Array.IndexOf(BeardN, b); if (i >= 0) fb.Beard = (FigBeard)(byte)i; }
            if (pick.TryGetValue("hairC", out var hc) && Color.HtmlIsValid(hc)) fb.HairC = Color.FromHtml(hc);
            // A missing or invalid beard or brow colour follows the final hair colour, picked or
            // hashed, and overrides the hash's blond darkening.
            fb.BeardC = pick.TryGetValue("beardC", out var bc) && Color.HtmlIsValid(bc) ? Color.FromHtml(bc) : fb.HairC;
            fb.BrowC  = pick.TryGetValue("browC",  out var brc) && Color.HtmlIsValid(brc) ? Color.FromHtml(brc) : fb.HairC;
        }
        ByFace[face] = fb;
        return fb;
    }

    /// <summary>The hash face for a key: hair, beard and their colours from one hash, the proportions from a second.
    /// Blond hair gets darker brows and beard.</summary>
    public static FigFace FromHash(string seed)
    {
        // The suffix gives a second independent hash for proportions, so they don't correlate with
        // hair and beard.
        uint h = Hash(seed), h2 = Hash(seed + "·");
        // The shown table has eight entries and one is blond, so the index is taken modulo 8.
        var hexA = HairHex[(h >> 8) % 8];
        bool blond = hexA == Blond;
        return new FigFace
        {
            Hair = (FigHair)(h % 6u),
            Beard = (FigBeard)((h >> 4) % 5u),
            HairC = Color.FromHtml(hexA),
            BrowC = Color.FromHtml(blond ? "#4A3220" : hexA),
            BeardC = Color.FromHtml(blond ? "#3B2716" : hexA),
            EyeK = 0.9f + (h2 % 7u) / 6f * 0.25f,
            NoseK = 0.85f + ((h2 >> 3) % 7u) / 6f * 0.35f,
            Jaw = ((h2 >> 6) % 5u) / 4f,
            BrowK = 0.85f + ((h2 >> 9) % 5u) / 4f * 0.35f,
        };
    }

    /// <summary>Stable 32-bit FNV-1a string hash with a final mix.</summary>
    public static uint Hash(string s)
    {
        uint h = 2166136261u;
        foreach (char c in s) { h ^= c; h *= 16777619u; }
        h ^= h >> 13; h *= 1540483477u; h ^= h >> 15;
        return h;
    }
}
