namespace Alnora.Game.Duel;

/// <summary>
/// The figure's joint slots, as ints so they index <see cref="FigActor.J"/> and a sampled clip alike. The body
/// joints come first (0..16); <see cref="FigAnimClip"/> adds the head-forward point and the two bat ends after them.
/// Left and right pairs sit side by side, left first, which is what the clip's mirror map relies on.
/// </summary>
public static class FigJoints
{
    public const int Pelvis = 0, ShoulderC = 1, Head = 2,
                     ShoulderL = 3, ShoulderR = 4, HipL = 5, HipR = 6,
                     ElbowL = 7, ElbowR = 8, WristL = 9, WristR = 10,
                     KneeL = 11, KneeR = 12, AnkleL = 13, AnkleR = 14, FootL = 15, FootR = 16;
    /// <summary>Number of body joints an actor carries.</summary>
    public const int Count = 17;
}
