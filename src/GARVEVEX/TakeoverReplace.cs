/*
 * Every three seconds, checks whether an Empty Song Slot is coming up within the configured
 * seconds-before-end window and, if so, fills it with the next song from Takeover.Queue. ready
 * requires a non-empty queue, an unreplaced slot inside the window, and next_update_time to have
 * passed. execute then skips queue entries that match the song now playing or
 * Takeover.lastReplacement, checks the window again, records the chosen cut, moves
 * next_update_time forward and asks the slot entry to replace itself. The processing flag stops
 * overlapping timer ticks from running execute twice at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GARVEVEX
{
	public class TakeoverReplace
	{
		public static Timer timer;
		public static bool processing = false;

		public static object status = new object();

        /// <summary>
        /// The earliest moment another replacement may be made; the default value lies in the past,
        /// so the first replacement is not delayed.
        /// </summary>
        public static DateTime next_update_time = new DateTime();

		public static bool ready()
		{
			if (TakeoverReplace.processing)
				return false;

			ScheduleEntryExistence slot = null;

			try
			{
				// With no queued songs there is nothing to place, so the schedule is not inspected
				// at all.
				if (Takeover.Queue == null || Takeover.Queue.Items == null || Takeover.Queue.Items.Count < 1)
				{
					return false;
				}

                //check for what's needed to replace
                slot = Schedule.schedule.existsBreaknote("Empty Song Slot", 2);

                // slot.seconds must lie between MinimumSecondsBeforeEnd and
                // MaximumSecondsBeforeEnd, both inclusive; for example, with 20 and 40, values 20
                // through 40 pass.
                if (slot.exists &&
                    !slot.entry.replaced &&
                    slot.seconds <= Station.config.Takeover.MaximumSecondsBeforeEnd &&
                    slot.seconds >= Station.config.Takeover.MinimumSecondsBeforeEnd)
                {
                    // A positive difference means the cooldown from the previous replacement has
                    // not run out yet.
                    TimeSpan diff = next_update_time.Subtract(DateTime.Now);
                    if (diff.TotalMilliseconds > 0)
                    {
                        EchoLogging.Logging.Info("Found an empty song slot to replace, but one was replaced too recently. Waiting.");
                        return false;
                    }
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
			TakeoverReplace.processing = true;
			try
			{
				EchoLogging.Logging.Info("Trying to do Takeover song replacement");
				// Entries taken from the queue are consumed: those skipped below, or left unused
				// when the later slot check fails, are not put back.
				TakeoverQueueEntry queued = Takeover.Queue.next();

                getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry playing = null;

                // Only a playable entry has a category and cart to compare against; otherwise
                // playing stays null.
                if (Schedule.schedule.entries.ContainsKey(Schedule.currentlyPlayingId) && Schedule.schedule.entries[Schedule.currentlyPlayingId].entry is getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)
                {
                    playing = ((getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)Schedule.schedule.entries[Schedule.currentlyPlayingId].entry);
                }

				while (queued != null)
				{
					if(playing == null) {
						EchoLogging.Logging.Error("Don't know what song is currently playing, can't do replacement");
						break;
					}

                    // Keeps the first entry whose cut differs from both the playing song and the
                    // last replacement; for example, with X/1 playing, a queue of X/1, X/2 yields
                    // X/2.
                    if (queued.cut_id != String.Format("{0}/{1}", playing.category, playing.cart) && queued.cut_id != Takeover.lastReplacement)
                    {
                        //not the cut currently playing nor the last replacement
                        break;
					}
                    queued = Takeover.Queue.next();//same cut, lets look if there is more songs in the pull for a fresh one
				}

				// Reached when the queue runs out while skipping matching cuts.
				if (queued == null)
				{
					EchoLogging.Logging.Error("Couldn't find a valid song in the Takeover queue");
					TakeoverReplace.processing = false;
					return;
				}

				// Reads the slot again and repeats the window check from ready, so the replacement
				// targets the slot as it is now.
				ScheduleEntryExistence slot = Schedule.schedule.existsBreaknote("Empty Song Slot", 2);

				if (slot.exists && slot.entry != null &&
					slot.seconds <=  Station.config.Takeover.MaximumSecondsBeforeEnd &&
					slot.seconds >= Station.config.Takeover.MinimumSecondsBeforeEnd)
				{
					EchoLogging.Logging.Info("Replacing next Empty Song Slot with {0}", queued.cut_id);
                    Takeover.lastReplacement = queued.cut_id;
                    // The cooldown adds both delays; for example, 2000 ms plus a 500 ms WideOrbit
                    // command delay holds off the next replacement for 2500 ms.
                    uint millis = GARVEVEX.Station.config.Takeover.DelayBetweenReplacementsMS + GARVEVEX.Station.config.WideOrbit.DelayBetweenCommandsMS;

                    if (millis > 0)
                    {
                        EchoLogging.Logging.Info("Waiting at least {0}ms before attempting another Takeover song replacement", millis);
                        next_update_time = DateTime.Now.AddMilliseconds(millis);
                    }

					slot.entry.replaceWith(queued.category, queued.cart);
				}
				
			}
			catch (Exception e)
			{
				EchoLogging.Logging.ErrorException("Error reading executing TakeoverCheck timer "+e.ToString(), e);
			}

			TakeoverReplace.processing = false;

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
			// Runs the first check immediately, then every 3000 ms.
			timer = new Timer(callback, status, 0, 3000);
		}

		public static void end()
		{

		}

	}
}
