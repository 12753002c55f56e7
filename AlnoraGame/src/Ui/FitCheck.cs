/*
 * In debug builds, checks whether a screen's combined minimum width fits the horizontal room left
 * to it. Watch runs Check 0.05 s after the screen's Ready. Check prints a warning and a width
 * breakdown when the screen overflows, and prints it every time when the --fit-report user
 * argument is given. Report walks the visible child controls recursively, widest first, and prints
 * each one's minimum and custom minimum width.
 */
using System.Linq;
using Godot;

namespace Alnora.Game.Ui;

public static class FitCheck
{
    public static void Watch(Control screen, string name)
    {
        if (!OS.IsDebugBuild())
        {
            return;
        }
        screen.Ready += () =>
        {
            // The callback checks validity again because the screen may be freed or leave the tree
            // before the timer fires.
            screen.GetTree().CreateTimer(0.05).Timeout += () =>
            {
                if (!GodotObject.IsInstanceValid(screen) || !screen.IsInsideTree())
                {
                    return;
                }
                Check(screen, name, OS.GetCmdlineUserArgs().Contains("--fit-report"));
            };
        };
    }

    public static float Budget(Control screen)
    {
        // Room is the viewport width minus the screen's global x, minus the right margin when the
        // parent is a MarginContainer. With viewport 1920, x = 320 and margin 24, this gives 1576
        // px.
        float right = screen.GetParent() is MarginContainer m ? m.GetThemeConstant("margin_right") : 0f;
        return screen.GetViewportRect().Size.X - screen.GlobalPosition.X - right;
    }

    public static void Check(Control screen, string name, bool verbose)
    {
        float want = screen.GetCombinedMinimumSize().X;
        float wide = Budget(screen);
        // The 0.5 px tolerance counts a want of 1576.4 against 1576 as fitting.
        if (want <= wide + 0.5f && !verbose)
        {
            return;
        }
        GD.Print(want > wide + 0.5f
            ? $"FitCheck: AVISO «{name}» necesita {want:0} px de ancho y el shell le deja {wide:0} px (sobran {want - wide:0} px): el shell se sale de la pantalla."
            : $"FitCheck: «{name}» {want:0} / {wide:0} px.");
        // Verbose output goes down to depth 6, which is seven levels; otherwise it stops at depth
        // 4.
        Report(screen, 0, verbose ? 6 : 4);
        if (!verbose)
        {
            return;
        }
        // la cadena ScreenBase → margen del Shell → columna central, para ver
        // dónde se va el ancho antes de la columna
        if (screen.GetParent()?.GetParent() is Control column)
        {
            GD.Print($"FitCheck: columna del shell {column.Size.X:0} px (mín {column.GetCombinedMinimumSize().X:0}), viewport {screen.GetViewportRect().Size.X:0}, pantalla en x={screen.GlobalPosition.X:0}");
            Report(column, 0, 3);
        }
    }

    // el desglose de quién manda en el ancho: los hijos visibles por ancho
    // mínimo, los más anchos primero
    static void Report(Control c, int depth, int maxDepth)
    {
        if (depth > maxDepth)
        {
            return;
        }
        var kids = new System.Collections.Generic.List<Control>();
        foreach (var ch in c.GetChildren())
        {
            if (ch is Control k && k.Visible)
            {
                kids.Add(k);
            }
        }
        // The top level lists up to 8 children, and each deeper level lists up to 3.
        foreach (var k in kids.OrderByDescending(k => k.GetCombinedMinimumSize().X).Take(depth == 0 ? 8 : 3))
        {
            string txt = k is Label l ? $" \"{Trim(l.Text)}\"" : k is Button b ? $" \"{Trim(b.Text)}\"" : "";
            GD.Print($"FitCheck: {new string(' ', depth * 2 + 2)}{k.GetType().Name}{txt} min {k.GetCombinedMinimumSize().X:0} (propio {k.CustomMinimumSize.X:0})");
            Report(k, depth + 1, maxDepth);
        }
    }

    /// <summary>
    /// Texts longer than 40 characters are cut to 40 and get an ellipsis.
    /// </summary>
    static string Trim(string s) => s.Length <= 40 ? s : s[..40] + "…";
}
