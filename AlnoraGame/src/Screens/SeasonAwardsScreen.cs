/*
 * Builds the honor roll for one season from its saved SeasonSummary: a champion band, the MVP
 * block beside up to three other major award cards, and a row of Bate de Plata cards by position.
 * Static openers check that a summary exists, pick a Mode, and pass a factory for this screen to
 * Shell.ShowExtra. The constructor lays everything out hidden or empty and hands Reveal to an
 * ArtGate; Reveal fills portraits and the trophy, then tweens the settled cards in. Continue, from
 * the bar button or Enter, first skips a running entrance and only then advances the offseason or
 * closes. A static ConfigFile stores, per league and user, the last season shown online, and QA
 * helpers drive and log the online offseason from comma-separated steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Online;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// El cuadro de honor: los premios de una temporada con la cara de cada ganador. Sale como
/// primer paso del receso y desde Historia, solo para leer.
public partial class SeasonAwardsScreen : VBoxContainer
{
    /// <summary>
    /// Name under which the screen is shown through Shell.ShowExtra.
    /// </summary>
    public const string ScreenName = "Resumen";
    private const string TrophyPath = "res://assets/trophies/ALNORA_trophy_cutout.png";

    private readonly Shell _shell;
    private readonly Mode _mode;
    private readonly VBoxContainer _root;
    /// Lo que entra deslizándose tras el revelado: las cartas de premio y la cabecera del
    /// Bate de Plata. Empieza con opacidad 0.
    private readonly List<Slide> _settle;
    /// <summary>
    /// Portrait slots made by MajorCard and BateCard, all filled together in Reveal.
    /// </summary>
    private readonly List<PortraitSlot> _slots;
    /// <summary>
    /// Trophy pictures created without a texture in ChampionBand; Reveal gives them the trophy and
    /// resizes their width.
    /// </summary>
    private readonly List<TextureRect> _late;
    /// El bloque del MVP; null si la temporada no tiene MVP.
    private MvpHonorCard _mvp;
    /// <summary>
    /// The one entrance tween; it is killed before being replaced, on skip, on Continue and when
    /// the screen leaves the tree.
    /// </summary>
    private Tween _tw;
    /// <summary>
    /// True from Reveal scheduling the entrance until the chained end callback or SkipEntrance;
    /// Continue reads it so the first Enter only finishes the animation.
    /// </summary>
    private bool _entering;

    /// <summary>
    /// Receso advances the offseason on continue, OnlineView closes the screen for a
    /// non-commissioner member, ReadOnly comes from History.
    /// </summary>
    private enum Mode { Receso, ReadOnly, OnlineView }

    /// <summary>
    /// True for both Receso and OnlineView, since both are shown as the offseason step.
    /// </summary>
    public bool IsRecesoStep => _mode != Mode.ReadOnly;

    /// Historia. Solo para leer: no hay paso que dar ni botón de receso, y Esc cierra.
    public static void Open(Shell shell, int season)
    {
        // This check matters because the constructor uses the summary without a null test.
        if (shell.Career.SeasonSummaryFor(season) == null)
        {
            shell.Alert("Sin datos", "No hay resumen guardado de esa temporada.");
            return;
        }
        shell.ShowExtra(ScreenName, s => new SeasonAwardsScreen(s, season, Mode.ReadOnly));
    }

    /// El primer paso del receso: los premios de la temporada que acaba de cerrar. Sin
    /// resumen guardado el receso sigue sin él.
    public static void OpenReceso(Shell shell)
    {
        // During the offseason the current SeasonNumber is the season that has just closed.
        int season = shell.Career.State.SeasonNumber;
        if (shell.Career.SeasonSummaryFor(season) == null)
        {
            shell.ContinueReceso();
            return;
        }
        var league = GameState.Online;
        // A null league (offline) and a commissioner both match the Receso branch; only an online
        // member who is not commissioner gets OnlineView.
        Mode mode = league is { Commissioner: false } ? Mode.OnlineView : Mode.Receso;
        shell.ShowExtra(ScreenName, s => new SeasonAwardsScreen(s, season, mode));
    }

    /// En línea: abre el cuadro de honor una sola vez por liga, usuario y temporada.
    public static bool MaybeShowOnline(Shell shell)
    {
        if (!DueOnline(shell)) return false;
        int season = shell.Career.State.SeasonNumber;
        // The key is written with the current season before opening, so DueOnline returns false
        // for this season from then on.
        string key = SeenKey();
        MarkSeen(key, season);
        OpenReceso(shell);
        return true;
    }

    /// Toca verlo si hay liga en línea, se está en el receso, aún no se ha visto esta
    /// temporada y hay resumen guardado.
    public static bool DueOnline(Shell shell)
    {
        Career career = shell.Career;
        if (GameState.Online == null || career.State.Phase != SeasonPhase.Offseason)
            return false;
        int season = career.State.SeasonNumber;
        // Seen gives 0 for an unknown key, so any positive season is due until marked; a stored 3
        // with season 4 makes it due again.
        return Seen(SeenKey()) < season && career.SeasonSummaryFor(season) != null;
    }

    /// <summary>
    /// Requires GameState.Online to be non-null; with no session the user part interpolates as an
    /// empty string.
    /// </summary>
    private static string SeenKey() =>
        $"{GameState.Online.Id}-{OnlineClient.Session?.UserId}";

    /// <summary>
    /// Same key as SeenKey() but for a league passed in, as QaPrint uses.
    /// </summary>
    private static string SeenKey(OnlineLeague l) =>
        $"{l.Id}-{OnlineClient.Session?.UserId}";

    private const string SeenPath = "user://online/premios_seen.cfg";
    /// <summary>
    /// Static cache shared by every instance and by the static checks; it stays loaded after the
    /// first read.
    /// </summary>
    private static ConfigFile _seen;

    private static int Seen(string key)
    {
        // Loaded once; a missing file leaves the ConfigFile empty, so every key reads as 0.
        if (_seen == null) { _seen = new ConfigFile(); _seen.Load(SeenPath); }
        return (int)_seen.GetValue("seen", key, 0);
    }

    private static void MarkSeen(string key, int season)
    {
        // Reloads from disk before writing, so the saved file keeps the other keys it already had
        // and the cache is replaced by what is written.
        _seen = new ConfigFile();
        _seen.Load(SeenPath);
        _seen.SetValue("seen", key, season);
        // The folder is created before Save so the write has somewhere to go on first use.
        DirAccess.MakeDirRecursiveAbsolute("user://online");
        _seen.Save(SeenPath);
    }

    /// <summary>
    /// Builds the layout in order: title, champion band, major awards row, Bate de Plata header and
    /// row, then art requests and the gate that triggers Reveal.
    /// </summary>
    private SeasonAwardsScreen(Shell shell, int season, Mode mode)
    {
        _shell = shell;
        _mode = mode;
        Career c = shell.Career;
        // Not null here, as both openers return early when no summary is saved.
        SeasonSummary sum = c.SeasonSummaryFor(season);
        _root = UiKit.VBox(12);
        AddChild(_root);
        UiKit.Expand(_root);
        _root.AddChild(UiKit.HBox(14,
            UiKit.Title("Premios de la temporada"),
            UiKit.Mono($"{season} Serie Nacional · por fórmula, sin votación")));

        _settle = new List<Slide>();
        _slots = new List<PortraitSlot>();
        _late = new List<TextureRect>();

        // The band appears only when the summary names a champion; the runner-up is optional
        // inside it.
        if (sum.ChampionId is int championId)
            _root.AddChild(ChampionBand(c, championId, sum.RunnerUpId, FinalScore(c, season)));

        // El MVP con su bloque propio y, a la derecha, Mejor Lanzador, Novato y Relevista.
        // Se buscan por el nombre del premio: si falta alguno, la fila se queda sin él.
        var majors = UiKit.HBox(14);
        majors.CustomMinimumSize = new Vector2(0, 332);
        int me = shell.Career.State.UserTeamId;
        // Matched by exact award name; with no match there is no MVP block and _mvp stays null.
        AwardEntry mvpEntry = sum.Awards.FirstOrDefault(a => a.Name == "Jugador Más Valioso");
        if (mvpEntry != null)
        {
            int mvpPid = mvpEntry.PlayerId;
            // The click lambda captures the local mvpPid, not the entry.
            _mvp = new MvpHonorCard(c.League.Team(mvpEntry.TeamId), c.League.Player(mvpPid),
                mvpEntry.Detail, mvpEntry.TeamId == me, () => _shell.OpenPlayer(mvpPid));
            _mvp.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _mvp.SizeFlagsStretchRatio = 2f;
            majors.AddChild(_mvp);
            // The laurel images are requested only when the MVP block exists.
            Art.Request("res://assets/premios/laurel.png");
            Art.Request("res://assets/premios/laurel_order.png");
        }
        foreach (string name in new[] { "Mejor Lanzador", "Novato del Año", "Relevista del Año" })
        {
            AwardEntry e = sum.Awards.FirstOrDefault(a => a.Name == name);
            // Settle makes each card start transparent; the order of Settle calls sets each card's
            // delay index, so these major cards take the first indices, as the MVP block is not in
            // _settle.
            if (e != null) majors.AddChild(Settle(MajorCard(c, e, e.TeamId == me)));
        }
        _root.AddChild(majors);

        // Los Bates de Plata, en fila por puesto; los jardineros son tres.
        var bateros = sum.Awards.Where(a => a.Name.StartsWith("Bate de Plata · ", StringComparison.Ordinal)).ToList();
        if (bateros.Count > 0)
        {
            var hdr = UiKit.HBox(10,
                UiKit.Label("BATE DE PLATA", 20, Palette.Ink, Fonts.Display),
                UiKit.Mono("el mejor OPS en cada puesto · 3 jardineros", 12));
            // The header is settled after the major cards, so it takes the next delay index.
            _root.AddChild(Settle(hdr));
            var row = UiKit.HBox(10);
            // Cards follow the order of BateDePlata.Spots rather than summary order, and an entry
            // whose name matches no spot is not shown; outfield can yield several cards.
            foreach (Spot spot in BateDePlata.Spots)
                foreach (AwardEntry e in bateros.Where(b => b.Name == AwardNames.Bate(spot)))
                    row.AddChild(Settle(BateCard(c, e, spot, e.TeamId == me)));
            _root.AddChild(row);
        }

        // El trofeo y el escudo del campeón se piden ya; se pintan al revelar.
        Art.Request(TrophyPath);
        // Requested now so the emblem can be ready by the time Reveal runs.
        if (sum.ChampionId is int champId) Art.Request(Art.LogoPath(c.League.Team(champId).Abbr));

        // Reveal is not called here; the ArtGate is given it together with 1.5.
        AddChild(new ArtGate(Reveal, 1.5));
    }

    /// <summary>
    /// Wraps a control in a transparent Slide and records it; its position in _settle is the index
    /// StartEntrance uses for its delay.
    /// </summary>
    private Slide Settle(Control c)
    {
        var s = new Slide(c) { Modulate = new Color(1, 1, 1, 0) };
        _settle.Add(s);
        return s;
    }

    /// <summary>
    /// For the current season a finished round-3 series in the live state wins; otherwise pending
    /// history rows are tried, then the history database. The larger win count goes first: HighWins
    /// 2 and LowWins 4 give "4-2". Returns null when nothing is found.
    /// </summary>
    private static string FinalScore(Career c, int season)
    {
        if (season == c.State.SeasonNumber)
        {
            PlayoffSeries live = c.State.Series.FirstOrDefault(s => s.Round == 3 && s.Done);
            if (live != null)
                return $"{Math.Max(live.HighWins, live.LowWins)}-{Math.Min(live.HighWins, live.LowWins)}";
        }
        SeriesRow row = c.History.PendingSeries.FirstOrDefault(s => s.Season == season && s.Round == 3)
            ?? CareerHistory.HistoryDb(c)?.SeasonSeries(season).FirstOrDefault(s => s.Round == 3);
        if (row != null)
            return $"{Math.Max(row.HighWins, row.LowWins)}-{Math.Min(row.HighWins, row.LowWins)}";
        return null;
    }

    /// <summary>
    /// Builds the champion band: team emblem, the "Campeón" label with the final score, the
    /// optional runner-up logo, and a reserved trophy spot.
    /// </summary>
    private Control ChampionBand(Career c, int champId, int? runnerUpId, string score)
    {
        Team champ = c.League.Team(champId);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(0, 92) };
        var box = ThemeFactory.Box(Palette.Card, Palette.Ink, 0, 0, 0, 0, 0);
        box.BorderWidthTop = 4;
        box.BorderWidthBottom = 4;
        panel.AddThemeStyleboxOverride("panel", box);
        var row = UiKit.HBox();
        panel.AddChild(row);
        // El escudo a 74 de alto; el ancho sigue la proporción del emblema.
        float bandH = 74;
        float bandW = bandH;
        // Without a loaded logo the emblem stays square at 74; a 200 by 100 logo gives ceil(74 ×
        // 200 / 100) = 148.
        if (Art.Logo(champ.Abbr) is { } logo)
            bandW = MathF.Ceiling(bandH * logo.GetWidth() / logo.GetHeight());
        var emblem = new PanelContainer();
        emblem.AddThemeStyleboxOverride("panel",
            ThemeFactory.BoxCached(Art.Bleed(champ), null, 0, 0, 22, 0, 0));
        emblem.AddChild(CardLink.Wrap(PremiosUi.LogoFit(champ.Abbr, bandW, bandH),
            CardRef.Team(champ.Id)));
        row.AddChild(emblem);
        var mid = UiKit.HBox(22);
        var lbl = UiKit.VBox(-4);
        lbl.AddChild(PremiosUi.Lab("Campeón"));
        // A null score leaves the title without numbers.
        lbl.AddChild(UiKit.Label(score != null ? $"FINAL NACIONAL {score}" : "FINAL NACIONAL",
            40, Palette.Ink, Fonts.Display));
        lbl.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        mid.AddChild(lbl);
        if (runnerUpId is int runnerUpId2)
        {
            Team ru = c.League.Team(runnerUpId2);
            mid.AddChild(UiKit.HBox(10,
                UiKit.Mono("ante", 12),
                CardLink.Wrap(PremiosUi.LogoFit(ru.Abbr, 56, 50), CardRef.Team(ru.Id))));
        }
        mid.AddChild(UiKit.Spacer());
        // El trofeo a la derecha de la banda; el hueco se reserva y la imagen llega al revelar.
        var trophy = Art.Picture(null, 78, 39);
        trophy.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        _late.Add(trophy);
        mid.AddChild(trophy);
        var wrap = new MarginContainer();
        wrap.AddThemeConstantOverride("margin_left", 24);
        wrap.AddThemeConstantOverride("margin_right", 24);
        wrap.AddChild(mid);
        row.AddChild(UiKit.Expand(wrap, true, false));
        return panel;
    }

    // Los premios propios van sobre el fondo resaltado; el segundo estilo, con borde rojo,
    // es el de pasar por encima.
    private static (StyleBoxFlat n, StyleBoxFlat s) CardStyles(bool mine, int shadow = 3)
    {
        var bg = mine ? Palette.Highlight : Palette.Card;
        return (ThemeFactory.BoxCached(bg, Palette.Ink, 2, 6, 2, 2, shadow),
                ThemeFactory.BoxCached(bg, Palette.Red, 3, 6, 2, 2, shadow));
    }

    /// <summary>
    /// Makes a large clickable card that opens the player; inner containers ignore the mouse so
    /// clicks outside the links reach the card.
    /// </summary>
    private EntryRow MajorCard(Career c, AwardEntry a, bool mine)
    {
        var (normal, hover) = CardStyles(mine);
        int pid = a.PlayerId;
        var card = new EntryRow(normal, hover, () => _shell.OpenPlayer(pid))
        {
            ClipContents = true, SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        Team team = c.League.Team(a.TeamId);
        Player pl = c.League.Player(pid);
        var inner = UiKit.VBox();
        inner.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Insignia · escudo del equipo: el premio y el club de la tarjeta al mismo tiempo.
        var crest = UiKit.HBox(8,
            new CardLink(PremiosUi.Ell(PremiosUi.Lab(a.Name)), CardRef.Award(a.Name)),
            CardLink.Wrap(PremiosUi.LogoFit(team.Abbr, 34, 24), CardRef.Team(team.Id)));
        crest.CustomMinimumSize = new Vector2(0, 30);
        inner.AddChild(Pad(crest, l: 12, t: 0, r: 8, b: 0));
        // The portrait stays empty until Reveal calls Fill.
        var face = new PortraitSlot(team, pid, false, 200, null)
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _slots.Add(face);
        inner.AddChild(face);
        inner.AddChild(UiKit.Rule());
        var labs = UiKit.VBox(-2,
            PremiosUi.Ell(UiKit.Label(pl.FullName, 22, Palette.Ink, Fonts.Display)),
            PremiosUi.Ell(UiKit.Mono(a.Detail.Replace(", ", " · "), 12)));
        labs.CustomMinimumSize = new Vector2(0, 54);
        inner.AddChild(Pad(labs, l: 12, t: 5, r: 12, b: 0));
        card.AddChild(inner);
        return card;
    }

    // Los Bates de Plata van en pequeño: el puesto arriba, la cara en cuadrado y, debajo, el
    // apellido con el escudo y la línea del premio.
    private EntryRow BateCard(Career c, AwardEntry a, Spot spot, bool mine)
    {
        var (normal, hover) = CardStyles(mine, shadow: 0);
        int pid = a.PlayerId;
        var card = new EntryRow(normal, hover, () => _shell.OpenPlayer(pid))
        {
            ClipContents = true, SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        card.CustomMinimumSize = new Vector2(100, 0);
        Team team = c.League.Team(a.TeamId);
        Player pl = c.League.Player(pid);
        var inner = UiKit.VBox();
        inner.MouseFilter = Control.MouseFilterEnum.Ignore;
        // Only outfield cards get the silver strip on top.
        if (spot == Spot.OF)
            inner.AddChild(new ColorRect { Color = PremiosUi.SilverEdge,
                CustomMinimumSize = new Vector2(0, 4), MouseFilter = Control.MouseFilterEnum.Ignore });
        string pos = spot switch { Spot.OF => "Jardinero", Spot.DH => "Designado", _ => AwardNames.SpotName(spot) };
        inner.AddChild(Pad(
            new CardLink(PremiosUi.Ell(PremiosUi.Lab(pos, 12)), CardRef.Award(a.Name)),
            l: 8, t: 3, r: 8, b: 0));
        var face = new PortraitSlot(team, pid, true, 86, 90)
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _slots.Add(face);
        inner.AddChild(face);
        inner.AddChild(UiKit.Rule());
        // Apellido · escudo: el escudo en la esquina del apellido, sin su renglón.
        var detail = a.Detail.Split(", ");
        string stats = detail.Length >= 2 ? detail[1] : a.Detail;
        string num = detail.Length >= 3 ? $"{detail[2]} · {detail[0]}" : detail.Length == 1 ? "" : detail[0];
        var labs = UiKit.VBox(-1,
            UiKit.HBox(4, PremiosUi.Ell(UiKit.Label(pl.LastName.ToUpperInvariant(), 14, Palette.Ink, Fonts.Display)),
                CardLink.Wrap(PremiosUi.LogoFit(team.Abbr, 24, 18), CardRef.Team(team.Id))),
            PremiosUi.Ell(UiKit.Label(stats, 12, Palette.Ink, Fonts.MonoSemi)));
        if (num != "") labs.AddChild(PremiosUi.Ell(UiKit.Mono(num, 10)));
        labs.MouseFilter = Control.MouseFilterEnum.Ignore;
        inner.AddChild(Pad(labs, l: 8, t: 4, r: 8, b: 6));
        card.AddChild(inner);
        return card;
    }

    /// <summary>
    /// Wraps a control in margins that ignore the mouse, so clicks pass through to the card.
    /// </summary>
    private static Control Pad(Control c, int l, int t, int r, int b)
    {
        var m = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        m.AddThemeConstantOverride("margin_left", l);
        m.AddThemeConstantOverride("margin_top", t);
        m.AddThemeConstantOverride("margin_right", r);
        m.AddThemeConstantOverride("margin_bottom", b);
        m.AddChild(c);
        return m;
    }

    /// QA: "--resumen-at <segundos>" congela la entrada en ese instante para capturarla.
    /// Se lee una sola vez.
    private static readonly double? QaAt = QaArg();

    private static double? QaArg()
    {
        string[] args = OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(args, "--resumen-at");
        // Null when the flag is missing, has no value after it or the value is not an
        // invariant-culture number; "--resumen-at 1.2" gives 1.2.
        if (i < 0 || i + 1 >= args.Length ||
            !double.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double at))
            return null;
        return at;
    }

    /// <summary>
    /// Fills every portrait and the MVP block, sets the trophy if it loaded, then either shows the
    /// final state at once or schedules the entrance.
    /// </summary>
    private void Reveal()
    {
        foreach (var s in _slots) s.Fill();
        _mvp?.Fill();
        // Needs both the load check and a trophy texture; otherwise the reserved spots stay empty.
        if (Art.IsLoaded(TrophyPath) && Art.Trophy is { } trophy)
            foreach (var t in _late)
            {
                // Se queda el alto reservado; el ancho sigue la proporción del trofeo.
                t.Texture = trophy;
                // A reserved height of 39 with a 300 by 150 trophy gives round(39 × 2) = 78 wide.
                t.CustomMinimumSize = new Vector2(MathF.Round(t.CustomMinimumSize.Y * trophy.GetWidth() / trophy.GetHeight()),
                    t.CustomMinimumSize.Y);
            }
        // With reduced motion the cards appear at once and _entering is never set.
        if (Settings.ReducedMotion) { SkipEntrance(); return; }
        _entering = true;
        _tw?.Kill();
        _tw = CreateTween();
        // A 0.05 second pause before StartEntrance runs.
        _tw.TweenInterval(0.05);
        _tw.TweenCallback(Callable.From(StartEntrance));
    }

    /// <summary>
    /// Starts the MVP entrance, then fades and slides every settled card in on one parallel tween
    /// with staggered delays.
    /// </summary>
    private void StartEntrance()
    {
        _mvp?.Enter();
        // Con el bloque del MVP, las demás cartas esperan a que termine su entrada.
        double laterStart = _mvp != null ? 1.65 : 0;
        // Parallel, so every tweener starts together and only its own delay staggers it.
        _tw = CreateTween().SetParallel();
        for (int i = 0; i < _settle.Count; i++)
        {
            var s = _settle[i];
            s.Offset = new Vector2(0, -10);
            // Indices 0 to 2 wait 0, 0.08 and 0.16; from index 3 it is 0.26 plus 0.04 each, so
            // index 5 waits 0.34, plus 1.65 when the MVP block exists.
            double delay = laterStart + (i < 3 ? i * 0.08 : 0.26 + (i - 3) * 0.04);
            _tw.TweenProperty(s, "modulate:a", 1.0, 0.42).SetDelay(delay)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            _tw.TweenMethod(Callable.From<float>(s.SetOffsetY), -10f, 0f, 0.42).SetDelay(delay)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }
        // Chain puts this callback after all the parallel tweeners, so _entering clears only when
        // every card has arrived.
        _tw.Chain().TweenCallback(Callable.From(() => _entering = false));
        if (QaAt is double qa)
        {
            // Pauses and steps the tween straight to the QA time, and seeks the MVP block to
            // match, freezing the frame for a capture.
            _tw.Pause();
            _tw.CustomStep(qa);
            _mvp?.Seek(qa);
        }
    }

    /// <summary>
    /// Kills the tween and puts every card in its final state: opaque, no offset, MVP skipped.
    /// </summary>
    private void SkipEntrance()
    {
        _tw?.Kill();
        _tw = null;
        _entering = false;
        foreach (var s in _settle)
        {
            s.Modulate = Colors.White;
            s.Offset = Vector2.Zero;
        }
        _mvp?.Skip();
    }

    /// <summary>
    /// Stops the tween so it does not keep running after the screen leaves the tree.
    /// </summary>
    public override void _ExitTree() => _tw?.Kill();

    /// <summary>
    /// Fills the bottom bar with a hint and a primary button whose text depends on the mode; the
    /// button calls Continue.
    /// </summary>
    public void FillSimBar(HBoxContainer bar)
    {
        string hint;
        string action;
        switch (_mode)
        {
            case Mode.Receso:
                hint = "Primer paso del receso · lo puedes volver a abrir desde Historia";
                action = "Continuar al receso ›";
                break;
            case Mode.OnlineView:
                hint = "El comisionado procesa el receso · lo puedes volver a abrir desde Historia";
                action = "Continuar ›";
                break;
            default:
                hint = "Cuadro de honor de la temporada";
                action = "Cerrar";
                break;
        }
        bar.AddChild(UiKit.Mono(hint));
        bar.AddChild(UiKit.Spacer());
        bar.AddChild(UiKit.Mono("Enter", 12));
        bar.AddChild(UiKit.PrimaryButton(action, Continue));
    }

    private void Continue()
    {
        // El enter del que acaba de entrar a la pantalla: que no se lleve los premios sin verse.
        if (_entering) { SkipEntrance(); return; }
        _tw?.Kill();
        // Only Receso advances the offseason; OnlineView and ReadOnly just close the screen.
        if (_mode == Mode.Receso)
            _shell.ContinueReceso();
        else
            _shell.CloseExtra();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Ignored while hidden, on key release and on auto-repeat echoes.
        if (!IsVisibleInTree() || e is not InputEventKey { Pressed: true, Echo: false } k) return;
        if (k.Keycode is Key.Enter or Key.KpEnter)
        {
            GetViewport().SetInputAsHandled();
            Continue();
        }
        else if (k.Keycode == Key.Escape && _mode != Mode.Receso)
        {
            GetViewport().SetInputAsHandled();
            _shell.CloseExtra();
        }
    }

    /// <summary>
    /// Every QA line carries this prefix so it can be found in the log.
    /// </summary>
    private static void P(string s) => GD.Print("QA premios: " + s);

    // Estado de la copia, de las carreras por los premios y de las noticias de PREMIOS.
    private static void QaPrint(string tag)
    {
        OnlineLeague league = GameState.Online;
        Career c = GameState.Career;
        Shell sh = QaShell();
        int me = c.State.UserTeamId;
        P($"{tag} · {c.League.Team(me).Abbr} v{league.Version} · {c.State.Phase} J{c.State.Jornada} · temporada {c.State.SeasonNumber} · " +
          $"pantalla {QaScreen(sh)} · visto {SeenKey(league)} = {Seen(SeenKey(league))}");
        AwardRaceState races = c.State.Races;
        if (races != null)
        {
            P($"{tag} · carreras temporada {races.Season} J{races.Jornada} final {races.Final}");
            foreach (AwardRace race in races.Races)
                P($"{tag} · carrera {race.Kind}: {string.Join(" ", race.Top.Select(e => $"{e.PlayerId}/{c.League.Team(e.TeamId).Abbr}"))}");
        }
        else
        {
            P(tag + " · carreras: ninguna");
        }
        var prem = c.State.News.Where(n => n.Category == "PREMIOS").ToList();
        var humans = c.Humans.ToHashSet();
        P($"{tag} · PREMIOS en la copia: {prem.Count} · visibles para mí: {prem.Count(n => n.VisibleTo(me))}");
        foreach (NewsItem item in prem)
        {
            string abbr = item.TeamId is int teamId ? c.League.Team(teamId).Abbr : "null";
            string[] lines = item.Body.Split('\n');
            // Counts body lines whose three characters after the first '(' equal the item's team
            // abbreviation, needing at least four characters after it: "X (ABC) ..." counts for
            // ABC.
            int own = lines.Count(l =>
            {
                int u = l.IndexOf('(');
                return u >= 0 && l.Length >= u + 5 && l.Substring(u + 1, 3) == abbr;
            });
            // True when the item's team is among the human-controlled teams.
            bool human = item.TeamId is int ownerId && humans.Contains(ownerId);
            P($"{tag} · PREMIOS #{item.Id} J{item.Jornada} {item.Phase} equipo {abbr} humano {human} · líneas propias {own}/{lines.Length} · «{item.Title}»");
        }
    }

    // QA del receso en línea: pasos separados por comas — print, wait:segundos, shot:nombre,
    // until:Fase, untilj:N, untilsummary, untilnosummary, press:texto, procesar, enter,
    // receso, nav:pantalla, buzon.
    public static async Task QaOnline(string steps)
    {
        var league = GameState.Online;
        if (league == null) { P("no hay liga en línea"); return; }
        var tree = (SceneTree)Engine.GetMainLoop();
        // Logs each league reload; a new handler is added on every call.
        league.Changed += () =>
        {
            var c = GameState.Career;
            if (c != null)
                P($"recarga v{league.Version} · {c.State.Phase} J{c.State.Jornada} · " +
                  $"pantalla {QaScreen(QaShell())}");
        };

        async Task Frames(int count)
        {
            for (int i = 0; i < count; i++)
                await QaShell().ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }

        async Task QaEspera(Func<bool> ok, double maxS)
        {
            // Polls every 500 ms up to maxS × 2 times, about maxS seconds, then waits three frames
            // whether or not the condition held.
            for (int i = 0; i < maxS * 2 && !ok(); i++)
                await Task.Delay(500);
            await Frames(3);
        }

        // Screenshots go to a folder under the project path, turned into an OS path for System.IO.
        string outDir = ProjectSettings.GlobalizePath("res://build/premios-online");
        Directory.CreateDirectory(outDir);
        QaPrint("inicio");
        foreach (string step in steps.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splits at the first ':' only, so the argument may contain more colons.
            string[] p = step.Split(':', 2);
            // Looked up once per step; the waits look the shell up again as it may change.
            var sh = QaShell();
            switch (p[0])
            {
                case "print":
                    QaPrint("print");
                    break;
                case "wait":
                    await Task.Delay(TimeSpan.FromSeconds(double.Parse(p[1], CultureInfo.InvariantCulture)));
                    break;
                case "shot":
                    await QaEspera(() => QaShell() is not { Staging: true }, 10);
                    await Frames(10);
                    var img = tree.Root.GetTexture().GetImage();
                    // Images wider than 900 are scaled keeping their ratio: 1800 by 1000 becomes
                    // 900 by 500.
                    if (img.GetWidth() > 900)
                        img.Resize(900, (int)Math.Round(img.GetHeight() * 900.0 / img.GetWidth()),
                            Image.Interpolation.Lanczos);
                    string file = Path.Combine(outDir, p[1] + ".png");
                    img.SavePng(file);
                    P("foto " + file);
                    break;
                case "until":
                    // Enum.Parse throws on a phase name it does not know, ending the run.
                    var want = Enum.Parse<SeasonPhase>(p[1]);
                    await QaEspera(() => GameState.Career?.State.Phase == want, 600);
                    P($"until {p[1]}: fase {GameState.Career?.State.Phase} ({(GameState.Career?.State.Phase == want ? "llegó" : "no llegó")})");
                    break;
                case "untilj":
                    int j = int.Parse(p[1]);
                    await QaEspera(() => GameState.Career?.State.Jornada >= j, 600);
                    P($"untilj {j}: J{GameState.Career?.State.Jornada}");
                    break;
                case "untilsummary":
                    await QaEspera(() => QaShell()?.CurrentScreen is SeasonAwardsScreen, 600);
                    P("untilsummary: pantalla " + QaScreen(QaShell()));
                    break;
                case "untilnosummary":
                    await QaEspera(() => QaShell()?.CurrentScreen is not SeasonAwardsScreen, 120);
                    P("untilnosummary: pantalla " + QaScreen(QaShell()));
                    break;
                case "press":
                case "procesar":
                {
                    // "procesar" is "press" with a fixed button text.
                    string wanted = p[0] == "procesar" ? "Procesar receso" : p[1];
                    Button found = null;
                    if (sh != null)
                        foreach (var n in sh.FindChildren("*", "Button", true, false))
                            if (n is Button b && b.IsVisibleInTree() &&
                                b.Text.StartsWith(wanted, StringComparison.OrdinalIgnoreCase))
                            { found = b; break; }
                    if (found == null)
                    { P($"{step}: no hay botón «{wanted}» · pantalla {QaScreen(sh)}"); break; }
                    if (found.Disabled) { P($"{step}: «{found.Text}» está desactivado"); break; }
                    string pulsado = found.Text;
                    // Emits Pressed directly instead of simulating a mouse click.
                    found.EmitSignal(BaseButton.SignalName.Pressed);
                    await Frames(4);
                    P($"{step}: pulsado «{pulsado}» → pantalla {QaScreen(QaShell())}");
                    break;
                }
                case "enter":
                    // A press and a release one frame apart go through the input pipeline, so
                    // Enter reaches _UnhandledInput like a real key.
                    Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter,
                        PhysicalKeycode = Key.Enter, Pressed = true });
                    await Frames(1);
                    Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter,
                        PhysicalKeycode = Key.Enter, Pressed = false });
                    await Frames(4);
                    P("enter → pantalla " + QaScreen(QaShell()));
                    break;
                case "receso":
                    if (sh != null) SeasonAwardsScreen.OpenReceso(sh);
                    await QaEspera(() => QaShell() is not { Staging: true }, 10);
                    P("receso → pantalla " + QaScreen(QaShell()));
                    break;
                case "nav":
                    sh?.Navigate(p[1]);
                    await QaEspera(() => QaShell() is not { Staging: true }, 10);
                    P($"nav {p[1]} → pantalla {QaScreen(QaShell())}");
                    break;
                case "buzon":
                    // Las noticias de PREMIOS del propio equipo que se ven en el buzón.
                    sh?.Navigate("Buzón");
                    await QaEspera(() => QaShell() is not { Staging: true }, 10);
                    await Frames(5);
                    var cp = GameState.Career;
                    var textos = new HashSet<string>();
                    if (QaShell()?.CurrentScreen is { } buzonPantalla)
                        foreach (var nodo in buzonPantalla.FindChildren("*", "Label", true, false))
                            if (nodo is Label l) textos.Add(l.Text);
                    var prem = cp.State.News.Where(n => n.Category == "PREMIOS").ToList();
                    int me = cp.State.UserTeamId;
                    // Own news counts when its title appears among the inbox labels.
                    int propias = prem.Count(n => n.TeamId == me && textos.Contains(n.Title));
                    // Other teams' news counts only if its title shows and no own item has the
                    // same title, so shared titles are not reported.
                    var ajenas = prem.Where(n => n.TeamId != me && textos.Contains(n.Title)
                        && !prem.Any(m => m.TeamId == me && m.Title == n.Title)).ToList();
                    P($"buzon {cp.League.Team(me).Abbr}: pantalla {QaScreen(QaShell())} · PREMIOS míos en la lista {propias}/{prem.Count(n => n.TeamId == me)} · ajenos a la vista {ajenas.Count}"
                      + (ajenas.Count > 0 ? " · " + string.Join(" | ", ajenas.Select(n => $"#{n.Id} {n.Title}")) : ""));
                    break;
                default:
                    P("paso desconocido: " + step);
                    break;
            }
        }
        QaPrint("fin");
    }

    /// <summary>
    /// Returns the first Shell found in the tree that is inside it, or null when there is no scene
    /// tree.
    /// </summary>
    private static Shell QaShell()
    {
        if (Engine.GetMainLoop() is not SceneTree tree) return null;
        foreach (var n in tree.Root.FindChildren("*", "Control", true, false))
            if (n is Shell s && s.IsInsideTree()) return s;
        return null;
    }

    /// <summary>
    /// Names the current screen's type, adding the mode for this screen and the bar type for
    /// StaffStepScreen.
    /// </summary>
    private static string QaScreen(Shell sh)
    {
        var s = sh?.CurrentScreen;
        if (s == null) return "sin pantalla";
        string e = s.GetType().Name;
        if (s is SeasonAwardsScreen reader) e += $" (modo {reader._mode})";
        if (s is StaffStepScreen steps) e += steps.FillsSimBar ? " (paso del receso)" : " (barra normal)";
        return e;
    }
}
