/*
 * Defines the playlist notifications and what each one does when handle is called. Most kinds just
 * call Schedule.refresh. A move notification first rebuilds the affected ScheduleEntry objects in
 * place. An entry-status notification with status Started drives playback state: it may switch the
 * active schedule date, resets the new-song tick counter, may activate a voting session already
 * under way, records the currently playing id, syncs Clock, and fires NowPlaying, SpotStarted or
 * Command events. radioStation is virtual so that copy and new-schedule notifications can report
 * their stationName instead.
 */
using System;

namespace GARVEVEX
{
    /// <summary>
    /// The base handle does nothing; each subclass overrides it with its own reaction.
    /// </summary>
    public class PlaylistNotification
    {
        public UInt32 playlistId;
        public String type = "";
        public String date = "";
        public String _radioStation;
        public virtual String radioStation { get { return _radioStation; } set { _radioStation = value; } }
        public virtual void handle() { }

    }

    public class entryStatusNotification : PlaylistNotification
    {
        public UInt32 playlistEntryId;
        public String oldStatus;
        public String newStatus;
        public UInt32 millisPlayed;
        public String categoryName;
        public String cartName;
        public override String radioStation { get { return _radioStation; } set { _radioStation = value; } }

        /// <summary>
        /// Indexes the schedule directly by playlistEntryId with no ContainsKey check, so it only
        /// has meaning for an id the current schedule holds.
        /// </summary>
        public ScheduleEntry scheduleEntry
        {
            get
            {
                return Schedule.schedule.entries[playlistEntryId];
            }
        }

        public override void handle()
        {
            try
            {
                // An empty date means none was sent. Switching the date first makes every later
                // lookup in this method read the schedule for the notified date.
                if (date != "" && date != Schedule.activeDate)
                {
                    Schedule.changeActiveDate(date);
                }
                // Only a Started transition for an entry in the current schedule counts; other
                // statuses and unknown ids are ignored.
                if (Schedule.schedule.entries.ContainsKey(this.playlistEntryId) && this.newStatus == "Started")
                {
                    // Reset under the Clock.sync lock, so the write is serialized with other code
                    // that locks on the same object.
                    lock (Clock.sync) Clock.ticksSinceNewSong = 0;
                    //check to see if this is a new voting session
                    if (!Schedule.schedule.entries[playlistEntryId].entry.isCommand)
                    {
                        VotingSessionListEntry session;
                        // Activation happens only when no session is active yet and this entry
                        // sits inside one. activate(false) marks the session active locally
                        // without creating it on RENRONOR again.
                        if (!VotingSession.hasActive && Schedule.schedule.entries[playlistEntryId].inMiddleOfVotingSession(out session))
                        {
                            if (session != null)
                            {
                                session.activate(false);
                            }
                        }
                    }


                    Schedule.currentlyPlayingId = this.playlistEntryId;
                    // The entry's time value is treated as milliseconds after midnight; for
                    // example, 3600000 gives 01:00 today.
                    System.DateTime playlistEntryTime = System.DateTime.Today.AddMilliseconds(Schedule.schedule.entries[this.playlistEntryId].entry.time.value);

                    Clock.UpdateTime(playlistEntryTime);

                    // The three event checks are independent, so one start can fire several
                    // events.
                    if (Station.isCategoryPlayable(this.categoryName))
                    {
                        Events.fire("NowPlaying", this);
                    }

                    if (Station.isCategorySpot(this.categoryName))
                    {
                        Events.fire("SpotStarted", this);
                    }

                    if (Schedule.schedule.entries[playlistEntryId].entry.isCommand)
                    {
                        Events.fire("Command", this);
                    }
                }
            }
            catch (Exception e)
            {

                // Any failure is logged and swallowed, so later notifications are still processed.
                EchoLogging.Logging.Error("Error processing entry status notification {0}", e.ToString());
            }
        }

    }

    /// <summary>
    /// Rebuilds only entries whose id the schedule already holds and skips the others, then reloads
    /// the schedule.
    /// </summary>
    public class movePlaylistEntryNotification : PlaylistNotification
    {
        public playlistNotificationAffectedEntries affectedEntries;
        public override String radioStation { get { return _radioStation; } set { _radioStation = value; } }
        public override void handle()
        {
            foreach (IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry affectedEntry in this.affectedEntries.Items)
            {
                if (Schedule.schedule.entries.ContainsKey(affectedEntry.id))
                {
                    Schedule.schedule.entries[affectedEntry.id] = new ScheduleEntry(Schedule.schedule, affectedEntry);
                }
            }
            Schedule.refresh();
        }
    }

    /// <summary>
    /// The XmlElement attributes let the serializer map each child element name to its concrete
    /// entry type, so Items holds a mix of the four types in document order.
    /// </summary>
    public class playlistNotificationAffectedEntries
    {
        [System.Xml.Serialization.XmlElementAttribute("executeWorkflow", typeof(getScheduleByDateReplyScheduleSequentialEntriesExecuteWorkflow))]
        [System.Xml.Serialization.XmlElementAttribute("memoEntry", typeof(getScheduleByDateReplyScheduleSequentialEntriesMemoEntry))]
        [System.Xml.Serialization.XmlElementAttribute("mergePointEntry", typeof(getScheduleByDateReplyScheduleSequentialEntriesMergePointEntry))]
        [System.Xml.Serialization.XmlElementAttribute("playableEntry", typeof(getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry))]
        public object[] Items;
    }

    public class copyScheduleNotification : PlaylistNotification
    {
        public String stationName;
        /// <summary>
        /// Reports stationName and ignores assignments, so setting radioStation has no effect on
        /// this kind.
        /// </summary>
        public override String radioStation { get { return this.stationName; } set { } }
        public override void handle()
        {
            Schedule.refresh();
        }
    }

    public class newScheduleNotification : PlaylistNotification
    {
        public String stationName;
        public String date;
        public override String radioStation { get { return this.stationName; } set { } }
        public override void handle()
        {
            Schedule.refresh();
        }
    }

    /// <summary>
    /// Insert, update and delete notifications all respond by reloading the schedule.
    /// </summary>
    public class insertSequentialEntryNotification : PlaylistNotification
    {
        public override String radioStation { get { return _radioStation; } set { _radioStation = value; } }
        public override void handle()
        {
            Schedule.refresh();
        }
    }

    public class updatePlaylistEntryNotification : PlaylistNotification
    {
        public override String radioStation { get { return _radioStation; } set { _radioStation = value; } }
        public override void handle()
        {
            Schedule.refresh();
        }
        
    }

    public class deletePlaylistEntryNotification : PlaylistNotification
    {
        public override String radioStation { get { return _radioStation; } set { _radioStation = value; } }
        public override void handle()
        {
            Schedule.refresh();
        }
    }




}
