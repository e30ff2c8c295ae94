/*
 * Runs Work.Monitor on this machine and checks the shape and ranges of the snapshot it returns. It
 * also runs StatsRecorder.exe and catches its post with an HttpListener at the Url in the exe's
 * config. It then undoes the URL, Base64, GZip and JSON layers and compares the IDs with the
 * config's settings. Both tests read this machine's live figures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Common;
using Newtonsoft.Json;
using Xunit;

namespace StatsRecorder.Tests
{
	public class StatsRecorderTests
	{
		[Fact]
		public async Task MonitorTakesASnapshotOfThisMachine ()
		{
			AllData data;
			// For as long as the sample lasts, a file is written, so that FileIO has a process to show, and
			// short-lived processes keep exiting between being listed and being read.
			using (var file = new FileStream (Path.GetTempFileName (), FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose)) {
				// One MiB, rewritten from position 0 each time, so the temp file stays that size
				// while writes keep happening.
				var block = new byte [1 << 20];
				var sampling = Task.Run (() => Work.Monitor ());
				var exiting = Task.Run (() => {
					while (!sampling.IsCompleted)
						Process.Start (new ProcessStartInfo ("sleep", "0.005") { UseShellExecute = false }).Dispose ();
				});
				while (!sampling.IsCompleted) {
					file.Position = 0;
					file.Write (block, 0, block.Length);
					file.Flush ();
					Thread.Sleep (10);
				}
				data = await sampling;
				await exiting;
			}

			Assert.Null (data.Error);
			// One entry per Resource value, in enum order, which the index lookups below rely on.
			Assert.Equal (new [] { Resource.Cpu, Resource.Mem, Resource.FileIO, Resource.NetworkIO, Resource.HDD, Resource.Processes, Resource.Threads }, data.Data.Select (d => d.Resource).ToArray ());
			// Top 10 lists: at most 10 processes, all above 0, highest first. HDD lists its drives instead.
			foreach (var resource in data.Data.Where (d => d.Resource != Resource.HDD)) {
				var values = resource.Processes.Select (p => p.Value).ToList ();
				Assert.True (values.Count <= 10);
				Assert.All (values, value => Assert.True (value > 0));
				Assert.Equal (values.OrderByDescending (value => value), values);
			}
			Assert.InRange (data.Data [0].Value, 0, 100);
			var mem = data.Data [1];
			// Used memory must lie strictly between 0 and the total, so a reading of 0 or of the
			// full MaxValue fails.
			Assert.InRange (mem.Value, 1, mem.MaxValue - 1);
			Assert.NotEmpty (mem.Processes);
			Assert.NotEmpty (data.Data [2].Processes);
			// HDD's Value and MaxValue are in one unit, so their ratio is the drive's percent full.
			var hdd = data.Data [4];
			// Only a single drive is checked, with ±1 for integer rounding: Value 50 of MaxValue
			// 200 gives 25, which passes for a listed 24 to 26.
			if (hdd.Processes.Count == 1)
				Assert.InRange (hdd.Value * 100 / hdd.MaxValue, hdd.Processes [0].Value - 1, hdd.Processes [0].Value + 1);
			Assert.True (data.Data [5].Value > 0);
			Assert.True (data.Data [6].Value > 0);
		}

		[Fact]
		public async Task ProgramPostsTheSnapshotToTheConfiguredUrl ()
		{
			var exe = Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "StatsRecorder.exe");
			var settings = XDocument.Load (exe + ".config").Descendants ("setting")
				.ToDictionary (setting => (string)setting.Attribute ("name"), setting => setting.Element ("value").Value);
			var listener = new HttpListener ();
			listener.Prefixes.Add (settings ["Url"]);
			listener.Start ();

			// Started only after the listener is running, so the post has somewhere to arrive.
			var recorder = Process.Start (new ProcessStartInfo ("mono", "\"" + exe + "\"") { UseShellExecute = false });
			var posted = listener.GetContextAsync ();
			// WhenAny returns whichever task finished first, so the test fails after a minute
			// instead of hanging.
			Assert.Same (posted, await Task.WhenAny (posted, Task.Delay (TimeSpan.FromMinutes (1))));
			var context = await posted;
			var request = context.Request;
			string form;
			using (var reader = new StreamReader (request.InputStream))
				form = reader.ReadToEnd ();
			// The post is answered before the recorder's exit is awaited, with up to 10 seconds
			// allowed.
			context.Response.Close ();
			Assert.True (recorder.WaitForExit (10000));
			listener.Stop ();

			Assert.Equal (0, recorder.ExitCode);
			Assert.Equal ("POST", request.HttpMethod);
			Assert.Equal ("/Home/PutData", request.Url.AbsolutePath);
			Assert.StartsWith ("data=", form);
			// Undoes URL encoding, then Base64; the GZip reader below yields the JSON.
			var zipped = new MemoryStream (Convert.FromBase64String (WebUtility.UrlDecode (form.Substring ("data=".Length))));
			AllData data;
			using (var reader = new StreamReader (new GZipStream (zipped, CompressionMode.Decompress)))
				data = JsonConvert.DeserializeObject<AllData> (reader.ReadToEnd ());
			Assert.Equal (settings ["ClientId"], data.ClientID);
			Assert.Equal (settings ["MachineId"], data.MachineID);
			// One entry for each of the seven Resource values.
			Assert.Equal (7, data.Data.Count);
		}
	}
}
