/*
 * Drives the takeover queue. HandleXml reads a song list, keeps the songs whose files exist as a
 * backup queue, and copies the first eligible one into the next placeholder through SwapSong.
 * While takeover is enabled, HandleNP removes played songs from that queue, and ReadFromBackup
 * copies a queued song on demand. All state is static, so every caller shares one queue and one
 * record of the last copied placeholder.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Echo.RCSXml;

namespace Echo
{
	class Takeover
	{
		public static bool enabled = false;
		public static string last_copied_placeholder = "";
		public static XmlDocument lastXml = null;
		public static List<string[]> backup = null;

		public static void SwapSong(string category, string cut)
		{
			// Does nothing when the requested category and cut equal those in Program.last, so the
			// same song is not copied twice in a row.
			if (Program.last == null
			|| !category.Equals(Program.last.category)
			|| !cut.Equals(Program.last.cut))
			{
				EchoLogging.Logging.Info("New Takeover top song. Trying to update..");

				// attempt to get next placeholder time
				int hour;
				int seq;
				if (NPServer.lastPlaceholder != null)
				{
					hour = NPServer.lastPlaceholder._hour;
					seq = NPServer.lastPlaceholder._seq + 1;
				}
				else
				{
					hour = DateTime.Now.Hour;
					seq = 1;
				}

				// Builds a four-digit placeholder name. A last placeholder with hour 9 and
				// sequence 3 gives 09 and 04, so 0904. With no placeholder yet, the name is the
				// current hour followed by 01.
				string hourText = "" + hour;
				string seqText = "" + seq;
				hourText = hourText.PadLeft(2, '0');
				seqText = seqText.PadLeft(2, '0');
				if (!Program.mainStation.copy_placeholders_once || hourText + seqText != last_copied_placeholder)
				{
					if (Program.copyFile(category, cut, hourText + seqText))
					{
						last_copied_placeholder = hourText + seqText;
						if (!AudiovaultCC.IsCCMode())
							for (int i = 1; i <= Program.mainStation.takeoverfuturehours; i++)
							{
								// Wraps past midnight: hour 23 with one future hour gives 00, so
								// the copy goes to 0001.
								string futureHour = ((hour + i) % 24).ToString().PadLeft(2, '0');
								Program.copyFile(category, cut, futureHour + "01", true, true);
							}
					}
				}
				else
				{
					EchoLogging.Logging.Info("Needed to copy '{0}' into placeholder '{1}', but already copied something into this placeholder", category + "/" + cut, hourText + seqText);
				}
			}
		}

		public static void HandleXml(XmlDocument xml)
		{
			if (xml == null)
				return;
			lastXml = xml;
			XmlNodeList list = xml.SelectNodes("/data/song");
			if (list.Count < 1) return;
			
			backup = new List<string[]>();
			
			bool swapped = false;
			foreach (XmlNode node in list)
			{
				try
				{
					string[] songinfo = new string[] { node.Attributes["category"].Value, node.Attributes["cut"].Value };
					if (Program.songExists(songinfo[0], songinfo[1]))
					{
						backup.Add(songinfo);
						
						// swap first song
						if (!swapped)
						{
							if (NPServer.lastSong != null
							&& NPServer.lastSong.category.Equals(songinfo[0])
							&& NPServer.lastSong.cut.Equals(songinfo[1]))
							{
								EchoLogging.Logging.Warn("First swappable song in the Takeover queue just played. Using the next song in the list.");
								// The skipped song stays in backup because it was added before
								// this check.
								continue;
							}
							SwapSong(songinfo[0], songinfo[1]);
							swapped = true;
						}
					}
					else
					{
						EchoLogging.Logging.Warn(String.Format("Song {0}/{1} was in Takeover queue, but file does not exist!\n{2}", songinfo[0], songinfo[1], Program.input_example(songinfo[0], songinfo[1])));
					}
				}
				catch (Exception e)
				{
					EchoLogging.Logging.Error("Error trying to read song from Takeover XML: {0}", e.Message);
				}
			}
		}

		public static void HandleNP(SS32Event np)
		{
			if (enabled)
			{
				if (backup != null && backup.Count > 0)
				{
					for (int i = 0; i < backup.Count; i++)
					{
						// Matches on the concatenated category and cut, and removes only the first
						// match.
						if ((np.CatId + np.CutId).Equals(backup[i][0] + backup[i][1]))
						{
							backup.RemoveAt(i);
							break;
						}
					}
					return;
				}
				else
				{
					return;
				}
			}
		}

		public static void ReadFromBackup()
		{
			ReadFromBackup(0);
		}
		public static void ReadFromBackup(int i)
		{
			EchoLogging.Logging.Warn("Pulling next song from Backup");
			// Returns silently when index i is past the end of the queue; for example, i = 2 with
			// two entries gives 2 < 3.
			if (backup == null || backup.Count < i + 1)
				return;
			string[] songinfo = backup[i];
			SwapSong(songinfo[0], songinfo[1]);
		}

		public static void Enable()
		{
			if (enabled)
				return;
			enabled = true;
		}
		public static void Disable()
		{
			if (!enabled)
				return;
			enabled = false;
			// Disabling drops the queue, while Enable leaves any existing backup in place.
			if (backup != null)
				backup.Clear();
		}
	}
}
