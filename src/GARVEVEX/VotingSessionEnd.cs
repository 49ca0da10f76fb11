using System;
using System.Linq;
using System.Threading;

namespace GARVEVEX
{
	/// <summary>
	/// Timer that removes losing songs just before the winning slot is reached.
	/// </summary>
	public class VotingSessionEnd
	{
		public static Timer timer;
		public static bool processing = false;

		public static object status = new object();

        /// <summary>
        /// Walks forward from the playing entry, or from the active session's options start, to the
        /// next vote options start command; null if none is found.
        /// </summary>
        public static ScheduleEntry nextVote()
        {

            try
            {

                ScheduleEntry curLoc = Schedule.schedule.currentlyPlaying;

                if (curLoc == null)
                {
                    VotingSessionListEntry vse = VotingSession.getActive();
                    if (vse == null)
                    {
                        return null;
                    }
                    curLoc = vse.session.optionsStart;
                }

                ScheduleEntry com = curLoc;


                while(com != null) {
                    if(com.entry.isCommand == true && com.entry.getCommand == "RENRONOR Vote Options Start") {

                        break;
                        
                    }
                    com = com.next;
                }

                return com;
            }
            catch (Exception ex)
            {
                EchoLogging.Logging.Error("Error on VotingSessionEnd nextVote timer: {0}", ex.ToString());
            }
            return null;
        }
		public static bool ready()
		{
			if (VotingSessionEnd.processing)
                return false;


			try
			{
				//this is only the ending timer, so it only applies to this session

                VotingSessionListEntry vse = VotingSession.getActive();

                if(vse == null)
                    return false;

			    UInt32 sec = vse.session.optionsStart.timeUntil();

				// Sessions with zero or one song have no losers to delete, and deletion runs only
				// once.
				if (vse.losersDeleted || vse.session.songs.Count <= 1)
                {
                    return false;
                }

                // Window is inclusive; outside it, the timer waits for a later tick.
                if (sec > Station.config.VotingSession.MaximumSecondsBeforeEnd ||
					sec < Station.config.VotingSession.MinimumSecondsBeforeEnd)
                {
                    //not ready yet
					return false;
                }
				else
				{
					return true;
				}

			}
            catch (Exception ex)
            {
                EchoLogging.Logging.Error("Error on VotingSessionEnd timer: {0}", ex.ToString());
                return false;
			}
		}

		public static void execute()
		{
			VotingSessionEnd.processing = true;
            EchoLogging.Logging.Info("Winning song for current voting session about to play. Deleting losers.");
			try
			{
				VotingSessionListEntry vse = VotingSession.getActive();

				if (vse != null)
				{
					if (VotingSession.LastApiVotingSession != null)
					{
						//determine winner
						String winner = "";
						// Highest vote count wins; ties keep the first song listed by the service.
						int num = -1;
						foreach (ApiVotingSessionSong s in VotingSession.LastApiVotingSession.songs)
						{
							if (s.votes > num)
							{
								num = (int)s.votes;
								winner = s.cut_id;
							}
						}

						// -1 means the service listed no songs, so the first scheduled song is
						// kept instead.
						if (num != -1)
						{
							vse.deleteLosers(winner);
						}
						else
						{
							vse.deleteLosers();
						}
					}
					else
					{
						vse.deleteLosers();
					}
				}
			}
			catch (Exception e)
			{
				EchoLogging.Logging.ErrorException("Error deleting losers from current voting session", e);
			}

			VotingSessionEnd.processing = false;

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
            //start right away
            timer = new Timer(callback, status, 0, 1000);
        }

		public static void end()
		{

		}

	}
}
