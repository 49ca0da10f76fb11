/*
 * Keeps a TCP client connection to the configured Maestro host and port, reads it one character at
 * a time, and forwards each valid, non-duplicate now-playing song to
 * Echo.NPServer.HandleSS32Event. Each reader runs connect_and_read on its own thread, started by
 * begin_watching, and start_recycling makes the timer start another reader every interval. Readers
 * coordinate through the static guid and last_reader_started: a new reader writes its own guid,
 * and an older reader exits once the newest one has been connected for recycle_overlap_seconds.
 * When a reader ends, it reconnects after 2 seconds only if its guid is still the current one.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Echo.Maestro
{
	class NowPlaying
	{
		/// <summary>
		/// Guid of the most recently started reader; each reader compares its own guid against this
		/// to learn whether it has been superseded.
		/// </summary>
		public static string guid = "";
		/// <summary>
		/// Connection time of the newest reader, shared by all reader threads; need_to_exit
		/// measures the overlap window from here.
		/// </summary>
		public static DateTime last_reader_started;
		/// <summary>
		/// Cut and time of the last forwarded event, shared across readers so a replacement reader
		/// does not resend what the old one just sent.
		/// </summary>
		public static string last_received_cut = "";
		public static DateTime last_received_time;

		public NowPlaying()
		{
			EchoLogging.Logging.Info("Configuring for TCP.");
		}

		/// <summary>
		/// The timer repeats every interval rather than firing once, so each tick adds a reader;
		/// for example, 600 seconds becomes a 600000 ms interval.
		/// </summary>
		public void start_recycling(int seconds)
		{
			System.Timers.Timer timer = new System.Timers.Timer(seconds * 1000);
			timer.Elapsed += recycling_event;
			timer.Start();
		}

		public void recycling_event(Object sender, System.Timers.ElapsedEventArgs e)
		{
			begin_watching();
		}

		/// <summary>
		/// A cut counts as a duplicate only within 5 seconds: "X" at 12:00:00 then "X" at 12:00:03
		/// is suppressed, but "X" again at 12:00:06 is forwarded.
		/// </summary>
		public bool is_duplicate_data(string cut)
		{
			if (cut != last_received_cut) return false;
			return (DateTime.Now.Subtract(last_received_time).TotalSeconds < 5);
		}

		/// <summary>
		/// While the newest reader is still connecting, last_reader_started is DateTime.MaxValue,
		/// so the elapsed time is negative and older readers keep running; with an overlap of 10,
		/// an old reader exits about 10 s after the new one connects.
		/// </summary>
		public bool need_to_exit(string guid)
		{
			if (guid == "") return false; //we're the first

			if (guid == NowPlaying.guid) return false; //I'm the current one

			return (DateTime.Now.Subtract(last_reader_started).TotalSeconds >= Program.mainStation.nowplaying.recycle_overlap_seconds);
		}

		public bool is_connected(TcpClient client)
		{
			return this.is_connected(client.Client);
		}

		/// <summary>
		/// Poll with SelectRead is true when data is readable or the peer has closed, so readable
		/// with zero bytes available means the connection is gone.
		/// </summary>
		public bool is_connected(Socket socket)
		{
			// http://stackoverflow.com/a/2661877/822323
			try
			{
				if (socket.Poll(1, SelectMode.SelectRead) && (socket.Available == 0))
				{
					return false;
				}
				else
				{
					return true;
				}
			}
			catch (SocketException)
			{
				return false;
			}
		}

		public void connect_and_read()
		{
			String guid = System.Guid.NewGuid().ToString();
			NowPlaying.guid = guid;
			last_reader_started = DateTime.MaxValue; // an older reader stays until this one has connected
			TcpClient client = null;
			try
			{

				// The constructor connects synchronously and throws if the host is unreachable;
				// the catch below logs it, and the restart path then retries.
				client = new TcpClient(Program.mainStation.nowplaying.bindaddress, Program.mainStation.nowplaying.port);

				EchoLogging.Logging.Info("Connecting to {0}:{1} to watch for now playing data", Program.mainStation.nowplaying.bindaddress, Program.mainStation.nowplaying.port);

				EchoLogging.Logging.Info("Connected to Maestro. Waiting for data.");

				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream, Encoding.UTF8);

				String buffer = "";

				// Setting the real time here starts the overlap countdown after which older
				// readers exit.
				last_reader_started = DateTime.Now;

				while (client.Connected)
				{

					// The loop polls every 500 ms until data arrives; when it breaks for exit or
					// disconnect, the checks below decide what happens.
					while (!stream.DataAvailable && reader.Peek() <= -1)
					{
						if (need_to_exit(guid)) break;
						if (!is_connected(client)) break;
						Thread.Sleep(500);
					}


					if (!this.is_connected(client))
					{
						EchoLogging.Logging.Info("Lost connection to Maestro server");
						break;
					}

					if (need_to_exit(guid))
					{
						EchoLogging.Logging.Info("Old Maestro NP Reader exiting");
						return;
					}

					// Read returns -1 at end of stream, and both that and a NUL character are
					// skipped by the data > 0 test.
					int data = reader.Read();
					if (data > 0)
					{
						buffer = buffer + ((char)data).ToString();

						// Clearing the banner keeps it from prefixing the first XML document.
						if (buffer.EndsWith("Welcome to Maestro NowPlaying stream")) // we beat it to the punch
						{
							buffer = "";
						}

						// Queue updates are only logged when debug is on, then dropped.
						if (buffer.EndsWith("</queueUpdate>"))
						{
							if (Program.mainStation.nowplaying.debug) NLog.LogManager.GetCurrentClassLogger().Debug("Got maestro XML:\n{0}", buffer);
							buffer = "";
						}

						if (buffer.EndsWith("</nowPlaying>"))
						{
							buffer = buffer.Trim(); // who knows

							if (Program.mainStation.nowplaying.debug) NLog.LogManager.GetCurrentClassLogger().Debug("Got maestro XML:\n{0}", buffer);

							NowPlayingEntry entry = get_from_xml(buffer);

							if (entry != null && entry.is_valid_song())
							{
								SS32Event item = entry.get_ss32event();
								if (item != null)
								{
									if (is_duplicate_data(item.CutId))
									{
										EchoLogging.Logging.Info("Duplicate now playing data for cut '{0}'. Not sending a second time", item.CutId);
									}
									else
									{
										last_received_cut = item.CutId;
										last_received_time = DateTime.Now;
										Echo.NPServer.HandleSS32Event(item);
									}
								}
							}
							// The buffer is cleared whether or not the entry was valid, so the
							// next document starts fresh.
							buffer = "";
						}
					}
				}
			}
			catch (Exception e)
			{
				EchoLogging.Logging.Error("Error while connecting to/reading from Maestro: {0}", e.ToString());
			}
			finally
			{
				if (client != null) client.Close();
			}

			// Only the reader whose guid is still current restarts, so a chain of reconnects never
			// forks; a reader that returned as superseded never reaches this point.
			if (guid != NowPlaying.guid)
			{
				EchoLogging.Logging.Info("Another Maestro reader is working, not spawning another");
			}
			else
			{
				// A failing host is retried about every 2 seconds, each time on a new thread.
				Thread.Sleep(2000);
				begin_watching();
			}
		}

		public void begin_watching()
		{
			try
			{
				// All reading happens on this new thread, so the caller returns at once.
				Thread thread = new Thread(new ThreadStart(connect_and_read));
				thread.Start();
			}
			catch (Exception e)
			{
				EchoLogging.Logging.Error("Error starting Now Playing watching thread: {0}", e.ToString());
				return;
			}

		}

		/// <summary>
		/// Returns null after logging the error and the raw XML when deserialization fails.
		/// </summary>
		public NowPlayingEntry get_from_xml(string xml)
		{

			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(NowPlayingEntry));
				return (NowPlayingEntry)serializer.Deserialize(new StringReader(xml));
			}
			catch (Exception e)
			{
				EchoLogging.Logging.Error("Error de-serializing Now Playing XML: {0}", e.ToString());
				EchoLogging.Logging.Error(xml);
			}

			return null;
		}


	}
}
