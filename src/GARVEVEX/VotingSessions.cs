/*
 * Models voting sessions built from the schedule, tracks which one is active, and trims the
 * schedule once a winner is known. VotingSessionList keys each session by its uPickStart entry id
 * and updates or replaces entries as the schedule is reparsed. The static VotingSession helpers
 * act on the first active entry the dictionary yields. Activating a session can send its songs to
 * RENRONOR as a Station.VotingSession.Create call. Deleting losers asks WideOrbit to remove the
 * entries between the options markers except the kept song, and deactivating a back-to-back
 * session starts the session chained after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using GARVEVEX;

namespace GARVEVEX
{
    public class VotingSession
    {
        /// <summary>
        /// The options-start command entry; songs follow it, and its scheduled time is sent as the
        /// session's end_time.
        /// </summary>
        public ScheduleEntry optionsStart;
        public ScheduleEntry optionsEnd;
        /// <summary>
        /// Usually the UPickStart command; for a back-to-back session it is the previous session's
        /// options-start entry. Its id is the session's key in the list.
        /// </summary>
        public ScheduleEntry uPickStart;

        /// <summary>
        /// True when another listed session is keyed by this session's optionsStart id, meaning the
        /// parser chained a back-to-back session onto this one.
        /// </summary>
        public Boolean continuous
        {
            get
            {
                return VotingSession.list.Items.ContainsKey(this.optionsStart.id);
            }
        }

        public List<VotingSessionSong> songs = new List<VotingSessionSong>();

        public VotingSession(ScheduleEntry start)
        {
            optionsStart = start;
            songs = new List<VotingSessionSong>();
        }

        public VotingSession()
        {
            songs = new List<VotingSessionSong>();
        }

        public void addSong(ScheduleEntry entry)
        {
            songs.Add(new VotingSessionSong(this, entry));
        }

        /// <summary>
        /// Scans every list entry and returns true if any is marked active.
        /// </summary>
        public static Boolean hasActive
        {
            get
            {
                foreach (KeyValuePair<UInt32, VotingSessionListEntry> entry in VotingSession.list.Items)
                {
                    if (entry.Value.active)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the first active entry in the dictionary's enumeration order, or null;
        /// VotingSessionList.getActive returns the last one instead.
        /// </summary>
        public static VotingSessionListEntry getActive()
        {
            foreach (KeyValuePair<UInt32, VotingSessionListEntry> entry in VotingSession.list.Items)
            {
                if (entry.Value.active)
                    return entry.Value;
            }
            return null;
        }

        public static void deleteLosers(String winner_cut_id)
        {
            VotingSessionListEntry activeSession = VotingSession.getActive();
            if (activeSession != null)
            {
                activeSession.deleteLosers(winner_cut_id);
            }
        }

        public static void deactivate()
        {
            VotingSessionListEntry activeSession = VotingSession.getActive();
            if (activeSession != null)
            {
                activeSession.deactivate();
            }
        }
        /// <summary>
        /// The latest session state returned by RENRONOR. VoteCount sets it and VotingSessionEnd
        /// reads it; it stays null until a poll succeeds.
        /// </summary>
        public static ApiVotingSession LastApiVotingSession = null;
        /// <summary>
        /// The schedule parser replaces this only when it is null, so entries and their flags
        /// survive reparsing.
        /// </summary>
        public static VotingSessionList list = new VotingSessionList();

    }

    public class VotingSessionSong
    {
        public ScheduleEntry entry;
        public VotingSession session;
        public String title { get { return entry.title; } }
        public String artist { get { return entry.artist; } }
        /// <summary>
        /// cart and category cast the underlying entry to the playable entry type, so they assume
        /// the song came from a playable schedule entry.
        /// </summary>
        public String cart { get { return ((getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)entry.entry).cart; } }
        public String category { get { return ((getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)entry.entry).category; } }
        /// <summary>
        /// Uses the same category/cart format as the takeover queue and the API's cut_id, which
        /// deleteLosers compares against.
        /// </summary>
        public String cut_id { get { return String.Format("{0}/{1}", category, cart); } }

        public VotingSessionSong(VotingSession session, ScheduleEntry entry)
        {
            this.entry = entry;
            this.session = session;
        }

        /// <summary>
        /// Removes everything between the options markers except this song, in at most two ranges.
        /// For example, with S A B C E where B is kept, it passes A to A and then C to C. Keeping A
        /// skips the first range because A's prevId is S.
        /// </summary>
        public void deleteOthers()
        {
            //delete things before
            if (session.optionsStart.id != this.entry.prevId)
            {
                GARVEVEX.WideOrbit.WO.removeEntryRange(session.optionsStart.next, entry.prev);
            }
            if (entry.nextId != session.optionsEnd.id)
            {
                GARVEVEX.WideOrbit.WO.removeEntryRange(entry.next, session.optionsEnd.prev);
            }
        }
    }


    public class VotingSessionList
    {
        /// <summary>
        /// Keyed by uPickStart id, which for a back-to-back session is the previous session's
        /// options-start id.
        /// </summary>
        public Dictionary<uint, VotingSessionListEntry> Items = new Dictionary<uint, VotingSessionListEntry>();

        public VotingSessionList()
        {

        }

        /// <summary>
        /// Merges a freshly parsed session into the list. A listed session with the same options
        /// start but a different opener is treated as moved: it is deactivated, along with any
        /// entry already under the new opener's id, and removed after the scan. The new session is
        /// then added. If its opener is already listed, it replaces that entry's session instead,
        /// and the entry is deactivated first when its options start changed.
        /// </summary>
        public void add(VotingSession vs)
        {
            try
            {
                // 0 means nothing to remove; if several moved sessions match, only the last id
                // found is kept.
                uint movedUPickId = 0;
                foreach (KeyValuePair<uint, VotingSessionListEntry> kv in Items)
                {
                    //if we find a vote list which shares the same options start 
                    if (kv.Value.session.optionsStart.id == vs.optionsStart.id)
                    {
                        //but does not share the same uPick..
                        if (kv.Value.session.uPickStart.id != vs.uPickStart.id)
                        {
                            //then it is an old uPick that has been moved to a new slot
                            //remove it
                            movedUPickId = kv.Value.session.uPickStart.id;
                            if (kv.Value.active)
                            {
                                 kv.Value.active = false;
                            }
                            if (Items.ContainsKey(vs.uPickStart.id))
                            {
                                Items[vs.uPickStart.id].active = false;
                            }
                        }
                    }
                }

                //ok if something needs deletion then do it.
                if (movedUPickId != 0)
                {
                    Items.Remove(movedUPickId);
                }

                //now check to see if the key already exists..
                if (!Items.ContainsKey(vs.uPickStart.id))
                {
                    //add it if it doesn't
                    Items.Add(vs.uPickStart.id, new VotingSessionListEntry(vs));
                }
                else
                {
                    //if it does exist, update it.
                    //(if the current optionStart is different, deactivate this now, as it's no longer playing because it's been moved)
                    if (Items[vs.uPickStart.id].session.optionsStart.id != vs.optionsStart.id)
                    {
                        Items[vs.uPickStart.id].active = false;
                    }
                    // The existing entry keeps its active, completed and losersDeleted flags, and
                    // its start and end fields are not updated; only its session is swapped.
                    Items[vs.uPickStart.id].session = vs;
                }

            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error adding Voting Session to list: {0}", e.ToString());
            }
        }


        /// <summary>
        /// Returns the last active entry seen, or null when none is active or on error.
        /// </summary>
        public VotingSessionListEntry getActive()
        {
            VotingSessionListEntry activeEntry = null;
            try
            {
                foreach (KeyValuePair<uint, VotingSessionListEntry> kv in Items)
                {
                    if (kv.Value.active)
                    {
                        activeEntry = kv.Value;
                    }
                }
                return activeEntry;

            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error getting active voting session: {0}", e.ToString());
                return null;
            }
        }
    }


    public class VotingSessionListEntry
    {
        /// <summary>
        /// Set by deactivate and cleared again by activate.
        /// </summary>
        public Boolean completed = false;
        public Boolean active = false;
        /// <summary>
        /// Set once losers have been removed, so VotingSessionEnd does not trim twice; deactivate
        /// trims a session that ends without it set.
        /// </summary>
        public Boolean losersDeleted = false;
        public VotingSession session;
        /// <summary>
        /// start holds the uPickStart id and end holds the optionsStart id, both copied at
        /// construction.
        /// </summary>
        public uint start;
        public uint end;

        public VotingSessionListEntry(VotingSession vs)
        {
            session = vs;
            start = vs.uPickStart.id;
            end = vs.optionsStart.id;
        }
        /// <summary>
        /// Activates the session and sends it to RENRONOR; deactivate uses this to start a chained
        /// back-to-back session.
        /// </summary>
        public void activate()
        {
            activate(true);
        }
        /// <summary>
        /// Does nothing if already active. A session of fewer than two songs is never sent.
        /// </summary>
        public void activate(bool sendToRENRONOR)
        {
            try
            {
                if (active)
                {
                    EchoLogging.Logging.Info("Voting Session already active. Not activating a second time.");
                    return;
                }

                EchoLogging.Logging.Info("Trying to activate voting session..");

                StringBuilder message = new StringBuilder("Activated new voting session:\n");

                foreach (VotingSessionSong song in session.songs)
                {
                    message.AppendFormat("{0} - {1} ({2})\n", song.artist, song.title, song.cut_id);
                }

                EchoLogging.Logging.Info(message.ToString());
                // Marked active before any send, so the flag is set even when nothing is sent.
                active = true;
                completed = false;

                if (sendToRENRONOR)
                {
                    if (session.songs.Count <= 1)
                    {
                        EchoLogging.Logging.Info("Voting Session has less than two songs. Not sending to RENRONOR.");
                    }
                    else
                    {
                        EchoLogging.Logging.Info("Trying to send voting session to RENRONOR");
                        // Sends an ApiNewVotingSession built from the songs, with end_time taken
                        // from the options-start entry.
                        RENRONORApi.asyncWithObject("Station.VotingSession.Create", new GARVEVEX.ApiNewVotingSession(session));
                    }
                }
                else
                {
                    EchoLogging.Logging.Info("Assuming RENRONOR already has this voting session..");
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.ErrorException("Error trying to activate voting session "+e.ToString(), e);
            }


        }
        public void deactivate()
        {
            try
            {

                if (!active)
                    return;


                EchoLogging.Logging.Info("Deactivating current Voting Session.");

                if (!losersDeleted)
                {
                    //This should happen if it's deactivated, but hasn't played (only NowPlaying will set losersDeleted flag)
                    EchoLogging.Logging.Info("Losers didn't get deleted for this session. Keeping first song (it's probably playing) and deleting rest.");
                    deleteLosers();
                }

                active = false;
                completed = true;

                // Looks up the session keyed by this session's optionsStart id and starts it with
                // activate(), which also sends it to RENRONOR.
                if (session.continuous)
                {
                    EchoLogging.Logging.Info("This voting session was continuous/back-to-back. Automatically starting next voting session.");
                    if (VotingSession.list.Items.ContainsKey(session.optionsStart.id))
                    {
                        VotingSessionListEntry nextSession = VotingSession.list.Items[session.optionsStart.id];
                        nextSession.activate();
                    }
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error deactivating voting session: {0}", e.ToString());
            }

        }

        /// <summary>
        /// Keeps the first song and removes the rest; with one song or none, nothing changes and
        /// losersDeleted stays false.
        /// </summary>
        public void deleteLosers()
        {
            if (session.songs.Count <= 1)
                return;

            //just leave the first one. it's most likely the one playing already.
            session.songs[0].deleteOthers();

            this.losersDeleted = true;
        }

        /// <summary>
        /// Keeps the first song whose cut_id equals winner_cut_id, so duplicate cuts resolve to the
        /// earliest. Sets losersDeleted even when no song matched, unless an error occurs.
        /// </summary>
        public void deleteLosers(String winner_cut_id)
        {
            try
            {
                Boolean found = false;

                if (session.songs.Count <= 1)
                    return;

                foreach (VotingSessionSong song in session.songs)
                {
                    if (song.cut_id == winner_cut_id)
                    {
                        EchoLogging.Logging.Info("Keeping winning song {0} - {1} ({2})", song.artist, song.title, song.cut_id);
                        found = true;
                        song.deleteOthers();
                        break;
                    }
                }
                if (!found)
                {
                    EchoLogging.Logging.Info("Couldn't find winning song with Cut ID '{0}' in schedule. Keeping first song only.", winner_cut_id);
                    if(session.songs.Count > 1)
                        session.songs[0].deleteOthers();
                }

                this.losersDeleted = true;

            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error deleting losing songs: {0}", e.ToString());
            }
        }
    }

    class ApiNewVotingSession
    {
        public String start_time;
        public String end_time;
        public List<ApiNewVotingSessionSong> songs = new List<ApiNewVotingSessionSong>();
        public ApiNewVotingSession(VotingSession vs)
        {
            try
            {
                foreach (VotingSessionSong song in vs.songs)
                {
                    songs.Add(new ApiNewVotingSessionSong(song));
                }
                // start_time is Clock's current time. end_time is the options-start entry's
                // millisecond offset added to today; for example, 3600000 gives 01:00:00.
                this.start_time = Clock.time.ToString("yyyy-MM-dd HH:mm:ss");
                this.end_time = DateTime.Today.AddMilliseconds(vs.optionsStart.entry.time.value).ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception e)
            {
                // The constructor swallows the error, so the object still exists, possibly with
                // some fields unset.
                EchoLogging.Logging.Error("Error created voting session for API: {0}", e.ToString());
            }

        }

    }

    class ApiNewVotingSessionSong
    {
        public String cut_id;
        public String title;
        public String artist;
        public ApiNewVotingSessionSong(VotingSessionSong song)
        {
            // Any exception while reading the song leaves the remaining fields null, and nothing
            // is logged.
            try
            {
                this.cut_id = song.cut_id;
                this.title = song.title;
                this.artist = song.artist;
            }
            catch (Exception)
            {
            }
        }
    }
}
