/*
 * Sends a Station.Heartbeat call through RENRONORApi.async when begin runs, then again every 60000
 * ms (one minute).
 */
using System;
using System.Threading;

namespace GARVEVEX
{
	public class HeartBeat
	{
		public static Timer timer;

		public static object status = new object();

		public static void begin()
		{
			timer = new Timer(callback, status, 0, 60000);
		}

		public static void callback(Object o)
		{
			RENRONORApi.async("Station.Heartbeat");
		}

	}
}
