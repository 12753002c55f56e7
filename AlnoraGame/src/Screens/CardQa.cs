using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Models;
using QualeNix.Staff;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// --card-qa: el recorrido de las fichas, pantallazo a pantallazo, en el
/// escenario de verdad — la pantalla del juego y los botones corriendo —, y
/// con el crono contando los cuadros que tarda cada apertura. El dedazo que
/// rompa el arranque no lo caza la comprobación de datos: lo caza esto, que
/// abre, mira y saca fotos.
///
/// Los disparos avisan de cuánto tardó la apertura y cuánto se bloqueó el
/// peor cuadro; y avisan cuando la ficha se queda huérfana con el modo
/// quieto: esa es la tecla fantasma del fondo, que en el juego real te
/// obliga a salir del Mánager sin explicación. Y trae ya la prueba de la
/// recarga: recarga de golpe, como un pitido o un gol, y cuenta las fichas.
///
/// Arranca sobre la tarjeta del plantel, que es como llegas a ella en el
/// juego real: el QA, como el jugador, no tiene que saber que por debajo
/// hay otra carrera.
/// </summary>
public static class CardQa
{
    public static async Task Run(Shell shell, string dir)
    {
        DirAccess.MakeDirRecursiveAbsolute(dir);
        var tree = shell.GetTree();
        var worstAll = 0.0;
        var over25 = 0;
        // Waits for n process frames of the running tree; the count is in frames, not time.
        async Task Frames(int n) { for (int i = 0; i < n; i++) await shell.ToSignal(tree, SceneTree.SignalName.ProcessFrame); }
        async Task Wait(double s) => await shell.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);

        void Shot(string name)
        {
            // Captures what the viewport shows right now, so anything still animating is caught
            // mid-way.
            var img = shell.GetViewport().GetTexture().GetImage();
            // A media resolución: la comprobación mira gruesos, y así el
            // procesamiento cabe de sobra. También era el trabajo que congelaba
            // la pantalla: 17 MB sin parar, cinco veces por vuelta.
            if (img.GetWidth() > 1440) img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440.0 / img.GetWidth()), Image.Interpolation.Lanczos);
            // Trims any trailing separator so a dir given with or without a final slash gives the
            // same file path.
            var path = dir.TrimEnd('/', '\\') + "/" + name;
            img.SavePng(path);
            GD.Print($"qa-fichas-card: {path}");
        }

        // Times one card opening. The synchronous call is timed on its own; the card's real cost
        // shows up in the frames after it, so the loop always samples 60 frames.
        async Task Open(string what, Action open)
        {
            var t0 = Stopwatch.GetTimestamp();
            open();
            var call = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            // Nada de Godot corre en la llamada. Los sesenta cuadros siguientes se
            // ven de qué va la cosa: 1,7 s de pantalla parada en el ordenador
            // bueno, 700 ms de la carrera nueva si se barajan los datos.
            var worst = 0.0;
            // Starting from t0 rather than from the end of the call makes frame 0 include the call
            // itself, so a slow open() also counts as a stalled frame.
            var last = t0;
            for (int i = 0; i < 60; i++)
            {
                await Frames(1);
                var t = Stopwatch.GetTimestamp();
                var ms = Stopwatch.GetElapsedTime(last, t).TotalMilliseconds;
                // Frames above 20 ms are logged one by one, but only those above 25 ms add to
                // over25; a 22 ms frame is printed yet not counted.
                if (ms > 20) GD.Print($"qa-fichas-card:   {what} cuadro {i}: {ms:0.0} ms");
                if (ms > 25) over25++;
                worst = Math.Max(worst, ms);
                last = t;
            }
            // worstAll and over25 add up across every Open in the run and are only reported in the
            // final line.
            worstAll = Math.Max(worstAll, worst);
            GD.Print($"qa-fichas-card: abrir {what}: llamada {call:0.0} ms · peor cuadro {worst:0.0} ms (60 cuadros) · fichas abiertas {CardOpen.Depth}");
        }

        // The key is held for one frame so the press and the release land on different frames,
        // then three more frames let the game react before the next step.
        async Task Press(Key k)
        {
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
            await Frames(1);
            Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
            await Frames(3);
        }

        var c = shell.Career;
        var me = c.State.UserTeamId;

        // 3 · la tarjeta del plantel — la puerta por la que se llega de verdad
        await Wait(3);
        // First() throws if the user team's active roster has no non-pitchers, which ends the
        // whole run before any card opens.
        var star = c.League.ActiveRoster(me).Where(p => !p.IsPitcher).OrderByDescending(p => p.Overall).First();
        await Open("Ficha del jugador (referencia)", () => CardOpen.Player(star.Id));
        await Wait(1);
        Shot("ficha_0_jugador.png");
        // Every card is closed and a few frames pass before the next one, so each timing starts
        // from an empty stack and the Depth logged by Open reflects that single opening.
        CardOpen.CloseAll();

        // Técnicos (TrainedBy): el tuyo, el rival y uno libre desde el árbol.
        await Frames(3);
        var league = c.League.Staff;
        var mine = league?.Holder(me, StaffRole.Director);
        // Staff lookups are null-safe: with no league staff, or no matching member, the three
        // technician cards are skipped rather than failing.
        var rival = league?.Members.Where(m => !m.Free && m.TeamId != me).OrderByDescending(m => m.Tier).FirstOrDefault();
        var free = league?.FreeAgents.OrderByDescending(m => m.Tier).FirstOrDefault();
        if (mine != null)
        {
            await Open("Ficha del técnico (tuyo)", () => CardOpen.Staff(mine.Id));
            await Wait(1);
            Shot("ficha_1_tecnico.png");
            CardOpen.CloseAll();
            await Frames(3);
        }
        if (rival != null)
        {
            await Open("Ficha del técnico (rival)", () => CardOpen.Staff(rival.Id));
            await Wait(1);
            Shot("ficha_2_tecnico_rival.png");
            CardOpen.CloseAll();
            await Frames(3);
        }
        if (free != null)
        {
            await Open("Ficha del técnico (libre)", () => CardOpen.Staff(free.Id));
            await Wait(1);
            Shot("ficha_2b_tecnico_libre.png");
            CardOpen.CloseAll();
            await Frames(3);
        }

        // 4 · desde el árbol: tu equipo primero
        await Open("Ficha del equipo", () => CardOpen.Team(me));
        await Wait(1.5);
        Shot("ficha_3_equipo.png");

        // …y una parada sobre ese mismo equipo, por la puerta del árbol a
        // jugadores — la senda de la pantalla del club.
        var first = c.League.ActiveRoster(me)
            .OrderBy(p => p.IsPitcher ? 1 : 0).ThenBy(p => p.IsPitcher ? 0 : (int)p.Position).ThenBy(p => p.LastName).First();
        await Open("Ficha del jugador desde el equipo", () => CardOpen.Player(first.Id));
        await Wait(1);
        Shot("ficha_4_jugador_desde_equipo.png");

        // 4b · la recarga de golpe, como un pitido o un gol: cierre el primero
        // la ficha de equipo (cierre de verdad) y cuente las que
        // quedan arriba — diferido, nunca un cierre en cadena.
        var fondo = CardOpen.TopContent;
        await Open("recarga en línea (2 fichas)", CardOpen.QaRefresh);
        GD.Print($"qa-fichas-card: recarga → fichas abiertas {CardOpen.Depth} · arriba {CardOpen.Top?.Kind} · contenido nuevo {!ReferenceEquals(CardOpen.TopContent, fondo)}");
        Shot("ficha_4b_tras_recarga.png");

        // Una teclita por apertura: Esc cierra la ficha del equipo.
        await Press(Key.Escape);
        GD.Print($"qa-fichas-card: Esc → fichas abiertas {CardOpen.Depth} · arriba {CardOpen.Top?.Kind}");
        await Press(Key.Down);
        await Press(Key.Down);
        // Enter press and release are sent in the same call with no frame between them, so the
        // timing starts at the keypress, as it would for a player.
        await Open("Ficha del jugador con ↓↓ Enter", () =>
        {
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, PhysicalKeycode = Key.Enter, Pressed = true });
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, PhysicalKeycode = Key.Enter, Pressed = false });
        });
        GD.Print($"qa-fichas-card: ↓↓ Enter → fichas abiertas {CardOpen.Depth} · arriba {CardOpen.Top?.Kind} {CardOpen.Top?.Id}");
        CardOpen.CloseAll();

        // 5 · desde un rival
        await Frames(3);
        // First() throws if the league has no team other than the user's.
        await Open("Ficha de un rival", () => CardOpen.Team(c.League.Teams.First(t => t.Id != me).Id));
        await Wait(1.5);
        Shot("ficha_5_equipo_rival.png");
        CardOpen.CloseAll();

        // 6 · premio (MVP)
        await Frames(3);
        await Open("Ficha del premio (MVP)", () => CardOpen.Award("Jugador Más Valioso"));
        await Wait(1);
        Shot("ficha_6_premio.png");
        CardOpen.CloseAll();

        // 7 · récord (HR de por vida)
        await Frames(3);
        await Open("Ficha del récord (HR de por vida)", () => CardOpen.Record("HR", false, RecordBoard.Career, 0));
        await Wait(1);
        Shot("ficha_7_record.png");
        CardOpen.CloseAll();

        // 8 · anotación: el doble según el pase del hito
        await Frames(3);
        // Only a game that has been played can give a score card; with none, this step is skipped.
        var g = c.TeamGames(me).LastOrDefault(x => x.Played);
        if (g != null)
        {
            await Open("Anotación", () => CardOpen.Game(g.Id));
            await Wait(1);
            Shot("ficha_8_anotacion.png");
            CardOpen.CloseAll();
            await Frames(3);
        }

        // El árbol con una ficha arriba: el paso al atrás. «A» no
        // las barre; el árbol gira y el estado remonta desde la base.
        if (mine != null)
        {
            await Open("Ficha del técnico → A", () => CardOpen.Staff(mine.Id));
            await Wait(0.6);
            // A, no el clic: el paso al atrás ni estaba enlazado en el clic.
            await Press(Key.A);
            await Wait(2);
            GD.Print($"qa-fichas-card: A → fichas abiertas {CardOpen.Depth} · pantalla {shell.CurrentScreen?.GetType().Name} · árbol abierto {StaffTreeView.Last?.IsOpen}");
            Shot("ficha_9_arbol.png");
        }

        GD.Print($"qa-fichas-card: listo · peor cuadro {worstAll:0.0} ms · cuadros de más de 25 ms: {over25}");
    }
}
