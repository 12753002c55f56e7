using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Alnora.Game.Render;
using Timer = Godot.Timer;

namespace Alnora.Game.Perf;

/// <summary>
/// Muestrea la memoria en user://logs/mem.csv: una cabecera de sesión con sistema, GPU y ventana,
/// una fila al inicio, una cada 30 s, una por cada Mark y una al salir.
/// </summary>
public partial class MemLog : Node
{
	static MemLog? _self;

	public static void Start(Node host)
	{
		// Only one instance is created per process, and none under the headless display server.
		// Mark is then a no-op because _self stays null.
		if (_self is not null || DisplayServer.GetName() == "headless")
			return;
		// Always lets sampling continue while the tree is paused.
		_self = new MemLog { ProcessMode = ProcessModeEnum.Always };
		host.AddChild(_self);
	}

	public static void Mark(string tag) => _self?.Add(tag);

	const double EverySec = 30;
	const long MaxBytes = 1_048_576; // rota a 1 MB

	readonly List<string> _rows = new(64);
	string _path = "";

	public override void _Ready()
	{
		string dir = ProjectSettings.GlobalizePath("user://logs");
		System.IO.Directory.CreateDirectory(dir);
		_path = Path.Combine(dir, "mem.csv");
		var w = GetWindow();
		_rows.Add($"# session {DateTime.Now:yyyy-MM-dd HH:mm:ss} · {OS.GetName()} {OS.GetVersion()} · {RenderingServer.GetVideoAdapterName()} " +
			$"({RenderingServer.GetVideoAdapterVendor()}) · {RenderTier.Describe()} · window {w.Size.X}x{w.Size.Y} · " +
			$"cpu {OS.GetProcessorName()} · ram {OS.GetMemoryInfo()["physical"].AsInt64() / 1048576} MB");
		Add("inicio");
		Flush();

		var t = new Timer { WaitTime = EverySec, Autostart = true, ProcessMode = ProcessModeEnum.Always };
		t.Timeout += Tick;
		AddChild(t);
	}

	void Add(string tag)
	{
		var r = MemProbe.Take();
		_rows.Add(MemProbe.Csv(in r, tag, ""));
	}

	void Tick()
	{
		Add("tick");
		Flush();
	}

	public override void _Notification(int what)
	{
		// A close request can be followed by deletion, which can give two "salida" rows.
		if (what == NotificationWMCloseRequest || what == NotificationPredelete)
		{
			Add("salida");
			Flush();
		}
	}

	void Flush()
	{
		// Before _Ready sets _path, rows from Mark stay buffered and are written by the first
		// Flush.
		if (_rows.Count == 0 || _path is "") return;
		try
		{
			var fi = new System.IO.FileInfo(_path);
			// Rotation keeps a single backup and overwrites any earlier mem.1.csv. The live file
			// can grow past 1 MB by one flush before it moves.
			if (fi.Exists && fi.Length > MaxBytes)
				File.Move(_path, _path.Replace("mem.csv", "mem.1.csv"), true);
			// The header is written only when the file is new, including right after a rotation.
			bool fresh = !File.Exists(_path);
			using (var sw = new StreamWriter(_path, true))
			{
				if (fresh) sw.WriteLine(MemProbe.CsvHeader);
				foreach (var l in _rows) sw.WriteLine(l);
			}
		}
		catch (Exception e) { GD.PushWarning("MemLog: " + e.Message); }
		// Rows are cleared even when writing failed, so a failed flush loses its rows instead of
		// retrying them.
		_rows.Clear();
	}
}

/// <summary>
/// Sonda de memoria pura: una lectura del proceso, de los monitores de Godot y del heap managed,
/// su fila CSV y la detección del mayor salto entre dos lecturas.
/// <para>
/// Unidades: MB (1024 * 1024 bytes). Los monitores de objetos, recursos y nodos son conteo directo.
/// </para>
/// </summary>
public static class MemProbe
{
	/// <summary>
	/// The Process object is cached, so Take must call Refresh or it reports stale figures.
	/// </summary>
	static readonly Process Proc = Process.GetCurrentProcess();

	const double Mb = 1024.0 * 1024.0;

	/// <summary>
	/// UnixMs + proceso (working set / private bytes) + Performance.Monitor.* (estáticos /
	/// textura / buffer / video, objetos / recursos / nodos, huérfanos) + GC managed heap + Gc0/1/2.
	/// </summary>
	public readonly record struct Reading(
		long UnixMs,
		double ProcMb,       // WorkingSet64
		double PrivMb,       // private bytes
		double StaticMb,     // Performance.Monitor.MemoryStatic
		double StaticMaxMb,  // Performance.Monitor.MemoryStaticMax
		double TexMb,        // Performance.Monitor.RenderTextureMemUsed
		double BufMb,        // Performance.Monitor.RenderBufferMemUsed
		double VideoMb,      // Performance.Monitor.RenderVideoMemUsed
		double Objs,         // Performance.Monitor.ObjectCount
		double Resources,    // Performance.Monitor.ObjectResourceCount
		double Nodes,        // Performance.Monitor.ObjectNodeCount
		double Orphans,      // Performance.Monitor.ObjectOrphanNodeCount
		double GcHeapMb,     // GC.GetTotalMemory(false) → MB
		double GcCommittedMb,// GC.GetGCMemoryInfo() TotalCommittedBytes
		int Gc0, int Gc1, int Gc2);

	/// <summary>Toma una lectura nueva; refresca antes los datos del proceso.</summary>
	public static Reading Take()
	{
		// Godot monitors return bytes for memory and plain counts for objects. Only the memory
		// ones are divided by Mb.
		static double Mon(Godot.Performance.Monitor m) => Godot.Performance.GetMonitor(m);
		Proc.Refresh();
		return new Reading(
			UnixMs:      DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
			ProcMb:      Proc.WorkingSet64 / Mb,
			PrivMb:      Proc.PrivateMemorySize64 / Mb,
			StaticMb:    Mon(Godot.Performance.Monitor.MemoryStatic) / Mb,
			StaticMaxMb: Mon(Godot.Performance.Monitor.MemoryStaticMax) / Mb,
			TexMb:       Mon(Godot.Performance.Monitor.RenderTextureMemUsed) / Mb,
			BufMb:       Mon(Godot.Performance.Monitor.RenderBufferMemUsed) / Mb,
			VideoMb:     Mon(Godot.Performance.Monitor.RenderVideoMemUsed) / Mb,
			Objs:        Mon(Godot.Performance.Monitor.ObjectCount),
			Resources:   Mon(Godot.Performance.Monitor.ObjectResourceCount),
			Nodes:       Mon(Godot.Performance.Monitor.ObjectNodeCount),
			Orphans:     Mon(Godot.Performance.Monitor.ObjectOrphanNodeCount),
			GcHeapMb:    GC.GetTotalMemory(false) / Mb,
			GcCommittedMb: GC.GetGCMemoryInfo().TotalCommittedBytes / Mb,
			Gc0:         GC.CollectionCount(0),
			Gc1:         GC.CollectionCount(1),
			Gc2:         GC.CollectionCount(2));
	}

	/// <summary>Arma la fila CSV de una lectura con cultura invariante (mismo orden que CsvHeader).</summary>
	public static string Csv(in Reading r, string tag, string context) =>
		string.Format(CultureInfo.InvariantCulture,
			"{0},{1},{2},{3:0.0},{4:0.0},{5:0.0},{6:0.0},{7:0.0},{8:0.0},{9:0.0},{10:0},{11:0},{12:0},{13:0},{14:0.0},{15:0.0},{16},{17},{18}",
			r.UnixMs, tag, context,
			r.ProcMb, r.PrivMb, r.StaticMb, r.StaticMaxMb, r.TexMb, r.BufMb, r.VideoMb,
			r.Objs, r.Resources, r.Nodes, r.Orphans,
			r.GcHeapMb, r.GcCommittedMb, r.Gc0, r.Gc1, r.Gc2);

	/// <summary>
	/// Busca la métrica de memoria que más cambió entre dos lecturas; si el cambio alcanza el
	/// umbral devuelve su nombre y el delta en MB, si no ("", 0).
	/// </summary>
	public static (string Metric, double DeltaMb) Jump(in Reading a, in Reading b, double thresholdMb)
	{
		string metric = "";
		double delta = 0;
		void Check(string name, double x, double y)
		{
			// Metrics are compared by absolute change, but the sign is kept. Because the test is
			// strict, the earlier check wins a tie.
			if (Math.Abs(y - x) > Math.Abs(delta))
			{
				delta = y - x;
				metric = name;
			}
		}
		Check("proc",   a.ProcMb,   b.ProcMb);
		Check("priv",   a.PrivMb,   b.PrivMb);
		Check("static", a.StaticMb, b.StaticMb);
		Check("tex",    a.TexMb,    b.TexMb);
		Check("buf",    a.BufMb,    b.BufMb);
		Check("video",  a.VideoMb,  b.VideoMb);
		// GC is judged by committed bytes, not by GetTotalMemory.
		Check("gc",     a.GcCommittedMb, b.GcCommittedMb);
		// The threshold is inclusive. For example, with proc +12 and tex -40 at threshold 30 the
		// result is ("tex", -40); at threshold 50 it is ("", 0).
		return Math.Abs(delta) >= thresholdMb ? (metric, delta) : (string.Empty, 0);
	}

	/// <summary>Header de columnas del CSV (mismo orden que Csv).</summary>
	public const string CsvHeader =
		"unix_ms,tag,context,proc_mb,priv_mb,static_mb,static_max_mb,tex_mb,buf_mb,video_mb,objs,resources,nodes,orphans,gc_heap_mb,gc_committed_mb,gc0,gc1,gc2";
}
