/*
 * Draws shader-based player and staff portraits whose face metadata comes from per-face JSON files
 * and whose textures and team colours come from Art. ApplyFace sets the minimum size and the
 * colour and region shader parameters at once. If any of the four textures is not yet loaded, it
 * hides the portrait and stores the wanted paths. When the portrait is in the tree, Resolve either
 * sets the textures directly or, under a Shell, queues the portrait in a static list. A
 * ProcessFrame pump drains that list a few at a time. Hold lets other owners count towards
 * WaitingCount alongside queued portraits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using FileAccess = Godot.FileAccess;
using QualeNix.Models;
using Alnora.Game.Perf;
using Alnora.Game.Screens;

namespace Alnora.Game.Ui;

/// A player portrait drawn by a shader. The face art (key/mask/meta) belongs
/// to the face; the swatch colours, cap mark and wordmark come from the team.
public partial class Portrait : TextureRect
{
    /// <summary>
    /// Counts consecutively numbered JSON files from face_000 up to the first gap, then caches the
    /// count; it is never below 1, so the modulo in FaceFor never divides by zero.
    /// </summary>
    public static int FaceCount
    {
        get
        {
            if (_faceCount > 0) return _faceCount;
            int n = 0;
            while (FileAccess.FileExists($"res://assets/players/faces/face_{n:000}.json")) n++;
            return _faceCount = Math.Max(1, n);
        }
    }

    /// Each player's face: the stored face index if there is one, otherwise
    /// one hashed from the player id.
    public static string FaceFor(int playerId)
    {
        // A stored index wraps by the face count, so with 128 faces a stored 130 gives face_002; a
        // negative index or a missing career falls through to the hash.
        if (GameState.Career?.League.Players.TryGetValue(playerId, out var p) == true && p.Face >= 0)
        {
            return $"face_{p.Face % FaceCount:000}";
        }
        // The multiply runs in long and the uint cast keeps the low 32 bits before the modulo; for
        // player 1 with 100 faces, 2654435761 % 100 = 61 gives face_061.
        return $"face_{(int)((uint)(playerId * 2654435761L) % (uint)FaceCount):000}";
    }

    static Color C(string hex) => Color.FromHtml(hex);
    /// <summary>
    /// Generic colourways for StreetClothes; in every entry the body and sleeve colours are the
    /// same.
    /// </summary>
    static readonly (Color Cap, Color Body, Color Sleeve)[] Outfits =
    {
        (C("#6E6A64"), C("#C9C4B8"), C("#C9C4B8")),
        (C("#3E4A5C"), C("#8E9AAB"), C("#8E9AAB")),
        (C("#5C5A3C"), C("#8C8A68"), C("#8C8A68")),
        (C("#2F3033"), C("#E8E4DA"), C("#E8E4DA")),
        (C("#6B3B3B"), C("#A98E86"), C("#A98E86")),
        (C("#4A4E57"), C("#7C808A"), C("#7C808A")),
        (C("#8A7A5A"), C("#D6CBB0"), C("#D6CBB0")),
    };

    /// <summary>
    /// Parameter names are lowercase so they match the JSON keys, because JsonSerializer without
    /// options matches names case-sensitively; size holds width then height.
    /// </summary>
    sealed record FaceMeta(int[] size, Rect cap_mark, Wm wordmark, Ref @ref, Bust bust);
    sealed record Rect(float cx, float cy, float w, float h);
    sealed record Wm(float cx, float cy, float w);
    sealed record Ref(float cap, float body, float sleeves);
    sealed record Bust(float x, float y, float w, float h);

    /// <summary>
    /// Shared with the worker task started by PrimeAllMetaAsync, hence the concurrent dictionary.
    /// </summary>
    static readonly ConcurrentDictionary<string, FaceMeta> Faces = new();
    /// <summary>
    /// A value of -1 means the faces have not been counted yet.
    /// </summary>
    static int _faceCount = -1;

    /// <summary>
    /// Reads the metadata synchronously and queues only the key and mask art, not the team art.
    /// </summary>
    public static void RequestFace(int playerId)
    {
        string face = FaceFor(playerId);
        Meta(face);
        Art.Request(KeyPath(face));
        Art.Request(MaskPath(face));
    }

    public static void RequestFace(string face)
    {
        Meta(face);
        Art.Request(KeyPath(face));
        Art.Request(MaskPath(face));
    }

    public static void PrimeMeta(int playerId) => Meta(FaceFor(playerId));

    // Reads every player face's metadata once on a worker task; a file that
    // fails to load is skipped and read again on first use.
    static Task? _primeAll;
    /// <summary>
    /// The guard makes every later call a no-op, even after the task has finished; FaceCount is
    /// counted on the calling thread before the task starts.
    /// </summary>
    public static void PrimeAllMetaAsync()
    {
        if (_primeAll != null) return;
        int n = FaceCount;
        _primeAll = Task.Run(() =>
        {
            for (int i = 0; i < n; i++)
            {
                string face = $"face_{i:000}";
                if (Faces.ContainsKey(face)) continue;
                // TryAdd keeps whichever entry arrived first if Meta stored the same face
                // meanwhile.
                try { Faces.TryAdd(face, ReadMeta(face)); } catch (Exception) { }
            }
        });
    }

    public static void PrimeMeta(string face) => Meta(face);

    public static (string Key, string Mask) FacePaths(int playerId)
    {
        string f = FaceFor(playerId);
        return (KeyPath(f), MaskPath(f));
    }

    public static string StaffFace(int face) => $"staff_{face:000}";

    /// <summary>
    /// The staff_ prefix produced by StaffFace is what routes a face to the staff folder.
    /// </summary>
    static string DirOf(string face) => face.StartsWith("staff_")
        ? "res://assets/staff/faces/" : "res://assets/players/faces/";
    static string KeyPath(string face) => DirOf(face) + face + "_key.png";
    static string MaskPath(string face) => DirOf(face) + face + "_mask.png";
    /// <summary>
    /// One shader is loaded once and shared, but each portrait gets its own material, so shader
    /// parameters stay per portrait.
    /// </summary>
    static Shader? _shader;

    readonly ShaderMaterial _mat;
    readonly bool _bust;
    readonly float _height;
    int _version;

    public Portrait(Team team, int playerId, bool bust, float height) : this(bust, height)
        => Apply(team, playerId);

    /// A portrait for a face given by name, such as a staff face.
    public Portrait(Team team, string face, bool bust, float height) : this(bust, height)
        => ApplyFace(team, face);

    Portrait(bool bust, float height)
    {
        _bust = bust;
        _height = height;
        // IgnoreSize stops the texture from setting the control's size; CustomMinimumSize from
        // ApplyFace sets it instead.
        ExpandMode = ExpandModeEnum.IgnoreSize;
        StretchMode = StretchModeEnum.Scale;
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        SizeFlagsVertical = SizeFlags.ShrinkEnd;
        _shader ??= GD.Load<Shader>("res://assets/shaders/portrait.gdshader");
        _mat = new ShaderMaterial { Shader = _shader };
        Material = _mat;
    }

    public ShaderMaterial Mat => _mat;
    float _reveal = 1f;

    public float Reveal
    {
        get => _reveal;
        // The value is also kept in a field, so the getter does not read it back from the
        // material.
        set { _reveal = value; _mat.SetShaderParameter("reveal", value); }
    }

    /// No team yet: a white-label jersey in one of a handful of generic
    /// colourways. Seeded from the player, so a prospect does not change
    /// outfit between two visits to the same screen. Sets Reveal to 0.
    public void StreetClothes(int playerId)
    {
        // This is the same hashing scheme as FaceFor with another multiplier; player 1 gives
        // 2246822519 % 7 = 4, so Outfits[4].
        var o = Outfits[(int)((uint)(playerId * 2246822519L) % (uint)Outfits.Length)];
        _mat.SetShaderParameter("plain_cap", o.Cap);
        _mat.SetShaderParameter("plain_body", o.Body);
        _mat.SetShaderParameter("plain_sleeve", o.Sleeve);
        Reveal = 0f;
    }

    /// Sets the seam stroke colour; the view knows which panel the portrait
    /// sits on.
    public void SetSeam(Color c) => _mat.SetShaderParameter("seam_color", c);

    public static void Hold(object owner, bool on)
    {
        // Owners are compared with their own equality, so adding the same owner twice counts once.
        if (on) Holds.Add(owner); else Holds.Remove(owner);
    }

    public static int WaitingCount => Waiting.Count + Holds.Count;

    // Owners holding portraits back; they count towards WaitingCount.
    static readonly HashSet<object> Holds = new();

    /// <summary>
    /// Order is not kept, because Drop swaps the last entry into the freed slot.
    /// </summary>
    static readonly List<Portrait> Waiting = new();
    static bool _hooked;
    const int PumpPerFrame = 4, FillsPerFrame = 8;

    /// <summary>
    /// Holds the paths of the key, mask, cap mark and wordmark in that order; null means nothing is
    /// pending.
    /// </summary>
    string[]? _want;
    FaceMeta _wantMeta = null!;
    /// <summary>
    /// True while the portrait is in Waiting, so re-entering the tree does not queue it again.
    /// </summary>
    bool _waiting;

    public override void _EnterTree()
    {
        // Picks up an ApplyFace that ran before the portrait was in the tree.
        if (_want != null && !_waiting) Resolve();
    }

    // Outside a Shell the textures are set at once. Under a Shell the art is
    // requested and the portrait waits for the per-frame pump to fill it.
    void Resolve()
    {
        string[] want = _want!;
        bool held = false;
        for (Node? n = GetParent(); n != null && !held; n = n.GetParent())
            if (n is Shell) held = true;
        if (!held)
        {
            _want = null;
            // SetTextures skips any texture that comes back null.
            SetTextures(_wantMeta, Art.Tex(want[0]), Art.Tex(want[1]), Art.Tex(want[2]), Art.Tex(want[3]));
            SelfModulate = Colors.White;
            return;
        }
        for (int i = 0; i < 4; i++) Art.Request(want[i]);
        _waiting = true;
        Waiting.Add(this);
        Hook();
    }

    static void Hook()
    {
        // Without a SceneTree main loop nothing is hooked, and queued portraits wait until a later
        // Hook succeeds.
        if (_hooked || Engine.GetMainLoop() is not SceneTree tree) return;
        _hooked = true;
        tree.ProcessFrame += Pump;
    }

    static void Pump()
    {
        Art.StartPending();
        Art.CollectStarted(4.0, PumpPerFrame);
        int fed = 0;
        // Walking backwards keeps Drop safe: the entry it swaps in from the end has already been
        // visited, so no unvisited entry is skipped.
        for (int i = Waiting.Count - 1; i >= 0 && fed < FillsPerFrame; i--)
        {
            var p = Waiting[i];
            // Freed portraits and ones already filled elsewhere are dropped without using up the
            // fill budget.
            if (!GodotObject.IsInstanceValid(p) || p._want == null) { Drop(i); continue; }
            var w = p._want;
            if (Art.IsLoaded(w[0]) && Art.IsLoaded(w[1]) && Art.IsLoaded(w[2]) && Art.IsLoaded(w[3]))
            {
                p.SetTextures(p._wantMeta, Art.Tex(w[0]), Art.Tex(w[1]), Art.Tex(w[2]), Art.Tex(w[3]));
                p.SelfModulate = Colors.White;
                p._want = null;
                Drop(i);
                fed++;
            }
        }
        // Unhook once nothing waits; the next waiting portrait hooks again.
        if (Waiting.Count == 0 && _hooked && Engine.GetMainLoop() is SceneTree t)
        { t.ProcessFrame -= Pump; _hooked = false; }
    }

    /// <summary>
    /// Removes an entry in constant time by swapping, and clears the flag so a later Resolve can
    /// queue the portrait again.
    /// </summary>
    static void Drop(int i)
    {
        Waiting[i]._waiting = false;
        Waiting[i] = Waiting[^1];
        Waiting.RemoveAt(Waiting.Count - 1);
    }

    void SetTextures(FaceMeta meta, Texture2D? key, Texture2D? mask, Texture2D? cap, Texture2D? wm)
    {
        // The key texture also drives the TextureRect itself, which gives the control something to
        // draw.
        Texture = key;
        if (key != null) _mat.SetShaderParameter("key_tex", key);
        if (mask != null) _mat.SetShaderParameter("mask_tex", mask);
        if (cap != null)
        {
            _mat.SetShaderParameter("cap_mark", cap);
            float cw = meta.cap_mark.w, ch = meta.cap_mark.h;
            // The aspect is turned into rect units, where widths scale by size[0] and heights by
            // size[1]. With a 200×100 mark, size [400,800] and a 0.5×0.2 rect: ar=4,
            // fw=min(0.5,0.8)=0.5, fh=0.125, which is 200×100 px, centred.
            float ar = cap.GetWidth() / (float)cap.GetHeight() * meta.size[1] / meta.size[0];
            float fw = Math.Min(cw, ch * ar), fh = fw / ar;
            _mat.SetShaderParameter("cap_rect", new Vector4(
                meta.cap_mark.cx - fw / 2f, meta.cap_mark.cy - fh / 2f, fw, fh));
        }
        if (wm != null)
        {
            _mat.SetShaderParameter("wordmark", wm);
            float w = meta.wordmark.w;
            // The width is fixed and the height follows the image; w=0.4, size [400,800] and a
            // 300×60 wordmark give h=0.04, which is 160×32 px, the same 5:1 ratio.
            float h = w * meta.size[0] / meta.size[1] * wm.GetHeight() / wm.GetWidth();
            _mat.SetShaderParameter("wm_rect", new Vector4(
                meta.wordmark.cx - w / 2f, meta.wordmark.cy - h / 2f, w, h));
        }
    }


    /// Colour the player's face with `team`'s swatches, cap mark and wordmark.
    /// StreetClothes is the no-team fallback.
    public void Apply(Team team, int playerId) => ApplyFace(team, FaceFor(playerId));

    public void ApplyFace(Team team, string face)
    {
        var meta = Meta(face);
        // Width is the height times the aspect; size [400,800] at height 200 gives 100×200, and a
        // 0.8×0.5 bust region scales w by 1.6, giving 160×200.
        float w = (float)meta.size[0] / meta.size[1];
        if (_bust) w *= meta.bust.w / meta.bust.h;
        CustomMinimumSize = new Vector2(MathF.Round(_height * w), _height);
        var art = Art.For(team);
        _mat.SetShaderParameter("cap_color", Color.FromHtml(art.Cap));
        _mat.SetShaderParameter("body_color", Color.FromHtml(art.Body));
        _mat.SetShaderParameter("sleeve_color", Color.FromHtml(art.Sleeves));
        _mat.SetShaderParameter("zone_ref", new Vector3(meta.@ref.cap, meta.@ref.body, meta.@ref.sleeves));
        if (_bust) _mat.SetShaderParameter("region", new Vector4(meta.bust.x, meta.bust.y, meta.bust.w, meta.bust.h));
        _version++;

        string keyP = KeyPath(face), maskP = MaskPath(face);
        string capP = Art.CapMarkPath(team.Abbr), wmP = Art.WordmarkPath(team.Abbr);
        // Fast path: when all four textures are cached, the portrait is filled now and nothing
        // waits.
        if (Art.IsLoaded(keyP) && Art.IsLoaded(maskP) && Art.IsLoaded(capP) && Art.IsLoaded(wmP))
        {
            _want = null;
            SetTextures(meta, Art.Tex(keyP), Art.Tex(maskP), Art.Tex(capP), Art.Tex(wmP));
            SelfModulate = Colors.White;
            return;
        }
        _want = new[] { keyP, maskP, capP, wmP };
        _wantMeta = meta;
        // Stays fully transparent until the textures are set, and SetTextures' callers turn it
        // white again.
        SelfModulate = new Color(1, 1, 1, 0);
        // Outside the tree, _EnterTree calls Resolve later.
        if (IsInsideTree()) Resolve();
    }

    static FaceMeta Meta(string face)
    {
        // On a miss the metadata is read on the calling thread, and only that read is timed for
        // PerfProbe.
        if (Faces.TryGetValue(face, out var m)) return m;
        long t0 = Stopwatch.GetTimestamp();
        m = ReadMeta(face);
        Faces.TryAdd(face, m);
        if (PerfProbe.Active) PerfProbe.Cost("face.meta", Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
        return m;
    }

    static FaceMeta ReadMeta(string face)
    {
        // A missing file or malformed JSON ends in an exception, which Meta passes on to its
        // callers and PrimeAllMetaAsync swallows.
        using var f = FileAccess.Open(DirOf(face) + face + ".json", FileAccess.ModeFlags.Read);
        return JsonSerializer.Deserialize<FaceMeta>(f.GetAsText())!;
    }
}
