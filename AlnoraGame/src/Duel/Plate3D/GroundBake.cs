/*
 * Bakes ground textures by drawing a shader material onto a rectangle in an offscreen viewport,
 * first for the far area and then for the near one. Each pass waits a few frames, reads the pixels
 * back and compresses them on a worker thread, then creates the texture on the main thread. When
 * both passes finish, the pair and its key go into static fields that a later instance with the
 * same key reuses.
 */
using Godot;

namespace Alnora.Game.Duel.Plate3D;

/// <summary>
/// Renders a ground shader once into two textures, one for the far area and one for the near
/// area, each in its own offscreen viewport. The last finished pair is cached by key and reused.
/// </summary>
public sealed partial class GroundBake : Node
{
    /// <summary>
    /// Each rect holds min X, min Y, max X and max Y world bounds for the shader: far spans 400 by
    /// 280, near 60 by 48.
    /// </summary>
    public static readonly Vector4 FarRect = new(-200f, -80f, 200f, 200f);
    public static readonly Vector4 NearRect = new(-30f, -8f, 30f, 40f);
    private static Texture2D? _cFar, _cNear;
    private static string _cacheKey = "";
    private readonly string _key;
    private readonly ulong _t0 = Time.GetTicksUsec();

    public Texture2D? Far { get; private set; }
    public Texture2D? Near { get; private set; }
    public bool Done => Far != null && Near != null;
    public double Ms { get; private set; }
    private int _pending;

    public GroundBake(ShaderMaterial src, string key, float warm, int farPx, int nearPx)
    {
        // On a cache hit, _pending and Ms stay zero.
        _key = $"{key}|{warm:0.0}|{farPx}|{nearPx}";
        if (_key == _cacheKey && _cFar != null && _cNear != null) { Far = _cFar; Near = _cNear; return; }
        _pending = 2;
        Bake(src, FarRect, farPx, warm, t => Far = t, () => Bake(src, NearRect, nearPx, warm, t => Near = t, null));
    }

    private void Bake(ShaderMaterial src, Vector4 rect, int px, float warm, System.Action<Texture2D> done, System.Action? next)
    {
        // Height keeps the rect's aspect: farPx 1024 gives 1024*280/400 = 716.8, rounded to 717.
        var size = new Vector2I(px, (int)System.MathF.Round(px * (rect.W - rect.Y) / (rect.Z - rect.X)));
        // Parameters set on this copy leave src unchanged.
        var mat = (ShaderMaterial)src.Duplicate(false);
        mat.SetShaderParameter("world", rect);
        mat.SetShaderParameter("sun", Vector2.Zero);
        mat.SetShaderParameter("night", 0f);
        mat.SetShaderParameter("warm", warm);
        var vp = new SubViewport { Size = size, Disable3D = true, TransparentBg = false, RenderTargetUpdateMode = SubViewport.UpdateMode.Once };
        var rc = new ColorRect { Material = mat, Size = size, MouseFilter = Control.MouseFilterEnum.Ignore };
        vp.AddChild(rc);
        AddChild(vp);
        int frames = 0;
        void Snap()
        {
            // Flag 4 makes a one-shot connection, so Snap reconnects itself until its third call.
            if (++frames < 3) { RenderingServer.Singleton.Connect(RenderingServer.SignalName.FramePostDraw, Callable.From(Snap), 4u); return; }
            var rd = RenderingServer.GetRenderingDevice();
            var rid = RenderingServer.TextureGetRdTexture(vp.GetTexture().GetRid());
            // Without a rendering device, the image is read back synchronously.
            if (rd == null || !rid.IsValid) { Finish(vp.GetTexture().GetImage(), vp, done); next?.Invoke(); return; }
            rd.TextureGetDataAsync(rid, 0, Callable.From<byte[]>(data =>
            {
                var img = Image.CreateFromData(size.X, size.Y, false, Image.Format.Rgba8, data);
                Finish(img, vp, done);
                if (next != null) Callable.From(next).CallDeferred();
            }));
        }
        RenderingServer.Singleton.Connect(RenderingServer.SignalName.FramePostDraw, Callable.From(Snap), 4u);
    }

    private void Finish(Image img, SubViewport vp, System.Action<Texture2D> done)
    {
        vp.QueueFree();
        // Texture creation and the counter run deferred on the main thread, so _pending and the
        // cache change only there.
        System.Threading.Tasks.Task.Run(() =>
        {
            img.Convert(Image.Format.Rgb8);
            img.GenerateMipmaps(false);
            img.Compress(Image.CompressMode.S3Tc, Image.CompressSource.Srgb, Image.AstcFormat.Format4X4);
            Callable.From(() =>
            {
                done(ImageTexture.CreateFromImage(img));
                if (--_pending == 0)
                {
                    Ms = (Time.GetTicksUsec() - _t0) / 1000.0;
                    _cacheKey = _key; _cFar = Far; _cNear = Near;
                    GD.Print($"GroundBake: {_key} in {Ms:0} ms");
                }
            }).CallDeferred();
        });
    }
}
