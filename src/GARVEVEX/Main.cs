/*
 * Runs the WideOrbit integration. Enabled checks the station mode and a config file, and Start
 * runs ThreadStart on its own thread. ThreadStart registers event handlers, waits for the first
 * schedule, then calls WideOrbit.WO.startListening in an endless loop. The handlers re-map the
 * playing entry and prune voting sessions on a new schedule, dispatch scheduled commands, and post
 * now-playing songs and spots to RENRONOR. MediaAssets caches, by lowercased category/cart key,
 * whether a getMediaAsset request answered Success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

using Nancy;
using System.Windows.Forms;
using EchoUI;
using static EchoUI.Echo;

using EchoLogging;

namespace GARVEVEX {

    class Main  {

        static DateTime _start;
        static bool profileStart = false;

        /// <summary>
        /// Returns true only when the main station mode equals wideorbit, ignoring case, and
        /// wideorbit.xml exists in the working directory. Any exception while checking, such as a
        /// null mode, yields false.
        /// </summary>
        public static bool Enabled () {
            try {
                return (Echo.Program.mainStation.mode.ToLower() == "wideorbit" && System.IO.File.Exists("wideorbit.xml"));
            } catch (Exception) {
                
            }
            return false;
        }

        public static void Start () {
            // A new Thread is a foreground thread by default, and ThreadStart never returns, so
            // this thread keeps the process running.
            Thread thread = new Thread(new ThreadStart(ThreadStart));
            thread.Start();
        }

        public static void ThreadStart () {


            EchoDialog.wideOrbitToolStripMenuItem.Visible = true;
            EchoDialog.enableXMLDebugToolStripMenuItem.Checked = Station.config.DebugXML;
            HeartBeat.begin();

            

            // Handles a newly loaded Schedule in two steps. First it keeps currentlyPlayingId
            // pointing at a matching entry. Then, when voting is configured, it drops sessions
            // whose options-start memo vanished or was deleted. Every exception is logged here, so
            // none escapes Events.fire.
            Events.on("Schedule", o => {
                try {
                    Schedule newSchedule = (Schedule)o;
                    uint lastID = Schedule.currentlyPlayingId;

                    // Re-mapping is tried only when lastID is non-zero and missing from the new
                    // playlist's entries.
                    if (lastID != 0 && !newSchedule.entries.ContainsKey(lastID)) {
                        Logging.Info("New playlist. Trying to find new currently playing song entry..");

                        // If Schedule.schedule also lacks the id, a warning is logged and
                        // currentlyPlayingId keeps its value.
                        if (!Schedule.schedule.entries.ContainsKey(lastID)) {
                            Logging.Warn("Couldn't find currently playing song in old playlist either");
                        } else {
                            //We found the last playing id in the old playlist.
                            //New playlist could very well not have the right ids.
                            //Try to find right id in new playlist
                            ScheduleEntry oldEntry = Schedule.schedule.entries[lastID];
                            // When a counterpart is found, both currentlyPlayingId and the local
                            // lastID move to it. The voting restart check further down therefore
                            // tests the new id.
                            ScheduleEntry newEntry = newSchedule.findEntryWithinMinutes(oldEntry);
                            if (newEntry != null) {
                                Schedule.currentlyPlayingId = newEntry.id;
                                lastID = newEntry.id;
                            }
                        }
                    }

                    // Session pruning runs only when voting is configured; the re-mapping above
                    // runs either way.
                    if (Station.config.VotingSession != null) {
                        ScheduleParser_VotingSessions updatedSessions = new ScheduleParser_VotingSessions(newSchedule);

                        bool hadEnabledVoteOptions = false;

                        List<uint> sessionsToRemove = new List<uint>();
                        foreach (uint sessionStartID in VotingSession.list.Items.Keys) {
                            VotingSessionListEntry session = VotingSession.list.Items[sessionStartID];

                            // Only sessions whose options-start entry is a memo entry are checked;
                            // any other session is kept unchanged.
                            if (session.session.optionsStart.entry is getScheduleByDateReplyScheduleSequentialEntriesMemoEntry) {

                                getScheduleByDateReplyScheduleSequentialEntriesMemoEntry optionsStartMemo = null;

                                if (newSchedule.entries.ContainsKey(session.session.optionsStart.id)) {
                                    optionsStartMemo = (getScheduleByDateReplyScheduleSequentialEntriesMemoEntry)newSchedule.entries[session.session.optionsStart.id].entry;
                                }
                                // When the id is missing the first test is true and
                                // short-circuits, so optionsStartMemo is only read when it was set.
                                if (!newSchedule.entries.ContainsKey(session.session.optionsStart.id) || optionsStartMemo.deleted.ToLower() == "true") {
                                    //Remove this session.
                                    if (session.active) {
                                        session.active = false;
                                        hadEnabledVoteOptions = true;
                                    }
                                    // A session is queued for removal when its options-start id is
                                    // missing from the new playlist or its memo's deleted flag
                                    // reads true in any case. An active one is also switched off
                                    // and noted in hadEnabledVoteOptions.
                                    sessionsToRemove.Add(sessionStartID);
                                }
                            }
                            
                            
                        }

                        // Removal waits for this second loop so the collection is not changed
                        // while its Keys are being enumerated.
                        foreach (uint sessionID in sessionsToRemove) {
                            VotingSession.list.Items.Remove(sessionID);
                        }
                        if (sessionsToRemove.Count > 0) {
                            Logging.Info("Deleting {0} stale voting sessions after new playlist", sessionsToRemove.Count);
                        }

                        VotingSessionListEntry restartEntry;
                        // Restarts voting only if a session was deactivated above and the
                        // currently playing entry is in the new playlist and falls inside another
                        // session.
                        if (hadEnabledVoteOptions && Schedule.schedule != null && newSchedule.entries.ContainsKey(lastID) && newSchedule.entries[lastID].inMiddleOfVotingSession(out restartEntry)) {
                            if (restartEntry != null) {
                                Logging.Info("Re-activating voting session after new playlist");
                                restartEntry.activate(false);
                            }
                            
                        }

                        // The count is logged after removal, so it covers only the sessions that
                        // survived this playlist.
                        Logging.Info("Found {0} voting sessions in schedule.", VotingSession.list.Items.Count);

                    }
                } catch (Exception e) {
                    Logging.Error("Error on Schedule event: {0}", e.ToString());
                }
            });

            // The Command handler exists only when voting or takeover is configured. Without one
            // of those, the FaceOff and Facebook Live commands below are ignored too.
            if (Station.config.VotingSession != null || Station.config.Takeover != null) {
                Events.on("Command", o => {
                    try {
                        entryStatusNotification notification = (entryStatusNotification)o;
                        // Commands are matched by exact, case-sensitive comparison of getCommand;
                        // a command matching no branch does nothing.
                        if (notification.scheduleEntry.entry.getCommand == "UPickStart") {
                            // The session list is looked up by the notifying entry's playlist id;
                            // a missing id is only logged.
                            if (VotingSession.list.Items.ContainsKey(notification.playlistEntryId)) {
                                VotingSession.list.Items[notification.playlistEntryId].activate();
                            } else {
                                Logging.Error("Bad voting session {0}", notification.playlistEntryId);
                            }
                        } else if (notification.scheduleEntry.entry.getCommand == "RENRONOR Vote Options Start") {
                            // An open session is closed here. If none is open, deleteLosers runs
                            // on the first session whose optionsStart id matches this entry, and
                            // the loop stops there.
                            VotingSessionListEntry activeSession = VotingSession.list.getActive();
                            if (activeSession != null) {
                                activeSession.deactivate();
                            } else {
                                foreach (VotingSessionListEntry listEntry in VotingSession.list.Items.Values) {
                                    if (listEntry.session.optionsStart.id == notification.scheduleEntry.id) {
                                        //Still clean up if voting wasn't open..
                                        listEntry.deleteLosers();
                                        break;
                                    }
                                }
                                
                            }
                        } else if (notification.scheduleEntry.entry.getCommand == "Begin Song Replacement") {
                            Takeover.ActivateRENRONOR();
                        } else if (notification.scheduleEntry.entry.getCommand == "End Song Replacement") {
                            Takeover.DeactivateRENRONOR();
                        } else if (notification.scheduleEntry.entry.getCommand == "Begin Top Song") {
                            TopSong.ActivateRENRONOR();
                        } else if (notification.scheduleEntry.entry.getCommand == "End Top Song") {
                            TopSong.DeactivateRENRONOR();
                        } else if (notification.scheduleEntry.entry.getCommand == "Begin FaceOff") {
                            FaceOff.ActivateRENRONOR();
                        } else if (notification.scheduleEntry.entry.getCommand == "End FaceOff") {
                            FaceOff.DeactivateRENRONOR();
                        } else if (notification.scheduleEntry.entry.getCommand == "Begin Facebook Live") {
                            FacebookLive.BeginLiveStream();
                        }
                        
                    } catch (Exception e) {
                        Logging.Error("Error on Command event: {0}", e.ToString());
                    }
                });
            }

            // Schedule.refresh is followed by a 20 ms poll, with no time limit, until
            // Schedule.schedule is set. The handlers registered below index
            // Schedule.schedule.entries directly.
            Schedule.refresh();

            while (Schedule.schedule == null) {
                Thread.Sleep(20);
            }

            Schedule.schedule.recordMediaAssets();
            
            Events.on("NowPlaying", pl => {
                try {
                    entryStatusNotification notification = (entryStatusNotification)pl;
                    // A missing id throws KeyNotFoundException, and an entry that is not a
                    // playable entry fails the cast below. Both are caught at the end, so nothing
                    // is posted for that entry.
                    ScheduleEntry entry = Schedule.schedule.entries[notification.playlistEntryId];

                    if (Station.config.VotingSession != null) {
                        // This inner try keeps a voting failure from stopping the now-playing post
                        // below.
                        try {
                            VotingSessionListEntry sessionStart = null;
                            // A session the playing entry falls inside takes over only if another
                            // session is active. The old one is switched off by setting active
                            // directly, not through deactivate. With no active session nothing
                            // changes here.
                            if (entry.inMiddleOfVotingSession(out sessionStart) && !sessionStart.active) {
                                VotingSessionListEntry activeSession = VotingSession.list.getActive();
                                if (activeSession != null) {
                                    activeSession.active = false;
                                    sessionStart.activate();
                                }
                            }
                        } catch (Exception e) {
                            Logging.Error("Error trying to activate voting session on Now Playing: {0}", e.ToString());
                        }

                    }                    

                    Logging.Info("Now Playing: {0} - {1}", entry.artist, entry.title);
                    getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry playable = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)entry.entry;
                    // Posts artist, title, category/cart, the local time and the length without
                    // waiting for the reply. scheduledLength is a uint, so dividing by 1000
                    // truncates before Math.Round: 185900 becomes 185.
                    RENRONORApi.async("Station.NowPlaying.Post",
                        "artist", entry.artist,
                        "title", entry.title,
                        "cut_id", playable.category + "/" + playable.cart,
                        "timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        "length", Math.Round((double)(playable.scheduledLength / 1000)).ToString()
                    );
                } catch (Exception e) {
                    Logging.Error("Error on NowPlaying event: {0}", e.ToString());
                }
            });

            // Same lookup, cast and length rule as NowPlaying, but with no voting step. The
            // category/cart pair goes as custom_id to Station.Spots.Post.
            Events.on("SpotStarted", pl => {
                try
                {
                    entryStatusNotification notification = (entryStatusNotification)pl;
                    ScheduleEntry entry = Schedule.schedule.entries[notification.playlistEntryId];
                    Logging.Info("Spot Started: {0} - {1}", entry.artist, entry.title);
                    getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry playable = (getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry)entry.entry;

                    Logging.Info("Spot Started: {0} - {1}", playable.category, playable.cart);
                    RENRONORApi.async("Station.Spots.Post",
                        "artist", entry.artist,
                        "title", entry.title,
                        "custom_id", playable.category + "/" + playable.cart,
                        "timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        "length", Math.Round((double)(playable.scheduledLength / 1000)).ToString()
                    );
                } catch (Exception e) {
                    Logging.Error("Error on SpotStarted event: {0}", e.ToString());
                }
            });

            // The vote and takeover timers start only after the schedule exists and the handlers
            // are registered, and only for configured features.
            if (Station.config.VotingSession != null) {
                VoteCount.begin();
                VotingSessionEnd.begin();
            }

            if (Station.config.Takeover != null) {
                TakeoverCheck.begin();
                TakeoverReplace.begin();
            }

            try {
                // A failure setting up the export timers is logged and startup continues.
                if (Station.config.LogExports != null) {
                    ScheduleExport.SetupDailyTimer();
                    ScheduleExport.SetupHourlyTimer();
                }
            } catch (Exception e) {
                Logging.Error("Error setting up daily/hourly log export uploads: {0}", e.ToString());
            }
            

            // Logs exceptions no code catches on any thread; .NET still ends the process after
            // this handler runs. It is registered this late, so it does not cover anything thrown
            // earlier in ThreadStart.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((sender, eargs) => {
                Exception e = (Exception)eargs.ExceptionObject;
                Logging.Error("Unhandled Exception: {0}", e.ToString());
            });

            try {
                WideOrbit.WO.startListening();
            } catch (Exception e) {
                Logging.Error("Unhanlded error: {0}", e.ToString());
            }
            // startListening is called again forever; each exception is logged and the call
            // repeated, so ThreadStart never returns.
            while (true) {
                try {
                    WideOrbit.WO.startListening();
                } catch (Exception e) {
                    Logging.Error("Unhanlded error: {0}", e.ToString());
                }
            }

        }

        private static void profile () {
            profile("");
        }

        /// <summary>
        /// The first call only records the start time. Each later call prints the time since the
        /// previous call, with the prefix, and restarts the measurement.
        /// </summary>
        private static void profile (string prefix) {
            if (!profileStart) {
                profileStart = true;
                _start = DateTime.Now;
                return;
            }
            System.Console.WriteLine("Profile Time ({1}): {0}ms", DateTime.Now.Subtract(_start).Milliseconds, prefix);
            _start = DateTime.Now;
        }

    }

    /// <summary>
    /// Process-wide cache from trimmed, lowercased category/cart keys to whether the asset lookup
    /// succeeded.
    /// </summary>
    public class MediaAssets
    {
        public static Dictionary<string, bool> songs = new Dictionary<string, bool>();
        /// <summary>
        /// An existing key keeps its first value. Reaching 2000 keys after an insert clears the
        /// whole cache, so the 2000th distinct key is dropped with the rest.
        /// </summary>
        public static void add (string key, bool value) {
            key = key.Trim().ToLower();
            if (!songs.ContainsKey(key))
                songs.Add(key, value);
            if (songs.Keys.Count >= 2000) {
                songs.Clear();
            }
        }
        public static bool get (string category, string cart) {
            // Joins the parts with a slash, so MUSIC and 1234 become music/1234 after the other
            // overload normalises them.
            return get(string.Format("{0}/{1}", category, cart));
        }
        /// <summary>
        /// A cached answer, false included, returns without a request. A miss calls getFromWO once
        /// and caches its answer, false included.
        /// </summary>
        public static bool get(string key) {
            key = key.Trim().ToLower();
            if (songs.ContainsKey(key))
                return songs[key];
            bool found = getFromWO(key);
            add(key, found);
            return found;
        }
        public static bool getFromWO(string key)
        {
            // Splitting on slashes must give exactly two parts. a/b/c or a key with no slash
            // returns false, which get then caches.
            string[] split = key.Trim().ToLower().Split('/');
            if (split.Length != 2) {
                Logging.Warn("Not a valid cat/cut string: {0}", key);
                return false;
            }
            
            // The lowercased category and cart are each wrapped in CDATA inside the XML fragment
            // sent with the getMediaAsset request.
            getMediaAssetReply media = (getMediaAssetReply)GARVEVEX.WideOrbit.WO.request("inventory", "getMediaAsset", String.Format("\r\n        <category><![CDATA[{0}]]></category>\r\n        <cartName><![CDATA[{1}]]></cartName>", split[0], split[1]));
            
            // Only a status of exactly Success counts as found; any other status returns false.
            if (media.status == "Success")
            {
                return true;
            }
            return false;
        }
    }
}
