/*
 * Loads the station configuration once from wideorbit.xml and caches the WideOrbit category list
 * for the configured station, so other code can ask whether a category name is playable or a spot.
 * Both static caches fill on first access. The category lookups trim names on both sides, so
 * padded names still match.
 */
using GARVEVEX.WideOrbit;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;


namespace GARVEVEX
{
	class Station
	{
        public static StationConfiguration _config;
        private static Dictionary<string, StationCategory> _categories;        

		/// <summary>
		/// Runs the config check, ignoring its result, then fetches the categories eagerly instead
		/// of on first lookup.
		/// </summary>
		public void init ()
		{
            configTest();
            setCategories();
        }
                
                
		public static bool configTest ()
		{
			return true;
		}
        
        /// <summary>
        /// Makes Api end in a slash unless it already does or names a .php script: "api" becomes
        /// "api/", while "send.php" stays as is.
        /// </summary>
        public static void cleanConfig ()
        {
            if(!_config.Api.EndsWith("/") && !_config.Api.EndsWith(".php")) {
                _config.Api += "/";
            }
        }

        /// <summary>
        /// Read lazily from wideorbit.xml in the working directory on first access, then cached.
        /// XML element names follow the field names of StationConfiguration.
        /// </summary>
        public static StationConfiguration config 
        {
            get { 
                if(_config == null) {
                    XmlSerializer serializer = new XmlSerializer(typeof(StationConfiguration));
                    System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
                    settings.IgnoreWhitespace = true;
                    using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create("wideorbit.xml", settings)) {
                        _config = (StationConfiguration)serializer.Deserialize(reader);
                    }
                    cleanConfig();
                }
                return _config;
            }
        }


        public static Dictionary<string, StationCategory> categories
        {
            get
            {
                // When the station request returns null, _categories stays null, so every access
                // asks again and this getter gives an empty set, in which no category is found.
                if (_categories == null) setCategories();
                return _categories ?? new Dictionary<string, StationCategory>(); 
            }
        }

        /// <summary>
        /// A null reply leaves any earlier category set in place. Otherwise the set is rebuilt, and
        /// a repeated trimmed name keeps the later category.
        /// </summary>
        public static void setCategories()
        {
            getAllRadioStationsReply reply = (getAllRadioStationsReply)WO.request( "configuration", "getAllRadioStations");
            if(reply == null) return;

            _categories = new Dictionary<string, StationCategory>();
            foreach (getAllRadioStationsReplyRadioStationsRadioStation station in reply.radioStations) {
                // Only the categories of the configured station are kept, keyed by trimmed name
                // as they are looked up.
                if(station.stationName == Station.config.WideOrbit.StationId) {
                    foreach(getAllRadioStationsReplyRadioStationsRadioStationCategoriesCategory category 
                        in station.categories) {
                        StationCategory stationCategory = new StationCategory(category.name, isCategoryPlayable(category), category);
                        _categories[stationCategory.name] = stationCategory;
                    }
                }
            }
        }
		/// <summary>
		/// Playable means the media type is "song" in any letter case.
		/// </summary>
		private static bool isCategoryPlayable(getAllRadioStationsReplyRadioStationsRadioStationCategoriesCategory category)
		{
            return category.mediaType.ToLower() == "song";
		}

        private static bool isCategorySpot(getAllRadioStationsReplyRadioStationsRadioStationCategoriesCategory category)
        {
            return category.mediaType.ToLower() == "spot";
        }

        /// <summary>
        /// A null name, or one not in the set, gives false.
        /// </summary>
        public static bool isCategoryPlayable(string category)
        {
            if (category == null) return false;
            StationCategory stationCategory;
            return (categories.TryGetValue(category.Trim(), out stationCategory) && stationCategory.playable);
        }

        public static bool isCategorySpot(string category)
        {
            if (category == null) return false;
            StationCategory stationCategory;
            return (categories.TryGetValue(category.Trim(), out stationCategory) && stationCategory.isSpot());
        }
    }

	class StationCategory
	{
		public bool playable;
		public string name;

        public getAllRadioStationsReplyRadioStationsRadioStationCategoriesCategory originalCategory;

        /// <summary>
        /// The name is trimmed to match lookups, which trim the name they search for.
        /// </summary>
        public StationCategory(string name, bool playable, getAllRadioStationsReplyRadioStationsRadioStationCategoriesCategory originalCategory)
        {
            this.name = name.Trim();
            this.playable = playable;
            this.originalCategory = originalCategory;
        }

        public bool isSpot()
        {
            return originalCategory.mediaType.ToLower() == "spot";
        }
    }


    /// <summary>
    /// Fields not present in the file keep their defaults: null for objects, and false for
    /// DebugXML.
    /// </summary>
    [XmlRoot("Configuration")]
    public class StationConfiguration
    {
        public string ApiKey;
        public string Api;
        public StationConfigurationWideOrbit WideOrbit;
        public StationConfigurationVotingSession VotingSession;
        public StationConfigurationTakeover Takeover;
        public StationConfigurationEchoLogs EchoLogs;
        public StationConfigurationLogExports LogExports;
        public Boolean DebugXML;
    }
}
