namespace Alnora.Game.Seats;

/// <summary>Acción lógica de un asiento: el teclado/mando la traduce vía el
/// binding del asiento (donde vive el layout, no en el acto); el acto
/// sólo ve el gesto lógico y despacha. Común al solitario y al hot-seat.
/// </summary>
public enum SeatAction
{
    /// <summary>
    /// None is the default value zero, so an unset or unmapped gesture reads as no action rather
    /// than movement.
    /// </summary>
    None,
    RunUp, RunDown, RunLeft, RunRight,
    Base1, Base2, Base3, Base4,
    Pitch1, Pitch2, Pitch3,
    /// <summary>Gesto de acción principal del asiento.</summary>
    Action,
    Brake, Cutoff, Switch,
    Bench, SendAll,
}
