/*
 * Shows the record for one stat together with the top ten of its board, either the whole league or
 * one team. Build is an iterator that a staged builder can step through StagedSteps, or that
 * _Ready runs all at once. For career and season boards, Build starts CardData.Leaders on the
 * thread pool, and _Process polls that task and adds the rows once it finishes. For single-game
 * boards, Build reads CareerHistory.GameRecords directly and adds the rows itself. Every row that
 * opens a card is registered in _keys so that _Input can handle the keyboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Microsoft.Data.Sqlite;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Los <c>records</c> como un detalle de verdad: el récord de un stat — de un bate, de un
/// pitcher, de un juego, de un equipo — con los diez mejores de su tablero (toda la liga o
/// un equipo). Cada quien puede abrir la ficha que sí tiene, y cada juego abre su caja.
/// </summary>
public partial class RecordDialog : VBoxContainer, IStagedBuild
{
    private readonly Career _c;
    private readonly CardRef _r;
    private bool _staged;
    /// <summary>
    /// Stays null for game boards and when Leaders returns null because there is no history
    /// database; _Process clears it once the result has been consumed.
    /// </summary>
    private Task<List<(int Id, LeaderRow Row, bool Live)>> _load;
    private VBoxContainer _list;
    private Label _wait, _top;
    private readonly CardRows _keys = new();

    public RecordDialog(Shell shell, CardRef r)
    {
        _c = shell.Career;
        _r = r;
        AddThemeConstantOverride("separation", 10);
        CustomMinimumSize = new Vector2(820, 660);
        // Polling stays off until Build knows whether a load is pending; Build turns it on at the
        // end.
        SetProcess(false);
    }

    public System.Collections.Generic.IEnumerator<bool> StagedSteps()
    {
        // Set before building starts so that a later _Ready does not run Build a second time.
        _staged = true;
        return Build().GetEnumerator();
    }

    public override void _Ready()
    {
        if(_staged) return;
        _staged = true;
        foreach(var _ in Build()) { }
    }

    private bool IsGame => _r.Board == RecordBoard.Game;
    private string StatName => IsGame && Enum.TryParse<GameStat>(_r.Key, out var g)
        ? GameStats.Label(g) : HistoryScreen.StatName(_r.Key, _r.Pitching);

    private System.Collections.Generic.IEnumerable<bool> Build()
    {
        // A null result here makes the placeholder read "Sin base de datos." and leaves _Process
        // off.
        if(!IsGame) _load = CardData.Leaders(_c, _r);

        var card = FichaParts.Header(out var row);
        row.AddChild(FichaParts.PortraitBox(Art.Picture(Art.Trophy, 130)));
        var col = FichaParts.InfoColumn(row);
        col.AddChild(FichaParts.Title(StatName));
        string board = _r.Board switch
        {
            RecordBoard.Career => "DE POR VIDA",
            RecordBoard.Season => "EN UNA TEMPORADA",
            _ => "EN UN JUEGO",
        };
        // Id 0 stands for the whole league; a team id that matches no team prints an empty string.
        string where = _r.Id == 0
            ? "TODA LA LIGA"
            : _c.League.Teams.FirstOrDefault(t => t.Id == _r.Id)?.Province.ToUpperInvariant() ?? "";
        col.AddChild(UiKit.Mono($"{board} · {where} · SERIE REGULAR", 14, Palette.Red));
        // Only rate stats on the season board get this line, which states the per-season minimum.
        if(_r.Board == RecordBoard.Season && HistoryQueries.IsRate(_r.Key, _r.Pitching))
            col.AddChild(UiKit.Mono($"Mínimo {(_r.Pitching ? "72 IP" : "243 VB")} por temporada · " +
                "la temporada en curso, a su ritmo", 12, Palette.InkSoft));
        col.AddChild(UiKit.Spacer(), false);

        row.AddChild(FichaParts.InkBox("LA MARCA", "…", out _top));
        // The header goes into the tree first, and each yield hands control back to the caller
        // before the list card is built.
        foreach(var _ in ScreenStage.ThenAdd(this, card)) yield return true;

        _list = UiKit.VBox();
        // "Cargando…" shows while rows are still coming, whether from the game table or from the
        // task.
        _wait = UiKit.Mono(IsGame || _load != null ? "Cargando…" : "Sin base de datos.", 12);
        _list.AddChild(_wait);
        var scroll = UiKit.Scroll(_list);
        scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        var lb = FichaParts.Card("Los 10 mejores", scroll);
        lb.SizeFlagsVertical = SizeFlags.ExpandFill;
        AddChild(lb);
        AddChild(FichaParts.Keys("↑↓  elige · Enter  abre · Esc  cierra"));
        yield return true;

        // Un juego: la tabla sincrónica, de la partida; cada fila abre su juego.
        if(IsGame && Enum.TryParse<GameStat>(_r.Key, out var gs))
        {
            var rows = CareerHistory.GameRecords(_c, gs, _r.Id == 0 ? 0 : _r.Id);
            _wait.Visible = rows.Count == 0;
            _wait.Text = "Todavía no hay récords.";
            // At most ten rows are shown, even when GameRecords returns more.
            for(int i = 0; i < rows.Count && i < 10; i++)
            {
                var x = rows[i];
                string when = Ledger.Sn(x.Season) +
                              $" · {(x.Phase == GamePhase.Playoff ? "Postemp." : $"J{x.Jornada}")}";
                // Team stats pass player -1, so Line draws no face and names the club, and the
                // subline carries the score, for example "5-3 · " followed by the date.
                bool isTeam = GameStats.IsTeamStat(gs);
                _list.AddChild(Line(i + 1, isTeam ? -1 : x.PlayerId, x.TeamId, x.Value.ToString(),
                    isTeam ? $"{x.TeamRuns}-{x.OppRuns} · {when}" : when, CardRef.Game(x.GameId)));
                // The first row sets the mark shown in the header box.
                if(i == 0) _top.Text = x.Value.ToString();
                yield return true;
            }
            if(rows.Count == 0) _top.Text = "—";
        }
        // Polling is needed only when an async load is pending.
        SetProcess(_load != null);
    }

    private Control Line(int rank, int playerId, int teamId, string value, string sub,
        CardRef? open = null)
    {
        // A negative id marks a team row; a player id missing from the league also leaves p null.
        var p = playerId >= 0 && _c.League.Players.TryGetValue(playerId, out var pp) ? pp : null;
        // When teamId matches no team (async rows pass 0), the lookup falls back to the player's
        // UniformTeamId, then to TeamId.
        var t = _c.League.Teams.FirstOrDefault(x => x.Id == teamId)
            ?? (p != null ? _c.League.Teams.FirstOrDefault(x => x.Id == (p.UniformTeamId ?? p.TeamId)) : null);
        var who = p != null ? new CardRef?(CardRef.Player(p.Id)) : null;
        // An explicit target such as a game wins over the player card; a row with neither is not
        // registered for keys.
        var dest = open ?? who;
        var box = new PanelContainer
        {
            CustomMinimumSize = new Vector2(0, 46),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // The third argument is true for even ranks, for example 2 and 4.
        if(dest.HasValue) _keys.Add(box, dest.Value, rank % 2 == 0);
        var num = UiKit.Label(rank.ToString(), 17, rank == 1 ? Palette.Red : Palette.Ink,
            Fonts.Display, HorizontalAlignment.Left);
        num.CustomMinimumSize = new Vector2(34, 0);
        num.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var row = UiKit.HBox(8, num);
        if(playerId >= 0)
        {
            var face = new LedgerFace(32);
            // An unknown player gets a null team; a known player with no team falls back to the
            // user's team.
            face.Set(p != null ? t ?? _c.UserTeam : null, playerId);
            row.AddChild(CardLink.Wrap(face, who));
        }
        var who2 = CardLink.Name(p?.FullName ?? t?.Province ?? "—", 15,
            who ?? (t != null ? new CardRef?(CardRef.Team(t.Id)) : null));
        var detail = Ledger.Ell(UiKit.Label(sub, 11, Palette.InkSoft, Fonts.Mono), 20);
        // An empty subline, as on career boards, hides the detail label.
        detail.Visible = sub.Length > 0;
        var name = UiKit.Expand(UiKit.VBox(-3, who2, detail));
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(name);
        if(t != null) row.AddChild(new LogoCell(t.Abbr, 30, 44));
        var num2 = UiKit.Label(value, 20, Palette.Ink, Fonts.Display, HorizontalAlignment.Right);
        num2.CustomMinimumSize = new Vector2(90, 0);
        num2.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(num2);
        // Only rows that open a game get the trailing arrow link.
        if(open is { Kind: CardKind.Game })
            row.AddChild(CardLink.Wrap(UiKit.Label("›", 22, Palette.InkSoft,
                Fonts.Display, HorizontalAlignment.Left), open));
        box.AddChild(row);
        return box;
    }

    public override void _Process(double delta)
    {
        var task = _load;
        // In staged mode the list may not exist yet, so a finished task waits until Build has
        // created it.
        if(task == null || !task.IsCompleted || _list == null) return;
        // Cleared before the rows are added so they are added only once.
        _load = null;
        SetProcess(false);
        // On failure the error is logged and the placeholder and the mark show failure text
        // instead of rows.
        if(task.IsFaulted)
        {
            GD.PushError(task.Exception?.ToString());
            _wait.Text = "No se pudo leer la historia.";
            _top.Text = "—";
            return;
        }
        var rows = task.Result;
        _wait.Visible = rows.Count == 0;
        _wait.Text = "Todavía no hay récords.";
        // The header mark is taken from the first row the query returned.
        _top.Text = rows.Count == 0 ? "—" : rows[0].Row.Display;
        for(int i = 0; i < rows.Count; i++)
        {
            // Career rows carry season 0 and get no subline; season rows read, for example, the
            // season label followed by " · en curso" when that season is still open.
            var (season, r, live) = rows[i];
            // La fila no abre el juego — se reconstruye y no tiene GameId: abre al hombre —
            // pero aclara si el récord quedó en la temporada que aún no termina la regular,
            // "en curso" en vez de la temporada sin más.
            _list.AddChild(Line(i + 1, r.PlayerId, 0, r.Display,
                season > 0 ? live ? $"{Ledger.Sn(season)} · en curso" : Ledger.Sn(season) : ""));
        }
    }

    // Enter abre la carta del tablero: el juego, el hombre o el club.
    public override void _Input(InputEvent e)
    {
        // Only key presses count, and only while this dialog is visible and is the topmost card
        // content.
        if(!(e is InputEventKey { Pressed: true } key) || !IsVisibleInTree()
            || !ReferenceEquals(CardOpen.TopContent, this)) return;
        // The event is consumed only when _keys acted on it.
        if(_keys.Key(key)) GetViewport().SetInputAsHandled();
    }
}
