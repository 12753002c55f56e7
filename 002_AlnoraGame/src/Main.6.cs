using Godot;
using QualeNix.Data;
using QualeNix.Diagnostics;
using QualeNix.Drafting;
using QualeNix.Engine;
using QualeNix.Finance;
using QualeNix.Editing;
using QualeNix.Generation;
using QualeNix.Personalities;
using QualeNix.Media;
using QualeNix.Management;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Store;
using QualeNix.State;
using static Godot.Control;
using static Godot.Control.LayoutPreset;
using FileAccess = Godot.FileAccess;
using Uni = QualeNix.Localization.Loc;

namespace Alnora.Game;

public partial class Main : Godot.Control
{
    /// <summary>
    /// These are the screens that can serve as the friendly home: menu, account, quick and shell.
    /// </summary>
    private enum FriendlyHome { Menu, Account, Quick, Shell }
}
