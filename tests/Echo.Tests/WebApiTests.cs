/*
 * Runs the program's Web API over HTTP on a free loopback port, with a Renronor.Server answering
 * takeover queue requests for key K from data/queue/K.txt. Start resets the static Takeover state
 * before starting the API, so no cached queue or timestamp carries over from an earlier test.
 * Queue sends a PUT to /takeover_queue and returns the CutIDs in order. SetQueue rewrites the
 * file, which lets a test tell whether a fresh fetch happened. The last test calls Takeover.Update
 * and HandleAutomaticRotation directly, without starting a server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Echo.Tests
{
    using Takeover = EchoUI.FailsafeProxy.Takeover;

    public class WebApiTests
    {
        /// <summary>
        /// Starts the program's Web API on a free port against a RENRONOR stand-in whose queue for
        /// key K holds the given cuts; returns the API's base URL.
        /// </summary>
        private static string Start(TempDir dir, params string[] queue)
        {
            // One port is for Renronor.Server and the other is for the API itself.
            int rport = Net.FreePort(), port = Net.FreePort();
            Directory.CreateDirectory(Path.Combine(dir.Path, "data", "queue"));
            SetQueue(dir, queue);
            Renronor.Server.Start(rport, Path.Combine(dir.Path, "data"));
            Program.mainStation = new Station { apikey = "K", api_url = "http://127.0.0.1:" + rport + "/api", nowplaying = new StationConfigNowPlaying() };
            Program.mainStation.api_service.enabled = true;
            Program.mainStation.api_service.bindport = port.ToString();
            Takeover.CurrentQueue = null;
            // Setting the last update and rotation to MinValue makes the first request fetch at
            // once. LastNowPlaying is set to now, and silence-based rotation is timed from it (see
            // the last test).
            Takeover.LastUpdate = Takeover.LastRotation = DateTime.MinValue;
            Takeover.LastNowPlaying = DateTime.Now;
            Takeover.LastNowPlayingCutID = "";
            EchoUI.WebAPI.Server.start();
            return "http://127.0.0.1:" + port;
        }

        private static void SetQueue(TempDir dir, params string[] queue)
        {
            File.WriteAllLines(Path.Combine(dir.Path, "data", "queue", "K.txt"), queue);
        }

        private static string[] Queue(string api)
        {
            // Sends a PUT with an empty body; the reply's Songs array gives the queue in order.
            var json = JObject.Parse(new WebClient().UploadString(api + "/takeover_queue", "PUT", ""));
            return json["Songs"].Select(s => (string)s["CutID"]).ToArray();
        }

        [Fact]
        public void RootReportsForDutyOnAnyVerb()
        {
            using (var dir = new TempDir())
            {
                string api = Start(dir);
                Assert.Equal("Echo Web Service reporting for duty.", new WebClient().DownloadString(api + "/"));
                Assert.Equal("Echo Web Service reporting for duty.", new WebClient().UploadString(api + "/", "DELETE", ""));
            }
        }

        [Fact]
        public void TakeoverQueueIsFetchedThrottledAndRotatedByNowPlaying()
        {
            using (var dir = new TempDir())
            {
                string api = Start(dir, "1001", "1002", "1003");
                Assert.Equal(new[] { "1001", "1002", "1003" }, Queue(api));
                // The file changes right after the first fetch, but the second call still returns
                // the earlier queue, so the reply comes from the cached copy.
                SetQueue(dir, "1001", "1004", "1002");
                Assert.Equal(new[] { "1001", "1002", "1003" }, Queue(api));

                // A now-playing event for the top cut 1001 leads to a refetch of the new file
                // order 1001, 1004, 1002 with 1001 moved to the end, giving 1004, 1002, 1001. The
                // server has seen exactly two QueueAutomation requests, the initial fetch and this
                // one.
                NPServer.HandleSS32Event(new SS32Event { CatId = "MUS", CutId = "1001" });
                Assert.Equal(new[] { "1004", "1002", "1001" }, Queue(api));
                Assert.Equal(2, Renronor.Server.Requests().Count(r => (string)r["query"]["method"] == "Station.Takeover.QueueAutomation"));
            }
        }

        [Fact]
        public void NexgenWinnerIsTheTopSongAsXml()
        {
            using (var dir = new TempDir())
            {
                string api = Start(dir, "2001", "2002");
                var client = new WebClient();
                string xml = client.UploadString(api + "/nexgen/takeover_winner", "");
                Assert.Equal("text/xml", client.ResponseHeaders["Content-Type"]);
                Assert.Contains("<message type=\"success\">", xml);
                // Line breaks and double spaces are stripped before matching so indentation does
                // not matter; an empty artist and title appear as a single space.
                Assert.Contains("<winner><song><artist> </artist><title> </title><id>2001</id></song></winner>", xml.Replace("\r", "").Replace("\n", "").Replace("  ", ""));
            }
        }

        [Fact]
        public void PhpWinnerWithEmptyQueueHasSingleSpaceFields()
        {
            using (var dir = new TempDir())
            {
                string api = Start(dir);
                var client = new WebClient();
                string xml = client.DownloadString(api + "/takeover_winner.php");
                Assert.Equal("text/xml", client.ResponseHeaders["Content-Type"]);
                // With an empty queue, every field including id is a single space, and an error
                // about the empty queue is logged.
                Assert.Contains("<song><artist> </artist><title> </title><id> </id></song>", xml.Replace("\r", "").Replace("\n", "").Replace("  ", ""));
                Assert.Contains(EchoLogging.Logging.GetLogs("Error"), l => l.message.Contains("Takeover queue appeared to be empty"));
            }
        }

        [Fact]
        public void SilenceRotatesTheTopSongAtTheSetPaceUnlessDisabled()
        {
            // The port comes from FreePort and nothing is started on it.
            Program.mainStation = new Station { api_url = "http://127.0.0.1:" + Net.FreePort() + "/api" };
            Program.mainStation.api_service.takeover.seconds_before_automatic_song_rotation = 5;
            Program.mainStation.api_service.takeover.seconds_between_song_rotations = 60;
            Takeover.CurrentQueue = new Takeover.Queue();
            foreach (string cut in new[] { "1", "2", "3" }) Takeover.CurrentQueue.Songs.Add(new Takeover.Song { CutID = cut });
            Takeover.LastUpdate = Takeover.LastRotation = DateTime.MinValue;
            // Six seconds of silence exceeds the 5-second threshold, so the first Update moves cut
            // 1 to the end. The second call changes nothing because the 60 seconds between
            // rotations have not passed.
            Takeover.LastNowPlaying = DateTime.Now.AddSeconds(-6);

            Takeover.Update();
            Assert.Equal(new[] { "2", "3", "1" }, Takeover.CurrentQueue.Songs.Select(s => s.CutID));
            Takeover.Update();
            Assert.Equal(new[] { "2", "3", "1" }, Takeover.CurrentQueue.Songs.Select(s => s.CutID));

            // A value of -1 turns automatic rotation off: HandleAutomaticRotation returns false
            // and the order stays 2, 3, 1.
            Program.mainStation.api_service.takeover.seconds_before_automatic_song_rotation = -1;
            Assert.False(Takeover.HandleAutomaticRotation());
            Assert.Equal(new[] { "2", "3", "1" }, Takeover.CurrentQueue.Songs.Select(s => s.CutID));
        }
    }
}
