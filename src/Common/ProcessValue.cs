/*
 * A named figure in a ResData's top list, such as a process's.
 */
namespace Common
{
	public class ProcessValue
	{
		public string Name { get; set; }
		public long Value { get; set; }
	}
}
