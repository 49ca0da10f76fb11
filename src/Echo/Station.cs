/*
 * Holds the station's settings as public fields and properties, grouped into one settings class
 * per feature, with defaults for values that may be absent. A few helpers derive values from the
 * raw settings: the API key fallback chain, comma-separated lists split into arrays, a cached
 * minimum length and trimmed sync directories.
 */
using System;
using System.Collections.Generic;

namespace Echo
{
	public class Station
	{
		public string apikey { get; set; }
		public string new_api_key = null;
		/// <summary>
		/// The order of precedence is a non-empty new_api_key, then a non-empty apikey, then a
		/// non-empty nowplaying.id, and otherwise the empty string.
		/// </summary>
		public string get_api_key()
		{
			if (new_api_key != null && new_api_key != "")
				return new_api_key;

			return get_old_api_key();
		}

		public string get_old_api_key()
		{
			if (apikey != null && apikey != "")
				return apikey;

			// Guards on nowplaying because that section has no default instance and stays null
			// unless it is set.
			if (nowplaying != null && nowplaying.id != null && nowplaying.id != "")
				return nowplaying.id;

			return "";
		}

		public string api_url = "http://new.api.example/";

		public int heartbeat_interval = 60;

		public string updateurl = "http://stations.example/ss32/v2.php";
		public string prefix;
		public string audiodir = "";
		public string audiosubdir = "";
		public string extension;
		public int updateinterval = 10;
		public int takeoverfuturehours = 1;
		public string inboxpath = "";
		public string outputdir = "";
		public double filecopyinterval { get; set; }
		public string mode;
		public string connectiontype;
		public string placeholder_prefix;
		public bool disable_api_checking = false;
		public StationConfigEchoLogs echologs = new StationConfigEchoLogs();
		public StationAPIService api_service = new StationAPIService();
		public StationConfigNowPlaying nowplaying;
		public StationConfigLogExport logexport;
		public StationConfigAudioVault audiovault;
		public StationConfigFileSync filesync;
		public StationConfigWAFL wafl;
		public StationConfigSPSNowPlaying sps_now_playing;

		public bool copy_placeholders_once = false;
	}
	 
	public class StationConfigWAFL
	{
		public string np_file;
		public string category;

		public string[] getCategories()
		{
			// Entries are trimmed and lowercased, so "Music, Jingles" yields music and jingles.
			// Empty entries are dropped before trimming, so a blank entry between commas survives
			// as an empty string.
			string[] categories = category.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < categories.Length; i++)
			{
				categories[i] = categories[i].Trim().ToLower();
			}
			return categories;
		}
	}

	public class StationConfigNowPlaying
	{
		public string id;
		public string user;
		public string pass;
		public string bindaddress = "";
		public string url = "";
		public int port;
		public int recycle_minutes = 30;
		public int recycle_overlap_seconds = 5;
		public bool zetta;

		public string[] get_valid_decks()
		{
			if (_valid_decks != null)
				return _valid_decks;
			// Uses the same splitting as the WAFL categories but uppercases the entries, so "a,
			// b,,c" gives A, B and C. The valid_categories and valid_cart_types lists follow the
			// same rule.
			string[] decks = valid_decks.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

			for (int i = 0; i < decks.Length; i++)
			{
				decks[i] = decks[i].ToUpper().Trim();
			}
			return decks;
		}

		public string[] get_valid_categories()
		{
			if (_valid_categories != null)
				return _valid_categories;

			string[] categories = valid_categories.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

			for (int i = 0; i < categories.Length; i++)
			{
				categories[i] = categories[i].ToUpper().Trim();
			}
			return categories;
		}

		public string[] get_valid_cart_types()
		{
			if (_valid_cart_types != null)
				return _valid_cart_types;

			string[] cartTypes = valid_cart_types.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

			for (int i = 0; i < cartTypes.Length; i++)
			{
				cartTypes[i] = cartTypes[i].ToUpper().Trim();
			}
			return cartTypes;
		}

		public bool debug;
		public string valid_decks;
		public string valid_categories;
		public string valid_cart_types;
		public string[] _valid_decks;
		public string[] _valid_categories;
		public string[] _valid_cart_types;
		public string separator = "-\\|-";
		public string minimumlength;
		/// <summary>
		/// The value -2 marks "not yet computed". getMinLength replaces it with the parsed
		/// minimumlength, or with -1 when none is set.
		/// </summary>
		private int _minLength = -2;

		public int getMinLength()
		{
			if (_minLength != -2)
				return _minLength;
			if (!String.IsNullOrEmpty(minimumlength))
				_minLength = int.Parse(minimumlength);
			else
				_minLength = -1;
			return _minLength;
		}

		public bool maestro;
		public StationConfigNowPlayingForwarding forwarding;

		public string billboard_file = "";
	}

	public class StationConfigNowPlayingForwarding
	{
		/// <summary>
		/// When the forwarding section omits them, these default to every IPv4 interface on port
		/// 9005.
		/// </summary>
		public string bindaddress = "0.0.0.0";
		public int port = 9005;
		public bool only_renronor_songs = false;
	}

	public class StationConfigTakeover
	{
		public string replacementcut;
	}
	
	public class StationConfigLogExport
	{
		public string input;
		public string output="";
		public string backup="";
		public string url;
		public int upload_delay = 60;
		public string filter = "*.*";
		public bool onlyupload = false;
		public int recycleinterval = -1;
	}
	
	public class StationConfigAudioVault
	{
		public string np_dir;
		public string np_file;
		public bool cc_include_placeholder=false;
		public string cc_file = "";
	}

	public class StationConfigEchoLogs
	{
		public string url = "https://stations.example/ss32/echo_log.php";
		public int interval = 15;
	}

	public class StationConfigFileSync
	{
		/// <summary>
		/// XmlSerializer reads and writes each array element as an element named directory.
		/// </summary>
		[System.Xml.Serialization.XmlArrayItem("directory")]
		public StationConfigFileSyncDirectory[] directories;

		public void cleanSlashes()
		{
			if (directories == null)
				return;
			foreach (var dir in directories)
			{
				// Strips one trailing backslash from each path, so a path ending in two
				// backslashes keeps one.
				if (dir.input.EndsWith("\\")) dir.input = dir.input.Remove(dir.input.Length - 1);
				if (dir.output.EndsWith("\\")) dir.output = dir.output.Remove(dir.output.Length - 1);
			}
		}
	}

	public class StationConfigFileSyncDirectory
	{
		public string input;
		public string output;
		public string input_extension = "*";
		public string output_extension;
		public string recursive;
		public string riff_parsing = "0";
		public int interval = 60;
		public string rcs_dump = "";
		public string rcs_version = "";
	}

	public class StationConfigCC
	{
		public string path = "";
	}

	public class StationConfigSPSNowPlaying
	{
		public int port;
		public string bindaddress = "";
	}


	public class StationAPIService
	{
		public bool enabled;

		/// <summary>
		/// The API service defaults to the loopback address on port 8085, and the port is kept as a
		/// string.
		/// </summary>
		public string bindaddress = "127.0.0.1";
		public string bindport = "8085";

		public Takeover takeover = new Takeover();

		public class Takeover
		{
			/// <summary>
			/// These timings are in seconds, as their names state: 900 is fifteen minutes and 180
			/// is three.
			/// </summary>
			public int update_interval_seconds = 20;
			public int seconds_before_automatic_song_rotation = 900;
			public int seconds_between_song_rotations = 180;
		}
	}
}
