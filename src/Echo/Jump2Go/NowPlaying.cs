/*
 * Keeps a TCP connection to the now-playing server, reads carriage-return-terminated text lines,
 * parses each line into an entry and passes new cuts to NPServer.HandleSS32Event. begin_watching
 * runs connect_and_read on a new thread, and the recycling timer calls begin_watching again on
 * each tick. The static guid, shared by every reader thread, lets an older reader see that a newer
 * one has taken over; it returns once the newer reader has connected and the overlap time has
 * passed. A reader that ends for any other reason restarts itself after two seconds, unless a
 * newer reader exists. NowPlayingEntry splits one line into fields by the position of each
 * keyword.
 */
using EchoLogging;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using System.IO;
using System.Xml.Schema;
using System;

namespace Echo.Jump2Go
{
    class NowPlaying
    {
        /// <summary>
        /// Id of the most recently started reader; each connect_and_read overwrites it, and every
        /// reader thread compares its own id against it.
        /// </summary>
        public static string guid = "";
        /// <summary>
        /// When the current reader finished connecting; need_to_exit measures the overlap from this
        /// moment.
        /// </summary>
        public static DateTime last_reader_started;

        /// <summary>
        /// Cut id of the last event that was forwarded; suppressed repeats do not change it.
        /// </summary>
        public static string last_received_cut = "";

        /// <summary>
        /// Time of the last forwarded event; suppressed repeats do not refresh it, so the
        /// five-second window is never extended.
        /// </summary>
        public static DateTime last_received_time;

        public NowPlaying()
        {
            Logging.Info("Welcome to the Echo Jump2Go client. Beginning connection process...");

        }
        //start recycling timer
        public void start_recycling(int seconds)
        {
            // The interval is in milliseconds, hence seconds times 1000; the timer repeats, and
            // each tick starts another reader without stopping the running one.
            System.Timers.Timer timer = new System.Timers.Timer(seconds * 1000);
            timer.Elapsed += recycling_event;
            timer.Start();
        }
        //when the timer expires
        public void recycling_event(object sender, System.Timers.ElapsedEventArgs e)
        {
            begin_watching();
        }

        //check if this is a duplicate, and has been for less than 5 seconds
        public bool is_duplicate_data(string cut)
        {
            // Example: cut A is forwarded at t=0 and dropped at t=3; because a drop leaves
            // last_received_time at 0, a further A at t=7 is forwarded again.
            if (cut != last_received_cut) return false;

            if (DateTime.Now.Subtract(last_received_time).TotalSeconds < 5) return true;
            return false;
        }
        //detect if we need to exit

        public bool need_to_exit(string guid)
        {
            // The parameter shadows the static field, which is why the field is named as
            // NowPlaying.guid. True only for a reader whose id is no longer current, and only once
            // the current reader has been connected for recycle_overlap_seconds. Until then
            // last_reader_started is MaxValue, the difference is negative and the old reader keeps
            // going.
            if (guid == "") return false;
            if (last_reader_started == null) return false;
            if (guid == NowPlaying.guid) return false; 
            if (DateTime.Now.Subtract(last_reader_started).TotalSeconds < Program.mainStation.nowplaying.recycle_overlap_seconds) return false;
            return true;
        }


        public bool is_connected(TcpClient client)
        {
            return is_connected(client.Client);
        }

        /// <summary>
        /// See if a socket is connected.
        /// </summary>
        public bool is_connected(Socket socket)
        {
            try
            {

                // Poll with a 1 microsecond wait reports readable when data is waiting or the peer
                // has closed; readable with nothing available is taken as closed. A
                // SocketException also counts as disconnected.
                if (socket.Poll(1, SelectMode.SelectRead) && (socket.Available == 0))
                {

                    return false;
                }

                else
                {
                    return true;
                }
            }
            catch (SocketException) { return false; }
        }

        //begin (or recycle) monitoring NowPlaying Server
        public void connect_and_read()
        {
            // Taking over the static guid makes any older reader begin counting toward its exit.
            var myguid = Guid.NewGuid().ToString();
            guid = myguid;
            last_reader_started = DateTime.MaxValue; // an older reader stays until this one has connected
            TcpClient client = null;
            try
            {
                // The constructor connects synchronously; if it fails, the exception goes to the
                // catch below, and this reader then retries after two seconds.
                client = new TcpClient(Program.mainStation.nowplaying.bindaddress, Program.mainStation.nowplaying.port); 
                Logging.Info("Connecting to {0}:{1} to watch for now playing data.", Program.mainStation.nowplaying.bindaddress, Program.mainStation.nowplaying.port);
                Logging.Info("Connected. Waiting for data.");
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                string eventdata = "";
                // Set only after the connection succeeds, so the older reader's overlap countdown
                // starts from here.
                last_reader_started = DateTime.Now;
                //go while we're connected

                while (client.Connected)
                {
                    //give it some time
                    while (!stream.DataAvailable && reader.Peek() <= -1 && !need_to_exit(myguid) && is_connected(client))
                    {
                        //sleep an bit
                        Thread.Sleep(500);
                    }
                    //check to see if we lost connection or not
                    if (!is_connected(client))
                    {                                     
                        Logging.Info("Lost connection to server");
                        break;
                    }              

                    //see if we're overlapping a new reader and we need to go away now
                    if (need_to_exit(myguid))
                    {
                        // Returning inside the try still runs the finally, which closes this
                        // client, and it skips the restart at the end of the method.
                        Logging.Info("Old reader. exiting.");
                        //this kills this connect_and_read thread and stops further processing
                        return;
                    }

                    // Reads one character at a time. The wait loop also checks Peek because
                    // StreamReader can hold buffered characters after DataAvailable has become
                    // false. Read returns -1 at end of stream; that and a zero character are both
                    // skipped.
                    int incoming = reader.Read();
                    if (incoming > 0)
                    {
                        eventdata += (char)incoming;
                        // A line ends at \r; the \n that follows becomes the first character of
                        // the next line, and Trim removes it.
                        if (eventdata.EndsWith("\r"))
                        {
                            //assume we get a \r (from a \r\n) at the end... this appears to be safe
                            eventdata = eventdata.Trim();
                            Logging.Info("\n\nEvent detected: {0}\n\n", eventdata);
                            if (Program.mainStation.nowplaying.debug)
                            {
                                NLog.LogManager.GetCurrentClassLogger().Debug("Got incoming message:\n{0}", eventdata);
                            }

                            // Lines containing NextEvent: are blanked, so no entry is built from
                            // them.
                            if (eventdata.Contains("NextEvent:"))  
                            {
                                eventdata = string.Empty;
                                Logging.Info("Next event found. Discarding.");
                            }

                            // An entry that lacks any required keyword keeps a null CutId, fails
                            // isValid and is logged as not parsed.
                            NowPlayingEntry nowPlayingEntry = !string.IsNullOrEmpty(eventdata) ? new NowPlayingEntry(eventdata) : null;
                            if (nowPlayingEntry != null)
                            {
                                var e = nowPlayingEntry != null && nowPlayingEntry.isValid() ? nowPlayingEntry.getSS32Event() : null;

                                if (e != null)
                                {
                                    //Beginning of the duplicate data check
                                    if (is_duplicate_data(e.CutId))
                                    {
                                        Logging.Info("Duplicate now playing data for cut '{0}'. Not sending a second time", e.CutId);
                                    }
                                    else
                                    {
                                        // Only forwarded events update the duplicate state.
                                        last_received_cut = e.CutId;
                                        last_received_time = DateTime.Now;
                                        NPServer.HandleSS32Event(e);
                                    }
                                    // End of the duplicate data check
                                }
                                else
                                {
                                    Logging.Info("SS32 Event did not parse. Discarding.");
                                }

                            }
                            eventdata = "";
                        }
                    }


                }
            }
            catch (Exception e)
            {
                // Any exception, including one thrown by NowPlayingEntry while parsing, ends this
                // connection; the reader then restarts below if it is still current.
                Logging.Error("Error while connecting to/reading: {0}", e.ToString());
            }
            finally
            {
                if (client != null) client.Close();
            }

            //another reader got spawned, go away
            if (guid != myguid)
            {
                // A newer reader owns guid and its own restarts, so this thread just ends.
                Logging.Info("Another reader is working, not spawning another"); 
                return;
            }
            // After the pause a new thread takes over, and this one finishes.
            Thread.Sleep(2000);
            begin_watching();
            //try going again
        }

        public void begin_watching()
        {
            {
                try
                {
                    Thread thread = new Thread(connect_and_read);
                    thread.Start();
                }
                catch (Exception e)
                {
                    Logging.Error("Error starting Now Playing watching thread: {0}", e.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Parses one event line such as CutID=123 Type=MUS ArtistName=Ann SongTitle=Song
    /// Duration=3:00. The substring lengths assume this keyword order, with Duration last.
    /// </summary>
    public class NowPlayingEntry
    {
        /// <summary>
        /// Each value runs from just after its keyword and = up to the next keyword and is then
        /// trimmed, so the example gives 123, MUS, Ann, Song and 3:00. Keywords in another order
        /// produce a negative length, and Substring throws; the constructor does not catch that.
        /// </summary>
        public NowPlayingEntry(string eventString)
        {
            //Opening value checks to see if all of the following values are available for parsing, if not the following sequence will be killed      
            if (!(eventString.Contains("ArtistName") && eventString.Contains("CutID") && eventString.Contains("Duration") && eventString.Contains("SongTitle") && eventString.Contains("Type")))
            {
                // Returning here leaves every property null, so isValid is false.
                EchoLogging.Logging.Info("The event data is insufficient: {0}", eventString);
                return;
            }
            eventString = eventString.Trim();
            int artistIndex = eventString.IndexOf("ArtistName");
            int cutIdIndex = eventString.IndexOf("CutID");
            int durationIndex = eventString.IndexOf("Duration");
            int songTitleIndex = eventString.IndexOf("SongTitle");
            int typeIndex = eventString.IndexOf("Type");

            // Each length subtracts the next keyword's length plus one, which equals this
            // keyword's length with its =: SongTitle= is 10, plus 1 is 11, the length of
            // ArtistName=.
            ArtistName = eventString.Substring(artistIndex + "ArtistName=".Length, (songTitleIndex - (artistIndex + "SongTitle=".Length) - 1)).Trim();
            // CutId= has the same length as CutID=, so the offset still lands after the =.
            CutId = eventString.Substring(cutIdIndex + "CutId=".Length, (typeIndex - (cutIdIndex + "Type=".Length)) - 1).Trim();
            // Duration has no following keyword, so it takes everything to the end of the line.
            Duration = eventString.Substring(durationIndex + "Duration=".Length).Trim();
            SongTitle = eventString.Substring(songTitleIndex + "SongTitle=".Length, (durationIndex - (songTitleIndex + "Duration=".Length)) - 1).Trim();
            // Type subtracts the length of Type= itself, so no extra minus one is needed.
            Type = eventString.Substring(typeIndex + "Type=".Length, (artistIndex - (typeIndex + "Type=".Length))).Trim();
        }


        public string ArtistName { get; set; }

        public string CutId { get; set; }

        public string Duration { get; set; }

        public string SongTitle { get; set; }

        public string Type { get; set; }
        /// <summary>
        /// Copies the parsed fields into an SS32Event, with CatId always empty, and logs the
        /// result.
        /// </summary>
        public SS32Event getSS32Event()
        {
            var e = new SS32Event();

            try
            {
                e.Artist = ArtistName;
                e.CutId = CutId;
                e.CatId = string.Empty;
                e.Len = Duration;
                e.Title = SongTitle;
                e.Type = Type;

            }
            catch (Exception ex)
            {
                EchoLogging.Logging.Info("Error parsing SS32 event: {0}", ex.ToString());
            }

            EchoLogging.Logging.Info("SS32 event extraction complete!");
            EchoLogging.Logging.Info("SS32 event: {0} - {1} - {2} - {3} - {4} - {5}.", e.Artist, e.CutId, e.CatId, e.Len, e.Title, e.Type);
            return e;
        }

        public bool isValid()
        {
            // The cut id is the only field checked; an empty or null CutId means the line did not
            // parse.
            return !string.IsNullOrEmpty(this.CutId);
        }
    }
}
