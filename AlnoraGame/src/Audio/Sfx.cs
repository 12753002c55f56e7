using System.Collections.Generic;
using Godot;

namespace Alnora.Game.Audio;

/// <summary>
/// El banco de sonidos: los 19 archivos de <c>res://assets/audio/</c> se piden al cargador en hilos
/// (<see cref="StartLoad"/>) y se recogen cuando están (<see cref="Collect"/>, desde el _Process del hub).
/// Un archivo que no existe no se pide: su sonido no suena (<see cref="StreamOf"/> da null) y el banco
/// cuenta igual como cargado.
/// </summary>
public static class Sfx
{
    public const string Dir = "res://assets/audio/";

    /// <summary>El hub que suena; null sin audio (--no-audio) o tras salir.</summary>
    public static AudioHub? Hub;
    /// <summary>--audio-log: una línea por evento de sonido.</summary>
    public static bool Log;
    /// <summary>Último frame (Engine.GetProcessFrames) en que el duelo dijo seguir en pantalla.</summary>
    public static ulong KeepAliveFrame;
    /// <summary>Mientras es true el hub encadena grabaciones de ambiente (hasta el próximo lanzamiento).</summary>
    public static bool AmbienceHold;
    /// <summary>Gritos del público ya cargados.</summary>
    public static int GritoCount { get; private set; }

    static readonly Dictionary<SfxId, AudioStream> Streams = new();
    static readonly Dictionary<SfxId, string> Pending = new();

    /// <summary>Sin peticiones en curso; sin banco pedido (sin hub) también es true, así la
    /// pantalla de carga no espera sonidos que nadie va a cargar.</summary>
    public static bool Loaded => Pending.Count == 0;

    /// <summary>Nombre del archivo del sonido, sin carpeta ni extensión.</summary>
    public static string NameOf(SfxId id) => id switch
    {
        SfxId.MenuTema => "menu_tema",
        SfxId.Bate => "bate",
        SfxId.BateSeco => "bate_seco",
        SfxId.BateJonron => "bate_jonron",
        SfxId.Guante => "guante",
        SfxId.GuanteSeco => "guante_seco",
        SfxId.UiPagina => "ui_pagina",
        SfxId.UiClic => "ui_clic",
        // Ambiente1..3 and Grito1..8 number their files from 1.
        >= SfxId.Ambiente1 and <= SfxId.Ambiente3 => $"ambiente_{id - SfxId.Ambiente1 + 1}",
        _ => $"grito_{id - SfxId.Grito1 + 1}",
    };

    public static string PathOf(SfxId id) => Dir + NameOf(id) + ".ogg";

    /// <summary>Pide al cargador en hilos cada sonido que existe y aún no está ni pedido.</summary>
    public static void StartLoad()
    {
        foreach (SfxId id in System.Enum.GetValues<SfxId>())
        {
            if (Streams.ContainsKey(id) || Pending.ContainsKey(id)) continue;
            string path = PathOf(id);
            if (!ResourceLoader.Exists(path)) continue;
            if (ResourceLoader.LoadThreadedRequest(path) == Error.Ok) Pending[id] = path;
        }
        if (Log) GD.Print($"AUDIO: banco pedido · {Pending.Count} de {System.Enum.GetValues<SfxId>().Length} sonidos en disco");
    }

    /// <summary>Recoge los sonidos que el cargador ya terminó; los que fallan se dan por perdidos.</summary>
    public static void Collect()
    {
        if (Pending.Count == 0) return;
        foreach (var (id, path) in new List<KeyValuePair<SfxId, string>>(Pending))
        {
            var status = ResourceLoader.LoadThreadedGetStatus(path);
            if (status == ResourceLoader.ThreadLoadStatus.InProgress) continue;
            Pending.Remove(id);
            if (status == ResourceLoader.ThreadLoadStatus.Loaded && ResourceLoader.LoadThreadedGet(path) is AudioStream s)
            {
                Streams[id] = s;
                if (id >= SfxId.Grito1 && id <= SfxId.Grito8) GritoCount++;
            }
            else GD.PushWarning("AUDIO: no se pudo cargar " + path);
        }
    }

    /// <summary>El sonido, o null si no está (aún) en el banco.</summary>
    public static AudioStream? StreamOf(SfxId id) => Streams.TryGetValue(id, out var s) ? s : null;

    /// <summary>Suelta el banco; las peticiones en curso se olvidan.</summary>
    public static void Unload()
    {
        Streams.Clear();
        Pending.Clear();
        GritoCount = 0;
    }

    /// <summary>Suena el sonido por el bus dado si hay hub y está en el banco.</summary>
    public static bool Play(SfxId id, SfxBus bus = SfxBus.Efectos, float volumeDb = 0f, float pitch = 1f, float pan = 0f)
    {
        if (Hub is null || StreamOf(id) is not { } s) return false;
        if (Log) GD.Print($"AUDIO: t {Time.GetTicksMsec() / 1000.0:0.000} s · {NameOf(id)} · {bus}");
        return Hub.Play(s, bus, volumeDb, pitch, pan);
    }
}
