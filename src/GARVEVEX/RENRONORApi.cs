/*
 * Sends requests to the RENRONOR web service, building each URL from the configured Api base,
 * ApiKey and method name. The async overloads send a method plus key/value pairs, or a
 * JSON-serialized object, as a form POST and do not wait. getVotingSession and getTakeoverQueue
 * block for a JSON reply and deserialize it into the response classes below, returning null on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Collections.Specialized;
using System.Net;

using EchoLogging;
using Newtonsoft.Json;


namespace GARVEVEX {
    /// <summary>
    /// Thin wrapper over WebClient for calls to the RENRONOR web service; each call names a method
    /// passed in the query string.
    /// </summary>
    class RENRONORApi {
        /// <summary>
        /// Sends the method with only the client field, which the collection overload adds.
        /// </summary>
        public static void async (string method) {
            async(method, new NameValueCollection());
        }

        /// <summary>
        /// Arguments alternate key and value, so ("status", "1") sends status=1. An odd count
        /// throws inside the try and is logged, so nothing is sent. A malformed URI from the
        /// collection overload is also logged here.
        /// </summary>
        public static void async (string method, params string[] data) {
            try {
                if (data.Length % 2 != 0) {
                    throw new Exception("Odd number of params sent to API.async()");
                }

                NameValueCollection values = new NameValueCollection();

                //Split our data array into key value pairs
                for (int i = 0; i < data.Length; i+=2) {
                    values.Add(data[i], data[i + 1]);
                }

                async(method, values);
            } catch (Exception e) {
                Logging.Error("Error creating async request: {0}", e.ToString());
            }
        }

        /// <summary>
        /// If serialization fails, the error is logged and the request still goes out with json set
        /// to an empty string.
        /// </summary>
        public static void asyncWithObject (string method, object o) {
            string json = "";
            try {
                json = JsonConvert.SerializeObject(o);
            } catch (Exception e) {
                Logging.ErrorException("Error serializing JSON", e);
            }

            async(method, new string[] { "json", json });
        }

        /// <summary>
        /// Completion handler for the async posts; errors are only logged, never retried. The
        /// finished WebClient is disposed here.
        /// </summary>
        public static void async_finished (object sender, UploadValuesCompletedEventArgs e) {
            try {
                WebClient wc = (WebClient)sender;

                if (e.Error != null) {
                    Logging.Error("Error calling RENRONOR API: {0}", e.Error.ToString());
                }

                wc.Dispose();

            } catch (Exception except) {
                Logging.Error("Error logging RENRONOR API Error: {0}", except.ToString());
            }
        }



        /// <summary>
        /// Adds client=WideOrbit to the caller's own collection. UploadValuesAsync POSTs the values
        /// form-encoded and returns at once. Every method but Station.Heartbeat is logged.
        /// Exceptions thrown here reach the caller; only the params overload wraps this call in a
        /// try.
        /// </summary>
        public static void async (string method, NameValueCollection values) {
            values.Add("client", "WideOrbit");

            WebClient wc = new WebClient();

            if (method != "Station.Heartbeat") {
                Logging.Info("Calling out to RENRONOR: {0}", method);
            }

            wc.UploadValuesCompleted += async_finished;

            wc.UploadValuesAsync(RENRONORApi.getMethodUri(method), values);
        }

        /// <summary>
        /// Plain concatenation with no URL encoding: an Api value A, key K and method M give
        /// A?key=K&amp;method=M.
        /// </summary>
        public static string getMethodUrl (string method) {
            return Station.config.Api
                + "?key="
                + Station.config.ApiKey
                + "&method="
                + method;
        }

        public static Uri getMethodUri (string method) {
            return new Uri(getMethodUrl(method));
        }

        /// <summary>
        /// Blocking GET for the last active voting session. A network or JSON error is logged and
        /// null is returned, so callers must check for null.
        /// </summary>
        public static VotingSessionResponse getVotingSession () {
            VotingSessionResponse response = null;
            try {
                using (WebClient wc = new WebClient()) {
                    string data = wc.DownloadString(RENRONORApi.getMethodUrl("Station.VotingSession.LastActive"));

                    response = JsonConvert.DeserializeObject<VotingSessionResponse>(data);
                }
            } catch (Exception e) {
                Logging.ErrorException("Error downloading/deserializing voting session response from RENRONOR", e);
            }
            return response;
        }

        /// <summary>
        /// A count of -1 means the configured QueueSongsToPull. The request is a blocking POST of
        /// m=1 and count, read as UTF-8 JSON, and carries no client field. Any error is logged and
        /// null returned, including a missing Takeover config when count is -1.
        /// </summary>
        public static TakeoverResponse getTakeoverQueue (int count = -1) {
            TakeoverResponse response = null;
            try {
                using (WebClient wc = new WebClient()) {
                    NameValueCollection postData = new NameValueCollection();
                    postData.Add("m", "1");

                    if (count == -1) {
                        count = (int)Station.config.Takeover.QueueSongsToPull;
                    }

                    postData.Add("count", count.ToString());
                    string data = System.Text.Encoding.UTF8.GetString(
                        wc.UploadValues(RENRONORApi.getMethodUrl("Station.Takeover.QueueAutomation"), postData)
                    );


                    response = JsonConvert.DeserializeObject<TakeoverResponse>(data);
                }
            } catch (Exception e) {
                Logging.ErrorException("Error downloading/deserializing Takeover Queue response from RENRONOR " + e.ToString(), e);
            }
            return response;
        }
    }

    public class RENRONORApiResponse {
        /// <summary>
        /// success stays false unless the reply JSON sets it, so a reply without that field reads
        /// as failed.
        /// </summary>
        public bool success = false;
    }


    public class VotingSessionResponse : RENRONORApiResponse {
        /// <summary>
        /// The reply's property names contain dots, so JsonProperty maps them onto these fields; a
        /// missing property leaves the field null.
        /// </summary>
        [JsonProperty("Station.VotingSession.LastActive")]
        public ApiVotingSession VotingSession;
    }

    public class ApiVotingSession {
        public string start_time;
        public uint id;
        public ApiVotingSessionSong[] songs;
    }

    public class ApiVotingSessionSong {
        public uint id;
        public string title;
        public string artist;
        public string cut_id;
        public uint votes;
    }

    public class TakeoverResponse : RENRONORApiResponse {
        [JsonProperty("Station.Takeover.QueueAutomation")]
        public string[] Queue;
    }
}
