/*
 * Holds one Maestro nowPlaying document as deserialized by XmlSerializer, converts it to an
 * SS32Event, and decides whether it counts as a playing song under the configured cart-type,
 * category and deck filters.
 */
using System;
using System.Xml.Serialization;
using System.Net.Sockets;

using EchoLogging;


namespace Echo.Maestro
{
	/// <summary>
	/// Without XmlElement attributes, the serializer matches each public field to a child element
	/// of the same name.
	/// </summary>
	[XmlRoot("nowPlaying")]
	public class NowPlayingEntry
	{
		public String status;
		public String time;
		public String logTime;
		public String duration;
		public String cartNumber;
		public String title;
		public String artist;
		public String actualLength;
		public String cartType;
		public String category;
		public String wrkstnPlayline;


		/// <summary>
		/// Returns null if anything throws, for example when actualLength is missing; Len keeps the
		/// text before the first dot, so "215.4" becomes "215".
		/// </summary>
		public SS32Event get_ss32event()
		{
			try
			{
				SS32Event evt = new SS32Event();
				
				evt.CatId = "";
				evt.CutId = this.cartNumber;
				evt.Title = this.title;
				evt.Artist = this.artist;
				evt.Type = "SONG";
				evt.Len = this.actualLength.Split('.')[0];

				return evt;
			}
			catch (Exception)
			{

			}

			return null;
		}

		/// <summary>
		/// Each filter applies only when its config string is non-empty; when it applies, a missing
		/// value rejects the entry, and otherwise the value is uppercased, trimmed, stored back
		/// into the field, and compared exactly against each listed value.
		/// </summary>
		public bool is_valid_song()
		{
			bool valid = false;
			if (this.status.ToUpper().Trim() != "PLAYING") return false;

			if (Program.mainStation.nowplaying.valid_cart_types != null && Program.mainStation.nowplaying.valid_cart_types.Trim() != "") {
				if (this.cartType == null || this.cartType == "") return false;
				cartType = cartType.ToUpper().Trim();

				foreach (String validType in Program.mainStation.nowplaying.get_valid_cart_types())
				{
					if (this.cartType == validType) valid = true;
				}
				if (!valid) return false;				
			}

			// The flag is reset so that a match in an earlier filter cannot satisfy a later one.
			valid = false;

			if (Program.mainStation.nowplaying.valid_categories != null && Program.mainStation.nowplaying.valid_categories.Trim() != "") {
				if (this.category == null || this.category == "") return false;
				category = category.ToUpper().Trim();
				foreach (String validCategory in Program.mainStation.nowplaying.get_valid_categories())
				{
					if (this.category == validCategory) valid = true;
				}
				if (!valid) return false;				
			}

			valid = false;

			if (Program.mainStation.nowplaying.valid_decks != null && Program.mainStation.nowplaying.valid_decks.Trim() != "") {
				if (this.wrkstnPlayline == null || this.wrkstnPlayline == "") return false;
				wrkstnPlayline = wrkstnPlayline.ToUpper().Trim();
				foreach (String validDeck in Program.mainStation.nowplaying.get_valid_decks())
				{
					if (this.wrkstnPlayline == validDeck) valid = true;
				}
				if(!valid) return false;
			}

			return true;
		}

	} //end nowplayingentry class
}
