using System.Collections.Generic;
using System.Diagnostics;
using Godot;

namespace Alnora.Game.Ui;

/// <summary>
/// Reparte trabajo diferible entre frames. Avanza el enumerador con un presupuesto
/// de milisegundos por frame y se libera solo al terminar.
/// </summary>
public partial class Slicer : Node
{
    private readonly IEnumerator<bool> _it;
    private readonly double _budgetMs;
    private ulong _startFrame = ulong.MaxValue; // sentinela hasta el primer _Process

    public Slicer(IEnumerable<bool> build, double budgetMs = 5.0)
    {
        _it = build.GetEnumerator();
        _budgetMs = budgetMs;
    }

    public override void _Process(double delta)
    {
        ulong frame = Engine.GetProcessFrames();
        if (_startFrame == ulong.MaxValue) _startFrame = frame;
        // The first frame only records the start, so work begins on the frame after the node is
        // added.
        if (frame == _startFrame) return; // el frame que lo instanció no avanza nada
        long t0 = Stopwatch.GetTimestamp();
        // At least the budget is checked before each step; one slow step can still overrun it.
        while (Stopwatch.GetElapsedTime(t0).TotalMilliseconds < _budgetMs)
        {
            // When the enumerator ends, the node stops processing and frees itself, with no caller
            // involved.
            if (!_it.MoveNext()) { SetProcess(false); QueueFree(); return; }
        }
    }

    public override void _ExitTree() => SetProcess(false);
}
