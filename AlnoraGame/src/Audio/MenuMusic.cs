namespace Alnora.Game.Audio;

/// <summary>La música del menú: suena en las pantallas de menú y se funde al salir de ellas
/// (<see cref="Main"/> la pide al cambiar de pantalla). Sin <see cref="Enabled"/> no entra.</summary>
public static class MenuMusic
{
    /// <summary>Off en pantallazos y vídeo salvo que se pida (--menu-music); --no-menu-music la apaga.</summary>
    public static bool Enabled { get; set; } = true;

    public static void Enter()
    {
        if (Enabled) Sfx.Hub?.MenuEnter();
    }

    /// <summary>Sale con un fundido de <paramref name="fade"/> segundos.</summary>
    public static void Leave(float fade) => Sfx.Hub?.MenuLeave(fade);

    /// <summary>Segundo de la canción que suena (0 si no suena); el QA de continuidad lo compara entre pantallas.</summary>
    public static double Position => Sfx.Hub?.MenuState().position ?? 0;
}
