/*
 * Shuts the app down only once. Quit sets a latch and defers Run, which shuts down online, closes
 * the career, kills tweens and frees scene nodes. It then waits briefly, forces a collection and
 * quits with the code even if a step threw.
 */
using System;
using Godot;
using QualeNix.Persistence;
using QualeNix.Season;
using Alnora.Game.Online;

namespace Alnora.Game
{
	public static class AppShutdown
	{
		static bool _started;
		public static bool Quitting => _started;
		public static void Quit(SceneTree tree, int code = 0)
		{
			if (_started)
				return;
			// The flag is set before deferring, so repeat calls made during teardown return early.
			_started = true;
			Callable.From(() =>
			{
				_ = Run(tree, code); 
			}).CallDeferred();
		}
		static async System.Threading.Tasks.Task Run(SceneTree tree, int code)
		{
			try
			{
				var bye = OnlineClient.Shutdown();
				GameState.Close();
				foreach (var tween in tree.GetProcessedTweens())
					tween.Kill();
				foreach (var child in tree.Root.GetChildren())
					child.QueueFree();
				Ui.NodeReaper.FreeAll();
				// Caps the wait for the online shutdown at 1000 ms, so an unfinished task cannot
				// hold up exit.
				await System.Threading.Tasks.Task.WhenAny(bye, System.Threading.Tasks.Task.Delay(1000));
				// Two process frames let the QueueFree deletions take effect before the art and
				// orphan checks.
				for (int i = 0; i < 2; i++)
					await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
				var left = Ui.Art.FinishStarted();
				if (OS.IsStdOutVerbose())
					GD.Print($"AppShutdown: {left} uncollected art loads taken");
				GC.Collect();
				GC.WaitForPendingFinalizers();
				GC.Collect();
				if (OS.IsStdOutVerbose())
					Node.PrintOrphanNodes();
			}
			catch (Exception e) 
			{ 
				GD.PushError("AppShutdown: " + e.Message); 
			}
			tree.Quit(code);
		}
	}
}
