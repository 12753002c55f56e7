/*
 * Builds the inbox screen: a filtered, clickable list of the user team's news beside a detail
 * panel for the selected item. The chosen filter and selected row live in static fields, so each
 * click stores the new value, calls shell.Refresh, and the next instance rebuilds from them.
 * Opening an item marks it read locally and sends a sync message. The detail panel adds a line
 * score when the item carries a game with a recorded result. It also adds a strip of people and
 * teams that Mentions finds in the text.
 */
using System.Linq;
using Godot;
using QualeNix.Models;
using QualeNix.Season;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

/// <summary>Buzón: noticias con filtros, marcar como leídas y ver el box score del resultado.</summary>
public partial class InboxScreen : HBoxContainer
{
    /// <summary>
    /// Badge colours per news category; any category not listed here, such as "POSTEMPORADA" or
    /// "SUB-23", falls back to InkSoft in the list.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Color> CatColor = new()
    {
        ["LIGA"] = Palette.Red, ["RESULTADO"] = Palette.RedDeep, ["PLAYOFFS"] = Palette.Green, ["PREMIOS"] = Palette.Amber,
        ["NÓMINA"] = Palette.InkSoft, ["CAMBIOS"] = Palette.Ink, ["RUMOR"] = Palette.Amber, ["DIRECTIVA"] = Palette.RedDeep
    };
    static readonly string[] Filters = { "Todos", "Liga", "Resultados", "Nómina", "Sub-23" };
    /// <summary>
    /// Static so the filter and selection survive the screen being rebuilt on every Refresh.
    /// </summary>
    static string _filter = "Todos";
    static int _selected;
    internal static void QaSelect(int index) { _filter = "Todos"; _selected = index; } // prueba de regresión: abrir el detalle

    public InboxScreen(Shell shell)
    {
        var c = shell.Career;
        AddThemeConstantOverride("separation", 22);
        int me = c.State.UserTeamId;
        var all = c.NewsFor(me).Where(n => _filter switch
        {
            "Resultados" => n.Category == "RESULTADO",
            "Nómina" => n.Category is "NÓMINA" or "CAMBIOS" or "PREMIOS",
            "Sub-23" => n.Category == "SUB-23",
            "Liga" => n.Category is "LIGA" or "DIRECTIVA" or "POSTEMPORADA",
            _ => true
        }).Take(200).ToList();
        // Clamps a stale selection; e.g. with 5 selected and a filter that leaves 3 items, row 0
        // is shown instead of indexing past the end.
        if (_selected >= all.Count) _selected = 0;

        var left = UiKit.VBox(10);
        left.CustomMinimumSize = new Vector2(450, 0);
        // Counts unread over the whole unfiltered feed, not the 200 shown. It runs before the
        // selected item is marked read below, so that item still counts on this build.
        int unread = c.NewsFor(me).Count(n => !n.IsReadBy(me));
        left.AddChild(UiKit.HBox(16, Help.WithHelp(UiKit.Title("Buzón", 32), "buzon"),
            UiKit.Mono(unread > 0 ? $"{unread} sin leer" : "todo leído", 13)));
        var chips = UiKit.HBox(6);
        foreach (var f in Filters)
        {
            bool on = f == _filter;
            var b = new Button { Text = f.ToUpperInvariant() };
            b.AddThemeStyleboxOverride("normal", ThemeFactory.BoxCached(on ? Palette.Ink : Palette.Card, Palette.Ink, 2, 4, 10, 3));
            b.AddThemeColorOverride("font_color", on ? Palette.OnInk : Palette.Ink);
            b.AddThemeFontOverride("font", Fonts.DisplayBold);
            b.AddThemeFontSizeOverride("font_size", 14);
            var target = f;
            // Resets the selection to the first row, because the old index referred to the
            // previous filter's list.
            b.Pressed += () => { _filter = target; _selected = 0; shell.Refresh(); };
            chips.AddChild(b);
        }
        left.AddChild(chips);

        var table = new RowTable(
            new RowTable.Col("", 10, HorizontalAlignment.Left),
            new RowTable.Col("Mensaje", 320, HorizontalAlignment.Left, true),
            new RowTable.Col("", 44, HorizontalAlignment.Right));
        for (int i = 0; i < all.Count; i++)
        {
            var n = all[i];
            // A copy is needed because the for-loop variable is shared; without it every row's
            // click would select all.Count.
            int idx = i;
            // Read state is taken before the detail step marks the selected item read, so on this
            // build its row still shows the red dot and bold title.
            var dot = new ColorRect { Color = n.IsReadBy(me) ? new Color(0, 0, 0, 0) : Palette.Red, CustomMinimumSize = new Vector2(9, 9) };
            var cell = UiKit.VBox(-3,
                UiKit.Label(n.Category, 12, CatColor.GetValueOrDefault(n.Category, Palette.InkSoft), Fonts.DisplayBold, HorizontalAlignment.Left),
                RowTable.Text(n.Title, 15, Palette.Ink, n.IsReadBy(me) ? Fonts.Body : Fonts.BodyBold));
            table.AddRow(52,
                new Control[] { dot, cell, RowTable.Mono(Fmt.Jornada(n.Jornada, n.Phase), 12, Palette.InkSoft) },
                highlight: i == _selected, onClick: () => { _selected = idx; shell.Refresh(); }, leftBar: i == _selected ? Palette.Red : null);
        }
        left.AddChild(UiKit.Scroll(table));
        AddChild(left);

        var detail = UiKit.VBox(12);
        var dp = new PanelContainer();
        dp.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 3, 6, 22, 18, 4));
        dp.AddChild(detail);
        AddChild(UiKit.Expand(dp));
        // With no items the panel shows only the placeholder and no action buttons.
        if (all.Count == 0) { detail.AddChild(UiKit.Title("Sin mensajes", 30)); return; }
        var sel = all[_selected];
        // Marking happens only on first view, so revisiting an already read item sends nothing.
        if (!sel.IsReadBy(me)) { sel.MarkRead(me); Alnora.Game.GameState.Sync(new QualeNix.Online.MarkNewsRead([sel.Id])); } // marca leída en el servidor
        var badge = new PanelContainer();
        badge.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Red, null, 0, 3, 10, 2));
        badge.AddChild(UiKit.Label(sel.Category, 14, Palette.Card, Fonts.DisplayBold));
        detail.AddChild(UiKit.HBox(10, badge, UiKit.Mono(Fmt.JornadaLong(sel.Jornada, sel.Phase), 13)));
        var headline = UiKit.Label(sel.Title.ToUpperInvariant(), 34, Palette.Ink, Fonts.Display);
        headline.AutowrapMode = TextServer.AutowrapMode.WordSmart; // nunca se corta
        detail.AddChild(headline);
        // The line score appears only when a result exists for the game. The game card is added
        // only if the game is also found in the schedule.
        if (sel.GameId is int gid)
        {
            var r = c.GetResult(gid);
            if (r != null)
            {
                var g = c.State.Schedule.FirstOrDefault(x => x.Id == gid);
                if (g != null) detail.AddChild(Helpers.GameCard(shell, g, c.State.UserTeamId, 120));
                detail.AddChild(LineScore(c, r));
            }
        }
        detail.AddChild(UiKit.Paragraph(sel.Body, 16));
        // índice de las personas y equipos que mencionan la noticia (carnet al pasar por encima)
        var mentions = MentionStrip(c, sel);
        if (mentions != null) detail.AddChild(mentions);
        detail.AddChild(UiKit.Spacer(false, true));
        var row = UiKit.HBox(10);
        // The box-score button depends only on GameId, not on whether a result was found above.
        if (sel.GameId is int gid2)
            row.AddChild(UiKit.PrimaryButton("Ver anotación", () => shell.OpenBoxScore(gid2), 0));
        // Offered only for league items whose title contains that phrase while an All-Star event
        // exists; the label depends on whether it is done.
        if (sel.Category == "LIGA" && sel.Title.Contains("Juego de Estrellas") && c.CurrentAllStar != null)
            row.AddChild(UiKit.PrimaryButton(c.CurrentAllStar.Done ? "Ver Juego de Estrellas ›" : "Ver convocados ›",
                () => AllStarScreen.Open(shell)));
        row.AddChild(UiKit.Button("Ir a la tabla", () => shell.Navigate("Tabla"), 0));
        detail.AddChild(row);
    }

    /// <summary>
    /// Personas (jugadores, cuerpo técnico) y equipos que aparecen nombrados en la noticia.
    /// </summary>
    static Control MentionStrip(Career c, NewsItem m)
    {
        // Joining title and body makes names found in the title sort before those found only in
        // the body.
        var found = Mentions(c, m.Title + "\n" + m.Body);
        if (found.Count == 0) return null;
        var flow = new HFlowContainer();
        flow.AddThemeConstantOverride("h_separation", 14);
        flow.AddThemeConstantOverride("v_separation", 6);
        // Teams carry an abbreviation and render as logo cells; players and staff have none and
        // render as name links.
        foreach (var (_, card, name, nick) in found)
            flow.AddChild(nick != null ? CardLink.Wrap(new LogoCell(nick, 34, 40), card)    // logo + nombre corto
                : CardLink.Name(name, 15, card, Fonts.BodyBold, Palette.Ink).With(x => x.SizeFlagsVertical = SizeFlags.ShrinkCenter));
        return UiKit.VBox(4, UiKit.Label("EN ESTA NOTICIA", 12, Palette.Red, Fonts.DisplayBold), flow);
    }

    /// <summary>Carnets del diccionario que aparecen en el texto, en orden de aparición.</summary>
    internal static System.Collections.Generic.List<(int at, CardRef card, string name, string nick)> Mentions(Career c, string text)
    {
        var found = new System.Collections.Generic.List<(int at, CardRef card, string name, string nick)>();
        var seen = new System.Collections.Generic.HashSet<string>();
        // Active players are scanned first, so a name shared with an inactive player links to the
        // active one; the seen set blocks the second match.
        foreach (bool active in new[] { true, false })
            foreach (var p in c.League.Players.Values)
            {
                bool isActive = p.Status is PlayerStatus.Active;
                if (isActive != active) continue;
                var name = p.FullName;
                // Names under 5 characters are skipped, and each name is matched only once.
                if (name.Length < 5 || seen.Contains(name)) continue;
                int at = text.IndexOf(name, System.StringComparison.Ordinal);
                if (at < 0) continue;
                seen.Add(name);
                found.Add((at, CardRef.Player(p.Id), name, null));
            }
        var staff = c.League.Staff;
        if (staff != null)
            foreach (var s in staff.Members)
            {
                var name = (s.FirstName + " " + s.LastName).Trim();
                // Staff whose name equals an already matched player name are skipped.
                if (name.Length < 5 || seen.Contains(name)) continue;
                int at = text.IndexOf(name, System.StringComparison.Ordinal);
                if (at < 0) continue;
                seen.Add(name);
                found.Add((at, CardRef.Staff(s.Id), name, null));
            }
        foreach (var t in c.League.Teams)
        {
            int at = text.IndexOf(t.Province, System.StringComparison.Ordinal);
            int abbr = WholeWord(text, t.Abbr);
            // Keeps the earlier of the province and whole-word abbreviation positions. For
            // example, province at 40 and abbreviation at 10 gives 10, while a missing province
            // and abbreviation at 10 also gives 10. If both are missing, it stays -1.
            if (at < 0 || abbr >= 0 && abbr < at) at = abbr;
            if (at >= 0) found.Add((at, CardRef.Team(t.Id), t.Province, t.Abbr));
        }
        found.Sort((a, b) => a.at.CompareTo(b.at));
        // After sorting by position, only the first 12 mentions are kept.
        if (found.Count > 12) found.RemoveRange(12, found.Count - 12);
        return found;
    }

    static int WholeWord(string text, string word)
    {
        for (int k = text.IndexOf(word, System.StringComparison.Ordinal); k >= 0;
             k = text.IndexOf(word, k + 1, System.StringComparison.Ordinal))
        {
            // Only letters break a match, so a digit or punctuation next to the word still counts
            // as a boundary.
            bool before = k == 0 || !char.IsLetter(text[k - 1]), after = k + word.Length >= text.Length || !char.IsLetter(text[k + word.Length]);
            if (before && after) return k; // no dentro de una palabra (p.ej. no «MTL» dentro de «ATLÉTICO»)
        }
        return -1;
    }

    /// <summary>Línea de la pizarra: una fila por equipo con las entradas que se jugaron, C/H.</summary>
    public static RowTable LineScore(Career c, GameResult r)
    {
        // Shows at least 9 innings and widens for extra innings; e.g. away with 10 and home with 9
        // gives 10 columns.
        int visible = System.Math.Max(9, System.Math.Max(r.Away.LineScore.Count, r.Home.LineScore.Count));
        var cols = new System.Collections.Generic.List<RowTable.Col> { new("", 76) };
        for (int i = 1; i <= visible; i++) cols.Add(new RowTable.Col(i.ToString(), 28));
        cols.Add(new RowTable.Col("C", 40)); cols.Add(new RowTable.Col("H", 40));
        var ls = new RowTable(cols.ToArray()) { Gap = 6 };
        foreach (var bt in new[] { r.Away, r.Home })
        {
            var cells = new System.Collections.Generic.List<Control> { CardLink.Wrap(new LogoCell(c.League.Team(bt.TeamId).Abbr, 40, 76), CardRef.Team(bt.TeamId)) };
            for (int i = 0; i < visible; i++)
                cells.Add(RowTable.Mono(i < bt.LineScore.Count ? bt.LineScore[i].ToString()
                    : (ReferenceEquals(bt, r.Home) && i == bt.LineScore.Count ? "X" : ""), 14));
            cells.Add(RowTable.Mono(bt.Runs.ToString(), 15, Palette.Ink, bold: true));
            cells.Add(RowTable.Mono(bt.Hits.ToString(), 14));
            // The user's team row is highlighted.
            ls.AddRow(40, cells, bt.TeamId == c.State.UserTeamId);
        }
        return ls;
    }
}
