/*
 * Runs a configuration action on a control, then returns that same control for chaining.
 */
using Godot;
using System;
using QualeNix;

namespace Alnora.Game.Screens;

internal static class ControlWith
{
    public static T With<T>(this T c, Action<T> f) where T : Control
    {
        f(c);
        return c;
    }
}
