using System.Collections.Generic;
using QualeNix.Models;
using QualeNix.Sim;
using QualeNix.Sim.Field;

namespace QualeNix.Online;

/// <summary>
/// Отчёт решённого выхода на биту в сетевом виде: исход, бьющий, базы до и после,
/// занесённые очки, ауты до и после, попытка украсть, смена подающего, розыгрыш в поле
/// и, при наличии, замена игрока.
/// </summary>
public sealed record NetReport(
    PaOutcome? Outcome,
    int? BatterId,
    int?[] BasesBefore,
    int?[] BasesAfter,
    List<int> Scored,
    int OutsBefore,
    int OutsAfter,
    string Note,
    NetSteal Steal,
    int? NewPitcherId,
    bool DoublePlay,
    bool SacFly,
    FieldFrameEnd Field,
    string FieldText,
    // Замена одного игрока на другого, если она была.
    NetSub Sub = null);

/// <summary>
/// Замена игрока в составе команды: кто вошёл, кто вышел и готовая строчка журнала.
/// </summary>
public sealed record NetSub(int TeamId, int InId, int OutId, string Text);

/// <summary>
/// Итог решённого шага для передачи по сети: номер шага, результат схватки, отчёт
/// выхода на биту, следующий выход на биту, итог игры и аркадный результат.
/// </summary>
public sealed record NetResult(
    int Seq,
    DuelResult Duel,
    NetReport Report,
    NetPa Next,
    GameResult Final,
    ArcadeResult Arcade = null);
