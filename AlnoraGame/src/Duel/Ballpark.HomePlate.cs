/*
 * Draws the home-plate area, the figures' name tags and a developer pose sheet for the ballpark,
 * and exposes camera data for a zoomed inset. Name tags use a box from TagBox for each numbered
 * slot; PaintNameTags runs LayoutTags and then FigLabel draws each box from the _tagReq, _tagBox
 * and _tagSlot arrays. InitHome wires the layer painters. When HomeLens.Redraw is set, three patch
 * layers resample viewport textures inside a disc of radius PatchR, and PaintHome chooses one
 * chalk layout by HomeLens.Style. The inset members convert world points through ToS and _camZ,
 * and AttachInset adds InsetLayer to canvas items so a second view can render them.
 */
using System;
using System.Linq;
using Godot;
using QualeNix;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

public partial class Ballpark : Control
{
    /// <summary>
    /// Returns the screen box for a figure's label in the given slot. Slot 0, and any number
    /// outside 1 to 6, is the home box chosen by r.At. Slots 1 and 5 stack one and two steps
    /// further out, slots 2 and 6 use the vertical alternative, and slots 3 and 4 use the remaining
    /// sides. For example, with _camZ 4 the font size is clamp(13.6) = 13, the height is 17 and the
    /// step is 19.
    /// </summary>
    Rect2 TagBox(ref FigReq r, int slot)
    {
        // The font size follows zoom but stays between 12 and 15; FigLabel repeats this formula,
        // so the two must change together.
        int fontSize = (int)Mathf.Clamp(_camZ * 3.4f, 12f, 15f);
        float width = LabelW(r.Label, fontSize) + 9f;
        float height = fontSize + 4;
        float step = height + 2f;
        Vector2 foot = _cam.ToS(r.A.Pos.X, r.A.Pos.Y);
        // Head and mid-body heights are measured up from the foot in figure units scaled by _cam.S
        // * _cam.Z, so label spacing grows with zoom.
        float headY = foot.Y - _cam.S * _cam.Z * 1.8f;
        float midY = foot.Y - _cam.S * _cam.Z * 0.85f;
        float sideGap = _cam.S * _cam.Z * 0.3f + 5f;
        var below = new Vector2(foot.X - width / 2f, foot.Y + 8f);
        var above = new Vector2(foot.X - width / 2f, headY - 4f - height);
        var left = new Vector2(foot.X - sideGap - width, midY - height / 2f);
        var right = new Vector2(foot.X + sideGap, midY - height / 2f);
        Vector2 home = r.At switch
        {
            LabelAt.Above => above,
            LabelAt.Left => left,
            _ => below,
        };
        // Stacking moves away from the figure: upward (negative Y) for Above and Left labels,
        // downward otherwise.
        Vector2 stack = r.At is LabelAt.Above or LabelAt.Left ? new Vector2(0f, -step) : new Vector2(0f, step);
        // alt is the above box for an Above label and the below box for any other side, and
        // altStack steps further in that same direction.
        Vector2 alt = r.At == LabelAt.Above ? above : below;
        Vector2 altStack = r.At == LabelAt.Above ? new Vector2(0f, -step) : new Vector2(0f, step);
        // For Left labels, slots 3 and 4 fall back to above and below; for other sides they use
        // right and left.
        Vector2 pos = slot switch
        {
            1 => home + stack,
            2 => alt,
            3 => r.At == LabelAt.Left ? above : right,
            4 => r.At == LabelAt.Left ? below : left,
            5 => home + stack * 2f,
            6 => alt + altStack,
            _ => home,
        };
        // The width is the measured text width plus 9 px of padding; FigLabel insets the text by
        // 4.5 px.
        return new Rect2(pos, width, height);
    }

    /// <summary>
    /// LayoutTags must run first, because FigLabel reads the tag arrays it fills for indices below
    /// _nameN. Possession is painted last, so it lies above the tags.
    /// </summary>
    void PaintNameTags(Layer l)
    {
        LayoutTags();
        for (int i = 0; i < _nameN; i++)
            FigLabel(l, i);
        PaintPossession(l);
    }

    /// <summary>
    /// Draws tag i in its laid-out box: an optional leader line, then a 2 px offset drop shadow, an
    /// ink body, a 2.2 px team-coloured underline and the cream text. Every colour is scaled by the
    /// request's alpha.
    /// </summary>
    void FigLabel(CanvasItem ci, int i)
    {
        ref FigReq req = ref _fr[_tagReq[i]];
        Rect2 box = _tagBox[i];
        string text = req.Label;
        FigTeam team = req.Team;
        float alpha = req.Alpha;
        Font font = Fonts.DisplayBold;
        int fontSize = (int)Mathf.Clamp(_camZ * 3.4f, 12f, 15f);
        float height = fontSize + 4;
        int slot = _tagSlot[i];
        // Slots 1, 5 and 6 are stacked away from the figure, so a leader line links the box back
        // to the figure.
        if (slot is 1 or 5 or 6)
        {
            Vector2 foot = _cam.ToS(req.A.Pos.X, req.A.Pos.Y);
            // A box whose top lies below the foot hangs under the figure, so the line goes to the
            // foot. Otherwise it goes to a point 1.65 figure units up the body.
            bool underneath = box.Position.Y > foot.Y;
            Vector2 anchor = underneath ? foot : foot - new Vector2(0f, _cam.S * _cam.Z * 1.65f);
            // The line starts on the box edge that faces the anchor, at the anchor's X clamped 3
            // px inside the box ends.
            var from = new Vector2(Mathf.Clamp(anchor.X, box.Position.X + 3f, box.End.X - 3f), underneath ? box.Position.Y : box.End.Y);
            ci.DrawLine(from, anchor, new Color(DuelArt.Ink, 0.75f * alpha), 1.2f, true);
        }
        ci.DrawRect(new Rect2(box.Position + new Vector2(2f, 2f), box.Size), new Color(0f, 0f, 0f, 0.32f * alpha));
        ci.DrawRect(box, new Color(DuelArt.Ink, alpha));
        ci.DrawRect(new Rect2(box.Position.X, box.End.Y - 2.2f, box.Size.X, 2.2f), new Color(team.Line, alpha));
        // The baseline sits at the box's vertical middle plus 0.34 of the font size.
        ci.DrawString(font, new Vector2(box.Position.X + 4.5f, box.Position.Y + height / 2f + fontSize * 0.34f), text,
            HorizontalAlignment.Left, -1f, fontSize, new Color(DuelArt.Cream, alpha));
    }

    /// <summary>
    /// Draws one nearly transparent 2×2 rectangle into the given painter.
    /// </summary>
    static void WarmGroup(Painter2D n)
    {
        n.DrawRect(new Rect2(2f, 2f, 2f, 2f), new Color(0f, 0f, 0f, 0.02f));
    }

    /// <summary>
    /// Runs once per _figWarm flag. It draws every figure, its shadow and a loose bat into _batch,
    /// then draws again at four times S, and calls Discard instead of Flush. It sets _figDirty and
    /// _figLast to -1 afterwards, so the next normal paint does not reuse cached figure state.
    /// </summary>
    void WarmFigures(Layer l)
    {
        if (_figWarm)
            return;
        _figWarm = true;
        EnsureFigures();
        for (int i = 0; i < _frN; i++)
        {
            _figP.Draw(l, _batch, _fr[i].A, in _cam);
            _figP.Shadow(_batch, _fr[i].A, in _cam, Vector2.One, Colors.Black);
        }
        _figP.LooseBat(_batch, in _cam, Vector2.Zero, 1f, 0f);
        // The second pass raises S by 4 so the close-up scale is drawn as well.
        FigCam close = _cam;
        close.S *= 4f;
        for (int i = 0; i < _frN; i++)
            _figP.Draw(l, _batch, _fr[i].A, in close);
        _batch.Discard();
        _figDirty = true;
        _figLast = -1f;
    }

    /// <summary>
    /// Fills the 16 sheet actors: side 0 (home) uses indices 0 to 7 and side 1 (away) uses 8 to 15,
    /// one per pose. Pose 3 is the mirrored, left-throwing pitcher, and pose 5 is the batter with
    /// SwingK 0. Numbers come from pose*7 + 3 + side*20, so away pose 2 shows 37. Skin is (pose +
    /// side*3) % 6, so away pose 4 gets skin 1.
    /// </summary>
    public void DevFigurinSheet(Team home, Team away)
    {
        _sheet = true;
        _home = home;
        _away = away;
        FigKit.LoadSkins();
        FigTeam[] kits = { TeamKit(home), TeamKit(away) };
        string[] names = { "LISTO", "CORRE", "TIRA", "ZURDO", "RECEPTOR", "AL BATE", "PLANCHA", "ESPALDA" };
        for (int side = 0; side < 2; side++)
        {
            for (int pose = 0; pose < 8; pose++)
            {
                FigActor actor = _sheetA[side * 8 + pose];
                actor.Kit = new FigKit
                {
                    Id = pose,
                    Name = names[pose],
                    Num = (pose * 7 + 3 + side * 20).ToString(),
                    Skin = (pose + side * 3) % 6,
                    Team = kits[side],
                    ThrowsL = pose == 3,
                };
                actor.Role = pose switch
                {
                    1 => FigRole.Runner,
                    3 => FigRole.Pitcher,
                    4 => FigRole.Catcher,
                    5 => FigRole.Batter,
                    _ => FigRole.Fielder,
                };
                actor.Mirror = pose == 3;
                actor.SwingK = pose == 5 ? 0 : 1;
                actor.Pos = Vector2.Zero;
                FigPose figPose = pose switch
                {
                    0 => FigPose.Ready,
                    1 => FigPose.Run(1.2f, 1f),
                    2 => FigPose.Cock,
                    3 => FigPose.Kick,
                    4 => FigPose.Crouch,
                    5 => FigPose.Stance,
                    6 => FigPose.Layout,
                    _ => FigPose.Stand,
                };
                // Per-pose facing angles in radians, applied through Pose.
                float facing = pose switch
                {
                    0 => -2.0707965f,
                    1 => -0.25f,
                    2 => -0.35f,
                    3 => -0.6707964f,
                    4 => -1.5707964f,
                    5 => -0.1f,
                    6 => 2.8915927f,
                    _ => 1.8207964f,
                };
                actor.Reset();
                actor.Pose(in figPose, 0f, facing, Vector2.Zero, true);
            }
        }
        // Requests a repaint so the sheet appears.
        RedrawDyn();
    }

    /// <summary>
    /// Lays the sheet out as 8 columns by 2 rows of 210 px cells, centred horizontally and placed
    /// 20 px above the bottom edge. The cell width is min(170, Size.X / 8.4); at 1280 px wide that
    /// is about 152.4. Each cell gets its own camera, with Half set to 34 px above the cell bottom
    /// and S = 210*0.6/34.984, about 3.6.
    /// </summary>
    void PaintSheet(Layer l)
    {
        float cellW = Math.Min(170f, Size.X / 8.4f);
        float cellH = 210f;
        float x0 = (Size.X - cellW * 8f) / 2f;
        float y0 = Size.Y - cellH * 2f - 20f;
        l.DrawRect(new Rect2(x0 - 8f, y0 - 8f, cellW * 8f + 16f, cellH * 2f + 16f), new Color(DuelArt.Paper, 0.92f));
        for (int row = 0; row < 2; row++)
        {
            for (int col = 0; col < 8; col++)
            {
                FigActor actor = _sheetA[row * 8 + col];
                var cell = new Rect2(x0 + col * cellW, y0 + row * cellH, cellW, cellH);
                l.DrawRect(cell.Grow(-3f), new Color(DuelArt.Ink, 0.08f));
                var cam = new FigCam
                {
                    Half = new Vector2(cell.GetCenter().X, cell.End.Y - 34f),
                    C = Vector2.Zero,
                    Z = 20f,
                    S = cellH * 0.6f / 34.984f,
                };
                _figP.Draw(l, _batch, actor, in cam);
                // The batch is flushed after each figure, so that figure is on the layer before
                // its name label is drawn over it.
                _batch.Flush(l.GetCanvasItem());
                l.DrawString(Fonts.DisplayBold, new Vector2(cell.Position.X + 8f, cell.End.Y - 10f), actor.Kit.Name,
                    HorizontalAlignment.Left, -1f, 14, DuelArt.Ink);
            }
        }
    }

    public float PitchEndX { get; set; }

    /// <summary>
    /// Radius of the resampled home patch in world units: 3.85 for style B3, 3.6 otherwise. It also
    /// sets where the B1 foul strips start and where the B3 foul lines end.
    /// </summary>
    static float PatchR => HomeLens.Style == HomeLens.Kind.B3 ? 3.85f : 3.6f;

    /// <summary>
    /// Every layer is set to cover the full rect. The three patch layers get painters and parents
    /// only when HomeLens.Redraw is set. Each patch layer gets its own ShaderMaterial because
    /// PaintPatch sets off_px on it separately. The shader is loaded once and reused through ??=.
    /// </summary>
    void InitHome()
    {
        foreach (Layer layer in new[] { _basePatch, _midPatch, _nearPatch, _nearTop })
            layer.SetAnchorsPreset(LayoutPreset.FullRect);
        if (HomeLens.Redraw)
        {
            _eraseShader ??= GD.Load<Shader>("res://assets/shaders/home_chalk_erase.gdshader");
            _basePatch.Painter = l => PaintPatch(l, 0);
            _basePatch.Material = new ShaderMaterial { Shader = _eraseShader };
            _midPatch.Painter = l => PaintPatch(l, 1);
            _midPatch.Material = new ShaderMaterial { Shader = _eraseShader };
            _nearPatch.Painter = l => PaintPatch(l, 2);
            _nearPatch.Material = new ShaderMaterial { Shader = _eraseShader };
            _base.AddChild(_basePatch);
            _mid.AddChild(_midPatch);
            _near.AddChild(_nearPatch);
        }
        // The top layer draws the diamond and props only while the near lens is on and the park is
        // shown.
        _nearTop.Painter = l =>
        {
            if (!_nearOn || !_shown)
                return;
            PaintDiamond(l, _s);
            PaintProps(l, _s, SunPx(_s), true);
        };
        _near.AddChild(_nearTop);
    }

    /// <summary>
    /// Follows InitHome: the patch layers are redrawn only when Redraw is set, since only then do
    /// they have painters and parents.
    /// </summary>
    void RedrawHome()
    {
        _nearTop.QueueRedraw();
        if (!HomeLens.Redraw)
            return;
        _basePatch.QueueRedraw();
        _midPatch.QueueRedraw();
        _nearPatch.QueueRedraw();
    }

    /// <summary>
    /// Paints the home disc for layer 0 (base), 1 (mid) or 2 (near) using that lens's viewport
    /// texture, world source rect and screen scale. Mid and near return early while their lens is
    /// off. Each of the PatchPts points on a circle of radius PatchR goes to the screen through B.
    /// Its UV is taken within src with Y flipped, so for the base layer u = (x + 200) / WorldW.
    /// </summary>
    void PaintPatch(Layer l, int which)
    {
        if (_park == null || !_shown)
            return;
        Texture2D tex;
        Rect2 src;
        float scale;
        switch (which)
        {
            case 0:
                tex = _vp[_cur].GetTexture();
                src = new Rect2(-200f, 200f - ParkGeometry.WorldH, ParkGeometry.WorldW, ParkGeometry.WorldH);
                scale = _s;
                break;
            case 1:
                if (!_midOn)
                    return;
                tex = _vpMid.GetTexture();
                src = MidRect;
                scale = _midS;
                break;
            default:
                if (!_nearOn)
                    return;
                tex = _vpNear.GetTexture();
                src = _nearRect;
                scale = _nearS;
                break;
        }
        ((ShaderMaterial)l.Material).SetShaderParameter("off_px", 0.45f * scale);
        for (int i = 0; i < PatchPts.Length; i++)
        {
            float ang = i * MathF.Tau / PatchPts.Length;
            Vector2 p = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * PatchR;
            PatchPts[i] = B(p.X, p.Y);
            PatchUv[i] = new Vector2((p.X - src.Position.X) / src.Size.X, (src.End.Y - p.Y) / src.Size.Y);
        }
        l.DrawPolygon(PatchPts, PatchCol, PatchUv, tex);
        // Only style B1 extends the patch with two foul strips at 45° to each side. Each strip is
        // 2*FoulStripHalf wide and runs from 0.4 inside the disc edge out to FoulJoinR, so it
        // overlaps the disc rather than leaving a seam.
        if (HomeLens.Style != HomeLens.Kind.B1)
            return;
        foreach (int side in new[] { -1, 1 })
        {
            Vector2 dir = new Vector2(side, 1f).Normalized();
            Vector2 across = new Vector2(-dir.Y, dir.X) * FoulStripHalf;
            Vector2 start = dir * (PatchR - 0.4f);
            Vector2 end = dir * FoulJoinR;
            Vector2[] quad = { start - across, end - across, end + across, start + across };
            for (int i = 0; i < 4; i++)
            {
                StripPts[i] = B(quad[i].X, quad[i].Y);
                StripUv[i] = new Vector2((quad[i].X - src.Position.X) / src.Size.X, (src.End.Y - quad[i].Y) / src.Size.Y);
            }
            l.DrawPolygon(StripPts, StripCol, StripUv, tex);
        }
    }

    /// <summary>
    /// Starts from off-white and warms it by _warm (red ×1.1, blue ×0.8). It then moves toward grey
    /// by _night, so at _night 1 the result is exactly (0.91, 0.9, 0.86).
    /// </summary>
    Color ChalkCol()
    {
        Color chalk = Color.Color8(238, 236, 226);
        chalk = chalk.Lerp(new Color(chalk.R * 1.1f, chalk.G * 0.97f, chalk.B * 0.8f), _warm);
        return chalk.Lerp(new Color(0.91f, 0.9f, 0.86f), _night);
    }

    Vector2 W(Vector2 p) => B(p.X, p.Y);

    /// <summary>
    /// Converts world points to the screen and expands the polyline by wM*_s/2 on each side, so the
    /// stroke is wM world units wide. Round joins are used, with square or butt ends. The offset
    /// can return several polygons, and each is filled.
    /// </summary>
    void ChalkLine(Layer l, Vector2[] pts, float wM, Color c, bool square = false)
    {
        var screen = new Vector2[pts.Length];
        for (int i = 0; i < pts.Length; i++)
            screen[i] = W(pts[i]);
        foreach (Vector2[] poly in Geometry2D.OffsetPolyline(screen, wM * _s / 2f, Geometry2D.PolyJoinType.Round,
                     square ? Geometry2D.PolyEndType.Square : Geometry2D.PolyEndType.Butt))
            l.DrawColoredPolygon(poly, c);
    }

    /// <summary>
    /// The plate is a five-sided shape 0.432 wide and 0.432 deep, with its point at the origin,
    /// mapped through HomeLens.MapHome. It is drawn as a shadow offset by (0.05, 0.06)*M, then an
    /// ink rim grown outward by 0.035*M, then the fill, which is the chalk colour blended 55%
    /// toward tan.
    /// </summary>
    void PaintPlate(Layer l, Color white)
    {
        const float halfW = 0.216f, depth = 0.432f;
        Vector2[] plate =
        {
            new(-halfW, depth), new(halfW, depth), new(halfW, depth / 2f), new(0f, 0f), new(-halfW, depth / 2f),
        };
        var pts = new Vector2[5];
        for (int i = 0; i < 5; i++)
            pts[i] = W(HomeLens.MapHome(plate[i]));
        float rim = 0.035f * HomeLens.M * _s;
        Vector2 shadowOff = new Vector2(0.05f, 0.06f) * HomeLens.M * _s;
        var shadow = new Vector2[5];
        for (int i = 0; i < 5; i++)
            shadow[i] = pts[i] + shadowOff;
        l.DrawColoredPolygon(shadow, new Color(FigPainter.Ink, 0.28f));
        foreach (Vector2[] poly in Geometry2D.OffsetPolygon(pts, rim, Geometry2D.PolyJoinType.Miter))
            l.DrawColoredPolygon(poly, new Color(FigPainter.Ink, 0.9f));
        l.DrawColoredPolygon(pts, white.Lerp(new Color(0.8f, 0.76f, 0.68f), 0.55f));
    }

    /// <summary>
    /// Picks the chalk layout for the current style; any other style draws no markings.
    /// </summary>
    void PaintHome(Layer l)
    {
        Color chalk = ChalkCol();
        switch (HomeLens.Style)
        {
            case HomeLens.Kind.B1:
                HomeUniform(l, chalk);
                return;
            case HomeLens.Kind.B2:
                HomeClean(l, chalk);
                return;
            case HomeLens.Kind.B3:
                HomeStage(l, chalk);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Draws a batter's box on each side spanning x from 0.368*M to that plus B1BoxW, and y from
    /// B1BoxY0 to 0.85. It also draws catcher's-box lines at ±0.546*M running back to y -3.5,
    /// closed by one shared back line after the loop.
    /// </summary>
    void HomeUniform(Layer l, Color ch)
    {
        float m = HomeLens.M;
        float hy = HomeLens.H.Y;
        float inner = 0.368f * m;
        float outer = inner + B1BoxW;
        float top = B1BoxY0;
        float bottom = 0.85f;
        float catcherX = 0.546f * m;
        float back = -3.5f;
        foreach (int side in new[] { -1, 1 })
        {
            var p0 = new Vector2(side * inner, top);
            var p1 = new Vector2(side * outer, top);
            var p2 = new Vector2(side * outer, bottom);
            var p3 = new Vector2(side * inner, bottom);
            foreach (var (u, v) in new[] { (p0, p1), (p1, p2), (p2, p3), (p3, p0) })
                ChalkLine(l, new[] { u, v }, 0.13f, ch, true);
            ChalkLine(l, new[] { new Vector2(side * catcherX, top), new Vector2(side * catcherX, back) }, 0.13f, ch, true);
            Vector2 dir = new Vector2(side, 1f).Normalized();
            // The foul line starts at x = 0.85 + H.Y*(M - 1). With M = 1 this is (0.85, 0.85),
            // exactly on the 45° diagonal.
            var from = new Vector2(side * (bottom - hy + m * hy), bottom);
            Vector2 to = dir * FoulJoinR;
            // The foul line is split into 12 segments whose width tapers from 0.13 to 0.3 by their
            // midpoint; the first is about 0.137. Every segment but the last has square ends, so
            // the joins overlap.
            for (int i = 0; i < 12; i++)
            {
                float t0 = i / 12f;
                float t1 = (i + 1) / 12f;
                ChalkLine(l, new[] { from.Lerp(to, t0), from.Lerp(to, t1) }, Mathf.Lerp(0.13f, 0.3f, (t0 + t1) / 2f), ch, i < 11);
            }
        }
        ChalkLine(l, new[] { new Vector2(-catcherX, back), new Vector2(catcherX, back) }, 0.13f, ch, true);
    }

    /// <summary>
    /// Draws only corner brackets: four L marks per side at the corners of x 0.82 to 2.3 and y -1.6
    /// to 1.15, with 0.42-long arms that dx and dy turn toward the box interior.
    /// </summary>
    void HomeClean(Layer l, Color ch)
    {
        foreach (int side in new[] { -1, 1 })
        {
            foreach (var (x, y, dx, dy) in new[] { (0.82f, -1.6f, 1, 1), (2.3f, -1.6f, -1, 1), (2.3f, 1.15f, -1, -1), (0.82f, 1.15f, 1, -1) })
            {
                var corner = new Vector2(side * x, y);
                ChalkLine(l, new[] { corner + new Vector2(side * dx * 0.42f, 0f), corner, corner + new Vector2(0f, dy * 0.42f) }, 0.13f, ch, true);
            }
        }
    }

    /// <summary>
    /// Fills a faint 96-point disc of radius StageR around StageC, then draws an ink ring at 3.465
    /// and a chalk ring at StageR. It adds boxes spanning x 0.95 to 2.35 and y -1.6 to 1.2. The
    /// foul lines run along each diagonal between the point where the diagonal meets a circle of
    /// radius 3.5 about StageC and the point PatchR + 0.6 along it.
    /// </summary>
    void HomeStage(Layer l, Color ch)
    {
        var disc = new Vector2[96];
        for (int i = 0; i < 96; i++)
        {
            float ang = i * MathF.Tau / 96f;
            disc[i] = W(StageC + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * StageR);
        }
        l.DrawColoredPolygon(disc, new Color(DuelArt.Cream, 0.1f));
        Ring(l, 3.465f, 0.07f, FigPainter.Ink);
        Ring(l, StageR, 0.16f, ch);
        foreach (int side in new[] { -1, 1 })
        {
            var p0 = new Vector2(side * 0.95f, -1.6f);
            var p1 = new Vector2(side * 2.35f, -1.6f);
            var p2 = new Vector2(side * 2.35f, 1.2f);
            var p3 = new Vector2(side * 0.95f, 1.2f);
            foreach (var (u, v) in new[] { (p0, p1), (p1, p2), (p2, p3), (p3, p0) })
                ChalkLine(l, new[] { u, v }, 0.12f, ch, true);
            Vector2 dir = new Vector2(side, 1f).Normalized();
            float reach = RayCircle(dir, StageC, 3.5f);
            ChalkLine(l, new[] { dir * reach, dir * (PatchR + 0.6f) }, 0.3f, ch, false);
        }
    }

    /// <summary>
    /// Solves |t*dir - c|² = r² for a unit dir and returns the larger root, t = dir·c +
    /// sqrt((dir·c)² - |c|² + r²). With c at the origin and r 3.5 it returns 3.5. A negative
    /// discriminant is clamped to 0, which gives the point of closest approach.
    /// </summary>
    static float RayCircle(Vector2 dir, Vector2 c, float r)
    {
        float along = dir.Dot(c);
        float disc = along * along - (c.LengthSquared() - r * r);
        return along + Mathf.Sqrt(Math.Max(0f, disc));
    }

    /// <summary>
    /// A full circle of 160 segments with a stroke of wM world units, without antialiasing.
    /// </summary>
    void Ring(Layer l, float r, float wM, Color c)
    {
        l.DrawArc(W(StageC), r * _s, 0f, MathF.Tau, 160, c, wM * _s, false);
    }

    public event Action? InsetWake;

    public bool InsetShow => _insShow;

    public Vector2 InsetCentre => _insC;

    /// <summary>
    /// The zoom is stored as a logarithm, so Exp keeps it positive; _insLz 0 gives zoom 1.
    /// </summary>
    public float InsetZoom => Mathf.Exp(_insLz);

    public string InsetLabel => _insLabel;

    public bool InsetPair => _insPair;

    public int InsetVersion => _insVer;

    /// <summary>
    /// Returns null without a play or while the ball is hidden. The ground position is lifted on
    /// the screen by height BZ * _camZ * 0.9, with negative heights treated as 0.
    /// </summary>
    public Vector2? InsetBallScreen()
    {
        var play = _fp;
        if (play == null || !play.BallVisible)
            return null;
        return ToS(new Vector2((float)play.BX, (float)play.BY)) - new Vector2(0f, Math.Max(0f, (float)play.BZ) * _camZ * 0.9f);
    }

    /// <summary>
    /// The picture size is updated on every call, but setup runs only once. It turns off clipping,
    /// adds InsetLayer to this control's subtree and every CanvasItem ancestor, and marks children
    /// that enter the tree later.
    /// </summary>
    public void AttachInset(Vector2 pic)
    {
        _insPic = pic;
        if (_insetOn)
            return;
        _insetOn = true;
        ClipContents = false;
        MarkInset(this);
        for (Node? n = GetParent(); n != null; n = n.GetParent())
        {
            if (n is CanvasItem ci)
                ci.VisibilityLayer |= InsetLayer;
        }
        ChildEnteredTree += c => MarkInset(c);
    }

    /// <summary>
    /// Recurses through the subtree but stops at SubViewports. It skips _wash and _worldWarm
    /// together with all of their children.
    /// </summary>
    void MarkInset(Node n)
    {
        if (n is SubViewport)
            return;
        if (n == _wash || n == _worldWarm)
            return;
        if (n is CanvasItem ci)
            ci.VisibilityLayer |= InsetLayer;
        foreach (Node child in n.GetChildren())
            MarkInset(child);
    }

    public Rect2 InsetCull
    {
        get => _insCull;
        set => _insCull = value;
    }

    /// <summary>
    /// The control's own rect, merged with the inset cull rect only when that rect has positive
    /// width.
    /// </summary>
    Rect2 FigCull => _insCull.Size.X > 0f
        ? new Rect2(Vector2.Zero, Size).Merge(_insCull)
        : new Rect2(Vector2.Zero, Size);

    /// <summary>
    /// Sets the layer's custom bounds to the world span (-200, 200) to (200, -80) in screen space,
    /// so Godot culls it against that span rather than the layer's default bounds.
    /// </summary>
    void ReachInset(Layer l)
    {
        if (!_insetOn)
            return;
        Vector2 topLeft = ToS(new Vector2(-200f, 200f));
        Vector2 bottomRight = ToS(new Vector2(200f, -80f));
        RenderingServer.CanvasItemSetCustomRect(l.GetCanvasItem(), true, new Rect2(topLeft, bottomRight - topLeft));
    }

    /// <summary>
    /// Scales by k = inset zoom / main zoom and moves ToS(_insC) to the picture centre, then
    /// applies the inverse global transform so it takes global canvas coordinates. For example,
    /// zoom 2 at _camZ 4 gives k = 0.5. The 0.01 floor keeps the division finite.
    /// </summary>
    public Transform2D InsetCanvas(Vector2 pic)
    {
        float k = InsetZoom / Math.Max(0.01f, _camZ);
        Vector2 centre = ToS(_insC);
        return new Transform2D(new Vector2(k, 0f), new Vector2(0f, k), pic / 2f - centre * k) * GetGlobalTransform().AffineInverse();
    }

    /// <summary>
    /// The inverse of InsetCanvas's scale gives the local rect the inset shows. For a 320×180
    /// picture at _camZ 4 and zoom 2, the half size is (320, 180), so the rect is 640×360 around
    /// the inset centre.
    /// </summary>
    public Rect2 InsetView(Vector2 pic)
    {
        float zoom = InsetZoom;
        Vector2 centre = ToS(_insC);
        Vector2 half = pic / 2f * (_camZ / Math.Max(0.01f, zoom));
        return new Rect2(centre - half, half * 2f);
    }
}
