namespace Alnora.Game.Audio;

/// <summary>Los 19 sonidos del banco (<see cref="Sfx"/>). Los gritos del público van seguidos,
/// de <see cref="Grito1"/> a <see cref="Grito8"/>, y los ambientes también: se eligen por
/// desplazamiento dentro de su tramo.</summary>
public enum SfxId
{
    MenuTema,
    Bate, BateSeco, BateJonron,
    Guante, GuanteSeco,
    Ambiente1, Ambiente2, Ambiente3,
    Grito1, Grito2, Grito3, Grito4, Grito5, Grito6, Grito7, Grito8,
    UiPagina, UiClic,
}
