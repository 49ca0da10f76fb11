/*
 * Sends application log messages to NLog under a logger named after the calling class. It also
 * keeps the newest 100 entries of each level, plus an "All" list, in memory for GetLogs. Each
 * level helper adds one to the per-thread frame_count before delegating, so ToNLog can walk back
 * past them with StackFrame to the real caller. Debug messages reach NLog only.
 */
using System;
using System.Collections.Generic;
using NLog;
using System.Diagnostics;
using System.Reflection;


namespace EchoLogging
{
    public class Log {
        public string type;
        public string message;
        public DateTime timestamp;

        /// <summary>
        /// The timestamp is taken when the entry is built, at the moment of logging.
        /// </summary>
        public Log(string type, string message) {
            this.type = type;
            this.message = message;
            this.timestamp = DateTime.Now;
        }
    }

    public class Logging {

        public static Dictionary<string, LimitedQueue<Log>> Queues = new Dictionary<string, LimitedQueue<Log>>();
        public static Queue<Log> DebugQueue = new Queue<Log>(100);
        public static Queue<Log> InfoQueue = new Queue<Log>(100);
        public static Queue<Log> WarnQueue = new Queue<Log>(100);
        public static Queue<Log> ErrorQueue = new Queue<Log>(100);

        public static Queue<Log> AllQueue = new Queue<Log>(100);

        /// <summary>
        /// Returns a copy taken under the same lock Log holds while adding entries. An unknown type
        /// gives an empty array, as does "Debug" or any level not yet logged.
        /// </summary>
        public static Log[] GetLogs(string type) {
            try {
                lock (Queues) {
                    if (Queues.ContainsKey(type)) {
                        return Queues[type].ToArray();
                    } else {
                        return new Log[] { };
                    }
                }
            } catch (System.Exception e) {
                NLog.LogManager
                    .GetCurrentClassLogger()
                    .Error("Error getting Echo Application Logs '{0}': {1}", type, e.ToString());
            }
            return new Log[] { };
        }

        /// <summary>
        /// frame_count says how many wrapper frames lie between ToNLog and the original caller;
        /// the frame of ToNLog itself is skipped as well. Every wrapper adds 1 before delegating,
        /// and the count is reset to 0 after use, even if the lookup throws. Each thread keeps its
        /// own count, so threads logging at the same time do not add to each other's.
        /// </summary>
        public static void ToNLog(string type, string message) {
            try {
                // Example: Info("x") called from class C adds 1 in Info and 1 in Log, so
                // frame_count is 2 and StackFrame(3) skips ToNLog, Log and Info to reach C. Info
                // with format arguments passes through one more overload and reaches 3.
                StackFrame callerFrame = new StackFrame(frame_count + 1);
                MethodBase methodInfo = callerFrame.GetMethod();

                String source = methodInfo.DeclaringType.ToString();

                // LogLevel.FromString throws for a name it doesn't know; that is caught and
                // reported through this class's own logger.
                NLog.LogManager
                            .GetLogger(source)
                            .Log(NLog.LogLevel.FromString(type), message);
            } catch (System.Exception e) {
                NLog.LogManager
                    .GetCurrentClassLogger()
                    .Error("Error during Echo Application Logging: {0}", e.ToString());
            } finally {
                Logging.frame_count = 0;
            }
        }

        public static void Log(string message) {
            frame_count += 1;
            Log("Info", message);
        }

        public static void Log(string type, string message) {
            try {
                frame_count += 1;

                ToNLog(type, message);

                // Debug entries stop here, after NLog, so they are never kept in the in-memory
                // queues.
                if (type == "Debug") return;

                Log entry = new Log(type, message);

                // Each entry goes to its level's queue and to "All"; both queues are created on
                // first use with a limit of 100.
                lock (Queues) {
                    if (!Queues.ContainsKey(type)) {
                        Queues.Add(type, new LimitedQueue<Log>(100));
                    }

                    LimitedQueue<Log> queue = Queues[type];
                    queue.Enqueue(entry);

                    if (!Queues.ContainsKey("All")) {
                        Queues.Add("All", new LimitedQueue<Log>(100));
                    }

                    queue = Queues["All"];
                    queue.Enqueue(entry);
                }

            } catch (System.Exception e) {
                NLog.LogManager
                    .GetCurrentClassLogger()
                    .Error("Error during Echo Application Logging: {0}", e.ToString());
            }
        }

        public static void Log(string type, string format, params object[] args) {
            frame_count += 1;
            string message = string.Format(format, args);
            Log(type, message);
        }


        public static void Info(string message) {
            frame_count += 1;
            Log("Info", message);
        }

        public static void Info(string format, params object[] args) {
            frame_count += 1;
            Log("Info", format, args);
        }

        public static void Warn(string message) {
            frame_count += 1;
            Log("Warn", message);
        }

        public static void Warn(string format, params object[] args) {
            frame_count += 1;
            Log("Warn", format, args);
        }

        public static void Error(string message) {
            frame_count += 1;
            Log("Error", message);
        }

        public static void Error(string format, params object[] args) {
            frame_count += 1;
            Log("Error", format, args);
        }

        public static void Debug(string message) {
            frame_count += 1;
            Log("Debug", message);
        }

        public static void Debug(string format, params object[] args) {
            frame_count += 1;
            Log("Debug", format, args);
        }

        public static void ErrorException(string message, Exception ex) {
            frame_count += 1;
            Log("Error", message + " " + ex.ToString());
        }

        /// <summary>
        /// Each thread starts at 0 and keeps its own count.
        /// </summary>
        [ThreadStatic]
        public static int frame_count;
    }

    /// <summary>
    /// Keeps at most Limit items: when full, Enqueue drops the oldest first, so the 101st entry
    /// into a queue of 100 pushes out the first. Enqueue hides the base method rather than
    /// overriding it, so the limit holds only for calls made through a LimitedQueue reference.
    /// </summary>
    public class LimitedQueue<T> : Queue<T> {

        private int limit = -1;

        public int Limit {
            get { return limit; }
            set { limit = value; }
        }

        public LimitedQueue(int limit)
            : base(limit) {
            this.Limit = limit;
        }

        public new void Enqueue(T item) {

            if (Count >= Limit) {
                Dequeue();
            }

            base.Enqueue(item);
        }


    }
}
