/*
 * Writes a list of songs to a local CSV file and uploads that file by HTTP POST. Both steps are
 * handed to FileOps.async as one delegate, which receives the list as its argument.
 */
using EchoLogging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Net;
using System.IO;
using Echo.RCSXml;

namespace Echo
{
	class SongSync
	{
		/// <summary>
		/// The path is relative to the working directory, and File.Create truncates the file on
		/// every sync.
		/// </summary>
		public static string filename = "updated_songs.csv";

		

		public static void updateSongs(List<Song> songs)
		{
			Logging.Info("Trying to sync {0} updated songs from station's library with RENRONOR", songs.Count);
			try
			{
				FileOps.async(500, 10, delegate(object obj) {
					using (FileStream file = File.Create(filename))
					{
						StringBuilder csv = new StringBuilder();
						foreach (Song song in (List<Song>)obj)
						{
							// Each field is quoted and any inner quotes are doubled, so an artist
							// of A "B" C is written as "A ""B"" C".
							csv.AppendLine(String.Format("\"{0}\",\"{1}\",\"{2}\"", song.Artist.Replace("\"", "\"\""), song.title.Replace("\"", "\"\""), song.ID.Replace("\"", "\"\"")));
						}
						Byte[] bytes = Encoding.UTF8.GetBytes(csv.ToString());
						file.Write(bytes, 0, bytes.Length);
						file.Close();
					}

					using (WebClient wc = new WebClient())
					{
						wc.UploadFile(String.Format("https://stations.example/ss32/song_sync.php?username={0}&password={1}", HttpUtility.UrlEncode(Program.mainStation.nowplaying.user), HttpUtility.UrlEncode(Program.mainStation.nowplaying.pass)), "POST", filename);
					}
				}, songs, null);
			}
			catch (Exception)
			{
			}
		}
	}
}
