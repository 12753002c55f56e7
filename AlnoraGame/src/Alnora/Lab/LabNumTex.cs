using System;
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Lab;
/// <summary>The font and size the shirt numbers' textures are rendered at, and the rendering itself.</summary>
public static class LabNumTex
{
    static Font? _font;
    /// <summary>The typed size of the number, in pixels.</summary>
    public static int Fs => LabParams.P.NumPx;
    /// <summary>A copy of the display font with multichannel signed distance fields off, so the digits render as
    /// plain outlines.</summary>
    public static Font Font
    {
        get
        {
            if (_font != null) return _font;
            if (Fonts.Display is FontFile src && src.Duplicate() is FontFile copy)
            {
                copy.MultichannelSignedDistanceField = false;
                _font = copy;
            }
            else _font = Fonts.Display;
            return _font;
        }
    }

    /// <summary>Render <paramref name="num"/> into a texture on its own small viewport, and hand it back once the
    /// frame's drawn.</summary>
    public static async void Make(Node host, string num, int fs, Action<Texture2D> done)
    {
        var font = Font;
        // Never under one pixel; at 100 px the stroke is 24.
        int stroke = (int)Math.Max(1, fs * 0.24f);            // ~24% of the digit
        float tw = font.GetStringSize(num, HorizontalAlignment.Left, -1, fs).X;
        // Sized for the text plus the stroke plus 8 px of margin on each side.
        var size = new Vector2I((int)MathF.Ceiling(tw) + stroke + 16, fs + stroke + 16);
        // The baseline sits a little below the middle, so the digits end up roughly centred.
        var painter = new LabNumPainter { Num = num, Size = size, W = tw, Outline = stroke, Fs = fs, BaseY = size.Y * 0.5f + fs * 0.36f };
        var vp = new SubViewport
        {
            Size = size, RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
            TransparentBg = false, Disable3D = true          // 2D only
        };
        vp.AddChild(painter);
        host.AddChild(vp);
        // Two frames, so the viewport has been drawn before it's read back.
        await host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var img = vp.GetTexture().GetImage();
        // The image has already been read back, so the viewport can go.
        vp.QueueFree();
        // On failure done is never called, and has_num stays false.
        if (img == null || img.IsEmpty()) { GD.Print("LabNumTex: the number didn't render"); return; }
        GD.Print($"LabNumTex: '{num}' painted {img.GetWidth()}×{img.GetHeight()} at {fs} px");
        string dump = OS.GetEnvironment("LAB_NUMDUMP");
        if (dump != null && dump.Length > 0) img.SavePng(dump);
        // The background isn't transparent, so the alpha channel is dropped.
        img.Convert(Image.Format.Rgb8);
        img.GenerateMipmaps();
        done(ImageTexture.CreateFromImage(img));
    }
}
