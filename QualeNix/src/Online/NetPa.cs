using System.Collections.Generic;
using QualeNix.Models;
using QualeNix.Sim;

namespace QualeNix.Online;

/// <summary>
/// 单打席离线边界记录：权威服务端在本局收尾时发往双方，
/// 内嵌回放所需的全部依赖（盘、环境采样、事件、打席前文案回退）。
/// </summary>
public sealed record NetPa(
    int Seq,
    int Inning,
    bool Bottom,
    int Outs,            // 本打席开始时的出局数
    int AwayRuns,
    int HomeRuns,
    int HomeId,
    int AwayId,
    int OffenseId,
    int DefenseId,
    int BatterId,
    int PitcherId,
    int?[] Bases,
    int PitcherPitches,
    int CatcherDefense,
    double PitcherFatigue,
    double TeamDefense,
    bool Pressure,
    bool BigGame,
    double BatterDay,
    double PitcherDay,
    List<int> OnDeck,
    List<int> Bullpen,
    bool OffenseHuman,
    bool DefenseHuman,
    BoxTeam AwayBox,
    BoxTeam HomeBox,
    double Clock,
    NetLineup? HomeLineup = null,   // 球队调度链权威快照；缺省 null
    NetLineup? AwayLineup = null,
    List<NetSub>? AiSubs = null,    // 本打席对方 AI 自动做出的决策
    string? PitchFeel = null,       // 打席前投手状态一句话
    PitchStreak? Streak = null);    // 本打席连贯走势
