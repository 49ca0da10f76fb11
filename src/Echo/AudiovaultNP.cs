/*
 * Watches a directory for now-playing XML files and forwards new music events to NPServer. A
 * polling thread rereads any matching file written later than lastTimestamp, and handleNewFile
 * retries the read while the file can't be opened. Each parsed document is then handed to its own
 * thread. Those threads take eventLock one at a time and pass an event on only when its timestamp
 * is later than lastEventTimestamp and its cut does not repeat lastCutId. Nothing is forwarded
 * until readOnce is set after the first polling pass, so files present at start only seed that
 * state.
 */
using System;
using System.Threading;

using DotNETWospDLL;
using System.IO;
using System.Globalization;
using System.Xml.Serialization;
using System.Xml;
using EchoLogging;
using NLog;

namespace Echo
{
    /// <summary>
    /// Supplies the information to RENRONOR
    /// </summary>
    class AudiovaultNP
    {
        /// <summary>
        /// Set after each polling pass that completes, so it turns true once the first pass over
        /// the directory finishes without an exception.
        /// </summary>
        public static bool readOnce = false;
        /// <summary>
        /// Shared by all files that match the pattern, so a file is read only when it was written
        /// later than the newest write time already handled.
        /// </summary>
        public static DateTime lastTimestamp;
        public static string lastCutId = "";

        private static DateTime lastEventTimestamp;
        private static readonly object eventLock = new object();

        public static void handleNewFile(string path)
        {
            // Tries are 100 ms apart. A log line is written every 10 tries (attempt 10 reports 1
            // second), and the read gives up once attempts reaches 300, after 299 pauses, about 30
            // seconds.
            int attempts = 1;

            while (true)
            {
                try
                {
                    if (!System.IO.File.Exists(path))
                    {
                        Logging.Warn("Handle new NP file called, but file is gone");
                        return;
                    }

                    using (System.IO.StreamReader file = new System.IO.StreamReader(path))
                    {

                        XmlSerializer deserializer = new XmlSerializer(typeof(Document));

                        using (XmlReader reader = XmlReader.Create(file))
                        {

                            // A file that opens but is not a Document returns at once with no
                            // retry; only an exception, such as a failed open, leads to another
                            // try.
                            if (deserializer.CanDeserialize(reader))
                            {
                                Document document = (Document)deserializer.Deserialize(reader);
                                reader.Close();
                                file.Close();

                                // Handling runs on its own thread, so this returns, and the poller
                                // moves lastTimestamp on, without waiting for the events.
                                HandleAVEvents(document);
                            }
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.Error("Error handling Now Playing file: {0}", e.ToString());
                }

                Thread.Sleep(100);

                if (attempts % 10 == 0)
                {
                    Logging.Info("Waited {0} seconds to read file..", attempts / 10);
                }
                attempts += 1;

                if (attempts >= 300)
                {
                    Logging.Warn("Waited too long to read Now Playing file");
                    return;
                }
            }

        }

        public static void beginWatching()
        {
            try
            {
                Thread thread = new Thread(new ThreadStart(setupChecker));
                thread.Start();
            }
            catch (Exception e)
            {
                Logging.Error("Error starting Now Playing XML checker: {0}", e.ToString());
            }

        }

        private static void setupChecker()
        {
            try
            {
                Logging.Info("Watching {0}\\{1} for Now Playing xml files", Program.mainStation.audiovault.np_dir, Program.mainStation.audiovault.np_file);

            }
            catch (Exception)
            {
            }

            while (true)
            {

                try
                {
                    // np_file is used as a search pattern, so it may hold wildcards and match
                    // several files in np_dir.
                    string[] files = System.IO.Directory.GetFiles(Program.mainStation.audiovault.np_dir, Program.mainStation.audiovault.np_file, SearchOption.TopDirectoryOnly);

                    foreach (string file in files)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            FileInfo info = new FileInfo(file);

                            if (lastTimestamp == null || lastTimestamp.CompareTo(info.LastWriteTime) < 0)
                            {
                                handleNewFile(file);
                                // lastTimestamp moves forward even when handleNewFile gave up or
                                // found no document, so that write of the file is not read again.
                                lastTimestamp = info.LastWriteTime;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logging.Error("Error while trying to check Now Playing XML: {0}", e.ToString());
                    // After an error the pass is tried again 2 seconds later, and that failed pass
                    // does not set readOnce.
                    Thread.Sleep(2000);
                    continue;
                }

                Thread.Sleep(500);
                readOnce = true;
            }
        }

        /// <summary>
        /// A null Items array throws and is logged. An exception from isSong, such as a null
        /// Event_Type, ends the loop for the rest of that file's events.
        /// </summary>
        private static void HandleAVEventsThread(object obj)
        {

            try
            {
                Document np = (Document)obj;

                // Events are processed from last to first. Combined with the timestamp check in
                // HandleAVEvent, only events newer than the last one seen get through. One file's
                // thread at a time checks and updates the last timestamp and cut.
                lock (eventLock)
                for (int i = np.Items.Length - 1; i >= 0; i--)
                {
                    DocumentEventData data = np.Items[i];

                    if (isSong(data))
                    {
                        HandleAVEvent(data);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Error("Error while trying to handle Now Playing events: {0}", e.ToString());
            }

        }

        private static void HandleAVEvents(Document np)
        {
            try
            {
                Thread t = new Thread(HandleAVEventsThread);
                t.Start(np);
            }
            catch (Exception e)
            {
                Logging.Error("Error while starting thread to handle Now Playing events: {0}", e.ToString());
            }
        }

        private static void HandleAVEvent(DocumentEventData np)
        {
            try
            {

                // Timestamps are a two-digit month, a two-digit day, a four-digit year, a hyphen,
                // then 24-hour hours, minutes and seconds. Anything else is skipped without
                // touching the shared state.
                string format = "MMddyyyy'-'HHmmss";

                DateTime timestamp;

                if (!DateTime.TryParseExact(np.Timestamp, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                {
                    return;
                }

                // Equal timestamps are rejected too, so of two events stamped in the same second
                // only the first one seen passes.
                if (lastEventTimestamp != null && lastEventTimestamp.CompareTo(timestamp) >= 0)
                {
                    return;
                }

                // The timestamp is stored before the cut and readOnce checks, so a repeated cut or
                // a startup event still moves it forward.
                lastEventTimestamp = timestamp;

                // A repeat of the last non-empty cut is dropped, except the {ccslot} cut, compared
                // without case, which is forwarded each time.
                if (lastCutId != null && lastCutId != "" && np.CutID != "" && np.CutID == lastCutId
                    && np.CutID.ToLower() != "{ccslot}")
                {
                    return;
                }
                lastCutId = np.CutID;

                // lastCutId is stored before this check, so events seen before the first pass ends
                // still count in the later repeat test.
                if (!readOnce)
                {
                    return;
                }

                Logging.Info("Got Now Playing data from XML file: {0} : {1}", np.CutID, np.RadioText);

                SS32Event ss32 = convertAVEvent(np);

                if (ss32 != null)
                {
                    NPServer.HandleSS32Event(ss32);
                }
            }
            catch (Exception e)
            {
                Logging.Error("Error while trying to handle Now Playing event: {0}", e.ToString());
            }

        }

        private static bool isSong(DocumentEventData data)
        {
            return data.Event_Type.ToLower() == "music";
        }

        /// <summary>
        /// Duration is copied into Len as it is, Type is always "SONG" and CatId is left empty.
        /// </summary>
        private static SS32Event convertAVEvent(DocumentEventData np)
        {
            SS32Event e = new SS32Event();
            e.Artist = np.Artist;
            e.Title = np.Title;
            e.Type = "SONG";
            e.CatId = "";
            e.CutId = np.CutID;
            e.Len = np.Duration;

            return e;
        }
    }
}
