using QualeNix.Sim;

namespace QualeNix.Online;

/// <summary>
/// ネット対戦のメッセージ群。
/// 本ファイルはドメインの記録型を表すだけで伝送も永続化もしない。
/// </summary>
public sealed record NetPitch(
    int Seq,
    double CrossTime,
    double? ShadowX,
    double? ShadowY,
    double? ShadowR,
    double? ShadowAt,
    double? AiSwing,
    bool AiTake,
    bool Pitchout,
    double BallX = 0,
    double BallY = 0,
    double SwingDeadline = 0,
    PitchFlight Flight = null!,
    SwingInput? AiSwingInput = null
);

/// <summary>打者入力。Point=打点、TimingErrMs=タイミング誤差(ms)、Dir=打ち分けの方向。</summary>
public sealed record NetSwing(int Seq, double? Point, double? TimingErrMs = null, int Dir = 0);

/// <summary>盗塁の結果。</summary>
public sealed record NetSteal(int RunnerId, bool Success, bool Pitchout, bool ByAi);
