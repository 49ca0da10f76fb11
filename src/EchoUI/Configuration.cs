/*
 * Loads the station configuration XML once per process, preferring a copy downloaded from a URL
 * built from a key and falling back to the local station.xml. key, url and XML are computed on
 * first read and cached in static backing properties. Reading XML runs GetXML, which reads key and
 * url, and those read key.txt. SaveDownloadedXML replaces station.xml with the downloaded text
 * after moving the old file into backup_config.
 */
using EchoLogging;
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml; 

namespace EchoUI
{
    class Configuration
    {
        /// <summary>
        /// GetURL replaces %key with the key, so key abc turns %key.xml into abc.xml.
        /// </summary>
        public const string DEFAULT_URL = "http://config-host.example/ss32/echo_configs/%key.xml"; 

        private static string _key { get;  set; }
        public static string key
        {
            get
            {
                // The cache checks only for null, so an empty key is still computed just once.
                if (_key == null)
                {
                    _key = GetKey(); 
                }
                return _key; 
            }
            
        }
        private static string _url { get;  set; }
        public static string url
        {
            get
            {
                if (_url == null)
                {
                    _url = GetURL(); 
                }
                return _url; 
            }
        }
        public static string GetKey()
        {
            string _keystr = "";
            try
            {
                // The first line of key.txt is the key. An empty file makes ReadLine return null,
                // Trim then throws, and the catch leaves the key empty.
                if (File.Exists("key.txt"))
                {
                    using (StreamReader keyReader = new StreamReader("key.txt"))
                    {
                        _keystr = keyReader.ReadLine().Trim();
                    }
                }
            }
            catch (Exception e) { }
            return _keystr;
        }

        public static string GetURL()
        {
            string _urlstr = DEFAULT_URL;
            try
            {
                if (File.Exists("key.txt"))
                {
                    using (StreamReader keyReader = new StreamReader("key.txt"))
                    {
                        keyReader.ReadLine();
                        // The second line is an optional URL. A missing second line makes Trim
                        // throw, and the catch keeps DEFAULT_URL.
                        _urlstr = keyReader.ReadLine().Trim();
                        if (_urlstr == "") _urlstr = DEFAULT_URL;
                    }
                }
            }
            catch (Exception e) {}
            // Reading key here may call GetKey, so key.txt can be read twice on first use.
            return _urlstr.Replace("%key", key);
        }

        private static string _XML { get; set; }
        public static string XML
        {
            get { if (_XML == null) {
                _XML = GetXML();
            } return _XML; }
        }

        public static string GetXML()
        {
            string xmlstring = "";

            //read from web, if we can
            if (key != "" && url != "")
            {
                // A download is tried only when a key was found; GetXMLFromServer returns null on
                // failure, which counts as no download.
                xmlstring = GetXMLFromServer(url);
            } 
            //if something came back, make sure it is valid XML
            if (xmlstring != "" && xmlstring != null) 
            {
                // DownloadedXML keeps even invalid text, while DownloadedValid becomes true only
                // after the text parses.
                DownloadedXML = xmlstring;
                try
                {
                    XmlDocument document = new XmlDocument();
                    // With no resolver, no external resources referenced by the XML are loaded.
                    document.XmlResolver = null;
                    document.LoadXml(xmlstring);
                    DownloadedValid = true;
                }
                catch (Exception e) 
                { 
                    // Invalid downloaded text is discarded so that the local file is used instead.
                    xmlstring = "";
                }
            }
            
            
            if (xmlstring == "" || xmlstring == null)
            {
                // The local file is returned without being parsed; if it is missing, the result is
                // an empty string.
                if (File.Exists("station.xml"))
                {
                    xmlstring = File.ReadAllText("station.xml");
                }
            }

            return xmlstring;
        }
 

        /// <summary>
        /// Download status left for callers; GetXML and GetXMLFromServer set these fields.
        /// </summary>
        public static bool DownloadedValid = false;
        public static bool Downloaded = false;
        public static string DownloadedXML = "";

        public static string GetXMLFromServer(string url)
        {
            try
            {
                WebClient client = new WebClient();
                // A null proxy makes the request connect directly instead of using the system
                // proxy.
                client.Proxy = null;
                client.Encoding = Encoding.UTF8;
                // Set before the request and reset if DownloadString throws, so it stays true only
                // after a successful download.
                Downloaded = true;
                return client.DownloadString(url).Trim(); 
            }
            catch (Exception e)
            {
                Downloaded = false;
            }
            return null;
        }

        public static void SaveDownloadedXML()
        {

            // Writes only when BackupCurrentXML returns true, meaning there was no current file or
            // it was moved away; if the current file is identical, nothing is written.
            if (BackupCurrentXML())
            {

                //write the new station.xml
                try
                {
                    File.WriteAllText("station.xml", DownloadedXML);
                    Logging.Info("Saved new downloaded station.xml");
                }
                catch (Exception e)
                {
                    Logging.Error("Error writing new station.xml: {0}", e.ToString());
                }
            }
        }

        public static bool BackupCurrentXML()
        {
            try
            {
                //if exists station.xml
                if (File.Exists("station.xml"))
                {

                    //if it's got something different than we got...
                    if (!File.ReadAllText("station.xml").Equals(DownloadedXML))
                    {
                        //and there's a directory to store it
                        if (!Directory.Exists("backup_config"))
                        {
                            Directory.CreateDirectory("backup_config");
                        }
                        // The name uses local time to the second, so two backups in the same
                        // second clash; File.Move then throws, the catch below logs it, and the
                        // method returns false.
                        string backupname = @"backup_config\" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml";
                        File.Move("station.xml", backupname);
                        Logging.Info("Backed up current station.xml to: {0}", backupname);
                        return true;
                    }
                    else
                    {
                        Logging.Info("Current station.xml matches downloaded file. No backup necessary."); 
                    }
                }
                else
                {
                    // With no current file there is nothing to back up, so the new file may be
                    // written.
                    return true; 
                }
            }
            catch (Exception e)
            {
                Logging.Error("Error backing up current station.xml: {0}", e.ToString());
            }
            return false;
        }
    }
}
