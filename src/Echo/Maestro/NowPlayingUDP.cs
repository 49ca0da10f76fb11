/*
 * Listens for UDP datagrams carrying now-playing XML from Maestro, deserializes each datagram into
 * an entry and forwards songs that are not repeats to NPServer.HandleSS32Event. connect_and_read
 * binds the static client and loops on Receive. Every way out of that loop, including the
 * recycling timer closing the client, ends with a two-second pause and begin_watching starting a
 * fresh thread. The same cut arriving again within five seconds is dropped, using static fields.
 */
using Echo;
using EchoLogging;
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.IO;

namespace Echo.Maestro
{
    class NowPlayingUDP
    {
        public static string guid = "";
        public static DateTime last_reader_started;

        /// <summary>
        /// Cut id of the last forwarded event; suppressed repeats leave it unchanged.
        /// </summary>
        public static string last_received_cut = "";

        /// <summary>
        /// Time of the last forwarded event; a suppressed repeat does not refresh it.
        /// </summary>
        public static DateTime last_received_time;

        /// <summary>
        /// Shared by the listening thread and the timer callback; the timer closes whichever client
        /// is current.
        /// </summary>
        static UdpClient client;

        public NowPlayingUDP()
        {
            Logging.Info("Configuring for UDP."); 
        }
        /// <summary>
        /// The timer is never stopped or kept; every tick closes the running reader's socket, and that
        /// reader then starts the next one.
        /// </summary>
        public void start_recycling(int seconds)
        {
            //start recycling timer
            System.Timers.Timer timer = new System.Timers.Timer(seconds * 1000);
            timer.Elapsed += recycling_event;
            timer.Start();
        }
        //when the timer expires
        public void recycling_event(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Closing from the timer thread makes the blocked Receive throw; the inner catch
            // prints the exception, and because Client is now null the loop ends.
            if (client != null) client.Close();
        }
        //check if this is a duplicate, and has been for less than 5 second
        public bool is_duplicate_data(string cut)
        {
            if (cut != last_received_cut) return false;

            // Same five-second window: a repeat at 3 seconds is dropped, and a repeat at 7 seconds
            // is sent.
            if (DateTime.Now.Subtract(last_received_time).TotalSeconds < 5) return true;
            return false;
        }
        public bool is_connected(UdpClient client)
        {
            return is_connected(client.Client);
        }

        public bool is_connected(Socket socket)
        {
            try
            {

                // Readable with zero bytes available is treated as closed; a SocketException also
                // counts as disconnected.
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
        
            try
            {
                Logging.Info("Listening on {0}:{1} for now playing data", Program.mainStation.nowplaying.bindaddress, Program.mainStation.nowplaying.port);
                // Bound to the configured address and port, where Maestro sends its datagrams from
                // any port. Close sets Client to null, which ends the loop; is_connected also ends it.
                client = new UdpClient(new IPEndPoint(IPAddress.Parse(Program.mainStation.nowplaying.bindaddress), Program.mainStation.nowplaying.port));
                Logging.Info("Waiting for data from Maestro.");
                last_reader_started = DateTime.Now;
                while (client.Client != null)
                {
                    //see if we lost connection
                    if (!is_connected(client))
                    {
                        Logging.Info("Lost connection to Maestro server");
                        break;
                    }

                    // Receive overwrites this with the sender's endpoint, so the loopback port
                    // 9000 starting value does not filter senders.
                    IPEndPoint remoteEP = new IPEndPoint(IPAddress.Loopback, 9000);
                    try
                    {
                        // Blocks until a datagram arrives; each datagram is handled as one whole
                        // message.
                        byte[] receiveBytes = client.Receive(ref remoteEP);
                        string returnData = Encoding.UTF8.GetString(receiveBytes);
                        // The greeting text is removed so that only the XML reaches the
                        // deserializer.
                        if (returnData.Contains("Welcome to Maestro NowPlaying stream"))
                        {
                            returnData = returnData.Replace("Welcome to Maestro NowPlaying stream", String.Empty);
                        }
                        returnData = returnData.Trim();
                        Logging.Info("This is the message you received " + returnData);
                        {
                            // Null when deserialization fails; that failure has already been
                            // logged along with the raw text.
                            NowPlayingEntry entry = get_from_xml(returnData);
                            if (entry != null)
                            {

                                {
                                    // Entries that are not valid songs are dropped without
                                    // logging.
                                    if (entry.is_valid_song())
                                    {
                                        SS32Event e = entry.get_ss32event();

                                        if (e != null)
                                        {
                                            //  Beginning of the duplicate data check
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
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors on one datagram go to the console, and the loop keeps listening.
                        Console.WriteLine(e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when binding fails, for example when IPAddress.Parse throws
                // FormatException on text that is not an IP address; the restart below then
                // retries.
                Logging.Error("Error while connecting to/reading from Maestro: {0}", e.ToString());
            }
            finally
            {
                if (client != null) client.Close();
            }
            // The 2 second pause keeps a failing bind from restarting in a tight loop.
            System.Threading.Thread.Sleep(2000);
            begin_watching();
            //try going again
        }

        public void begin_watching()
        {

            try
            {
                // Each restart runs on a new thread, and the previous thread ends after
                // begin_watching returns.
                System.Threading.Thread thread = new System.Threading.Thread(connect_and_read);
                thread.Start();
            }
            catch (Exception e)
            {
                Logging.Error("Error starting Now Playing watching thread: {0}", e.ToString());
            }
        }

        public NowPlayingEntry get_from_xml(string xml)
        {
            try
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(NowPlayingEntry));
                XmlReaderSettings settings = new XmlReaderSettings();
                // A DOCTYPE makes the reader throw, and with no resolver no external resources are
                // loaded; any failure lands in the catch and returns null.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                return (NowPlayingEntry) serializer.Deserialize(XmlReader.Create(new System.IO.StringReader(xml), settings));
            }
            catch (Exception e)
            {
                Logging.Error("Error de-serializing Now Playing XML: {0}", e.ToString());
                Logging.Error(xml);
            }
            return null;
        }
    }
}
