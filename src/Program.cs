/*
 * Takes one snapshot of machine resource usage from Work.Monitor and stamps it with the client and
 * machine IDs from settings. It then serializes it to JSON, compresses it, and posts it as the
 * form field "data" to /Home/PutData on the configured URL.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Common;

namespace StatsRecorder
{
	class Program
	{
		static void Main(string[] args)
		{
			var data = Work.Monitor ();


			data.ClientID = Properties.Settings.Default ["ClientId"].ToString ();
			data.MachineID = Properties.Settings.Default ["MachineId"].ToString ();

			var url = Properties.Settings.Default ["Url"].ToString ();

			var json = Newtonsoft.Json.JsonConvert.SerializeObject (data);
			var zipped = CommonUtils.Compress (json);

			using (var httpClient = new HttpClient ()) {
				httpClient.BaseAddress = new Uri(url);
				var dict = new List<KeyValuePair<string, string>> ();
				dict.Add (new KeyValuePair<string, string> ("data", zipped));
				var content = new FormUrlEncodedContent (dict);
				// Main is synchronous, so .Result blocks until the response arrives; the leading
				// slash resolves the path against the host root of BaseAddress.
				var result = httpClient.PostAsync ("/Home/PutData", content).Result;
				var str = result.Content.ReadAsStringAsync ().Result;
			}
		}
	}
}
