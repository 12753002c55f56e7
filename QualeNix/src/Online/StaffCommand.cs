using QualeNix.Development;
using QualeNix.Season;
using QualeNix.Staff;

namespace QualeNix.Online;

/// <summary>Comandos del cuerpo técnico en el modo en línea.</summary>
public abstract record StaffCommand : CareerCommand
{
    /// <summary>
    /// A quiet alert band yields Done with no message, and a failure with no error text gets a
    /// generic message.
    /// </summary>
    protected static CommandResult From(StaffResult r) => r.Ok
        ? CommandResult.Done(r.Band == TradeInterest.Ninguno ? null : r.Word)
        : CommandResult.Fail(r.Error ?? "No se pudo.");

    /// <summary>Indica si el comando es privado.</summary>
    public virtual bool Private => false;
}

/// <summary>Despide al ayudante indicado.</summary>
public sealed record StaffFire(int StaffId) : StaffCommand
{
    protected override CommandResult Run(Career c, int teamId) => From(StaffSystem.Fire(c, teamId, StaffId));
}

/// <summary>Alarga el contrato del ayudante si la valoración previa lo permite.</summary>
public sealed record StaffExtend(int StaffId, int Years) : StaffCommand
{
    protected override CommandResult Run(Career c, int teamId)
    {
        // The opinion acts as a gate: if it refuses, its result is returned and Extend is never
        // called.
        var op = StaffSystem.ExtendOpinion(c, teamId, StaffId, Years);
        if (!op.Ok) return From(op);
        var r = StaffSystem.Extend(c, teamId, StaffId, Years);
        // Past the gate the command always reports Done, even when Extend fails, and the error
        // text becomes its message.
        return CommandResult.Done(r.Ok ? r.Word : r.Error);
    }
}

/// <summary>Oferta a un ayudante libre.</summary>
public sealed record StaffMakeOffer(int StaffId, int Years) : StaffCommand
{
    /// <summary>
    /// Offers are flagged private, unlike firing, extending or buying.
    /// </summary>
    public override bool Private => true;
    protected override CommandResult Run(Career c, int teamId) => From(StaffSystem.MakeOffer(c, teamId, StaffId, Years));
}

/// <summary>Retira la oferta hecha a un ayudante libre.</summary>
public sealed record StaffWithdrawOffer(int StaffId) : StaffCommand
{
    public override bool Private => true;
    protected override CommandResult Run(Career c, int teamId) => From(StaffSystem.WithdrawOffer(c, teamId, StaffId));
}

/// <summary>Compra un nodo del plano.</summary>
public sealed record StaffBuy(int StaffId, StaffNodeId Node) : StaffCommand
{
    protected override CommandResult Run(Career c, int teamId) => From(StaffSystem.BuyNode(c, teamId, StaffId, Node));
}
