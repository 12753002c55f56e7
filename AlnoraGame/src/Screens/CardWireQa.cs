/*
 * Walks the game's real screens and opens cards from their links, using synthetic mouse and key
 * events sent through Input.ParseInputEvent so the UI handles them like real input. Run is one
 * long sequence of sections. Each section navigates through the Shell, waits for the screen to
 * stage and finds a CardLink or a QA hook point. It then hovers or clicks it, saves a PNG into dir
 * and closes the cards before moving on. The local helpers share the running worst frame time and
 * the count of frames over 25 ms, which the last line prints. A section whose target is not found
 * prints a line and lets the run continue.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;
using Alnora.Game.Screens.Calendar;

namespace Alnora.Game.Screens;

/// <summary>
/// Recorrido en vivo de las fichas: cada pantalla real, con la ficha abierta
/// desde cada vínculo. Usa los mismos disparadores que el juego (el ratón y
/// el teclado, por Input.ParseInputEvent), guarda capturas y mide los cuadros
/// que tarda la interfaz tras cada clic o tecla.
/// </summary>
public static class CardWireQa
{
    /// <summary>
    /// Expects shell to already show a loaded career, since shell.Career is read once and reused by
    /// every section. The sections share the open-card state, so each one closes its cards before
    /// the next navigates. Moving or removing a CloseCards call can leave a card on top that the
    /// next Find or click lands on.
    /// </summary>
    public static async Task Run(Shell shell, string dir)
    {
        // Makes sure the folder for the PNG files exists, because Shot writes into it with
        // SavePng.
        DirAccess.MakeDirRecursiveAbsolute(dir);
        var tree = shell.GetTree();
        // Shared totals updated by Click and Tap: worstAll holds the slowest single frame of any
        // measured action, and over25 counts frames, not actions. For example, a click whose 60
        // frames include three of 30 ms adds 3.
        double worstAll = 0; int over25 = 0;
        var c = shell.Career;
        // Last regular-season jornada with played games, filled in before the score-plate section.
        int lastJ = 0;
        // Waits n rendered frames by awaiting the tree's ProcessFrame signal once per frame, so n
        // = 0 returns without yielding.
        async Task Settle(int n)
        {
            for (int i = 0; i < n; i++) await shell.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
        // Waits s seconds of game time through a one-shot SceneTreeTimer, used where the UI needs
        // real time rather than a frame count.
        async Task Wait(double s) { await shell.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout); }
        void Shot(string name)
        {
            var img = shell.GetViewport().GetTexture().GetImage();
            // Only images wider than 1440 px are scaled down, keeping the aspect ratio. A
            // 2560×1440 capture becomes 1440 × round(1440 × 1440 / 2560) = 1440×810.
            if (img.GetWidth() > 1440)
                img.Resize(1440, (int)System.Math.Round(img.GetHeight() * 1440.0 / img.GetWidth()), Image.Interpolation.Lanczos);
            // Trailing slashes or backslashes are stripped so dir works with or without one and
            // the path gets exactly one '/'.
            var path = dir.TrimEnd('/', '\\') + "/" + name;
            img.SavePng(path);
            GD.Print("qa-fichas-wire: " + path);
        }
        // Un punto local del contenido llevado hasta la pantalla física: cada
        // ventana de por medio suma su origen y luego pasa por su configuración
        // de estirado.
        Vector2 GlobalOf(Control c, Vector2 local)
        {
            // Starts from the control's canvas transform, which puts the local point in its own
            // viewport's coordinates.
            var p = c.GetGlobalTransformWithCanvas() * local;
            Viewport vp = c.GetViewport();
            // Each nested Window that is not the root adds its screen position and hands off to
            // its parent's viewport. The loop stops at the root or at any viewport that is not a
            // Window.
            while (vp is Window w && w != tree.Root)
            {
                p += w.Position;
                vp = w.GetParent().GetViewport();
            }
            // The outermost viewport's final transform applies its stretch, so the result is where
            // a real mouse event would have to land.
            return vp.GetFinalTransform() * p;
        }
        Vector2 GlobalCenter(Control c) => GlobalOf(c, c.Size / 2f);
        async Task Hover(Control c, string shot)
        {
            // The point is one pixel below the control's centre.
            await HoverAt(GlobalCenter(c) + new Vector2(0f, 1f), shot);
        }
        async Task HoverAt(Vector2 p, string shot)
        {
            CardWireQa.Warp(p);                      // pasar por el punto: dispara de verdad mouse_entered
            await Settle(2);
            Shot(shot);
            GD.Print($"qa-fichas-wire: hover {shot} @ {p.X:0},{p.Y:0}");
        }
        // El clic izquierdo: pulsado y soltado en el mismo punto, en directo
        // (Input.ParseInputEvent, igual que el hover de arriba), y luego los
        // 60 cuadros siguientes medidos con el reloj.
        async Task Click(Control c, string what)
        {
            await ClickAt(GlobalCenter(c), what);
        }
        async Task ClickAt(Vector2 p, string what)
        {
            CardWireQa.Warp(p);                      // estar ya encima antes de pulsar
            // One frame after the warp lets the hover state settle before the button is pressed.
            await Settle(1);
            // Timing starts before the press, so frame 0 also includes the time spent delivering
            // both button events.
            long last = Stopwatch.GetTimestamp();
            var down = new InputEventMouseButton
            { ButtonIndex = MouseButton.Left, Pressed = true };
            down.Position = p; down.GlobalPosition = p;
            Input.ParseInputEvent(down);             // la pulsación...
            var up = new InputEventMouseButton
            { ButtonIndex = MouseButton.Left, Pressed = false };
            up.Position = p; up.GlobalPosition = p;
            Input.ParseInputEvent(up);               // ...y la soltada, seguidas
            // prev is advanced after every frame, so each ms value is the length of one frame, not
            // the time since the click.
            double worst = 0; long prev = last;
            for (int i = 0; i < 60; i++)
            {
                await Settle(1);
                long now = Stopwatch.GetTimestamp();
                // Frames over 20 ms are printed one by one, and the separate 25 ms threshold feeds
                // over25.
                double ms = Stopwatch.GetElapsedTime(prev, now).TotalMilliseconds;
                if (ms > 20) GD.Print($"qa-fichas-wire:   {what} cuadro {i}: {ms:0.0} ms");  // detalle solo de más de 20
                if (ms > 25) over25++;                                           // ← la vara
                worst = System.Math.Max(worst, ms);
                prev = now;
            }
            // The worst of these 60 frames is folded into the run-wide maximum, and the summary
            // reports the card stack depth and kind left after the click.
            worstAll = System.Math.Max(worstAll, worst);
            GD.Print($"qa-fichas-wire: clic {what}: peor cuadro {worst:0.0} ms (60 cuadros) · fichas abiertas {CardOpen.Depth} · arriba {CardOpen.Top?.Kind}");
        }
        // Cerrar las fichas abiertas: el puntero fuera de la zona de las
        // tablas y el mismo cierre del scrim.
        async Task CloseCards()
        {
            CardWireQa.Warp(new Vector2(4f, 4f));    // sacar el puntero de la zona de las tablas
            CardOpen.CloseAll();                     // ...y el mismo cierre del scrim
            // Four frames let the closing cards leave the tree before the next section searches
            // it.
            await Settle(4);
        }
        async Task Go(string screen)
        {
            shell.Navigate(screen);
            // The fixed 1.4 s covers the screen change; sections that depend on staging also call
            // WaitStaged afterwards.
            await Wait(1.4);
        }
        // Un tecleo sobre la pantalla actual, con su cuadro medido: pasa por
        // el mismo emisor que cualquier tecla real (Input.ParseInputEvent),
        // así que el control enfocado lo recibe igual que al manejarlo a mano.
        async Task Tap(Key k, string what)
        {
            // Same frame-by-frame measurement as ClickAt, but started just before the key press
            // and release.
            long last = Stopwatch.GetTimestamp();
            CardWireQa.Press(k);
            double worst = 0;
            for (int i = 0; i < 60; i++)
            {
                await Settle(1);
                long now = Stopwatch.GetTimestamp();
                double ms = Stopwatch.GetElapsedTime(last, now).TotalMilliseconds;
                if (ms > 20) GD.Print($"qa-fichas-wire:   {what} cuadro {i}: {ms:0.0} ms");
                if (ms > 25) over25++;                                            // ← la vara
                worst = System.Math.Max(worst, ms);
                last = now;
            }
            worstAll = System.Math.Max(worstAll, worst);
            GD.Print($"qa-fichas-wire: tecla {what}: peor cuadro {worst:0.0} ms (60 cuadros) · fichas abiertas {CardOpen.Depth} · arriba {CardOpen.Top?.Kind} {CardOpen.Top?.Id}");
        }
        // Esperar a que la pantalla termine de montarse antes de buscar en ella.
        async Task WaitStaged()
        {
            // Polls shell.Staging once per frame for at most 600 frames, about 10 s at 60 fps.
            // After that it always waits another 0.6 s, whether or not staging ended.
            for (int i = 0; i < 600 && shell.Staging; i++)
                await Settle(1);
            await Wait(0.6);
        }
        // True when any mention found in the title and body together, joined with a newline,
        // resolves to a player card.
        bool MentionsPlayer(NewsItem n) =>
            InboxScreen.Mentions(c, n.Title + "\n" + n.Body).Any(m => m.Item2.Kind == CardKind.Player);
        // Matches the calendar card by its type name and by the pointing-hand cursor, so only
        // cards that show that cursor count as clickable played games.
        Control PlayedCard() =>
            FindAll<Control>(shell.CurrentScreen).FirstOrDefault(x => x.GetType().Name == "CalGameCard"
                && x.IsVisibleInTree() && x.MouseDefaultCursorShape == Control.CursorShape.PointingHand);
        // The first visible CalGameCard whose QaLink returns a point for the given slot. The slot
        // numbers are those the card itself defines.
        CalGameCard CardWith(int slot) =>
            FindAll<CalGameCard>(shell.CurrentScreen).FirstOrDefault(x => x.IsVisibleInTree() && x.QaLink(slot).HasValue);

        // Un respiro para que la escena de QA termine de armarse.
        await Wait(3.0);

        // Inicio: la ficha del equipo y el hover de un jugador.
        await Go("Inicio");
        // Find only returns links fully inside the visible rect, so a team link scrolled partly
        // off screen is skipped.
        var inicioEquipo = Find(shell.CurrentScreen, CardKind.Team);
        if (inicioEquipo != null)
        {
            await Hover(inicioEquipo, "w01_inicio_hover_equipo.png");
            await Click(inicioEquipo, "Inicio · logo → equipo");
            await Wait(0.6);
            Shot("w02_inicio_equipo.png");
            await CloseCards();
        }
        var inicioJug = Find(shell.CurrentScreen, CardKind.Player);
        if (inicioJug != null)
            await Hover(inicioJug, "w03_inicio_hover_jugador.png");
        await CloseCards();

        // Buzón: la ficha desde un mensaje que nombra a un jugador.
        int mi = c.NewsFor(c.State.UserTeamId).Take(200).ToList().FindIndex(MentionsPlayer);
        // The search covers only the first 200 news items. The index is into that same ordering
        // and is handed to the inbox before it opens, so the chosen message is the one shown.
        if (mi >= 0)
        {
            InboxScreen.QaSelect(mi);
            await Go("Buzón");
            // deepFirst takes the last player link in tree order, which is the one furthest into
            // the screen's node tree.
            var buzonJug = Find(shell.CurrentScreen, CardKind.Player, true);
            if (buzonJug != null)
            {
                await Hover(buzonJug, "w04_buzon_hover_nombre.png");
                await Click(buzonJug, "Buzón · nombre → ficha");
                await Wait(0.8);
                Shot("w05_buzon_ficha.png");
            }
            await CloseCards();
        }
        else
            GD.Print("qa-fichas-wire: ningún mensaje del buzón nombra a un jugador");

        // Tabla: logo → equipo.
        await Go("Tabla");
        var tablaEq = Find(shell.CurrentScreen, CardKind.Team);
        if (tablaEq != null)
        {
            await Hover(tablaEq, "w06_tabla_hover.png");
            await Click(tablaEq, "Tabla · logo → equipo");
            await Wait(0.8);
            Shot("w07_tabla_equipo.png");
        }
        await CloseCards();

        // Calendario: un juego jugado abre su anotación; si no hay ninguno a
        // la vista, se retrocede hasta tres veces.
        await Go("Calendario");
        // If no played game is visible, Left is pressed up to three times with 0.8 s between
        // tries. The loop ends early as soon as one appears.
        var played = PlayedCard();
        for (int i = 0; i < 3 && played == null; i++)
        {
            CardWireQa.Press(Key.Left);
            await Wait(0.8);
            played = PlayedCard();
        }
        if (played != null)
        {
            // Clicks 60 px below the card's top edge, centred horizontally, rather than at the
            // card's centre.
            await ClickAt(GlobalOf(played, new Vector2(played.Size.X / 2f, 60f)), "Calendario · juego → anotación");
            await Wait(0.8);
            Shot("w08_calendario_anotacion.png");
            // Searches only inside the topmost open card's content, so links on the screen
            // underneath are not picked.
            if (CardOpen.TopContent is Control top && Find(top, CardKind.Team) is CardLink anotEq)
                await Hover(anotEq, "w09_anotacion_hover_equipo.png");
            if (CardOpen.TopContent is Control top2 && Find(top2, CardKind.Player) is CardLink anotLanz)
                await Hover(anotLanz, "w09b_anotacion_hover_lanzador.png");
        }
        else
            GD.Print("qa-fichas-wire: el calendario no tiene un juego jugado a la vista");
        await CloseCards();

        // Rotación: el hover de un jugador.
        await Go("Rotación");
        var rotJug = Find(shell.CurrentScreen, CardKind.Player);
        if (rotJug != null)
            await Hover(rotJug, "w10_rotacion_hover.png");
        await CloseCards();

        // Pizarra de la última jornada jugada de la temporada regular.
        lastJ = c.State.Schedule
            .Where(g => g.Played && g.Phase == GamePhase.Regular)
            .Select(g => g.Jornada).DefaultIfEmpty(0).Max();
        // DefaultIfEmpty(0) keeps Max from throwing when no regular-season game has been played.
        // The results list then holds only games of that jornada that have a result.
        var lines = c.State.Schedule
            .Where(g => g.Played && g.Jornada == lastJ && g.Phase == GamePhase.Regular)
            .Select(g => c.GetResult(g.Id))
            .Where(r => r != null).Cast<GameResult>().ToList();
        if (lines.Count > 0)
        {
            await Go("Inicio");
            // The plate is built from the chosen results and shown in the QA scene over Inicio,
            // not on a screen reached through Navigate.
            var snap = PlateDay.Build(c, lines, null);
            shell.QaScene.Review(snap);
            await Wait(1.2);
            // The cell is matched by type name and must be visible and set to stop mouse input, so
            // only cells that take clicks qualify.
            var plateCell = FindAll<Control>(shell.QaScene).FirstOrDefault(x => x.GetType().Name == "PlateCell"
                && x.Visible && x.MouseFilter == Control.MouseFilterEnum.Stop);
            if (plateCell != null)
            {
                await Hover(plateCell, "w11_pizarra_hover.png");
                await Click(plateCell, "Pizarra · final → anotación");
                await Wait(0.8);
                Shot("w12_pizarra_anotacion.png");
            }
            await CloseCards();
            // The QA scene is closed after the cards so the next section starts on a normal
            // screen.
            shell.QaScene.Close();
            await Wait(0.5);
        }

        // Historia: el récord y el líder son fichas. Solo en las pasadas con
        // historia en el disco.
        if (CareerHistory.HistoryDb(c) is not null)
        {
            // Only runs when CareerHistory.HistoryDb returns a value for this career; otherwise
            // the else branch prints a hint.
            await Go("Historia");
            HistoryScreen hs = null;
            // Waits up to 600 frames for the current screen to be a HistoryScreen whose Built flag
            // is set. hs may end up non-null but not built if that limit runs out.
            for (int w = 0; w < 600; w++)
            {
                hs = shell.CurrentScreen as HistoryScreen;
                if (hs != null && hs.Built) break;
                await Settle(1);
            }
            if (hs != null)
            {
                var tabs = FindAll<TabContainer>(hs).First();
                // Tab indices 2 and 4 are used as child indices too, which holds only while each
                // tab page is the TabContainer child at the same position.
                tabs.CurrentTab = 2;
                await Wait(0.8);
                var hrec = Find(tabs.GetChild(2), CardKind.Record);
                if (hrec != null)
                {
                    await Hover(hrec, "w13_historia_hover_record.png");
                    var hjug = Find(tabs.GetChild(2), CardKind.Player);
                    if (hjug != null) await Hover(hjug, "w14_historia_hover_jugador.png");
                    await Click(hrec, "Historia · récord → ficha del récord");
                    await Wait(1.0);
                    Shot("w15_historia_record.png");
                    await CloseCards();
                    // Enter is pressed after the cards are closed, and the print records what, if
                    // anything, it opened.
                    CardWireQa.Press(Key.Enter);
                    await Wait(0.8);
                    GD.Print($"qa-fichas-wire: Historia · Enter → fichas abiertas {CardOpen.Depth} · arriba {CardOpen.Top?.Kind} {CardOpen.Top?.Key}");
                    await CloseCards();
                }
                tabs.CurrentTab = 4;
                await Wait(0.8);
                var hteam = Find(tabs.GetChild(4), CardKind.Team);
                if (hteam != null) await Hover(hteam, "w16_historia_hover_equipo.png");
                await CloseCards();
            }
        }
        else
            GD.Print("qa-fichas-wire: sin historia (usa --qa-load con una partida de varias temporadas)");

        // Calendario: Figura del juego.
        await Go("Calendario");
        // WaitStaged is needed here because CardWith looks at QaLink points, which exist only once
        // the cards are built.
        await WaitStaged();
        var figCard = CardWith(1);
        for (int i = 0; i < 3 && figCard == null; i++)
        {
            CardWireQa.Press(Key.Left);
            await Wait(0.8);
            figCard = CardWith(1);
        }
        if (figCard != null)
        {
            // QaLink slot values are in the card's local coordinates, so they go through GlobalOf
            // before the warp or click.
            await HoverAt(GlobalOf(figCard, figCard.QaLink(1).Value), "w17_calendario_hover_figura.png");
            await ClickAt(GlobalOf(figCard, figCard.QaLink(1).Value), "Calendario · Figura del juego → ficha");
            await Wait(0.8);
            Shot("w18_calendario_ficha.png");
            await CloseCards();
            // The logo hover runs only when slot 2 also has a point on the same card.
            if (figCard.QaLink(2) is Vector2 figLogo)
                await HoverAt(GlobalOf(figCard, figLogo), "w19_calendario_hover_logo_figura.png");
            await CloseCards();
        }
        else
            GD.Print("qa-fichas-wire: el calendario no tiene una Figura del juego a la vista");

        // El logo del héroe lleva a su equipo.
        var calHero = FindAll<CalHero>(shell.CurrentScreen).FirstOrDefault();
        // Uses whatever CalHero is on the calendar after the previous section, with no navigation
        // in between.
        if (calHero != null && calHero.QaLink(1) is Vector2 heroLogo)
        {
            await HoverAt(GlobalOf(calHero, heroLogo), "w20_calendario_hover_logo.png");
            await ClickAt(GlobalOf(calHero, heroLogo), "Calendario · logo del héroe → equipo");
            await Wait(0.8);
            Shot("w21_calendario_equipo.png");
            await CloseCards();
        }

        // El abridor probable: desde el principio, avanzando hasta tres veces.
        CardWireQa.Press(Key.Home);
        await Wait(0.8);
        // Home first jumps the calendar to its start, then Right is pressed up to three times
        // until a card offers slot 7.
        var probCard = CardWith(7);
        for (int i = 0; i < 3 && probCard == null; i++)
        {
            CardWireQa.Press(Key.Right);
            await Wait(0.8);
            probCard = CardWith(7);
        }
        if (probCard != null)
        {
            await HoverAt(GlobalOf(probCard, probCard.QaLink(7).Value), "w22_calendario_hover_abridor.png");
            // The hover uses slot 7 and the click uses slot 6 of the same card, as two separate
            // points.
            await ClickAt(GlobalOf(probCard, probCard.QaLink(6).Value), "Calendario · cara del abridor → ficha");
            await CloseCards();
        }
        else
            GD.Print("qa-fichas-wire: el calendario no tiene un abridor probable a la vista");

        // Alineación: el nombre abre la ficha con un clic, pero un arrastre
        // desde él no; luego la tecla F.
        await Go("Alineación");
        await WaitStaged();
        // Runs only if the current screen is a LineupScreen and QaName(1) returns a Label.
        if (shell.CurrentScreen is LineupScreen lineup && lineup.QaName(1) is Label nameLabel)
        {
            // A point 30 px in from the label's left edge, halfway down, is used for the hover,
            // the click and the start of the drag.
            var np = GlobalOf(nameLabel, new Vector2(30f, nameLabel.Size.Y / 2f));
            await HoverAt(np, "w23_alineacion_hover.png");
            await ClickAt(np, "");
            await Wait(0.8);
            Shot("w24_alineacion_ficha.png");
            await CloseCards();
            CardWireQa.Warp(np);
            await Settle(2);
            var press = new InputEventMouseButton
            { ButtonIndex = MouseButton.Left, Pressed = true };
            // ButtonMask is set on the press so it matches the motion events that follow, which
            // report the left button as held.
            press.Position = np; press.GlobalPosition = np; press.ButtonMask = MouseButtonMask.Left;
            Input.ParseInputEvent(press);
            await Settle(2);
            // Eight moves of 6 px each carry the pointer 48 px to the right, one frame apart. The
            // release is then sent at that same 48 px offset.
            for (int i = 1; i <= 8; i++)
            {
                var at = np + new Vector2(i * 6, 0f);
                var move = new InputEventMouseMotion();
                move.Position = at; move.GlobalPosition = at; move.ButtonMask = MouseButtonMask.Left;
                move.Relative = new Vector2(6f, 0f);
                Input.ParseInputEvent(move);
                await Settle(1);
            }
            await Settle(2);
            Shot("w25_alineacion_arrastre.png");
            var drop = np + new Vector2(48f, 0f);
            var release = new InputEventMouseButton
            { ButtonIndex = MouseButton.Left, Pressed = false };
            release.Position = drop; release.GlobalPosition = drop;
            Input.ParseInputEvent(release);
            await Settle(4);
            // The depth printed after the release shows whether the drag opened a card; the
            // message itself says 0 is the expected reading.
            GD.Print($"qa-fichas-wire: Alineación · arrastre desde el nombre → fichas abiertas {CardOpen.Depth} (0 = el arrastre no abre la ficha)");
            await CloseCards();
            CardWireQa.Press(Key.F);
            await Wait(0.8);
            GD.Print($"qa-fichas-wire: Alineación · F → fichas abiertas {CardOpen.Depth} · arriba {CardOpen.Top?.Kind}");
            await CloseCards();
        }

        // Estadísticas: el récord, el líder y la tabla de bateo.
        await Go("Estadísticas");
        await WaitStaged();
        // These searches use the Statistics screen's default tab; the batting table is looked at
        // afterwards on tab 1.
        var statRec = Find(shell.CurrentScreen, CardKind.Record);
        if (statRec != null)
        {
            await Hover(statRec, "w26_estadisticas_hover_record.png");
            await Click(statRec, "Estadísticas · título → ficha del récord");
            await Wait(0.8);
            Shot("w27_estadisticas_record.png");
            await CloseCards();
        }
        var statLider = Find(shell.CurrentScreen, CardKind.Player);
        if (statLider != null)
        {
            await Hover(statLider, "w28_estadisticas_hover_lider.png");
            await CloseCards();
        }
        var statTabs = FindAll<TabContainer>(shell.CurrentScreen).FirstOrDefault();
        if (statTabs != null)
        {
            statTabs.CurrentTab = 1;
            await Wait(1.0);
            // Needs the tab 1 page to be a DataTable with at least one row. Otherwise the table
            // part is skipped.
            if (statTabs.GetChild(1) is DataTable dt && dt.GetRoot()?.GetFirstChild() is TreeItem first)
            {
                // Column 0 is treated as the name cell and column 1 as the team cell, each clicked
                // at the centre of its item rect.
                var nameCell = dt.GetItemAreaRect(first, 0);
                var teamCell = dt.GetItemAreaRect(first, 1);
                await HoverAt(GlobalOf(dt, nameCell.GetCenter()), "w29_estadisticas_hover_tabla.png");
                await ClickAt(GlobalOf(dt, nameCell.GetCenter()), "Estadísticas · Bateo nombre → ficha");
                await CloseCards();
                await HoverAt(GlobalOf(dt, teamCell.GetCenter()), "w30_estadisticas_hover_eq.png");
                await ClickAt(GlobalOf(dt, teamCell.GetCenter()), "Estadísticas · Bateo EQ → equipo");
                await Wait(0.8);
                Shot("w31_estadisticas_equipo.png");
                await CloseCards();
            }
            // Tab 0 is restored so a later visit to Statistics searches the default tab again.
            statTabs.CurrentTab = 0;
        }

        // Premios: el premio, el logo y el nombre.
        await Go("Premios");
        await WaitStaged();
        // When no award link is found, the message printed ties this to the season being before
        // jornada 10.
        var award = Find(shell.CurrentScreen, CardKind.Award);
        if (award != null)
        {
            await Hover(award, "w32_premios_hover_premio.png");
            await Click(award, "Premios · título → ficha del premio");
            await Wait(1.0);
            Shot("w33_premios_premio.png");
            await CloseCards();
        }
        else
            GD.Print("qa-fichas-wire: Premios sin carreras (antes de la J10)");
        var premLogo = Find(shell.CurrentScreen, CardKind.Team);
        if (premLogo != null)
        {
            await Hover(premLogo, "w34_premios_hover_logo.png");
            await Click(premLogo, "Premios · logo → equipo");
            await CloseCards();
        }
        var premName = Find(shell.CurrentScreen, CardKind.Player);
        if (premName != null)
        {
            await Hover(premName, "w35_premios_hover_nombre.png");
            await CloseCards();
        }

        // Sub-23, primera página: el retrato y la tecla F.
        CanteraScreen.QaPage(0);
        await Go("Sub-23");
        await WaitStaged();
        var subJug = Find(shell.CurrentScreen, CardKind.Player);
        if (subJug != null)
        {
            await Hover(subJug, "w36_sub23_hover_retrato.png");
            await Click(subJug, "Sub-23 · retrato → ficha");
            await Wait(0.8);
            Shot("w37_sub23_ficha.png");
            await CloseCards();
            CardWireQa.Press(Key.F);
            await Wait(0.8);
            GD.Print($"qa-fichas-wire: Sub-23 · F → fichas abiertas {CardOpen.Depth} · arriba {CardOpen.Top?.Kind}");
            await CloseCards();
        }

        // Sub-23, página de la liga: el logo lleva al equipo.
        CanteraScreen.QaPage(1);
        // Going to Inicio first means Sub-23 is entered again instead of already being the current
        // screen, so it is built on page 1.
        await Go("Inicio");
        await Go("Sub-23");
        await WaitStaged();
        var subLiga = Find(shell.CurrentScreen, CardKind.Team);
        if (subLiga != null)
        {
            await Hover(subLiga, "w38_sub23_hover_liga.png");
            await Click(subLiga, "Sub-23 · Liga logo → equipo");
            await Wait(0.8);
            Shot("w39_sub23_equipo.png");
            await CloseCards();
        }

        // Cambios: el logo del rival (el último de la pantalla) y un nombre.
        CanteraScreen.QaPage(0);
        await Go("Cambios");
        await WaitStaged();
        await Wait(1.0);
        // Size.X > 4 drops team links that are collapsed to almost no width. The last match in
        // tree order is treated as the rival's logo.
        var logos = FindAll<CardLink>(shell.CurrentScreen)
            .Where(l => l.IsVisibleInTree() && l.Target is CardRef r && r.Kind == CardKind.Team && l.Size.X > 4f).ToList();
        if (logos.Count > 0)
        {
            var rivalLogo = logos[logos.Count - 1];
            await Hover(rivalLogo, "w40_cambios_hover_logo.png");
            await Click(rivalLogo, "Cambios · logo del rival → equipo");
            await Wait(0.8);
            Shot("w41_cambios_equipo.png");
            await CloseCards();
        }
        var cambName = Find(shell.CurrentScreen, CardKind.Player);
        if (cambName != null)
        {
            await Hover(cambName, "w42_cambios_hover_nombre.png");
            await Click(cambName, "Cambios · nombre → ficha");
            await Wait(0.8);
            Shot("w43_cambios_ficha.png");
            await CloseCards();
        }

        // Sub-23, tabla: el clic en otro retrato lo deja seleccionado tras la
        // reconstrucción, y F abre la ficha del seleccionado.
        CanteraScreen.QaPage(0);
        await Go("Sub-23");
        await WaitStaged();
        // Width over 4 px again filters out collapsed links. The first player portrait is taken as
        // the one shown as featured.
        var portraits = FindAll<CardLink>(shell.CurrentScreen)
            .Where(l => l.IsVisibleInTree() && l.Target is CardRef r && r.Kind == CardKind.Player && l.Size.X > 4f).ToList();
        int featured = portraits.Count > 0 ? portraits[0].Target.Value.Id : -1;
        // Picks a later portrait of a different player that is at least 40 px tall, so a different
        // player is clicked.
        var other = portraits.Skip(1).FirstOrDefault(l => l.Target.Value.Id != featured && l.Size.Y >= 40f);
        if (other != null)
        {
            int clicked = other.Target.Value.Id;
            await Hover(other, "w44_sub23_hover_tabla.png");
            await Click(other, "Sub-23 · retrato de la tabla → ficha");
            await Wait(0.8);
            Shot("w45_sub23_tabla_ficha.png");
            // Escape is sent while the card from the click is open, and the depth printed shows
            // whether it closed the card after the screen was rebuilt.
            CardWireQa.Press(Key.Escape);
            await Wait(0.4);
            GD.Print($"qa-fichas-wire: Sub-23 · tabla: Esc tras la reconstrucción → fichas abiertas {CardOpen.Depth} (0 = cerrada)");
            await CloseCards();
            await WaitStaged();
            // After the rebuild, the first visible player link is compared with the clicked id. A
            // match is reported as selected, anything else as not selected.
            var nowFeatured = FindAll<CardLink>(shell.CurrentScreen)
                .FirstOrDefault(l => l.IsVisibleInTree() && l.Target is CardRef r && r.Kind == CardKind.Player);
            GD.Print($"qa-fichas-wire: Sub-23 · tabla: destacado antes {featured}, clic {clicked}, destacado ahora {nowFeatured?.Target?.Id} ({(nowFeatured?.Target?.Id == clicked ? "seleccionado" : "NO seleccionado")})");
            Shot("w46_sub23_tabla_seleccion.png");
            // Tap, unlike Click, measures the frames after the F key, which should open the card
            // of the selected portrait.
            await Tap(Key.F, "Sub-23 · F → ficha del seleccionado");
            await CloseCards();
        }
        else
            GD.Print("qa-fichas-wire: Sub-23 sin filas en la tabla");

        // Calendario con el teclado: F y T sobre el juego en foco, y F sobre
        // un juego jugado.
        await Go("Calendario");
        // The calendar is freshly entered, so F and T act on whichever game has focus when the
        // screen stages.
        await WaitStaged();
        Shot("w47_calendario_teclas.png");
        await Tap(Key.F, "Calendario · F (juego en foco) → ficha");
        await Wait(0.6);
        Shot("w48_calendario_F_ficha.png");
        await CloseCards();
        await Tap(Key.T, "Calendario · T (juego en foco) → rival");
        await Wait(0.6);
        Shot("w49_calendario_T_equipo.png");
        await CloseCards();
        // A single Left moves to an earlier game before F is tried again.
        CardWireQa.Press(Key.Left);
        await Wait(0.8);
        await Tap(Key.F, "Calendario · F (jugado) → Figura del juego");
        await Wait(0.6);
        Shot("w50_calendario_F_figura.png");
        await CloseCards();

        // Estadísticas: la ficha de cada récord.
        await Go("Estadísticas");
        await WaitStaged();
        // Each pair is the record Key to look for on the Statistics screen and the PNG name for
        // its card.
        var records = new (string Key, string File)[]
        {
            ("AVG", "w51_record_avg.png"),
            ("OPS", "w52_record_ops.png"),
            ("ERA", "w53_record_pcl.png"),
            ("HR", "w54_record_hr.png"),
        };
        foreach (var (key, file) in records)
        {
            // Unlike Find, this search has no check that the link is inside the visible rect, so a
            // record scrolled out of view can still be clicked.
            var link = FindAll<CardLink>(shell.CurrentScreen)
                .FirstOrDefault(l => l.IsVisibleInTree() && l.Target is CardRef r && r.Kind == CardKind.Record && r.Key == key);
            if (link == null)
            {
                GD.Print("qa-fichas-wire: Estadísticas sin el récord " + key);
                continue;
            }
            await Click(link, "Estadísticas · récord " + key);
            await Wait(1.2);
            Shot(file);
            await CloseCards();
        }

        // The summary reads the shared totals, so it covers every Click and Tap in the run but not
        // the plain Press calls.
        GD.Print($"qa-fichas-wire: listo · peor cuadro de un clic {worstAll:0.0} ms · cuadros de más de 25 ms: {over25}");
    }

    // El primer vínculo visible del tipo pedido, entero dentro de su vista
    // (o el último, si se pide el más profundo).
    private static CardLink Find(Node root, CardKind kind, bool deepFirst = false)
    {
        // Only links drawn in root's own viewport count, and their global rect must lie entirely
        // within that viewport's visible rect.
        if (root == null) return null;
        var vp = root.GetViewport();
        var links = FindAll<CardLink>(root).Where(l => l.IsVisibleInTree()
            && l.Target is CardRef r && r.Kind == kind
            && l.Size.X > 4f
            && l.GetViewport() == vp
            && vp.GetVisibleRect().Encloses(l.GetGlobalRect())).ToList();
        // The list is in depth-first order from FindAll, so first means the earliest match in the
        // tree and last the deepest or latest.
        return deepFirst ? links.LastOrDefault() : links.FirstOrDefault();
    }

    /// <summary>
    /// Collects matches by a recursive pre-order walk that includes root itself. A parent is
    /// therefore always listed before its children, and order follows GetChildren.
    /// </summary>
    private static List<T> FindAll<T>(Node root) where T : class
    {
        var list = new List<T>();
        void Walk(Node n)
        {
            if (n is T t) list.Add(t);
            foreach (Node child in n.GetChildren())
                Walk(child);
        }
        Walk(root);
        return list;
    }

    internal static void Warp(Vector2 p)
    {
        // A motion event with no buttons held, at the same position in both Position and
        // GlobalPosition.
        var motion = new InputEventMouseMotion();
        motion.Position = p; motion.GlobalPosition = p;
        Input.ParseInputEvent(motion);
    }

    internal static void Press(Key k)
    {
        // Sends a press and then a release, with Keycode and PhysicalKeycode both set to k, so
        // handlers that read either field see the key.
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = false });
    }
}
