using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Ui;

/// <summary>
/// La cara de un jugador en las listas que lo pintan por libro. Si su arte ya
/// está cargado se muestra al instante; si no, se pide al cargador con un cupo
/// por frame y se muestra cuando llega. Un recorte diferido libera las caras
/// que nadie está mirando cuando hay demasiadas retenidas.
/// </summary>
public partial class LedgerFace : Control
{
    private readonly bool _bust;
    private readonly float _height;
    private Portrait _portrait;
    private Team _team;
    private int _player = -1;
    private readonly string[] _paths = new string[4];
    private static ulong _collectedFrame;
    private bool _waiting;

    // Cupo por FRAME (compartido por todas las caras), no por instancia.
    private const int RequestsPerFrame = 6, ShowsPerFrame = 6;
    private static ulong _budgetFrame;
    private static int _requests, _shows;

    private bool _requested;

    /// <summary>Caras retenidas a partir de las cuales se programa un recorte.</summary>
    public const int FaceBudget = 48;

    /// <summary>Ruta de la cara → (ruta de su máscara, último momento en que se mostró).</summary>
    private static readonly Dictionary<string, (string Mask, double On)> Owned = new();
    private static readonly HashSet<LedgerFace> Live = new();

    public LedgerFace(float height, bool bust = true, float? slotWidth = null, float? slotHeight = null)
    {
        _bust = bust;
        _height = height;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        // Without an explicit slot width, the width comes from the height: a bust at 40 gets
        // ceil(53.6) = 54.
        CustomMinimumSize = new Vector2(slotWidth ?? MathF.Ceiling(height * (bust ? 1.34f : 1.1f)), slotHeight ?? height);
        Resized += Place;
        SetProcess(false); // sin pedir nada, fuera del loop
    }

    /// <summary>El jugador que muestra ahora (−1 sin jugador).</summary>
    public int PlayerId => _player;

    /// <summary>Si es true, el padre no pide la cara al asignarla: la activa
    /// quien la descubre más tarde con <see cref="Activate"/>.</summary>
    public bool Lazy { get; set; }

    /// <summary>Asigna el jugador del hueco (o limpia con null / −1). Si el
    /// jugador cambia, reconstruye la cara.</summary>
    public void Set(Team team, int playerId)
    {
        if (team is null || playerId < 0)
        {
            _player = -1;
            _team = null;
            _waiting = false;
            if (_portrait is not null) _portrait.Visible = false;
            SetProcess(false);
            return;
        }
        // Reassigning the same player and the same team instance is a no-op; a different team
        // object rebuilds even for the same id.
        if (playerId == _player && ReferenceEquals(team, _team)) return; // mismo jugador: nada que hacer

        _player = playerId; _team = team;
        var face = Portrait.FaceFor(playerId);
        _paths[0] = "res://assets/players/faces/" + face + "_key.png";
        _paths[1] = "res://assets/players/faces/" + face + "_mask.png";
        _paths[2] = Art.CapMarkPath(team.Abbr);
        _paths[3] = Art.WordmarkPath(team.Abbr);

        // Jugador NUEVO: ¿ya cargado? Al instante, sin pedir nada.
        if (_portrait is not null && ArtReady())
        {
            _waiting = false;
            SetProcess(false);
            Show();
            return;
        }
        // No: oculto y a pedirlo.
        if (_portrait is not null) _portrait.Visible = false;
        _waiting = true;
        if (!Lazy) Activate();
    }

    /// <summary>Empieza a pedir la cara si estaba esperando.</summary>
    public void Activate()
    {
        if (!_waiting || _team is null) return;
        _waiting = false;
        // Clearing _requested makes the next _Process issue a fresh request for the current paths.
        _requested = false;
        SetProcess(true);
    }

    /// <summary>Reinicia los cupos compartidos al entrar en un frame nuevo.</summary>
    private static void Budget()
    {
        ulong f = Engine.GetProcessFrames();
        // Counters reset only on the first call in a new frame; every later caller in that frame
        // shares the same counts.
        if (_budgetFrame == f) return;
        _budgetFrame = f; _requests = 0; _shows = 0;
    }

    public bool Waiting => _waiting;

    private bool ArtReady()
    {
        for (int i = 0; i < 4; i++) if (!Art.IsLoaded(_paths[i])) return false;
        return true;
    }

    public override void _Process(double delta)
    {
        if (_player < 0 || _team is null) { SetProcess(false); return; }
        Budget();
        if (!_requested)
        {
            // The request cap is shared by all faces in one frame; a face over the cap stays
            // processing and retries on the next frame.
            if (_requests >= RequestsPerFrame) return; // frame ya atendido: la sigue el siguiente
            _requests++;
            _requested = true;
            if (!ArtReady())
            {
                // Solo las caras que cargamos nosotros quedan registradas para el recorte.
                if (!Art.IsLoaded(_paths[0]) && !Owned.ContainsKey(_paths[0]))
                    Owned[_paths[0]] = (_paths[1], Now);
                ArtGate.Face(_team, _player);
                Art.StartPending();
            }
        }
        ulong frame = Engine.GetProcessFrames();
        if (_collectedFrame != frame)
        {
            _collectedFrame = frame;
            // Collection runs once per frame no matter how many faces are processing, guarded by
            // the shared frame stamp.
            Art.CollectStarted(3.0, int.MaxValue);
        }
        // The face becomes visible only once all four paths are loaded, and at most ShowsPerFrame
        // faces are revealed per frame.
        if (ArtReady() && _shows < ShowsPerFrame)
        {
            _shows++;
            SetProcess(false); // una vez y fuera del loop
            Show();
        }
    }

    private void Show()
    {
        if (_portrait is null) { _portrait = new Portrait(_team, _player, _bust, _height); AddChild(_portrait); }
        else _portrait.Apply(_team, _player);
        _portrait.Visible = true;
        Place();
        // Only registered faces get their timestamp refreshed, which makes recently shown faces
        // the last to be trimmed.
        if (Owned.TryGetValue(_paths[0], out var hit))
            Owned[_paths[0]] = (hit.Mask, Now);
        if (Owned.Count > FaceBudget) QueueTrim(GetTree());
    }

    /// <summary>Segundos, monótonos.</summary>
    private static double Now => Time.GetTicksMsec() / 1000.0;

    public override void _EnterTree()
    {
        Live.Add(this);
    }

    private static bool _trimQueued; // un recorte en vuelo, no una cola de timers

    private static void QueueTrim(SceneTree tree)
    {
        // At most one trim is pending at a time; extra shows over budget do nothing until it
        // fires.
        if (_trimQueued || tree is null) return;
        _trimQueued = true;
        // The timer ignores time scale, so trimming still happens while the game is paused.
        tree.CreateTimer(0.4, true, false, false).Timeout += () => Trim(tree);
    }

    /// <summary>Visible de verdad: con cara visible, visible en el árbol y dentro
    /// del viewport.</summary>
    private bool OnScreen() =>
        _portrait is not null && _portrait.Visible && IsVisibleInTree()
            && GetGlobalRect().Intersects(GetViewportRect());

    private static void Trim(SceneTree tree)
    {
        _trimQueued = false;
        var keep = new HashSet<string>();
        foreach (var f in Live)
        {
            // While any face is still processing, its art may be mid-load, so the whole trim is
            // postponed and re-armed instead of running on a partial picture.
            if (f.IsProcessing()) { QueueTrim(tree); return; } // aún hay caras cargando: se recorta más tarde
            if (f._portrait is null)
                continue;
            // Non-lazy faces are always kept; lazy ones are kept only while actually on screen, so
            // scrolled-away lazy rows are the ones released.
            if (!f.Lazy || f.OnScreen()) keep.Add(f._paths[0]);
        }
        // Trimming starts above FaceBudget but frees down to 32, so it does not fire again on the
        // next face shown. With 50 owned faces, 18 become candidates, oldest display time first.
        int liberables = Owned.Count - 32;
        if (liberables <= 0) return;
        HashSet<string> rotos = Owned
            .Where(kv => !keep.Contains(kv.Key))
            .OrderBy(kv => kv.Value.On)
            .Take(liberables)
            .Select(kv => kv.Key)
            .ToHashSet();
        if (rotos.Count == 0) return; // todo lo retenido se está mirando
        // Portraits holding doomed art are freed first, so no live node still shows a texture when
        // its paths are released.
        foreach (var f in Live)
        {
            if (f._portrait is null) continue;
            if (rotos.Contains(f._paths[0])) f.Unload();
        }
        var candidatos = new List<string>(rotos.Count * 2);
        // Each face path is released together with its mask, and both leave Owned so later shows
        // stop refreshing them.
        foreach (var p in rotos) { candidatos.Add(p); candidatos.Add(Owned[p].Mask); Owned.Remove(p); }
        Art.ReleaseExact(candidatos);
        if (Alnora.Game.Screens.HistoryScreen.QaTiming)
            GD.Print($"QA historia: recortadas {rotos.Count} caras (quedan {Owned.Count})");
    }

    private void Unload()
    {
        _portrait.QueueFree();
        _portrait = null;
        // A face with a player goes back to waiting, so a later Activate reloads it.
        if (_player >= 0) _waiting = true;
    }

    /// <summary>Libera todas las caras registradas que ninguna cara viva muestra.</summary>
    public static void ReleaseUnused()
    {
        var live = new HashSet<string>();
        foreach (var f in Live)
            if (f._portrait is not null)
                live.Add(f._paths[0]);
        var candidatos = new List<string>();
        // The snapshot from ToList allows removing entries from Owned inside the loop.
        foreach ((string pileta, (string mask, _)) in Owned.ToList())
        {
            if (live.Contains(pileta)) continue;
            candidatos.Add(pileta);
            candidatos.Add(mask);
            Owned.Remove(pileta);
        }
        if (candidatos.Count > 0) Art.ReleaseExact(candidatos);
    }

    private void Place()
    {
        if (_portrait is null) return;
        // Centrado a lo ancho y apoyado en el borde inferior; el clip recorta lo que sobra.
        Vector2 size = _portrait.CustomMinimumSize;
        _portrait.Size = size;
        // The X offset is rounded so the portrait sits on whole pixels, and it goes negative when
        // the portrait is wider than the slot.
        _portrait.Position = new Vector2(MathF.Round((Size.X - size.X) / 2f), Size.Y - size.Y);
    }

    public override void _ExitTree()
    {
        SetProcess(false);
        Live.Remove(this);
    }
}
