using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>One figurine's identity, all derived from the player's declared fields.</summary>
public sealed class FigKit
{
    public int Id;                    // player id
    public string Name = "";          // last name, upper case
    public string Num = "";           // jersey digits (may be empty)
    public bool ThrowsL;
    public Hand Bats;
    public int Skin;
    public FigTeam Team;
    /// <summary>The batter-stance style 0..4, seeded once by <see cref="Of"/> through <see cref="StyleFor"/>.</summary>
    public int BatStyle = 2;
    public bool HeadFirst; // seeded by <see cref="Of"/> through <see cref="HeadFirstFor"/>
    /// <summary>Hashed lazily from the team abbreviation and number unless set.</summary>
    public FigFace Face
    {
        // The face is built lazily from the team abbreviation plus number; a missing team falls
        // back to the number alone.
        get => _face ??= FigFace.FromHash(Team?.Abbr + Num);
        set => _face = value;
    }

    private FigFace _face;
    private static Dictionary<string, int> _faceSkin; // portrait face key -> skin index

    /// <summary>Loads the face-to-skin table once, then the artist's face picks.</summary>
    public static void LoadSkins()
    {
        if (_faceSkin != null) return;
        // The dictionary is set before the open, so a missing skin file leaves an empty table and
        // is never retried; FigFace.Load is also skipped in that case.
        _faceSkin = new Dictionary<string, int>();
        using var f2 = Godot.FileAccess.Open("res://assets/players/faces/skin.json", Godot.FileAccess.ModeFlags.Read);
        if (f2 == null) return;
        if (JsonSerializer.Deserialize<Dictionary<string, int>>(f2.GetAsText()) is { } d2) _faceSkin = d2;
        FigFace.Load();
    }

    /// <summary>The skin for a player's portrait face, or a hash of his id when the table has none.</summary>
    public static int SkinFor(int playerId)
    {
        FigKit.LoadSkins();
        // The fallback is a Knuth multiplicative hash of the id, modulo 6 to match the six Skins
        // entries.
        return _faceSkin.TryGetValue(Portrait.FaceFor(playerId), out var v) ? v : (int)((uint)(playerId * 2654435761u) % 6u);
    }

    public static readonly Color[] Skins = { Color.FromHtml("#5E3B28"), Color.FromHtml("#7A4E34"), Color.FromHtml("#9C6A48"), Color.FromHtml("#B9845E"), Color.FromHtml("#4A2E20"), Color.FromHtml("#C99A72") };

    public static FigKit Of(Player p, FigTeam team) => new()
    {
        Id = p.Id, Name = p.LastName.ToUpperInvariant(), Num = p.JerseyNumber.ToString(), ThrowsL = p.Throws == Hand.L, Bats = p.Bats,
        Skin = SkinFor(p.Id),
        Team = team, Face = FigFace.For(Portrait.FaceFor(p.Id)), BatStyle = StyleFor(p.Id, p.Bat.Power, p.Bat.Contact),
        HeadFirst = HeadFirstFor(p.Id, p.Bat.Speed),
    };

    /// <summary>Deterministic 0..1 draw from a player id and salt.</summary>
    public static float Hash01(int id, ulong salt)
    {
        ulong x = unchecked((uint)id * 11400714819323198485UL ^ salt);
        ulong z = unchecked((x ^ (x >> 30)) * 13787848793156543929UL);
        ulong q = unchecked((z ^ (z >> 27)) * 10723151780598845931UL);
        // The top 24 bits of a splitmix-style mix are divided by 2^24, giving a draw in [0, 1)
        // that never reaches 1.
        return (float)((q ^ (q >> 31)) >> 40) / (1 << 24);
    }

    /// <summary>Deterministic batting-stance style from the player id and his power/contact gap.</summary>
    public static int StyleFor(int id, int power, int contact)
    {
        // A power-contact gap of 25 or more saturates. For example, power 70 and contact 50 give
        // diff 0.8, so style 3 is weighted 2.76 and style 4 1.64.
        float diff = System.Math.Clamp((power - contact) / 25f, -1, 1);
        float po = System.Math.Max(0, diff), ch = System.Math.Max(0, -diff);
        float wChoke = 1f + 2.2f * ch, wPure = 1f;
        float w0 = 1f, w1 = 1f + 2.2f * po, w2 = 1f + 0.8f * po;
        float t = Hash01(id, 0x5A7E57A71E5UL) * (wChoke + wPure + w0 + w1 + w2) - wChoke;
        // Consecutive weights are subtracted to pick a bucket: style 0 is the choke weight, 1
        // pure, 2 neutral, 3 and 4 power-leaning.
        if (t < 0) return 0; t -= wPure; if (t < 0) return 1;
        t -= w0; if (t < 0) return 2; t -= w1; return t < 0 ? 3 : 4;
    }

    /// <summary>Whether this player slides head first; likelier with speed.</summary>
    public static bool HeadFirstFor(int id, int speed) => Hash01(id, 0x511DE4EADUL) < System.Math.Clamp(0.15f + (speed - 30) * 0.012f, 0.1f, 0.8f);
}
