/*
 * Draws a navy band with faint diagonal hatching and a red 6 px bottom stripe. It places the game
 * logo and the upper-cased title at fixed offsets and pins a faint spinning ball near the right
 * edge.
 */
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Ui;

/// The navy title band on the menu and progress pages, with the league ball ghosted behind it.
public partial class MenuTopBar : Control
{
    public MenuTopBar(string title)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;

        var ball = new SpinLogo(380, 12, 0.14f) { Position = new Vector2(0, -150), Name = "Ball" };
        AddChild(ball);
        var logo = Art.Picture(Art.Tex(MenuParts.GameLogo), 92, 92);
        logo.Position = new Vector2(18, 2);
        AddChild(logo);
        var label = UiKit.Label(title.ToUpperInvariant(), 64, Palette.OnInk, Fonts.Display);
        label.Position = new Vector2(124, 6);
        AddChild(label);

        // ClipContents hides the 380 px ball's overflow above the band. Its left edge sits 630 px
        // in from the right, so a width of 1920 gives x 1290.
        Resized += () => ball.Position = new Vector2(Size.X - 250 - 380, -150);
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(0, 0, Size.X, Size.Y - 6), MenuParts.Navy);
        var stroke = new Color(Palette.OnInk, 0.04f);
        // Starting at -Size.Y lets the slanted strokes, each rising Size.Y - 6 to the right, reach
        // the left corner too.
        for (float x = -Size.Y; x < Size.X; x += 9.9f)
        {
            DrawLine(new Vector2(x, Size.Y - 6), new Vector2(x + Size.Y - 6, 0), stroke);
        }
        DrawRect(new Rect2(0, Size.Y - 6, Size.X, 6), Palette.Red);
    }
}
