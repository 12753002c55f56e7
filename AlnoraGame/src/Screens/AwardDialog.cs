/*
 * Builds a card for one award: a header with trophy, title and season chips, a card with the
 * current race standings for that award, and a scrolling list of past winners. Build is an
 * iterator that yields after each added piece. Either a stager pulls it step by step through
 * StagedSteps, or _Ready drains it at once, and _staged keeps it from running twice. The
 * past-winners list fills in later: _Process polls the summaries task each frame and turns itself
 * off once it has used the result. Rows for known players go into _keys, so arrow keys and Enter
 * in _Input move through them while this card is on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>Atajo de menú: el palmarés hecho ficha. Las carreras atrás, la noche elegida adelante.</summary>
public partial class AwardDialog : VBoxContainer, IStagedBuild
{
    private readonly Career _c;
    private readonly string _name;
    private bool _staged;
    /// <summary>
    /// Null when CardData.Summaries gave no task, which shows as "Sin base de datos.". It is also
    /// cleared once its result has been used.
    /// </summary>
    private System.Threading.Tasks.Task<List<QualeNix.Awards.SeasonSummary>>? _load;
    private VBoxContainer _winners = null!;
    private Label _wait = null!, _count = null!;
    private readonly CardRows _keys = new();

    public AwardDialog(Shell shell, string awardName)
    {
        _c = shell.Career;
        _name = awardName;
        AddThemeConstantOverride("separation", 10);
        CustomMinimumSize = new Vector2(880, 680);
        // Processing stays off until Build knows whether there is a task to poll.
        SetProcess(false);
    }

    public IEnumerator<bool> StagedSteps() { _staged = true; return Build().GetEnumerator(); }
    /// <summary>
    /// A stager that already took the steps has built the card, so only an unstaged card drains the
    /// whole enumerator here.
    /// </summary>
    public override void _Ready() { if (_staged) return; _staged = true; foreach (var _ in Build()) { } }

    private IEnumerable<bool> Build()
    {
        _load = CardData.Summaries(_c);
        var st = _c.State;
        // The prefix only changes the subtitle line below.
        bool plata = _name.StartsWith("Bate de Plata · ");
        // Race data counts only if it belongs to the current season; race data from an older
        // season gives null and the chip reads "Sin carrera".
        var race = st.Races is { } ar && ar.Season == st.SeasonNumber ? ar.Races.FirstOrDefault(r => r.Name == _name) : null;

        var head = FichaParts.Header(out var headLine);
        var trophy = Art.Picture(Art.Trophy, 150);
        headLine.AddChild(FichaParts.PortraitBox(trophy));
        var hc = FichaParts.InfoColumn(headLine);
        hc.AddChild(FichaParts.Title(_name));
        hc.AddChild(UiKit.Mono(plata ? "BATE DE PLATA · EL MEJOR BATEADOR DE SU POSICIÓN POR OPS" : "PREMIO POR FÓRMULA · SIN VOTO NI JURADO", 14, Palette.Red));
        var segs = UiKit.HBox(8);
        segs.AddChild(FichaParts.Chip("Temporada", Ledger.Sn(st.SeasonNumber), Palette.Ink));
        segs.AddChild(FichaParts.Chip("La carrera", race == null ? "Sin carrera" : st.Races!.Final ? "Final" : $"J{st.Races.Jornada}", Palette.Ink));
        hc.AddChild(UiKit.Spacer(false));
        hc.AddChild(segs);
        headLine.AddChild(FichaParts.InkBox("GANADORES", "…", out _count));
        foreach (var _ in ScreenStage.ThenAdd(this, head)) yield return true;

        var mid = UiKit.HBox(12);
        mid.SizeFlagsVertical = SizeFlags.ExpandFill;
        AddChild(mid);
        VBoxContainer raceList = UiKit.VBox();
        Control? raceCard = null;
        // The try spans the yields, so disposing the enumerator partway still runs the finally.
        try
        {
            if (race == null || race.Top.Count == 0)
                raceList.AddChild(FichaParts.Wrap(st.Phase == SeasonPhase.Preseason
                    ? "Las carreras arrancan en la J10." : "No hay carrera abierta ahora.", 14, Palette.InkSoft, Fonts.Body));
            else
            {
                foreach (var e in race.Top)
                {
                    // The leader's sub line shows pace and the others show their gap; entries
                    // flagged Winning get a red rank.
                    raceList.AddChild(EntryLine(e.PlayerId, e.TeamId, $"{e.Rank}", e.ScoreText,
                        e.Rank == 1 ? e.Pace : e.GapText, e.Winning));
                    yield return true;
                }
            }
            raceCard = FichaParts.Card("Carrera " + Ledger.Sn(st.SeasonNumber), raceList);
            raceCard.CustomMinimumSize = new Vector2(500, 0);
            raceCard.SizeFlagsVertical = SizeFlags.ExpandFill;
            foreach (var _ in ScreenStage.AddInPieces(mid, raceCard)) yield return true;
        }
        // Los paneles también guardan su contenido: el huérfano se entierra, no se filtra.
        finally { ScreenStage.BuryLoose(raceCard ?? raceList); }

        _winners = UiKit.VBox();
        _wait = UiKit.Mono(_load == null ? "Sin base de datos." : "Cargando…", 12);
        _winners.AddChild(_wait);
        var right = UiKit.Scroll(_winners);
        right.SizeFlagsVertical = SizeFlags.ExpandFill;
        var pal = FichaParts.Card("Palmarés", right);
        pal.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        pal.SizeFlagsVertical = SizeFlags.ExpandFill;
        mid.AddChild(pal);

        AddChild(FichaParts.Keys("↑↓  elige · Enter  abre su ficha · Esc  cierra"));
        // Start polling only when there is a task to wait for.
        SetProcess(_load != null);
    }

    /// <summary>Línea portable: si es jugador, fila con anclaje (en rojo si va delante en la carrera).</summary>
    private Control EntryLine(int playerId, int teamId, string lead, string value, string sub, bool hi)
    {
        var p = _c.League.Players.GetValueOrDefault(playerId);
        // An unknown team id falls back to the user's team, so the logo cell always has an
        // abbreviation.
        var t = _c.League.Teams.FirstOrDefault(x => x.Id == teamId) ?? _c.UserTeam;
        var card = CardRef.Player(playerId);
        var row = new PanelContainer { CustomMinimumSize = new Vector2(0, 46), MouseFilter = MouseFilterEnum.Ignore };
        // Only rows with a known player become keyboard targets; the flag is true for every second
        // registered row.
        if (p != null) _keys.Add(row, card, _keys.Count % 2 == 1);
        var leadLabel = UiKit.Label(lead, 15, hi ? Palette.Red : Palette.Ink, Fonts.Display, HorizontalAlignment.Left);
        // A rank such as "1" fits 24 px, while longer leads such as season labels get 52.
        leadLabel.CustomMinimumSize = new Vector2(lead.Length > 2 ? 52 : 24, 0);
        leadLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // La cara lleva su propio anclaje: clicarla abre lo mismo.
        var headCell = new LedgerFace(40, true);
        headCell.Set(p == null ? null : t, playerId);
        var body = UiKit.Expand(UiKit.VBox(-3,
            CardLink.Name(p?.FullName ?? "—", 15, p == null ? null : card, Fonts.BodyBold),
            Ledger.Ell(UiKit.Label(sub, 11, Palette.InkSoft, Fonts.Mono), 20)));
        body.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        var val = UiKit.Label(value, 14, Palette.Ink, Fonts.MonoSemi, HorizontalAlignment.Right);
        // Palmarés rows pass an empty value, so the value column collapses and is hidden.
        val.CustomMinimumSize = new Vector2(value.Length == 0 ? 0 : 92, 0);
        val.Visible = value.Length > 0;
        val.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(UiKit.HBox(8,
            leadLabel,
            CardLink.Wrap(headCell, p == null ? null : card),
            body, new LogoCell(t.Abbr, 30), val));
        return row;
    }

    public override void _Process(double delta)
    {
        // Waits until the task has finished and Build has created the winners list.
        if (_load is not { IsCompleted: true } load || _winners == null) return;
        // Cleared before the result is read, so a faulted or finished task is handled only once.
        _load = null;
        SetProcess(false);
        if (load.IsFaulted) { GD.PushError(load.Exception?.ToString()); _wait.Text = "No se pudo leer la historia."; _count.Text = "—"; return; }
        int n = 0;
        // Goes through every season's awards and keeps entries whose name exactly matches this
        // award, in the order the summaries give.
        foreach (var s in load.Result)
            foreach (var e in s.Awards)
                if (e.Name == _name)
                {
                    _winners.AddChild(EntryLine(e.PlayerId, e.TeamId, Ledger.Sn(s.Season), "", e.Detail, false));
                    n++;
                }
        _count.Text = n.ToString();
        // The wait label now serves as the empty-list message and stays visible only when there
        // are no winners.
        _wait.Visible = n == 0;
        _wait.Text = "Todavía nadie lo ha ganado.";
    }

    public override void _Input(InputEvent e)
    {
        // Reacts only to key presses while this card is visible and is the top card content.
        if (e is not InputEventKey { Pressed: true } ke || !IsVisibleInTree()
            || CardOpen.TopContent != this) return;
        // The event is marked handled only when _keys used the key, so other keys pass through.
        if (_keys.Key(ke)) GetViewport().SetInputAsHandled();
    }
}
