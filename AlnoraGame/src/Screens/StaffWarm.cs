using System.Linq;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Calienta la pantalla de Staff sin que se note: unos cuadros después de abrir la carrera
/// pide los retratos (y el uniforme) del cuerpo técnico propio, para que al entrar en Staff
/// las fichas ya tengan cara. Hecho eso, se va.
/// </summary>
public partial class StaffWarm : Node
{
    /// <summary>Cuadros de espera: primero se asienta la portada del Shell.</summary>
    private int _wait = 20;

    public override void _Process(double delta)
    {
        if (--_wait > 0) return;
        SetProcess(false);
        // A career without staff (or none loaded any more) has nothing to warm.
        if (GameState.Career is { } c && c.League.Staff is { } staff)
        {
            int me = c.State.UserTeamId;
            foreach (var m in staff.Members.Where(m => m.TeamId == me))
                StaffPortraitSlot.Request(c.League, m);
            Art.StartPending();
        }
        QueueFree();
    }
}
