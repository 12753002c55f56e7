using QualeNix.Staff;

namespace Alnora.Game.Screens;

/// <summary>Lo que la confirmación de comprar un nodo necesita de quien
/// mantiene la sesión: abrir tomos de OTROS roles dentro de esa misma pantalla
/// — comprar un nodo cruzado no apila una pantalla nueva.</summary>
public interface IStaffTreeHost
{
    /// <summary>Abre el tomo de otro rol dentro del marco del actual.</summary>
    void OpenTreeFor(StaffRole role);
}
