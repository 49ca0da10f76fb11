/*
 * Maps an RCS selector XML file onto Selector, Song, SongMedia and SongArtist through
 * XmlSerializer attributes. Echo.RCS.Selector.GetSongs reads the file as UTF-16 and deserializes
 * it. It then keeps songs that have an ID and a media ID, copying the media ID and totalTime onto
 * each song. GetIDPairs reduces those songs to (song ID, media ID) pairs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Net.Sockets;

using EchoLogging;
using System.Xml;

namespace Echo.RCSXml
{
	/// <summary>
	/// The root and child elements live in different namespaces, and each must match exactly, or
	/// the elements are skipped.
	/// </summary>
	[XmlRoot("Selector", Namespace="urn:SelectorSchema.xml")]
	public class Selector
	{
		[XmlElement("Song", Namespace="urn:schemas-rcsworks-com:SongSchema")]
		public List<Song> Songs
		{
			get;
			set;
		}
	}

	public class Song
	{

		[XmlAttribute("ID")]
		public String ID = "";
		[XmlAttribute("title")]
		public String title = "";
		[XmlElement("Artist", Namespace = "urn:schemas-rcsworks-com:SongSchema")]
		public SongArtist _artist = new SongArtist();
		[XmlElement("Media", Namespace = "urn:schemas-rcsworks-com:MediaSchema")]
		public List<SongMedia> Media
		{
			get;
			set;
		}

		/// <summary>
		/// Returns the name after a UTF-16 to UTF-8 to string round trip; for ordinary text, the
		/// result equals name.
		/// </summary>
		public String Artist
		{
			get {				
				return Encoding.UTF8.GetString(Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(this._artist.name)));
			}
		}
		/// <summary>
		/// Not mapped from attributes; GetSongs fills these from the song's media.
		/// </summary>
		public String guid;
		public Double totalTime;
	}

	public class SongMedia
	{
		[XmlAttribute("totalTime")]
		public Double totalTime;
		[XmlAttribute("ID")]
		public String ID = "";
	}

	public class SongArtist
	{
		[XmlAttribute("name")]
		public String name = "";
	}
}


namespace Echo.RCS
{
	class BillboardXML
	{
	}

	public class Selector
	{
		public static List<KeyValuePair<string, string>> GetIDPairs(string filename)
		{
			List<RCSXml.Song> songs = GetSongs(filename);
			return Selector.GetIDPairs(songs);
		}

		/// <summary>
		/// Keeps list order; for example, a song with ID "123" and media ID "ABC" yields the pair
		/// ("123", "ABC").
		/// </summary>
		public static List<KeyValuePair<string, string>> GetIDPairs(List<RCSXml.Song> songs)
		{

			List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
			foreach (RCSXml.Song song in songs)
			{
				list.Add(new KeyValuePair<string, string>(song.ID, song.guid));
			}
			return list;
		}

		/// <summary>
		/// Returns an empty list, with a logged warning, if the file cannot be read or parsed.
		/// </summary>
		public static List<RCSXml.Song> GetSongs(string filename)
		{
			List<RCSXml.Song> result = new List<RCSXml.Song>();
			try
			{
				// Encoding.Unicode is UTF-16 little-endian, and the XmlReader decodes through this
				// reader.
				using (StreamReader xmlFile = new StreamReader(filename, Encoding.Unicode))
				{
					XmlSerializer serializer = new XmlSerializer(typeof(RCSXml.Selector));
					using (XmlReader reader = XmlReader.Create(xmlFile))
					{
						if (serializer.CanDeserialize(reader))
						{
							RCSXml.Selector selector = ((RCSXml.Selector)serializer.Deserialize(reader));
							reader.Close();
							xmlFile.Close();
							// The same Song object is added once per media with an ID, so a song
							// with two media appears twice, and both entries show the last media's
							// ID and totalTime.
							foreach (RCSXml.Song song in selector.Songs)
							{
								if (!(song.ID == "") && song.Media != null)
								{
									foreach (RCSXml.SongMedia media in song.Media)
									{
										if (media.ID != "")
										{
											song.guid = media.ID;
											song.totalTime = media.totalTime;
											result.Add(song);
										}
									}
								}
							}
						}
						else
						{
							EchoLogging.Logging.Warn("Couldn't parse XML file: {0}", new Object[] { filename });
						}
					}
				}
			}
			catch (Exception ex)
			{
				EchoLogging.Logging.Warn("Error while trying to parse XML file: {0}", new Object[] { ex.ToString() });
			}
			return result;
		}
	}
}
