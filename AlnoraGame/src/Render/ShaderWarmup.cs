using Godot;

namespace Alnora.Game.Render;

/// <summary>
/// Compila los shaders del juego bajo la pantalla de carga, para que su primer uso real no se
/// detenga en el compilador: cada shader se dibuja dos frames en un trozo de 1 px casi transparente
/// (los de lienzo) o en un visor 3D diminuto (los espaciales), y luego se suelta. Los archivos que no
/// existen se saltan; sin ninguno, termina en el primer frame.
/// </summary>
public partial class ShaderWarmup : Control
{
    const string Dir = "res://assets/shaders/";

    /// <summary>El menú y la marca, la barra lateral, los retratos y los premios, y los del duelo.</summary>
    static readonly string[] Names =
    {
        "menu_duotone", "menu_paper", "brand_curtain", "sidenav_bg", "sidenav_felt", "sidenav_mark",
        "portrait", "reveal_order", "park", "home_chalk_erase", "fig_ink", "fig_toon",
    };

    /// <summary>La placa 3D (archivada) está en uso: la carga calienta también sus modelos.
    /// Apagada salvo que alguien la encienda.</summary>
    public static bool With3D { get; set; }

    /// <summary>La primera tanda (la del arranque) ya terminó.</summary>
    public static bool BootDone { get; private set; }

    /// <summary>Esta tanda terminó.</summary>
    public bool Done { get; private set; }

    int _frames = -1;

    public ShaderWarmup()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Size = new Vector2(4, 4);
    }

    public override void _Ready()
    {
        SubViewport? vp = null;
        foreach (var name in Names)
        {
            string path = Dir + name + ".gdshader";
            if (!ResourceLoader.Exists(path) || GD.Load<Shader>(path) is not { } sh) continue;
            var mat = new ShaderMaterial { Shader = sh };
            if (sh.GetMode() == Shader.Mode.Spatial)
            {
                if (vp == null)
                {
                    vp = new SubViewport { Size = new Vector2I(4, 4), RenderTargetUpdateMode = SubViewport.UpdateMode.Always, OwnWorld3D = true };
                    vp.AddChild(new Camera3D { Current = true });
                    AddChild(vp);
                }
                // A quad one metre in front of the camera, so the material is really drawn.
                vp.AddChild(new MeshInstance3D { Mesh = new QuadMesh(), MaterialOverride = mat, Position = new Vector3(0, 0, -1) });
            }
            else if (sh.GetMode() == Shader.Mode.CanvasItem)
                AddChild(new ColorRect { Material = mat, Size = Vector2.One, MouseFilter = MouseFilterEnum.Ignore, SelfModulate = new Color(1, 1, 1, 0.01f) });
        }
        // Two drawn frames for whatever was mounted; with nothing mounted the next frame finishes.
        _frames = GetChildCount() == 0 ? 0 : 2;
    }

    public override void _Process(double delta)
    {
        if (Done || _frames < 0) return;
        if (_frames-- > 0) return;
        foreach (var ch in GetChildren()) ch.QueueFree();
        Done = true;
        BootDone = true;
        SetProcess(false);
    }
}
