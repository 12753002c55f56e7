/*
 * Computes a 64-bit FNV-1a fingerprint of two teams' rosters as a 16-digit hex string, so two
 * copies of a league can be compared cheaply. Of walks the away team and then the home team,
 * feeding team fields and each player's identity, ratings and pitch data into one running hash.
 * The two private Mix overloads fold numbers and strings into that hash, and the order of every
 * call is part of the result.
 */
using System.Linq;
using QualeNix.Models;
using QualeNix.Season;

namespace QualeNix.Online;

/// <summary>
/// Huella de la plantilla de partida, calculada a partir de los equipos y
/// jugadores de la liga. FNV-1a, no SHA: basta con detectar "estamos usando
/// planillas distintas" y no es un blindaje criptográfico.
/// </summary>
public static class RosterHash
{
    /// <summary>FNV-1a de 64 bits sobre los datos de ambos equipos y sus jugadores.</summary>
    public static string Of(League league, int awayId, int homeId)
    {
        ulong h = Offset;
        // Away is hashed before home, so swapping the two ids gives a different fingerprint.
        foreach (var teamId in new[] { awayId, homeId })
        {
            var team = league.Teams.FirstOrDefault(t => t.Id == teamId);
            Mix(teamId, ref h);
            // A team id with no matching team still hashes, with its abbreviation taken as an
            // empty string.
            Mix(team?.Abbr ?? "", ref h);
            // Sorting by Id keeps the result independent of the dictionary's enumeration order.
            foreach (var p in league.Players.Values.Where(p => p.TeamId == teamId).OrderBy(p => p.Id))
            {
                Mix(p.Id, ref h);
                Mix((int)p.Status, ref h);
                Mix((int)p.Position, ref h);
                Mix((int)p.Bats, ref h);
                Mix((int)p.Throws, ref h);
                Mix(p.BirthYear, ref h);
                Mix(p.JerseyNumber, ref h);
                Mix((int)p.Personality, ref h);
                Mix(p.Face, ref h);
                Mix(p.FirstName, ref h);
                Mix(p.LastName, ref h);
                var bat = p.Bat;
                Mix(bat.ContactL, ref h); Mix(bat.ContactR, ref h);
                Mix(bat.PowerL, ref h); Mix(bat.PowerR, ref h);
                Mix(bat.Speed, ref h); Mix(bat.Defense, ref h); Mix(bat.Arm, ref h);
                var mind = p.Mind;
                Mix(mind.Clutch, ref h); Mix(mind.Leadership, ref h); Mix(mind.Consistency, ref h);
                Mix(mind.GameSense, ref h); Mix(mind.Durability, ref h);
                var pit = p.Pitch;
                if (pit is not null)
                {
                    // The 1/0 marker tells a player with no pitch data apart from one whose pitch
                    // fields happen to hash the same.
                    Mix(1L, ref h);
                    Mix(pit.Velocity, ref h); Mix(pit.Control, ref h); Mix(pit.Movement, ref h);
                    Mix(pit.Stamina, ref h);
                    foreach (var pt in pit.Pitches) Mix((int)pt, ref h);
                }
                else Mix(0L, ref h);
            }
        }
        // "x16" zero-pads, so the output is always 16 lowercase hex digits.
        return h.ToString("x16");
    }

    private const ulong Offset = 0xcbf29ce484222325UL;
    private const ulong Prime = 0x100000001b3UL;

    private static void Mix(long v, ref ulong h)
    {
        // Feeds the value's eight bytes, lowest first; for example, 0x0102 contributes bytes 02,
        // 01, then six zero bytes.
        for (int i = 0; i < 8; i++) { h ^= (byte)(v >> (8 * i)); h *= Prime; }
    }

    private static void Mix(string s, ref ulong h)
    {
        s ??= "";
        // The length prefix keeps "ab"+"c" from hashing like "a"+"bc".
        Mix(s.Length, ref h);
        foreach (var c in s) Mix(c, ref h);
    }
}
