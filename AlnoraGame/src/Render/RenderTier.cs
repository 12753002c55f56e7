using Godot;

namespace Alnora.Game.Render;

/// <summary>
/// One tier for the whole game (archived 3D duel included): PC, MAC or MOBILE. Framebuffer scale,
/// upscaler, anti-aliasing, shadows and SSAO/SSIL follow from it, so there is one place to say
/// "lite".
///
/// The decision is made once, in this order:
///   1. the `--tier pc|mac|mobile` command-line flag. Only the user arguments after `--`
///      (GetCmdlineUserArgs) are read, so the engine's own flags are never taken for a tier.
///   2. `user://render.cfg`, if it holds a tier.
///   3. auto-detect: macOS -> mac; any GPU that is not integrated -> pc; an integrated GPU -> mac.
///      The detected tier is written to `user://render.cfg`.
/// `--tier` wins over a saved choice for that one launch.
///
/// The MAC tier renders 3D at 0.67 scale and upscales it: MetalFX temporal on the Metal driver,
/// FSR2 elsewhere, falling back to MetalFX spatial / FSR1 when the renderer is not Forward+.
/// PC and MOBILE render 3D at native scale.
/// </summary>
public static class RenderTier
{
    public const string ConfigPath = "user://render.cfg";

    /// <summary>Override file an older version wrote. RemoveOldOverride deletes it only if its text is exactly what that version wrote.</summary>
    public const string OverridePath = "user://render_override.cfg";

    public enum Kind
    {
        Pc,
        Mac,
        Mobile,
    }

    public static Kind Tier { get; private set; } = Kind.Pc;
    /// <summary>
    /// One of "--tier", "render.cfg" or "auto"; only for logging and Describe.
    /// </summary>
    public static string Source { get; private set; } = "auto"; // --tier | render.cfg | auto

    public static bool Lite => Tier != Kind.Pc;

    /// <summary>
    /// Also the exact text stored under render/tier, so it must stay in step with Parse.
    /// </summary>
    public static string Name => Tier switch
    {
        Kind.Mac => "mac",
        Kind.Mobile => "mobile",
        _ => "pc",
    };

    public static string Method => RenderingServer.GetCurrentRenderingMethod();
    public static string Driver => RenderingServer.GetCurrentRenderingDriverName();

    static bool _ready;
    static string _upscaler = "off";
    static string _aa = "none";
    static float _scale = 1f;

    /// <summary>Commit the tier. Runs once; later calls do nothing.</summary>
    public static bool Init()
    {
        // Returns true on every call, so callers cannot tell a first run from a repeat.
        if (_ready)
        {
            return true;
        }
        // Set before any work so a call made while this one is still running returns at once
        // rather than deciding the tier twice.
        _ready = true;

        string[] args = OS.GetCmdlineUserArgs();
        int flag = System.Array.IndexOf(args, "--tier");
        // A trailing `--tier` with no value leaves cmd null, which Parse rejects, so the saved or
        // detected tier is used and no warning is printed.
        string cmd = flag >= 0 && flag + 1 < args.Length ? args[flag + 1] : null;

        var cfg = new ConfigFile();
        // A missing or unreadable file, or a missing key, yields "" and falls through to
        // auto-detect; a stored value that is not a string would throw at the cast.
        string saved = cfg.Load(ConfigPath) == Error.Ok
            ? (string)cfg.GetValue("render", "tier", "")
            : "";

        // A valid flag is used for this launch only and is never written to render.cfg.
        if (Parse(cmd) is { } fromCmd)
        {
            Tier = fromCmd;
            Source = "--tier";
        }
        else if (Parse(saved) is { } fromCfg)
        {
            Tier = fromCfg;
            Source = "render.cfg";
        }
        else
        {
            // Only this branch saves, so a saved tier is never overwritten by a later auto-detect.
            Tier = AutoPick();
            Source = "auto";
            // Write the detected tier down so it is decided once.
            cfg.SetValue("render", "tier", Name);
            cfg.SetValue("render", "note", "pc | mac | mobile: the archived 3D duel's quality; the 2D is the same in all three.");
            cfg.Save(ConfigPath);
        }

        // An argument that was typed wrong is worth saying so, else it silently
        // becomes "whatever the auto-detect picked" and looks like nothing was read.
        if (cmd is not null && Parse(cmd) is null)
        {
            GD.PushWarning("--tier " + cmd + ": unknown tier, using " + Name);
        }

        // Remove the old override only if it is exactly the one an older version wrote.
        RemoveOldOverride();

        if (Method != "mobile")
        {
            GD.PushWarning("RenderTier: running on " + Method + " (a --rendering-method A/B); the game ships on the Mobile renderer");
        }
        GD.Print($"RenderTier: {Name} ({Source}) on {Method}/{Driver}, GPU {RenderingServer.GetVideoAdapterName()}");

        // Applies to both MAC and MOBILE; PC keeps whatever atlas size the project sets.
        if (Lite)
        {
            RenderingServer.DirectionalShadowAtlasSetSize(2048, true);
        }
        return true;
    }

    static Kind? Parse(string s) => s switch
    {
        "pc" => Kind.Pc,
        "mac" => Kind.Mac,
        "mobile" => Kind.Mobile,
        _ => null,
    };

    /// <summary>No saved choice, no flag: macOS gets MAC, a GPU that is not integrated gets PC, an integrated GPU gets MAC.</summary>
    static Kind AutoPick()
    {
        switch (OS.GetName())
        {
            case "macOS":
                return Kind.Mac;
        }
        // Any adapter type other than integrated (discrete, virtual, CPU, other) counts as PC
        // here, so only a reported integrated GPU drops to MAC.
        if (RenderingServer.GetVideoAdapterType() != RenderingDevice.DeviceType.IntegratedGpu)
        {
            return Kind.Pc;
        }
        return Kind.Mac;
    }

    static void RemoveOldOverride()
    {
        string absolute = ProjectSettings.GlobalizePath(OverridePath);
        try
        {
            // Deletes the file only on an exact, byte-for-byte text match, line endings included;
            // an edited or hand-written file with any other content is left alone.
            if (System.IO.File.Exists(absolute) && System.IO.File.ReadAllText(absolute) == "; written by RenderTier for the mobile tier (user://render.cfg); delete it to go back to Forward+\n[rendering]\n\nrenderer/rendering_method=\"mobile\"\n")
            {
                System.IO.File.Delete(absolute);
            }
        }
        catch (System.Exception e)
        {
            GD.PushWarning("RenderTier: " + OverridePath + ": " + e.Message);
        }
    }

    /// <summary>
    /// Everything that depends on the tier and is set per viewport at runtime, in one place so that
    /// nothing about resolution or anti-aliasing is ever a surprise.
    ///
    /// `transparent` is for overlay viewports: they stay at native scale with no upscaler and 2x MSAA,
    /// because scaling would resample across the panel edges.
    /// </summary>
    public static void SetupViewport(Viewport vp, bool transparent = false)
    {
        bool metal = Driver == "metal";
        // Upscaler choice depends on the method, so the same tier can end up with a different mode
        // on a different renderer.
        bool isForwardPlus = Method == "forward_plus";
        int msaa = Tier == Kind.Pc ? 4 : 0;
        float scale = Tier == Kind.Mac ? 0.67f : 1f;

        // MAC upscaler: MetalFX temporal on the Metal driver, FSR2 elsewhere. Both temporal
        // upscalers need Forward+, so other methods fall back to their spatial form.
        string mode = Tier == Kind.Mac
            ? (metal ? "metalfx" : "fsr2")
            : "off";
        if (mode == "metalfx" && !isForwardPlus)
        {
            mode = "metalfx-spatial";
        }
        if (mode == "fsr2" && !isForwardPlus)
        {
            mode = "fsr"; // FSR1 pipelines exist on every method
        }
        // Applied after the upscaler fallbacks so it overrides every tier, including PC's 4x MSAA
        // and MAC's 0.67 scale.
        if (transparent)
        {
            mode = "off";  // native pixels — see the note above
            scale = 1f;
            msaa = 2;
        }
        switch (mode)
        {
            case "fsr":
                vp.Scaling3DMode = Viewport.Scaling3DModeEnum.Fsr;   // FSR1 spatial upscale
                break;
            case "fsr2":
                vp.Scaling3DMode = Viewport.Scaling3DModeEnum.Fsr2;  // temporal (Forward+ only)
                break;
            case "metalfx":
                vp.Scaling3DMode = Viewport.Scaling3DModeEnum.MetalfxTemporal; // MetalFX temporal (macOS)
                break;
            case "metalfx-spatial":
                vp.Scaling3DMode = Viewport.Scaling3DModeEnum.MetalfxSpatial;  // MetalFX spatial
                break;
            // Reached for "off", and also for any unlisted mode; scale is reset to 1 so a
            // non-upscaling mode never renders below native size.
            default:
                vp.Scaling3DMode = Viewport.Scaling3DModeEnum.Bilinear;
                mode = "off";
                scale = 1f;
                break;
        }
        // On the MAC tier at 1920×1080 this gives about 1286×724 internal 3D pixels before
        // upscaling.
        vp.Scaling3DScale = scale;
        vp.Msaa3D = msaa >= 4 ? Viewport.Msaa.Msaa4X : (msaa == 2 ? Viewport.Msaa.Msaa2X : Viewport.Msaa.Disabled); // 0x/2x/4x
        bool useTaa = mode == "fsr2" || mode == "metalfx";
        // FXAA fills the gap only on lite tiers with no MSAA and no temporal upscaler; PC always
        // has 4x MSAA, and transparent viewports have 2x, so neither ever gets FXAA.
        bool useFxaa = Lite && !useTaa && msaa == 0;
        vp.ScreenSpaceAA = useFxaa ? Viewport.ScreenSpaceAAEnum.Fxaa : Viewport.ScreenSpaceAAEnum.Disabled;
        // Debanding is off on transparent viewports.
        vp.UseDebanding = !transparent;

        // Only the last viewport passed in is remembered, so Describe reports that viewport's
        // settings.
        _upscaler = mode;
        _scale = scale;
        var aa = new System.Collections.Generic.List<string>(3);
        if (msaa >= 2)
        {
            aa.Add($"MSAA {msaa}x");
        }
        if (useTaa)
        {
            aa.Add("temporal AA (the upscaler)");
        }
        else if (useFxaa)
        {
            aa.Add("FXAA");
        }
        // For example, a transparent viewport on the MAC tier reads "MSAA 2x", and the MAC tier on
        // Forward+ reads "temporal AA (the upscaler)".
        _aa = aa.Count > 0 ? string.Join(" + ", aa) : "none";
    }

    /// <summary>Only the lite tiers change the sun: a cheaper shadow setup.</summary>
    public static void ApplySun(DirectionalLight3D sun)
    {
        if (!Lite)
        {
            return;
        }
        // Zero angular distance gives the sun hard, parallel-ray shadows with no penumbra
        // widening.
        sun.LightAngularDistance = 0f;                 // a point/parallel sun, like on PC
        sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits; // 2 cascades instead of 4
        sun.DirectionalShadowSplit1 = 0.08f; // concentrate texel density on the sphere
        // This is a global RenderingServer setting, not per light, so it affects every directional
        // light.
        RenderingServer.DirectionalSoftShadowFilterSetQuality(RenderingServer.ShadowQuality.SoftLow);
    }

    /// <summary>The environment. Off Forward+, SSAO and SSIL are both off; on Forward+ lite tiers, SSIL is off and SSAO drops to its medium preset.</summary>
    public static void ApplyEnv(Godot.Environment env)
    {
        // Off Forward+, both effects are switched off for every tier, PC included.
        if (Method != "forward_plus")
        {
            env.SsaoEnabled = false;
            env.SsilEnabled = false;
            return;
        }
        if (Lite)
        {
            env.SsilEnabled = false;
            // A global setting: this affects every environment, not only env. The arguments are
            // the medium preset, half size, 0.5 adaptive target, 2 blur passes and a fade from 50
            // to 300.
            RenderingServer.EnvironmentSetSsaoQuality(
                RenderingServer.EnvironmentSsaoQuality.Medium,
                true, 0.5f, 2, 50f, 300f);
        }
    }

    /// <summary>The ink darkening pass: Forward+ uses ink_screen, every other method the mobile variant.</summary>
    public static string InkShader() => Method == "forward_plus"
        ? "res://assets/shaders/ink_screen.gdshader"
        : "res://assets/shaders/ink_screen_mobile.gdshader";

    /// <summary>The one line worth logging when something looks wrong.</summary>
    public static string Describe()
    {
        var s = DisplayServer.WindowGetSize();
        string up = _upscaler switch
        {
            "fsr" => "FSR 1",
            "fsr2" => "FSR 2.2",
            "metalfx" => "MetalFX temporal",
            "metalfx-spatial" => "MetalFX spatial",
            _ => "native",
        };
        return $"tier {Name} ({Source}) · {Method}/{Driver} · window {s.X}×{s.Y}, 3D scale {_scale:0.00} ({up}) · AA {_aa}";
    }

}
