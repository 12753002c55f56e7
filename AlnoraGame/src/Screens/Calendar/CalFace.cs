using System;
using Godot;
using QualeNix.Models;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens.Calendar;

/// <summary>
/// A clipped face card for one player of a team. It draws a plain
/// head-and-shoulders silhouette until the player's portrait art and the
/// team's cap mark and wordmark are loaded. Then it adds a Portrait child,
/// centred horizontally and resting on the bottom edge of this box.
/// </summary>
internal sealed partial class CalFace : Control
{
    readonly float _bustH;
    Portrait _p; Team _team; bool _applied; int _pid = -1;
    static readonly Color SilCol = new(0.17f, 0.21f, 0.35f, 0.38f);
    Vector2[] _head = Array.Empty<Vector2>(), _body = Array.Empty<Vector2>();

    public CalFace(Vector2 size, float bustH)
    {
        _bustH = bustH;
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        Size = size;
        CustomMinimumSize = size;
        // Head width is capped by both sides, e.g. 80x60 gives min(80, 57) = 57.
        float headSize = Mathf.Min(size.X, size.Y * 0.95f);
        var headBox = new Rect2((size.X - headSize) / 2, 0, headSize, size.Y);
        _head = CalDraw.Silhouette(headBox); _body = CalDraw.Shoulders(headBox);
    }

    public int PlayerId => _pid;
    public bool Applied => _applied;

    public void Set(Team team, int pid)
    {
        // Re-setting the same team object and player id is a no-op, so a portrait already placed
        // is not hidden and rebuilt each call.
        if (ReferenceEquals(team, _team) && pid == _pid) return;
        _team = team; _pid = pid; _applied = false;
        // Hide the old portrait until the new player's art is ready, so the previous face never
        // shows under the new player.
        if (_p != null) _p.Visible = false;
        // A negative id hides the whole card; TryApply and _Draw also treat it as empty.
        Visible = pid >= 0;
        TryApply();
        QueueRedraw();
    }

    // True once both portrait images, the cap mark and the wordmark are loaded.
    public static bool FaceReady(Team team, int pid)
    {
        var (portrait, layer) = Portrait.FacePaths(pid);
        return Art.IsLoaded(portrait) && Art.IsLoaded(layer) && Art.IsLoaded(Art.CapMarkPath(team.Abbr)) && Art.IsLoaded(Art.WordmarkPath(team.Abbr));
    }

    public bool TryApply()
    {
        // Returns true when there is nothing left to do, so callers can stop retrying; false only
        // means the art is not loaded yet.
        if (_applied || _team == null || _pid < 0) return true; // nothing to do
        if (!FaceReady(_team, _pid)) return false;             // first ready frame applies
        if (_p == null) { _p = new Portrait(_team, _pid, true, _bustH); AddChild(_p); }
        else _p.Apply(_team, _pid);
        // Centred horizontally, bottom edge on the bottom of this box.
        var s = _p.CustomMinimumSize;
        _p.Size = s;
        // Example: a 120-wide box with a 75-wide portrait gives x = round(22.5) = 22, no
        // half-pixel offset.
        _p.Position = new Vector2(MathF.Round((Size.X - s.X) / 2), Size.Y - s.Y);
        _p.Visible = true; _applied = true; QueueRedraw();
        return true;
    }

    // Silhouette only while the face is not applied; once applied, the
    // Portrait child draws clipped to this rect instead.
    public override void _Draw()
    {
        if (_applied || _pid < 0) return;
        DrawColoredPolygon(_body, SilCol);
        DrawColoredPolygon(_head, SilCol);
    }
}
