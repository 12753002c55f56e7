using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using QualeNix.History;
using QualeNix.Season;

namespace Alnora.Game.Ui;

/// <summary>
/// Pila de fichas (jugador, técnico, equipo, anotación, premio, récord) sobre la pantalla
/// actual. Cada ficha es un AcceptDialog abierto por el Shell. Si se pincha un nombre dentro
/// de otra ficha, la nueva se abre encima.
///
/// El estado vive aquí, no en cada ficha. Se registra con Bind al entrar en cada pantalla
/// y se olvida con Unbind al salir. Así, tras un cambio de escena, no queda ninguna
/// referencia colgada.
///
/// Profundidad máxima: cinco. Con la pila llena, una ficha nueva sustituye a la de arriba.
/// </summary>
public static class CardOpen
{
    /// <summary>Número máximo de fichas apiladas.</summary>
    public const int MaxDepth = 5;

    static Alnora.Game.Screens.Shell? _shell;
    static Online.OnlineLeague? _online;
    static bool _suspended, _refreshQueued;

    /// <summary>Fichas abiertas, de la más antigua a la de arriba.</summary>
    static readonly List<Entry> Stack = new();

    /// <summary>Registra la pila sobre este shell; Unbind la suelta cuando cambia la pantalla.</summary>
    public static void Bind(Alnora.Game.Screens.Shell shell)
    {
        _shell = shell;

        // Bind always starts from an empty, unsuspended stack; entries from a previous screen are
        // dropped without closing their windows.
        Stack.Clear();
        _suspended = false;

        // Unsubscribe from the previous league before taking the new one, so OnLeagueChanged is
        // never attached twice.
        if (_online != null) _online.Changed -= OnLeagueChanged;
        _online = GameState.Online;
        if (_online != null) _online.Changed += OnLeagueChanged;

        // Team logos and the trophy image are queued here so cards opened later find them already
        // requested.
        foreach (QualeNix.Models.Team t in shell.Career.League.Teams)
        {
            Art.Request(Art.LogoPath(t.Abbr));
        }
        Art.Request("res://assets/trophies/ALNORA_trophy_cutout.png");
        Art.StartPending();
    }

    /// <summary>Suelta el enlace con la pantalla y con OnlineLeague.Changed.</summary>
    public static void Unbind(Alnora.Game.Screens.Shell shell)
    {
        // A late Unbind from a screen that is no longer bound must not wipe the stack of the
        // current one.
        if (!ReferenceEquals(_shell, shell)) return;
        if (_online != null) _online.Changed -= OnLeagueChanged;
        _online = null;
        _shell = null;
        Stack.Clear();
        _suspended = false;
    }

    /// <summary>Abre la ficha de un jugador.</summary>
    public static void Player(int playerId) => Open(CardRef.Player(playerId));
    /// <summary>Abre la ficha de un técnico.</summary>
    public static void Staff(int staffId) => Open(CardRef.Staff(staffId));
    /// <summary>Abre la ficha de un equipo.</summary>
    public static void Team(int teamId) => Open(CardRef.Team(teamId));
    /// <summary>Abre la anotación de un juego.</summary>
    public static void Game(int gameId) => Open(CardRef.Game(gameId));
    /// <summary>Abre la ficha de un premio.</summary>
    public static void Award(string awardName) => Open(CardRef.Award(awardName));
    /// <summary>Abre la ficha de un récord.</summary>
    public static void Record(string stat, bool pitching,
        RecordBoard board = RecordBoard.Career, int teamId = 0) =>
        Open(CardRef.Record(stat, pitching, board, teamId));

    /// <summary>Récord de juego (récord de temporada, racha).</summary>
    public static void GameRecord(GameStat stat, int teamId = 0) =>
        Open(CardRef.GameRecord(stat, teamId));

    /// <summary>Número de fichas abiertas.</summary>
    public static int Depth { get { Prune(); return Stack.Count; } }
    /// <summary>Referencia de la ficha de arriba, o null si no hay ninguna.</summary>
    public static CardRef? Top { get { Prune(); return Stack.Count > 0 ? Stack[^1].Ref : null; } }

    /// <summary>Copia de la pila para QaConsole, sin exponer la lista interna.</summary>
    internal static List<(CardRef Ref, AcceptDialog Window, Control Content)> QaStack()
    {
        Prune();
        return Stack.Select(e => (e.Ref, e.Window, e.Content)).ToList();
    }

    /// <summary>El contenido actual de la ficha de arriba.</summary>
    public static Control? TopContent
    {
        get { Prune(); return Stack.Count > 0 ? Stack[^1].Content : null; }
    }

    /// <summary>
    /// Todas las fichas se abren por aquí. Si la ficha ya está abierta, no se duplica:
    /// se cierran las que tiene encima y se devuelve la existente.
    ///
    /// Si no se puede construir la ficha (referencia obsoleta o sin datos), no se abre
    /// nada. Si hay un motivo, se avisa al usuario.
    /// </summary>
    public static AcceptDialog? Open(CardRef r)
    {
        // Without a live shell and a career there is nothing to build against, so nothing opens.
        if (_shell is not { } shell || !GodotObject.IsInstanceValid(shell) || GameState.Career is null) return null;
        Prune();
        // Opening a card while the stack is hidden shows the whole stack again first.
        if (_suspended) Suspend(false); // un clic en la pila manda sobre una pila "pausada"

        // Cards are matched by reference equality of CardRef, so opening the same player twice
        // brings the existing card forward and closes everything above it.
        int at = Stack.FindIndex(e => e.Ref == r);
        if (at >= 0)
        {
            CloseAbove(at);
            return Stack[at].Window;
        }

        var dlg = Make(shell, r, out string? why);
        if (dlg is null)
        {
            if (why != null) shell.Alert("Sin datos", why);
            return null;
        }

        // With five cards open the top one is closed first, so the new card replaces it and the
        // depth stays at five.
        if (Stack.Count >= MaxDepth) Close(Stack.Count - 1);

        // The title hint names the card underneath, which is where Esc returns to.
        var (title, size) = Frame(r);
        if (Stack.Count > 0) title += $"   ‹ Esc {BackTo(Stack[^1].Ref.Kind)}";

        // The new window is parented to the current top window, so it stacks above it.
        AcceptDialog win = shell.Popup(dlg, title, size, Stack.Count > 0 ? Stack[^1].Window : null);
        var e = new Entry { Ref = r, Window = win, Content = dlg, Career = GameState.Career };
        Stack.Add(e);
        // Any way the window leaves the tree removes its entry, even when closed by Godot rather
        // than through Close.
        win.TreeExiting += () => Stack.Remove(e);
        // El reenfoque se retrasa un tick, para que se vea a dónde ha ido el foco.
        win.FocusExited += () => Callable.From(() => Refocus(e)).CallDeferred();
        return win;
    }

    static void Refocus(Entry e)
    {
        // Only the top card reclaims focus, and never while the stack is hidden.
        if (_suspended || Stack.Count == 0 || Stack[^1] != e) return;
        AcceptDialog w = e.Window;
        if (!GodotObject.IsInstanceValid(w) || !w.Visible || w.IsQueuedForDeletion() || w.HasFocus()) return;
        foreach (Node n in w.GetChildren())
            if (n is Window child && child.Visible) return; // el foco vuelve a un hijo real: correcto, no estorbar
        w.GrabFocus();
    }

    /// <summary>
    /// Oculta o restaura toda la pila sin cerrarla, para que otras ventanas puedan
    /// mostrarse encima.
    /// </summary>
    public static void Suspend(bool on)
    {
        Prune();
        // Hiding an empty stack, or repeating the current state, changes nothing; an empty stack
        // is never left marked as suspended.
        if (on == _suspended || Stack.Count == 0)
        {
            if (Stack.Count == 0) _suspended = false;
            return;
        }
        _suspended = on;

        if (on)
        {
            // Windows are only hidden, not freed, so restoring brings back the same cards in the
            // same order.
            for (int i = Stack.Count - 1; i >= 0; i--) Stack[i].Window.Visible = false;
            return;
        }
        foreach (Entry e in Stack) e.Window.Visible = true;
        // After restoring, focus goes to the top card.
        Stack[^1].Window.GrabFocus();
    }

    /// <summary>Cierra toda la pila.</summary>
    public static void CloseAll()
    {
        Prune();
        _suspended = false;
        // Closing index 0 takes every card with it, because Close removes from i to the end.
        if (Stack.Count > 0) Close(0);
    }

    /// <summary>Cierra la ficha de arriba.</summary>
    public static void CloseTop()
    {
        Prune();
        if (Stack.Count > 0) Close(Stack.Count - 1);
    }

    /// <summary>
    /// Closes everything above index i and keeps i itself.
    /// </summary>
    static void CloseAbove(int i) { if (i + 1 < Stack.Count) Close(i + 1); }

    static void Close(int i)
    {
        Entry e = Stack[i];
        // Entries are removed from the list before the window is freed, so the TreeExiting handler
        // finds nothing left to remove.
        Stack.RemoveRange(i, Stack.Count - i);
        if (GodotObject.IsInstanceValid(e.Window))
        {
            // Only the window at i is hidden and freed here; the ones above it are children of it
            // and go with it.
            e.Window.Hide();
            e.Window.QueueFree();
        }
    }

    static void Prune()
    {
        // Goes backwards so RemoveAt does not shift entries still to be checked. Windows already
        // queued for deletion count as gone.
        for (int i = Stack.Count - 1; i >= 0; i--)
            if (!GodotObject.IsInstanceValid(Stack[i].Window) || Stack[i].Window.IsQueuedForDeletion())
                Stack.RemoveAt(i);
    }

    /// <summary>
    /// Construye la ficha del tipo que toque con el Shell y la carrera actuales.
    /// Si no se puede abrir, devuelve null y deja la razón en `why`, si la hay.
    /// </summary>
    static Control? Make(Alnora.Game.Screens.Shell shell, CardRef r, out string? why)
    {
        why = null;
        Career career = shell.Career;
        switch (r.Kind)
        {
            case CardKind.Player:
                // A missing player, staff member or team returns null without a reason, so Open
                // shows no alert.
                if (!career.League.Players.ContainsKey(r.Id)) return null;
                return new Alnora.Game.Screens.PlayerDialog(shell, r.Id);

            case CardKind.Staff:
                if (career.League.Staff?.Get(r.Id) is null) return null;
                return new Alnora.Game.Screens.StaffDialog(shell, r.Id);

            case CardKind.Team:
                if (!career.League.Teams.Any(t => t.Id == r.Id)) return null;
                return new Alnora.Game.Screens.TeamDialog(shell, r.Id);

            // Sin resultado guardado no hay anotación que mostrar.
            case CardKind.Game:
                var box = career.GetResult(r.Id);
                if (box is null) { why = "No hay anotación guardada para este juego."; return null; }
                return new Alnora.Game.Screens.BoxScoreView(shell, box);

            case CardKind.Award:
                // An empty key means there is no award or record to show.
                if (r.Key.Length == 0) return null;
                return new Alnora.Game.Screens.AwardDialog(shell, r.Key);

            case CardKind.Record:
                if (r.Key.Length == 0) return null;
                return new Alnora.Game.Screens.RecordDialog(shell, r);
        }
        return null;
    }

    static (string Title, Vector2I Size) Frame(CardRef r) => r.Kind switch
    {
        CardKind.Player => ("Ficha del jugador", new(1190, 840)),
        CardKind.Staff => ("Ficha del técnico", new(1100, 780)),
        CardKind.Team => ("Ficha del equipo", new(1190, 840)),
        CardKind.Game => ("Anotación", new(1120, 860)),
        CardKind.Award => ("Ficha del premio", new(920, 780)),
        _ => ("Récord", new(860, 760)),
    };

    /// <summary>Texto que dice a qué ficha se vuelve al cerrar la de encima.</summary>
    static string BackTo(CardKind k) => k switch
    {
        CardKind.Player => "vuelve a la ficha del jugador",
        CardKind.Staff => "vuelve a la ficha del técnico",
        CardKind.Team => "vuelve a la ficha del equipo",
        CardKind.Game => "vuelve a la anotación",
        CardKind.Award => "vuelve a la ficha del premio",
        _ => "vuelve al récord",
    };

    /// <summary>Lanza la reconstrucción de la pila sin esperar al temporizador (QaConsole).</summary>
    internal static void QaRefresh() => RefreshAll();

    /// <summary>
    /// Reconstruye cada ficha viva con la carrera actual. Las fichas que estén en pleno
    /// Swap se marcan y se rehacen al terminar. Si una ficha ya no se puede construir,
    /// se cierra desde ella hacia arriba.
    /// </summary>
    static void RefreshAll()
    {
        // Cleared first so a league change during the rebuild can queue another one.
        _refreshQueued = false;
        Alnora.Game.Screens.Shell? shell = _shell;
        if (shell is null || !GodotObject.IsInstanceValid(shell) || GameState.Career is null) return;
        Prune();
        // Se recorre por índice y se relee el recuento en cada paso. Si una ficha se cierra
        // durante el bucle, se llevan también las de encima y se para.
        for (int i = 0; i < Stack.Count; i++)
        {
            Entry e = Stack[i];
            // A card still swapping is only flagged; Done rebuilds it once the current swap ends.
            if (e.Swapping) e.Again = true; // en pleno Swap, se atiende al acabar
            else if (!Refresh(shell, e)) return;
        }
    }

    /// <summary>Entrada de la pila: la referencia, su AcceptDialog, el contenido actual y la carrera con la que se construyó.</summary>
    sealed class Entry
    {
        public CardRef Ref;
        public AcceptDialog Window = null!;
        public Control Content = null!;
        public Career Career = null!;
        /// <summary>Swapping: el contenido se está cambiando. Again: hay que rehacerlo otra vez al terminar.</summary>
        public bool Swapping, Again;
    }

    /// <summary>Handler de OnlineLeague.Changed. Si alguna ficha se construyó con otra carrera, programa una reconstrucción de la pila.</summary>
    static void OnLeagueChanged()
    {
        if (_shell is null || !GodotObject.IsInstanceValid(_shell) || !_shell.IsInsideTree() || _refreshQueued) return;
        Prune();
        if (Stack.Count == 0) return;
        // Nothing is rebuilt when every card was built with the current career.
        if (Stack.TrueForAll(e => e.Career == GameState.Career)) return;
        _refreshQueued = true;
        // The short timer bundles a burst of Changed events into one rebuild; processAlways keeps
        // it running while the tree is paused.
        _shell.GetTree().CreateTimer(0.05, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += RefreshAll;
    }

    /// <summary>Reconstruye una ficha. Si ya no se puede construir, la cierra junto con las de encima y devuelve false.</summary>
    static bool Refresh(Alnora.Game.Screens.Shell shell, Entry e)
    {
        Control? fresh = Make(shell, e.Ref, out _);
        if (fresh is null)
        {
            // El elemento ya no existe: se cierra la pila a partir de esta ficha.
            int i = Stack.IndexOf(e);
            if (i >= 0) Close(i);
            return false;
        }
        Swap(e, fresh);
        // Stamped only after a successful rebuild, so OnLeagueChanged can tell which cards are out
        // of date.
        e.Career = GameState.Career!;
        return true;
    }

    /// <summary>Intercambia el contenido de la AcceptDialog sin moverla: padre, título y tamaño se quedan. El contenido viejo se retira al acabar.</summary>
    static void Swap(Entry e, Control fresh)
    {
        AcceptDialog w = e.Window;
        Control? old = e.Content;

        var t0 = Stopwatch.GetTimestamp();

        // Only IStagedBuild content is built in stages; anything else is finished at once.
        var st = fresh is IStagedBuild ? new ScreenStage(fresh) : null;
        w.AddChild(fresh);
        // Index 0 puts the new content before the dialog's own children, where the old content
        // was.
        w.MoveChild(fresh, 0);
        e.Content = fresh;
        e.Swapping = true;

        void Done()
        {
            // The old content stays in place until the new one is ready, so the card never shows
            // up empty.
            if (GodotObject.IsInstanceValid(old))
            {
                w.RemoveChild(old);
                NodeReaper.Bury(old);
            }
            e.Swapping = false;
            // Llegó otro cambio a mitad del intercambio: se atiende al acabar.
            if (!e.Again) return;
            e.Again = false;
            Prune();
            // The card may have been closed, or the screen changed, while the swap was running.
            if (!Stack.Contains(e) || _shell is not { } s2
                || !GodotObject.IsInstanceValid(s2) || GameState.Career is null) return;
            Refresh(s2, e);
        }

        if (st != null)
        {
            ScreenStage.InPopup(w, fresh, st, t0, false, Done);
            return;
        }
        Done();
    }
}
