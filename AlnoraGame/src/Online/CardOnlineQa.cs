using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Screens;
using Alnora.Game.Ui;

namespace Alnora.Game.Online;

// Comandos de QA para el modo --online-session. a[0] es el comando; Step devuelve
// false si no lo conoce:
//
//   card:{team|player|staff|staffid|prospect|award}:…  →  abre esa ficha
//   cardprint                    →  imprime la pila de fichas abiertas
//   cardkey:{tecla}              →  pulsa y suelta esa tecla
//   dump / screendump / treedump →  vuelca texto a build/fichas-online/<tipo>-<sesión>-<nombre>.txt
//   shot:{nombre}                →  captura la pantalla a build/fichas-online/<nombre>.png
//   link:{tipo}                  →  lleva el ratón a un CardLink visible de ese tipo
//   press:{texto}                →  pulsa el botón cuyo texto empiece así
//   invite:{segundos}[:no]       →  espera el botón de la invitación y pone el ratón encima
//   mouse:{x}:{y} / click        →  mueve el ratón / clic izquierdo
//   waitcopy:{segundos}          →  espera a que llegue una copia nueva de la partida
//   stack                        →  ventanas visibles sobre la Shell
//   nav:{pantalla}               →  navega a esa pantalla
public static class CardOnlineQa
{
    private const string Dir = "build/fichas-online";
    private static void P(string s) { GD.Print("QA fichas: " + s); }

    static Vector2 _mouse;
    static CardLink _link;

    private static Alnora.Game.Screens.Shell FindShell()
        => (Engine.GetMainLoop() as SceneTree)?.Root.FindChildren("*", "Control", true, false)
            .OfType<Alnora.Game.Screens.Shell>().FirstOrDefault();

    // Nombre de la sesión (--online-session), o «local» si no se dio.
    private static string Session()
    {
        var a = OS.GetCmdlineUserArgs();
        int i = System.Array.IndexOf(a, "--online-session");
        // If the flag is the last argument and has no value, the name falls back to "local".
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : "local";
    }

    public static async Task<bool> Step(string[] a, string raw)
    {
        var career = GameState.Career;
        Shell shell = FindShell();
        switch (a[0])
        {
            case "card":    // card:{kind}:{x}  →  abre esa ficha y espera a pintarse
                {
                    // For "player", the roster is sorted by Id and a[3] is an index into it
                    // (default 0). A team or index that does not exist gives null, and no card
                    // opens.
                    CardRef? r = a[1] switch
                    {
                        "team" => CardRef.TeamOf(a[2]),
                        "player" => Team(career, a[2]) is { } t
                            && career.League.ActiveRoster(t.Id).OrderBy(p => p.Id).ElementAtOrDefault(
                                a.Length > 3 ? int.Parse(a[3]) : 0) is { } p
                                ? CardRef.Player(p.Id) : null,
                        "staff" => Team(career, a[2]) is { } st
                            && career.League.Staff.Holder(st.Id, System.Enum.Parse<QualeNix.Staff.StaffRole>(a[3])) is { } s
                                ? CardRef.Staff(s.Id) : null,
                        "staffid" => CardRef.Staff(int.Parse(a[2])),
                        // prospecto: el de menos potencial; award: la ficha del premio.
                        "prospect" => career.League.Players.Values
                            .Where(p => p.Status == PlayerStatus.DraftPool)
                            .OrderBy(p => p.Potential).ThenBy(p => p.Id).FirstOrDefault() is { } pr
                            ? CardRef.Player(pr.Id) : null,
                        "award" => CardRef.Award(a[2]),
                        _ => null,
                    };
                    // A null reference opens nothing and reports "nada".
                    var box = r is { } ok ? CardOpen.Open(ok) : null;
                    // Waits for the card to be drawn before reporting the stack.
                    await Task.Delay(1200);
                    P(raw + " → " + (box != null ? "abierta" : "nada") + " · " + Stack());
                    return true;
                }
            case "cardprint":
                P(Stack());
                return true;
            case "cardkey":   // tecla en serio: pulsar y soltar
                Godot.Key key = System.Enum.Parse<Godot.Key>(a[1]);
                // A real key press: the down event then the up event, with Keycode and
                // PhysicalKeycode set to the same key.
                Godot.Input.ParseInputEvent(new Godot.InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
                Godot.Input.ParseInputEvent(new Godot.InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
                // Leaves time for the key's effect to show in the card stack.
                await Task.Delay(900);
                P("tecla " + a[1] + " · " + Stack());
                return true;
            case "dump":  // texto de cada ficha abierta
                {
                    // Cabecera con versión, fase y jornada.
                    var sb = new StringBuilder();
                    // Version and Career can be null, which gives empty text for the version.
                    sb.AppendLine($"v{GameState.Online?.Version} {career.State.Phase} J{career.State.Jornada} · {Stack()}");
                    foreach (var e in CardOpen.QaStack())
                    {
                        sb.AppendLine($"== {e.Item1.Kind} {e.Item1.Id} {e.Item1.Key}");
                        Texts(e.Item3, sb);
                    }
                    // La sesión va en el nombre para que dos clientes no se pisen.
                    Write($"dump-{Session()}-{a[1]}.txt", sb);
                    return true;
                }
            case "screendump":  // texto de toda la pantalla visible → build/fichas-online/screen-<sesión>-<x>.txt
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"v{GameState.Online?.Version} {career.State.Phase} J{career.State.Jornada} · {shell?.CurrentScreen?.GetType().Name}");
                    if (shell?.CurrentScreen is { } scr) Texts(scr, sb);
                    Write($"screen-{Session()}-{a[1]}.txt", sb);
                    return true;
                }
            case "treedump":  // lo que el árbol tiene PINTADO —
                              // el pie y los letreros de dentro de cada celda
                {
                    var sb = new StringBuilder();
                    var tv = StaffTreeView.Last;
                    sb.AppendLine($"v{GameState.Online?.Version} · pie «{(tv != null && GodotObject.IsInstanceValid(tv) ? tv.FootMsg : "—")}»");
                    if (tv != null && GodotObject.IsInstanceValid(tv)) Texts(tv, sb);
                    Write($"tree-{Session()}-{a[1]}.txt", sb);
                    return true;
                }
            case "shot":
                // Espera a que se termine de dibujar el fotograma y guarda la captura.
                var tree = (SceneTree)Engine.GetMainLoop();
                // Waits for FramePostDraw so the captured image is a fully drawn frame and not one
                // still in progress.
                await tree.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                var img = tree.Root.GetTexture().GetImage();
                var path = $"{Dir}/{a[1]}.png";
                img.SavePng(ProjectSettings.GlobalizePath("res://" + path));
                P("captura " + path);
                return true;
            case "link":  // busca en la pantalla activa un CardLink visible de ese tipo,
                          // entero dentro de la vista, y lleva el ratón a su centro
                {
                    // Cleared first so a link from an earlier step is never reused when nothing
                    // matches now.
                    _link = null;
                    var scr = shell?.CurrentScreen;
                    if (scr != null)
                        foreach (Node n in scr.FindChildren("*", "MarginContainer", true, false))
                            if (n is CardLink ln && ln.IsVisibleInTree() && ln.Target is { } tg
                                && tg.Kind.ToString().Equals(a[1], System.StringComparison.OrdinalIgnoreCase))
                            {
                                var g = ln.GetGlobalRect();
                                // Skips links 4 px wide or less, which are laid out but hold no
                                // visible text.
                                if (g.Size.X <= 4) continue;
                                // Accepts only links whose whole rect lies inside the view, so the
                                // centre the mouse goes to can really be hovered.
                                if (!shell.GetViewportRect().Encloses(ln.GetGlobalRect())) continue;
                                _link = ln;
                                break;
                            }
                    if (_link == null) { P($"link:{a[1]} · ninguno visible"); return true; }
                    var r = _link.GetGlobalRect();
                    await Move(r.GetCenter());
                    P($"link:{a[1]} · {_link.Target} «{_link.Text}» en {r.Position.Round()} · vista #{_link.GetInstanceId() % 100000} · hover {_link.QaHover} · cursor {_link.MouseDefaultCursorShape}");
                    return true;
                }
            case "press":  // el botón cuyo texto empiece por ese TEXTO
                {
                    Button pick = null;
                    var scr = shell?.CurrentScreen;
                    if (scr != null)
                        foreach (Node n in scr.FindChildren("*", "Button", true, false))
                            if (n is Button b && b.IsVisibleInTree() && b.Text.StartsWith(a[1], System.StringComparison.OrdinalIgnoreCase)) { pick = b; break; }
                    // Emits Pressed directly, so the button acts without a mouse event and
                    // regardless of what covers it.
                    pick?.EmitSignal(BaseButton.SignalName.Pressed);
                    await Task.Delay(900);
                    P($"press:{a[1]} · {(pick != null ? "pulsado" : "no está")}");
                    return true;
                }
            case "invite":  // la invitación que YA ha llegado → dónde cae el botón
                {
                    // «no» elige el botón «Ahora no» en vez de «Aceptar».
                    bool no = a.Length > 2 && a[2] == "no";
                    var root = (SceneTree)Engine.GetMainLoop();
                    Button inv = null;
                    // Polls every 200 ms for at most the given seconds, read with the invariant
                    // culture so "1.5" always means 1500 ms. A value of 0 or less runs no pass at
                    // all and reports that the invitation never arrived.
                    for (int i = (int)(double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) * 1000); i > 0 && inv == null; i -= 200)
                    {
                        foreach (Node n in root.Root.FindChildren("*", "Button", true, false))
                            if (n is Button b && b.IsVisibleInTree() && b.Text.Equals(no ? "Ahora no" : "Aceptar", System.StringComparison.OrdinalIgnoreCase) && InOverlay(b)) { inv = b; break; }
                        if (inv == null) await Task.Delay(200);
                    }
                    if (inv == null) { P("invitación · no llegó"); return true; }
                    // Lets the overlay settle before the mouse goes to the button, so its rect is
                    // in its final place.
                    await Task.Delay(800);
                    var r = inv.GetGlobalRect();
                    await Move(r.GetCenter());
                    // Godot reports the control under the pointer. A null here means something,
                    // such as another window, is covering the button.
                    var bajo = root.Root.GuiGetHoveredControl();
                    P($"invitación · {inv.Text.ToUpperInvariant()} en {r.Position.Round()} · bajo el ratón: "
                        + (bajo == null ? "nada (una ventana encima)" : bajo.GetType().Name + " " + (bajo as Button)?.Text)
                        + " · " + Stack());
                    return true;
                }
            case "mouse":  // mouse:<x>:<y>
                await Move(new Vector2(float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture)));
                P($"ratón en {_mouse}");
                return true;
            case "click":
                foreach (bool down in new[] { true, false })
                {
                    // El clic es izquierdo y completo: pulsar y soltar.
                    var m = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down };
                    // Both positions are set so the event lands at the last point given to Move,
                    // whichever field the receiver reads.
                    m.Position = _mouse;
                    m.GlobalPosition = _mouse;
                    // The release carries an empty mask, so Godot sees the left button go up and
                    // the click completes.
                    m.ButtonMask = down ? MouseButtonMask.Left : 0;
                    Input.ParseInputEvent(m);
                }
                // Waits long enough for whatever the click opened to appear before the stack is
                // printed.
                await Task.Delay(1400);
                P($"clic en {_mouse} · {Stack()}");
                return true;
            case "waitcopy":
                // Espera, como mucho los segundos dados, a que llegue una copia nueva
                // de la partida.
                var was = GameState.Career;
                int limit = (int)(double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) * 1000), t0 = 0;
                // Compares by reference: a new copy counts as arrived only when GameState.Career
                // is replaced by another object. A limit of 0 returns at once with "igual".
                while (t0 < limit && GameState.Career == was) { await Task.Delay(100); t0 += 100; }
                bool changed = GameState.Career != was;
                // Gives the screens time to redraw from the new copy before the stack is printed.
                await Task.Delay(1500);
                P($"copia {(changed ? "nueva" : "igual")} v{GameState.Online?.Version}"
                    + $" {GameState.Career?.State.Phase} J{GameState.Career?.State.Jornada} · {Stack()}");
                return true;
            case "stack":  // ventanas visibles, una dentro de otra, desde la Shell
                {
                    var sb = new StringBuilder();
                    Node cur = shell;
                    // At most 10 levels are followed. At each level the last visible child Window
                    // is the one descended into.
                    for (int depth = 0; depth < 10; depth++)
                    {
                        Window next = null;
                        foreach (Node n in cur.GetChildren())
                            if (n is Window w && w.Visible)
                            {
                                next = w;
                                sb.Append($" › {w.Title} (exclusiva {w.Exclusive})");
                            }
                        if (next == null) break;
                        cur = next;
                    }
                    P($"ventanas{sb} · ModalTop {(shell.ModalTop() is Window top ? top.Title : "Shell")}");
                    return true;
                }
            case "nav":
                shell?.Navigate(a[1]);
                await Task.Delay(1500);
                P("pantalla " + (shell?.CurrentScreen?.GetType().Name ?? "—"));
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Gives null if no team has that exact abbreviation, and the step then opens nothing.
    /// </summary>
    private static Team Team(Career c, string abbr)
        => c.League.Teams.FirstOrDefault(t => t.Abbr == abbr);

    private static bool InOverlay(Node n)
    {
        for (var p = n.GetParent(); p != null; p = p.GetParent())
        {
            // Checks every ancestor, not only the direct parent, so a button nested deep inside
            // the overlay still counts.
            if (p is OnlineOverlay) return true;
        }
        return false;
    }

    private static async Task Move(Vector2 p)
    {
        // Kept so that "click" and "mouse" reuse the last position.
        _mouse = p;
        var m = new InputEventMouseMotion { Position = p, GlobalPosition = p};
        Input.ParseInputEvent(m);
        // Gives hover handlers time to react before the next step reads hover state.
        await Task.Delay(400);
    }

    private static string Stack()
        => "fichas " + CardOpen.Depth + (CardOpen.Depth > 0
            ? " · " + string.Join(" › ", CardOpen.QaStack().Select(
                e => $"{e.Item1.Kind}:{(e.Item1.Key.Length > 0 ? e.Item1.Key : (object)e.Item1.Id)}"
                    + $" [ventana #{e.Item2.GetInstanceId() % 100000} contenido #{e.Item3.GetInstanceId() % 100000}]"))
            : "");

    // Texto de la pantalla: etiquetas y botones visibles, siguiendo el orden del árbol.
    private static void Texts(Node n, StringBuilder sb)
    {
        // A hidden node hides its whole subtree, so no children are visited.
        if (n is CanvasItem ci && !ci.Visible) return;
        // Line breaks are flattened so each text takes exactly one line in the dump.
        if (n is Label l && l.Text.Length > 0) sb.AppendLine(l.Text.Replace('\n', ' '));
        else if (n is RichTextLabel rt && rt.Text.Length > 0) sb.AppendLine(rt.GetParsedText().Replace('\n', ' '));
        else if (n is Button b && b.Text.Length > 0) sb.AppendLine("[" + b.Text + "]");
        foreach (Node c in n.GetChildren())
            Texts(c, sb);
    }

    private static void Write(string name, StringBuilder sb)
    {
        // Replaces any earlier file with the same name, so a repeated step name keeps only the
        // latest dump.
        System.IO.File.WriteAllText(ProjectSettings.GlobalizePath("res://" + Dir + "/" + name), sb.ToString());
        P($"volcado {Dir}/{name} ({sb.Length} caracteres)");
    }
}
