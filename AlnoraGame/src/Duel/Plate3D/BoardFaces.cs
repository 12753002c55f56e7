/*
 * Draws a baseball line scoreboard and a batter video screen into two offscreen SubViewports whose
 * textures can be shown elsewhere. The constructor lays out every label once and pre-renders each
 * font size it uses. Afterwards callers fill a BoardState and pass it to Set. Set compares a text
 * key built from that state with the last one for each screen. It rewrites the labels and asks for
 * a single new render only when the key has changed.
 */
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel.Plate3D;

/// <summary>
/// Plain data snapshot that Set reads; callers fill it and pass it in each time.
/// </summary>
public sealed class BoardState
{
    public int RunsA, RunsH, HitsA, HitsH, ErrA, ErrH, Outs;
    public bool Bottom;
    public string Away = "VIS", Home = "HC";
    /// <summary>
    /// Per-inning cell text for innings 1 to 10; null entries show as blank cells.
    /// </summary>
    public readonly string[] LineA = new string[10], LineH = new string[10];
    public int Inning = 1;
    public string BatterName = "", BatterNum = "", BatterTeam = "", BatterLine = "", BatterToday = "";
    public readonly string[] Lineup = new string[9];
    /// <summary>
    /// Index into Lineup of the batter to highlight; -1 matches no row, so nothing is highlighted.
    /// </summary>
    public int LineupAt = -1;
}

/// <summary>
/// Dos SubViewports: la pizarra LED de línea (scoreboard) y la pantalla de video
/// (ficha del bateador + ALINEACIÓN).
/// </summary>
public sealed partial class BoardFaces : Node
{
    /// <summary>
    /// Each face starts with a single render; Set requests another render only when its content
    /// changes.
    /// </summary>
    public readonly SubViewport Line = Face(LineSize, new Color(0.03f, 0.035f, 0.05f, 1f));
    public readonly SubViewport Video = Face(VideoSize, new Color(0.05f, 0.09f, 0.2f, 1f));
    public static readonly Vector2I LineSize = new(1450, 600);
    public static readonly Vector2I VideoSize = new(1150, 700);

    static readonly Color Led = new(1f, 0.32f, 0.16f, 1f), White = new(0.95f, 0.95f, 0.92f, 1f),
        Gold = new(1f, 0.84f, 0.3f, 1f), Dim = new(0.55f, 0.58f, 0.64f, 1f);

    readonly Label _abA, _abH, _sbo, _bat, _vNum, _vName, _vTeam, _vLine, _vToday, _vScore;
    readonly Label[,] _cells = new Label[2, 13];
    readonly Label[] _vLineup = new Label[9];
    /// <summary>
    /// Last composed state keys for each face; starting empty makes the first Set always draw.
    /// </summary>
    string _lineKey = "", _videoKey = "";

    public BoardFaces()
    {
        AddChild(Line); AddChild(Video);
        // --- scoreboard físico ---
        string[] cols = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "C", "H", "E" };
        for (int i = 0; i < cols.Length; i++)
        {
            // Columns are 86 px apart, with an extra 50 px gap before the C/H/E totals: column 9
            // ("10") sits at x=1010 and column 10 ("C") at x=1146.
            float x = 236 + i * 86 + (i >= 10 ? 50 : 0);
            L(Line, cols[i], new Vector2(x, 24), 64, White, null, 80, HorizontalAlignment.Center);
            // Row 0 (y=130) holds the away team and row 1 (y=280) the home team, level with _abA
            // and _abH.
            for (int s = 0; s < 2; s++) _cells[s, i] = L(Line, "", new Vector2(x, 130 + s * 150), 108, Led, null, 80, HorizontalAlignment.Center);
        }
        _abA = L(Line, "", new Vector2(30, 130), 108, White, null, 200);
        _abH = L(Line, "", new Vector2(30, 280), 108, White, null, 200);
        _bat = L(Line, "", new Vector2(30, 462), 78, Led, null, 640);
        _sbo = L(Line, "", new Vector2(760, 462), 78, White, null, 660, HorizontalAlignment.Right);
        // --- pantalla de video ---
        L(Video, "AL BATE", new Vector2(56, 30), 84, Gold);
        _vNum = L(Video, "", new Vector2(50, 110), 250, White, null, 330);
        _vName = L(Video, "", new Vector2(56, 380), 74, White, null, 640);
        _vTeam = L(Video, "", new Vector2(56, 462), 50, Dim, null, 640);
        _vLine = L(Video, "", new Vector2(56, 524), 50, White, Fonts.MonoSemi, 640);
        _vToday = L(Video, "", new Vector2(380, 150), 56, Gold, null, 330);
        _vScore = L(Video, "", new Vector2(56, 612), 60, Gold, null, 1040);
        L(Video, "ALINEACIÓN", new Vector2(730, 34), 50, Gold, null, 400);
        for (int i = 0; i < 9; i++) _vLineup[i] = L(Video, "", new Vector2(730, 100 + i * 54), 42, White, null, 400);

        // Warm-up: el primer frame con Label real pegaba un hipo toqueteando
        // la caché de fuentes. Renderizamos todas las tallas/fuentes que usamos.
        foreach (int sz in new[] { 64, 108, 78 }) Warm(Line, sz, Fonts.Display);
        foreach (int sz in new[] { 84, 250, 74, 50, 56, 60, 42 }) Warm(Video, sz, Fonts.Display);
        Warm(Video, 50, Fonts.MonoSemi);
    }

    /// <summary>
    /// Draws one throwaway label in the given size and font so its glyphs are rasterized before
    /// real text needs them. Labels of 200 px or more only ever show the number, so digits are
    /// enough.
    /// </summary>
    static void Warm(SubViewport vp, int size, Font f)
    {
        var l = L(vp, size >= 200 ? "0123456789" : Glyphs, Vector2.Zero, size, White, f);
        // Index 0 draws before the background ColorRect, which then hides the warm-up text.
        vp.MoveChild(l, 0);   // no tapa el contenido ya pintado
    }

    const string Glyphs = "ABCDEFGHIJKLMNOPQRSTUVWXYZÁÉÍÓÚÑÜabcdefghijklmnopqrstuvwxyzáéíóúñü0123456789.,·-ª°'() ";

    static SubViewport Face(Vector2I size, Color bg)
    {
        // Once renders a single frame and then stops, so the texture keeps its last image until
        // the mode is set again.
        var vp = new SubViewport { Size = size, Disable3D = true, TransparentBg = false, RenderTargetUpdateMode = SubViewport.UpdateMode.Once };
        vp.AddChild(new ColorRect { Color = bg, Size = size, MouseFilter = Control.MouseFilterEnum.Ignore });
        return vp;
    }

    static Label L(SubViewport vp, string text, Vector2 pos, int size, Color col, Font f = null, float w = 0,
        HorizontalAlignment al = HorizontalAlignment.Left)
    {
        var l = new Label { Text = text, Position = pos, HorizontalAlignment = al, ClipText = w > 0, MouseFilter = Control.MouseFilterEnum.Ignore };
        // A width turns on clipping and fixes the box at that width by 1.25 times the font size;
        // without a width the label sizes itself to its text.
        if (w > 0) l.Size = new Vector2(w, size * 1.25f);
        l.AddThemeFontOverride("font", f ?? Fonts.Display);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", col);
        vp.AddChild(l);
        return l;
    }

    public Texture2D LineTexture => Line.GetTexture();
    public Texture2D VideoTexture => Video.GetTexture();

    public void Set(BoardState s)
    {
        // The line board does not show names, inning or lineup, so those are left out of its key
        // and changing them does not redraw it.
        string lk = $"{s.Away}{s.Home}{string.Join(",", s.LineA)}|{string.Join(",", s.LineH)}|{s.RunsA}{s.RunsH}{s.HitsA}{s.HitsH}{s.ErrA}{s.ErrH}|{s.Outs}|{s.BatterNum}";
        if (lk != _lineKey)
        {
            _lineKey = lk;
            _abA.Text = s.Away; _abH.Text = s.Home;
            for (int i = 0; i < 10; i++) { _cells[0, i].Text = s.LineA[i] ?? ""; _cells[1, i].Text = s.LineH[i] ?? ""; }
            _cells[0, 10].Text = s.RunsA.ToString(); _cells[1, 10].Text = s.RunsH.ToString();
            _cells[0, 11].Text = s.HitsA.ToString(); _cells[1, 11].Text = s.HitsH.ToString();
            _cells[0, 12].Text = s.ErrA.ToString(); _cells[1, 12].Text = s.ErrH.ToString();
            _bat.Text = s.BatterNum != "" ? "AL BATE " + s.BatterNum : "";
            _sbo.Text = $"S 0    B 0    O {s.Outs}";
            // Re-arms the one-frame render so the new text reaches LineTexture.
            Line.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        }
        string vk = $"{s.BatterName}|{s.BatterNum}|{s.BatterTeam}|{s.BatterLine}|{s.BatterToday}|" +
                    $"{string.Join(",", s.Lineup)}|{s.LineupAt}|{s.RunsA}{s.RunsH}|{s.Inning}{s.Bottom}{s.Outs}";
        if (vk != _videoKey)
        {
            _videoKey = vk;
            _vNum.Text = s.BatterNum;
            _vName.Text = s.BatterName;
            _vTeam.Text = s.BatterTeam;
            _vLine.Text = s.BatterLine;
            _vToday.Text = s.BatterToday;
            // Only exactly one out is singular; 0, 2 and 3 read "OUTS".
            string outs = s.Outs == 1 ? "1 OUT" : s.Outs + " OUTS";
            _vScore.Text = $"{s.Away} {s.RunsA}   {s.Home} {s.RunsH}   ·   {s.Inning}.ª {(s.Bottom ? "BAJA" : "ALTA")}   ·   {outs}";
            for (int i = 0; i < 9; i++)
            {
                _vLineup[i].Text = string.IsNullOrEmpty(s.Lineup[i]) ? "" : $"{i + 1}. {s.Lineup[i]}";
                // The colour is set on every row so the previous batter's gold does not stay when
                // LineupAt moves.
                _vLineup[i].AddThemeColorOverride("font_color", i == s.LineupAt ? Gold : White);
            }
            Video.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        }
    }
}
