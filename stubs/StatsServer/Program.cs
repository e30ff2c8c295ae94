// Stand-in for the stats server that StatsRecorder posts its snapshot to, which is another program and
// not part of this project. It listens where StatsRecorder.exe.config's Url points, and for each POST to
// /Home/PutData undoes CommonUtils.Compress on the form field "data" and prints the snapshot.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Common;
using Newtonsoft.Json;

namespace StatsServer
{
	class Program
	{
		// args [0] is the path of StatsRecorder.exe.config.
		static void Main (string[] args)
		{
			var url = XDocument.Load (args [0]).Descendants ("setting")
				.First (setting => (string)setting.Attribute ("name") == "Url").Element ("value").Value;
			var listener = new HttpListener ();
			listener.Prefixes.Add (url);
			listener.Start ();
			Console.WriteLine ("Listening at " + url);
			while (true) {
				var context = listener.GetContext ();
				if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/Home/PutData") {
					string form;
					using (var reader = new StreamReader (context.Request.InputStream))
						form = reader.ReadToEnd ();
					var field = form.Split ('&').First (pair => pair.StartsWith ("data=")).Substring ("data=".Length);
					Print (JsonConvert.DeserializeObject<AllData> (Decompress (WebUtility.UrlDecode (field))));
				} else {
					context.Response.StatusCode = 404;
				}
				context.Response.Close ();
			}
		}

		static string Decompress (string base64)
		{
			using (var gzip = new GZipStream (new MemoryStream (Convert.FromBase64String (base64)), CompressionMode.Decompress))
			using (var reader = new StreamReader (gzip))
				return reader.ReadToEnd ();
		}

		static void Print (AllData data)
		{
			Console.WriteLine ("Client {0}, machine {1}", data.ClientID, data.MachineID);
			if (data.Error != null)
				Console.WriteLine ("Error: " + data.Error);
			foreach (var resource in data.Data) {
				Console.WriteLine ("{0}: {1} (max {2})", resource.Resource, resource.Value, resource.MaxValue);
				foreach (var process in resource.Processes)
					Console.WriteLine ("\t{0}: {1}", process.Name, process.Value);
			}
		}
	}
}
