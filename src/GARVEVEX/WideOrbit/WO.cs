/*
 * Talks over HTTP to the RAS server set in Station.config.WideOrbit, sharing one cookie container
 * across all requests. requestXml wraps a fragment in a "<name>Request" envelope and posts it
 * through httpPost, which keeps retrying while the server is unreachable. request then
 * deserializes the reply into the type named by the request plus "Reply". startListening fetches
 * one playlist notification, maps its root element to a GARVEVEX class, and handles it when it
 * belongs to the configured station.
 */
using System;
using System.Net;
using System.IO;
using EchoLogging;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace GARVEVEX.WideOrbit {
    public class WO {
        public delegate void CallBack(string data);
        /// <summary>
        /// Created on the first call to http and shared by every request after that, so cookies
        /// from any response are sent with later ones.
        /// </summary>
        public static CookieContainer cookies = null;

        public static HttpWebRequest wr = null;

        public static bool waiting = false;
        public static DateTime waitingStart = new DateTime();

        /// <summary>
        /// Retries on any WebException, sleeping 2 seconds between tries, so the caller blocks
        /// until the server answers. A client error that cannot succeed on a retry (a 4xx status
        /// other than 408 and 429) and any other exception give up and return null.
        /// </summary>
        public static string httpPost(string url, string data) {
            HttpWebRequest request;
            string resp = null;

            while (true) {
                // A new request is made on each try, since an HttpWebRequest can't be sent again
                // once its streams are used. If http returned null, the next line throws a non-web
                // exception and the method returns null.
                request = http(url);

                try {
                    //set the Method to POST to send any post data
                    request.ContentType = "text/xml";
                    request.Method = "POST";

                    Logging.Debug(data);
                    //write any post data to a stream for the http request to send
                    byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(data);
                    // ContentLength is the UTF-8 byte count, not the string length: "é" is one
                    // character but two bytes.
                    request.ContentLength = postBytes.Length;
                    using (Stream stream = request.GetRequestStream()) {
                        stream.Write(postBytes, 0, postBytes.Length);
                    }

                    //read the response stream
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                        resp = reader.ReadToEnd();

                        //log the xml if it's turned on
                        if (Station.config.DebugXML) {
                            Logging.Debug(resp);
                        }
                    }

                } catch (Exception e) {
                    if (e is WebException) {
                        WebException error = (WebException)e;
                        // Status is 0 when no HTTP response came back, such as a refused
                        // connection or a timeout, and 0 falls through to a retry. A 404 returns
                        // null, while 408, 429 and any 5xx are retried.
                        int status = error.Response is HttpWebResponse ? (int)((HttpWebResponse)error.Response).StatusCode : 0;
                        if (error.Response != null) {
                            // Closing the error response frees its connection before the next try.
                            error.Response.Close();
                        }
                        if (status >= 400 && status < 500 && status != 408 && status != 429) {
                            Logging.Error("WideOrbit server refused the POST to {0} with status {1}. Not trying again.", url, status);
                            return null;
                        }
                        Logging.Info("Couldn't connect to WideOrbit server to POST information. Trying again in 2 seconds.");
                        Thread.Sleep(2000);
                        continue;
                    } else {
                        Logging.Error("Error HTTP Posting: {0}", e.ToString());
                        return null;
                    }
                }

                return resp;
            }
        }

        /// <summary>
        /// Tries once. A WebException gives null with nothing logged; any other exception is logged
        /// and also gives null.
        /// </summary>
        public static string httpGet(string url) {
            HttpWebRequest request = http(url);
            string resp = null;

            try {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                    resp = reader.ReadToEnd();

                    //log the xml if it's turned on
                    if (Station.config.DebugXML) {
                        Logging.Debug(resp);
                    }
                }

            } catch (Exception e) {
                WebException error = e as WebException;
                if (error != null && error.Response != null) {
                    error.Response.Close();
                }
                if (!(e is WebException)) {
                    Logging.Error("Error making HTTP request: {0}", e.ToString());
                }
            }

            return resp;
        }

        /// <summary>
        /// Returns null, after logging, if the request can't be created, for instance from a
        /// malformed URL.
        /// </summary>
        public static HttpWebRequest http(string url) {
            HttpWebRequest request = null;
            try {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Proxy = null;

                if (cookies == null) {
                    cookies = new CookieContainer();
                }

                request.CookieContainer = cookies;
                request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/534.24 (KHTML, like Gecko) Chrome/11.0.696.60 Safari/534.24";
                request.Accept = "*/*";

                request.AllowAutoRedirect = true;
                request.KeepAlive = true;

            } catch (Exception e) {
                Logging.Error("Error creating HttpWebRequest object: {0}", e.ToString());
            }
            return request;
        }

        public static void removeEntry(uint playlistId, uint entry, uint beforeId, uint afterId) {
            removeEntries(playlistId, new uint[] { entry }, beforeId, afterId);
        }

        /// <summary>
        /// Collects ids by following next from start until end's id, so start 5, next 6, end 7
        /// gives [5, 6, 7]. If the chain runs out before end, nothing is removed. The range is sent
        /// with start.prevId and end.nextId as its neighbours.
        /// </summary>
        public static void removeEntryRange(ScheduleEntry start, ScheduleEntry end) {
            try {
                List<UInt32> ids = new List<UInt32>();
                ScheduleEntry at = start;

                while (at != null) {
                    ids.Add(at.id);
                    if (at.id == end.id) break;
                    at = at.next;
                }

                if (at == null) return;
                if (ids.Count == 0) return;

                removeEntries(start.entry.playlistId, ids.ToArray(), start.prevId, end.nextId);

            } catch (System.Exception e) {
                Logging.Error("Error removing playlist entries: {0}", e.ToString());
            }
        }

        public static void removeEntries(uint playlistId, uint[] entries, uint beforeId, uint afterId) {
            try {
                StringBuilder xml = new StringBuilder("<userId>RENRONOR</userId>\r\n" +
                    "<playlistId>" + playlistId + "</playlistId>\r\n" +
                    "            <afterEntryId>" + afterId + "</afterEntryId><beforeEntryId>" + beforeId + "</beforeEntryId>\r\n" +
                    "            <entriesToDelete>");

                foreach (UInt32 entry in entries) {
                    // Ids above int.MaxValue wrap to negative numbers in the default unchecked
                    // context, so 3000000000 is written as -1294967296.
                    int newEntry = (int)entry;
                    xml.AppendFormat("<entryId>{0}</entryId>", newEntry);
                }

                xml.Append("</entriesToDelete>");


                requestXml("playlist", "deleteSequentialEntry", xml.ToString());

            } catch (System.Exception e) {
                Logging.Error("Error removing playlist entries: {0}", e.ToString());
            }
        }

        public static string requestXml(string category, string request) {
            return requestXml(category, request, "");
        }

        public static string requestXml(string category, string request, string xml) {

            string resp = null;
            // Both the envelope's root element and the reply type name come from this value;
            // "deleteSequentialEntry" is sent as a deleteSequentialEntryRequest element to
            // /ras/playlist.
            request += "Request";


            try {

                string url = string.Format("http://{0}:{1}/ras/{2}", Station.config.WideOrbit.Hostname, Station.config.WideOrbit.port, category);
                // xml is inserted as it is, without escaping, so callers must pass well-formed
                // fragments.
                string msg = string.Format(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\r\n" +
                    "                    <{0} version=\"1\">\r\n" +
                    "                        <clientId>RENRONOR</clientId>\r\n" +
                    "                        {1}\r\n" +
                    "                    </{0}>",
                    request, xml);

                Logging.Debug("Sending message to {0}", url);
                Logging.Debug(msg);

                resp = httpPost(url, msg);

            } catch (Exception e) {
                Logging.ErrorException("Error sending request to WideOrbit", e);
                return null;
            }

            return resp;
        }

        public static object request(string category, string request) {
            return WO.request(category, request, "");
        }

        public static object request(string category, string request, string xml) {
            object deserialized = null;

            try {

                string resp = requestXml(category, request, xml);

                if (resp == null) {
                    return null; //error
                }

                //try to deserialize the resulting xml
                string response = request + "Reply";

                // Type.GetType needs the namespace in the name and returns null when nothing
                // matches. The XmlSerializer constructor then throws, and the catch returns null
                // after writing the error to the console, not to the log.
                XmlSerializer deserializer = new XmlSerializer(Type.GetType(response));

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreWhitespace = true;

                XmlReader reader = XmlReader.Create(new StringReader(resp), settings);

                deserialized = deserializer.Deserialize(reader);

            } catch (Exception e) {
                Console.WriteLine(e.ToString());
            }

            return deserialized;
        }


        public static void startListening() {
            WebClient client = new WebClient();
            client.Proxy = null;

            string xml = "";

            try {

                xml = httpGet("http://" + Station.config.WideOrbit.Hostname + ":" + Station.config.WideOrbit.port + "/ras/notifications/PlaylistNotificationTopic?clientId=RENRONOR");
                // httpGet returns null on a network error. The StringReader constructor then
                // throws on null, and the check in the catch keeps that case out of the log.
                XmlReader reader = XmlReader.Create(new StringReader(xml));

                // Skips the XML declaration and anything else before the first element, leaving
                // the reader on the root so Deserialize starts there.
                do {
                } while (reader.Read() && reader.NodeType != XmlNodeType.Element);

                // The root element name is mapped to a class in the GARVEVEX namespace. An unknown
                // name gives null.
                Type messageType = Type.GetType("GARVEVEX." + reader.Name);


                if (messageType != null) {
                    XmlSerializer deserializer = new XmlSerializer(messageType);

                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.IgnoreWhitespace = true;

                    // A matching class that is not a PlaylistNotification fails this cast, and the
                    // error is logged together with its XML.
                    var notification = (PlaylistNotification)deserializer.Deserialize(reader);
                    notification.type = messageType.ToString();

                    // Notifications for other stations are read and then dropped.
                    if (notification.radioStation == Station.config.WideOrbit.StationId) {
                        notification.handle();
                    }
                } else {
                    // newExportedScheduleNotification has no class here and is skipped without an
                    // error.
                    if (reader.Name != "newExportedScheduleNotification") {
                        Logging.Error("Cannot find class for Playlist Notification '{0}'", reader.Name);
                    }
                }

            } catch (Exception e) {
                if (xml != null && xml.Trim() != "") {
                    Logging.Error("Error while listening to WideOrbit for events or processing events: {0}", e.ToString());
                    Logging.Error("XML from Error: {0}", xml);
                }
            } finally {
                client.Dispose();
            }
        }


    }
}
