using System;
using System.Diagnostics;
using Godot;
using Alnora.Game.Perf;

namespace Alnora.Game.Ui;

/// <summary>팝업 컨텐츠를 투명하게 가린 채 <see cref="ScreenStage"/>를 프레임마다 시간 예산 안에서 진행합니다.
/// 단계가 끝나면 컨텐츠를 다시 보이게 하고, 스스로 해제한 뒤 완료 콜백을 호출합니다.
/// 트리에서 빠지면 남은 단계를 포기합니다.</summary>
internal sealed partial class PopupDriver : Node
{
    private readonly Control _content;
    private Action? _done;
    private ScreenStage? _stage;
    private ulong _openFrame;
    private double _openMs;

    public PopupDriver(Control content, ScreenStage stage, Action? done = null)
    {
        _content = content;
        _stage = stage;
        _done = done;
        // Runs just after the lowest possible priority, so this driver steps before nearly every
        // other node's _Process in the frame.
        ProcessPriority = int.MinValue + 1;
    }

    /// <summary>컨텐츠를 투명하게 만들고, 열기 시작 시점부터 짧은 예산 안에서 첫 단계를 진행합니다.
    /// 그 안에 끝나지 않으면 열기에 든 시간을 기록해 다음 프레임의 예산에 반영합니다.</summary>
    public void Open(long openStart)
    {
        _openFrame = Engine.GetProcessFrames();
        var modulate = _content.Modulate;
        _content.Modulate = new Color(modulate.R, modulate.G, modulate.B, 0f);
        long frequency = Stopwatch.Frequency;
        // The first step may run until at least 4 ms after openStart; if openStart is already
        // older than that, the bound is now and the stage gets only a minimal slice.
        if (Step(Math.Max(Stopwatch.GetTimestamp(), openStart + (long)(4.0 * frequency / 1000.0))))
        {
            return;
        }

        // Time spent opening, used to shrink the next frame's budget.
        _openMs = Stopwatch.GetElapsedTime(openStart).TotalMilliseconds;
    }

    private bool Step(long until)
    {
        if (_stage == null)
        {
            return true;
        }

        long callStart = Stopwatch.GetTimestamp();
        bool finished = _stage.Step(until);
        if (PerfProbe.Active)
        {
            PerfProbe.Cost("popup.step", Stopwatch.GetElapsedTime(callStart).TotalMilliseconds);
        }

        if (!finished)
        {
            return false;
        }

        // Cleared before invoking the callback so a re-entrant Step or _ExitTree cannot step or
        // abandon a finished stage.
        _stage = null;
        var modulate = _content.Modulate;
        _content.Modulate = new Color(modulate.R, modulate.G, modulate.B, 1f);
        SetProcess(false);
        QueueFree();
        // The callback is taken and cleared first so it fires at most once.
        var done = _done;
        _done = null;
        done?.Invoke();
        return true;
    }

    public override void _Process(double delta)
    {
        ulong frame = Engine.GetProcessFrames();
        // The opening frame already ran a step in Open, so it is skipped here.
        if (frame == _openFrame)
        {
            return;
        }

        // Next frame shares a 12 ms total with the open, kept between 1 and 5 ms; e.g. 9.5 ms
        // spent opening leaves 2.5 ms.
        double budgetMs = frame == _openFrame + 1
            ? Math.Clamp(12.0 - _openMs, 1.0, 5.0)
            : 5.0;
        Step(Stopwatch.GetTimestamp() + (long)(budgetMs * Stopwatch.Frequency / 1000.0));
    }

    public override void _ExitTree()
    {
        _stage?.Abandon();
        _stage = null;
    }
}
