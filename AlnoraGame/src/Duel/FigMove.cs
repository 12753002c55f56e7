namespace Alnora.Game.Duel;

/// <summary>Qué está haciendo la figura en la toma en curso. Fly y Camp: la carrera a una bola alta o rasante;
/// Pickup: recoger una bola muerta.</summary>
public enum FigMove { None, Dive, Field, Reach, Throw, Receive, Tag, Slide, Fly, Camp, Pickup }
