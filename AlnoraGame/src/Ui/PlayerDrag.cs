using System;
using Godot;
using Godot.Collections;

namespace Alnora.Game.Ui;

/// <summary>Datos de un jugador que se arrastra entre zonas de la plantilla.</summary>
public sealed partial class PlayerDrag : RefCounted
{
    /// <summary>
    /// The fields are set by the drag source and read by the drop target.
    /// </summary>
    public int PlayerId;
    public int Zone;
    public int Index;
}
