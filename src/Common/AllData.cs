using System.Collections.Generic;

namespace Common
{
	/// <summary>
	/// One snapshot of a machine, as posted to the stats server.
	/// </summary>
	public class AllData
	{
		public string ClientID { get; set; }
		public string MachineID { get; set; }
		public string Error { get; set; }
		public List<ResData> Data { get; set; } = new List<ResData> ();
	}
}
