/*
 * The resources a snapshot reports; tests expect Data in this order.
 */
namespace Common
{
	public enum Resource
	{
		Cpu,
		Mem,
		FileIO,
		NetworkIO,
		HDD,
		Processes,
		Threads
	}
}
