using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Alnora.Game.Screens;

namespace Alnora.Game.Perf;

/// <summary>
/// Registra los frames lentos del juego: cada salto de más de 25 ms entre frames se cuenta
/// agrupado según lo que muestra la pantalla de duelo ("shell" si no hay ninguna), guardando
/// también el peor tiempo de cada grupo.
/// </summary>
public sealed partial class HitchCounter : Node
{
	readonly Dictionary<string, (int Count, double Worst)> _by = new();
	ulong _last;

	public override void _Process(double delta)
	{
		ulong now = Time.GetTicksUsec();
		// The first frame has no previous tick, so it measures 0 ms and is never counted as a
		// hitch.
		double ms = _last == 0 ? 0 : (now - _last) / 1000.0;
		_last = now;
		if (ms <= 25d)
			return;

		var lado = "shell";
		// If more than one DuelScreen is a sibling, the last one in child order decides the group.
		foreach (var n in GetParent().GetChildren())
		{
			if (n is not DuelScreen d)
				continue;
			// DebugCovered tiene prioridad sobre el nombre del estado.
			var st = d.DebugState.Item1;
			lado = d.DebugCovered ? "covered"
				: st is "Set" or "Pick" or "Meter" or "Armed" or "Flight" ? "duel"
				: st == "Play" ? "play"
				: "reveal/other";
		}

		(int Count, double Worst) cur = _by.GetValueOrDefault(lado);
		// A missing group starts from (0, 0), so its first hitch gives count 1 and worst equal to
		// that frame's time.
		_by[lado] = (cur.Count + 1, Math.Max(cur.Worst, ms));
	}

	/// <summary>Una línea de resumen; sin frames lentos → "none".</summary>
	public string Report() => _by.Count == 0 ? "none"
		: string.Join(", ", _by.Select(kv => $"{kv.Key} {kv.Value.Count} (worst {kv.Value.Worst:0.0} ms)"));
}
