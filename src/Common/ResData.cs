using System.Collections.Generic;

namespace Common
{
	/// <summary>
	/// One resource's figure, its maximum where it has one, and its top processes.
	/// </summary>
	public class ResData
	{
		public long Value { get; set; }
		public long MaxValue { get; set; }
		public List<ProcessValue> Processes { get; set; }
		public Resource Resource { get; set; }
	}
}
