using Godot;

namespace Alnora.Game.Ui
{
    /// <summary>
    /// The daily-drain ladder: ten tier cells side by side. Cells up to the current tier
    /// are filled and every cell is outlined; the star tiers are drawn in red.
    ///
    /// A clickable ladder takes the left click itself and raises Clicked.
    /// </summary>
    public partial class StaffLadder : Control
    {
        private int _tier;
        private readonly float _gap;

        // Raised on a left click while the ladder is clickable.
        public event System.Action Clicked;

        // 1, 4, 7, 10 are the star tiers.
        public static bool StarTier(int t) => t is 1 or 4 or 7 or 10;

        // The drawing scales with the given height.
        public StaffLadder(float width, float height, bool clickable = false)
        {
            CustomMinimumSize = new Vector2(width, height);
            // gaps of 3 from a height of 12 up, 2 below
            _gap = height >= 12f ? 3f : 2f;
            // A clickable ladder stops mouse events; otherwise it ignores them.
            MouseFilter = clickable ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            if (clickable) MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        public void Set(QualeNix.Staff.StaffMember m)
        {
            int v = m?.Tier ?? 0;
            // A null member counts as tier 0, with no cells filled. An unchanged tier skips the
            // redraw.
            if (v == _tier) return;
            _tier = v;
            QueueRedraw();
        }
        public override void _GuiInput(InputEvent e)
        {
            // Without a Clicked handler the event is not accepted and passes on. Only a clickable
            // ladder receives mouse input at all.
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left && Clicked != null)
            { AcceptEvent(); Clicked(); }
        }
        public override void _Draw()
        {
            // Ten cells share the width with nine gaps. A width of 139 with gap 3 gives (139 - 27)
            // / 10 = 11.2 per cell.
            float cellW = (Size.X - _gap * 9f) / 10f;
            float h = Size.Y;
            for (int t = 1; t <= 10; t++)
            {
                // The cell x and width are rounded to whole pixels so the cell edges stay crisp.
                var r = new Rect2(Mathf.Round((t - 1) * (cellW + _gap)), 0, Mathf.Round(cellW), h);
                bool red = StarTier(t);
                var c = red ? Palette.Red : Palette.Ink;
                if (t <= _tier) DrawRect(r, c);                               // tiers up to the current one are filled
                // Shrinking by half a pixel puts the 1-pixel outline on pixel centres inside the
                // cell.
                DrawRect(r.Grow(-0.5f), c, false, 1f);                           // every tier gets its outline
            }
        }
    }
}
