using System.Xml.Serialization;

namespace Echo
{
    /// <summary>
    /// The WAFL now-playing file: a PlayList of PlayListEntry elements.
    /// </summary>
    [XmlRoot("PlayList")]
    public class PlayList
    {
        [XmlElement("PlayListEntry")]
        public PlayListEntry[] Items;
    }

    public class PlayListEntry
    {
        /// <summary>
        /// Day name, then "MMM dd HH:mm:ss yyyy".
        /// </summary>
        public string StartTime;
        public string FullCut;
        public string Id;
        public string Category;
        public string Artist;
        public string Title;
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public string Duration;
    }
}
