using System;
using Godot;
using QualeNix;
using QualeNix.Models;
using Alnora.Game.Ui;
using static Godot.Control;

namespace Alnora.Game.Duel;

/// <summary>
/// La ventana del corredor: una caja de 330 por 226 sobre el estadio, con su propio SubViewport donde
/// sólo se dibuja el corredor. Se coloca arriba a la derecha o abajo a la izquierda del estadio.
/// </summary>
public partial class RunnerInset : Control
{
    public const float W = 330;
    public const float H = 226;   // 24 de cabecera, 190 de marco del vídeo
    public const float HeadH = 24;
    public const float Shadow = 4;
    public static readonly Rect2 Pic = new(7, HeadH + 5, W - 14, H - HeadH - 12);
    const float RightIn = 24, TopY = 40;       // arriba a la derecha
    const float LeftX = 24, LeftY = 232;       // abajo a la izquierda
    const float InDur = 0.28f, OutDur = 0.32f, Rise = 8;

    readonly Ballpark _park;
    readonly SubViewport _vp = new()
    {
        Disable3D = true, TransparentBg = false, GuiDisableInput = true,
        HandleInputLocally = false,
        // Apagado hasta que el estadio avisa de que está listo.
        RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
        // Sólo la capa del corredor se dibuja, ni mesa ni marcador.
        CanvasCullMask = 1u << 19,
        Size2DOverrideStretch = true,
    };
    float _a;
    bool _right = true, _wantRight = true;
    int _ver = -1;
    string _label = "", _tab = CORR;
    float _labelW, _tabW;
    int _warm;                                  // cuadros de calentamiento del render
    float _lastNow;
    public float Alpha => _a;
    const string CORR = "CORREDOR";

    static readonly Godot.Font DispSp = Fonts.Spaced(Fonts.Display, 1);
    static readonly Color Ink = Palette.Ink, Card = Palette.Card, Red = Palette.Red;
    public bool MeasureRender { set => RenderingServer.ViewportSetMeasureRenderTime(_vp.GetViewportRid(), value); }
    public double RenderCpuMs => RenderingServer.ViewportGetMeasuredRenderTimeCpu(_vp.GetViewportRid());
    public double RenderGpuMs => RenderingServer.ViewportGetMeasuredRenderTimeGpu(_vp.GetViewportRid());
    /// <summary>Carpeta del log de la ventana, `--qa-ventana-log`.</summary>
    static readonly string? QaLogDir;
    bool _qaWant;
    bool _qaWhole;                              // si la ventana se veía entera en la última llamada
    int _qaShots;                               // capturas ya tomadas de esta ventana; como mucho tres

    static RunnerInset()
    {
        var a = OS.GetCmdlineUserArgs();
        int q = Array.IndexOf(a, "--qa-ventana-log");
        // The folder is the argument right after the flag; with no argument after it, logging
        // stays off.
        QaLogDir = q >= 0 && q + 1 < a.Length ? a[q + 1] : null;
    }

    public RunnerInset(Ballpark park)
    {
        _park = park;
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        ProcessPriority = 1;
        Size = new Vector2(W + Shadow, H + Shadow);
        AddChild(_vp);
        Place();
        SetProcess(false);
    }

    public override void _ExitTree()
    {
        if (IsInstanceValid(GetViewport()))
            GetViewport().SizeChanged -= Resize;
        _park.ParkReady -= Warm;
        _park.InsetWake -= Wake;
        // Turning the render target off again means a removed inset stops drawing its SubViewport
        // even though the park may outlive it.
        _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
    }

    void Warm()
    {
        // Warm-up counts three frames from the moment the stadium is ready; the viewport switches
        // to rendering every frame at the same time.
        _warm = 3;
        _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        Wake();
    }

    public void Wake()
    {
        // Resetting the timestamp keeps the first processed frame after a wake from seeing the
        // whole time the inset was asleep.
        _lastNow = DuelArt.Now;
        SetProcess(true);
    }

    void QaLog(bool want)
    {
        if (want != _qaWant)
        {
            _qaWant = want;
            GD.Print($"QA ventana: {(want ? "se muestra" : "se oculta")} · {_park.InsetLabel} · {_park.InsetDebug()}");
        }
        // A screenshot is taken only on the change from not fully opaque to fully opaque, so a box
        // that stays visible saves one picture, not one per frame.
        bool whole = _a >= 1;                   // opacidad completa
        if (whole && !_qaWhole && _qaShots < 3)      // una foto cada vez que la ventana asienta, tres como mucho
        {
            DirAccess.MakeDirRecursiveAbsolute(QaLogDir);
            string path = ((string)QaLogDir).PathJoin($"ventana_{++_qaShots}.png");
            // CallDeferred: la captura corre al final del cuadro.
            Callable.From(() =>
            {
                GetViewport().GetTexture().GetImage().SavePng(path);   // viewport raíz del juego
                GD.Print("QA ventana: " + path);
            }).CallDeferred();
        }
        _qaWhole = whole;
    }

    // Si la pelota anda cerca del sitio de la caja en ese lado.
    bool BallNear(bool right)
    {
        Vector2? ball = _park.InsetBallScreen();
        // The box area is grown by 40 on every side, so a ball up to 40 pixels outside the
        // box still counts as near.
        return ball is { } p && new Rect2(HomeAt(right), new Vector2(W, H)).Grow(40).HasPoint(p);
    }

    Vector2 HomeAt(bool right)
    {
        // When the park has no width yet, 1440 is used; on the right that gives x = 1440 − 24 −
        // 330 − 4 = 1082.
        float sw = _park.Size.X > 0 ? _park.Size.X : 1440;
        return right ? new Vector2(sw - RightIn - W - Shadow, TopY) : new(LeftX, LeftY);
    }

    Vector2 Home()
    {
        return HomeAt(_right);
    }

    void Place() => Position = Home();

    void SetLabel(string label, bool pair)
    {
        _label = label; _tab = pair ? "CORREDORES" : CORR;
        _labelW = DispSp.GetStringSize(_label, fontSize: 13).X;
        _tabW = DispSp.GetStringSize(_tab, fontSize: 13).X;
        QueueRedraw();
    }

    /// <summary>Línea base que centra verticalmente el texto en <paramref name="cy"/>.</summary>
    static float Mid(Godot.Font f, int size, float cy) => cy + (f.GetAscent(size) - f.GetDescent(size)) / 2;
}
