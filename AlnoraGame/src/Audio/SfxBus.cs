namespace Alnora.Game.Audio;

/// <summary>Bus por el que suena un efecto en <see cref="AudioHub"/>; cada uno tiene su grupo de
/// voces y su bus de mezcla en <see cref="AudioBuses"/> (Efectos, Publico, Musica).</summary>
public enum SfxBus { Efectos, Publico, Musica }
