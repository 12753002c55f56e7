/*
 * Builds the league history archive in steps so frames are not stalled. The constructor finds the
 * SQLite path, makes a placeholder page for each tab, queues the rivalries builder, requests art,
 * copies the pending history lists and loads the main data on a background task. _Process waits
 * for that task and then queues the other tab builders, with the visible tab first. It runs the
 * queued builders about 5 ms per frame, then loads team pages one at a time from _teamQueue.
 * WantTeam moves a requested team to the front of that queue, and predelete buries tracked nodes
 * that never got a parent.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Pantalla "Historia" del menú principal: el archivo de la liga. Los datos se leen de
/// SQLite en un hilo y cada pestaña se construye por pasos entre frames; las páginas de
/// equipo se cargan de una en una, la del equipo del usuario primero.
/// </summary>
public partial class HistoryScreen : VBoxContainer
{
    public HistoryScreen(Shell shell)
    {
        _shell = shell;
        _c = shell.Career;
        AddThemeConstantOverride("separation", 8);
        AddChild(UiKit.HBox(16, [UiKit.Title("Historia", 30), UiKit.Spacer(true, false, 0f), _since]));

        // A path exists only when HistoryDb returns something and the store is a
        // SqliteCareerStore. Otherwise the message is shown, processing stops and _tabs stays
        // null, which _UnhandledInput checks.
        string path = QualeNix.History.CareerHistory.HistoryDb(_c) != null
            ? (_c.Store as QualeNix.Persistence.SqliteCareerStore)?.Path
            : null;
        if (path == null)
        {
            AddChild(UiKit.Paragraph("Sin base de datos.", 15));
            SetProcess(false);
            return;
        }
        _path = path;

        _tabs = UiKit.Expand(new TabContainer(), true, true);
        AddChild(_tabs);
        for (int i = 0; i < TabNames.Length; i++)
        {
            var page = UiKit.VBox(10, []);
            page.Name = TabNames[i];
            page.AddChild(UiKit.Mono("Cargando…", 14));
            _pages[i] = page;
            _tabs.AddChild(page);
        }
        // The rivalries page (index 6) is queued before any main data exists, so it sits at the
        // head of the build queue, and ShowError leaves it alone.
        _build.Enqueue(Wrap(_pages[6], BuildRivalidades(_pages[6])));

        Art.Request("res://assets/trophies/ALNORA_trophy_cutout.png");
        foreach (var team in _c.League.Teams)
            Art.Request(Art.LogoPath(team.Abbr));
        Art.StartPending();

        int[] teamIds = _c.League.Teams.Select(t => t.Id).ToArray();
        int user = _c.State.UserTeamId;
        // ToList copies each pending list here on the main thread, so the background load works on
        // snapshots instead of the live collections.
        var ps = _c.History.PendingTeamSeasons.ToList();
        var pr = _c.History.PendingSeries.ToList();
        var ph = _c.History.PendingHallOfFame.ToList();
        var pv = _c.History.PendingHallOfFameClasses.ToList();
        var pd = _c.History.PendingDrafts.ToList();
        var pt = _c.History.PendingTrades.ToList();
        var pvt = _c.History.PendingTradeVetoes.ToList();
        _mainTask = System.Threading.Tasks.Task.Run(() => LoadMain(path, teamIds, user, ps, pr, ph, pv, pd, pt, pvt));

        // The user's team loads first; the others follow in league order, and the user's id is
        // skipped so it isn't queued twice.
        _teamQueue.Enqueue(user);
        foreach (int id in teamIds)
            if (id != user) _teamQueue.Enqueue(id);
    }

    public override void _Process(double delta)
    {
        if (_d == null)
        {
            var main = _mainTask;
            if (main != null && main.IsCompleted)
            {
                if (main.IsFaulted)
                {
                    GD.PushError(main.Exception?.ToString());
                    _mainTask = null;
                    ShowError();
                    return;
                }
                _d = main.Result;
                _mainTask = null;
                Art.CollectStarted(4, int.MaxValue);

                // since is the season of the last entry in Seasons. With 3 seasons the label ends
                // "3 TEMPORADAS"; with 1 it ends "TEMPORADA"; with none it is blank.
                int since = _d.Seasons.Count > 0 ? _d.Seasons[^1].Season : _c.State.SeasonNumber;
                _since.Text = _d.Seasons.Count != 0
                    ? $"DESDE {since} SN · {_d.Seasons.Count} TEMPORADA{(_d.Seasons.Count == 1 ? "" : "S")}"
                    : "";

                int current = _tabs.CurrentTab;
                (int Page, System.Func<VBoxContainer, IEnumerable<bool>> Make)[] builders =
                [
                    (0, BuildCampeones), (1, BuildPremios), (2, BuildRecords), (3, BuildLideres),
                    (4, BuildEquipos), (5, BuildSalon), (7, BuildDrafts), (8, BuildCambios),
                ];
                // Two passes queue the currently selected tab ahead of the rest. Page 6 isn't
                // listed because its builder was queued in the constructor.
                foreach (var (page, make) in builders)
                    if (page == current)
                        _build.Enqueue(Wrap(_pages[page], make(_pages[page])));
                foreach (var (page, make) in builders)
                    if (page != current)
                        _build.Enqueue(Wrap(_pages[page], make(_pages[page])));
                return;
            }
        }

        if (_build.Count > 0)
        {
            long start = Stopwatch.GetTimestamp();
            // The 5 ms budget is checked only between steps, so one slow step can overrun it. Each
            // step is one MoveNext on the head builder, and a finished builder is dequeued.
            while (_build.Count > 0 && Stopwatch.GetElapsedTime(start).TotalMilliseconds < 5)
            {
                long step = Stopwatch.GetTimestamp();
                if (!_build.Peek().MoveNext())
                {
                    _build.Dequeue();
                    // Once the last builder finishes, _loose is emptied, so later predelete no
                    // longer buries those nodes.
                    if (_build.Count == 0) _loose.Clear();
                }
                if (QaTiming && Stopwatch.GetElapsedTime(step).TotalMilliseconds > 6)
                    GD.Print($"QA historia: paso lento {Stopwatch.GetElapsedTime(step).TotalMilliseconds:0.0} ms en «{_qaStep}» (quedan {_build.Count} pestañas)");
            }
            if (QaTiming)
                _qaWorst = System.Math.Max(_qaWorst, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            // Returning here keeps team loading from starting until every tab has been built.
            return;
        }

        if (_d == null) return;

        var teamTask = _teamTask;
        if (teamTask != null && teamTask.IsCompleted)
        {
            if (!teamTask.IsFaulted)
            {
                long t0 = Stopwatch.GetTimestamp();
                // A loaded page is stored by its own TeamId before OnTeamData runs. A faulted load
                // is only logged, that team is dropped, and the queue carries on.
                _teamPages[teamTask.Result.TeamId] = teamTask.Result;
                OnTeamData(teamTask.Result.TeamId);
                if (QaTiming)
                    GD.Print($"QA historia: datos de equipo {teamTask.Result.TeamId} {Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0.0} ms");
            }
            else
            {
                GD.PushError(teamTask.Exception?.ToString());
            }
            _teamTask = null;
        }
        // Only one team load runs at a time. The next one starts in the same frame the previous
        // result is taken.
        if (_teamTask == null && _teamQueue.Count > 0)
        {
            int id = _teamQueue.Dequeue();
            string path = _path;
            _teamTask = System.Threading.Tasks.Task.Run(() => LoadTeam(path, id));
        }
        // Processing stops when nothing is queued or loading; WantTeam turns it back on.
        if (_teamTask == null && _teamQueue.Count == 0)
            SetProcess(false);
    }

    // Nodos creados durante la construcción que quizá no lleguen a colgar del árbol: si la
    // pantalla se libera antes, _Notification los entierra con el NodeReaper.
    private T Loose<T>(T n) where T : Node
    {
        _loose.Add(n);
        return n;
    }

    public override void _Notification(int what)
    {
        if (what != NotificationPredelete) return;
        foreach (var n in _loose)
            if (Godot.GodotObject.IsInstanceValid(n) && n.GetParent() == null)
                NodeReaper.Bury(n);
        _loose.Clear();
    }

    /// <summary>
    /// The first MoveNext only clears the page and yields true, so clearing costs a step of its
    /// own. Each later step records the page name in _qaStep for the slow-step log.
    /// </summary>
    static System.Collections.Generic.IEnumerator<bool> Wrap(VBoxContainer page,
        System.Collections.Generic.IEnumerable<bool> make)
    {
        // El primer paso solo vacía la página; luego se construye paso a paso.
        foreach (Node c in page.GetChildren())
        {
            // The child is detached before QueueFree, so the page is empty at once instead of at
            // the end of the frame.
            page.RemoveChild(c);
            c.QueueFree();
        }
        yield return true;
        foreach (bool b in make)
        {
            _qaStep = page.Name;
            yield return b;
        }
    }

    /// <summary>
    /// Walks the whole subtree and calls GetMinimumSize on every Label it finds. It always returns
    /// true.
    /// </summary>
    private static bool Warm(Node n)
    {
        if (n is Label label)
            label.GetMinimumSize();
        foreach (Node c in n.GetChildren())
            Warm(c);
        return true;
    }

    private void ShowError()
    {
        // Every page except rivalries gets the error text. Rivalries keeps its own builder's
        // output.
        for (int i = 0; i < _pages.Length; i++)
        {
            if (i == 6) continue;
            foreach (Node c in _pages[i].GetChildren())
            {
                _pages[i].RemoveChild(c);
                c.QueueFree();
            }
            _pages[i].AddChild(UiKit.Paragraph("No se pudo leer la historia de esta partida.", 15));
        }
        SetProcess(false);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Keys are ignored when there are no tabs, the data isn't loaded yet, or a card is open.
        if (_tabs == null || _d == null || CardOpen.Depth > 0) return;
        // Only a fresh press of Enter or keypad Enter counts; held-key echoes are dropped.
        if (e is not InputEventKey { Pressed: true, Echo: false } key
            || key.Keycode is not (Key.Enter or Key.KpEnter)) return;
        // Only the records tab (2) and the leaders tab (3) have a link that Enter can activate.
        CardLink link = _tabs.CurrentTab switch
        {
            2 => _recLink,
            3 => _leadLink,
            _ => null,
        };
        if (link == null || !link.Target.HasValue) return;
        // The event is marked handled before Activate, so no other node also reacts to the same
        // Enter.
        GetViewport().SetInputAsHandled();
        link.Activate();
    }

    public override void _ExitTree()
    {
        // LedgerFace.ReleaseUnused runs deferred, after the tree exit has finished.
        Callable.From((System.Action)LedgerFace.ReleaseUnused).CallDeferred();
    }

    private void WantTeam(int teamId)
    {
        SetProcess(true);
        // SetProcess(true) comes first so a stopped _Process resumes. A team that is already
        // loaded, or no longer queued (for example, loading now), leaves the queue unchanged.
        if (_teamPages.ContainsKey(teamId) || !_teamQueue.Contains(teamId)) return;
        // The queue is rebuilt with the wanted team first and the others in their old order. For
        // example, [5,2,9] with team 9 becomes [9,5,2].
        var rest = _teamQueue.Where(x => x != teamId).ToList();
        _teamQueue.Clear();
        _teamQueue.Enqueue(teamId);
        foreach (int id in rest)
            _teamQueue.Enqueue(id);
    }

    private QualeNix.Models.Team T(int id) => _c.League.Team(id);

    /// <summary>
    /// An unknown id shows as "#" plus the id, so a player who left the league still gets a label.
    /// </summary>
    private string PName(int id) =>
        _c.League.Players.TryGetValue(id, out var p) ? p.FullName : $"#{id}";

    private string PPos(int id) =>
        _c.League.Players.TryGetValue(id, out var p)
            ? QualeNix.Models.PositionInfo.Abbr(p.Position)
            : "";

    /// <summary>
    /// Equipo con el que se muestra a un jugador: el de la fila si sigue en la liga; si no,
    /// su equipo actual, su equipo de uniforme o el último con el que jugó.
    /// </summary>
    private QualeNix.Models.Team Uniform(int playerId, int? rowTeam = null)
    {
        // The row's team is used only if it still exists in the league. For example, a row team
        // that has since been removed falls through to the player's own data.
        if (rowTeam is int row && _c.League.Teams.Any(t => t.Id == row))
            return T(row);
        if (_c.League.Players.TryGetValue(playerId, out var p))
        {
            // The current team counts only for Active or Cantera players whose team exists. Next
            // comes UniformTeamId, then the last team in the loaded span, and the user's team is
            // the last resort.
            if (p.Status is QualeNix.Models.PlayerStatus.Active or QualeNix.Models.PlayerStatus.Cantera
                && _c.League.Teams.Any(t => t.Id == p.TeamId)) return T(p.TeamId);
            if (p.UniformTeamId is int u) return T(u);
            if (_d != null && _d.Spans.TryGetValue(playerId, out var sp) && sp.Teams.Count > 0)
                return T(sp.Teams[^1]);
        }
        return _c.UserTeam;
    }

    /// <summary>Team con el que jugó un jugador en una temporada, null si no estuvo en plantilla.</summary>
    private int? SeasonTeam(int playerId, int season) =>
        _d != null && _d.SeasonTeam.TryGetValue((playerId, season), out var t) ? t : null;

    /// <summary>
    /// Any zone other than Occidental gives "Ori".
    /// </summary>
    private static string ZoneShort(QualeNix.Models.Zone z) =>
        z == QualeNix.Models.Zone.Occidental ? "Occ" : "Ori";

    /// <summary>
    /// Results not listed here show a dash.
    /// </summary>
    internal static string ResultWord(QualeNix.History.PlayoffResult r) => r switch
    {
        QualeNix.History.PlayoffResult.Champion => "CAMPEÓN",
        QualeNix.History.PlayoffResult.NationalFinal => "FINAL NAC.",
        QualeNix.History.PlayoffResult.ZoneFinal => "FINAL ZONA",
        QualeNix.History.PlayoffResult.Semifinal => "SEMIFINAL",
        _ => "—",
    };

    /// <summary>
    /// Round 1 is SEMI and round 2 is FINAL ZONA. Any other value, including 0 or 4, reads FINAL
    /// NAC.
    /// </summary>
    private static string RoundWord(int round) => round switch
    {
        1 => "SEMI",
        2 => "FINAL ZONA",
        _ => "FINAL NAC.",
    };
}
