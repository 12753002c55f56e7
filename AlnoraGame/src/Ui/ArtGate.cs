using System;
using Godot;
using QualeNix.Models;

namespace Alnora.Game.Ui;

/// <summary>Delays an art-heavy panel until the art requested for it has
/// been collected, so that it all appears together. Safety valve: the
/// panel is made ready anyway once the timeout has passed.</summary>
public partial class ArtGate : Node
{
	private readonly Action _ready;
	private readonly double _timeout;
	private double _t;
	private bool _done;

	public ArtGate(Action ready, double timeout = 1.5)
	{
		_ready = ready;
		_timeout = timeout;
	}

	/// <summary>Requests the FULL art set that one team's surface uses: the
	/// player's face, the team's cap mark and the team's wordmark.</summary>
	public static void Face(Team team, int playerId)
	{
		Portrait.RequestFace(playerId);
		Art.Request(Art.CapMarkPath(team.Abbr));
		Art.Request(Art.WordmarkPath(team.Abbr));
	}

	public override void _Ready()
	{
		// Starts loading whatever was requested before this node entered the tree.
		Art.StartPending();
	}

	public override void _Process(double delta)
	{
		if (_done)
		{
			return;
		}
		_t += delta;
		// Finishes as soon as collection reports nothing in progress, or once the timeout passes,
		// whichever comes first.
		if (!Art.CollectStarted(3.0, int.MaxValue) || _t >= _timeout)
		{
			Finish();
		}
	}

	private void Finish()
	{
		if (_done)
		{
			return;
		}
		// Set before the callback, so a second call or a later frame never runs the callback
		// twice.
		_done = true;
		// Stops per-frame polling once the panel has been released.
		SetProcess(false);
		_ready();
	}
}
