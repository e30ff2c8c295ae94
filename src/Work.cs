/*
 * Builds a one-shot snapshot of machine usage as an AllData, adding one ResData per resource in a
 * fixed order: CPU, memory, file IO, network IO, disks, process count and threads. Monitor is the
 * entry point, and any exception escaping TakeStats yields an AllData holding only the message, so
 * entries already gathered are dropped. Rate counters are primed with NextValue, then read again
 * after a one-second sleep. Per-process lists are grouped by name, kept only when positive and cut
 * to the ten largest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using Microsoft.VisualBasic.Devices;

namespace StatsRecorder
{
	public class Work
	{
		/// <summary>
		/// Never throws to the caller; failures come back in the Error property instead of Data.
		/// </summary>
		public static Common.AllData Monitor ()
		{
			try
			{
				return TakeStats ();
			}
			catch(Exception e)
			{
				return new AllData {
					Error = e.Message
				};
			}
		}

		private static AllData TakeStats ()
		{
			var result = new AllData ();

			//Processor usage: NextValue() is called twice because the first call has no previous sample to compare with
			var cpuCounterValue = 0f;
			using (var cpuCounter = new PerformanceCounter ()) {
				cpuCounter.CategoryName = "Processor";
				cpuCounter.CounterName = "% Processor Time";
				cpuCounter.InstanceName = "_Total";
				cpuCounter.NextValue ();
				Thread.Sleep (1000);
				// The int cast truncates, so a reading of 37.8 becomes 37 before the later
				// rounding.
				cpuCounterValue = ((int)cpuCounter.NextValue ());
			}

			// Instance name change with workers or something
			var processesCpu = new List<ProcessValue>();
			// Keyed by instance name so each primed counter survives the sleep, and so the finally
			// block can dispose every counter even if a later step throws.
			var dicOfProcPrc = new Dictionary<string,PerformanceCounter>();
			try
			{
				var procCatPrc = new PerformanceCounterCategory("Process");
				var prcsCounterName = "% Processor Time";
				var instanceNames = procCatPrc.GetInstanceNames();
				foreach (string name in instanceNames)
				{
					if(name.Equals("_Total")) continue;
					var counter = new PerformanceCounter("Process", prcsCounterName, name, true);
					dicOfProcPrc[name] = counter;
					try
					{
						counter.NextValue ();
					}
					catch (InvalidOperationException)
					{
						// The process exited after it was listed; the names re-read below leave it out.
					}
				}
				Thread.Sleep(1000);
				// Names are read again so only processes still present are sampled; a process that
				// started during the sleep has no primed counter and is skipped.
				instanceNames = procCatPrc.GetInstanceNames();
				foreach (string name in instanceNames)
				{
					if(dicOfProcPrc.ContainsKey(name))
					{
						var counter = dicOfProcPrc[name];
						try
						{
							var val = counter.NextValue ();
							processesCpu.Add (new ProcessValue {
								Name = name,
								Value = (long) (Math.Round(val,0))
							});
						}
						catch (InvalidOperationException)
						{
							// The process exited after the names were re-read, so it is left out.
						}
					}
				}
				// A process's % Processor Time counts every core, so dividing by ProcessorCount
				// gives a share of the whole machine, e.g. 150 on 4 cores is 37.5, which rounds to
				// 38.
				processesCpu = processesCpu
					.GroupBy (f => f.Name)
					.Select (f => new ProcessValue {
						Name = f.Key,
						Value = (int)(Math.Round(1.0 * f.Sum (z => z.Value) / Environment.ProcessorCount,0))
					})
					.Where (f => f.Value > 0)
					.OrderByDescending (f => f.Value)
					.Take (10)
					.ToList ();
			}
			finally
			{
				// Disposes counters for exited processes too, since they stay in the dictionary.
				foreach (KeyValuePair<string, PerformanceCounter> kvp in dicOfProcPrc)
				{
					kvp.Value.Dispose ();
				}
			}

			result.Data.Add(new ResData {
				Value = (long) (Math.Round(1.0 * cpuCounterValue,0)),
				Processes = processesCpu,
				Resource = Resource.Cpu
			});


			//Total physical memory in MB
			var totalMemory = new ComputerInfo().TotalPhysicalMemory;
			// Bytes to MB, e.g. 8589934592 bytes gives 8192.
			var totalMemoryMB = (long)Math.Round (totalMemory / 1048576.0,0);

			{
				var memoryMB = 0f;
				using(var memAvail = new PerformanceCounter("Memory", "Available MBytes"))
				{
					memoryMB =memAvail.NextValue ();
				}
				// Used memory is total minus available, e.g. 8192 - 3000 = 5192 MB.
				var usedMemoryMB = totalMemoryMB - memoryMB;
				var processesMem = new List<ProcessValue>();
				var procCatMem = new PerformanceCounterCategory("Process");
				var memCounterName = "Working Set - Private";
				var instanceNames = procCatMem.GetInstanceNames();
				foreach (string name in instanceNames)
				{
					if(name.Equals("_Total")) continue;
					try
					{
						// Private working set is an instant value, so one read needs no priming or
						// sleep.
						using(var counter = new PerformanceCounter("Process", memCounterName, name, true))
						{
							var val = counter.NextValue ();
							processesMem.Add (new ProcessValue {
								Name = name,
								Value = (long) Math.Round(val,0)
							});
						}
					}
					catch (InvalidOperationException)
					{
						// The process exited after its name was listed, so it is left out.
					}
				}
				// Bytes become MB, and processes under half a MB round to 0 and are filtered out.
				processesMem = processesMem
					.GroupBy (f => f.Name)
					.Select (f => new ProcessValue {
						Name = f.Key,
						Value = (long)(Math.Round (1.0 * f.Sum (z => z.Value) / 1048576,0))
					})
					.Where (f => f.Value > 0)
					.OrderByDescending (f => f.Value)
					.Take (10)
					.ToList ();

				result.Data.Add (new ResData {
					MaxValue = totalMemoryMB,
					Value = (int)(Math.Round (1.0 * usedMemoryMB,0)),
					Processes = processesMem,
					Resource = Resource.Mem
				});
			}

			{
				var dicOfProcFilesIO = new Dictionary<string,PerformanceCounter> ();
				try {
					var processesIO = new List<ProcessValue> ();
					var procCatFilesIO = new PerformanceCounterCategory ("Process");
					var IOCounterName = "IO Data Bytes/sec";
					var instanceNames = procCatFilesIO.GetInstanceNames ();
					foreach (string name in instanceNames) {
						if (name.Equals ("_Total"))
							continue;
						var counter = new PerformanceCounter ("Process", IOCounterName, name, true);
						dicOfProcFilesIO [name] = counter;
						try {
							counter.NextValue ();
						}
						catch (InvalidOperationException) {
							// The process exited after it was listed; the names re-read below leave it out.
						}
					}
					Thread.Sleep (1000);
					instanceNames = procCatFilesIO.GetInstanceNames ();
					foreach (string name in instanceNames) {
						if (dicOfProcFilesIO.ContainsKey (name)) {
							var counter = dicOfProcFilesIO [name];
							try {
								var val = counter.NextValue ();
								processesIO.Add (new ProcessValue {
									Name = name,
									Value = (long)(Math.Round (val, 0))
								});
							}
							catch (InvalidOperationException) {
								// The process exited after the names were re-read, so it is left out.
							}
						}
					}
					// Bytes per second become KB per second, e.g. 3072 gives 3.
					processesIO = processesIO
					.GroupBy (f => f.Name)
						.Select (f => new ProcessValue {
							Name = f.Key,
							Value = (long)(Math.Round (f.Sum (z => z.Value) / 1024.0, 0))
						})
						.Where (f => f.Value > 0)
						.OrderByDescending (f => f.Value)
						.Take (10)
						.ToList ();
					// The total is summed over the ten kept processes only, not over every
					// process.
					result.Data.Add (new ResData {
						Value = processesIO.Sum (f => f.Value),
						Processes = processesIO,
						Resource = Resource.FileIO
					});
				}
				finally {
					foreach (KeyValuePair<string, PerformanceCounter> kvp in dicOfProcFilesIO) {
						kvp.Value.Dispose ();
					}
				}
			}

			{
				// Each interface is primed and slept on in turn, so three interfaces take about
				// three seconds.
				var networkIO = new PerformanceCounterCategory("Network Interface");
				var networkIOname = networkIO.GetInstanceNames();
				double sendValue = 0;
				double receiveValue = 0;
				foreach (var item in networkIOname)
				{
					using (var networkIOPerfSend = new PerformanceCounter("Network Interface", "Bytes Sent/sec", item))
					{
						using (var networkIOPerfReceive = new PerformanceCounter("Network Interface", "Bytes Received/sec", item))
						{
							networkIOPerfSend.NextValue();
							networkIOPerfReceive.NextValue();
							Thread.Sleep(1000);
							sendValue = sendValue + networkIOPerfSend.NextValue();
							receiveValue = receiveValue + networkIOPerfReceive.NextValue();
						}
					}
				}
				// Sent and received bytes per second over all interfaces, combined and turned into
				// KB per second.
				var networkIOValue = (sendValue + receiveValue) / 1024.0;

				result.Data.Add(new ResData{
					Value = (long) (Math.Round(networkIOValue,0)),
					Processes = new List<ProcessValue>(),
					Resource = Resource.NetworkIO
				});
			}


			{
				var capacity = 0L;
				var usedSpace = 0L;
				var processesHDD = new List<ProcessValue>();
				foreach (var drive in DriveInfo.GetDrives())
				{
					// Size properties cannot be read on a drive that is not ready, so such drives
					// are skipped.
					if(drive.IsReady == false) continue;
					// Integer percent used per drive; multiplying before dividing keeps precision,
					// e.g. 30 free of 100 gives 30 free, so 70 used.
					processesHDD.Add (new ProcessValue {
						Name = drive.Name,
						Value = 100 - drive.TotalFreeSpace*100 / drive.TotalSize
					});

					// Each drive is truncated to whole MB before summing.
					capacity += drive.TotalSize / 1048576;
					// Summed in MB, as capacity is.
					usedSpace += (drive.TotalSize - drive.TotalFreeSpace) / 1048576;
				}
				result.Data.Add(new ResData {
					MaxValue = capacity,
					Value = usedSpace,
					Processes = processesHDD,
					Resource = Resource.HDD
				});
			}

			{
				var processesThreads = new List<ProcessValue>();
				// Stays null if GetProcesses throws, which tells the finally block there is
				// nothing to dispose.
				Process[] allProcesses = null;
				try {
					allProcesses = Process.GetProcesses ();
					result.Data.Add (new ResData {
						Value = allProcesses.Count (),
						Processes = new List<ProcessValue> (),
						Resource = Resource.Processes
					});

					foreach (Process process in allProcesses) {
						try {
							// Reading Threads fails for a process that has since exited.
							processesThreads.Add (new ProcessValue {
								Name = process.ProcessName,
								Value = process.Threads.Count
							});
						}
						catch (InvalidOperationException) {
							// The process exited after it was listed, so it is left out.
						}
					}
					// Several processes can share one ProcessName, so their thread counts are
					// summed under that name.
					processesThreads = processesThreads
					.GroupBy (f => f.Name)
						.Select (f => new ProcessValue {
							Name = f.Key,
							Value = f.Sum (z => z.Value)
						})
						.Where (f => f.Value > 0)
						.OrderByDescending (f => f.Value)
						.Take (10)
						.ToList ();
					// Like the file IO total, this sums only the ten kept names.
					var numberOfThreads = new ResData {
						Value = processesThreads.Sum (f => f.Value),
						Processes = processesThreads,
						Resource = Resource.Threads
					};
					result.Data.Add (numberOfThreads);
				}
				finally {
					// Each Process object holds system resources, so every one returned is
					// disposed, whether or not its threads were read.
					if (allProcesses != null) {
						//Must dispose the proccess
						foreach(Process item in allProcesses)
						{
							item.Dispose();
						}
					}
				}
			}
			return result;
		}
	}
}
