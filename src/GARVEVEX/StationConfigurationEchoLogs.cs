/*
 * Holds one unsigned Interval setting; its unit is not defined here.
 */
namespace GARVEVEX
{
	public class StationConfigurationEchoLogs
	{
		public uint Interval;
	}
}
