/*
 * Polls on a timer. Once an Empty Song Slot breaknote is found within
 * Station.config.Takeover.ApiStartMinutes, it fetches the takeover queue from RENRONOR and
 * replaces Takeover.Queue with a new one built from the response. Each tick runs ready and then
 * execute. The processing flag makes a tick return early while an earlier fetch is still running,
 * because timer callbacks can overlap.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GARVEVEX
{
	public class TakeoverCheck
	{
		public static Timer timer;
		public static bool processing = false;

		public static object status = new object();

		public static bool ready()
		{
			if (TakeoverCheck.processing)
				return false;

			ScheduleEntryExistence slot = null;

			try
			{

				slot = Schedule.schedule.existsBreaknote("Empty Song Slot", Station.config.Takeover.ApiStartMinutes);

				if (slot.exists)
				{
					return true;
				}
			}
            catch (Exception ex)
            {
                EchoLogging.Logging.Error("Error on TakeoverCheck timer: {0}", ex.ToString());
                return false;
            }
            return false;
		}

		public static void execute()
		{
			TakeoverCheck.processing = true;
			try
			{
				TakeoverResponse response = RENRONORApi.getTakeoverQueue(-1);
				if (response != null)
				{
					// A null response leaves the previous queue in place.
					Takeover.Queue = new GARVEVEX.TakeoverQueue(response);
				}
			}
			catch (Exception e)
			{
				EchoLogging.Logging.ErrorException("Error executing TakeoverCheck timer "+e.ToString(), e);
			}

			TakeoverCheck.processing = false;

		}

		public static void callback(Object o)
		{
			if (ready())
			{
				execute();
			}

        }

		public static void begin()
		{
            
			// The period is ApiPeriodSeconds times 1000; for example, 30 gives 30000 ms. The first
			// check runs immediately.
			timer = new Timer(callback, status, 0, GARVEVEX.Station.config.Takeover.ApiPeriodSeconds * 1000);
		}

		public static void end()
		{

		}

	}
}
