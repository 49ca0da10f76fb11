/*
 * Builds an in-memory copy of one day of a WideOrbit schedule, links its entries in reply order
 * and answers timing questions about the entries after the one playing. Static fields hold the
 * shared state: the current schedule, the requested date and the playing entry's id.
 * changeActiveDate and loadAndUpdate replace that state, and refresh() runs loadAndUpdate on a
 * one-shot timer that moves later while WideOrbit commands are pausing. ScheduleEntry walks next
 * links to measure lead times or find a voting marker, and can swap itself for another song.
 * ScheduleExport writes a schedule as tab-separated lines to a temporary file and uploads it on
 * daily and hourly timers.
 */
using System;
using System.IO;
using GARVEVEX.WideOrbit;
using Echo;
using System.Threading;
using EchoLogging;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Text;

namespace GARVEVEX
{
    /// <summary>
    /// Each instance wraps one parsed reply. The queries that measure time to a breaknote read the
    /// static schedule and currentlyPlayingId, not the instance they are called on.
    /// </summary>
    public class Schedule
    {
        /// <summary>
        /// The shared schedule is swapped for a new object on every reload rather than edited, so
        /// references held elsewhere keep the old entries.
        /// </summary>
        public static Schedule schedule;
        /// <summary>
        /// Created on the first refresh() call and then reused. timerEnd records the latest due
        /// time set on it, so a refresh is only ever postponed, never brought forward.
        /// </summary>
        public static Timer refreshTimer;
        public static DateTime timerEnd;

        public getScheduleByDateReply reply;

        /// <summary>
        /// 0 means no playing entry is known. Apart from its initializer it is assigned only in
        /// loadAndUpdate and only while still 0, so it keeps the first id seen across reloads.
        /// </summary>
        public static uint currentlyPlayingId = 0;
        public ScheduleEntry currentlyPlaying;

        /// <summary>
        /// A yyyy-MM-dd string sent to WideOrbit. It stays null until changeActiveDate or the
        /// parameterless loadFromWO sets it.
        /// </summary>
        public static string activeDate;

        /// <summary>
        /// Keyed by WideOrbit entry id. Play order is held by the next and prev links starting at
        /// firstEntry, not by this dictionary.
        /// </summary>
        public Dictionary<uint, ScheduleEntry> entries = new Dictionary<uint, ScheduleEntry>();
        public ScheduleEntry firstEntry;

        public Schedule()
        {
        }

        /// <summary>
        /// Items are taken in reply order: non-generic items are skipped and each kept entry is
        /// linked after the one before. A repeated id overwrites its dictionary slot, but both
        /// entries stay in the chain. If reply or its schedule is null, the access throws, the
        /// catch logs it, entries stays empty and no event is fired.
        /// </summary>
        public Schedule (getScheduleByDateReply reply) {
            try
            {
                this.reply = reply;

                entries = new Dictionary<uint, ScheduleEntry>();

                bool first = true;
                ScheduleEntry lastEntry = null;
                foreach (Object o in reply.schedule.sequentialEntries.Items)
                {
                    if(o is IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry) {
                        IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry genericEntry = (IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry)o;
                        ScheduleEntry entry = new ScheduleEntry(this, genericEntry);
                        entries[genericEntry.id] = entry;

                        if (first)
                        {
                            firstEntry = entry;
                            first = false;
                        }
                        else
                        {
                            lastEntry.next = entry;
                            entry.prev = lastEntry;
                        }
                        lastEntry = entry;

                        // If several entries are marked Playing, the last one wins. time.value is
                        // read as milliseconds after midnight, so 3,600,000 sets the clock to
                        // 01:00 today.
                        if (genericEntry.status == "Playing")
                        {
                            currentlyPlaying = entry;
                            Clock.UpdateTimeWithTicks(DateTime.Today.AddMilliseconds(genericEntry.time.value));
                        }
                    }
                }
                // Fired only after the whole chain is built, so listeners never see a half-linked
                // schedule.
                GARVEVEX.Events.fire("Schedule", this);
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error while parsing schedule reply {0}", e.ToString());
            }
        }

        /// <summary>
        /// Parses the same way as the one-argument constructor, but leaves currentlyPlaying null
        /// and the clock unchanged, and fires the event only on request. The exports pass false, so
        /// their schedules reach no listener.
        /// </summary>
        public Schedule(getScheduleByDateReply reply, bool fireEvent)
        {
            try
            {
                this.reply = reply;

                entries = new Dictionary<uint, ScheduleEntry>();

                bool first = true;
                ScheduleEntry lastEntry = null;
                foreach (Object o in reply.schedule.sequentialEntries.Items)
                {
                    if (o is IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry)
                    {
                        IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry genericEntry = (IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry)o;
                        ScheduleEntry entry = new ScheduleEntry(this, genericEntry);
                        entries[genericEntry.id] = entry;

                        if (first)
                        {
                            firstEntry = entry;
                            first = false;
                        }
                        else
                        {
                            lastEntry.next = entry;
                            entry.prev = lastEntry;
                        }
                        lastEntry = entry;
                    }
                }
                if (fireEvent)
                {
                    GARVEVEX.Events.fire("Schedule", this);
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error while parsing schedule reply {0}", e.ToString());
            }
        }

        /// <summary>
        /// The date is set first because the parameterless loadFromWO reads it. Voting sessions are
        /// matched to schedule entries by id (see inMiddleOfVotingSession), so their list is reset
        /// along with the date. The media asset table is emptied before recordMediaAssets refills
        /// it, so only the new date's songs remain known. If the load fails, new Schedule(null)
        /// logs the error and the shared schedule becomes an empty one.
        /// </summary>
        public static void changeActiveDate(string date)
        {
            try
            {
                activeDate = date;

                VotingSession.list = new VotingSessionList();
                VotingSession.LastApiVotingSession = null;

                EchoLogging.Logging.Info("Changing active date to '{0}'", date);
                schedule = new Schedule(Schedule.loadFromWO());

                MediaAssets.songs = new Dictionary<string, bool>();
                schedule.recordMediaAssets();
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error changing active date {0}", e.ToString());
            }
        }

        /// <summary>
        /// Debounces reloads: each call asks for loadAndUpdate to run about one second from now, or
        /// later if a WideOrbit command pause is in progress. A call whose due time is not later
        /// than the one already set changes nothing.
        /// </summary>
        public static void refresh()
        {
            if (refreshTimer == null)
            {
                refreshTimer = new Timer(loadAndUpdate);
                timerEnd = DateTime.Now;
            }

            int tryInTime = 1000;

            if (WO.waiting)
            {
                int normalWaitingTime = (int)Station.config.WideOrbit.DelayBetweenCommandsMS;
                // Waits until twice the configured pause has passed since the pause began. With a
                // 500 ms delay and 300 ms already elapsed, this gives 2 × 500 − 300 = 700 ms.
                tryInTime = (2 * normalWaitingTime) - (int)DateTime.Now.Subtract(WO.waitingStart).TotalMilliseconds;

                EchoLogging.Logging.Info("Delaying Schedule refresh {0} ms", tryInTime);
            }

            DateTime newEnd = DateTime.Now.AddMilliseconds(tryInTime);

            if (newEnd > timerEnd)
            {
                timerEnd = newEnd;
                // A period of -1 makes the timer fire once; the next refresh() call arms it again.
                refreshTimer.Change(tryInTime, -1);
            }
        }

        /// <summary>
        /// Registers each playable entry's asset under the key "category/cart", so category C and
        /// cart 0123 give "C/0123". changeActiveDate clears the table before calling this.
        /// </summary>
        public void recordMediaAssets()
        {
            foreach (ScheduleEntry entry in entries.Values) {

                if (entry.isPlayable && entry.entry is getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry) {
                    getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry pe = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)entry.entry;
                    MediaAssets.add(string.Format("{0}/{1}", pe.category, pe.cart), true);
                }
            }
        }
        
        public static void loadAndUpdate(Object o)
        {
            try
            {
                // If the load fails, the reply is null and a schedule already loaded is kept;
                // only when there is none yet does the shared schedule become an empty one.
                getScheduleByDateReply reply = Schedule.loadFromWO();
                if (reply == null && schedule != null)
                {
                    return;
                }
                schedule = new Schedule(reply);

                // The playing id is taken only from the first schedule that reports a playing
                // entry, then kept across later reloads.
                if (currentlyPlayingId == 0)
                {
                    if (schedule.currentlyPlaying != null)
                    {
                        currentlyPlayingId = schedule.currentlyPlaying.id;
                    }
                }

                // Activates a voting session when the playing entry is not a command, no session
                // is active, and a vote options start lies ahead of it before any UPickStart
                // marker. The conditions run left to right, so session is read only after
                // inMiddleOfVotingSession has set it. It can be null even when that call returns
                // true.
                if(
                    currentlyPlayingId != 0 
                    && ! schedule.entries[currentlyPlayingId].entry.isCommand
                    && ! VotingSession.hasActive
                    && schedule.entries[currentlyPlayingId].inMiddleOfVotingSession(out VotingSessionListEntry session)
                    && session != null
                    )
                {                   
                    session.activate(false);
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error loading schedule from WideOrbit: {0}", e.ToString());
            }
        }


        /// <summary>
        /// Loads the schedule for activeDate, defaulting it to today, and returns null on failure.
        /// </summary>
        public static getScheduleByDateReply loadFromWO()
        {
            try
            {
                if (activeDate == null)
                {
                    // Stored rather than used once, so later reloads keep asking for this same
                    // date after midnight until changeActiveDate sets another.
                    activeDate = DateTime.Now.ToString("yyyy-MM-dd");
                }

                return loadFromWO(activeDate);
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error loading schedule from WideOrbit: {0}", e.ToString());
            }
            return null;
        }

        public static getScheduleByDateReply loadFromWO (DateTime date)
        {
            return loadFromWO(date.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Sends one getScheduleByDate request for the configured station. A null reply, a reply
        /// with no schedule and any exception all give null, which loadAndUpdate treats as a reason
        /// to keep the current schedule.
        /// </summary>
        public static getScheduleByDateReply loadFromWO(string date)
        {
            try
            {
                EchoLogging.Logging.Info("Requesting schedule from WideOrbit..");

                // The date is XML-escaped because it is placed inside the request body as element
                // text.
                getScheduleByDateReply reply = (getScheduleByDateReply)WideOrbit.WO.request("playlist", "getScheduleByDate", string.Format(@"
                <radioStationName>{0}</radioStationName>
                <date>{1}</date>
            ", Station.config.WideOrbit.StationId, System.Security.SecurityElement.Escape(date)));

                if (reply == null || reply.schedule == null)
                {
                    EchoLogging.Logging.Info("Couldn't retrieve schedule.");
                    return null;
                }
                else
                {
                    EchoLogging.Logging.Info("Got new schedule.");
                }

                return reply;
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error loading schedule from WideOrbit: {0}", e.ToString());
            }
            return null;
        }

        public bool hasEntry(uint id)
        {
            return entries.ContainsKey(id);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id, so call hasEntry first, as nextById does.
        /// </summary>
        public ScheduleEntry getEntry (uint id)
        {
            return entries[id];
        }

        /// <summary>
        /// True only when a matching breaknote lies ahead with at least one second before it; every
        /// -1 case of timeUntilBreaknote gives false.
        /// </summary>
        public bool hasBreaknoteWithinMinutes (string breaknote, uint minutes)
        {
            ScheduleEntry breaknoteEntry;
            if (timeUntilBreaknote(breaknote, minutes, out breaknoteEntry) < 1)
            {
                return false;
            }
            return true;
        }

        public bool hasBreaknoteWithinMinutes(string breaknote, uint minutes, out int seconds)
        {
            ScheduleEntry breaknoteEntry;
            seconds = timeUntilBreaknote(breaknote, minutes, out breaknoteEntry);
            if (seconds < 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns whole seconds from now until the first command whose text equals breaknote. It
        /// returns -1 when nothing is playing, the breaknote is not ahead in the chain, the running
        /// total passes withinMinutes, or the total is zero. The total starts with what is left of
        /// the current song and adds the scheduled length of each playable entry before the
        /// breaknote; commands and other entries add nothing.
        /// </summary>
        public int timeUntilBreaknote (string breaknote, uint withinMinutes, out ScheduleEntry breaknoteEntry)
        {
            breaknoteEntry = null;

            if (currentlyPlayingId == 0 || !schedule.entries.ContainsKey(currentlyPlayingId))
            {
                return -1;
            }

            ScheduleEntry curr = schedule.entries[currentlyPlayingId];
            ScheduleEntry next = curr.next;
            uint untilBreaknote;
            // This is an exact type check, so only entries whose runtime type is the playable
            // class count toward the total.
            if(curr.entry.GetType() == typeof(getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry))
            {   getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry currEntry = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)curr.entry;
                // This is unsigned arithmetic, so the time played is capped at the scheduled
                // length: a song that runs past it leaves 0. For example, a 180,000 ms song 60 s
                // in leaves 120,000 ms.
                untilBreaknote = currEntry.scheduledLength - Math.Min(currEntry.scheduledLength, Clock.ticksSinceNewSong * 1000);
            }
            else
            {
                untilBreaknote = 0;
            }

            while (next != null)
            {   
                // Tested before the entry's length is added, so the search ends at the first
                // matching command and nothing after it is counted.
                if(next.entry.isCommand && next.entry.getCommand == breaknote)
                {
                    breaknoteEntry = next;
                    break;
                }
                if(next.entry.GetType() == typeof(getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry))
                {
                    getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry nextEntry = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)next.entry;
                    untilBreaknote += nextEntry.scheduledLength;
                }
                // Minutes come from integer division, so 359,999 ms counts as 5. With 120,000 ms
                // left and a next song of 180,000 ms, the total is 300,000 ms, which is 5 minutes:
                // withinMinutes 4 gives -1 here, while 5 lets the walk go on.
                if((untilBreaknote / 1000 / 60) > withinMinutes)
                {
                    return -1;
                }
                next = next.next;
            }

            // next is null only when the walk ran off the end without a match. A zero total means
            // the breaknote directly follows a non-playable or finished entry, which also gives
            // -1.
            if(next == null || untilBreaknote == 0)
            {
                return -1;
            }

            // The division by 1000 is done on integers before rounding, so 125,900 ms gives 125,
            // not 126.
            return (int)Math.Round((double)(untilBreaknote / 1000));
        }


        /// <summary>
        /// Runs the same walk as timeUntilBreaknote but returns a result object. exists and seconds
        /// are set only on success. entry is set as soon as the breaknote is found, so it can be
        /// filled while exists stays false when the total is zero.
        /// </summary>
        public ScheduleEntryExistence existsBreaknote(string breaknote, uint withinMinutes)
        {
            ScheduleEntryExistence ret = new ScheduleEntryExistence();

            if (currentlyPlayingId == 0 || !schedule.entries.ContainsKey(currentlyPlayingId))
            {
                return ret;
            }

            ScheduleEntry curr = schedule.entries[currentlyPlayingId];
            ScheduleEntry next = curr.next;
            uint untilBreaknote;
            if (curr.entry.GetType() == typeof(getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry))
            {
                getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry currEntry = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)curr.entry;
                untilBreaknote = currEntry.scheduledLength - Math.Min(currEntry.scheduledLength, Clock.ticksSinceNewSong * 1000);
            }
            else
            {
                untilBreaknote = 0;
            }

            while (next != null)
            {
                if (next.entry.isCommand && next.entry.getCommand == breaknote)
                {
                    ret.entry = next;
                    break;
                }
                if (next.entry.GetType() == typeof(getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry))
                {
                    getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry nextEntry = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)next.entry;
                    untilBreaknote += nextEntry.scheduledLength;
                }
                if ((untilBreaknote / 1000 / 60) > withinMinutes)
                {
                    return ret;
                }
                next = next.next;
            }

            if (next == null || untilBreaknote == 0)
            {
                return ret;
            }


            ret.seconds = (int) Math.Round((double)(untilBreaknote / 1000));
            ret.exists = true;
            return ret;
        }

        /// <summary>
        /// Scans every entry, so the cost grows with the schedule. Only playable entries are
        /// compared, by exact category and cart.
        /// </summary>
        public List<ScheduleEntry> findEntries (string category, string cart)
        {
            List<ScheduleEntry> list = new List<ScheduleEntry>();

            foreach (ScheduleEntry entry in entries.Values)
            {
                if (entry.entry is getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)
                {
                    getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry pe = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)entry.entry;
                    if (pe.category == category && pe.cart == cart)
                    {
                        list.Add(entry);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Finds an entry of this schedule with the same category and cart whose start time is
        /// within 5, 10, 15, 20 or 25 minutes of the given entry's start. It tries the narrowest
        /// window first and returns the first match in that window. An entry belonging to this
        /// schedule matches itself in the first window. Any exception, such as one from a null
        /// entry, gives null.
        /// </summary>
        public ScheduleEntry findEntryWithinMinutes(ScheduleEntry entry)
        {
            try {
                if (entry.entry is getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)
                {
                    getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry pe = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)entry.entry;
                    List<ScheduleEntry> matches = findEntries(pe.category, pe.cart);

                    uint fiveMins = 300000;

                    for (uint step = 1; step < 6; step++)
                    {
                        // At step 2 the span is 600,000 ms, so an entry at 36,000,000 ms (10:00)
                        // gives the window 09:50 to 10:10.
                        ulong span = fiveMins * step;
                        // Near midnight the window starts at midnight, as the unsigned
                        // subtraction would wrap.
                        ulong windowStart = pe.time.value > span ? pe.time.value - span : 0;
                        ulong windowEnd = pe.time.value + span;

                        foreach (ScheduleEntry candidate in matches)
                        {
                            if (candidate.entry.time.value >= windowStart && candidate.entry.time.value <= windowEnd)
                            {
                                return candidate;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

    }

    /// <summary>
    /// Wraps one WideOrbit entry, with links to its neighbors in reply order and to the schedule
    /// that holds it.
    /// </summary>
    public class ScheduleEntry
    {
        public uint id;
        /// <summary>
        /// These are the neighbor ids WideOrbit reported. nextById and replaceWith use them, while
        /// next and prev come from the order of the reply list.
        /// </summary>
        public uint nextId;
        public uint prevId;
        public string title;
        public string artist;
        /// <summary>
        /// Reads through to entry, so an object made by the one-argument constructor has no entry
        /// until one is assigned.
        /// </summary>
        public bool isPlayable { get { return entry.isPlayable; } }
        public IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry entry;
        public Schedule schedule;
        public ScheduleEntry next;
        public ScheduleEntry prev;
        /// <summary>
        /// Set once replaceWith succeeds. A reload builds new entry objects, which start with
        /// false.
        /// </summary>
        public bool replaced = false;


        public ScheduleEntry(Schedule s)
        {
            schedule = s;
        }

        public ScheduleEntry(Schedule s, IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry entry)
        {
            this.entry = entry;

            this.id = entry.id;
            this.nextId = entry.nextEntryId;
            this.prevId = entry.prevEntryId;

            if (entry.GetType() == typeof(getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry))
            {
                getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry pe = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)entry;
                // title and artist are filled only for entries whose type is exactly the playable
                // class; other entries keep null.
                this.title = pe.title;
                this.artist = pe.artist;
            }

            schedule = s;
        }


        public bool hasNextById ()
        {
            return schedule.hasEntry(nextId);
        }

        public ScheduleEntry nextById ()
        {
            if (schedule.hasEntry(nextId))
            {
                return schedule.getEntry(nextId);
            }
            return null;
        }

        /// <summary>
        /// Walks forward from the next entry. Meeting a UPickStart command first gives false.
        /// Meeting a vote options start command gives true, with vs set to the session whose
        /// options start has that entry's id, or left null if no session does. Reaching the end, or
        /// any exception, gives false.
        /// </summary>
        public bool inMiddleOfVotingSession (out VotingSessionListEntry vs) {
            ScheduleEntry cand = next;
            vs = null;

            try
            {
                while (cand != null)
                {
                    if (cand.entry.isCommand && cand.entry.getCommand == "UPickStart")
                    {
                        return false;
                    }
                    else if (cand.entry.isCommand && cand.entry.getCommand == "RENRONOR Vote Options Start")
                    {
                        foreach (VotingSessionListEntry s in VotingSession.list.Items.Values)
                        {
                            if (s.session.optionsStart.id == cand.id)
                            {
                                vs = s;
                                break;
                            }
                        }
                        return true;
                    }
                    cand = cand.next;
                }
            }
            catch (Exception) { }
            return false;
        }

        public bool hasNext ()
        {
            return !isLast();
        }

        public bool isLast ()
        {
            return next == null;
        }

        public bool isFirst()
        {
            return prev == null;
        }

        /// <summary>
        /// Returns whole seconds from now until this entry starts, using the shared schedule's
        /// playing entry and the same summing as timeUntilBreaknote: what is left of the current
        /// song plus each playable entry in between. It returns 10000 when nothing is playing, when
        /// this entry is not after the playing one, or when the total is zero; an exception gives
        /// 30000.
        /// </summary>
        public uint timeUntil()
        {
            try
            {
            if (Schedule.currentlyPlayingId == 0 || !Schedule.schedule.entries.ContainsKey(Schedule.currentlyPlayingId)) return 10000;

            ScheduleEntry curr = Schedule.schedule.entries[Schedule.currentlyPlayingId];
            ScheduleEntry at = curr.next;
            uint untilThis;
            if (curr.entry.GetType() == typeof(getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry))
            {
                getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry currEntry = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)curr.entry;
                untilThis = currEntry.scheduledLength - Math.Min(currEntry.scheduledLength, Clock.ticksSinceNewSong * 1000);
            }
            else
            {
                untilThis = 0;
            }
                // The walk starts after the playing entry, so asking about the playing entry
                // itself reaches the end and gives 10000. For the entry right after a song with
                // 40,000 ms left, the result is 40.
                while (at != null && this.id != at.id)
                {
                    if (at.id == this.id) break;

                    if (at.entry.GetType() == typeof(getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry))
                    {
                        getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry atEntry = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry) at.entry;
                        untilThis += atEntry.scheduledLength;
                    }

                    at = at.next;
                }

                if (at == null || untilThis == 0) return 10000;

                return (uint)Math.Round((double)(untilThis / 1000));
            }
            catch(Exception)
            {
            }
            return 30000;
        }

        /// <summary>
        /// Swaps this entry for another song in WideOrbit by removing it and then inserting a
        /// playable entry between its neighbors' ids. It refuses a second replacement of the same
        /// object, the first or last entry, and a category/cart not known to MediaAssets. This
        /// object and its links are not changed here.
        /// </summary>
        public void replaceWith (string category, string cart)
        {
            if (replaced)
            {
                EchoLogging.Logging.Info("Schedule Entry has already been replaced.. Not replacing again");
                return;
            }

            try
            {
                // Both neighbors are needed, since their ids anchor the removal and the insertion.
                if(this.prev == null || this.next == null)
                {
                    EchoLogging.Logging.Error("Tried to replace the first or last schedule element. Aborted.");
                    return;
                }
                if(!MediaAssets.get(category, cart))
                {
                    EchoLogging.Logging.Error("Song {0}/{1} not a valid media asset. Abort replacing song.", category, cart);
                    return;
                }

                uint prevID = this.prevId;
                uint nextID = this.nextId;
                ScheduleEntry prev = this.prev;
                ScheduleEntry next = this.next;

                // The ids are the values WideOrbit reported when the schedule was loaded, captured
                // before this call.
                WO.removeEntry(this.entry.playlistId, this.entry.id, this.prevId, nextID);

                int interval = (int)Station.config.WideOrbit.DelayBetweenCommandsMS;
                // While the pause runs, WO.waiting and waitingStart tell refresh() to postpone its
                // reload until twice this interval has passed since the pause began. With an
                // interval of 0 or less, the insert follows at once.
                if (interval > 0)
                {
                    WO.waitingStart = DateTime.Now;
                    WO.waiting = true;

                    EchoLogging.Logging.Info("Waiting {0} ms between commands", interval);
                    Thread.Sleep(interval);

                    WO.waiting = false;
                }

                // The previous entry's id goes into beforeEntryId and the next entry's id into
                // afterEntryId. Category and cart are wrapped in CDATA so their text is not parsed
                // as XML.
                WO.requestXml("playlist", "insertSequentialEntry", string.Format(@"
                    <userId>RENRONOR</userId>
                    <playlistId>" + this.entry.playlistId + @"</playlistId>
                    <beforeEntryId><![CDATA[{0}]]></beforeEntryId>
                    <afterEntryId><![CDATA[{1}]]></afterEntryId>
                    <entriesToInsert>
                        <playableEntry>
                            <category><![CDATA[{2}]]></category>
                            <cart><![CDATA[{3}]]></cart>
                            <originType>Music</originType>
                        </playableEntry>
                    </entriesToInsert>
                    ", prevID, nextID, category, cart));

                // Set only after both requests return without throwing; a failure leaves it false,
                // so the entry can be tried again.
                replaced = true;
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error replacing schedule entry: {0}", e.ToString());
            }
        }

    }

    /// <summary>
    /// A fresh object means not found: exists is false and seconds is -1.
    /// </summary>
    public class ScheduleEntryExistence
    {
        public bool exists = false;
        public int seconds = -1;
        public ScheduleEntry entry;
        public Schedule schedule;
    }

    /// <summary>
    /// Turns one schedule into a tab-separated text export and uploads it; the static timers drive
    /// the automatic uploads.
    /// </summary>
    public class ScheduleExport
    {
        public Schedule Schedule;
        public static System.Threading.Timer DailyTimer;
        public static System.Threading.Timer HourlyTimer;

        public ScheduleExport(Schedule schedule)
        {
            Schedule = schedule;
        }


        #region Create Export
        /// <summary>
        /// The name comes from the date of the schedule being exported and the current hour. Any
        /// failure gives "error.txt".
        /// </summary>
        public string Filename()
        {
            // The hour is the current one, not one taken from the schedule, so hourly uploads of
            // the same day get different names.
            try
            {
                return string.Format("{0}-{1}.txt", Schedule.reply.schedule.date.ToString("yyyyMMdd"), DateTime.Now.ToString("HH"));
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error getting log exrpot filename: {0}", e.ToString());
            }

            return "error.txt";
        }

        /// <summary>
        /// Produces one line per entry in dictionary enumeration order, skipping entries whose line
        /// is empty. An error anywhere gives an empty string rather than a partial export.
        /// </summary>
        public string GenerateExportString()
        {
            string ret = "";
            try
            {
                StringBuilder builder = new StringBuilder();
                foreach (ScheduleEntry entry in Schedule.entries.Values)
                {
                    string line = GetLineFromEntry(entry);
                    if(line != "")
                    {
                        builder.AppendLine(line);
                    }
                }

                ret = builder.ToString();
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error generating log export string for file: {0}", e.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Tabs inside fields become spaces, so every line keeps the same nine columns. A null
        /// field makes Replace throw, which is logged and yields an empty line that
        /// GenerateExportString skips.
        /// </summary>
        public string GetLineFromEntry(ScheduleEntry entry)
        {
            try
            {
                string[] fields = GetValuesFromEntry(entry);
                if(fields == null)
                {
                    return "";
                }
                for(int i = 0; i < fields.Length; i++)
                {
                    fields[i] = fields[i].Replace("\t", " ");
                }
                return string.Join("\t", fields);
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error parsing schedule entry for log export: {0}", e.ToString());
            }

            return "";
        }

        /// <summary>
        /// Builds nine columns: schedule date, start time as HH:mm:ss, type, category, cart,
        /// artist, title, length and status. Songs get type SONG. Commands get COMMAND, a fixed
        /// category and cart, and the memo's first note as title. Anything else, or an entry that
        /// fails above, falls through to a row with blank type, category, cart and length. null is
        /// returned only if that row fails too.
        /// </summary>
        public string[] GetValuesFromEntry(ScheduleEntry entry)
        {
            try
            {
                if (entry.isPlayable) {
                    getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry pe = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)entry.entry;
                    // Length is in seconds with a fraction, so 215,500 ms gives 215.5, written
                    // with the current culture's decimal separator.
                    return new string[]
                    {
                        entry.schedule.reply.schedule.date.ToString("yyyy-MM-dd"),
                        string.Format("{0}:{1}:{2}", pe.time.hours.ToString().PadLeft(2, '0'), pe.time.minutes.ToString().PadLeft(2, '0'), pe.time.seconds.ToString().PadLeft(2, '0')),
                        "SONG",
                        pe.category,
                        pe.cart,
                        pe.artist,
                        pe.title,
                        (pe.playableLength / 1000.0d).ToString(),
                        pe.status
                    };
                }
                else
                {
                    if (entry.entry.isCommand)
                    {
                        // A command that is not a memo entry makes this cast throw; the error is
                        // logged and the fallback row below is used.
                        getScheduleByDateReplyScheduleSequentialEntriesMemoEntry me = (getScheduleByDateReplyScheduleSequentialEntriesMemoEntry)entry.entry;
                        return new string[] { entry.schedule.reply.schedule.date.ToString("yyyy-MM-dd"),
                            string.Format("{0}:{1}:{2}", entry.entry.time.hours.ToString().PadLeft(2, '0'), entry.entry.time.minutes.ToString().PadLeft(2, '0'), entry.entry.time.seconds.ToString().PadLeft(2, '0')),
                        "COMMAND", "RENRONOR", "0000", "", me.note1, "", entry.entry.status };
                    }
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error parsing schedule entry for log export: {0}", e.ToString());
            }


            try
            {
                return new string[] { entry.schedule.reply.schedule.date.ToString("yyyy-MM-dd"),
                    string.Format("{0}:{1}:{2}", entry.entry.time.hours.ToString().PadLeft(2, '0'), entry.entry.time.minutes.ToString().PadLeft(2, '0'), entry.entry.time.seconds.ToString().PadLeft(2, '0')),
                "", "", "", entry.artist, entry.title, "", entry.entry.status };
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error parsing schedule entry for log export: {0}", e.ToString());
            }

            return null;
        }
        #endregion

        #region Upload
        /// <summary>
        /// Writes the export to a temporary file, retrying up to 60 times 10 seconds apart. It then
        /// uploads the file, retrying up to 60 times 500 ms apart, and deletes it after a
        /// successful upload. A failed upload leaves the file on disk. Errors are logged, not
        /// thrown.
        /// </summary>
        public void Upload()
        {
            WebClient client = null;
            try
            {
                EchoLogging.Logging.Info("Attempting to upload log export:");
                client = new WebClient();
                client.Proxy = null;
                byte[] response = null;

                short maxTries = 60;
                short tries = 0;

                // The path is relative to the working directory, and the temp folder must already
                // exist or every write attempt fails.
                string tempfile = "temp\\" + this.Filename();
                EchoLogging.Logging.Info("Temp file for log export: " + tempfile);

                try
                {
                    // Any old file of the same name is removed first. A failure here is ignored,
                    // since WriteAllText below overwrites the file anyway.
                    if (File.Exists(tempfile))
                    {
                        File.Delete(tempfile);
                    }
                }
                catch (Exception)
                {

                }

                while (true)
                {
                    try
                    {
                        EchoLogging.Logging.Info("Attempt to write temporary log export #{0}", tries + 1);
                        System.IO.File.WriteAllText(tempfile, GenerateExportString());
                        break;
                    }
                    catch (Exception e)
                    {
                        EchoLogging.Logging.Error("Error on attempt to write temporary log export: {0}", e.ToString());
                        tries++;
                        // Sixty tries with 10-second waits allow roughly ten minutes for a lock to
                        // clear before giving up without uploading.
                        if (tries >= maxTries)
                        {
                            EchoLogging.Logging.Error("Temporary log file {0} was locked for too long. Stopped trying to read it.", tempfile);
                            return;
                        }
                        System.Threading.Thread.Sleep(10000);
                    }
                }

                tries = 0;

                while (true)
                {
                    try
                    {
                        EchoLogging.Logging.Info("Attempt to upload new log export #{0}", tries + 1);
                        // The credentials and mode come from the main station and are URL-encoded;
                        // prefix is always empty.
                        string url = string.Format("{0}?username={1}&password={2}&native_wideorbit=1&mode={3}&prefix={4}", 
                            Station.config.LogExports.UploadURL, 
                            HttpUtility.UrlEncode(Echo.Program.mainStation.nowplaying.user), 
                            HttpUtility.UrlEncode(Echo.Program.mainStation.nowplaying.pass), 
                            HttpUtility.UrlEncode(Echo.Program.mainStation.mode), 
                            "");
                        EchoLogging.Logging.Info("File for uploading: {0}", tempfile);
                        response = client.UploadFile(url, tempfile);

                        try
                        {
                            if (File.Exists(tempfile))
                            {
                                File.Delete(tempfile);
                            }
                        }
                        catch (Exception)
                        {

                        }
                        break;
                    }
                    catch (Exception)
                    {
                        // Individual upload failures are not logged; only running out of tries is.
                        tries++;
                        if (tries >= maxTries)
                        {
                            EchoLogging.Logging.Error("Log file '{0}' could not be uploaded Max tries exceeded.", tempfile);
                            break;
                        }
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error uploading log export: {0}", e.ToString());
            }
            finally
            {
                if (client != null)
                {
                    client.Dispose();
                }
            }
        }
        
        
        #endregion

        #region Setup
        /// <summary>
        /// Sets a timer that uploads tomorrow's schedule once a day at the configured send time.
        /// Nothing is set up when log exports are not configured or no send time is given for
        /// today.
        /// </summary>
        public static void SetupDailyTimer()
        {
            try
            {
                if (Station.config.LogExports == null) return;
                DateTime at;
                if (!Station.config.LogExports.GetTodaysSendTime(out at)) return;
                DailyTimer = new System.Threading.Timer(ExecuteDailyTimer);
                TimeSpan length = at.Subtract(DateTime.Now);

                // A send time that has already passed moves to tomorrow: at 08:00 with a 06:00
                // send time the span is −2 h, so the first run comes in 22 h.
                if (length.TotalSeconds < 0)
                {
                    DateTime next = at.AddDays(1);
                    length = next.Subtract(DateTime.Now);
                }

                EchoLogging.Logging.Info("Setting up daily log export upload. Next upload: {0}", DateTime.Now.Add(length).ToString("yyyy-MM-dd HH:mm:ss"));
                DailyTimer.Change(length, TimeSpan.FromDays(1));
            }
            catch(Exception e)
            {
                EchoLogging.Logging.Error("Error setting up daily log export upload timer: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Loads today's schedule without firing the schedule event and uploads its export. If the
        /// load fails, the reply is null and the constructor logs it; Filename then gives
        /// "error.txt" and an empty export is uploaded.
        /// </summary>
        public static void UploadLogToday()
        {
            EchoLogging.Logging.Info("Attempting to pull and upload today's log...");
            try
            {
                getScheduleByDateReply reply = Schedule.loadFromWO(DateTime.Today);
                Schedule tmpSchedule = new Schedule(reply, false);
                ScheduleExport export = new ScheduleExport(tmpSchedule);
                export.Upload();
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error uploading tomorrow's log export: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Does the same as UploadLogToday, for the next day's date.
        /// </summary>
        public static void UploadLogTomorrow()
        {
            EchoLogging.Logging.Info("Attempting to pull and upload tomorrow's log...");
            try
            {
                getScheduleByDateReply reply = Schedule.loadFromWO(DateTime.Now.AddDays(1));
                Schedule tmpSchedule = new Schedule(reply, false);
                ScheduleExport export = new ScheduleExport(tmpSchedule);
                export.Upload();
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error uploading tomorrow's log export: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread each time DailyTimer fires.
        /// </summary>
        public static void ExecuteDailyTimer(object state)
        {
            EchoLogging.Logging.Info("Uploading tomorrow's log export (daily upload)");
            UploadLogTomorrow();
        }
        #endregion

        #region Continuous Setup
        /// <summary>
        /// The hourly counterpart of SetupDailyTimer, uploading today's schedule instead.
        /// </summary>
        public static void SetupHourlyTimer()
        {
            try
            {
                if (Station.config.LogExports == null) return;
                DateTime at;
                if (!Station.config.LogExports.GetThisHourSendTime(out at)) return;
                HourlyTimer = new System.Threading.Timer(ExecuteHourlyTimer);
                TimeSpan length = at.Subtract(DateTime.Now);

                // If this hour's send minute has passed, the first run moves to the next hour: at
                // :40 with a :15 send time the span is −25 min, so it fires in 35 min.
                if (length.TotalSeconds < 0)
                {
                    DateTime next = at.AddHours(1);
                    length = next.Subtract(DateTime.Now);
                }

                EchoLogging.Logging.Info("Setting up hourly log export upload. Next upload: {0}", DateTime.Now.Add(length).ToString("yyyy-MM-dd HH:mm:ss"));
                HourlyTimer.Change(length, TimeSpan.FromHours(1));
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error setting up hourly log export upload timer: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Runs each time HourlyTimer fires.
        /// </summary>
        public static void ExecuteHourlyTimer(object state)
        {
            EchoLogging.Logging.Info("Uploading today's log export (hourly upload)");
            UploadLogToday();
        }
        #endregion
    }
}
