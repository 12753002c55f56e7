/*
 * Declares a private enum nested in Main, with four named states: Menu, Account, Quick and Shell.
 */
using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Persistence;
using static Godot.Control;
using static Godot.Control.LayoutPreset;
using FileAccess = Godot.FileAccess;

namespace Alnora.Game;

public partial class Main : Godot.Control
{
    private enum FriendlyHome { Menu, Account, Quick, Shell }
}
