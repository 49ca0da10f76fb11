/*
 * Polls a configured now playing XML file and forwards new song entries to NPServer as SS32Event
 * objects. setupChecker runs on its own thread and checks the file's write time every half second.
 * A newer write time triggers handleNewFile, which reads the PlayList and hands it to a fresh
 * thread. That thread keeps only entries in the configured categories and passes each one to
 * HandleWAFLEvent, which filters by timestamp, repeated cut and first pass before converting.
 */
using System;
using System.IO;
using System.Data.SQLite;
using System.Threading;
using System.Xml.Serialization;
using System.Xml;
using System.Globalization;

namespace Echo
{
	internal class WAFL
	{
		public static DateTime lastTimestamp;
		public static bool readOnce = false;
		public static string lastCutId = "";
		private static DateTime lastEventTimestamp;

		public static void handleNewFile(String path)
		{
			// Retries every 100 ms after an exception. It logs once per ten attempts and gives up
			// after 300 attempts, which is about 30 seconds.
			int attempts = 1;
			while (true)
			{
				try
				{
					if (!File.Exists(path))
					{
						EchoLogging.Logging.Warn("Handle new NP file called, but file is gone");
						break;
					}
					using (StreamReader sr = new StreamReader(path))
					{
						XmlSerializer serializer = new XmlSerializer(typeof(PlayList));
						using (XmlReader reader = XmlReader.Create(sr))
						{
							if (serializer.CanDeserialize(reader))
							{
								PlayList np = (PlayList)serializer.Deserialize(reader);
								reader.Close();
								sr.Close();
								HandleWAFLEvents(np);
							}
							// Leaves the loop whether or not the content matched PlayList, so only
							// an exception causes a retry.
							break;
						}
					}
				}
				catch (Exception e)
				{
					EchoLogging.Logging.Error("Error handling Now Playing file: {0}", e.ToString());
				}
				Thread.Sleep(100);
				if (attempts % 10 == 0)
					EchoLogging.Logging.Info("Waited {0} seconds to read file..", attempts / 10);
				attempts++;
				if (attempts >= 30 * 10)
				{
					EchoLogging.Logging.Warn("Waited too long to read Now Playing file");
					break;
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
				EchoLogging.Logging.Error("Error starting Now Playing XML checker: {0}", e.ToString());
			}
		}

		private static void setupChecker()
		{
			try
			{
				EchoLogging.Logging.Info("Watching {0} for Now Playing xml files", Program.mainStation.wafl.np_file);
			}
			catch (Exception)
			{
			}
			while (true)
			{
				try
				{
					String np_file_pattern = Program.mainStation.wafl.np_file;

					if (File.Exists(np_file_pattern))
					{
						FileInfo info = new FileInfo(np_file_pattern);
						DateTime lastWriteTime = info.LastWriteTime;

						// lastTimestamp starts at DateTime.MinValue, so a file that already exists
						// at startup is read on the first pass.
						if (lastTimestamp.CompareTo(lastWriteTime) < 0)
						{
							handleNewFile(np_file_pattern);
							lastTimestamp = lastWriteTime;
						}
					}
				}
				catch (Exception e)
				{
					EchoLogging.Logging.Error("Error while trying to check Now Playing XML: {0}", e.ToString());
					Thread.Sleep(2000);
					continue;
				}
				Thread.Sleep(500);
				// This is set after the first poll. Entries seen before then only seed
				// lastEventTimestamp and lastCutId in HandleWAFLEvent and are not forwarded.
				readOnce = true;
			}
		}

		private static void HandleWAFLEventsThread(object obj)
		{
			try
			{
				PlayList np = (PlayList)obj;
				// Entries later in the file are handled first. Combined with the strictly-newer
				// timestamp check, any entry not newer than one already handled is skipped.
				for (int i = np.Items.Length - 1; i >= 0; i--)
				{
					PlayListEntry data = np.Items[i];
					if (isSong(data))
					{
						HandleWAFLEvent(data);
					}
				}
			}
			catch (Exception e)
			{
				EchoLogging.Logging.Error("Error while trying to handle Now Playing events: {0}", e.ToString());
			}
		}

		private static void HandleWAFLEvents(PlayList np)
		{
			try
			{
				Thread thread = new Thread(new ParameterizedThreadStart(HandleWAFLEventsThread));
				thread.Start(np);
			}
			catch (Exception e)
			{
				EchoLogging.Logging.Error("Error while starting thread to handle Now Playing events: {0}", e.ToString());
			}
		}

		private static void HandleWAFLEvent(PlayListEntry np)
		{
			try
			{
				String format = "MMM dd HH:mm:ss yyyy";
				DateTime entry_timestamp;

				String timestamp = np.StartTime;

				// The first space-separated token is dropped before parsing, so a value shaped
				// like "Day MMM dd HH:mm:ss yyyy" matches the format. A value with no space is
				// parsed whole, and one that fails to parse is ignored.
				string[] parts = timestamp.Split(new char[] { ' ' }, 2);
				if (parts.Length == 2)
				{
					timestamp = parts[1];
				}

				if (!DateTime.TryParseExact(timestamp, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out entry_timestamp))
					return;
				
				// Only strictly newer entries pass, so an equal timestamp counts as already
				// handled.
				if (lastEventTimestamp.CompareTo(entry_timestamp) >= 0)
				{
					return;
				}
				lastEventTimestamp = entry_timestamp;

				// ignore if it's the song that's currently playing
				if(lastCutId != null && lastCutId != "" && np.FullCut != "" && np.FullCut == lastCutId)
				{
					return;
				}
				lastCutId = np.FullCut;

				// ignore if this is the first time through
				if (!readOnce)
				{
					return;
				}

				EchoLogging.Logging.Info("Got Now Playing data from XML file: {0} : {1} - {2}", np.FullCut, np.Artist, np.Title);
				SS32Event ss32 = convertWAFLEvent(np);
				if (ss32 != null)
				{
					NPServer.HandleSS32Event(ss32);
				}
			}
			catch (Exception e)
			{
				EchoLogging.Logging.Error("Error while trying to handle Now Playing event: {0}", e.ToString());
			}
		}

		private static bool isSong(PlayListEntry data)
		{
			String[] categories = Program.mainStation.wafl.getCategories();
			// Normalises the entry's category in place, so the trimmed lowercase value is also
			// what convertWAFLEvent sends as CatId.
			data.Category = data.Category.Trim().ToLower();
			foreach (String cat in categories)
			{
				if (data.Category == cat)
				{
					return true;
				}
			}
			return false;
		}

		private static SS32Event convertWAFLEvent(PlayListEntry np)
		{
			SS32Event ss32event = new SS32Event();
			ss32event.Artist = np.Artist;
			ss32event.Title = np.Title;
			ss32event.Type = "SONG";
			ss32event.CatId = np.Category;
			ss32event.CutId = np.Id;
			// The duration is divided by 1000 and rounded to even, so 215400 gives 215, 214500
			// gives 214 and 215500 gives 216. A non-numeric duration throws here, and
			// HandleWAFLEvent's catch drops the entry.
			ss32event.Len = Math.Round(int.Parse(np.Duration) / 1000.0, 0).ToString();
			return ss32event;
		}
	}
}
