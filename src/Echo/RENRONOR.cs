/*
 * Holds the client side of the RENRONOR web API and the AudiovaultCC file writer. Every API call
 * targets a URL that getMethodUrl builds from api_url, the station key and a method name. async
 * sends fire-and-forget posts. getVotingSession, getTakeoverQueue and getHeartbeat block and
 * return a deserialized response, or null on any failure. Response classes nest their payload
 * under a JSON property named after the method.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;

using System.Xml.Serialization;

using DotNETWospDLL;
using EchoLogging;
using System.Collections.Specialized;
using Newtonsoft.Json;
using System.Reflection;

namespace Echo
{
    internal class ApiHeartbeatResponse : RENRONORApiResponse
    {
        [JsonProperty("Station.HeartbeatEcho")]
        public ApiHeartbeat Heartbeat;
    }

    internal class ApiHeartbeat
    {
        [JsonProperty("server_up")]
        public bool server_up;
    }

    internal class AudiovaultCC
    {
        /// <summary>
        /// Any exception while reading the config, for example a null mainStation, gives false
        /// rather than propagating.
        /// </summary>
        public static bool IsCCMode()
        {

            try
            {
                return (Program.mainStation.audiovault != null && Program.mainStation.audiovault.cc_file != "");
            }
            catch (Exception)
            {
            }
            return false;

        }

        /// <summary>
        /// Returns the raw cc_file setting, which may be a comma-separated list. It is an empty
        /// string when unset or unreadable.
        /// </summary>
        public static string GetCCFile()
        {
            try
            {
                if (Program.mainStation.audiovault != null && Program.mainStation.audiovault.cc_file != "")
                {
                    return Program.mainStation.audiovault.cc_file;
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// cc_file may list several comma-separated paths, and each one is written. A file that
        /// could not be written, after FileOps.sync's retries, makes the result false.
        /// </summary>
        public static bool WriteCCFile(string contents)
        {

            string fileList = GetCCFile();
            // "a.txt, b.txt" splits into "a.txt" and " b.txt", and the Trim below gives "b.txt".
            // Each entry is written even after an earlier one fails.
            string[] files = fileList.Split(',');

            bool allWritten = true;

            foreach (string file in files)
            {
                string path = file.Trim();
                try
                {
                    Logging.Info("Attempting to write CC file: {0}", path);
                    // The &= keeps the result false once any file has failed. An exception thrown
                    // out of FileOps.sync itself is caught below and also counts as a failure.
                    allWritten &= FileOps.sync(1500, 10,
                        delegate(object o)
                        {
                            File.WriteAllText(path, contents, Encoding.UTF8);
                        },
                        null,
                        delegate(Exception ex)
                        {
                            Logging.Error("Error writing CC file: {0}\n{1}\n{2}", path, contents, ex.ToString());

                        }
                    );
                }
                catch (Exception e)
                {
                    Logging.Error("Error writing CC file: {0}\n{1}\n{2}", path, contents, e.ToString());
                    allWritten = false;
                }
            }

            return allWritten;
        }

        public static bool InsertSong(string category, string cut, string placeholder)
        {
            try
            {
                Logging.Info("Writing Cut '{1}' to CC file for placeholder '{2}'", category, cut, placeholder);

                string contents = "";

                // With cc_include_placeholder set, the file holds two lines: the placeholder's
                // maestro_cut value, then the cut. Otherwise it holds just the cut. There is no
                // trailing newline either way.
                if (Program.mainStation.audiovault.cc_include_placeholder)
                {
                    contents = Program.maestro_cut(placeholder) + "\n";
                }

                contents += cut;

                // Program.last and the copied-placeholder mark change only when every CC file was
                // written. A partial failure returns false and leaves them as they were.
                if (WriteCCFile(contents))
                {
                    Program.last = new LastUpdate(category, cut, placeholder);

                    if (Program.mainStation.copy_placeholders_once)
                    {
                        Program.setCopiedPlaceholderToday(placeholder);
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Logging.Error("Error writing to CC file: {0}", e.ToString());
            }
            return false;
        }
    }



    class ConfigUpload
    {
        /// <summary>
        /// Runs UploadConfig on its own thread so the caller does not wait for the uploads.
        /// </summary>
        public static void UploadConfigAsync()
        {
            Thread thread = new Thread(new ThreadStart(UploadConfig));
            thread.Start();
        }
        /// <summary>
        /// station.xml is uploaded before wideorbit.xml. Each is uploaded when it exists, so a
        /// missing station.xml does not stop wideorbit.xml.
        /// </summary>
        public static void UploadConfig()
        {
            //upload station.xml so we have a reference of it

            try
            {
                string filename = "station.xml";

                if (File.Exists(filename))
                {
                    Logging.Info("Uploading station.xml to RENRONOR server for reference");

                    using (WebClient client = new WebClient())
                    {
                        client.Proxy = null;
                        // Both files are posted with WebClient.UploadFile to the same ConfigUpload
                        // method URI. The relative file name is resolved against the current
                        // directory.
                        client.UploadFile(RENRONORApi.getMethodUri("Station.Echo.ConfigUpload"), filename);
                    }
                }

            }
            catch (Exception e)
            {
                Logging.Error("Problem uploading station.xml to RENRONOR: {0}", e.ToString());
            }

            try
            {
                string filename = "wideorbit.xml";

                if (!File.Exists(filename)) return;

                Logging.Info("Uploading wideorbit.xml to RENRONOR server for reference");

                using (WebClient client = new WebClient())
                {
                    client.Proxy = null;
                    client.UploadFile(RENRONORApi.getMethodUri("Station.Echo.ConfigUpload"), filename);
                }

            }
            catch (Exception e)
            {
                Logging.Error("Problem uploading wideorbit.xml to RENRONOR: {0}", e.ToString());
            }
        }
    }

    class RENRONORApi
    {
        public static void async(string method)
        {
            async(method, new NameValueCollection());
        }

        /// <summary>
        /// Arguments are taken as key, value pairs, so ("id", "7", "a", "b") becomes id=7 and a=b.
        /// An odd count is logged and nothing is sent.
        /// </summary>
        public static void async(string method, params string[] data)
        {
            try
            {
                if (data.Length % 2 != 0)
                {
                    throw new Exception("Odd number of params sent to API.async()");
                }

                NameValueCollection kvp = new NameValueCollection();

                for (int i = 0; i < data.Length; i += 2)
                {
                    kvp.Add(data[i], data[i + 1]);
                }

                async(method, kvp);
            }
            catch (Exception e)
            {
                Logging.Error("Error creating async request: {0}", e.ToString());
            }

        }

        /// <summary>
        /// If serialization fails the call still goes out, with json set to an empty string.
        /// </summary>
        public static void asyncWithObject(string method, object o)
        {
            string serialized = "";

            try
            {
                serialized = JsonConvert.SerializeObject(o);
            }
            catch (Exception e)
            {
                Logging.ErrorException("Error serializing JSON", e);
            }

            async(method, new string[] { "json", serialized });
        }

        /// <summary>
        /// The caller's collection is changed: client=Echo is added to it. Passing the same
        /// collection again adds a second value under that key.
        /// </summary>
        public static void async(string method, NameValueCollection kvp)
        {
            kvp.Add("client", "Echo");
            WebClient client = new WebClient();

            if (method != "Station.Heartbeat")
            {
                Logging.Info("Calling out to RENRONOR: {0}?method={1}", Program.mainStation.api_url, method);
            }

            // The request is not awaited. The client is disposed in the completion handler, and
            // the outcome, success or failure, is never inspected.
            client.UploadValuesCompleted += (sender, e) => client.Dispose();
            client.UploadValuesAsync(getMethodUri(method), kvp);
        }


        /// <summary>
        /// The key and method are appended as they are, with no URL encoding, after a '?' added to
        /// api_url.
        /// </summary>
        public static string getMethodUrl(string method)
        {
            return Program.mainStation.api_url + "?key=" + Program.mainStation.get_api_key() + "&method=" + method;
        }

        public static Uri getMethodUri(string method)
        {
            return new Uri(getMethodUrl(method));
        }

        /// <summary>
        /// A plain GET of the LastActive method; any download or JSON error is logged and gives
        /// null.
        /// </summary>
        public static VotingSessionResponse getVotingSession()
        {
            VotingSessionResponse response = null;

            try
            {
                using (WebClient wc = new WebClient())
                {
                    string json = wc.DownloadString(getMethodUrl("Station.VotingSession.LastActive"));
                    response = JsonConvert.DeserializeObject<VotingSessionResponse>(json);
                }
            }
            catch (Exception e)
            {
                Logging.ErrorException("Error downloading/deserializing voting session response from RENRONOR", e);
            }

            return response;
        }

        /// <summary>
        /// count is sent only when positive, so the default -1 leaves the number of entries to the
        /// server. timeout is in milliseconds per request. Any failure returns null and logs the
        /// raw response if one was read.
        /// </summary>
        public static TakeoverResponse getTakeoverQueue(int count = -1, int timeout = 30000)
        {
            TakeoverResponse response = null;

            string responseString = "";

            try
            {
                using (TimeoutWebClient client = new TimeoutWebClient())
                {
                    client.Timeout = timeout;

                    System.Collections.Specialized.NameValueCollection data = new System.Collections.Specialized.NameValueCollection();
                    data.Add("m", "1");

                    if (count > 0)
                    {
                        data.Add("count", count.ToString());
                    };

                    responseString = Encoding.UTF8.GetString(client.UploadValues(getMethodUrl("Station.Takeover.QueueAutomation"), data));

                    response = JsonConvert.DeserializeObject<TakeoverResponse>(responseString);
                }
            }
            catch (Exception e)
            {
                Logging.ErrorException("Error downloading/deserializing Takeover Queue response from RENRONOR " + e.ToString(), e);
                Logging.Error(responseString);
            }

            return response;
        }

        public static ApiHeartbeatResponse getHeartbeat()
        {
            ApiHeartbeatResponse response = null;

            try
            {
                using (WebClient client = new WebClient())
                {
                    NameValueCollection kvp = new NameValueCollection();
                    try
                    {
                        // The client value is "Echo " followed by the executing assembly's
                        // version; if the version can't be read, plain "Echo" is sent.
                        kvp.Add("client", string.Format("Echo {0}", Assembly.GetExecutingAssembly().GetName().Version));
                    }
                    catch(Exception)
                    {
                        kvp.Add("client", "Echo");
                    }
                    string responseString = Encoding.UTF8.GetString(client.UploadValues(getMethodUrl("Station.HeartbeatEcho"), kvp));
                    response = JsonConvert.DeserializeObject<ApiHeartbeatResponse>(responseString);
                }
            }
            catch (Exception e)
            {
                Logging.ErrorException("Error downloading/deserializing Heartbeat response from RENRONOR " + e.ToString(), e);
            }

            return response;
        }

        /// <summary>
        /// WebClient has no timeout setting of its own, so this override sets Timeout, in
        /// milliseconds, on each request it creates; 30000 is 30 seconds.
        /// </summary>
        class TimeoutWebClient : WebClient
        {
            public int Timeout = 30000;

            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest result = base.GetWebRequest(uri);
                result.Timeout = Timeout;
                return result;
            }
        }
    }

    /// <summary>
    /// Base for the typed responses; success is read from the top-level JSON field of the same
    /// name.
    /// </summary>
    public class RENRONORApiResponse
    {
        public bool success;
    }

    public class VotingSessionResponse : RENRONORApiResponse
    {
        [JsonProperty("Station.VotingSession.LastActive")]
        public ApiVotingSession VotingSession;
    }

    public class ApiVotingSession
    {
        public string start_time;
        public uint id;
        public ApiVotingSessionSong[] songs;
    }

    public class ApiVotingSessionSong
    {
        public uint id;
        public string title;
        public string artist;
        public string cut_id;
        public uint votes;
    }

    /// <summary>
    /// Queue holds the strings the server returns under the QueueAutomation key and is null when
    /// that key is missing.
    /// </summary>
    public class TakeoverResponse : RENRONORApiResponse
    {
        [JsonProperty("Station.Takeover.QueueAutomation")]
        public string[] Queue;
    }
}
