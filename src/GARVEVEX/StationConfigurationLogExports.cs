/*
 * Holds log-export settings and turns them into concrete send times for the current day or hour;
 * each getter returns false when its setting is unset.
 */
using System;

namespace GARVEVEX
{
	public class StationConfigurationLogExports
	{
		public uint HourlySendMinutesPastHour;
		public String DailySendTime;
		public String UploadURL = "https://stations.hub.example/upload.php";

		public bool GetTodaysSendTime(out DateTime time)
		{
			time = DateTime.Today;
			// Null or empty means no daily send, and time is left as midnight today.
			if (DailySendTime == null || DailySendTime == "")
				return false;

			// For example, "14:30" builds "<today> 14:30:00"; the result is also false when the
			// text does not parse.
			return DateTime.TryParse(String.Format("{0} {1}:00", DateTime.Today.ToString("yyyy-MM-dd"), DailySendTime), out time);
		}

		public bool GetThisHourSendTime(out DateTime time)
		{
			time = DateTime.Now;
			// A value of 0 disables the hourly send.
			if (HourlySendMinutesPastHour < 1)
				return false;

			return DateTime.TryParse(String.Format("{0}:{1}:00", DateTime.Now.ToString("yyyy-MM-dd HH"), HourlySendMinutesPastHour), out time);
		}
	}
}
