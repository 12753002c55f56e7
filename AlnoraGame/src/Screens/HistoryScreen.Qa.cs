/*
 * Drives the history screen through a scripted QA pass that first times and then screenshots it.
 * The shell navigates to Historia, the run waits for the screen to finish building, and then steps
 * through tabs, season pickers and filters while a QaFrameTimer notes what is on screen. A second
 * pass over every tab saves PNGs, including extra shots of records, leaders, drafts, trades, two
 * team pages, two player cards and a Hall of Fame class. Helpers do a depth-first node search,
 * look up stat titles and open a SQLite file read-only.
 */
using Godot;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Schedule;
using Ui = Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class HistoryScreen : VBoxContainer
{
    /// <summary>Recorre las pestañas de la historia midiendo lo que tarda cada una en pintarse,
    /// avisa del trozo más largo y guarda las capturas de cada pestaña, equipo, ficha y clase
    /// en <paramref name="dir"/>.</summary>
    public static async Task QaShots(Shell shell, string dir)
    {
        Directory.CreateDirectory(dir);
        var tree = shell.GetTree();
        // Pausas del recorrido (tiempo de reloj y frames) y la captura del viewport a dir.
        async Task Wait(double s) => await tree.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        async Task Frames(int n) { for (int k = 0; k < n; k++) await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame); }
        void Shot(string name)
        {
            // Reads back the root viewport's current texture, so the PNG holds whatever the last
            // rendered frame showed.
            var img = tree.Root.GetTexture().GetImage();
            img.SavePng(Path.Combine(dir, name));
            GD.Print($"QA historia: captura {name}");
        }
        shell.Navigate("Inicio");
        await Wait(1.5);
        var timer = new QaFrameTimer();
        shell.AddChild(timer);
        await Frames(2);
        var t = Stopwatch.GetTimestamp();
        // Navigating to Tabla is timed as a reference figure to compare with the Historia
        // navigation timed below.
        shell.Navigate("Tabla");
        GD.Print($"QA historia: Navigate Tabla (referencia) "
                 + $"{Stopwatch.GetElapsedTime(t).TotalMilliseconds:0.0} ms");
        await Wait(1);
        timer.Mark("abrir");
        // Set just before navigating so the history screen built by that navigation runs with QA
        // timing on. It is not cleared here, and _qaWorst, printed near the end, is read after it.
        QaTiming = true;
        t = Stopwatch.GetTimestamp();
        shell.Navigate("Historia");
        GD.Print($"QA historia: Navigate {Stopwatch.GetElapsedTime(t).TotalMilliseconds:0.0} ms");
        HistoryScreen h = null;
        // Polls one frame at a time for up to 600 frames until the screen exists in the shell's
        // tree. Only a missing screen or missing tabs abort the run.
        for (int i = 0; i < 600 && h == null; i++)
        { h = Find<HistoryScreen>(shell); if (h == null) await Frames(1); }
        if (h == null || h._tabs == null) { GD.PushError("QA historia: no Historia screen"); return; }
        // Waits up to 1200 frames for Built, but carries on even if it never becomes true.
        for (int i = 0; i < 1200 && !h.Built; i++) await Frames(1);
        await Wait(1);
        timer.Mark("pestañas");
        // Starts at 1, so tab 0 is not visited in this timing sweep.
        for (int i = 1; i < TabNames.Length; i++)
        {
            timer.Note = $"pestaña {TabNames[i]}";
            h._tabs.CurrentTab = i;
            await Wait(0.35);
        }
        h._tabs.CurrentTab = 2;
        await Wait(0.3);
        timer.Mark("récords");
        // Picks season indices 0, 3, 6, 9, 12 and 15, because i * 3 % 23 for i = 0..5 never wraps.
        for (int i = 0; i < 6; i++) { h._seasonIndex.Pick(i * 3 % 23); await Wait(0.25); }
        h._recScope.Pick(1, true); await Wait(0.3);
        h._recMode.Pick(1, true); await Wait(0.3);
        // Game indices 0, 2, 4, 6, 8 and 10, from i * 2 % 16.
        for (int i = 0; i < 6; i++) { h._gameIndex.Pick(i * 2 % 16); await Wait(0.25); }
        h._recScope.Pick(0, true);
        h._recMode.Pick(0, true);
        h._tabs.CurrentTab = 3;
        await Wait(0.3);
        timer.Mark("líderes");
        // Leader seasons 0, 4, 8, 12, 16 and 20, from i * 4 % 23.
        for (int i = 0; i < 6; i++) { h._leadIndex.Pick(i * 4 % 23); await Wait(0.25); }
        h._poSeg.Pick(1, true); await Wait(0.3);
        h._poSeg.Pick(0, true); await Wait(0.3);
        // The draft and trade phases run only when that data exists. Their tabs are still
        // screenshotted in the later pass.
        if (h._d.DraftSeasons.Count > 0)
        {
            h._tabs.CurrentTab = 7;
            await Wait(0.3);
            timer.Mark("drafts");
            for (int i = 0; i < 6; i++)
            {
                timer.Note = $"draft {i}";
                // The modulo keeps the index in range: with 4 draft seasons, i = 0..5 picks 0, 1,
                // 2, 3, 0, 1.
                h._draftIndex.Pick(i % h._d.DraftSeasons.Count);
                await Wait(0.25);
            }
            // Indexing Teams[3] needs at least four teams in the league, or it throws.
            int owner = shell.Career.League.Teams[3].Id;
            timer.Note = "draft · un equipo";
            h._draftTeam.Pick(owner, true);
            await Wait(0.3);
            timer.Note = "draft · todos";
            h._draftTeam.Pick(null, true);
            await Wait(0.3);
            h._draftIndex.Pick(0);
        }
        if (h._d.Trades.Count > 0)
        {
            h._tabs.CurrentTab = 8;
            await Wait(0.3);
            timer.Mark("cambios");
            // Visits trade seasons 1 up to at most 5; with 3 seasons it picks only 1 and 2.
            for (int i = 1; i < Math.Min(6, h._tradeSeasons.Count); i++)
            {
                timer.Note = $"cambios temporada {i}";
                h._tradeIndex.Pick(i);
                await Wait(0.25);
            }
            h._tradeIndex.Pick(0);
            await Wait(0.25);
            timer.Note = "cambios · un equipo";
            h._tradeTeam.Pick(h._d.Trades[0].TeamA, true);
            await Wait(0.3);
            h._tradeTeam.Pick(null, true);
            await Wait(0.3);
        }
        h._tabs.CurrentTab = 4;
        await Wait(0.3);
        timer.Mark("equipos");
        foreach (var team in shell.Career.League.Teams.Take(4))
        {
            timer.Note = $"abrir equipo {team.Abbr}";
            var tt = Stopwatch.GetTimestamp();
            // Only the synchronous part of OpenTeam is timed here, because the club page is built
            // later.
            h.OpenTeam(team.Id);
            GD.Print($"QA historia: OpenTeam {team.Abbr} "
                     + $"{Stopwatch.GetElapsedTime(tt).TotalMilliseconds:0.0} ms");
            // La página del club está en un hijo que se construye en frío al abrirla.
            for (int i = 0; i < 600 && !h._teamPages.ContainsKey(team.Id); i++) await Frames(1);
            timer.Note = $"datos de {team.Abbr}";
            await Wait(0.4);
        }
        h.CloseTeam();
        h._tabs.CurrentTab = 0;
        await Wait(0.5);
        // Report runs before QueueFree, while the timer is still in the tree.
        timer.Report();
        GD.Print($"QA historia: el trozo de construcción más largo {_qaWorst:0.0} ms");
        timer.QueueFree();
        await Frames(3);
        for (int i = 0; i < TabNames.Length; i++)
        {
            h._tabs.CurrentTab = i;
            // The first tab gets 1.5 s to settle and the others 0.8 s.
            await Wait(i == 0 ? 1.5 : 0.8);
            // The inline array has nine names, so TabNames must not be longer than that. For
            // example, i = 3 saves "3_lideres.png".
            Shot($"{i}_{new[] { "campeones", "premios", "records", "lideres", "equipos", "salon", "rivalidades", "drafts", "cambios" }[i]}.png");
            if (i == 7 && h._d.DraftSeasons.Count > 0)
            {
                h._draftIndex.Pick(h._d.DraftSeasons.Count - 1);
                h._draftTeam.Pick(shell.Career.State.UserTeamId, true);
                await Wait(0.8);
                Shot("7b_drafts_mi_equipo.png");
                h._draftTeam.Pick(null, true);
                int last = h._d.DraftSeasons.FindIndex(x =>
                    !shell.Career.League.Teams.Any(t => t.Id == x)
                    || shell.Career.League.Teams.First(t => t.Id == x).Id == shell.Career.State.UserTeamId);
                if (last >= 0)
                {
                    h._draftIndex.Pick(last);
                    // FindIndex returns -1 when no row has a ViaTeamId, and the Math.Max below
                    // then clamps the scroll to 0, since -1 * 52 - 120 = -172. With first = 5 the
                    // scroll becomes 140.
                    int first = h._d.Drafts[h._d.DraftSeasons[last]].FindIndex(r => r.ViaTeamId.HasValue);
                    await Wait(0.3);
                    if (h._draftTable.Scroller != null)
                        h._draftTable.Scroller.ScrollVertical = Math.Max(0, first * 52 - 120);
                    await Wait(0.8);
                    Shot("7c_drafts_via.png");
                }
                h._draftIndex.Pick(0);
            }
            if (i == 8 && h._d.Trades.Count > 0)
            {
                // El cambio vetado o, si no hubiera, uno hecho solo de elecciones; si tampoco,
                // el primero.
                var pick = h._d.Trades.FirstOrDefault(x => x.Vetoed)
                           ?? h._d.Trades.FirstOrDefault(x => x.Pieces.All(p => p.IsPick))
                           ?? h._d.Trades[0];
                h._tradeTeam.Pick(pick.TeamB, true);
                await Wait(0.8);
                Shot("8b_cambios_equipo.png");
                h._tradeTeam.Pick(null, true);
            }
            if (i == 2)
            {
                // El mismo apartado de récords, en el modo de partido.
                h._recMode.Pick(1, true);
                h._gameIndex.Pick(1);
                await Wait(0.8);
                Shot("2b_records_juego.png");
                h._recMode.Pick(0, true);
            }
            if (i == 3)
            {
                // Los líderes de la postemporada.
                h._poSeg.Pick(1, true);
                await Wait(0.8);
                Shot("3b_lideres_postemporada.png");
                h._poSeg.Pick(0, true);
            }
        }
        h._tabs.CurrentTab = 4;
        h.OpenTeam(shell.Career.State.UserTeamId);
        for (int i = 0; i < 600 && !h._teamPages.ContainsKey(shell.Career.State.UserTeamId); i++)
            await Frames(1);
        await Wait(1);
        Shot("4b_equipo_mio.png");
        // Contra otro equipo: el campeón de la primera temporada, o el primero que no sea el
        // del club.
        int champ = h._d.Seasons.FirstOrDefault()?.ChampionId ?? shell.Career.State.UserTeamId;
        if (champ == shell.Career.State.UserTeamId)
            champ = shell.Career.League.Teams.First(t => t.Id != champ).Id;
        h.OpenTeam(champ);
        for (int i = 0; i < 600 && !h._teamPages.ContainsKey(champ); i++) await Frames(1);
        await Wait(1);
        Shot("4c_equipo_otro.png");
        h.CloseTeam();
        // With an empty Hall of Fame, the player card and class shots are all skipped.
        var member = h._d.Hof.FirstOrDefault();
        if (member != null)
        {
            var ft = new QaFrameTimer();
            shell.AddChild(ft);
            await Frames(2);
            ft.Mark("abrir ficha");
            var ts = Stopwatch.GetTimestamp();
            shell.OpenPlayer(member.PlayerId);
            GD.Print($"QA historia: OpenPlayer {Stopwatch.GetElapsedTime(ts).TotalMilliseconds:0.0} ms");
            await Wait(1);
            // The dialog is searched from the tree root rather than from the shell, and every use
            // below is null-conditional.
            var dlg = Find<PlayerDialog>(shell.GetTree().Root);
            ft.Mark("pestaña historia de la ficha");
            ts = Stopwatch.GetTimestamp();
            // Switches the card to tab 2 and times that switch on its own.
            dlg?.QaTab(2);
            GD.Print($"QA historia: Ficha › Historia {Stopwatch.GetElapsedTime(ts).TotalMilliseconds:0.0} ms");
            await Wait(1.2);
            ft.Report();
            ft.QueueFree();
            Shot("10_ficha_historia.png");
            ((dlg?.GetParent() as Window))?.QueueFree();
            await Frames(3);
            // La ficha de un agente libre.
            var free = shell.Career.League.Players.Values
                .FirstOrDefault(x => x.Status == PlayerStatus.FreeAgent);
            if (free != null)
            {
                shell.OpenPlayer(free.Id);
                await Wait(1.2);
                Shot("10b_ficha_agente_libre.png");
                ((Find<PlayerDialog>(shell.GetTree().Root)?.GetParent() as Window))?.QueueFree();
                await Frames(3);
            }
            // La clase más reciente del Salón.
            int last = h._d.Hof.Max(x => x.ClassSeason);
            // The class shot is taken only when Open reports true.
            if (HallOfFameClassCard.Open(shell, shell.Career, last))
            {
                await Wait(1.5);
                Shot("11_clase.png");
            }
        }
        else GD.Print("QA historia: el Salón está vacío (sin ficha ni clase)");
    }

    /// <summary>El primer hijo (que él o su prole) del tipo que sea, en cualquier hondura.</summary>
    private static T Find<T>(Node n) where T : class
    {
        // Checks the node itself before its children, so it returns n when n already matches. The
        // search is depth-first in child order.
        if (n is T hit) return hit;
        foreach (var c in n.GetChildren()) if (Find<T>(c) is T deep) return deep;
        return null;
    }

    /// <summary>El título de una categoría por su clave; la clave misma si no está.</summary>
    internal static string StatName(string key, bool pitching)
    {
        // Linear scan that returns the first matching key, choosing the pitching or batting table
        // by the flag.
        foreach (var d in pitching ? PitStats : BatStats) if (d.Key == key) return d.Name;
        return key;
    }

    /// <summary>El archivo abierto de solo lectura para las consultas puntuales de la pantalla:
    /// sin escribir nada.</summary>
    private static Microsoft.Data.Sqlite.SqliteConnection OpenReadOnly(string path)
    {
        // ReadOnly mode rejects writes, and with Pooling off, disposing the connection closes the
        // file instead of keeping it in a pool. The caller owns the returned open connection and
        // must dispose it.
        var b = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false
        };
        var cn = new Microsoft.Data.Sqlite.SqliteConnection(b.ToString());
        // Open throws here, rather than later, if the file cannot be opened.
        cn.Open();
        return cn;
    }
}
