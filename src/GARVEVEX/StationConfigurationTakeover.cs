/*
 * Plain takeover settings: the seconds-before-end window for a slot, when API polling starts and
 * how often it runs, how many queued songs to pull, and the delay between replacements.
 */
using System.Xml.Serialization;
using GARVEVEX;

namespace GARVEVEX
{
	public class StationConfigurationTakeover
	{
		public uint MinimumSecondsBeforeEnd;
		public uint MaximumSecondsBeforeEnd;
		public uint ApiStartMinutes;
		public uint ApiPeriodSeconds;
        public uint QueueSongsToPull;
        public uint DelayBetweenReplacementsMS;
	}
}
