using System;
using Godot;

namespace Alnora.Game.Duel;

/// <summary>
/// Dust puffs kicked up on the dirt (slides, dives, bags, a rolling ball): a fixed pool of particles in world
/// metres that drift, rise and fade, drawn as soft ellipses through the figure batch.
/// </summary>
public sealed class FigDust
{
    const int Max = 160;
    static readonly Color DustC = Color.FromHtml("#C9A57A");

    struct Mote { public Vector2 P, V; public float Z, Vz, Age, Life, R; }

    readonly Mote[] _m = new Mote[Max];
    int _n;
    // Deterministic scatter: the puffs look the same on every replay of a play.
    uint _seed = 0x9E3779B9u;

    /// <summary>True while any mote is still visible.</summary>
    public bool Live => _n > 0;

    float Next()
    {
        _seed ^= _seed << 13; _seed ^= _seed >> 17; _seed ^= _seed << 5;
        return (_seed & 0xFFFFFF) / (float)0x1000000;
    }

    /// <summary>A puff of n motes at p (world metres) with strength power; dir (radians) sends them mostly one way,
    /// null spreads them all round.</summary>
    public void Puff(Vector2 p, int n, float power, float? dir = null)
    {
        for (int i = 0; i < n; i++)
        {
            // A full pool recycles the oldest slot.
            int k = _n < Max ? _n++ : IndexOfOldest();
            float a = dir is float d ? d + (Next() - 0.5f) * 1.6f : Next() * MathF.Tau;
            float sp = power * (0.6f + 1.6f * Next());
            _m[k] = new Mote
            {
                P = p + new Vector2(Next() - 0.5f, Next() - 0.5f) * 0.4f,
                V = new Vector2(MathF.Cos(a), MathF.Sin(a)) * sp,
                Z = 0.05f, Vz = power * (0.4f + 0.8f * Next()),
                Age = 0f, Life = 0.55f + 0.6f * Next() * power / (power + 0.5f),
                R = 0.18f + 0.22f * Next() * power,
            };
        }
    }

    int IndexOfOldest()
    {
        int k = 0;
        for (int i = 1; i < _n; i++) if (_m[i].Age / _m[i].Life > _m[k].Age / _m[k].Life) k = i;
        return k;
    }

    /// <summary>Moves and ages the motes; spent ones leave the pool.</summary>
    public void Step(float dt)
    {
        if (dt <= 0f) return;
        float drag = MathF.Exp(-dt * 3.2f);
        for (int i = 0; i < _n; i++)
        {
            ref var m = ref _m[i];
            m.Age += dt;
            if (m.Age >= m.Life) { _m[i] = _m[--_n]; i--; continue; }
            m.P += m.V * dt; m.V *= drag;
            m.Z = MathF.Max(0f, m.Z + m.Vz * dt); m.Vz = m.Vz * drag - 0.6f * dt;
            m.R += dt * 0.5f;
        }
    }

    public void Clear() => _n = 0;

    /// <summary>Draws every mote: toS maps world ground to screen, zoom is pixels per metre.</summary>
    public void Draw(FigBatch b, Func<Vector2, Vector2> toS, float zoom)
    {
        for (int i = 0; i < _n; i++)
        {
            ref var m = ref _m[i];
            float k = m.Age / m.Life;
            // Fades in fast and out slowly.
            float a = MathF.Min(1f, k * 8f) * (1f - k) * (1f - k) * 0.55f;
            if (a <= 0.01f) continue;
            var c = toS(m.P) - new Vector2(0f, m.Z * zoom * 0.9f);
            float r = MathF.Max(1f, m.R * zoom);
            b.SoftEllipse(c, r, r * 0.7f, new Color(DustC, a));
        }
    }
}
