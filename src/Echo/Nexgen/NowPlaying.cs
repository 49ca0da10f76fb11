/*
 * Listens for TCP connections from Nexgen and handles each client on its own thread. Incoming
 * characters accumulate until the buffer ends with "</audio>" (case-insensitive); the buffer is
 * then deserialized into NowPlayingEntry. Songs, and titles recognised as RENRONOR commands, are
 * sent to Echo.NPServer.HandleSS32Event, and commands are tagged with Cat "RENRONOR". The listener
 * and its accept thread are static, and stop shuts both down.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using EchoLogging;

using System.Xml;
using System.Net;

namespace Echo.Nexgen
{
	class NowPlaying
	{
		/// <summary>
		/// Shared by all calls; calling NPServer again replaces the listener and thread that stop
		/// acts on.
		/// </summary>
		static TcpListener tcpListener;
		static Thread listenThread;


		/// <summary>
		/// IPAddress.Parse accepts only a literal address, so a host name in bindaddress throws
		/// here and is logged.
		/// </summary>
		public static void NPServer()
		{

			try
			{

				tcpListener = new TcpListener(IPAddress.Parse(Program.mainStation.nowplaying.bindaddress), Program.mainStation.nowplaying.port);
				listenThread = new Thread(new ThreadStart(ListenForClients));
				listenThread.Start();
				Logging.Info("Listening on port {0} for now playing data", Program.mainStation.nowplaying.port);
			}
			catch (Exception e)
			{
				Logging.Error("Couldn't listen for now playing data on port {0}:\n{1}", Program.mainStation.nowplaying.port, e.ToString());
			}
		}

		public static void NPServer(String host, Int32 port)
		{

			try
			{
				tcpListener = new TcpListener(IPAddress.Parse(host), port);
				listenThread = new Thread(new ThreadStart(ListenForClients));
				listenThread.Start();
				Logging.Info("Listening on port {0} for now playing data from SPS", port);
			}
			catch (Exception e)
			{
				Logging.Error("Couldn't listen for now playing data from SPS on port {0}:\n{1}", port, e.ToString());
			}
		}

		/// <summary>
		/// Requires a prior successful NPServer; stopping the listener makes the blocked
		/// AcceptTcpClient throw, which ListenForClients catches and logs.
		/// </summary>
		public static void stop()
		{
			tcpListener.Stop();
			listenThread.Abort();
		}


		private static void ListenForClients()
		{
			try
			{
				// Binding happens on the accept thread, so a port already in use is reported by
				// the catch below rather than by NPServer.
				tcpListener.Start();

				while (true)
				{
					// blocks until a client has connected to the server
					TcpClient client = tcpListener.AcceptTcpClient();

					//create a thread to handle communication 
					// with connected client
					Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
					// Each connection gets its own thread, which runs until that client's stream
					// ends.
					clientThread.Start(client);
				}
			}
			catch (Exception e)
			{
				Logging.Error("Error listening for Now Playing information: {0}", e.ToString());
			}
		}

		private static void HandleClientComm(object client)
		{
			TcpClient tcpClient = null;

			try
			{
				tcpClient = (TcpClient)client;
				using (StreamReader reader = new StreamReader(tcpClient.GetStream()))
				{
					string input = "";

					while (!reader.EndOfStream) // nexgen does not close the connection as soon as it is done sending data
					{
						int character = reader.Read();
						// Skips end-of-stream (-1) and NUL characters.
						if (character <= 0) continue;
						
						input += ((Char)character).ToString();
						if (input.ToLower().EndsWith("</audio>"))
						{
							// it's all here, de-serialize it
							try
							{
								Logging.Debug("Now Playing string from Nexgen:\n{0}", input);
								XmlSerializer serializer = new XmlSerializer(typeof(NowPlayingEntry));
								using (XmlReader xmlReader = XmlReader.Create(new StringReader(input)))
								{
									// CanDeserialize checks that the root element is audio; any
									// other document is ignored, and the buffer is still cleared.
									if (serializer.CanDeserialize(xmlReader))
									{
										NowPlayingEntry np = (NowPlayingEntry)serializer.Deserialize(xmlReader);

										Logging.Info("{0} - {1}: {2}", np.Artist, np.Title, np.Cut);
										// we do not know who else sends this now playing data, so do not send it 
										//  for any other now playing entries. ya dig me?
										if (np.isSong() || np.isRENRONORCommand())
										{
											if (np.isRENRONORCommand())
											{
												np.Cat = "RENRONOR";
											}

											// Plain songs keep Cat as "", so the event carries an
											// empty category.
											Echo.NPServer.HandleSS32Event(np.getSS32Event());
										}
									}
								}
							}
							catch (Exception ex)
							{
								Logging.Error("Error parsing incoming Nexgen now playing data: {0}", ex.ToString());
								Logging.Error("XML for error: {0}", input);
							}

							// Cleared after both success and failure, so one bad document does not
							// poison the next.
							input = "";
						}
					}
				}
			}
			catch (Exception e)
			{
				Logging.Error("Error receiving now playing data from Nexgen: {0}", e.ToString());
			}
						
			try
			{
				// Closes the connection only if it is still connected; the using block above has
				// already disposed the reader and stream.
				if (tcpClient.Connected)
				{
					tcpClient.Close();
				}
			}
			catch (Exception e)
			{
				Logging.Error("Error closing Now Playing connection from Nexgen: {0}", e.ToString());
			}
			

		}

		
	}

	[XmlRoot("audio")]
	public class NowPlayingEntry
	{

		[XmlElement("type")]
		public String Type = "";

		[XmlElement("status")]
		public String Status = "";

		[XmlElement("artist")]
		public String Artist = "";

		[XmlElement("title")]
		public String Title = "";

		/// <summary>
		/// This field has no XmlElement attribute, so it stays "" unless a child element named Cat
		/// appears or it is set below for commands.
		/// </summary>
		public String Cat = ""; // no appropriate server var for this in Nexgen

		[XmlElement("number")]
		public String Cut = "";

		[XmlElement("length_in_secs")]
		public String Length = "";

		public bool isSong()
		{
			return (Type.ToLower() == "song" && Status.ToLower() == "playing");
		}

		/// <summary>
		/// Matching is on the trimmed, lowercased title; for example, "Begin Faceoff Round 2"
		/// becomes "begin faceoff round 2", which matches by prefix.
		/// </summary>
		public bool isRENRONORCommand()
		{
			String title = this.Title.Trim().ToLower();

			return (title == "upickstart" ||
					title == "end song replacement" ||
					title == "begin song replacement" ||
					title == "begin top song" ||
					title == "end top song" ||
					title.StartsWith("begin faceoff") ||
					title.StartsWith("end faceoff") ||
					title.StartsWith("begin facebook live"));
		}

		/// <summary>
		/// Len passes length_in_secs through unchanged as text.
		/// </summary>
		public SS32Event getSS32Event()
		{
			SS32Event evt = new SS32Event();
			evt.Artist = this.Artist;
			evt.Title = this.Title;
			evt.CutId = Cut;
			evt.CatId = Cat;
			evt.Len = this.Length;
			evt.Type = "SONG";


			return evt;
		}
	}
}
