/*
 * Voting-session timing: the seconds-before-end window, how many minutes ahead API polling starts,
 * and the polling period.
 */
using System.Xml.Serialization;
using GARVEVEX;

namespace GARVEVEX
{
	public class StationConfigurationVotingSession
	{
		public uint MinimumSecondsBeforeEnd;
		public uint MaximumSecondsBeforeEnd;
		public uint ApiStartMinutes;
		public uint ApiPeriodSeconds;
	}
}
