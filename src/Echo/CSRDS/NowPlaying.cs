/*
 * Accepts TCP connections that carry now playing XML and turns each complete document into an
 * event for Echo.NPServer. NPServer builds the listener and starts ListenForClients on its own
 * thread. That thread binds the listener and then starts a HandleClientComm thread for every
 * accepted client. The listener and its thread are kept in static fields that each NPServer call
 * overwrites, so stop acts on the most recent one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using EchoLogging;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Echo.CSRDS
{
	class NowPlaying
	{
		static TcpListener tcpListener;
		static Thread listenThread;
		
		public static void NPServer()
		{
			try
			{
				// Only the address parse and the listener construction can fail here. Binding
				// happens later in ListenForClients, so a port that is already in use is logged
				// there rather than by this catch.
				tcpListener = new TcpListener(System.Net.IPAddress.Parse(Program.mainStation.nowplaying.bindaddress), Program.mainStation.nowplaying.port);
				listenThread = new Thread(new ThreadStart(ListenForClients));
				listenThread.Start();
				Logging.Info("Listening on port {0} for now playing data", Program.mainStation.nowplaying.port);
			}
			catch (Exception e)
			{
				Logging.Error("Couldn't listen for now playing data on port {0}:\n{1}", Program.mainStation.nowplaying.port, e.ToString());
			}
		}

		public static void NPServer(string host, int port)
		{
			try
			{
				tcpListener = new TcpListener(System.Net.IPAddress.Parse(host), port);
				listenThread = new Thread(new ThreadStart(ListenForClients));
				listenThread.Start();
				Logging.Info("Listening on port {0} for now playing data", port);
			}
			catch (Exception e)
			{
				Logging.Error("Couldn't listen for now playing data on port {0}:\n{1}", port, e.ToString());
			}
		}
		
		public static void stop()
		{
			// Stopping the listener makes the blocked AcceptTcpClient throw, which ends the accept
			// loop through its catch.
			tcpListener.Stop();
			listenThread.Abort();
		}
		
		private static void ListenForClients()
		{
			try
			{
				tcpListener.Start();
				while (true)
				{
					TcpClient client = tcpListener.AcceptTcpClient();
					Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
					clientThread.Start(client);
				}
			}
			catch (Exception e)
			{
				Logging.Info("Error listening for Now Playing information: {0}", e.ToString());
			}
		}

		private static void HandleClientComm(object client)
		{
			TcpClient tcpClient = null;
			try
			{
				tcpClient = (TcpClient)client;
				using (StreamReader sr = new StreamReader(tcpClient.GetStream()))
				{
					String xmlString = "";
					while (!sr.EndOfStream)
					{
						int datum = sr.Read();
						// Read returns -1 at end of stream, and this test also drops NUL
						// characters.
						if (datum > 0)
						{
							xmlString += (Char)datum;
							// One connection may carry several documents in a row. Each one is cut
							// off at a closing Playing tag matched in any letter case, and the
							// buffer is cleared afterwards even when parsing failed.
							if (xmlString.ToLower().EndsWith("</playing>"))
							{
								try
								{
									XmlSerializer serializer = new XmlSerializer(typeof(NowPlayingEntry));
									using (XmlReader xmlReader = XmlReader.Create(new StringReader(xmlString)))
									{
										// CanDeserialize checks the root element name Playing
										// exactly, so a document closed with other casing is
										// logged here and discarded.
										if (serializer.CanDeserialize(xmlReader))
										{
											NowPlayingEntry np = (NowPlayingEntry)serializer.Deserialize(xmlReader);
											Echo.NPServer.HandleSS32Event(np.getSS32Event());
										}
										else
										{
											Logging.Info("XML wasn't able to be deserialized.");
										}
									}

								}
								catch (Exception e)
								{
									Logging.Info("Error parsing incoming CSRDS now playing data: {0}", e.ToString());
								}
								xmlString = "";
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logging.Info("Error receiving now playing data from CSRDS: {0}", e.ToString());
			}
			try
			{
				if (tcpClient.Connected)
					tcpClient.Close();
			}
			catch (Exception e)
			{
				Logging.Info("Error closing Now Playing connection from CSRDS: {0}", e.ToString());
			}
		}
	}
}
