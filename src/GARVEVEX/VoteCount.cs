/*
 * While a voting session is active and its options start is near, polls RENRONOR every five
 * seconds for the session's current state. The result is stored in
 * VotingSession.LastApiVotingSession, where VotingSessionEnd reads it to pick a winner. ready
 * gates the poll by timing and by the processing flag, which stops a slow request from overlapping
 * the next tick.
 */
using System;
using System.Linq;
using System.Threading;

namespace GARVEVEX
{
	public class VoteCount
	{
		public static Timer timer;
		public static bool processing = false;

		public static object status = new object();

		public static bool ready()
		{
			if (VoteCount.processing)
				return false;

            try
            {
            VotingSessionListEntry activeSession = VotingSession.getActive();

				if (activeSession == null) {
					return false;
                }
                
				// Seconds until the options-start entry, whose scheduled time is the end_time sent
				// to RENRONOR for the session.
				UInt32 seconds = activeSession.session.optionsStart.timeUntil();
                
				// Polls only while MinimumSecondsBeforeEnd + 1 <= seconds < ApiStartMinutes * 60;
				// for example, with a minimum of 10 and 3 minutes, polling runs from 179 down to
				// 11 seconds out.
				if (seconds < Station.config.VotingSession.MinimumSecondsBeforeEnd + 1 ||
                    seconds >= Station.config.VotingSession.ApiStartMinutes * 60)
				{
					return false;
				}
			}
            catch (Exception ex)
            {
                EchoLogging.Logging.Error("Error on VoteCount timer: {0}", ex.ToString());
                return false;
            }
			return true;
		}

		public static void execute()
		{
			 VoteCount.processing = true;
			try
            {
                VotingSessionResponse response = RENRONORApi.getVotingSession();
                if (response != null)
                {
                    // A response without a session keeps the last stored one rather than clearing
                    // it.
                    if (response.VotingSession != null)
                    {
                        VotingSession.LastApiVotingSession = response.VotingSession;
                    }
                }

			}
			catch (Exception e)
			{
				EchoLogging.Logging.ErrorException("Error pulling vote counts from RENRONOR", e);
			}

			VoteCount.processing = false;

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
            //every 5 seconds
			timer = new Timer(callback, status, 0, 5000);
		}

		public static void end()
		{

		}

	}
}
