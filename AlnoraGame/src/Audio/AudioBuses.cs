/*
 * Builds the mixing bus tree in Godot's AudioServer on the first Ensure call, then applies the
 * music and effects volumes from Settings on that and every later call. The static _built flag
 * keeps the tree from being built twice, so repeat calls only reapply volumes. Add reuses an
 * existing bus of the same name, so a bus that is already present is re-routed, not duplicated.
 * Volumes map the 0–10 setting to decibels through SliderDb, and a setting of zero also mutes the
 * bus.
 */
using Godot;
using Alnora.Game.Ui;

namespace Alnora.Game.Audio;

/// <summary>Árbol de buses de mezcla, construido por código: Master → Musica, Efectos → Publico (paneado L/R).
/// El volumen lee Settings.MusicVolume / SfxVolume (escala 0–10); suena al arrancar y en cada cambio.</summary>
public static class AudioBuses
{
    // StringName cacheados.
    public static readonly StringName MusicaName = Musica, EfectosName = Efectos, PublicoName = Publico,
        PublicoLName = PublicoL, PublicoRName = PublicoR;

    public const string Musica = "Musica", Efectos = "Efectos", Publico = "Publico", PublicoL = "PublicoL", PublicoR = "PublicoR";
    public const float StandsPan = 0.6f;
    static bool _built;

    public static void Ensure()
    {
        if (!_built)
        {
            _built = true;
            Add(Musica, "Master");
            Add(Efectos, "Master");
            Add(Publico, Efectos);
            int l = Add(PublicoL, Publico);
            int r = Add(PublicoR, Publico);
            // los aplausos del público vienen de los lados (las gradas), no del home plate.
            Pan(l, -StandsPan); Pan(r, StandsPan);
        }
        ApplySettings();
    }

    public static void ApplySettings()
    {
        Set(Musica, Settings.MusicVolume);
        Set(Efectos, Settings.SfxVolume);
        if (Sfx.Log) GD.Print($"AUDIO: volumen · Música {Settings.MusicVolume}/10 = {Db(Musica)} · Efectos {Settings.SfxVolume}/10 = {Db(Efectos)}");
    }

    static string Db(string bus)
    {
        int i = AudioServer.GetBusIndex(bus);
        return i < 0 ? "sin bus" : AudioServer.IsBusMute(i) ? "silencio" : $"{AudioServer.GetBusVolumeDb(i):0.0} dB";
    }

    /// <summary>
    /// A 1.5 power curve on the 0–1 fraction, then converted to dB. For example, v=5 gives 0.5^1.5
    /// ≈ 0.354, about -9.0 dB, and v=10 gives 0 dB. Any v of 0 or less returns -80, and values
    /// above 10 count as 10.
    /// </summary>
    public static float SliderDb(int v) => v > 0 ? Mathf.LinearToDb(Mathf.Pow(Mathf.Clamp(v, 0, 10) / 10f, 1.5f)) : -80f;

    static void Set(string bus, int v)
    {
        int i = AudioServer.GetBusIndex(bus);
        if (i < 0) return;
        // The bus is muted as well as set to -80 dB, so a zero setting is fully silent.
        AudioServer.SetBusVolumeDb(i, SliderDb(v)); AudioServer.SetBusMute(i, v <= 0);
    }

    static int Add(string name, string sendTo)
    {
        int i = AudioServer.GetBusIndex(name);
        // A new bus is appended at the end, so its index is BusCount - 1.
        if (i < 0) { AudioServer.AddBus(); i = AudioServer.BusCount - 1; AudioServer.SetBusName(i, name); }
        // The send is set on every call, so a bus that already existed is moved under the
        // requested parent.
        AudioServer.SetBusSend(i, sendTo);
        return i;
    }

    static void Pan(int bus, float pan)
    {
        // No panner is added to a bus that already has effects, which keeps repeated setup from
        // stacking panners.
        if (AudioServer.GetBusEffectCount(bus) > 0) return;
        AudioServer.AddBusEffect(bus, new AudioEffectPanner { Pan = pan });
    }
}
