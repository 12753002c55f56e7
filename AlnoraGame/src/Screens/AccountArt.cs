/*
 * Draws a team cell: the cell is filled with the team colour and overlaid with slanted translucent
 * stripes. If the team's cap mark is loaded, it is drawn on top with a dark shadow. TeamName
 * builds a display name from the league's province list and falls back to the abbreviation.
 */
using Godot;

namespace Alnora.Game.Screens;

/// <summary>PRIMITIVOS VISUALES COMPARTIDOS DE AccountScreen.</summary>
public static class AccountArt
{
    /// <summary>Teselado de la cebra sobre una celda de color + escudo del equipo con sombra.</summary>
    public static void TeamCell(CanvasItem ci, Rect2 r, string team, Color colour, float pad, float maxH, float capAlpha = 1f)
    {
        ci.DrawRect(r, colour);
        var tile = new Color(1f, 1f, 1f, 0.09f);
        // tan(25°) ≈ 0.466, so over a 40 px tall cell each stripe's top edge sits about 18.7 px
        // right of its bottom edge.
        float sk = Mathf.Tan(Mathf.DegToRad(25f));
        float baseW = r.Size.Y;
        // Starting one lean-width left lets partial stripes cover the lower-left corner; stripes
        // repeat every 24 px.
        for (float x0 = r.Position.X - baseW * sk; x0 < r.End.X; x0 += 24f)
        {
            float x1 = x0;
            float x2 = x0 + baseW * sk;
            var poly = new Vector2[]
            {
                new(Mathf.Clamp(x1, r.Position.X, r.End.X), r.End.Y),
                new(Mathf.Clamp(x1 + 10f, r.Position.X, r.End.X), r.End.Y),
                new(Mathf.Clamp(x2 + 10f, r.Position.X, r.End.X), r.Position.Y),
                new(Mathf.Clamp(x2, r.Position.X, r.End.X), r.Position.Y),
            };
            // Skips a stripe only when clamping squeezes both its bottom and top widths under half
            // a pixel.
            if (!(poly[1].X - poly[0].X < 0.5f) || !(poly[2].X - poly[3].X < 0.5f))
            {
                ci.DrawColoredPolygon(poly, tile);
            }
        }

        if (!Ui.Art.IsLoaded(Ui.Art.CapMarkPath(team)))
        {
            return;
        }
        var tex = Ui.Art.CapMark(team);
        if (tex == null)
        {
            return;
        }
        var lr = Ui.Art.FitRect(tex, r, pad, 0.5f, 0.5f, maxH);
        // The shadow is offset 3 px down and right, and its alpha scales with capAlpha.
        ci.DrawTextureRect(tex, new Rect2(lr.Position + new Vector2(3f, 3f), lr.Size), false,
            new Color(0.11f, 0.14f, 0.25f, 0.35f * capAlpha));
        Ui.Art.DrawLogo(ci, tex, lr, new Color(1f, 1f, 1f, capAlpha));
    }

    public static string TeamName(string abbr)
    {
        var p = System.Linq.Enumerable.FirstOrDefault(QualeNix.Generation.LeagueData.Provinces, x => x.Abbr == abbr);
        return p == null ? abbr
            : p.Province == "Industriales" ? $"{p.Nickname} · Industriales" : $"{p.Nickname} de {p.Province}";
    }

    public static readonly string[] Occ = { "PRI", "ART", "IND", "IJV", "MAY", "MTZ", "CFG", "SSP" };
    public static readonly string[] Ori = { "VCL", "CAV", "CMG", "LTU", "HOL", "GRA", "SCU", "GTM" };
}
