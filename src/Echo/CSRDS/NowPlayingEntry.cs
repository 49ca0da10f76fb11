/*
 * Maps one now playing XML document, rooted at Playing, onto string properties and converts it
 * into an SS32Event. All values stay strings, so no parsing or validation happens during
 * deserialization.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using EchoLogging;

namespace Echo.CSRDS
{
	[XmlRoot("Playing")]
	public class NowPlayingEntry
	{
		[XmlElement("type")]
		public String Type { get; set; }
		[XmlElement("DateTime")]
		public String Date { get; set; }
		[XmlElement("StartedAt")]
		public String StartTime { get; set; }
		[XmlElement("Length")]
		public String Duration { get; set; }
		[XmlElement("Cart")]
		public String Cart { get; set; }
		[XmlElement("Artist")]
		public String Artist { get; set; }
		[XmlElement("SongTitle")]
		public String Title { get; set; }
		[XmlElement("album")]
		public String Album { get; set; }
		[XmlElement("label")]
		public String Label { get; set; }
		[XmlElement("musicid")]
		public String MusicId { get; set; }
		[XmlElement("Year")]
		public String Year { get; set; }
		[XmlElement("Notes")]
		public String Notes { get; set; }
		[XmlElement("composer")]
		public String Composer { get; set; }
		[XmlElement("NextArtist")]
		public String NextArtist { get; set; }
		[XmlElement("NextTitle")]
		public String NextTitle { get; set; }
		[XmlElement("NextAlbum")]
		public String NextAlbum { get; set; }
		[XmlElement("URL")]
		public String Url { get; set; }
		[XmlElement("Graphic")]
		public String GraphicUrl { get; set; }
		[XmlElement("Media")]
		public String Media { get; set; }

		/// <summary>
		/// Only artist, music id, cart, length and title are copied, each as raw text. The
		/// remaining properties are not carried into the event.
		/// </summary>
		public SS32Event getSS32Event()
		{
			SS32Event np = new SS32Event();
			try
			{
				np.Artist = Artist;
				np.CutId = MusicId;
				np.CatId = Cart;
				np.Len = Duration;
				np.Title = Title;
				// Only the exact text MUS becomes SONG. Any other type, including a missing one or
				// lowercase mus, becomes PRO.
				np.Type = Type == "MUS" ? "SONG" : "PRO";
			}
			catch (Exception e)
			{
				Logging.Info("Error parsing SS32 event from CSRDS: {0}", e.ToString());
			}
			return np;
		}
	}
}
