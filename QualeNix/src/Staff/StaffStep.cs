namespace QualeNix.Staff;

/// <summary>
/// Passo de staff — equipa, estado aberto, pontos, staff actual, objectivos,
/// mercado e ofertas pendentes.
/// </summary>
public sealed record StaffStep(
    int TeamId,
    bool Open,
    int Points,
    IReadOnlyList<StaffMember> Staff,
    IReadOnlyList<SeasonGoal> Goals,
    IReadOnlyList<SeasonGoal> LastGoals,
    IReadOnlyList<StaffMember> Market,
    IReadOnlyList<StaffOffer> Offers);
