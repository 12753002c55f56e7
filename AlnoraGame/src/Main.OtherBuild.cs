using System;
using System.Globalization;
using System.Linq;
using Godot;
using QualeNix.Career;
using QualeNix.Data;
using QualeNix.Development;
using QualeNix.Duel;
using QualeNix.Models;
using QualeNix.Online;
using QualeNix.Season;
using Alnora.Game.Online;
using Alnora.Game.Screens;
using Alnora.Game.Staff;
using Alnora.Game.Ui;

namespace Alnora.Game;

/// <summary>Raíz del juego: una escena que se alterna al momento. El flujo real —temporada, recursos del equipo,
/// negocio de pelota— vive en el descubrimiento (jornada a jornada, elecciones con consecuencias) y está en curso.
/// Registra la fuente de datos de solo lectura (Query Store).</summary>
public partial class Main : Control
{
    /// <summary>
    /// Order matters here: the query store and career store are set up before any screen or QA step
    /// can read them, and the online client is configured before Boot().
    /// </summary>
    public override void _Ready()
    {
        SimQueryStore.Instance = SimQueryStoreRuntime.BuildVender(
            "res://resources/persona/frentes/finanzas/sim-query-store.json");
        CareerStore.Register();
        // With "--fast", engine time runs 25 times faster, so timed waits and animations finish
        // sooner in unattended runs.
        if (OS.GetCmdlineUserArgs().Contains("--fast"))
            Engine.TimeScale = 25;
        if (OS.GetCmdlineUserArgs().Contains("--manual-aim"))
            GameConfig.AutoAim = false;
        // On the web build the server address comes from the account store. A "--online=" argument
        // given afterwards takes precedence over it.
        if (OS.HasFeature("web"))
            OnlineClient.Configure(AccountStore.WebBaseUrl());
        // The first matching argument wins. Any later "--online=" arguments are ignored.
        string arg = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--online="));
        if (arg != null)
            OnlineClient.Configure(arg[9..]); // entorno de pruebas: URL del servidor AlnoraServer
        OnlineClient.Instance.Boot();
        // These three loads are started without awaiting them, so the menu can appear before they
        // finish. Code that reads the catalogs or config must not assume they are complete.
        _ = CosmeticCatalogLoad();
        _ = VenderCatalogLoad();
        _ = GameConfig.LoadAsync();
        // On re-entry the scene is reloaded from its file instead of showing the menu a second
        // time.
        if (_displayApplied) // re-entrada (SceneTree.ChangeScene por QA): la carga inicial del OS ya pasó.
            GetTree().ChangeSceneToFile("res://src/Game/Main.tscn");
        else
            ShowMainMenu();
        // The script returns the first non-empty value among the token, register and reset query
        // parameters, or null. Only a non-empty string opens the menu with a link.
        if (OS.HasFeature("web")
            && (string)JavaScriptBridge.Eval("(() => { const p = new URLSearchParams(location.search); return p.get('token') || p.get('register') || p.get('reset'); })()") is { Length: > 0 } link)
        {
            // Enlace de verificación o restablecimiento de clave de la web (p.ej. ?token=…): el menú resuelve el destino.
            _current?.QueueFree();
            _current = new MainMenuScreen(null, new Uri((string)JavaScriptBridge.Eval("location.href")));
            AddChild(_current);
        }
        // Pantalla completa: el juego es para el navegador y la bandeja, no una ventana de escritorio.
        if (!OS.HasFeature("web"))
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.ExclusiveFullscreen);

        // Any user argument starts the QA path. It runs without being awaited, so _Ready returns
        // at once.
        if (OS.GetCmdlineUserArgs() is { Length: > 0 } args)
            _ = Qa(args, args.SkipWhile(a => a != "--screenshot").Skip(1).FirstOrDefault() ?? "");
    }

    /// <summary>QA: texto de ayuda bajo un control por ruta NodePath — mode=click abre el popup 3 s; mode=hover keeps
    /// open until hover moves away or CloseFile (screenshot). Headless, para capturas del popover.</summary>
    private async System.Threading.Tasks.Task QaHelp(string path, string mode, string closeFile)
    {
        // ok prints "FAIL" before the label when the condition is false. It does not stop the run,
        // so callers return on their own.
        void ok(bool cond, string what)
        {
            if (!cond) { GD.Print("  FAIL " + what); return; }
            GD.Print("  " + what);
        }
        // Esperar a que la ruta resuelva (p.ej. el modal de crear partida queda bajo un diálogo).
        for (int w = 0; w < 360 && _current.GetNodeOrNull(path) == null; w++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Control target = _current.GetNodeOrNull<Control>(path);
        ok(target != null, "ruta " + path);
        if (target == null) return;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The target is centred before the trigger, and again before the capture, so the popup is
        // in view.
        CenterOnControl(target);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (mode == "hover")
            target.EmitSignal(Control.SignalName.MouseEntered);
        else if (mode == "click")
        {
            // Without a real pointer, the help is opened directly. It then waits 1.2 s for the
            // popup to appear.
            ForceHelpTrigger(target); // headless: MouseEntered/input no llegan
            await ToSignal(GetTree().CreateTimer(1.2), SceneTreeTimer.SignalName.Timeout);
        }
        else
        {
            ok(false, $"modo no reconocido: {mode}");
            return;
        }
        CanvasLayer popup = null;
        for (int w = 0; w < 90 && popup == null; w++)
        {
            // Root children are scanned from last to first, so the most recently added visible
            // CanvasLayer on layer 100 is taken as the popup. The scan retries for up to 90
            // frames.
            int c = GetTree().Root.GetChildCount();
            for (int i = c - 1; i >= 0; i--)
                if (GetTree().Root.GetChild(i) is CanvasLayer cl && cl.Visible && cl.Layer == 100)
                { popup = cl; break; }
            if (popup == null)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        ok(popup != null, "popup abierto");
        if (popup == null) return;
        // Texto PNG antialias; el fondo era #151B26 opaco (mismo retinte que popups).
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        CenterOnControl(target);
        var shot = GetViewport().GetTexture().GetImage();
        shot.SavePng(outPath);
        GD.Print("Captura help: " + outPath);
        if (closeFile != "" && mode == "hover")
        {
            // In hover mode, waiting on the close file has no frame limit. The popup stays open
            // until that file exists.
            while (!FileAccess.FileExists(closeFile))
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            target.EmitSignal(Control.SignalName.MouseExited);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        AppShutdown.Quit(GetTree(), 0);
    }

    /// <summary>QA headless: opciones del menú de opciones como capturas.</summary>
    private async System.Threading.Tasks.Task QaMenuShots(string outDir)
    {
        // The output folder is created first, since each PNG below is written into it.
        DirAccess.MakeDirRecursiveAbsolute(outDir);
        ShowMenuOptions();
        for (int f = 0; f < 6; f++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        var shot = GetViewport().GetTexture().GetImage();
        shot.SavePng(outDir.TrimEnd('/') + "/options-principal.png");
        // Trailing slashes are trimmed from outDir, so a path ending in "/" does not produce a
        // double slash.
        var menu = _current as MainMenuScreen;
        // Smooth/Sharp como botones PNG (18 × 166, 1 cubre el gap 2)
        if (menu != null)
        {
            int col = menu.QaOptionsMouseColumn();
            if (col >= 0)
            {
                // The mouse is warped onto the options column that QaOptionsMouseColumn reports. A
                // negative column skips the zoomed shot.
                Input.WarpMouse(new Vector2(180 + col, 655));
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                // The 460×40 strip is scaled to 1380×120, three times larger, to show single-pixel
                // detail. It is cut from the capture taken before the mouse moved.
                var zoom = shot.GetRegion(new Rect2I(120, 640, 460, 40));
                zoom.Resize(1380, 120, Image.Interpolation.Lanczos);
                zoom.SavePng(outDir.TrimEnd('/') + "/options-smooth-sharp-01px.png");
            }
        }
        // Orden: Smooth → Sharp (dos tabs tenues) → Volumen → Glosario.
        menu.QaFade(0);
        menu.QaFade(1);
        menu.QaFade(2);
        for (int f = 0; f < 6; f++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GetViewport().GetTexture().GetImage().SavePng(outDir.TrimEnd('/') + "/options-fade-h.png");
        menu.QaFade(3);
        for (int f = 0; f < 6; f++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GetViewport().GetTexture().GetImage().SavePng(outDir.TrimEnd('/') + "/options-fade-v.png");
        menu.QaGlossaryOpen();
        for (int f = 0; f < 6; f++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GetViewport().GetTexture().GetImage().SavePng(outDir.TrimEnd('/') + "/options-glosario.png");
        Input.WarpMouse(new Vector2(640, 400));
        GameState.Close();
        AppShutdown.Quit(GetTree(), 0);
    }

    public override void _Notification(int what)
    {
        // Closing the window closes the game state before quitting, so nothing is left open.
        if (what == NotificationWMCloseRequest)
        {
            GameState.Close(); // cerrar el juego no manda a dormir
            AppShutdown.Quit(GetTree(), 0);
        }
    }

    /// <summary>Arranque: cómo se ve la ventana.
    /// Ventana y modo no admiten pérdida: en el navegador es el canvas del motor —<c>shrink-center</c> mantiene la razón de
    /// 16:10 a todo lo alto, <c>KeepHeight</c> agranda cuando falta alto (y agranda bonito)— y en escritorio la ventana de
    /// referencia siempre cabe en el monitor.</summary>
    public override void _EnterTree()
    {
        // The 1280×800 reference size is 16:10. Viewport scaling renders at this size and then
        // scales the result to the window.
        GetWindow().ContentScaleSize = new Vector2I(1280, 800);
        GetWindow().ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
        // The browser uses shrink-center to keep the aspect ratio. The desktop build uses
        // KeepHeight.
        GetWindow().ContentScaleAspect = OS.HasFeature("web") ? Window.ContentScaleAspectEnum.ShrinkCenter : Window.ContentScaleAspectEnum.KeepHeight;
    }
}
