/*
 * XML shapes for feed messages that have a "message" root and a type attribute; WinnersFeed adds a
 * winner element holding one song.
 */
using System.Xml.Serialization;

namespace GARVEVEX.Models {
    public class Song {

        /// <summary>
        /// Read from and written to the "id" element, not "cut_id".
        /// </summary>
        [XmlElement("id")]
        public string cut_id = "";
        public string title = "";
        public string artist = "";

    }

    public class VotingSession {
        public int id;
        public Song[] songs;
    }

    public class WinnersFeedSong : Song {
        public int votes;
    }

    public class WinnersFeedWinner {

        [XmlElement("song")]
        public Song song;

    }

    [XmlRoot("message")]
    public class FeedMessage {

        [XmlAttribute("type")]
        public string type;

    }

    [XmlRoot("message")]
    public class WinnersFeed : FeedMessage {

        [XmlElement("winner")]
        public WinnersFeedWinner winner;

    }
}
