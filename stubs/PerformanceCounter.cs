// Stand-in for Windows' performance counters, which other systems lack: the counters that Work reads,
// taken from Linux's /proc with the meaning and unit that Windows gives them. Process instances are
// named "<pid>/<name>". Compiled into StatsRecorder in place of System.dll's classes when not built on Windows.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
	internal class PerformanceCounterCategory
	{
		readonly string categoryName;

		public PerformanceCounterCategory (string categoryName)
		{
			this.categoryName = categoryName;
		}

		public string[] GetInstanceNames ()
		{
			switch (categoryName) {
			case "Process":
				return Directory.GetDirectories ("/proc")
					.Select (Path.GetFileName)
					.Where (pid => pid.All (char.IsDigit))
					.Select (pid => pid + "/" + PerformanceCounter.ReadProcFile (pid + "/comm")?.FirstOrDefault ())
					.Where (name => !name.EndsWith ("/"))
					.ToArray ();
			case "Network Interface":
				return PerformanceCounter.NetworkInterfaces ().Keys.ToArray ();
			}
			throw new InvalidOperationException ("Category does not exist: " + categoryName);
		}
	}

	internal class PerformanceCounter : IDisposable
	{
		// Linux counts a process's CPU time in ticks of 1/100 s.
		const double TicksPerSecond = 100;

		double[] previous;

		public string CategoryName { get; set; }
		public string CounterName { get; set; }
		public string InstanceName { get; set; }

		public PerformanceCounter ()
		{
		}

		public PerformanceCounter (string categoryName, string counterName) : this (categoryName, counterName, "")
		{
		}

		public PerformanceCounter (string categoryName, string counterName, string instanceName) : this (categoryName, counterName, instanceName, true)
		{
		}

		public PerformanceCounter (string categoryName, string counterName, string instanceName, bool readOnly)
		{
			CategoryName = categoryName;
			CounterName = counterName;
			InstanceName = instanceName;
		}

		/// <summary>
		/// A rate is the change since the previous read, so its first read is 0. A process or interface
		/// that has gone throws, as on Windows.
		/// </summary>
		public float NextValue ()
		{
			var sample = Sample ();
			if (sample == null)
				throw new InvalidOperationException ("Instance does not exist: " + InstanceName);
			if (sample.Length == 1)
				return (float)sample [0];
			var value = previous == null ? 0 : (sample [0] - previous [0]) / (sample [1] - previous [1]);
			previous = sample;
			return (float)value;
		}

		public void Dispose ()
		{
		}

		// The counter's value, or, for a rate, a running total and the running clock that it is divided by.
		double[] Sample ()
		{
			var seconds = Stopwatch.GetTimestamp () / (double)Stopwatch.Frequency;
			var pid = (InstanceName ?? "").Split ('/') [0];
			switch (CategoryName + "/" + CounterName) {
			case "Processor/% Processor Time":
				// user nice system idle iowait irq softirq steal, in ticks over all CPUs.
				var cpu = Numbers (File.ReadLines ("/proc/stat").First ().Substring ("cpu".Length)).Take (8).ToArray ();
				return new [] { 100 * (cpu.Sum () - cpu [3] - cpu [4]), cpu.Sum () };
			case "Process/% Processor Time":
				var stat = ReadProcFile (pid + "/stat")?.First ();
				if (stat == null)
					return null;
				// From the 4th field on, after the name in brackets and the state: utime and stime are the 14th and 15th.
				var times = Numbers (stat.Substring (stat.LastIndexOf (')') + 3)).ToArray ();
				return new [] { 100 * (times [10] + times [11]) / TicksPerSecond, seconds };
			case "Process/Working Set - Private":
				return Field (ReadProcFile (pid + "/status"), "RssAnon", 1024);
			case "Process/IO Data Bytes/sec":
				var io = ReadProcFile (pid + "/io");
				return io == null ? null : new [] { Field (io, "rchar", 1) [0] + Field (io, "wchar", 1) [0], seconds };
			case "Memory/Available MBytes":
				return Field (File.ReadAllLines ("/proc/meminfo"), "MemAvailable", 1 / 1024.0);
			case "Network Interface/Bytes Received/sec":
			case "Network Interface/Bytes Sent/sec":
				string figures;
				if (!NetworkInterfaces ().TryGetValue (InstanceName, out figures))
					return null;
				// Received bytes are the first figure, sent bytes the ninth.
				return new [] { Numbers (figures).ElementAt (CounterName.Contains ("Sent") ? 8 : 0), seconds };
			}
			throw new InvalidOperationException ("Counter does not exist: " + CategoryName + "/" + CounterName);
		}

		// Each interface in /proc/net/dev, with its figures.
		internal static Dictionary<string, string> NetworkInterfaces ()
		{
			return File.ReadAllLines ("/proc/net/dev").Skip (2).Select (line => line.Split (':'))
				.ToDictionary (parts => parts [0].Trim (), parts => parts [1]);
		}

		internal static string[] ReadProcFile (string path)
		{
			try {
				return File.ReadAllLines ("/proc/" + path);
			} catch (IOException) {
				// The process has gone.
				return null;
			} catch (UnauthorizedAccessException) {
				// Only the process's tracer may read it, as with /proc/1/io; Windows gives every process's
				// figures, so these read as missing lines.
				return new string [0];
			}
		}

		// The number after "name:" in a file such as /proc/meminfo, times scale; 0 where the line is missing.
		static double[] Field (string[] lines, string name, double scale)
		{
			if (lines == null)
				return null;
			var line = lines.FirstOrDefault (l => l.StartsWith (name + ":"));
			return new [] { line == null ? 0 : Numbers (line.Substring (name.Length + 1)).First () * scale };
		}

		static IEnumerable<double> Numbers (string text)
		{
			return text.Split (new [] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select (double.Parse);
		}
	}
}
