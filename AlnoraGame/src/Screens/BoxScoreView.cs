using System;
using System.Linq;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>Vista de marcador final integrable en el stage del juego: linescore, decisiones, líneas
/// de bateo/pitcheo. Lista para reutilizar en la pantalla «ver marcador completo» fuera del juego.
/// La construcción va por pasos con `yield` para repartir el coste en frames y no trabar el overlay.</summary>
public partial class BoxScoreView : VBoxContainer, IStagedBuild
{
    private readonly Shell _shell;
    private readonly GameResult _r;
    private bool _staged;

    public BoxScoreView(Shell shell, GameResult r)
    {
        _shell = shell;
        _r = r;
        AddThemeConstantOverride("separation", 10);
        CustomMinimumSize = new Vector2(1080, 780);
    }

    /// <summary>Ruta escalonada.</summary>
    public System.Collections.Generic.IEnumerator<bool> StagedSteps()
    {
        // Set before handing out the enumerator so that _Ready, which fires when the view enters
        // the tree, skips its own Build and the children are not added twice.
        _staged = true;
        return Build().GetEnumerator();
    }

    public override void _Ready()
    {
        if (_staged) return; // ya lo construye el overlay
        // A node re-entering the tree gets _Ready again; the flag keeps a second build from
        // duplicating every child.
        _staged = true;      // de vuelta al tree: no rehacer
        // Outside the overlay the steps are drained in one frame; the yielded values are ignored
        // and only the side effects of each step matter.
        foreach (bool _ in Build()) { /* fuera del overlay todo cabe en un bocado */ }
    }

    /// <summary>Construye en pasos: cada cartel, cada tabla y cada bloque aparecen cuando están listos.</summary>
    private System.Collections.Generic.IEnumerable<bool> Build()
    {
        var c = _shell.Career;
        var r = _r;
        var home = c.League.Team(r.Home.TeamId);
        var away = c.League.Team(r.Away.TeamId);

        string Short(int id) => c.League.Player(id).ShortName;

        // The inning count is shown only for extra innings, for example "FINAL · 11 ENT" when
        // Innings is 11; a regulation nine-inning game shows just "FINAL".
        string entry = (r.Phase == GamePhase.Playoff ? "POSTEMPORADA · " : "")
                       + "FINAL" + (r.Innings > 9 ? $" · {r.Innings} ENT" : "") + " · "
                       + Fmt.JornadaLong(r.Jornada, SeasonPhase.Regular).ToUpperInvariant();
        AddChild(new MatchupCard(away, home, entry, $"{away.Abbr} {r.Away.Runs} – {r.Home.Runs} {home.Abbr}",
                $"H {r.Away.Hits} – {r.Home.Hits} · E {r.Away.Errors} – {r.Home.Errors}", height: 120).LinkTeams());
        yield return true;
        AddChild(InboxScreen.LineScore(c, r));
        yield return true;

        // Decisiones
        var deci = UiKit.HBox(6);
        void Tag(string tag, int id)
        {
            // The separator goes only between tags, so one decision shows no dot and an empty row
            // stays empty when no pitcher ids are set.
            if (deci.GetChildCount() > 0) deci.AddChild(UiKit.Mono("   ·   ", 14, Palette.Red));
            deci.AddChild(UiKit.Mono(tag, 14, Palette.Red));
            deci.AddChild(CardLink.Name(Short(id), 14, CardRef.Player(id), Fonts.Mono, Palette.Red, false));
        }
        if (r.WinPitcherId is int w) Tag("G:", w);
        if (r.LossPitcherId is int loss) Tag("P:", loss);
        if (r.SavePitcherId is int sv) Tag("JS:", sv);
        AddChild(deci);

        // Líneas de box: tablas de bateo y pitcheo por equipo (los suplentes entran por sustitución).
        var boxRow = UiKit.Expand(UiKit.HBox(14));
        AddChild(boxRow);

        (Team, BoxTeam)[] boxes = { (away, r.Away), (home, r.Home) };
        for (int bi = 0; bi < boxes.Length; bi++)
        {
            var (team, box) = boxes[bi];
            var col = UiKit.Expand(UiKit.VBox(6));
            // The finally runs even when the consumer stops iterating between the batting and
            // pitching yields, so a column that was never added to boxRow still reaches
            // ScreenStage.BuryLoose.
            try
            {
                col.AddChild(CardLink.Wrap(UiKit.Heading(team.Province, 16), CardRef.Team(team.Id))
                    .With(x => x.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin));

                var bat = new DataTable
                {
                    Sortable = false,
                };
                bat.SetColumns(new DataTable.Column("Bateador", 140, false, true, true), new DataTable.Column("POS", 40, false, false, true),
                    new DataTable.Column("VB", 34), new DataTable.Column("C", 30), new DataTable.Column("H", 30), new DataTable.Column("CI", 30),
                    new DataTable.Column("BB", 32), new DataTable.Column("K", 30), new DataTable.Column("HR", 32), new DataTable.Column("E", 28));
                bat.SetRows(box.Batters.Select(b => new DataTable.Row(b.PlayerId)
                    .Add((b.SubFor != 0 ? "  · " : "") + Short(b.PlayerId)).Add(PositionInfo.Abbr(b.Position))
                    .Add(b.Line.AB).Add(b.Line.R).Add(b.Line.H).Add(b.Line.RBI).Add(b.Line.BB).Add(b.Line.SO).Add(b.Line.HR).Add(b.Line.E)).ToList());
                bat.RowActivated += _shell.OpenPlayer;
                bat.SetLink(0, id => CardRef.Player(id));
                col.AddChild(bat);
                yield return true; // tabla de bateo lista: turno para la de pitcheo

                var pit = new DataTable
                {
                    Sortable = false,
                    CustomMinimumSize = new Vector2(0, 150),
                };
                pit.SizeFlagsVertical = Control.SizeFlags.Fill;
                // The batting minimum height is set only once the pitching table exists, so the
                // first step already shows the batting table at its natural size.
                bat.CustomMinimumSize = new Vector2(0, 280);
                pit.SetColumns(new DataTable.Column("Lanzador", 140, false, true, true), new DataTable.Column("EL", 44),
                    new DataTable.Column("H", 30), new DataTable.Column("C", 30), new DataTable.Column("CL", 32),
                    new DataTable.Column("BB", 32), new DataTable.Column("K", 30), new DataTable.Column("HR", 32), new DataTable.Column("LZ", 38),
                    new DataTable.Column("DEC", 40, false, false, true));
                pit.SetRows(box.Pitchers.Select(p =>
                {
                    // W is checked before L and SV, so only one letter is shown even if a line
                    // carries more than one flag.
                    string dec = p.Line.W == 1 ? "G" : p.Line.L == 1 ? "P" : p.Line.SV == 1 ? "JS" : "";
                    return new DataTable.Row(p.PlayerId).Add(Short(p.PlayerId)).Add(p.Line.IPDisplay).Add(p.Line.H).Add(p.Line.R).Add(p.Line.ER)
                        .Add(p.Line.BB).Add(p.Line.SO).Add(p.Line.HR).Add(p.Line.Pitches).Add(dec);
                }).ToList());
                pit.RowActivated += _shell.OpenPlayer;
                pit.SetLink(0, id => CardRef.Player(id));
                col.AddChild(pit);

                boxRow.AddChild(col);
            }
            finally
            {
                ScreenStage.BuryLoose(col);
            }
            yield return true; // equipo listo: el de al lado puede pintar
        }
    }
}
