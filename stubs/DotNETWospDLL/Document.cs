// Stand-in for DotNETWospDLL, the AudioVault now-playing file model, which no package registry
// serves. It holds only what Echo.AudiovaultNP reads through XmlSerializer: a <Document> root
// with <EventData> items.
using System.Xml.Serialization;

namespace DotNETWospDLL
{
    [XmlRoot("Document")]
    public class Document
    {
        [XmlElement("EventData")]
        public DocumentEventData[] Items;
    }

    public class DocumentEventData
    {
        public string Event_Type;
        public string Timestamp;
        public string CutID;
        public string RadioText;
        public string Artist;
        public string Title;
        public string Duration;
    }
}
