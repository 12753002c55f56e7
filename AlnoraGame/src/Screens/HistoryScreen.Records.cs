/*
 * Builds three history pages: a per-season table of major awards, an all-time records browser, and
 * a ranked rivalry list. Each builder is an iterator that adds controls to the given page and
 * yields after each row or index entry, so the page is built step by step as the caller enumerates
 * it. The records page creates fixed pools of ten rows for two tables once. ShowRecords then
 * refills those rows in place whenever the mode, scope or index selection changes, and
 * FillRecordIndex refreshes the index values when the scope changes. _seasonKeys and _gameKeys
 * hold the stats in the same order as their index items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Awards;
using QualeNix.History;
using QualeNix.Models;
using QualeNix.Persistence;
using QualeNix.Season;
using Alnora.Game.Ui;
using Control = Godot.Control;

namespace Alnora.Game.Screens;

public partial class HistoryScreen : VBoxContainer
{
    // ====================================================================================
    // Premios
    // ====================================================================================
    private System.Collections.Generic.IEnumerable<bool> BuildPremios(VBoxContainer page)
    {
        var d = _d!;
        // With no finished season, only the notice is added and the iterator stops without
        // yielding, so no table is built.
        if (d.Seasons.Count == 0)
        {
            page.AddChild(UiKit.Paragraph("Aún no ha terminado ninguna temporada.", 15));
            yield break;
        }
        var t = Loose(UiKit.Expand(new LedgerTable(new[]
        {
            new LCol("Serie", 66),
            new LCol("Jugador más valioso", 200, HorizontalAlignment.Left, true),
            new LCol("Mejor lanzador", 200, HorizontalAlignment.Left, true),
            new LCol("Novato del año", 200, HorizontalAlignment.Left, true),
            new LCol("Relevista del año", 200, HorizontalAlignment.Left, true),
            new LCol("Resumen", 128, HorizontalAlignment.Right),
        })));
        // The i + 1 offset skips the Serie column, so each award header lines up with its column
        // in Majors order.
        for (int i = 0; i < Majors.Length; i++) t.LinkHeader(i + 1, CardRef.Award(Majors[i]));
        foreach (var s in d.Seasons)
        {
            // Becomes true if any of the season's awards went to the user's team, which highlights
            // the row.
            var mine = false;
            var cells = new List<Control> { RowTable.Big(Ledger.Sn(s.Season), 20) };
            foreach (var name in Majors)
            {
                var cell = new PCell(40, 14);
                t.Track(cell.Face);
                // Only the first award matching the name is shown; a missing award gets a dash
                // cell with player id -1.
                var a = s.Awards.FirstOrDefault(x => x.Name == name);
                if (a != null)
                {
                    cell.Set(Uniform(a.PlayerId, a.TeamId), a.PlayerId, PName(a.PlayerId), a.Detail);
                    mine |= a.TeamId == _c.State.UserTeamId;
                }
                else cell.Set(default, -1, "—", "");
                cells.Add(cell.Root);
            }
            // The season number is copied to a local so the button callback opens this row's
            // season summary.
            var season = s.Season;
            var open = UiKit.Button("Ver resumen ›", () => SeasonAwardsScreen.Open(_shell, season));
            open.AddThemeFontSizeOverride("font_size", 13);
            open.CustomMinimumSize = new Vector2(0, 30);
            open.FocusMode = Control.FocusModeEnum.None;
            cells.Add(open);
            var row = t.AddRow(54, cells.ToArray());
            row.Mine = mine;
            yield return Warm(row);
        }
        // The note and the table are added only after every season row has been yielded.
        page.AddChild(UiKit.Mono("Los Bates de Plata y los líderes de cada temporada están en su resumen.",
            12));
        page.AddChild(t);
    }

    // ====================================================================================
    // Récords históricos
    // ====================================================================================
    private System.Collections.Generic.IEnumerable<bool> BuildRecords(VBoxContainer page)
    {
        var body = UiKit.Expand(UiKit.HBox(18), true, true);
        page.AddChild(body);
        var left = Loose(UiKit.VBox(8));
        left.CustomMinimumSize = new Vector2(280, 0);
        _recMode = new LedgerSeg(new[] { "Temporada", "Un juego" });
        left.AddChild(_recMode);
        _seasonIndex = Loose(UiKit.Expand(new LedgerIndex()));
        _gameIndex = Loose(UiKit.Expand(new LedgerIndex()));
        _seasonIndex.AddGroup("Bateo");
        // Stats are appended to _seasonKeys in the same order as the index items, so
        // FillRecordIndex and ShowRecords can use the item position as the key position.
        foreach (var s in BatStats) { _seasonKeys.Add(s); _seasonIndex.AddItem(s.Name, "—"); yield return true; }
        _seasonIndex.AddGroup("Pitcheo");
        foreach (var s in PitStats) { _seasonKeys.Add(s); _seasonIndex.AddItem(s.Name, "—"); yield return true; }
        for (int gi = 0; gi < GameGroups.Length; gi++)
        {
            _gameIndex.AddGroup(GameGroupNames[gi]);
            foreach (var s in GameGroups[gi]) { _gameKeys.Add(s); _gameIndex.AddItem(GameStats.Label(s), "—"); yield return true; }
        }
        yield return true;
        left.AddChild(_seasonIndex);
        left.AddChild(_gameIndex);
        body.AddChild(left);

        var right = Loose(UiKit.Expand(UiKit.VBox(8), true, true));
        _recTitle = Ledger.H2("");
        _recLink = new CardLink(_recTitle);
        _recScope = new LedgerSeg(new[] { "Liga", _c.UserTeam.Province });
        right.AddChild(UiKit.HBox(12, _recLink,
            UiKit.Mono("TOP 10 · ENTER: FICHA DEL RÉCORD", 12),
            UiKit.Spacer(), _recScope));
        _seasonTable = Loose(UiKit.Expand(new LedgerTable(new[]
        {
            new LCol("#", 36),
            new LCol("", 76, HorizontalAlignment.Right),
            new LCol("Jugador", 240, HorizontalAlignment.Left, true),
            new LCol("Equipo", 84, HorizontalAlignment.Center),
            new LCol("Serie", 80),
        }, true)));
        // Exactly ten rows are built up front; ShowRecords hides the ones a shorter record list
        // does not fill instead of adding or removing rows.
        for (int i = 0; i < 10; i++)
        {
            var who = new PCell(42, 15);
            _seasonTable.Track(who.Face);
            var pos = RowTable.Mono("", 13);
            var val = RowTable.Big("", 26);
            var logo = Ledger.Logo("SSP", 76, 40);
            var sn = RowTable.Big("", 18);
            var row = _seasonTable.AddRow(56, pos, val, who.Root, Ledger.Link(logo), sn);
            _sRows.Add((row, pos, val, who, logo, sn));
            yield return Warm(row);
        }
        _gameTable = Loose(UiKit.Expand(new LedgerTable(new[]
        {
            new LCol("#", 36),
            new LCol("", 70, HorizontalAlignment.Right),
            new LCol("Jugador", 220, HorizontalAlignment.Left, true),
            new LCol("Equipo", 80, HorizontalAlignment.Center),
            new LCol("Rival", 80, HorizontalAlignment.Center),
            new LCol("Serie", 70),
            new LCol("Jornada", 86, HorizontalAlignment.Right),
        }, true)));
        for (int i = 0; i < 10; i++)
        {
            var who = new PCell(42, 15);
            _gameTable.Track(who.Face);
            var pos = RowTable.Mono("", 13);
            var score = RowTable.Big("", 26);
            var logo = Ledger.Logo("SSP", 72, 40);
            var opp = Ledger.Logo("SSP", 72, 40, 0.55f);
            var sn = RowTable.Big("", 18);
            var when = RowTable.Mono("", 13);
            var row = _gameTable.AddRow(56, pos, score, who.Root, Ledger.Link(logo), Ledger.Link(opp), sn, when);
            // A C# for-loop counter is shared across iterations, so without this copy every click
            // handler would read the final value 10.
            int gi = i;
            // The click does nothing until ShowRecords has stored a positive game id for this
            // slot.
            row.OnClick(() => { if (_gGameIds[gi] > 0) CardOpen.Game(_gGameIds[gi]); });
            _gRows.Add((row, pos, score, who, logo, opp, sn, when));
            yield return Warm(row);
        }
        right.AddChild(_seasonTable);
        right.AddChild(_gameTable);
        body.AddChild(right);

        _recMode.Picked += _ => ShowRecords();
        // Scope changes alter both the index values and the table, so the index is refilled before
        // the records are shown; mode and index changes only re-show.
        _recScope.Picked += _ => { FillRecordIndex(); ShowRecords(); };
        _seasonIndex.Picked += _ => ShowRecords();
        _gameIndex.Picked += _ => ShowRecords();
        // These picks have notification turned off so ShowRecords does not run before
        // FillRecordIndex; the index picks that follow leave notification at its default.
        _recMode.Pick(0, notify: false);
        _recScope.Pick(0, notify: false);
        FillRecordIndex();
        _seasonIndex.Pick(0);
        _gameIndex.Pick(0);
    }

    /// <summary>
    /// Scope 1 means the user's team and yields its id; 0 stands for the whole league.
    /// </summary>
    private int RecScope => _recScope.Selected == 1 ? _c.State.UserTeamId : 0;

    /// <summary>
    /// The lookup key joins the type prefix, the stat key and a team-scope suffix, e.g. batting key
    /// HR under team scope gives "b:HR|t". A missing key returns an empty list, which leaves a dash
    /// in the index and hides every table row.
    /// </summary>
    private List<(int Season, LeaderRow Row)> SeasonList(StatDef s) =>
        _d!.Season.TryGetValue((s.Pitching ? "p:" : "b:") + s.Key + (_recScope.Selected == 1 ? "|t" : ""), out var l) ? l : new List<(int Season, LeaderRow Row)>();

    /// <summary>
    /// Outs are shown in innings notation: 20 outs gives 20 / 3 = 6 and 20 % 3 = 2, so "6.2". Every
    /// other stat is shown as the raw number.
    /// </summary>
    private static string GameDisplay(GameStat s, int v) => s == GameStat.Outs ? $"{v / 3}.{v % 3}" : $"{v}";

    private void FillRecordIndex()
    {
        for (int i = 0; i < _seasonKeys.Count; i++)
        {
            var l = SeasonList(_seasonKeys[i]);
            // Each index entry shows the current leader's value, or a dash when there are no
            // records.
            _seasonIndex.SetValue(i, l.Count > 0 ? l[0].Row.Display : "—");
        }
        for (int i = 0; i < _gameKeys.Count; i++)
        {
            var l = CareerHistory.GameRecords(_c, _gameKeys[i], RecScope);
            _gameIndex.SetValue(i, l.Count > 0 ? GameDisplay(_gameKeys[i], l[0].Value) : "—");
        }
    }

    private void ShowRecords()
    {
        // Selection 1 of the mode segment is "Un juego"; each mode shows only its own index and
        // table.
        bool byGame = _recMode.Selected == 1;
        _seasonIndex.Visible = !byGame;
        _seasonTable.Visible = !byGame;
        _gameIndex.Visible = byGame;
        _gameTable.Visible = byGame;
        if (!byGame)
        {
            // Math.Max turns a selection of -1 into the first stat, so the key lookup never goes
            // negative.
            var s = _seasonKeys[Math.Max(0, _seasonIndex.Selected)];
            _recLink.Text = $"{s.Name} · temporada".ToUpperInvariant();
            _recLink.Target = CardRef.Record(s.Key, s.Pitching, RecordBoard.Season,
                _recScope.Selected == 1 ? _c.State.UserTeamId : 0);
            _seasonTable.SetHeader(1, s.Short);
            var l = SeasonList(s);
            for (int i = 0; i < _sRows.Count; i++)
            {
                var r = _sRows[i];
                // The loop continues rather than breaking, so every row past the list's end is
                // hidden.
                r.Row.Visible = i < l.Count;
                if (i >= l.Count) continue;
                var (season, row) = l[i];
                // The season team can be null; the logo is then cleared and the row is never
                // marked as the user's.
                var tid = SeasonTeam(row.PlayerId, season);
                r.Pos.Text = $"{i + 1}";
                r.Val.Text = row.Display;
                r.Who.Set(Uniform(row.PlayerId, tid), row.PlayerId, PName(row.PlayerId), PPos(row.PlayerId));
                Ledger.SetLogo(r.Logo, tid is { } z ? T(z).Abbr : null);
                r.Sn.Text = Ledger.Sn(season);
                r.Row.Mine = tid == _c.State.UserTeamId;
            }
            // The view is scrolled back to the top after refilling, and the player faces are
            // revealed again.
            _seasonTable.ScrollTop();
            _seasonTable.RevealFaces();
            return;
        }
        var g = _gameKeys[Math.Max(0, _gameIndex.Selected)];
        bool teamStat = GameStats.IsTeamStat(g);
        _recLink.Text = $"{GameStats.Label(g)} · un juego".ToUpperInvariant();
        _recLink.Target = CardRef.GameRecord(g, _recScope.Selected == 1 ? _c.State.UserTeamId : 0);
        // Column 1's header is chosen per stat; other stats use their enum name with D2 and D3
        // rewritten as 2B and 3B.
        _gameTable.SetHeader(1, g switch
        {
            GameStat.Outs => "EL",
            GameStat.TeamHits => "H",
            GameStat.Innings => "ENT",
            GameStat.Margin => "DIF",
            _ => g.ToString().Replace("D2", "2B").Replace("D3", "3B"),
        });
        // Team stats put the game score in the player column, so its header changes to match.
        _gameTable.SetHeader(2, teamStat ? "Marcador" : "Jugador");
        var rows = CareerHistory.GameRecords(_c, g, RecScope);
        for (int i = 0; i < _gRows.Count; i++)
        {
            var r = _gRows[i];
            r.Row.Visible = i < rows.Count;
            if (i >= rows.Count) continue;
            var e = rows[i];
            // The game id is stored per slot for that row's click handler.
            _gGameIds[i] = e.GameId;
            // A rank of zero or less falls back to the row's position, i + 1.
            r.Pos.Text = e.Rank <= 0 ? $"{i + 1}" : $"{e.Rank}";
            r.Score.Text = GameDisplay(g, e.Value);
            if (teamStat)
                r.Who.Set(default, -1, $"{e.TeamRuns}-{e.OppRuns}", "");
            else
                r.Who.Set(Uniform(e.PlayerId, e.TeamId), e.PlayerId, PName(e.PlayerId), PPos(e.PlayerId));
            // Team stats have no player, so the face is hidden and the cell shows TeamRuns-OppRuns
            // instead.
            r.Who.Face.Visible = !teamStat;
            Ledger.SetLogo(r.Logo, e.TeamId > 0 ? T(e.TeamId).Abbr : null);
            Ledger.SetLogo(r.OppLogo, e.OppId > 0 ? T(e.OppId).Abbr : null);
            r.Sn.Text = Ledger.Sn(e.Season);
            r.When.Text = e.Phase == GamePhase.Playoff ? "Postemp." : $"J{e.Jornada}";
            // A row is the user's when their team set the mark. For Innings and CombinedRuns,
            // which count both sides, it also counts when the user's team was the opponent.
            bool mine = e.TeamId == _c.State.UserTeamId || (teamStat && e.OppId == _c.State.UserTeamId && g is GameStat.Innings or GameStat.CombinedRuns);
            r.Row.Mine = mine;
        }
        _gameTable.ScrollTop();
        _gameTable.RevealFaces();
    }

    // ====================================================================================
    // Rivalidades
    // ====================================================================================
    private System.Collections.Generic.IEnumerable<bool> BuildRivalidades(VBoxContainer page)
    {
        var c = _c;
        var intro = UiKit.Mono("Nacen de cruces en playoff, juegos por una carrera y robos en el " +
                               "draft. Las palizas y barridas las enfrían, y una temporada sin " +
                               "roces las baja un nivel.", 13);
        intro.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        intro.CustomMinimumSize = new Vector2(400, 0);
        page.AddChild(Help.WithHelp(intro, "rivalidad", false));

        // Cordial pairs are left out, and the rest are sorted from highest score down.
        var list = c.State.Rivalries.Values
            .Where(r => Rivalries.LevelOf(r.Score) != RivalryLevel.Cordial)
            .OrderByDescending(r => r.Score)
            .ToList();
        // Without any non-cordial rivalry, only the explanation is added and no table is built.
        if (list.Count == 0)
        {
            page.AddChild(UiKit.Paragraph("Todavía no hay rivalidades. Se forman con los " +
                                          "años: cruces de playoff, juegos apretados y robos " +
                                          "en el draft.", 15));
            yield break;
        }
        var t = Loose(UiKit.Expand(new LedgerTable(new[]
        {
            new LCol("", 96, HorizontalAlignment.Center),
            new LCol("", 96, HorizontalAlignment.Center),
            new LCol("Nivel", 130),
            new LCol("Por qué", 300, HorizontalAlignment.Left, true),
        }, true)));
        foreach (var r in list)
        {
            var lvl = Rivalries.LevelOf(r.Score);
            var pill = new PanelContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            // The pill colour follows the level: red for Clasico, amber for Encendida, and InkSoft
            // for any other level.
            pill.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(
                lvl == RivalryLevel.Clasico ? Palette.Red
                : lvl == RivalryLevel.Encendida ? Color.FromHtml("#C9922A")
                : Palette.InkSoft, borderW: 3, radius: 8));
            pill.AddChild(UiKit.Label(Rivalries.Word(lvl).ToUpperInvariant(), 14, Palette.Card,
                Fonts.DisplayBold));
            var row = t.AddRow(56,
                Ledger.TeamLogo(c.League.Team(r.A).Abbr, 88, 46),
                Ledger.TeamLogo(c.League.Team(r.B).Abbr, 88, 46),
                Help.WithHelp(pill, "rivalidad", false),
                Ledger.Ell(RowTable.Mono(Rivalries.Reasons(r), 13, Palette.InkSoft), 20));
            // The row is highlighted when the user's team is on either side.
            row.Mine = r.A == c.State.UserTeamId || r.B == c.State.UserTeamId;
            yield return Warm(row);
        }
        // The table is attached only after every rivalry row has been yielded.
        page.AddChild(t);
    }
}
