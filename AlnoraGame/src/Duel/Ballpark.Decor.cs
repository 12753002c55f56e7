using System;
using System.Collections.Generic;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

/// <summary>The park's set dressing baked into the world layer: the props of its data and the banners hung on its
/// light towers.</summary>
public partial class Ballpark : Control
{
    /// <summary>Every prop of the park, each through its own painter. near: only the props inside the hi-res near
    /// rectangle, drawn again over its bake.</summary>
    void PaintProps(Layer l, float k, Vector2 sun, bool near)
    {
        if (_geo == null) return;
        foreach (var p in _geo.Style.Props)
        {
            var w = PropWorld(p);
            if (near && !_nearRect.HasPoint(w)) continue;
            _propPos = w;
            var pp = new PropPen(l, B(w.X, w.Y), Mathf.DegToRad(p.Rot ?? 0f), 1f, k, sun);
            pp.At();
            switch (p.Kind.ToLowerInvariant())
            {
                case "kite": PropKite(in pp, p); break;
                case "flag": PropFlag(in pp, p); break;
                case "dirt": case "dirtpatch": PropDirtPatch(in pp, p); break;
                case "billboard": PropBillboard(in pp, p); break;
                case "railcar": PropRailcar(in pp, p); break;
                case "bus": PropBus(in pp, p); break;
                case "tractor": PropTractor(in pp, p); break;
                case "bicitaxi": PropBicitaxi(in pp, p); break;
                case "cart": PropCart(in pp, p); break;
                case "animal": PropAnimal(in pp, p); break;
                case "windsock": PropWindsock(in pp, p); break;
                case "clothesline": PropClothesline(in pp, p); break;
                case "arrow": PropArrow(in pp, p); break;
                case "chest": PropChest(in pp, p); break;
                case "tracks": PropTracks(in pp, p); break;
                case "elephant": PropElephant(in pp, p, p.Scale ?? 1f, PropStone); break;
                case "bust":
                {
                    // The statue's metal: bronze unless the data asks for verdigris or plain stone.
                    Color br = (p.Model ?? "").ToLowerInvariant() switch
                    {
                        "verdigris" => PropVerdigris, "stone" => PropStone, _ => PropBronze,
                    };
                    br = PCol(p.Col, br);
                    float sc = (p.Scale ?? 1f) * FigScale;
                    PropBust(in pp, br, br.Lightened(0.3f), br.Darkened(0.35f), PCol(p.Col2, PropStone), sc * pp.K, sc);
                    break;
                }
                case "domino": PropDomino(in pp, p); break;
            }
            l.DrawSetTransform(Vector2.Zero);
        }
    }

    /// <summary>A prop's place in the world: its x, y when given; else th (degrees off the centre-field line) and r
    /// (metres) from home, or from the stands' centre when it stands in the stands.</summary>
    Vector2 PropWorld(ParkData.Prop p)
    {
        if (p.X is float x && p.Y is float y) return new Vector2(x, y);
        if (string.Equals(p.Place, "stands", StringComparison.OrdinalIgnoreCase)) return StandsAt(_geo.PhiOfTh(p.Th), p.R);
        return ParkShader.Polar(p.Th, p.R);
    }

    /// <summary>A domino table: the board with its tiles and the four players round it.</summary>
    void PropDomino(in PropPen pp, ParkData.Prop p)
    {
        var L = pp.L; float b = (p.Scale ?? 1f) * pp.K;
        if (pp.Shadows)
        {
            ShadowAdd(RectPts(new Rect2(-0.6f * b, -0.6f * b, 1.2f * b, 1.2f * b)), Vector2.Zero, pp.Sh(0.8f * (p.Scale ?? 1f)));
            ShadowEnd(L, PropShadow);
        }
        var wood = PCol(p.Col, Color.FromHtml("#7A5232")).Lerp(PropWorn, 0.2f * _wear);
        for (int i = 0; i < 4; i++)
        {
            // One player to a side: shoulders in a shirt, head and hair over them.
            float a = i * Mathf.Pi / 2f;
            var at = new Vector2(MathF.Cos(a), MathF.Sin(a)) * 0.95f * b;
            L.DrawColoredPolygon(Ellipse(at, 0.32f * b, 0.22f * b), DominoShirts[i % DominoShirts.Length]);
            L.DrawCircle(at, 0.15f * b, PropSkin);
            L.DrawCircle(at + new Vector2(MathF.Cos(a), MathF.Sin(a)) * 0.04f * b, 0.12f * b, DominoHair[i % DominoHair.Length]);
        }
        L.DrawRect(new Rect2(-0.6f * b, -0.6f * b, 1.2f * b, 1.2f * b), wood.Darkened(0.25f));
        L.DrawRect(new Rect2(-0.54f * b, -0.54f * b, 1.08f * b, 1.08f * b), wood);
        var ivory = PCol(p.Col2, Color.FromHtml("#F2EEE4"));
        int n = Math.Clamp(p.N ?? 7, 1, 12);
        for (int i = 0; i < n; i++)
        {
            // The tiles run in a line that turns at the table's edge.
            bool upright = i % 4 == 3;
            var c = new Vector2(-0.4f * b + (i % 6) * 0.16f * b, (i / 6) * 0.3f * b - 0.1f * b);
            DominoTile(L, c, 0.08f * b, 0.15f * b, ivory, upright);
        }
    }

    // ─── tower banners ───

    /// <summary>Where the banners of the park's light towers hang: each on its tower's lamp head, turned to face
    /// home, its text split into lines, its colours and its height band.</summary>
    public static List<TowerBannerPlace> PlaceBanners(ParkGeometry g)
    {
        var list = new List<TowerBannerPlace>();
        int k = 0;
        foreach (var (c, t) in g.TowerPositions())
        {
            int tower = k++;
            if (t.Banner is not { } bn) continue;
            var head = ParkShader.TowerHead(c, t, out _);
            // The banner faces home: its cloth hangs on the side of the tower toward the field.
            var toHome = (-head).Normalized();
            bool back = bn.Art == "back";
            var pos = head + toHome * (back ? -1.2f : 1.2f);
            float sc = bn.Scale ?? 1f;
            float w = BannerW * 0.5f * sc, h = 3.2f * sc;
            // At 0 is the tower's top (the lamps), 1 its middle; the band drops accordingly.
            float drop = (bn.At ?? 0f) * 9f;
            float z1 = 33f - drop, z0 = z1 - h * 2.8f;
            var lines = (bn.Text ?? "").Split(new[] { '\n', '|' }, StringSplitOptions.RemoveEmptyEntries);
            var cloth = PCol(bn.Bg, BannerCloth);
            var ink = PCol(bn.Col, cloth.Luminance > 0.5f ? BannerBlue : BannerWhite);
            list.Add(new TowerBannerPlace(tower, head, pos, MathF.Atan2(toHome.Y, toHome.X) + Mathf.Pi / 2f, w, h,
                lines, ink, cloth, BannerRed, bn.Art == "flag", bn.Art == "portrait", back, drop, z0, z1));
        }
        return list;
    }

    /// <summary>Paints the tower banners into the world bake: shadow, waving cloth, trim, the flag's star or the
    /// text lines, and the ties to the tower.</summary>
    void PaintBanners(Layer l, ParkGeometry g, float k, Vector2 sun)
    {
        foreach (var bn in PlaceBanners(g))
        {
            var c = B(bn.Pos.X, bn.Pos.Y);
            float w = bn.W * k, h = bn.H * k;
            // Cloth: the top edge straight, the bottom waving (13 points, left to right along the bottom).
            BnCloth[0] = new Vector2(-w / 2, -h / 2); BnCloth[1] = new Vector2(w / 2, -h / 2);
            for (int i = 0; i <= 10; i++)
            {
                float u = i / 10f;
                BnCloth[2 + i] = new Vector2(w / 2 - u * w, h / 2 + MathF.Sin(u * Mathf.Tau * 1.5f) * 0.08f * h);
                BnClothCol[2 + i] = bn.Cloth.Darkened(0.08f * MathF.Abs(MathF.Sin(u * Mathf.Tau * 1.5f)));
            }
            BnClothCol[0] = BnClothCol[1] = bn.Cloth.Lightened(0.05f);
            if (sun != Vector2.Zero)
            {
                l.DrawSetTransform(c + sun * (bn.Z1 / 10f), -bn.Rot);
                l.DrawColoredPolygon(BnCloth, new Color(PropShadow, 0.18f));
            }
            l.DrawSetTransform(c, -bn.Rot);
            l.DrawPolygon(BnCloth, BnClothCol);
            l.DrawPolyline(BnCloth, BannerWhite.Darkened(0.5f), Math.Max(1f, 0.06f * k), true);
            // Trim along the top: a red band and its white edge.
            for (int i = 0; i < 9; i++)
            {
                float u = i / 8f;
                BnTrim[i] = new Vector2(-w / 2 + u * w, -h / 2);
                BnTrim[17 - i] = new Vector2(-w / 2 + u * w, -h / 2 + 0.16f * h);
            }
            l.DrawColoredPolygon(BnTrim, bn.TieCol);
            if (bn.Flag)
            {
                for (int i = 0; i < BnStar.Length; i++)
                {
                    float a = -Mathf.Pi / 2 + i * Mathf.Pi / 5f, r = (i % 2 == 0 ? 1f : 0.42f) * 0.32f * h;
                    BnStar[i] = new Vector2(MathF.Cos(a), MathF.Sin(a)) * r + new Vector2(0f, 0.08f * h);
                }
                l.DrawColoredPolygon(BnStar, bn.Ink);
            }
            else if (bn.Lines.Length > 0)
            {
                float lh = 0.7f * h / bn.Lines.Length;
                int fs = Math.Max(4, (int)(lh * 0.9f));
                for (int i = 0; i < bn.Lines.Length; i++)
                {
                    string s = bn.Lines[i];
                    float tw = Fonts.DisplayBold.GetStringSize(s, HorizontalAlignment.Left, -1, fs).X;
                    int f2 = tw > w * 0.92f ? Math.Max(4, (int)(fs * w * 0.92f / tw)) : fs;
                    DuelArt.Text(l, Fonts.DisplayBold, f2, s, new Vector2(0f, -h / 2 + 0.2f * h + lh * (i + 0.5f)), bn.Ink);
                }
            }
            // Ties from the top corners back to the tower.
            var head = B(bn.Head.X, bn.Head.Y) - c;
            var hr = head.Rotated(bn.Rot);
            l.DrawLine(new Vector2(-w / 2, -h / 2), hr, bn.TieCol.Darkened(0.3f), Math.Max(1f, 0.05f * k), true);
            l.DrawLine(new Vector2(w / 2, -h / 2), hr, bn.TieCol.Darkened(0.3f), Math.Max(1f, 0.05f * k), true);
            l.DrawSetTransform(Vector2.Zero);
        }
    }
}
