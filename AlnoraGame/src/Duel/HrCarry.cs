using System;
using QualeNix.Sim.Field;

namespace Alnora.Game.Duel;

/// <summary>
/// Whether a batted ball carries over the fence on the fly: the field play's own flight (drag, spin lift, launched
/// 1 m up and 0.6 m in front of home) followed to the fence at its spray angle, and over the wall's height there.
/// The duel asks this at contact, before the field play has run, to time the crowd and the contact mark.
/// </summary>
public static class HrCarry
{
    const double Dt = 1.0 / 120, MaxT = 12;

    public static bool Clears(BattedBall b, FieldGeometry g)
    {
        double la = b.LaunchDeg * Math.PI / 180, sp = b.SprayDeg * Math.PI / 180;
        // Foul territory never carries out.
        if (Math.Abs(b.SprayDeg) > 45) return false;
        double vh0 = b.ExitVelo * Math.Cos(la);
        double x = 0, y = 0.6, z = 1, vx = vh0 * Math.Sin(sp), vy = vh0 * Math.Cos(sp), vz = b.ExitVelo * Math.Sin(la);
        // The same spin lift as the field play: on from 4° to 24° of launch, fading above 45°.
        double magnus = FieldTuning.Lift * Math.Clamp((b.LaunchDeg - 4) / 20, 0, 1) * (1 - Math.Max(0, b.LaunchDeg - 45) / 60);
        double fence = g.FenceR(b.SprayDeg);
        for (double t = 0; t < MaxT; t += Dt)
        {
            double vh = Math.Sqrt(vx * vx + vy * vy), v = Math.Sqrt(vh * vh + vz * vz);
            double lft = magnus * v;
            double ax = -FieldTuning.Drag * v * vx, ay = -FieldTuning.Drag * v * vy;
            double az = -FieldTuning.Gravity - FieldTuning.Drag * v * vz + lft * vh;
            if (vh > 1e-6) { ax -= lft * vz * vx / vh; ay -= lft * vz * vy / vh; }
            vx += ax * Dt; vy += ay * Dt; vz += az * Dt;
            x += vx * Dt; y += vy * Dt; z += vz * Dt;
            if (z <= 0) return false;
            if (Math.Sqrt(x * x + y * y) >= fence) return z > FieldGeometry.WallH;
        }
        return false;
    }
}
