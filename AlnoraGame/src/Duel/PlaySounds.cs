using Godot;
using QualeNix.Sim.Field;
using Alnora.Game.Audio;

namespace Alnora.Game.Duel;

/// <summary>
/// The sounds of a live field play: the ball into a glove on a catch or a fielded ball or throw, the crowd at an
/// error or a run across the plate. While a play runs it keeps the park's ambience alive.
/// </summary>
public sealed class PlaySounds
{
    ulong _lastMitt;
    int _shouts;

    /// <summary>Each frame of the play: the duel is on screen, so a held ambience keeps going.</summary>
    public void Tick(FieldPlay fp)
    {
        Sfx.KeepAliveFrame = Engine.GetProcessFrames();
    }

    public void OnEvent(FieldEvent ev)
    {
        switch (ev.Kind)
        {
            case FieldEventKind.Catch:
                Mitt(SfxId.GuanteSeco, 0f);
                break;
            case FieldEventKind.Fielded:
                Mitt(SfxId.Guante, -3f);
                break;
            case FieldEventKind.Error:
            case FieldEventKind.ThrowError:
                Shout(-4f);
                break;
            case FieldEventKind.Run:
                // A runner across the plate (base 4) brings the crowd up.
                if (ev.Base == 4) Shout(-2f);
                break;
        }
    }

    public void Reset() { _lastMitt = 0; _shouts = 0; }

    void Mitt(SfxId id, float db)
    {
        // Two gloves in the same frame (a catch logged twice) sound once.
        ulong f = Engine.GetProcessFrames();
        if (f == _lastMitt) return;
        _lastMitt = f;
        Sfx.Play(id, SfxBus.Efectos, db);
    }

    void Shout(float db)
    {
        // One shout a play at most: the crowd does not pile up on a busy play.
        if (_shouts++ > 0) return;
        int n = SfxId.Grito8 - SfxId.Grito1 + 1;
        Sfx.Play(SfxId.Grito1 + (int)(Engine.GetProcessFrames() % (ulong)n), SfxBus.Publico, db);
    }
}
