using Godot;

namespace Alnora.Game.App;

/// <summary>La versión de este juego: <c>application/config/version</c> de project.godot.</summary>
public static class AppVersion
{
    /// <summary>La versión a secas («1.0.0»); el servidor la recibe en cada petición (X-Alnora-Version)
    /// y el actualizador la compara con la última.</summary>
    public static string Current { get; } =
        ProjectSettings.GetSetting("application/config/version").AsString() is { Length: > 0 } v ? v : "0.0.0";

    /// <summary>Como se muestra: «v1.0.0».</summary>
    public static string Label => "v" + Current;
}
