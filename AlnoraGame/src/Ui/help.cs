using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Ui;

// Texto de ayuda de un concepto: título para el cajón y tip para el tooltip,
// de la misma fuente — así una palabra y otra nunca se contradicen.
public sealed record HelpEntry(string Title, string Tip, (string Head, string Body)[] Parts);

// El sistema de ayuda: el hover y el foco muestran el tip del widget a través
// del host de su viewport; el cajón con el texto de ayuda solo se abre por
// demanda, por clic en la marca «?» o por clic derecho encima del widget.
// El cajón vive en un host por viewport.
public static class Help
{
    public const string Meta = "alnora_help";

    // el cajón se abre en su host y los demás solo consultan IsOpen
    public static bool IsOpen => OpenHost != null && GodotObject.IsInstanceValid(OpenHost) && OpenHost.Showing;
    /// <summary>
    /// One host per viewport, keyed by the viewport's instance id.
    /// </summary>
    static readonly Dictionary<ulong, HelpHost> Hosts = [];
    /// <summary>
    /// At most one drawer is open at a time across all viewports; Open closes the previous one
    /// first.
    /// </summary>
    internal static HelpHost OpenHost;

    public static HelpEntry Entry(string id) => HelpTexts.All.TryGetValue(id, out var e) ? e : null;
    public static string Tip(string id) => Entry(id)?.Tip ?? "";

    // Solo el tip, sin marca — para los campos donde la «?» estorbaría.
    public static T WithTip<T>(this T target, string id) where T : Control
    {
        target.TooltipText = Tip(id);
        // A control that ignores the mouse would never get hover, so its tooltip would never show.
        if (target.MouseFilter == Control.MouseFilterEnum.Ignore)
        {
            target.MouseFilter = Control.MouseFilterEnum.Pass;
        }
        return target;
    }

    public static T WithHelp<T>(this T target, string id, bool mark = false) where T : Control =>
        Attach(target, id, mark);

    public static T Attach<T>(T target, string id, bool mark = false) where T : Control
    {
        var entry = Entry(id);
        if (entry == null)
        {
            GD.PushWarning($"Help: no hay texto para '{id}'");
            return target;
        }
        // A second Attach on the same control only refreshes the id and tips; the signal handlers
        // would otherwise be connected twice.
        bool rerun = target.HasMeta(Meta);
        target.SetMeta(Meta, id);
        target.TooltipText = entry.Tip;
        // si la marca ya estaba se le actualiza el tip; en las cajas la marca
        // vive en la cabecera, la primera etiqueta
        var header = target is Container ? FirstLabel(target) : (Node)target;
        // The mark on a container lives under its first label, so it is looked for there.
        if (header?.GetNodeOrNull<HelpMark>("HelpMark") is HelpMark existingMark)
        {
            existingMark.TooltipText = entry.Tip;
        }
        if (rerun)
        {
            return target;
        }
        if (target.MouseFilter == Control.MouseFilterEnum.Ignore)
        {
            target.MouseFilter = Control.MouseFilterEnum.Pass;
        }
        // en los controles que reciben clic como acción el clic es suyo: allí
        // el cajón de ayuda se abre desde la «?»
        bool hottable = target is BaseButton;
        if (!hottable)
        {
            target.MouseDefaultCursorShape = Control.CursorShape.Help;
            target.GuiInput += ev =>
            {
                if (ev is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right })
                {
                    // The right click is consumed so the widget and its parents do not handle it
                    // too.
                    target.AcceptEvent();
                    // The id is read at click time, so a later Attach with a new id opens the new
                    // text.
                    Open(IdOf(target), target);
                }
            };
        }
        // el tip sigue al hover
        target.MouseEntered += () => HostOf(target)?.SetHover(target);
        target.MouseExited += () => HostOf(target)?.ClearHover(target);
        // con el foco del teclado el tip se muestra bajo el campo
        target.FocusEntered += () => HostOf(target)?.ShowFocusTip(target);
        target.FocusExited += () => HostOf(target)?.HideFocusTip(target);
        // Entering the tree again, or into another viewport, makes sure that viewport has a host.
        target.TreeEntered += () => EnsureHost(target);
        if (target.IsInsideTree())
        {
            EnsureHost(target);
        }
        if (mark)
        {
            // la marca va en la cabecera, no en el hermano de al lado
            var host = target is Container ? FirstLabel(target) ?? (Control)target : target;
            // A container with no label has nowhere for the mark, so it is only warned about.
            if (host is Container)
            {
                GD.PushWarning($"Help: '{id}' no tiene etiqueta para la marca");
            }
            else
            {
                // Added as an internal child at the back, so the mark stays out of the container's
                // ordinary child list.
                host.AddChild(new HelpMark(target, host, entry.Tip) { Name = "HelpMark" }, false, Node.InternalMode.Back);
            }
        }
        return target;
    }

    /// <summary>
    /// Depth-first: the first label in child order wins, even one nested inside an earlier child.
    /// </summary>
    static Label FirstLabel(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            if (c is Label l)
            {
                return l;
            }
            if (FirstLabel(c) is Label deep)
            {
                return deep;
            }
        }
        return null;
    }

    internal static void Hovered(Control target) => HostOf(target)?.SetHover(target);

    public static string IdOf(Control c) =>
        c.HasMeta(Meta) ? c.GetMeta(Meta).AsString() : "";

    // arranca el host del viewport antes del primer uso
    public static void Prepare(Node anyNode) => EnsureHost(anyNode);

    public static void Open(string id, Node from)
    {
        var entry = Entry(id);
        if (entry == null)
        {
            return;
        }
        if (IsOpen)
        {
            OpenHost.Close();
        }
        EnsureHost(from)?.Open(entry);
    }

    public static void Close()
    {
        if (IsOpen)
        {
            OpenHost.Close();
        }
    }

    static HelpHost HostOf(Node n)
    {
        // Outside the tree there is no viewport, so hover and focus do nothing there.
        if (!n.IsInsideTree())
        {
            return null;
        }
        var vp = n.GetViewport();
        return vp != null && Hosts.TryGetValue(vp.GetInstanceId(), out var host) && GodotObject.IsInstanceValid(host) ? host : null;
    }

    internal static HelpHost EnsureHost(Node n)
    {
        if (!n.IsInsideTree())
        {
            return null;
        }
        var vp = n.GetViewport();
        if (vp == null)
        {
            return null;
        }
        ulong key = vp.GetInstanceId();
        if (Hosts.TryGetValue(key, out var existing) && GodotObject.IsInstanceValid(existing))
        {
            return existing;
        }
        var host = new HelpHost();
        // The host is recorded before it enters the tree, so a second call in the same frame
        // reuses it instead of making a duplicate.
        Hosts[key] = host;
        host.TreeExiting += () =>
        {
            // Removal happens only if the entry still points to this host, so a newer host stored
            // under the same key is kept.
            if (Hosts.TryGetValue(key, out var h) && h == host)
            {
                Hosts.Remove(key);
            }
            if (OpenHost == host)
            {
                OpenHost = null;
            }
        };
        // Deferred because the viewport may be busy setting up its children when this is called.
        vp.CallDeferred(Node.MethodName.AddChild, host);
        return host;
    }

    // El widget visible con un id dado, sea hijo directo o anidado, incluidos
    // los nodos internos (las marcas se cuelgan en la cabecera, no en la caja).
    public static Control FindTarget(Node root, string id)
    {
        // GetChildren(true) includes internal children, where the marks live.
        foreach (var child in root.GetChildren(true))
        {
            if (child is Control c && c.IsVisibleInTree() && c.HasMeta(Meta) && IdOf(c) == id)
            {
                return c;
            }
            // Branches under a hidden CanvasItem are skipped; nodes that are not CanvasItems are
            // still searched.
            if ((child is not CanvasItem ci || ci.Visible) && FindTarget(child, id) is Control found)
            {
                return found;
            }
        }
        return null;
    }
}
