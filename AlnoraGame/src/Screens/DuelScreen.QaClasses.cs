/*
 * Nested helpers let a QA run drive and capture the duel screen. Each holds a reference to the
 * owning DuelScreen, and most also hold the SceneTree. They wrap waits on process frames or
 * timers, viewport screenshots saved as PNG, and injected mouse input. Scoreboard shots keep
 * running totals and push them to the scoreboard through _bug.Sync, while side-change shots poll
 * the phase each frame and freeze DuelArt around each capture. All fields are public, and callers
 * must set them before calling any method.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QualeNix.Sim;
using Alnora.Game.Duel;
using Alnora.Game.Online;
using Alnora.Game.Ui;

namespace Alnora.Game.Screens;

public partial class DuelScreen : Control
{
    /// <summary>QA: capturas del marcador con un tanteo acumulado.</summary>
    private sealed class QaScoreboardShots
    {
        public DuelScreen screen;
        public SceneTree tree;
        public string dir;
        public int away;
        public int home;
        public int inning;
        public bool bottom;
        public int side;

        internal async Task Wait(double s)
        {
            // CreateTimer's arguments make the timer tick even while the tree is paused, on idle
            // rather than physics frames, and scaled by the engine time scale.
            await screen.ToSignal(tree.CreateTimer(s, true, false, false), SceneTreeTimer.SignalName.Timeout);
        }

        internal void Shot(string n)
        {
            Image img = screen.GetViewport().GetTexture().GetImage();
            // Images are shrunk only when wider than 1600 px and "--shot-size" is not among
            // QaArgs, keeping the aspect ratio: 1920x1080 becomes 1440 by round(1080*1440/1920) =
            // 810.
            if (img.GetWidth() > 1600 && Array.IndexOf(QaArgs, "--shot-size") < 0)
            {
                img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440d / img.GetWidth()), Image.Interpolation.Lanczos);
            }
            img.SavePng(dir.PathJoin(n + ".png"));
            GD.Print("QA marcador: " + n + ".png");
        }

        internal void Score(int da, int dh, int outs, bool[] bases)
        {
            // The deltas are added, so away and home are running totals built on whatever starting
            // values the caller set.
            away += da;
            home += dh;
            screen._bug.Sync(inning, bottom, away, home, outs, bases, null);
        }

        /// <summary>
        /// Returns n only when side is 0, and 0 otherwise. HomeOnly does the same for side 1, so
        /// any other side value makes both return 0.
        /// </summary>
        internal int AwayOnly(int n)
        {
            if (side != 0)
            {
                return 0;
            }
            return n;
        }

        internal int HomeOnly(int n)
        {
            if (side != 1)
            {
                return 0;
            }
            return n;
        }
    }

    /// <summary>QA: capturas del cambio de lado.</summary>
    private sealed class QaSideChangeShots
    {
        public DuelScreen screen;
        public SceneTree tree;
        public string dir;

        internal async Task Frame()
        {
            await screen.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }

        internal async Task Wait(double s)
        {
            await screen.ToSignal(tree.CreateTimer(s, true, false, false), SceneTreeTimer.SignalName.Timeout);
        }

        internal async Task Shot(string n)
        {
            // DuelArt is frozen and two process frames pass before the viewport is read, then it
            // is unfrozen. Unlike the scoreboard shot, wide images are downscaled here whatever
            // QaArgs holds.
            DuelArt.Freeze(true);
            await Frame();
            await Frame();
            Image img = screen.GetViewport().GetTexture().GetImage();
            if (img.GetWidth() > 1600)
            {
                img.Resize(1440, (int)Math.Round(img.GetHeight() * 1440d / img.GetWidth()), Image.Interpolation.Lanczos);
            }
            img.SavePng(dir.PathJoin(n + ".png"));
            // The log line adds the phase, the seconds since _scAt to two decimals, and the inning
            // text.
            GD.Print($"QA cambio de lado: {n}.png · fase {screen._phase} · t {DuelArt.Now - screen._scAt:0.00} s · {DuelScreenText.Inning(screen._req.Inning, screen._req.Bottom)}");
            DuelArt.Freeze(false);
        }

        internal async Task UntilSideChangeAt(float t)
        {
            // Returns at once if the phase is not SideChange. Otherwise it polls once per frame
            // until the phase changes or t seconds have passed since _scAt.
            while (screen._phase == Phase.SideChange && DuelArt.Now - screen._scAt < t)
            {
                await Frame();
            }
        }

        internal async Task UntilElapsed(float at, float t)
        {
            // Same frame polling, but timed from a start value the caller passes in.
            while (DuelArt.Now - at < t)
            {
                await Frame();
            }
        }

        internal async Task ToNextPitch()
        {
            // Calls Next in Reveal or SideChange to move forward and stops at pre-pitch or Over.
            // The 2000-frame cap ends the loop if neither state is ever reached.
            for (int i = 0; i < 2000 && !screen.PrePitch && screen._phase != Phase.Over; i++)
            {
                if (screen._phase is Phase.Reveal or Phase.SideChange)
                {
                    screen.Next();
                }
                await Frame();
            }
        }
    }

    /// <summary>QA: programa una captura diferida.</summary>
    private sealed class QaShotQueue
    {
        public DuelScreen screen;
        public float now;

        /// <summary>
        /// With now at 10 and the default delay, _qsAt becomes 10.05 and _qsMark 10. Because now is
        /// a field, the caller must refresh it before each call.
        /// </summary>
        internal void Queue(string n, float after = 0.05f)
        {
            screen._qsPending = n;
            screen._qsAt = now + after;
            screen._qsMark = now;
        }

        internal void Quit()
        {
            // Exits the app with code 0.
            AppShutdown.Quit(screen.GetTree(), 0);
        }
    }

    private sealed class QaFrames
    {
        public DuelScreen screen;
        public SceneTree tree;

        internal async Task Frames(int n)
        {
            // A value of n that is zero or negative returns without waiting.
            for (int i = 0; i < n; i++)
            {
                await screen.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            }
        }
    }

    /// <summary>QA en línea: maneja el duelo como si fuese el jugador.</summary>
    private sealed class QaNetDriver
    {
        public DuelScreen screen;
        public SceneTree tree;
        public NetDuel net;
        public int firstBatter;

        internal async Task Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                await screen.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            }
        }

        internal async Task Wait(double s)
        {
            await screen.ToSignal(tree.CreateTimer(s, true, false, false), SceneTreeTimer.SignalName.Timeout);
        }

        internal void Click(Vector2 canvas)
        {
            // Canvas coordinates are mapped to window coordinates by the viewport's final
            // transform. A move, a left press and a release are then injected at that point, with
            // the button mask set only on the press.
            Vector2 pos = screen.GetViewport().GetFinalTransform() * canvas;
            var move = new InputEventMouseMotion();
            move.Position = pos;
            move.GlobalPosition = pos;
            Input.ParseInputEvent(move);
            var down = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true };
            down.Position = pos;
            down.GlobalPosition = pos;
            down.ButtonMask = MouseButtonMask.Left;
            Input.ParseInputEvent(down);
            var up = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false };
            up.Position = pos;
            up.GlobalPosition = pos;
            Input.ParseInputEvent(up);
        }

        internal double PickLeft()
        {
            // Seconds left before the pick deadline on the NetDuel clock; it turns negative once
            // the deadline has passed.
            return net.PickEndsAt - NetDuel.Clock;
        }

        internal bool CanAct()
        {
            return screen.PrePitch && !screen._netSpectate && !screen._myLocked && !screen._box.Visible && !screen._bench.Visible && !Help.IsOpen;
        }

        internal void Lock()
        {
            screen.LockAim();
        }

        /// <summary>
        /// Returns true as soon as want() holds in an actionable state, and false on timeout or
        /// when the phase reaches Over. If the same _req object stays actionable for over 1 s
        /// without want() holding, aim is locked and tracking restarts.
        /// </summary>
        internal async Task<bool> WaitFor(Func<bool> want, double timeout)
        {
            double end = NetDuel.Clock + timeout;
            PaRequest seen = null;
            double seenAt = 0d;
            while (NetDuel.Clock < end && screen._phase != Phase.Over)
            {
                if (CanAct())
                {
                    if (want())
                    {
                        return true;
                    }
                    if (!ReferenceEquals(screen._req, seen))
                    {
                        seen = screen._req;
                        seenAt = NetDuel.Clock;
                    }
                    else if (NetDuel.Clock - seenAt > 1d)
                    {
                        Lock();
                        seen = null;
                    }
                }
                await Frames(1);
            }
            return false;
        }

        internal bool CanChangePitcher()
        {
            // True only when the player is fielding, has bench players, has not used the
            // substitution, and the request has bullpen arms.
            return !screen.UserBatting && screen.MyLineup(screen._req).Bench.Count > 0 && !screen.MyLineup(screen._req).SubUsed && screen._req.Bullpen.Count > 0;
        }

        internal bool NewBatterWithBench()
        {
            // firstBatter is an id the caller records, so this is true once a different batter is
            // up and the bench is not empty.
            return screen._req.Batter.Id != firstBatter && screen.MyLineup(screen._req).Bench.Count > 0;
        }

        internal bool RunnerOnFirstOnly()
        {
            // Only first and second base are checked; third may be occupied.
            return !screen.UserBatting && screen._req.Bases[0] is not null && screen._req.Bases[1] is null;
        }
    }

    private sealed class QaRefusal
    {
        /// <summary>
        /// Holds only the latest message; each call overwrites it, and it stays null until the
        /// first call.
        /// </summary>
        public string refused;

        internal void Refuse(string m)
        {
            refused = m;
        }
    }

    private sealed partial class QaProbe
    {
        public DuelScreen screen;
        public SceneTree tree;
        public List<string> log;
        public Transform2D xf;
    }
}
