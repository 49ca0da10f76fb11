namespace Echo.RCS.GSelector40
{
	using Echo.RCSXml;
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.Serialization;

	using EchoLogging;
	using System.IO;

	/// <summary>
	/// Reads a GSelector export into RCSXml songs. ID and guid start as the Zetta reference, then
	/// guid is replaced with the media file name.
	/// </summary>
	public class Selector : RCS.Selector
	{

		public static List<Echo.RCSXml.Song> GetSongs(string filename)
		{
			List<Echo.RCSXml.Song> output = new List<Echo.RCSXml.Song>();
			try
			{
				using (StreamReader file = new StreamReader(filename))
				{
					XmlSerializer serializer = new XmlSerializer(typeof(GSelector));
					using (XmlReader reader = XmlReader.Create(file))
					{
						if (serializer.CanDeserialize(reader))
						{
							GSelector selector = (GSelector)serializer.Deserialize(reader);
							reader.Close();
							file.Close();

							foreach (Object item in selector.Items)
							{
								// Only exact Song items are taken. Any other element type in Items
								// is skipped.
								if (item.GetType() != typeof(Song)) continue;

								Song gsong = (Song)item;
								Echo.RCSXml.Song song = gsong.ToRCSXMLSong();

								// A song without a Zetta third party reference has a null ID and
								// is left out.
								if (!String.IsNullOrEmpty(song.ID) && song.Media != null)
								{
									foreach (Echo.RCSXml.SongMedia media in song.Media)
									{
										// ToRCSXMLSong creates a single media entry, so each song
										// is added at most once. A song with an empty fileName is
										// dropped.
										if (media.ID != "")
										{
											song.guid = media.ID;
											song.totalTime = media.totalTime;
											output.Add(song);
										}
									}
								}
							}
						}
						else
						{
							Logging.Warn("Couldn't parse XML file: {0}", filename);
						}
					}
				}
			}
			catch (Exception e)
			{
				// Adding happens only after deserialization, so a parse failure usually returns an
				// empty list.
				Logging.Warn("Error while trying to parse XML file: {0}", e.ToString());
			}

			return output;
		}
	}

	/// <summary>
	/// The namespaces must match the file exactly, or CanDeserialize fails and nothing is returned.
	/// </summary>
	[XmlRootAttribute("GSelector", Namespace = "GSelectorSchemaGS")]
	public class GSelector
	{
		private object[] itemsField;

		[XmlElementAttribute("Song", typeof(Song), Namespace = "SongSchemaGS")]
		public object[] Items
		{
			get
			{
				return this.itemsField;
			}
			set
			{
				this.itemsField = value;
			}
		}
	}


	public class Song
	{
		[XmlAttribute("ID")]
		public String ID = "";

		[XmlElementAttribute("ThirdPartyReference", Namespace = "PEContentSchemaGS")]
		public ThirdPartyReference ThirdPartyReference;


		[XmlAttributeAttribute("internalID")]
		public string internalID = "";

		[XmlElementAttribute("Title")]
		public SongTitle _title = new SongTitle();
		
		[XmlElementAttribute("Artist")]
		public SongArtist _artist = new SongArtist();

		public String guid;
		public Double totalTime;

		public String Title
		{
			get
			{
				return _title.name;
			}
		}

		public String Artist
		{
			get
			{
				return _artist.name;
			}
		}

		[XmlElement("Media", Namespace = "PEContentSchemaGS")]
		public SongMedia Media
		{
			get;
			set;
		}

		public String ZettaID
		{
			get
			{
				if (this.ThirdPartyReference != null)
				{
					// Case-sensitive comparison. Any other reference type gives a null ZettaID.
					if (this.ThirdPartyReference.type == "Zetta")
					{
						return this.ThirdPartyReference.value;
					}
				}

				return null;
			}
		}

		public Echo.RCSXml.Song ToRCSXMLSong()
		{
			Echo.RCSXml.Song song = new Echo.RCSXml.Song();

			song._artist = new Echo.RCSXml.SongArtist();
			song._artist.name = this.Artist;

			song.guid = this.ZettaID;

			song.ID = this.ZettaID;
			song.title = this.Title;
			if (this.Media == null) return song; // no Media child: Media stays null and GetSongs skips the song
			song.totalTime = this.Media.runTime; // *should* be the same

			song.Media = new List<Echo.RCSXml.SongMedia>();
			Echo.RCSXml.SongMedia medium = new Echo.RCSXml.SongMedia();
			medium.ID = Media.fileName;
			medium.totalTime = Media.runTime;
			song.Media.Add(medium);

			return song;
		}
	}

	public class ThirdPartyReference
	{

		[XmlAttributeAttribute("type")]
		public string type = "";

		[XmlAttributeAttribute("value")]
		public string value = "";

	}


	public class SongMedia
	{

		[XmlAttribute("runtime")]
		public Double runTime;

		[XmlAttribute("ID")]
		public String ID = "";

		[XmlAttribute("fileName")]
		public String fileName = "";
	}

	public class SongArtist
	{
		[XmlAttribute("name")]
		public String name = "";
	}

	public class SongTitle
	{
		[XmlAttribute("name")]
		public string name = "";
	}

}
