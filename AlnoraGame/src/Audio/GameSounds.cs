using System;

namespace Alnora.Game.Audio;

/// <summary>
/// Qué suena en el juego: el bate al contacto, el guante del receptor, la muestra de Ajustes y el
/// público tras un jonrón. El jonrón arranca el ambiente y lo sostiene hasta el próximo lanzamiento
/// (el siguiente guante o contacto), que suelta <see cref="Sfx.AmbienceHold"/>.
/// </summary>
public static class GameSounds
{
    static readonly Random Rnd = new();
    static int _lastAmbience = -1;
    const float AmbienceDb = -6f;

    /// <summary>La próxima grabación de ambiente, sin repetir la anterior.</summary>
    public static SfxId NextAmbience()
    {
        const int n = SfxId.Ambiente3 - SfxId.Ambiente1 + 1;
        int i = Rnd.Next(n);
        // With three recordings, a repeat of the previous one moves on to the next.
        if (i == _lastAmbience) i = (i + 1) % n;
        _lastAmbience = i;
        return SfxId.Ambiente1 + i;
    }

    /// <summary>El contacto del bate: seco si es de barril; con jonrón, además el grito del público y
    /// el ambiente, que sigue hasta el próximo lanzamiento.</summary>
    public static void Crack(bool barrel, bool homeRun)
    {
        Sfx.Play(homeRun ? SfxId.BateJonron : barrel ? SfxId.BateSeco : SfxId.Bate, SfxBus.Efectos, 0f, 0.96f + (float)Rnd.NextDouble() * 0.08f);
        Sfx.AmbienceHold = homeRun;
        if (!homeRun) return;
        // The shout comes from one side of the stands, the other side joins in the ambience.
        Sfx.Play(SfxId.Grito1 + Rnd.Next(SfxId.Grito8 - SfxId.Grito1 + 1), SfxBus.Publico, -2f, 1f, Rnd.Next(2) == 0 ? -1f : 1f);
        if (Sfx.Hub is { } hub && Sfx.StreamOf(NextAmbience()) is { } amb) hub.PlayAmbience(amb, AmbienceDb);
    }

    /// <summary>La bola en el guante del receptor; el lanzamiento acaba con el ambiente sostenido.</summary>
    public static void Mitt()
    {
        Sfx.AmbienceHold = false;
        Sfx.Play(Rnd.Next(3) == 0 ? SfxId.GuanteSeco : SfxId.Guante, SfxBus.Efectos, 0f, 0.97f + (float)Rnd.NextDouble() * 0.06f);
    }

    /// <summary>Muestra del volumen de efectos (Ajustes, pausa).</summary>
    public static void Preview() => Sfx.Play(SfxId.Guante);
}
