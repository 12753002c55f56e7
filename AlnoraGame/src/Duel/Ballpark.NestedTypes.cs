/*
 * Holds private helper types nested in Ballpark, plus a node that renders a scripted demo to PNG
 * frames. The drawing helpers are a ring's precomputed arc points, a layer that hands its drawing
 * to a callback, and small immutable records for text glyphs, placed textures and coloured
 * polygons. DemoRunner first empties its output folder of PNGs, builds a lineup and pins
 * Ballpark.DevClock. Each _Process call then saves the previously drawn frame, advances a fixed
 * 1/30 s step, runs Script at that time and redraws. It quits once time runs out or the play has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QualeNix.Generation;
using QualeNix.Models;
using QualeNix.Util;
using Alnora.Game.Ui;

namespace Alnora.Game.Duel;

public partial class Ballpark : Control
{
    private sealed partial class ControlRing : Control
    {
        static readonly Vector2[] Arc = ArcPts(2.25f, 7.6f, 40);
        static readonly Vector2[] Flick = ArcPts(1.55f, 2f, 6);
        static readonly Color Ink = new(Palette.Ink, 0.85f);
    }

    private sealed partial class Layer : Control
    {
        /// <summary>
        /// Invoked from _Draw with the layer itself, so the owner paints onto this control; while
        /// null the layer draws nothing.
        /// </summary>
        public Action<Layer> Painter;

        public Layer()
        {
            // Ignore lets mouse events pass through to whatever lies beneath this overlay.
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Draw()
        {
            Painter?.Invoke(this);
        }
    }

    private readonly record struct Glyph(string Ch, Vector2 Pos, float Rot, int Fs, Color Col);

    private readonly record struct SlogArt(Texture2D Tex, Vector2 Pos, float Rot, float H);

    private readonly record struct Band(Vector2[] Poly, Color Col);

    private sealed partial class DemoRunner : Node
    {
        readonly Ballpark _bp;
        readonly string _dir;
        int _frame;
        int _step;
        float _rel;
        float _arr;
        bool _played;
        const float Fps = 30f;
        Player[] _fielders;
        Player _batter;
        /// <summary>
        /// A value of -1 means nothing has been drawn yet, so the first _Process saves no image and
        /// only sets the time to 0.
        /// </summary>
        float _t = -1f;
        float _hit = -1f;

        public DemoRunner(Ballpark bp, string dir)
        {
            _bp = bp;
            _dir = dir;
        }

        public override void _Ready()
        {
            DirAccess.MakeDirRecursiveAbsolute(_dir);
            foreach (string f in DirAccess.GetFilesAt(_dir))
            {
                if (f.EndsWith(".png"))
                    DirAccess.RemoveAbsolute(_dir.PathJoin(f));
            }
            SetupLineup();
            // Matches Clock0, so the clock already reads the demo's start time before the first
            // _Process runs.
            Ballpark.DevClock = 1000f;
            GD.Print("arcade-demo: frames → " + _dir);
        }

        float Clock0 => 1000f;

        void SetupLineup()
        {
            Team home = _bp._park;
            Team away = _bp._away;
            Player[] fielders = new Player[9];
            Player b;
            try
            {
                // The fixed seed gives the same generated league each run; if any First call below
                // finds no match it throws, and the catch falls back to sample players.
                League lg = LeagueGenerator.Create(new Rng(3ul), 2026);
                int hid = lg.Teams.First(x => x.Abbr == home.Abbr).Id;
                int aid = lg.Teams.First(x => x.Abbr == away.Abbr).Id;
                home.Id = hid;
                away.Id = aid;
                List<Player> roster = lg.Players.Values
                    .Where(p => p.TeamId == hid && p.Status == PlayerStatus.Active)
                    .ToList();
                QualeNix.Models.Position[] order =
                {
                    QualeNix.Models.Position.P, QualeNix.Models.Position.C, QualeNix.Models.Position.B1,
                    QualeNix.Models.Position.B2, QualeNix.Models.Position.B3, QualeNix.Models.Position.SS,
                    QualeNix.Models.Position.LF, QualeNix.Models.Position.CF, QualeNix.Models.Position.RF
                };
                // Takes the first active home player for each position who is not already chosen;
                // a position with no such player stays null until the fill loop below.
                for (int i = 0; i < 9; i++)
                    fielders[i] = roster.FirstOrDefault(p => p.Position == order[i] && Array.IndexOf(fielders, p) < 0);
                b = lg.Players.Values.First(p => p.TeamId == aid && p.Status == PlayerStatus.Active && p.Position == QualeNix.Models.Position.CF);
                b.Bats = Hand.R;
                if (fielders[0] != null)
                    fielders[0].Throws = Hand.R;
            }
            catch (Exception ex)
            {
                GD.Print("arcade-demo: no generated league (" + ex.Message + "); sample players");
                for (int j = 0; j < 9; j++)
                    fielders[j] = new Player { Id = 900 + j, LastName = "Jugador" + j, JerseyNumber = 10 + j };
                b = new Player { Id = 950, LastName = "Bateador", JerseyNumber = 24 };
            }
            // Fills gaps left by either path, so all nine fielders are non-null before SetLineup.
            for (int k = 0; k < 9; k++)
                fielders[k] ??= new Player { Id = 900 + k, LastName = "Jugador" + k, JerseyNumber = 10 + k };
            _fielders = fielders;
            _batter = b;
            _bp.SetLineup(home, away, fielders, new Player[3], b);
            _bp.LiveIdle = true;
        }

        public override void _Process(double delta)
        {
            if (_t >= 0f)
            {
                // Saves what the previous call drew, as zero-padded names such as f_0007.png.
                _bp.GetViewport().GetTexture().GetImage().SavePng(_dir.PathJoin($"f_{_frame:0000}.png"));
                _frame++;
            }
            // Steps by a fixed 1/30 s and ignores delta, so the saved frames play at 30 fps
            // however slowly they render. After 31 calls, _t is 1.0.
            _t = _t < 0f ? 0f : _t + 1f / Fps;
            Ballpark.DevClock = Clock0 + _t;
            Script(Clock0 + _t);
            _bp.RedrawDyn();
            // _hit holds an absolute clock value, so Clock0 is subtracted to compare it with _t.
            // The 15.5 s limit is reached after about 466 saved frames.
            if (_t > 15.5f || _played && !_bp.Playing && _t > _hit - Clock0 + 1.2f)
            {
                GD.Print($"arcade-demo: {_frame} frames at {Fps} fps");
                // Clears the pinned clock before quitting.
                Ballpark.DevClock = null;
                AppShutdown.Quit(GetTree(), 0);
            }
        }
    }
}
