/*
 * Runs GARVEVEX end to end against a local WideOrbitStub.Server and Renronor.Server. WoRun builds
 * a working folder with station, inventory and playlist text files, writes a wideorbit.xml that
 * points at both servers, and clears GARVEVEX's static caches. Its Start method runs
 * Main.ThreadStart on a background thread until the SpotStarted callback is registered. Tests then
 * drive WideOrbit with play and notify requests through Control, read the playlist file back with
 * Playlist, and check what reached Renronor with Calls. Dispose stops the thread, the timers and
 * both servers before removing the folder. ParserAndBreaknoteRules builds a Schedule directly and
 * never starts the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using GARVEVEX;
using Newtonsoft.Json.Linq;
using Xunit;
using WoStation = GARVEVEX.Station;

namespace Echo.Tests
{
    /// <summary>
    /// A working folder with wideorbit.xml, the WideOrbit and RENRONOR stand-ins on their own data
    /// folders, and GARVEVEX started the way GARVEVEX.Main.Start runs it (Main.ThreadStart on its own
    /// thread). Playlist items are "CATEGORY/CART" (a playable entry) or a command (a memo entry),
    /// with ids 1, 2, ... in order.
    /// </summary>
    sealed class WoRun : IDisposable
    {
        /// <summary>
        /// Playlist files are named by these yyyy-MM-dd strings; Tomorrow is used by tests that
        /// switch or export another date.
        /// </summary>
        public static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd"), Tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
        public const string VotingConfig = "<VotingSession><MinimumSecondsBeforeEnd>5</MinimumSecondsBeforeEnd><MaximumSecondsBeforeEnd>13</MaximumSecondsBeforeEnd><ApiStartMinutes>1</ApiStartMinutes></VotingSession>";
        /// <summary>
        /// Like VotingConfig, but adds a 1-second API period and QueueSongsToPull of 3; the
        /// empty-slot test expects that 3 as the count sent with QueueAutomation.
        /// </summary>
        public const string TakeoverConfig = "<Takeover><MinimumSecondsBeforeEnd>5</MinimumSecondsBeforeEnd><MaximumSecondsBeforeEnd>13</MaximumSecondsBeforeEnd><ApiStartMinutes>1</ApiStartMinutes><ApiPeriodSeconds>1</ApiPeriodSeconds><QueueSongsToPull>3</QueueSongsToPull></Takeover>";
        readonly TempDir dir = new TempDir();
        public readonly string Wo, Rn;
        /// <summary>
        /// The same port is written into wideorbit.xml and used by Control, so both GARVEVEX and
        /// the test reach the same server.
        /// </summary>
        readonly int woPort = Net.FreePort();
        Thread thread;

        public WoRun(string config, params string[] today)
        {
            Wo = Path.Combine(dir.Path, "wo");
            Rn = Path.Combine(dir.Path, "rn");
            Directory.CreateDirectory(Path.Combine(Wo, "playlists"));
            // The first line is the station id, followed by one "category | kind" line per
            // category; the first test checks that MUS is playable and SPT is a spot.
            File.WriteAllText(Path.Combine(Wo, "station.txt"), "WRNR\nMUS | song\nSPT | spot\n");
            // Each line is category | cart | title | artist | length in seconds. Cut 1002's length
            // of 16 is the value the now-playing and log export tests expect.
            File.WriteAllText(Path.Combine(Wo, "inventory.txt"), "MUS | 1001 | One | Artist A | 30\nMUS | 1002 | Two | Artist B | 16\nMUS | 1003 | Three | Artist C | 30\n"
                + "MUS | 2001 | Red | V1 | 30\nMUS | 2002 | Blue | V2 | 30\nMUS | 2003 | Green | V3 | 30\nMUS | 3001 | Up | V4 | 30\nMUS | 3002 | Down | V5 | 30\nSPT | 9001 | Ad | Sponsor | 30\n");
            Write(Today, today);
            int rnPort = Net.FreePort();
            WideOrbitStub.Server.Start(woPort, Wo);
            Renronor.Server.Start(rnPort, Rn);
            // The config fragment's RN/ prefixes are replaced with the Renronor server's URL, so
            // upload URLs such as RN/logexport reach that server.
            File.WriteAllText("wideorbit.xml", "<Configuration><ApiKey>K</ApiKey><Api>http://127.0.0.1:" + rnPort + "/api</Api><WideOrbit><StationId>WRNR</StationId><Hostname>127.0.0.1</Hostname><port>"
                + woPort + "</port><DelayBetweenCommandsMS>100</DelayBetweenCommandsMS></WideOrbit>" + config.Replace("RN/", "http://127.0.0.1:" + rnPort + "/") + "<DebugXML>true</DebugXML></Configuration>");
            // Config, categories (a private field, cleared by reflection), schedule, voting
            // sessions, callbacks, media assets and takeover state are all static; without
            // clearing them, the previous test's values would be reused.
            WoStation._config = null;
            typeof(WoStation).GetField("_categories", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Schedule.schedule = null;
            Schedule.activeDate = null;
            Schedule.currentlyPlayingId = 0;
            VotingSession.list = new VotingSessionList();
            VotingSession.LastApiVotingSession = null;
            Events.callbacks.Clear();
            MediaAssets.songs.Clear();
            GARVEVEX.Takeover.Queue = null;
            GARVEVEX.Takeover.lastReplacement = "";
            // The nowplaying user u and pass p are what the log export test expects as its
            // username and password query values.
            Program.mainStation = new Station { mode = "wideorbit", nowplaying = new StationConfigNowPlaying { user = "u", pass = "p" } };
        }

        public void Write(string date, params string[] items)
        {
            var now = DateTime.Now;
            // Each line is written as id | time | status | type | fields, with ids from 1 and
            // times 30 seconds apart starting now. Only the first entry is Played. For example,
            // "MUS/1001" becomes "1 | <now> | Played | play | MUS | 1001", and "Empty Song Slot"
            // in second place becomes "2 | <now+30s> | Scheduled | memo | Empty Song Slot".
            File.WriteAllLines(Path.Combine(Wo, "playlists", date + ".txt"), items.Select((s, i) => (i + 1) + " | " + now.AddSeconds(30 * i).ToString("HH:mm:ss")
                + (i == 0 ? " | Played | " : " | Scheduled | ") + (s.Contains("/") ? "play | " + s.Replace("/", " | ") : "memo | " + s)));
        }

        public WoRun Start()
        {
            // Creates the EchoUI.Echo form first; the first test reads its menu items through
            // EchoUI.Echo.EchoDialog.
            new EchoUI.Echo();
            thread = new Thread(GARVEVEX.Main.ThreadStart) { IsBackground = true };
            thread.Start();
            // The SpotStarted callback is the sign that ThreadStart is far enough along to handle
            // commands; Start fails the test if it does not appear within the default 10 seconds.
            Assert.True(Net.WaitFor(() => Events.callbacks.ContainsKey("SpotStarted")));
            return this;
        }

        public string Control(string request)
        {
            // Sends a POST with an empty body to the WideOrbit server's /control/ path, for
            // example "play?id=2".
            using (var wc = new WebClient()) return wc.UploadString("http://127.0.0.1:" + woPort + "/control/" + request, "");
        }

        /// <summary>"category/cart" or the command of each entry of the stand-in's playlist.</summary>
        public string[] Playlist(string date = null)
        {
            // Splits each line on '|' and trims the fields. Field 3 is the type: memo lines give
            // field 4, the command, and play lines give fields 4 and 5 joined as "category/cart",
            // which reverses what Write does.
            return File.ReadAllLines(Path.Combine(Wo, "playlists", (date ?? Today) + ".txt"))
                .Select(l => l.Split('|').Select(f => f.Trim()).ToArray()).Select(f => f[3] == "memo" ? f[4] : f[4] + "/" + f[5]).ToArray();
        }

        public static List<JObject> Calls(string method)
        {
            // Selects the requests the Renronor server recorded whose query method matches, in the
            // order it returns them.
            return Renronor.Server.Requests().Where(r => (string)r["query"]["method"] == method).ToList();
        }

        public void Dispose()
        {
            // The listening thread first, so no handler starts a schedule reload afterwards; then the
            // timers; in-flight requests finish while the stand-ins still answer (WO retries forever).
            thread?.Abort();
            // Waits at most 5 seconds for the background thread to end.
            thread?.Join(5000);
            foreach (Timer t in new[] { HeartBeat.timer, VoteCount.timer, VotingSessionEnd.timer, TakeoverCheck.timer, TakeoverReplace.timer, ScheduleExport.DailyTimer, ScheduleExport.HourlyTimer, Schedule.refreshTimer })
                t?.Dispose();
            // The timers are static; nulling them lets the next WoRun start with none, so the
            // export test's wait for new timers is not satisfied by old ones.
            HeartBeat.timer = VoteCount.timer = VotingSessionEnd.timer = TakeoverCheck.timer = TakeoverReplace.timer = ScheduleExport.DailyTimer = ScheduleExport.HourlyTimer = Schedule.refreshTimer = null;
            // Gives requests already in flight half a second to finish while both servers still
            // answer.
            Thread.Sleep(500);
            WideOrbitStub.Server.Stop();
            Renronor.Server.Stop();
            dir.Dispose();
        }
    }

    public class WideOrbitTests
    {
        const string VoS = "RENRONOR Vote Options Start", VoE = "RENRONOR Vote Options End";

        [Fact]
        public void StartShowsMenuFollowsDebugXmlAndLoadsCategoriesScheduleAndAssets()
        {
            // "Empty Song Slot" has no slash, so it becomes a memo entry whose command the test
            // reads back. Only mus/1001 is expected in MediaAssets, keyed in lower case.
            using (new WoRun("", "MUS/1001", "Empty Song Slot", "SPT/9001").Start())
            {
                Assert.True(EchoUI.Echo.EchoDialog.wideOrbitToolStripMenuItem.Available);
                Assert.True(EchoUI.Echo.EchoDialog.enableXMLDebugToolStripMenuItem.Checked);
                // Clicking the menu item turns the configured DebugXML true into false and
                // unchecks the item.
                EchoUI.Echo.EchoDialog.enableXMLDebugToolStripMenuItem.PerformClick();
                Assert.False(WoStation.config.DebugXML);
                Assert.False(EchoUI.Echo.EchoDialog.enableXMLDebugToolStripMenuItem.Checked);

                Assert.True(WoStation.isCategoryPlayable("MUS") && WoStation.isCategorySpot("SPT") && !WoStation.isCategoryPlayable("SPT"));
                Assert.Equal(DateTime.Today, Schedule.schedule.reply.schedule.date);
                Assert.Equal(new uint[] { 1, 2, 3 }, Schedule.schedule.entries.Keys.ToArray());
                Assert.Equal("Empty Song Slot", Schedule.schedule.entries[2].entry.getCommand);
                Assert.Equal(new[] { "mus/1001" }, MediaAssets.songs.Keys.ToArray());
            }
        }

        [Fact]
        public void PlayingSongAndSpotArePosted()
        {
            using (var run = new WoRun("", "MUS/1001", "MUS/1002", "SPT/9001").Start())
            {
                // Ids 2 and 3 are MUS/1002 and SPT/9001. The song should reach NowPlaying.Post
                // with cut_id "MUS/1002" and client WideOrbit, and the spot should reach
                // Spots.Post with custom_id.
                run.Control("play?id=2");
                run.Control("play?id=3");
                Assert.True(Net.WaitFor(() => WoRun.Calls("Station.NowPlaying.Post").Count == 1 && WoRun.Calls("Station.Spots.Post").Count == 1));
                JToken song = WoRun.Calls("Station.NowPlaying.Post")[0]["form"], spot = WoRun.Calls("Station.Spots.Post")[0]["form"];
                Assert.Equal(new[] { "Artist B", "Two", "MUS/1002", "16", "WideOrbit" }, new[] { "artist", "title", "cut_id", "length", "client" }.Select(k => (string)song[k]));
                Assert.Equal(new[] { "Sponsor", "Ad", "SPT/9001", "30" }, new[] { "artist", "title", "custom_id", "length" }.Select(k => (string)spot[k]));
                Assert.All(new[] { song, spot }, p => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)p["timestamp"]));
            }
        }

        [Fact]
        public void RequestTheStationRefusesIsNotRetried()
        {
            using (new WoRun("", "MUS/1001"))
            {
                object reply = "";
                // The request runs on its own thread, so a retry loop would show up as Join(5000)
                // timing out; the test expects a null reply within that time.
                var post = new Thread(() => reply = GARVEVEX.WideOrbit.WO.request("playlist", "getPlaylistByName")) { IsBackground = true };
                post.Start();
                Assert.True(post.Join(5000));
                Assert.Null(reply);
            }
        }

        [Fact]
        public void LogCommandsChangeStatusAtRenronor()
        {
            string[] commands = { "Begin Song Replacement", "End Song Replacement", "Begin Top Song", "End Top Song", "Begin FaceOff", "End FaceOff", "Begin Facebook Live" };
            using (var run = new WoRun(WoRun.TakeoverConfig, new[] { "MUS/1001" }.Concat(commands).ToArray()).Start())
            {
                // Ids 2 to 8 are the seven commands, played in list order.
                for (int id = 2; id <= 8; id++) run.Control("play?id=" + id);
                // Keeps methods containing Status or Facebook, each followed by its form status,
                // and sorts them so arrival order does not matter. BeginLiveStream has no status,
                // hence the trailing space in the expected value.
                Func<string[]> seen = () => Renronor.Server.Requests().Where(r => ((string)r["query"]["method"] ?? "").Contains("Status") || ((string)r["query"]["method"] ?? "").Contains("Facebook"))
                    .Select(r => r["query"]["method"] + " " + r["form"]["status"]).OrderBy(s => s).ToArray();
                Assert.True(Net.WaitFor(() => seen().Length == 7));
                Assert.Equal(new[] { "Station.Facebook.BeginLiveStream ", "Station.FaceOff.ChangeStatus 0", "Station.FaceOff.ChangeStatus 1", "Station.Takeover.ChangeStatus 0",
                    "Station.Takeover.ChangeStatus 1", "Station.TopSong.ChangeStatus 0", "Station.TopSong.ChangeStatus 1" }, seen());
            }
        }

        [Fact]
        public void VotingSessionKeepsMostVotedSongAndChainsToTheNext()
        {
            // The ids are 1 MUS/1001, 2 UPickStart, 3 MUS/1002, 4–8 the first options block and
            // 9–12 the second. The first session is keyed by the uPick at 2 and the second by the
            // previous options start at 4.
            using (var run = new WoRun(WoRun.VotingConfig, "MUS/1001", "UPickStart", "MUS/1002", VoS, "MUS/2001", "MUS/2002", "MUS/2003", VoE, VoS, "MUS/3001", "MUS/3002", VoE, "MUS/1003"))
            {
                Directory.CreateDirectory(Path.Combine(run.Rn, "votes"));
                // Votes are written before Start; MUS/2002 has the most, 5.
                File.WriteAllText(Path.Combine(run.Rn, "votes", "K.txt"), "MUS/2001 2\nMUS/2002 5\nMUS/2003 1\n");
                run.Start();
                Assert.Equal(new uint[] { 2, 4 }, VotingSession.list.Items.Keys.OrderBy(k => k).ToArray());

                // Playing the uPick at id 2 creates the first voting session from the three
                // options.
                run.Control("play?id=2");
                Assert.True(Net.WaitFor(() => VotingSession.LastApiVotingSession != null));
                Assert.Equal(new[] { "MUS/2001", "MUS/2002", "MUS/2003" }, JObject.Parse((string)WoRun.Calls("Station.VotingSession.Create")[0]["form"]["json"])["songs"].Select(s => (string)s["cut_id"]));

                // Playing id 3 should leave only the winner MUS/2002 between the first markers,
                // while the second block is untouched.
                run.Control("play?id=3");
                string[] kept = { "MUS/1001", "UPickStart", "MUS/1002", VoS, "MUS/2002", VoE, VoS, "MUS/3001", "MUS/3002", VoE, "MUS/1003" };
                Assert.True(Net.WaitFor(() => run.Playlist().SequenceEqual(kept)), string.Join(", ", run.Playlist()));

                // Playing id 4, the options start that keys the second session, creates the
                // chained session with 3001 and 3002.
                run.Control("play?id=4");
                Assert.True(Net.WaitFor(() => WoRun.Calls("Station.VotingSession.Create").Count == 2));
                Assert.Equal(new[] { "MUS/3001", "MUS/3002" }, JObject.Parse((string)WoRun.Calls("Station.VotingSession.Create")[1]["form"]["json"])["songs"].Select(s => (string)s["cut_id"]));
            }
        }

        [Fact]
        public void EmptySongSlotIsReplacedByFirstQueuedCartNotPlaying()
        {
            using (var run = new WoRun(WoRun.TakeoverConfig, "MUS/1001", "MUS/1002", "Empty Song Slot", "MUS/1003"))
            {
                Directory.CreateDirectory(Path.Combine(run.Rn, "queue"));
                // The queue starts with MUS/1002, which is playing after play id=2, and MUS/7777,
                // which is not in the inventory. The expected result is that the slot becomes
                // MUS/2001.
                File.WriteAllText(Path.Combine(run.Rn, "queue", "K.txt"), "MUS/1002\nMUS/7777\nMUS/2001\nMUS/2002\n");
                run.Start().Control("play?id=2");
                // The wait is raised to 15 seconds because the replacement happens in timed steps.
                Assert.True(Net.WaitFor(() => run.Playlist().SequenceEqual(new[] { "MUS/1001", "MUS/1002", "MUS/2001", "MUS/1003" }), 15000), string.Join(", ", run.Playlist()));
                Assert.Equal("3", WoRun.Calls("Station.Takeover.QueueAutomation")[0]["form"]["count"]);
            }
        }

        [Fact]
        public void PlaylistNotificationsRefreshScheduleAndOtherDateSwitchesIt()
        {
            using (var run = new WoRun("", "MUS/1001", "MUS/1002").Start())
            {
                var items = new List<string> { "MUS/1001", "MUS/1002" };
                // Before each notification, MUS/1003 is appended to today's file, and the
                // schedule's entry count must grow to match; movePlaylistEntry is also given id=1.
                foreach (string type in new[] { "insertSequentialEntry", "deletePlaylistEntry", "updatePlaylistEntry", "movePlaylistEntry", "copySchedule", "newSchedule" })
                {
                    items.Add("MUS/1003");
                    run.Write(WoRun.Today, items.ToArray());
                    run.Control("notify?type=" + type + "Notification" + (type == "movePlaylistEntry" ? "&id=1" : ""));
                    Assert.True(Net.WaitFor(() => Schedule.schedule.entries.Count == items.Count), type);
                }
                run.Write(WoRun.Tomorrow, "SPT/9001", "MUS/3001");
                // Playing id 2 with another date should switch the schedule to that date, where
                // entry 2 is MUS/3001.
                run.Control("play?id=2&date=" + WoRun.Tomorrow);
                Assert.True(Net.WaitFor(() => WoRun.Calls("Station.NowPlaying.Post").Count == 1));
                Assert.Equal(WoRun.Tomorrow, Schedule.activeDate);
                Assert.Equal(DateTime.Today.AddDays(1), Schedule.schedule.reply.schedule.date);
                Assert.Equal("MUS/3001", WoRun.Calls("Station.NowPlaying.Post")[0]["form"]["cut_id"]);
            }
        }

        [Fact]
        public void HourlyAndDailyLogExportsReachUploadUrl()
        {
            using (var run = new WoRun("<LogExports><HourlySendMinutesPastHour>30</HourlySendMinutesPastHour><DailySendTime>23:00</DailySendTime><UploadURL>RN/logexport</UploadURL></LogExports>",
                "MUS/1001", "Begin Top Song", "MUS/1002"))
            {
                run.Write(WoRun.Tomorrow, "MUS/2001");
                run.Start();
                Func<List<JObject>> uploads = () => Renronor.Server.Requests().Where(r => (string)r["path"] == "/logexport").ToList();
                // The export timers are only set after Start; Change(0, Infinite) fires each one
                // once right away instead of at minute 30 or 23:00.
                Assert.True(Net.WaitFor(() => ScheduleExport.HourlyTimer != null && ScheduleExport.DailyTimer != null));
                ScheduleExport.HourlyTimer.Change(0, Timeout.Infinite);
                Assert.True(Net.WaitFor(() => uploads().Count == 1));
                ScheduleExport.DailyTimer.Change(0, Timeout.Infinite);
                Assert.True(Net.WaitFor(() => uploads().Count == 2));

                Assert.Equal(new[] { "u", "p", "1", "wideorbit" }, new[] { "username", "password", "native_wideorbit", "mode" }.Select(k => (string)uploads()[0]["query"][k]));
                string[][] hourly = Rows(run, uploads()[0]), daily = Rows(run, uploads()[1]);
                // The part of the uploaded file name after its first dash must start with today's
                // yyyyMMdd followed by a dash.
                Assert.StartsWith(DateTime.Today.ToString("yyyyMMdd") + "-", Path.GetFileName((string)uploads()[0]["files"][0]).Split(new[] { '-' }, 2)[1]);
                Assert.All(hourly.Concat(daily), r => Assert.Equal(9, r.Length));
                // After the first two of each row's nine tab-separated fields, a row reads
                // type|category|cart|artist|title|length|status. The command row uses category
                // RENRONOR and cart 0000, and puts the command in the title column.
                Assert.Equal(new[] { "SONG|MUS|1001|Artist A|One|30|Played", "COMMAND|RENRONOR|0000||Begin Top Song||Scheduled", "SONG|MUS|1002|Artist B|Two|16|Scheduled" },
                    hourly.Select(r => string.Join("|", r.Skip(2))));
                Assert.All(hourly, r => Assert.Equal(WoRun.Today, r[0]));
                // The daily export covers tomorrow's playlist: a single row with tomorrow's date,
                // MUS and 2001 in fields 0, 3 and 4.
                Assert.Equal(WoRun.Tomorrow + "|MUS|2001", string.Join("|", daily.Single()[0], daily.Single()[3], daily.Single()[4]));
            }
        }

        static string[][] Rows(WoRun run, JObject upload)
        {
            // The upload's first file path is relative to the Renronor data folder.
            return File.ReadAllLines(Path.Combine(run.Rn, (string)upload["files"][0])).Select(l => l.Split('\t')).ToArray();
        }

        [Fact]
        public void HeartbeatReachesRenronor()
        {
            using (new WoRun("", "MUS/1001").Start())
            {
                Assert.True(Net.WaitFor(() => WoRun.Calls("Station.Heartbeat").Count > 0));
            }
        }

        [Fact]
        public void ParserAndBreaknoteRules()
        {
            // In this log, ids 1 and 2 are uPicks. Session one spans 4–8 and session two spans
            // 9–12. Id 13 is a breaknote, followed by a session whose options block from 15 has 21
            // songs (16–36) ending at 37. The final options start at 40 is never closed.
            var log = new List<string> { "UPickStart", "UPickStart", "MUS/1002", VoS, "MUS/2001", "SPT/9001", "MUS/2002", VoE, VoS, "MUS/3001", "MUS/3002", VoE, "Empty Song Slot", "UPickStart", VoS };
            log.AddRange(Enumerable.Repeat("MUS/1001", 21));
            log.AddRange(new[] { VoE, "Empty Song Slot", "UPickStart", VoS, "MUS/1003" });
            using (new WoRun("", log.ToArray()))
            {
                // The schedule is built straight from the file, and only the parser fills
                // VotingSession.list, because no GARVEVEX thread runs here.
                Schedule s = Schedule.schedule = new Schedule(Schedule.loadFromWO(WoRun.Today), false);
                new ScheduleParser_VotingSessions(s);
                // A moved uPick keys its session; a back-to-back session is keyed by the previous options start;
                // spots are no options; sessions of over 20 songs and unfinished ones are dropped.
                Assert.Equal(new uint[] { 2, 4 }, VotingSession.list.Items.Keys.OrderBy(k => k).ToArray());
                // The spot at id 6 inside the block is not counted as an option.
                Assert.Equal(new[] { "MUS/2001", "MUS/2002" }, VotingSession.list.Items[2].session.songs.Select(x => x.cut_id));
                Assert.Equal(new[] { "MUS/3001", "MUS/3002" }, VotingSession.list.Items[4].session.songs.Select(x => x.cut_id));
                Assert.True(VotingSession.list.Items[2].session.continuous);

                // With nothing marked playing (id 0), the result is -1.
                Assert.Equal(-1, s.timeUntilBreaknote("Empty Song Slot", 5, out ScheduleEntry none));
                Schedule.currentlyPlayingId = 2;
                // Song lengths (spots included) up to the breaknote; minutes are compared truncated.
                Assert.Equal(166, s.timeUntilBreaknote("Empty Song Slot", 2, out ScheduleEntry found));
                Assert.Equal(13u, found.id);
                Assert.False(s.hasBreaknoteWithinMinutes("Empty Song Slot", 1));
                // Entry 4 is 16 seconds away, the length of MUS/1002 at id 3.
                Assert.Equal(16u, s.entries[4].timeUntil());
                // Entry 3 lies between uPick 2 and the end marker at 8, so it is inside session 2.
                Assert.True(s.entries[3].inMiddleOfVotingSession(out VotingSessionListEntry vs) && vs == VotingSession.list.Items[2]);
                Assert.False(s.entries[13].inMiddleOfVotingSession(out vs));
                Schedule.currentlyPlayingId = 12;
                // From id 12, the next breaknote at 38 lies beyond 21 songs of 30 seconds (630
                // seconds), more than 5 minutes.
                Assert.False(s.existsBreaknote("Empty Song Slot", 5).exists);
            }
        }
    }
}
