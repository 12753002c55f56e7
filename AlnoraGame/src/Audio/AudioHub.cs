using System;
using System.Runtime.InteropServices;
using Godot;

namespace Alnora.Game.Audio;

/// <summary>
/// Pools de reproductores de audio, uno por bus: Efectos=10 / Público=4 / Música=2 voces.
/// El ambiente del público y la música del menú van por reproductores propios.
/// </summary>
public partial class AudioHub : Node
{
    public AudioHub()
    {
        Name = "AudioHub";
        ProcessMode = ProcessModeEnum.Always;   // la música del menú suena también en pausa
    }

    private const int EfectosVoices = 10;
    private const int PublicoVoices = 4;
    private const int MusicaVoices = 2;

    private readonly AudioStreamPlayer[] _efectos = new AudioStreamPlayer[EfectosVoices];
    private readonly AudioStreamPlayer[] _publico = new AudioStreamPlayer[PublicoVoices];
    private readonly AudioStreamPlayer[] _musica = new AudioStreamPlayer[MusicaVoices];

    // la robada es la que lleva más tiempo sonando; empate → la de índice menor.
    private readonly ulong[] _efectosAt = new ulong[EfectosVoices];
    private readonly ulong[] _publicoAt = new ulong[PublicoVoices];
    private readonly ulong[] _musicaAt = new ulong[MusicaVoices];

    // El ambiente son DOS reproductores que se solapan: suena uno mientras se encadena el siguiente.
    // El relevo sale cuando a la grabación actual le quedan menos de ChainFade segundos; durante el
    // fundido cruzado las dos envolventes suman 1.0, así que no se oye un salto.
    private readonly AudioStreamPlayer[] _amb = new AudioStreamPlayer[2];
    private int _ambCur;
    private float _ambDb;               // dB del relevo vivo
    private double _ambFadeAt = -1;     // apagando (s)
    private double _ambFadeDur;
    private double _ambXfAt = -1;       // cruzando de un reproductor al otro (s)
    private const int KeepAliveFrames = 8;  // an update keeps the duel "on screen"; ~130 ms of margin
    private bool _ambWatch;             // el duelo que empezó estaba en pantalla
    private double _ambT0;              // segundo (reloj del motor) en que empezó el ambiente
    private const float LostFade = 0.4f;
    private const float ChainFade = 0.8f;
    private const float HoldMax = 45f;
    private bool _bankIn;               // el banco completo ya cayó — paraliza el poll idle

    private AudioStreamPlayer _menu;    // música del menú (loop, mundo Music)
    private bool _menuWant;             // el menú mostrado sigue pidiéndola
    private float _menuGain;            // ganancia actual 0..1 (0 = muda)
    private float _menuFrom, _menuTo;   // fundido en curso
    private double _menuFadeAt = -1;    // inicio del fundido (s) — -1 = ninguno
    private double _menuFadeDur;

    public override void _Ready()
    {
        // --audio-log: una línea por evento de ambiente y música + aviso al cargar el banco.
        Sfx.Log = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--audio-log") >= 0;
        AudioBuses.Ensure();
        Make(_efectos, AudioBuses.EfectosName);
        Make(_publico, AudioBuses.PublicoName);
        Make(_musica, AudioBuses.MusicaName);
        for (int i = 0; i < _amb.Length; i++)
        {
            _amb[i] = new AudioStreamPlayer { Bus = AudioBuses.PublicoName, ProcessMode = ProcessModeEnum.Always };
            AddChild(_amb[i]);
        }
        _menu = new AudioStreamPlayer { Bus = AudioBuses.MusicaName, ProcessMode = ProcessModeEnum.Always };
        AddChild(_menu);
        Sfx.Hub = this;
        Sfx.StartLoad();    // los 19 sonidos → RAM en el fondo; se sirven cuando están
        // Polling runs only until the bank is loaded.
        SetProcess(!Sfx.Loaded);
    }

    private void Make(AudioStreamPlayer[] pool, StringName bus)
    {
        for (int i = 0; i < pool.Length; i++)
        {
            var p = new AudioStreamPlayer { Bus = bus, ProcessMode = ProcessModeEnum.Always };
            pool[i] = p;
            AddChild(p);
        }
    }

    public override void _Process(double delta)
    {
        if (!_bankIn)
        {
            Sfx.Collect();
            if (Sfx.Loaded)
            {
                _bankIn = true;
                if (Sfx.Log)
                    GD.Print($"AUDIO: banco cargado · {19} sonidos · {Sfx.GritoCount} gritos");
                // A menu request that came before the bank was loaded starts here.
                if (_menuWant && !_menu.Playing) MenuStart();
            }
        }
        // fundido de la música del menú
        if (_menuFadeAt >= 0)
        {
            double e = (Time.GetTicksMsec() / 1000.0 - _menuFadeAt) / _menuFadeDur;
            if (e >= 1)
            {
                _menuFadeAt = -1;
                _menuGain = _menuTo;
                // Only a fade down to zero stops the player; a fade-in leaves it running.
                if (_menuTo <= 0f) _menu.Stop();    // el fundido de salida terminó
            }
            else
            {
                _menuGain = _menuFrom + (_menuTo - _menuFrom) * (float)e;
            }
            _menu.VolumeDb = MenuDb(0f);
        }
        if (AmbiencePlaying) StepAmbience();
        else { _ambFadeAt = _ambXfAt = -1; }    // sin ambiente no quedan fundidos pendientes
        // Processing stops only when the bank is loaded, no ambience is playing and no menu fade
        // is running. Every starter turns it back on.
        if (_bankIn && !AmbiencePlaying && _menuFadeAt < 0) SetProcess(false);
    }

    private bool AmbiencePlaying => _amb[0].Playing || _amb[1].Playing;

    /// <summary>Avanza el ambiente cada tick: si el duelo que lo disparó dejó de estar en pantalla, lo
    /// apaga; mientras se sostenga y no pasen HoldMax segundos, encadena la siguiente grabación antes
    /// de que acabe la que suena, cruzando los dos reproductores; y aplica los fundidos en curso.</summary>
    private void StepAmbience()
    {
        double now = Time.GetTicksMsec() / 1000.0;
        // The keep-alive frame is compared with the engine frame count. Once more than
        // KeepAliveFrames frames pass without an update, one fade-out starts; the _ambFadeAt check
        // stops it from restarting every tick.
        if (_ambWatch && _ambFadeAt < 0
            && Engine.GetProcessFrames() - Sfx.KeepAliveFrame > KeepAliveFrames)
            FadeAmbience(LostFade, "el duelo no está en pantalla");
        var p = _amb[_ambCur];
        // Chaining happens only while nothing is fading or crossing and less than HoldMax seconds
        // have passed since the start. It fires once the current recording has ChainFade seconds
        // or less left.
        if (_ambWatch && Sfx.AmbienceHold && _ambFadeAt < 0 && _ambXfAt < 0 && now - _ambT0 < HoldMax
            && p.Playing && p.Stream is { } st && st.GetLength() - p.GetPlaybackPosition() <= ChainFade)
            ChainAmbience(now);
        float outAmt = 1f;      // ganancia del relevo viejo (fundido de salida)
        if (_ambFadeAt >= 0)
        {
            double t = (now - _ambFadeAt) / _ambFadeDur;
            // A finished fade-out stops both players and clears the crossfade, then returns so no
            // gain is written to stopped players.
            if (t >= 1) { _amb[0].Stop(); _amb[1].Stop(); _ambFadeAt = _ambXfAt = -1; return; }
            outAmt = (float)(1.0 - t);
        }
        float newAmt = 1f;
        var other = _amb[1 - _ambCur];
        if (_ambXfAt >= 0)      // relevo en curso: la entrante sube, la saliente baja
        {
            // The crossfade runs over ChainFade seconds. At t = 0.25 the incoming player gets 0.25
            // and the outgoing one 0.75, both scaled by any fade-out in progress.
            double t = (now - _ambXfAt) / ChainFade;
            if (t >= 1) { other.Stop(); _ambXfAt = -1; }
            else { newAmt = (float)t; AmbGain(other, (float)(1.0 - t) * outAmt); }
        }
        AmbGain(_amb[_ambCur], newAmt * outAmt);
    }

    private void AmbGain(AudioStreamPlayer p, float g)
        => p.VolumeDb = _ambDb + Mathf.LinearToDb(Mathf.Max(g, 0.0001f));

    private void ChainAmbience(double now)
    {
        SfxId pick = GameSounds.NextAmbience();
        var st = Sfx.StreamOf(pick);
        // If the chosen recording isn't loaded there is no chain this tick; the check repeats on
        // the next tick.
        if (st is null) return;
        // The new recording goes on the idle player and starts at minimum gain. _ambCur then
        // points to it, so StepAmbience ramps it up and ramps the old one down.
        int next = 1 - _ambCur;
        _amb[next].Stream = st;
        AmbGain(_amb[next], 0f);
        _amb[next].Play();
        _ambCur = next;
        _ambXfAt = now;
        if (Sfx.Log)
            GD.Print($"AUDIO: t {now:0.000} s · {Sfx.NameOf(pick)} · ambiente · encadena "
                + $"({now - _ambT0:0.0} s desde el jonrón; el público sigue hasta el próximo lanzamiento)");
    }

    /// <summary>Arranca un ambiente en el reproductor actual; el hub gobierna después su encadenado y
    /// su apagado.</summary>
    internal bool PlayAmbience(AudioStream s, float volumeDb)
    {
        // Only the idle player is stopped; the current one is reused with the new stream.
        _amb[1 - _ambCur].Stop();       // un encadenado aún en marcha se corta
        var p = _amb[_ambCur];
        p.Stream = s; p.VolumeDb = _ambDb = volumeDb; _ambFadeAt = _ambXfAt = -1;
        _ambT0 = Time.GetTicksMsec() / 1000.0;
        // The ambience is watched only if the play was updated within KeepAliveFrames at start;
        // otherwise it is never faded for leaving the screen.
        _ambWatch = Engine.GetProcessFrames() - Sfx.KeepAliveFrame <= KeepAliveFrames;
        p.Play();
        // Processing may have been turned off while idle, and StepAmbience needs it back on.
        SetProcess(true);
        return true;
    }

    internal void FadeAmbience(float seconds, string why)
    {
        // Calls are ignored before _Ready, with no ambience playing, or while a fade is already
        // running, so the first fade's duration stands.
        if (_amb[0] is null || !AmbiencePlaying || _ambFadeAt >= 0) return;
        _ambFadeAt = Time.GetTicksMsec() / 1000.0;
        // Durations are floored at 0.05 s so the progress division never divides by zero.
        _ambFadeDur = Mathf.Max(0.05f, seconds);
        SetProcess(true);
        if (Sfx.Log)
            GD.Print($"AUDIO: t {_ambFadeAt:0.000} s · ambiente · se apaga en {seconds:0.0} s ({why})"
                + $" · sonó {_ambFadeAt - _ambT0:0.0} s");
    }

    public override void _ExitTree()
    {
        foreach (var p in _efectos) p?.Stop();
        foreach (var p in _publico) p?.Stop();
        foreach (var p in _musica) p?.Stop();
        foreach (var p in _amb) p?.Stop();
        _menu?.Stop();
        // The bank is unloaded only by the hub that is registered, so a replaced hub leaving
        // doesn't unload it for the new one.
        if (Sfx.Hub == this) { Sfx.Hub = null; Sfx.Unload(); }
    }

    /// <summary>Empieza la música del menú (volver siempre al principio). Idempotente: llamarlo cada
    /// vez que el menú queda visible es lo normal y no corta nada.</summary>
    internal void MenuEnter()
    {
        // Repeated calls while the menu still wants music don't restart it.
        if (_menuWant) return;
        _menuWant = true;
        if (Sfx.Log)
            GD.Print($"AUDIO: t {Time.GetTicksMsec() / 1000.0:0.000} s · música menú · entra"
                + (Sfx.StreamOf(SfxId.MenuTema) == null ? " (espera el banco)" : ""));
        if (Sfx.StreamOf(SfxId.MenuTema) is null) { SetProcess(true); return; }   // arranca al caer el banco
        MenuStart();
    }

    private void MenuStart()
    {
        AudioStream s = Sfx.StreamOf(SfxId.MenuTema);
        if (s is null) return;
        _menu.Stream = s;
        _menuGain = 0f;
        _menu.VolumeDb = MenuDb(0f);
        ulong t = Time.GetTicksUsec();
        _menu.Play(0f);         // siempre desde el comienzo
        if (Sfx.Log)
            GD.Print($"AUDIO: música menú · desde el inicio · Play {(Time.GetTicksUsec() - t) / 1000.0:0.00} ms");
        MenuFade(1f, 1.5f);
    }

    /// <summary>Sale del menú con fundido; al terminar la detiene.</summary>
    internal void MenuLeave(float seconds)
    {
        if (!_menuWant) return;
        _menuWant = false;
        if (Sfx.Log)
            GD.Print($"AUDIO: t {Time.GetTicksMsec() / 1000.0:0.000} s · música menú · sale en {seconds:0.0} s"
                + (_menu.Playing ? $" · sonó hasta {_menu.GetPlaybackPosition():0.0} s" : " · no sonaba"));
        // If nothing is playing, for example while waiting for the bank, clearing _menuWant is
        // enough to stop the later start.
        if (_menu.Playing) MenuFade(0f, seconds);
    }

    private void MenuFade(float to, float seconds)
    {
        // The fade starts from the current gain, so leaving during a fade-in goes down from where
        // it is without a jump.
        _menuFrom = _menuGain;
        _menuTo = to;
        _menuFadeAt = Time.GetTicksMsec() / 1000.0;
        _menuFadeDur = Mathf.Max(0.05f, seconds);
        SetProcess(true);
    }

    /// <summary>Volumen del reproductor del menú: <paramref name="db"/> más la ganancia del fundido
    /// en curso (0 = muda, con el mismo suelo que el ambiente).</summary>
    private float MenuDb(float db) => db + Mathf.LinearToDb(Mathf.Max(_menuGain, 0.0001f));

    /// <summary>Sonido de interfaz: «page» al pasar de página, cualquier otro nombre el clic.</summary>
    public static void Ui(string what) => Sfx.Play(what == "page" ? SfxId.UiPagina : SfxId.UiClic);

    /// <summary>Estado observable del canal del menú.</summary>
    internal (bool playing, bool want, bool fading, float volumeDb, double position) MenuState()
        => (_menu.Playing, _menuWant, _menuFadeAt >= 0, _menu.VolumeDb,
            _menu.Playing ? _menu.GetPlaybackPosition() : 0f);

    internal bool Play(AudioStream s, SfxBus bus, float volumeDb, float pitch, float pan)
    {
        (AudioStreamPlayer[] pool, ulong[] at) = bus switch
        {
            SfxBus.Publico => (_publico, _publicoAt),
            SfxBus.Musica => (_musica, _musicaAt),
            _ => (_efectos, _efectosAt),
        };
        // Free voice wins at once; if every voice is busy, the one with the smallest start stamp
        // is reused. Strict "<" keeps the lower index on a tie, and index 0 starts as the
        // candidate.
        int pick = 0;
        for (int i = 0; i < pool.Length; i++)
        {
            if (!pool[i].Playing) { pick = i; break; }
            if (at[i] < at[pick]) pick = i;
        }
        var p = pool[pick];
        if (bus == SfxBus.Publico)
            p.Bus = pan < -0.2f ? AudioBuses.PublicoLName : pan > 0.2f ? AudioBuses.PublicoRName : AudioBuses.PublicoName;
        p.Stream = s;
        p.VolumeDb = volumeDb;
        // Pitch is held to 0.5..2, so a request of 3 plays at 2.
        p.PitchScale = Mathf.Clamp(pitch, 0.5f, 2f);
        p.Play();
        // The stamp is taken after Play so the voice just started counts as the newest and is
        // stolen last.
        at[pick] = Time.GetTicksUsec();
        return true;
    }
}
