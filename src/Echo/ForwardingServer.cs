/*
 * Accepts TCP subscribers for now-playing data on a background thread and pushes text records to
 * every connected one. The constructor reads the bind address and port from Program.mainStation,
 * starts the accept thread and publishes itself in the static Server field, which
 * ForwardingServerClient.disconnect uses to unregister. Each accepted socket is wrapped in a
 * ForwardingServerClient and added to the clients list, and every access to that list locks it.
 * get_message_from_song and make_length build fixed-width song records, while broadcast queues any
 * string onto each client's sending task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using EchoLogging;

namespace Echo
{
    public class ForwardingServer
    {
        /// <summary>
        /// Set only after the accept thread has started, so a failed constructor leaves it at its
        /// previous value, which is null at first.
        /// </summary>
        public static ForwardingServer Server = null;
        TcpListener tcpListener;
        Thread listenThread;

        /// <summary>
        /// Holds connected subscribers from accept until disconnect; every read or change of it
        /// happens under lock(clients).
        /// </summary>
        private List<ForwardingServerClient> clients = new List<ForwardingServerClient>();

        /// <summary>
        /// Forces str to exactly length characters so each record field keeps its column: "Abc" at
        /// 5 becomes "Abc  " and "Abcdefg" at 3 becomes "Abc". A zero or negative length returns an
        /// empty string.
        /// </summary>
        public static string make_length(string str, int length)
        {
            if (length <= 0)
            {
                return "";
            }
            try
            {
                if (str.Length > length)
                {
                    str = str.Substring(0, length);
                }
                else if (str.Length < length)
                {
                    str = str.PadRight(length, ' ');
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error preparing string '{0}'/{1} for forwarding: {2}", str, length, ex.ToString());
                // Reached when str is null, because str.Length throws; the field becomes length
                // spaces so the record keeps its width.
                return "".PadRight(length, ' ');
            }
            return str;
        }

        /// <summary>
        /// Field widths are 3, 4, the literal "SONG", 43, 34, 34, 2, 1 and 5, which gives 130
        /// characters, plus CR and NUL for 132 in all. A null song makes the first field access
        /// throw, and the result is then an empty string instead of a record.
        /// </summary>
        public static string get_message_from_song(SS32Event song)
        {
            try
            {
                StringBuilder record = new StringBuilder();
                record.Append(make_length(song.CatId, 3));
                record.Append(make_length(song.CutId, 4));
                record.Append("SONG");
                record.Append(make_length(song.Title, 43));
                record.Append(make_length(song.Artist, 34));
                // The three blank fields keep later columns fixed, so Len always starts at
                // zero-based character 125.
                record.Append(make_length("", 34));
                record.Append(make_length("", 2));
                record.Append(make_length("", 1));
                record.Append(make_length(song.Len, 5));
                record.Append('\r');
                record.Append('\0');
                return record.ToString();
            }
            catch (Exception ex)
            {
                Logging.Error("Couldn't pack song into message to forward: {0}", ex.ToString());
            }
            return "";
        }

        public ForwardingServer()
        {
            try
            {
                StationConfigNowPlayingForwarding settings = Program.mainStation.nowplaying.forwarding;
                // The listener is created here but started inside ListenForClients on the new
                // thread; a bad bindaddress makes IPAddress.Parse throw before any thread exists.
                tcpListener = new TcpListener(IPAddress.Parse(settings.bindaddress), settings.port);
                listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.Start();
                Server = this;
                Logging.Info("Listening on port {0} to forward NP data", settings.port);
            }
            catch (Exception ex)
            {
                Logging.Error("Couldn't listen on port {0} to forward NP data:\n{1}", Program.mainStation.nowplaying.port, ex.Message);
            }
        }

        public void stop()
        {
            try
            {
                listenThread.Abort();
                // Releases the port and the connected clients, so the next server can listen again.
                tcpListener.Stop();
                // Monitor locks are re-entrant, so each disconnect calling back into remove_client
                // on this thread does not deadlock, and iterating the FindAll copy lets those
                // removals shrink the list during the loop.
                lock (clients) clients.FindAll((client) => true).ForEach((client) => client.disconnect());
            }
            catch (Exception ex)
            {
                Logging.Error("Couldn't abort forwarding server thread: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Runs on listenThread. A failure in Start ends the thread through the outer catch, while
        /// a failure on one accept is logged and the loop waits for the next connection.
        /// </summary>
        private void ListenForClients()
        {
            try
            {
                tcpListener.Start();
                while (true)
                {
                    try
                    {
                        TcpClient client = tcpListener.AcceptTcpClient();

                        // Each connection gets its own short-lived thread that only wraps and
                        // registers it, so the accept loop returns to AcceptTcpClient at once.
                        Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClient));
                        clientThread.Start(client);
                        Logging.Info("Client connected to NP Forwarder");
                    }
                    catch (Exception ex)
                    {
                        Logging.Error("Error accepting NP Forwarder client connection: {0}", ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error listening for Now Playing information: {0}", ex.ToString());
            }
        }


        private void HandleClient(object client)
        {
            TcpClient tcpClient = null;
            try
            {
                tcpClient = (TcpClient)client;
                ForwardingServerClient serverClient = new ForwardingServerClient(tcpClient);
                add_client(serverClient);
            }
            catch (Exception)
            {
            }
        }

        public class BroadcastMessage
        {
            public BroadcastMessage(ForwardingServerClient client, string message)
            {
                this.client = client;
                this.message = message;
            }
            public ForwardingServerClient client;
            public string message;
        }

        public void broadcast(string message)
        {
            try
            {
                // FindAll copies the list, under the lock add_client and remove_client take, so
                // clients removed during sending do not disturb the iteration; each client's sends
                // run on the thread pool one after another, in order, so one slow client does not
                // delay the rest.
                lock (clients) clients.FindAll((client) => true).ForEach((client) =>
                {
                    try
                    {
                        // ContinueWith runs whether the previous send finished or faulted, so one
                        // failed send does not stall the chain. The swap of sending happens under
                        // lock(clients), so two broadcasts cannot race on the same field.
                        client.sending = client.sending.ContinueWith((t, o) =>
                        {
                            try
                            {
                                BroadcastMessage msg = (BroadcastMessage)o;
                                msg.client.send(msg.message);
                            }
                            catch (Exception ex)
                            {
                                // send handles its own write errors by disconnecting, so this
                                // catch only sees failures outside that handling.
                                Logging.Error("Error sending single client message during broadcast: {0}", ex.ToString());
                            }
                        }, new BroadcastMessage(client, message), TaskScheduler.Default);
                    }
                    catch (Exception) { }
                });
            }
            catch (Exception ex)
            {
                Logging.Error("Error broadcasting NP Forwarding message: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Removes the first entry whose guid equals client.guid, and a missing match leaves the
        /// list unchanged. An entry with a null guid throws in Equals, and the inner catch counts
        /// it as no match.
        /// </summary>
        public void remove_client(ForwardingServerClient client)
        {
            try
            {
                lock (clients)
                {
                    int index = clients.FindIndex((c) =>
                    {
                        try
                        {
                            return c.guid.Equals(client.guid);
                        }
                        catch (Exception) { }
                        return false;
                    });
                    if (index >= 0)
                    {
                        clients.RemoveAt(index);
                    }
                }
            }
            catch (Exception) { }
        }

        public void add_client(ForwardingServerClient client)
        {
            try
            {
                lock (clients) clients.Add(client);
            }
            catch (Exception) { }
        }
    }
}
