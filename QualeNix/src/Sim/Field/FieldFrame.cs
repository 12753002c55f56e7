namespace QualeNix.Sim.Field;

using QualeNix.Models;

/// <summary>Contrato de salida del simulador.</summary>
public sealed record FieldFrame(
    double T, int Ball, double BX, double BY, double BZ, int Holder, bool Visible, bool Done,
    double[] F, RunnerFrame[] R, List<FieldEvent> Events, FieldFrameEnd End,
    bool Hr = false, double HrX = 0, double HrY = 0, int HrFeet = 0, ThrowFrame? Th = null, double FlyX = 0, double FlyY = 0, double FlyT = -1,
    int Controlled = -1, double RelAt = -1, double RelX = 0, double RelY = 0, bool Cuadro = false);
