/*
 * Checks three GARVEVEX behaviours: the name a schedule export gets, which voting sessions are
 * sent to the station API when activated, and how station category lookups read a station host's
 * reply. Each test first sets the static state the code under test reads, Schedule.schedule or
 * Station._config, and in one case the private Station._categories cache, because that state is
 * shared across tests. The API and the station host are HTTP listeners on loopback, so the
 * assertions check what was requested or what was answered.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using GARVEVEX;
using Xunit;

namespace Echo.Tests
{
    public class ScheduleExportTests
    {
        /// <summary>
        /// Builds a schedule for the given date with an empty list of sequential entries, which is
        /// enough for code that reads only the date.
        /// </summary>
        private static Schedule Day(DateTime date)
        {
            return new Schedule(new getScheduleByDateReply
            {
                schedule = new getScheduleByDateReplySchedule { date = date, sequentialEntries = new getScheduleByDateReplyScheduleSequentialEntries { Items = new object[0] } }
            }, false);
        }

        [Fact]
        public void ExportOfTomorrowsLogIsNamedWithTomorrowsDate()
        {
            // The current schedule is today and the exported one is tomorrow, so the date in the
            // name must come from the exported schedule; the hour comes from the clock, so an
            // export built at 14:05 ends in "-14.txt".
            Schedule.schedule = Day(DateTime.Today);
            string name = new ScheduleExport(Day(DateTime.Today.AddDays(1))).Filename();
            Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyyMMdd") + "-" + DateTime.Now.ToString("HH") + ".txt", name);
        }
    }

    public class VotingSessionActivationTests
    {
        private static VotingSessionListEntry Session(params string[] carts)
        {
            var day = new Schedule();
            // Every entry gets its id and an empty time and belongs to the one empty schedule, so
            // only the note, category and cart fields differ between entries.
            Func<uint, IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry, ScheduleEntry> entry = (id, e) => { e.id = id; e.time = new getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryTime(); return new ScheduleEntry(day, e); };
            var session = new VotingSession(entry(2, new getScheduleByDateReplyScheduleSequentialEntriesMemoEntry { note1 = "RENRONOR Vote Options Start" }));
            session.uPickStart = entry(1, new getScheduleByDateReplyScheduleSequentialEntriesMemoEntry { note1 = "UPickStart" });
            uint id = 3;
            foreach (string cart in carts)
            {
                session.addSong(entry(id++, new getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry { category = "MUS", cart = cart, title = "T" + cart, artist = "A" + cart }));
            }
            return new VotingSessionListEntry(session);
        }

        [Fact]
        public void SessionIsSentOnlyWhenAskedAndWithTwoOrMoreSongs()
        {
            using (new TempDir())
            using (var rn = new RenronorStandIn())
            {
                GARVEVEX.Station._config = new StationConfiguration { ApiKey = "W1", Api = rn.Url("/api/") };

                // Of the three sessions only the last is both asked to be sent and holds two
                // songs, so it alone should produce a Create call.
                Session("1001", "1002").activate(false);
                Session("1003").activate(true);
                Session("1004", "1005").activate(true);

                Assert.True(Net.WaitFor(() => rn.Received("/api/").Length > 0));
                // The wait ends at the first request; the pause lets any further Create call
                // arrive, so Assert.Single can catch an extra one.
                System.Threading.Thread.Sleep(500);
                var created = rn.Received("/api/").Where(r => (string)r["query"]["method"] == "Station.VotingSession.Create").ToArray();
                Assert.Single(created);
                Assert.Contains("MUS/1004", (string)created[0]["form"]["json"]);
            }
        }
    }

    public class StationCategoriesTests
    {
        /// <summary>
        /// Answers the station's one category request with the given status and body, and points
        /// the WideOrbit configuration at it.
        /// </summary>
        private static HttpListener StationHost(int status, string body)
        {
            int port = Net.FreePort();
            var host = new HttpListener();
            host.Prefixes.Add("http://127.0.0.1:" + port + "/");
            host.Start();
            // Only one context is accepted, so a second request to this host would get no reply.
            host.BeginGetContext(ar =>
            {
                var c = host.EndGetContext(ar);
                c.Response.StatusCode = status;
                byte[] reply = Encoding.UTF8.GetBytes(body);
                c.Response.OutputStream.Write(reply, 0, reply.Length);
                c.Response.Close();
            }, null);
            // The whole configuration is replaced, so settings left by an earlier test, such as
            // the API key, are gone.
            GARVEVEX.Station._config = new StationConfiguration { WideOrbit = new StationConfigurationWideOrbit { StationId = "WRNR", Hostname = "127.0.0.1", port = port.ToString() } };
            return host;
        }

        [Fact]
        public void CategoryNamedWithSurroundingSpacesIsFoundByItsTrimmedName()
        {
            // Both stored names carry spaces, and the asserts below ask with trimmed or
            // differently padded names, so the lookup has to trim both sides.
            var host = StationHost(200, "<getAllRadioStationsReply><radioStations><radioStation><stationName>WRNR</stationName><categories>"
                + "<category><name> MUS </name><mediaType>Song</mediaType></category><category><name>SPT  </name><mediaType>spot</mediaType></category>"
                + "</categories></radioStation></radioStations></getAllRadioStationsReply>");
            try
            {
                GARVEVEX.Station.setCategories();
                Assert.True(GARVEVEX.Station.isCategoryPlayable("MUS"));
                Assert.True(GARVEVEX.Station.isCategorySpot(" SPT"));
                // SPT has media type spot, so it counts as a spot but not as playable.
                Assert.False(GARVEVEX.Station.isCategoryPlayable("SPT"));
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void NoCategoryIsPlayableWhenTheStationRequestFails()
        {
            var host = StationHost(404, "");
            // Clears the cached categories through reflection so that the lookup has to ask the
            // host, which answers 404; without this, categories cached by the other test would
            // answer, and the failure must give false rather than an exception.
            typeof(GARVEVEX.Station).GetField("_categories", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            try
            {
                Assert.False(GARVEVEX.Station.isCategoryPlayable("MUS"));
            }
            finally
            {
                host.Close();
            }
        }
    }
}
