/*
 * Static holders for three performance counters and their update calls. As shown, the update
 * methods have empty bodies, so calls to them change no counter. Initilize would pass any caught
 * exception to LogManager.Write as an ERRORS entry with socket id 0.
 */
using System;
using System.Diagnostics;

namespace RENBEMEX.Components.Common
{
	public class PerfCounter
	{
		static PerformanceCounter GlobalSocketReceiveCounter;
		static PerformanceCounter MainDriverQueueCounter;
		static PerformanceCounter GlobalSendCounter;

		static bool Initilized;

		public static void Initilize()
		{
			try
			{ }
			catch (Exception ex)
			{
				LogManager.Write(new LogField(ex, FileType.ERRORS, 0));
			}
		}

		public static void IncrementMainDriverCounterValue(int value)
		{ }

		public static void IncrementGlobalReceiveCounter()
		{ }

		public static void DecrementGlobalReceiveCounter()
		{ }

		public static void IncrementGlobalSendCounter()
		{ }

		public static void DecrementGlobalRSendCounter()
		{ }
	}
}
