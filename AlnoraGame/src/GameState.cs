/*
 * Holds the one active career, an optional online league and the career's SQLite save. NewCareer
 * and Load both call Close first, which saves and disposes the old store and leaves the league.
 * UseOnline swaps in an online copy, and Save does nothing while online. Do applies commands
 * locally and forwards the successful ones to the league.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using QualeNix.Persistence;
using QualeNix.Season;
using Alnora.Game.Online;
using QualeNix.Online;

namespace Alnora.Game 
{ 
	public sealed record SaveInfo (string Name, string Path, System.DateTime Modified);
	public static class GameState 
	{
		/// <summary>
		/// The folder is created on every read, so callers can write into the path at once.
		/// </summary>
		public static string SavesDir {
			get {
				var dir = ProjectSettings.GlobalizePath("user://saves");
				System.IO.Directory.CreateDirectory(dir);
				return dir;
			}
		}
		public static QualeNix.Season.Career? Career { get; private set; }
		public static OnlineLeague? Online	{ get; private set; }

		/// temporada por defecto: septiembre es cambio de curso, antes y verano la actual
		public static int CurrentSeasonYear ()
		{
			var now = System.DateTime.Now;
			return now.Month >= 9 ? now.Year : now.Year - 1;
		}
		public static string Slug (string name)
		{
			System.Text.StringBuilder b = new();
			// FormD splits accented letters into a base letter plus a non-ASCII mark, and the mark
			// is dropped: "Ñú-Ba" becomes "nu_ba".
			var norm = name.Normalize(System.Text.NormalizationForm.FormD);
			for (int i = 0; i < norm.Length; i++) 
			{
				char c = norm[i];
				if (char.IsLetterOrDigit(c) && c < 128)
					b.Append(char.ToLowerInvariant(c));
				else if (c == ' ' || c == '-' || c == '_')
					b.Append('_');
			}
			var slug = b.ToString().Trim('_');
			// A name with no ASCII letters or digits, such as "???", becomes "carrera".
			return slug.Length == 0 ? "carrera" : slug;
		}
		public static List<SaveInfo> ListSaves ()
		{
			return System.IO.Directory.GetFiles(SavesDir, "*.db")
					.Select(p => new SaveInfo(
						System.IO.Path.GetFileNameWithoutExtension(p),
						p,
						System.IO.File.GetLastWriteTime(p)))
					.OrderByDescending(s => s.Modified)
					.ToList();
		}
		public static Career NewCareer (string name, string teamAbbr)
		{
			Close();
			string path = System.IO.Path.Combine(SavesDir, Slug(name) + ".db");
			// Removes SQLite's WAL and shared-memory side files too, so a new career with the same
			// slug starts empty.
			foreach (var f in new[] { path, path + "-wal", path + "-shm" })
				if (System.IO.File.Exists(f))
					System.IO.File.Delete(f);
			var args = OS.GetCmdlineUserArgs();
			int i = System.Array.IndexOf(args, "--career-seed");
			// A parsable --career-seed value among the user arguments fixes the seed; otherwise
			// the current ticks are used.
			ulong seed = (ulong)(i >= 0 && i + 1 < args.Length && ulong.TryParse(args[i + 1], out var v) ? (long)v : System.DateTime.Now.Ticks);
			var career = Career.New(name, teamAbbr, CurrentSeasonYear(), seed);
			career.Store = SqliteCareerStore.Open(path);
			career.Store.Save(career);
			Career = career;
			return career;
		}
		public static Career Load (string path)
		{
			Close();
			Career = SqliteCareerStore.Load(path);
			return Career;
		}
		public static void UseOnline (QualeNix.Season.Career copy, OnlineLeague league)
		{
			// When already online, only the old copy's store is disposed, so Close's Leave is
			// never called on the previous league.
			if (Online == null) Close();
			else { Career?.Store?.Dispose(); Career = null; }
			Career = copy;
			Online = league;
		}
		public static void Save ()
		{ 
			if (Online != null) return;
			if (Career?.Store is {} st)
				st.Save(Career!);
		}
		public static CommandResult Do (CareerCommand cmd)
		{
			var career = Career!;
			var result  = cmd.Apply(career, career.State.UserTeamId);
			// Only successful commands are sent, and Sent keeps just the latest send task.
			if (result.Ok && Online != null)
				Sent = Online.Send(cmd);
			return result;
		}
		public static string Act (CareerCommand cmd) => Do(cmd).Error;
		public static Task Sent { get; private set; } = Task.CompletedTask;
		public static void Sync (CareerCommand cmd)
		{
			// Sends without applying the command locally and leaves Sent unchanged.
			if (Online != null) Online.Send(cmd);
		}
		public static void Close ()
		{
			if (Career == null)
				return;
			try 
			{	
				// A failed save is logged, and the store is still disposed and the league left.
				Save(); 
			}
			catch (System.Exception e) 
			{  
				GD.PushError("Error guardando: " + e.Message); 
			}
			Career.Store?.Dispose();
			Career = null;
			Online?.Leave();
			Online = null;
		}
	}
}
