using QualeNix.Staff;
using QualeNix.Season;

namespace Alnora.Game.Staff;

/// <summary>La frontera juego→motor del árbol del staff:
/// compra, despido y ficha de la temporada. El juego nunca toca <c>Career</c>
/// ni saves — entrega la acción a la que implemente esto.</summary>
public interface IStaffActions
{
    /// <summary>
    /// Every action receives the career explicitly and reports its outcome as a StaffResult instead
    /// of changing saves itself.
    /// </summary>
    StaffResult Fire(Career c, int staffId);
    StaffResult Extend(Career c, int staffId, int years);
    StaffResult MakeOffer(Career c, int staffId, int years);
    StaffResult WithdrawOffer(Career c, int staffId);
    StaffResult BuyNode(Career c, int staffId, StaffNodeId node);
}
