/*
 * Keeps one process-wide queue of takeover songs. The queue is refreshed from a remote queue call
 * and reordered as songs are reported playing. Update is the entry point: it first lets
 * HandleAutomaticRotation rotate the queue when now-playing reports have stopped, and otherwise
 * refetches at most once per configured interval and replaces the whole queue.
 * HandleNowPlayingInfo moves the played cut to the tail and clears the timestamps, so the next
 * Update refetches at once and rotation timing starts over. All state lives in static fields
 * shared by these methods.
 */
using System;
using System.Collections.Generic;

namespace EchoUI.FailsafeProxy
{
    public class Takeover
    {
        /// <summary>
        /// Only CutID is filled from fetched data here; Artist and Title keep their single-space
        /// defaults.
        /// </summary>
        public class Song
        {
            public string CutID = "";
            public string Artist = " ";
            public string Title = " ";

        }

        public class Queue
        {
            public List<Song> Songs;

            public Queue()
            {
                this.Songs = new List<Song>();
            }
        }

        /// <summary>
        /// Null until the first successful fetch; the shown methods only replace it whole or
        /// reorder its songs.
        /// </summary>
        public static Queue CurrentQueue = null;
        public static DateTime LastUpdate = DateTime.MinValue;
        /// <summary>
        /// Starts at process start time, so automatic rotation cannot fire until the threshold has
        /// passed after launch, even with no now-playing report.
        /// </summary>
        public static DateTime LastNowPlaying = DateTime.Now;
        /// <summary>
        /// MinValue means no rotation yet, so the spacing check in HandleAutomaticRotation passes
        /// at once.
        /// </summary>
        public static DateTime LastRotation = DateTime.MinValue;

        /// <summary>
        /// Cut from the most recent now-playing report; Update pushes it down if a fresh queue puts
        /// it first.
        /// </summary>
        public static string LastNowPlayingCutID = "";

        /// <summary>
        /// Each of these three settings reads the station config and falls back to a built-in
        /// default if reading it throws.
        /// </summary>
        public static int MaximumUpdateIntervalSeconds
        {
            get
            {
                try
                {
                    return global::Echo.Program.mainStation.api_service.takeover.update_interval_seconds;
                }
                catch (Exception) { }

                return 25;
            }
        }

        public static int SecondsBeforeAutomaticSongRotation
        {
            get
            {
                try
                {
                    return global::Echo.Program.mainStation.api_service.takeover.seconds_before_automatic_song_rotation;
                }
                catch (Exception) { }

                return 900;
            }
        }

        public static int SecondsBetweenSongRotations
        {
            get
            {
                try
                {
                    return global::Echo.Program.mainStation.api_service.takeover.seconds_between_song_rotations;
                }
                catch (Exception) { }

                return 180;
            }
        }

        public static bool HandleAutomaticRotation()
        {
            try
            {
                TimeSpan timeSinceNowPlaying = DateTime.Now - LastNowPlaying;

                // A negative setting disables rotation; zero lets rotation run whenever the
                // spacing allows.
                if (SecondsBeforeAutomaticSongRotation < 0)
                {
                    // Automatic Song Rotation is Disabled
                    return false;
                }

                // Example with the defaults 900 and 180: after 15 minutes without a now-playing
                // report, this returns true on every call, so Update skips fetching, while the
                // head song moves to the tail at most once every 3 minutes.
                if (timeSinceNowPlaying.TotalSeconds >= SecondsBeforeAutomaticSongRotation)
                {
                    // Handle automatic rotation

                    if (LastRotation.AddSeconds(SecondsBetweenSongRotations) < DateTime.Now)
                    {
                        // Moving head to tail stops the same song from being served again and
                        // again while play reports are missing; an empty or null queue throws
                        // here, is logged, and yields false.
                        Song song = CurrentQueue.Songs[0];
                        EchoLogging.Logging.Warn("No Now Playing data for {0}m{1}s. Auto-rotating out Takeover Song '{2}'  to avoid duplicate playback", (int)timeSinceNowPlaying.TotalMinutes, timeSinceNowPlaying.Seconds, song.CutID);


                        CurrentQueue.Songs.RemoveAt(0);
                        CurrentQueue.Songs.Add(song);

                        LastRotation = DateTime.Now;
                    }

                    // Returns true even when the spacing blocked a rotation, and that still
                    // suppresses the refetch.
                    return true;
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error doing automatic song rotation: {0}", e.ToString());
            }

            return false;
            
        }

        public static void Update()
        {
            try
            {
                // While rotation is active the fetch is skipped, because a fresh queue would
                // replace the rotated order.
                if (HandleAutomaticRotation())
                {
                    return;
                }

                // Throttle: with a 25-second interval and LastUpdate 10 seconds ago, now minus 25
                // seconds is earlier than LastUpdate, so the cached queue is kept.
                if (DateTime.Now.Subtract(TimeSpan.FromSeconds(MaximumUpdateIntervalSeconds)) < Takeover.LastUpdate)
                    return;

                // A shorter timeout is used when a non-empty cached queue exists to fall back on.
                int timeout = 30000;

                if (CurrentQueue != null && CurrentQueue.Songs != null && CurrentQueue.Songs.Count > 0)
                {
                    timeout = 10000;
                }

                global::Echo.TakeoverResponse resp = global::Echo.RENRONORApi.getTakeoverQueue(25, timeout);

                Queue new_queue = new Queue();

                // A failed or empty reply leaves the old queue and LastUpdate untouched, so the
                // next call retries.
                if (!resp.success || resp.Queue.Length < 1)
                {
                    return;
                }
    


                foreach (string cart in resp.Queue)
                {
                    Song song = new Song();
                    song.CutID = cart;

                    new_queue.Songs.Add(song);
                }


                CurrentQueue = new_queue;
                LastUpdate = DateTime.Now;


                // The server may still list the cut that just played first; it is sent to the
                // tail.
                if (Takeover.CurrentQueue.Songs[0].CutID == LastNowPlayingCutID)
                {
                    MoveSongDown(LastNowPlayingCutID);
                    EchoLogging.Logging.Warn("Top Song in Queue data ({0}) was last song that played. Auto-rotating out.", LastNowPlayingCutID);
                }
                
                
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error updating Takeover Queue: {0}", e.ToString());
            }
            
            
        }

        public static void HandleNowPlayingInfo(global::Echo.SS32Event np)
        {
            // Clearing LastUpdate forces the next Update to refetch, and clearing LastRotation
            // lets a later auto-rotation happen without waiting for the spacing.
            LastNowPlaying = DateTime.Now;
            LastRotation = DateTime.MinValue;

            Takeover.LastUpdate = DateTime.MinValue;

            try
            {
                string cut_id = np.CutId;

                MoveSongDown(cut_id);

                LastNowPlayingCutID = cut_id;
            }
            catch (Exception) { }

        }

        /// <summary>
        /// Rotates the current head to the tail; does nothing for a null or empty queue.
        /// </summary>
        public static void MoveSongDown()
        {
            try
            {
                if (CurrentQueue != null && CurrentQueue.Songs != null && CurrentQueue.Songs.Count > 0)
                {
                    MoveSongDown(CurrentQueue.Songs[0].CutID);                    
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves only the first song whose CutID matches to the tail; no match or a null queue
        /// leaves the order unchanged. Example: A, B, C with B gives A, C, B.
        /// </summary>
        public static void MoveSongDown(string cut_id)
        {
            try
            {
                if (CurrentQueue == null)
                {
                    return;
                }

                for (int i = 0; i < CurrentQueue.Songs.Count; i++)
                {
                    if (CurrentQueue.Songs[i].CutID == cut_id)
                    {
                        var song = CurrentQueue.Songs[i];

                        CurrentQueue.Songs.RemoveAt(i);
                        CurrentQueue.Songs.Add(song);

                        return;
                    }
                }
            }
            catch (Exception e)
            {
                EchoLogging.Logging.Error("Error doing Takeover Move Song Down: {0}", e.ToString());
            }
            

        }
    }
}
