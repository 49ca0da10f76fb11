using System;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using EchoLogging;

using NLog;
using System.Text.RegularExpressions;

namespace Echo.SPS
{
	/// <summary>
	/// Accepts connections from SPS. Each line received is one now playing entry, made of
	/// separator-delimited fields.
	/// </summary>
	class NowPlaying
	{
		static TcpListener tcpListener;
		static Thread listenThread;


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

		public static void stop()
		{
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
					// blocks until a client has connected to the server
					TcpClient client = tcpListener.AcceptTcpClient();

					//create a thread to handle communication 
					// with connected client
					Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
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
				StreamReader reader = new StreamReader(tcpClient.GetStream());

				while (!reader.EndOfStream) // can't use connected since SPS closes the connection as soon as it is done sending data. VERY annoying I think it should stay connected.
				{
					string line = reader.ReadLine();

					NLog.LogManager.GetCurrentClassLogger().Debug("Now Playing string from SPS:\n{0}", line);

					// Rebuilt for every line because the loop below overwrites the names with
					// patterns.
					String[] fields = new string[] {
						"artist",
						"title",
						"category",
						"cut",
						"length"
					};

					for (int i = 0; i < fields.Length; i++)
					{
						// For separator "|" this builds
						// (?<artist>.*?)\|(?<title>.*?)\|(?<category>.*?)\|(?<cut>.*?)\|(?<length>.*).
						// Length is greedy and takes any extra fields, and a line that does not
						// match leaves every group empty.
						fields[i] = "(?<" + fields[i] + ">.*" + (i == fields.Length - 1 ? "" : "?") + ")";
					}

					Match match =  Regex.Match(line, String.Join(Regex.Escape(Program.mainStation.nowplaying.separator), fields));

					NowPlayingEntry np = new NowPlayingEntry();

					np.Artist = match.Groups["artist"].Value.Trim();
					np.Title = match.Groups["title"].Value.Trim();
					np.Cut = match.Groups["cut"].Value.Trim();
					np.Cat = match.Groups["category"].Value.Trim().ToLower();
					// this is terribie! the problem is SPS will tell us that a live cart is a live cart, even if you play it on an RENRONOR desk
					// WHICH is totally unlike how RCS does it, who puts LDRs in their own category. idiots. anyway, we need to find it out ourselves
					// this is a skullduggery hack but i dont know how else i can change the desk if it is a "live" cart.
					if (np.Cat == "live" || np.Cat == "imaging" || np.Cat == "break note" || np.Cat == "breaknote") continue;

					// Category is already lowercase while the cut is not, so only lowercase cut
					// prefixes can match. For example, cut 0412 with category 04, "04 songs" or
					// "music 04" becomes RENRONOR.
					if (np.Cut.Length >= 4)
					{
						String cartId = np.Cut.Substring(0, 2);
						if (np.Cat == cartId || np.Cat == cartId + " songs" || np.Cat == "music " + cartId)
						{
							// Set after lowercasing, so the marker keeps its capitals.
							np.Cat = "RENRONOR";
						}
					}

					np.Length = match.Groups["length"].Value.Trim();

					// isSong is always true, so every line not skipped above is sent.
					if (np.isSong())
					{
						Echo.NPServer.HandleSS32Event(np.getSS32Event());
					}

				}
			}
			catch (Exception e)
			{
				Logging.Error("Error receiving now playing data from SPS: {0}", e.ToString());
			}
			if (tcpClient != null) tcpClient.Close();
		}
	}

	public class NowPlayingEntry
	{
		public String Artist = "";
		public String Title = "";
		public String Cat = "";
		public String Cut = "";
		public String Length = "";

		public bool isSong()
		{
			return true;
		}

		public SS32Event getSS32Event()
		{
			SS32Event evt = new SS32Event();
			evt.Artist = this.Artist;
			evt.Title = this.Title;
			evt.CutId = this.Cut;
			evt.CatId = this.Cat;
			evt.Len = this.Length;
			evt.Type = "SONG";

			return evt;
		}
	}
}
