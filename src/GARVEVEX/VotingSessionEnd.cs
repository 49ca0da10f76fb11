/*
 * Once a second, checks whether the active voting session's options start falls within the
 * configured seconds-before-end window, and if so trims the schedule down to one song. The winner
 * is the cut with the most votes in VotingSession.LastApiVotingSession; without API data, the
 * first song is kept. losersDeleted, set by deleteLosers, stops later ticks in the same window
 * from trimming again, and processing stops overlapping ticks from running execute twice.
 */
using System;
using System.Linq;
using System.Threading;

namespace GARVEVEX
{
	public class VotingSessionEnd
	{
		public static Timer timer;
		public static bool processing = false;

		public static object status = new object();

        /// <summary>
        /// Walks forward through next links, starting from the song now playing or from the active
        /// session's options start when nothing is known to be playing. Returns the first
        /// options-start command found, which may be the starting entry itself. Returns null when
        /// the chain ends, when there is no starting point, or on error.
        /// </summary>
        public static ScheduleEntry nextVote()
        {

            try
            {

                ScheduleEntry current = Schedule.schedule.currentlyPlaying;

                if (current == null)
                {
                    VotingSessionListEntry activeSession = VotingSession.getActive();
                    if (activeSession == null)
                    {
                        return null;
                    }
                    current = activeSession.session.optionsStart;
                }

                ScheduleEntry candidate = current;


                while(candidate != null) {
                    if(candidate.entry.isCommand && candidate.entry.getCommand == "RENRONOR Vote Options Start") {

                        break;
                        
                    }
                    candidate = candidate.next;
                }

                return candidate;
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

                VotingSessionListEntry activeSession = VotingSession.getActive();

                if(activeSession == null)
                    return false;

			    UInt32 seconds = activeSession.session.optionsStart.timeUntil();

				// A session that is already trimmed, or that has one song or none, has nothing to
				// delete.
				if (activeSession.losersDeleted || activeSession.session.songs.Count <= 1)
                {
                    return false;
                }

                // Both bounds are inclusive: with a minimum of 5 and a maximum of 15, ticks at 15
                // down to 5 seconds qualify, and the first one that completes sets losersDeleted.
                if (seconds > Station.config.VotingSession.MaximumSecondsBeforeEnd ||
					seconds < Station.config.VotingSession.MinimumSecondsBeforeEnd)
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
				VotingSessionListEntry activeSession = VotingSession.getActive();

				if (activeSession != null)
				{
					if (VotingSession.LastApiVotingSession != null)
					{
						//determine winner
						String winner = "";
						// -1 marks that no song has been seen. The strict > gives a tie to the
						// earliest song in the API list; for example, votes of 3, 5, 5 pick the
						// second song.
						int mostVotes = -1;
						foreach (ApiVotingSessionSong song in VotingSession.LastApiVotingSession.songs)
						{
							if (song.votes > mostVotes)
							{
								mostVotes = (int)song.votes;
								winner = song.cut_id;
							}
						}

						if (mostVotes != -1)
						{
							activeSession.deleteLosers(winner);
						}
						else
						{
							// An API session with no songs falls back to keeping the first song.
							activeSession.deleteLosers();
						}
					}
					else
					{
						// With no vote data from RENRONOR yet, the first song is kept.
						activeSession.deleteLosers();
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
