/*
 * Builds the Hall of Fame class card, shown as an extra screen on the Shell, plus a diagnostic run
 * that steps through the offseason screens and saves screenshots. Open confirms the class has
 * members before asking the shell to build the card. The constructor sorts members by score and
 * reads the vote data from the history database, or else from the pending classes. It then lays
 * out the plaques, the near misses and the class line. The continue button closes the extra
 * screen. QaReceso presses buttons found by BuscarBoton's prefix search and waits two seconds
 * after each press.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>
/// Tarjeta de una clase del Salón de la Fama: los nuevos miembros con su placa
/// y los que se quedaron cerca de la línea.
/// </summary>
public partial class HallOfFameClassCard : VBoxContainer
{
    public const string ScreenName = "Salón de la Fama";

    private readonly Shell _shell;
    private readonly Button _go;

    /// <summary>Abre la tarjeta con los miembros de una clase, o nada si no hay ninguno.</summary>
    public static bool Open(Shell shell, Career career, int classSeason)
    {
        // The class is queried again in the constructor; returning false lets the caller skip the
        // screen when nobody was inducted.
        if (CareerHistory.HallOfFameClass(career, classSeason).Count == 0)
            return false;
        shell.ShowExtra(ScreenName, s => new HallOfFameClassCard(s, career, classSeason));
        return true;
    }

    private HallOfFameClassCard(Shell shell, Career c, int classSeason)
    {
        _shell = shell;
        AddThemeConstantOverride("separation", 12);
        var members = CareerHistory.HallOfFameClass(c, classSeason)
            .OrderByDescending(e => e.Score).ToList();
        HistoryQueries? q = CareerHistory.HistoryDb(c);
        // Prefers the first vote row from the history database; when there is no database or no
        // row, falls back to the pending class with the same season. A null v hides the ballot
        // count and the near misses, and the line falls back to 300.
        HallOfFameClassInfo? v = q?.HallOfFameVotes(classSeason).FirstOrDefault()
                                  ?? c.History.PendingHallOfFameClasses.FirstOrDefault(info => info.ClassSeason == classSeason);

        AddChild(UiKit.HBox(14,
            UiKit.Title($"Salón de la Fama · Clase {classSeason} SN", 34),
            UiKit.Mono(
                $"{members.Count} NUEVO{(members.Count == 1 ? "" : "S")} MIEMBRO{(members.Count == 1 ? "" : "S")}"
                + (v != null ? $" · {v.Ballots} EN LA PAPELETA" : ""))));

        int n = members.Count;
        // Sizes shrink as members grow: up to three members get 240 faces and 32-point names,
        // exactly four get 200, and five or more get 170 with 26-point names.
        float face = n <= 3 ? 240f : n == 4 ? 200f : 170f;
        int nameSize = n <= 3 ? 32 : 26;
        // At least three columns, so one or two cards keep a three-card width; above three, every
        // member still fits one row.
        var cards = new GridContainer { Columns = Math.Max(3, n) };
        cards.AddThemeConstantOverride("h_separation", 16);
        cards.SizeFlagsVertical = SizeFlags.ExpandFill;
        foreach (HallOfFameEntry m in members)
        {
            HallOfFamePlaque p = m.Plaque;
            c.League.Players.TryGetValue(m.PlayerId, out Player? pl);
            // Team order: the plaque's uniform team, then the player's current one, then the first
            // plaque team, and finally the user's team when the plaque lists no teams.
            int team = p.UniformTeamId ?? pl?.UniformTeamId
                ?? (p.Teams.Count > 0 ? p.Teams[0].TeamId : c.State.UserTeamId);

            var face2 = new LedgerFace(face, bust: false) { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
            face2.Set(c.League.Team(team), m.PlayerId);
            CardRef? r = CardRef.PlayerIf(m.PlayerId);
            var stack = UiKit.VBox(0, CardLink.Wrap(face2, r), UiKit.Rule(3));
            var logos = UiKit.HBox(6);
            // Only the first six plaque teams get a logo.
            foreach (PlaqueTeam t in p.Teams.Take(6))
                logos.AddChild(Ledger.TeamLogo(c.League.Team(t.TeamId).Abbr, 30, 30, 1));
            // A rank is looked up only with a history database; without one, the line below shows
            // the season count instead.
            StatRank? rank = q == null ? null : HistoryScreen.BestOf(q.SavedRanks(m.PlayerId));
            var claim = UiKit.HBox(6,
                UiKit.Label(Plaque.Signed(p.CareerValue), 20, Palette.Red, Fonts.Display),
                UiKit.Label("carreras sobre el promedio", 15, Palette.Ink, Fonts.BodySemi));
            claim.CustomMinimumSize = new Vector2(0, 28);
            var body = UiKit.VBox(6,
                stack,
                new CardLink(Ledger.Ell(UiKit.Label((pl?.FullName ?? p.Name).ToUpperInvariant(),
                    nameSize, Palette.Ink, Fonts.Display), 20), r),
                UiKit.Label($"{PositionInfo.Abbr(p.Position)} · {Plaque.SpanOf(p)}",
                    13, Palette.Red, Fonts.MonoSemi),
                logos,
                PlaqueLine(Plaque.NumbersLine(p)),
                PlaqueLine(Plaque.AwardsLine(p)),
                PlaqueLine(rank != null ? Plaque.RankLine(rank) : $"{p.Seasons} temporadas en la Serie Nacional"),
                claim);
            // Highlights the card when the member ever played for the user's team.
            bool plays = p.Teams.Any(t => t.TeamId == c.State.UserTeamId);
            cards.AddChild(UiKit.Expand(new LedgerCard(body, 28, 18f, 34, 14, plays, 2)));
        }
        // Con una o dos cartas, los huecos ocupan las columnas restantes y ninguna se estira.
        for (int i = n; i < 3; i++)
            cards.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        AddChild(cards);

        // Los que se quedaron más cerca de la línea, cada uno con su cara.
        var near = UiKit.HBox(14, Ledger.Kick("Se quedan cerca"));
        if (v != null)
        {
            foreach (HallOfFameNearMiss nm in v.NearMisses.Take(3))
            {
                c.League.Players.TryGetValue(nm.PlayerId, out Player? p);
                var small = new LedgerFace(32, bust: true);
                // Uses the user's team when the player is not in the league or has no uniform
                // team.
                small.Set(p?.UniformTeamId is int t ? c.League.Team(t) : c.UserTeam, nm.PlayerId);
                CardRef? r = CardRef.PlayerIf(nm.PlayerId);
                near.AddChild(UiKit.HBox(8, CardLink.Wrap(small, r), UiKit.VBox(-3,
                    new CardLink(UiKit.Label(p?.FullName ?? $"#{nm.PlayerId}", 14,
                        Palette.Ink, Fonts.BodyBold), r) { SizeFlagsHorizontal = SizeFlags.ShrinkBegin },
                    UiKit.Mono($"{nm.Score:0} puntos · le faltaron {Math.Max(1.0, v.Line - nm.Score):0}", 11))));
            }
            // The message appears only when the vote has no near misses; with a null v the section
            // keeps just its heading.
            if (v.NearMisses.Count == 0)
                near.AddChild(UiKit.Mono("Nadie más en la papeleta."));
        }
        var line = UiKit.Mono($"La línea de esta clase: {v?.Line ?? 300.0:0} puntos" +
                              " (valor de carrera + premios + títulos)");
        AddChild(new LedgerCard(UiKit.VBox(2, near, line), 0, 18f, 30, 6));

        var done = UiKit.PrimaryButton("Continuar el receso ›", () => _shell.CloseExtra(), 0);
        AddChild(UiKit.HBox(0, UiKit.Spacer(), done));
        // Kept so _Ready can give it focus.
        _go = done;
    }

    public override void _Ready()
    {
        // Deferred so the focus request runs at idle time instead of during the ready callback.
        _go.CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void _ExitTree()
    {
        // Deferred to idle time so the release runs after exit processing has finished.
        Callable.From(LedgerFace.ReleaseUnused).CallDeferred();
    }

    /// <summary>
    /// Diagnóstico del receso: abre el resumen de premios, avanza hasta la tarjeta
    /// de la clase pulsando sus botones y guarda una captura de cada paso.
    /// </summary>
    public static async Task QaReceso(Shell shell, string dir)
    {
        Directory.CreateDirectory(dir);
        SceneTree tree = shell.GetTree();
        int n = 0;
        async Task Wait(double s)
        {
            // Suspends until a one-shot scene tree timer of s seconds fires.
            await shell.ToSignal(tree.CreateTimer(s), SceneTreeTimer.SignalName.Timeout);
        }
        void Shot(string name)
        {
            Image img = shell.GetViewport().GetTexture().GetImage();
            // Wider captures are scaled to 1440 keeping the aspect, e.g. 2880×1620 becomes
            // 1440×810.
            if (img.GetWidth() > 1440)
                img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440.0 / img.GetWidth()),
                    Image.Interpolation.Lanczos);
            // Pre-increment numbers files from 1 in capture order, e.g. "1_resumen.png".
            string path = Path.Combine(dir, $"{++n}_{name}.png");
            img.SavePng(path);
            GD.Print("QA receso: " + path);
        }
        async Task<bool> Press(string prefix)
        {
            Button? b = BuscarBoton(shell, prefix);
            GD.Print("QA receso: botón «" + prefix + "» " + (b == null ? "NO ENCONTRADO" : "pulsado"));
            if (b == null) return false;
            // Emits Pressed directly, skipping input handling, then waits two seconds for the next
            // screen.
            b.EmitSignal(BaseButton.SignalName.Pressed);
            await Wait(2);
            return true;
        }

        Career c = shell.Career;
        GD.Print($"QA receso: fase {c.State.Phase}, {c.State.SeasonNumber} SN");
        SeasonAwardsScreen.OpenReceso(shell);
        await Wait(3);
        Shot("resumen");
        // Stops the run when the summary's continue button is not found.
        if (!await Press("CONTINUAR AL RECESO")) return;
        // The staff step is optional and is captured only when its button is present.
        if (BuscarBoton(shell, "CONTINUAR  ⇧") != null)
        {
            Shot("staff");
            await Press("CONTINUAR  ⇧");
        }
        int classSeason = c.State.SeasonNumber;
        // The card counts as open when its continue button is visible and enabled.
        bool card = BuscarBoton(shell, "CONTINUAR EL RECESO") != null;
        GD.Print($"QA receso: clase {classSeason} SN con "
                 + $"{CareerHistory.HallOfFameClass(c, classSeason).Count} miembro(s); tarjeta "
                 + (card ? "abierta" : "no abierta"));
        Shot(card ? "clase" : "sin_clase");
        if (card)
        {
            await Press("CONTINUAR EL RECESO");
            Shot("despues");
        }
    }

    internal static Label PlaqueLine(string text, int size = 15)
    {
        Label l = Ledger.Ell(UiKit.Label(text, size, Palette.Ink, Fonts.BodySemi), 20);
        // The 28-pixel minimum height matches the claim row, so plaque lines keep equal spacing
        // even when empty.
        l.CustomMinimumSize = new Vector2(10, 28);
        return l;
    }

    internal static Button? BuscarBoton(Node node, string prefix)
    {
        // Depth-first, parent before children in GetChildren order; the first visible, enabled
        // button whose text starts with the prefix wins, compared ordinally and case-sensitively.
        if (node is Button b && b.IsVisibleInTree() && !b.Disabled
            && b.Text.StartsWith(prefix, StringComparison.Ordinal))
            return b;
        foreach (Node child in node.GetChildren())
        {
            Button? found = BuscarBoton(child, prefix);
            if (found != null) return found;
        }
        return null;
    }
}
