/*
 * Wraps one accepted TCP connection with a StreamWriter, a random guid that
 * ForwardingServer.remove_client matches on, and a task chain that orders queued sends. A failed
 * write in send calls disconnect, which closes the socket and drops this client from
 * ForwardingServer.Server's list.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading.Tasks;
using EchoLogging;

namespace Echo
{
    public class ForwardingServerClient
    {
        public TcpClient client;
        public StreamWriter writer;
        public string guid;
        // The last queued send; the next send runs after it.
        public Task sending = Task.CompletedTask;

        /// <summary>
        /// If GetStream throws, the error is logged and writer and guid stay null.
        /// </summary>
        public ForwardingServerClient(TcpClient client)
        {
            try
            {
                this.client = client;
                this.writer = new StreamWriter(client.GetStream());
                guid = Guid.NewGuid().ToString();
            }
            catch (Exception ex)
            {
                Logging.Error("Problem setting up new NP Forwarder connection: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// The two try blocks are separate so the client is still removed from the list even when
        /// closing the socket throws.
        /// </summary>
        public void disconnect()
        {
            try
            {
                client.Client.Disconnect(false);
                client.Client.Close();
                client.Close();
            }
            catch (Exception) { }
            try
            {
                ForwardingServer.Server.remove_client(this);
            }
            catch (Exception) { }
        }

        public void send(string message)
        {
            try
            {
                // Broadcast sends from thread-pool threads; one record at a time keeps each whole.
                lock (writer) { writer.Write(message); writer.Flush(); }
            }
            catch (Exception)
            {
                disconnect();
            }
        }
    }
}
