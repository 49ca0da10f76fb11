/*
 * Keeps a process-wide, one-second-resolution clock in static fields. A System.Threading.Timer
 * adds a second to time on each tick and counts the ticks in ticksSinceNewSong. The UpdateTime
 * overloads reset time from a DateTime, a parsed string or Unix seconds, all under the shared sync
 * lock. ClockEvent compares its own target with Clock.time.
 */
using System;
using System.Collections.Generic;

using System.Threading;

namespace GARVEVEX {
    class Clock {
        public static Timer timer;
        public static DateTime time;

        public static uint ticksSinceNewSong = 0;

        private Dictionary<string, ClockEvent> events = new Dictionary<string, ClockEvent>();

        public static Clock clock;

        public static readonly object sync = new object();

        public Clock () {
            time = DateTime.Now;
            // The first tick fires one second after construction and then every second. Each
            // constructor replaces the static timer and clock, so UpdateTime sees the newest
            // instance.
            timer = new Timer(Tick, null, 1000,1000 );
            clock = this;
        }
        public Clock(DateTime startTime) {
            clock = this;
            time = startTime;
            timer = new Timer(Tick, null, 1000,1000 );
        }


        /// <summary>
        /// Runs on a thread-pool thread; time and ticksSinceNewSong are written under sync, as in
        /// the updates below, so a new time or tick count is not overwritten by an older one.
        /// </summary>
        public static void Tick(object state) {
            lock (sync) {
                time = time.AddSeconds(1);
                ticksSinceNewSong++;
            }

        }

        /// <summary>
        /// Adds the ticks counted so far, so 12:00:00 with 42 ticks sets the clock to 12:00:42.
        /// UpdateTime takes the same lock again, which Monitor allows on the same thread.
        /// </summary>
        public static void UpdateTimeWithTicks(DateTime time) {
            lock (sync) {
                UpdateTime(time.AddSeconds(ticksSinceNewSong));
            }
        }
        public static void UpdateTime (DateTime time) {
            lock (sync) {
                // The first update with no instance builds a Clock at the given time, and that
                // also starts the timer.
                if (clock == null) {
                    new Clock(time);
                    return;
                }
                Clock.time = time;
            }
        }
        public static void UpdateTime (string text) {
            DateTime parsed;
            if (DateTime.TryParse(text, out parsed)) {
                UpdateTime(parsed);
            }
        }
        /// <summary>
        /// The seconds are added to the UTC epoch and then converted to local time, so 3600 gives
        /// one hour past the epoch in local time.
        /// </summary>
        public static void UpdateTime (int unix) {
            var unixStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            unixStart = unixStart.AddSeconds(unix);
            UpdateTime(unixStart.ToLocalTime());
        }
    }

    public class ClockEvent {
        DateTime time;

        public bool expired {
            get {
                return Clock.time > time;
            }
        }

        /// <summary>
        /// With a target of 12:00:00 and secondsBefore 10, ready holds while Clock.time is after
        /// 11:59:50 and not after 12:00:00. The only constructor overwrites the default of 10.
        /// </summary>
        public bool ready {
            get {
                return !expired && Clock.time > time.AddSeconds(-before);
            }
        }

        int before = 10;

        public ClockEvent(DateTime time, int secondsBefore) {
            this.time = time;
            this.before = secondsBefore;
        }
    }
}
