using Godot;
using System.Collections.Generic;
using System.Linq;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens
{
    // The whole field in one view: each spot stacks its position tag over the
    // fielder's name. The field is green grass with a tan infield diamond and
    // green grass inside the bases.
    public partial class DiamondView : Control
    {
        // Normalized (x, y) per position: C behind the plate low, the infield on its
        // diamond, LI/CF/RF across the outfield.
        private static readonly Dictionary<string, Vector2> Spots = new()
        {
            ["C"] = new(0.5f, 0.9f),
            ["1B"] = new(0.76f, 0.56f),
            ["2B"] = new(0.63f, 0.4f),
            ["3B"] = new(0.24f, 0.56f),
            ["SS"] = new(0.37f, 0.4f),
            ["LI"] = new(0.18f, 0.18f),
            ["CF"] = new(0.5f, 0.09f),
            ["RF"] = new(0.82f, 0.18f),
            ["BD"] = new(0.88f, 0.9f),
        };

        private readonly Dictionary<string, Label> _names = new();

        public DiamondView()
        {
            // Width is left to the parent; the height floor keeps stacked cells from overlapping.
            CustomMinimumSize = new Vector2(0, 320);
            ClipContents = true;
            // Every layer ignores the mouse so clicks pass through to controls beneath the view.
            MouseFilter = MouseFilterEnum.Ignore;
            foreach (var (pos, anchor) in Spots)
            {
                var cell = UiKit.VBox(1);
                cell.MouseFilter = MouseFilterEnum.Ignore;
                var tag = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
                tag.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Ink));
                tag.AddChild(UiKit.Label(pos, 12, Palette.OnInk, Fonts.DisplayBold, HorizontalAlignment.Center));
                var slot = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
                slot.AddThemeStyleboxOverride("panel", ThemeFactory.BoxCached(Palette.Card, Palette.Ink, 2));
                var name = UiKit.Label("", 14, Palette.Ink, Fonts.DisplayBold, HorizontalAlignment.Center);
                slot.AddChild(name);
                _names[pos] = name;
                var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
                center.AddChild(tag);
                cell.AddChild(center);
                cell.AddChild(slot);
                // Straight anchors with grow both ways, so the cell stays centered on
                // its point and its stack grows up-and-left from the slot: a fixed
                // pixel offset would both drift with the stack's height and clip past
                // the square's left edge.
                cell.AnchorLeft = cell.AnchorRight = anchor.X;
                cell.AnchorTop = cell.AnchorBottom = anchor.Y;
                cell.GrowHorizontal = GrowDirection.Both;
                cell.GrowVertical = GrowDirection.Both;
                AddChild(cell);
            }
        }

        // The current assignment: each position shows every player placed there.
        public void Set(List<(string Pos, string Name)> players)
        {
            foreach (var (pos, label) in _names)
            {
                // Positions not in Spots are never matched, so a player given an unknown tag
                // simply does not appear; an empty list leaves every spot at the dash.
                var who = players.Where(p => p.Pos == pos).Select(p => p.Name).ToList();
                // Several names stack one per line, so the cell grows upward from its centre point
                // rather than spilling down.
                label.Text = who.Count == 0 ? "—" : string.Join("\n", who);
                // One name shows in ink, none shows the dash in muted colour, and two or more on
                // one spot show in red so a doubled assignment stands out.
                label.AddThemeColorOverride("font_color", who.Count == 1 ? Palette.Ink : (who.Count == 0 ? Palette.Muted : Palette.Red));
            }
        }

        public override void _Draw()
        {
            var size = Size;
            DrawRect(new Rect2(Vector2.Zero, size), Color.FromHtml("#3F8F4F"));
            // The diamond centre sits at 58% of the height, matching the infield spots around it.
            var bases = new Vector2(size.X * 0.5f, size.Y * 0.58f);
            void Dia(float r, Color fill, Color line, float w)
            {
                var pts = new[] { bases + new Vector2(0, -r), bases + new Vector2(r, 0), bases + new Vector2(0, r), bases + new Vector2(-r, 0) };
                DrawColoredPolygon(pts, fill);
                DrawPolyline(new[] { pts[0], pts[1], pts[2], pts[3], pts[0] }, line, w);
            }
            // Drawn outer first: the tan infield, then a smaller grass diamond on the same centre
            // covers its middle. With a height of 320 the radii are 128 and about 67 pixels.
            Dia(size.Y * 0.4f, Color.FromHtml("#C9A36A"), Palette.Card, 3);
            Dia(size.Y * 0.21f, Color.FromHtml("#3F8F4F"), Palette.Card, 2);
            // The border is drawn last so neither diamond paints over it.
            DrawRect(new Rect2(Vector2.Zero, size), Palette.Ink, false, 2);
        }
    }
}
