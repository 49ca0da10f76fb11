/*
 * Drives each now-playing reader with the input its play-out system would send, over TCP, UDP or
 * files, and checks the form fields posted to Renronor.Server, as well as the forwarding server,
 * last-placeholder storage, the Maestro song filter and duplicate detection. Run sets the static
 * Program.mainStation and points the reader's port and the post URL at free loopback ports; Posted
 * turns each recorded post into one pipe-joined line. Readers keep static state, so tests set guid
 * to stop a reader from reconnecting and preset last_received_cut and last_received_time to build
 * a duplicate window.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Echo.Tests
{
    /// <summary>
    /// Each test plays the play-out system's part over loopback or with files, starts the listener
    /// the way Program.StartEchoThread does, and reads back what reached the RENRONOR stand-in.
    /// </summary>
    public class NowPlayingTests
    {
        /// <summary>
        /// A working folder and the RENRONOR stand-in on a free port; nowplaying.url points at it and
        /// nowplaying.bindaddress:port is loopback on a free port.
        /// </summary>
        sealed class Run : IDisposable
        {
            /// <summary>
            /// Created first, so later setup runs inside the temporary folder, which Dispose
            /// removes.
            /// </summary>
            readonly TempDir dir = new TempDir();
            /// <summary>
            /// The port the reader under test binds or connects to, as set in nowplaying.port.
            /// </summary>
            public readonly int Port = Net.FreePort();
            public readonly string Url;

            public Run(Station station, bool standIn = true)
            {
                // The HTTP server gets a free port of its own, separate from the reader's.
                Url = "http://127.0.0.1:" + Net.FreePort() + "/nowplaying";
                Program.mainStation = station;
                // Settings the test passed in are kept; only the address, port and URL are
                // overwritten.
                station.nowplaying = station.nowplaying ?? new StationConfigNowPlaying();
                station.nowplaying.bindaddress = "127.0.0.1";
                station.nowplaying.port = Port;
                station.nowplaying.url = Url;
                // Passing false leaves the server down, so a test can start it later or check a
                // path that does not post.
                if (standIn) Start();
            }

            public void Start() { Renronor.Server.Start(new Uri(Url).Port, "renronor"); }

            /// <summary>
            /// Waits for n posts, then gives each as "category|cut|artist|title|length|type".
            /// </summary>
            public string[] Posted(int n)
            {
                // The wait's result is not checked; a shortfall shows up as a mismatch in the
                // caller's Assert.Equal.
                Net.WaitFor(() => Renronor.Server.Requests().Count >= n);
                // A form without a category gives an empty first field, so a Maestro play reads
                // like "|1001|A|T1001|215|SONG".
                return Renronor.Server.Requests().Select(r => string.Join("|", new[] { "category", "cut", "artist", "title", "length", "type" }.Select(k => (string)r["form"][k]))).ToArray();
            }

            public void Dispose()
            {
                Renronor.Server.Stop();
                dir.Dispose();
            }
        }

        static void Send(TcpClient c, string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            c.GetStream().Write(b, 0, b.Length);
        }

        /// <summary>
        /// Connects to a listener the program runs (retrying until it listens) and sends the text.
        /// </summary>
        static void SendTo(int port, string s)
        {
            Assert.True(Net.WaitFor(() => { using (var c = new TcpClient("127.0.0.1", port)) Send(c, s); return true; }));
        }

        /// <summary>
        /// One Maestro record ending in CRLF; its actualLength of 215.00 is posted as 215.
        /// </summary>
        static string Maestro(string cart, string status = "PLAYING", string deck = "A") =>
            "<nowPlaying><status>" + status + "</status><cartNumber>" + cart + "</cartNumber><title>T" + cart + "</title><artist>A</artist>" +
            "<actualLength>215.00</actualLength><wrkstnPlayline>" + deck + "</wrkstnPlayline></nowPlaying>\r\n";

        [Fact]
        public void MaestroTcpReaderConnectsFiltersDropsRepeatsAndReconnects()
        {
            // valid_decks "A" means plays on deck B are dropped.
            using (var run = new Run(new Station { nowplaying = new StationConfigNowPlaying { maestro = true, valid_decks = "A" } }))
            {
                // The test listens and the Maestro reader connects out to it, so accepting a
                // connection shows the reader is running.
                var maestro = new TcpListener(IPAddress.Loopback, run.Port);
                maestro.Start();
                new Echo.Maestro.NowPlaying().begin_watching();
                using (var c = maestro.AcceptTcpClient())
                {
                    // After the welcome line come a valid play, a deck-B play that is filtered
                    // out, and a repeat of 1001 that falls in the duplicate window, so exactly one
                    // post is expected.
                    Send(c, "Welcome to Maestro NowPlaying stream\r\n" + Maestro("1001") + Maestro("1099", deck: "B") + Maestro("1001"));
                    Assert.Equal(new[] { "|1001|A|T1001|215|SONG" }, run.Posted(1));
                }
                // The first connection has been closed, so a second accept shows the reader
                // reconnected by itself.
                using (var c = maestro.AcceptTcpClient())
                {
                    // The STOPPED record is dropped; 1002 is a new cut and is posted.
                    Send(c, Maestro("1098", status: "STOPPED") + Maestro("1002"));
                    Assert.Equal(new[] { "|1001|A|T1001|215|SONG", "|1002|A|T1002|215|SONG" }, run.Posted(2));
                    Echo.Maestro.NowPlaying.guid = "ended"; // the reader does not come back after this drop
                }
                maestro.Stop();
            }
        }

        [Fact]
        public void MaestroUdpReaderTakesDatagramsOnTheConfiguredPortAndRecyclingRenewsItsSocket()
        {
            // connectiontype "udp" selects datagrams instead of a TCP connection.
            using (var run = new Run(new Station { connectiontype = "udp", nowplaying = new StationConfigNowPlaying { maestro = true } }))
            using (var maestro = new UdpClient())
            {
                // Maestro sends to the configured address and port from a port of its own; the reader's socket is known by its inode.
                Func<string[]> sockets = () => File.ReadAllLines("/proc/net/udp").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(f => f[1] == "0100007F:" + run.Port.ToString("X4")).Select(f => f[9]).ToArray();
                Action<string> send = d => { byte[] b = Encoding.UTF8.GetBytes(d); maestro.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, run.Port)); };
                var reader = new Echo.Maestro.NowPlayingUDP();
                reader.begin_watching();
                // /proc/net/udp gives the local address in hex, IPv4 bytes reversed and port in
                // hex, so loopback port 5000 reads "0100007F:1388"; exactly one such line means a
                // single reader socket.
                Assert.True(Net.WaitFor(() => sockets().Length == 1));
                // Dropped because of its STOPPED status.
                send(Maestro("2099", status: "STOPPED"));
                // The welcome text and the play arrive in one datagram, and the non-ASCII title
                // checks that the text is decoded as UTF-8 on its way to the post.
                send("Welcome to Maestro NowPlaying stream" + Maestro("2001").Replace("T2001", "Café"));
                Assert.Equal(new[] { "|2001|A|Café|215|SONG" }, run.Posted(1));
                // Recycling replaces the reader's socket, with no second reader beside it.
                string first = sockets()[0];
                // The recycling event handler is called directly; the reader ignores its sender
                // and arguments.
                reader.recycling_event(null, null);
                // A new inode on the same port shows the socket was replaced rather than a second
                // one added.
                Assert.True(Net.WaitFor(() => sockets().Length == 1 && sockets()[0] != first));
                send(Maestro("2002"));
                Assert.Equal(new[] { "|2001|A|Café|215|SONG", "|2002|A|T2002|215|SONG" }, run.Posted(2));
            }
        }

        [Fact]
        public void Jump2GoReaderTakesLinesAndDropsNextEvent()
        {
            // mode "jump2go" picks the Jump2Go settings for this reader.
            using (var run = new Run(new Station { mode = "jump2go" }))
            {
                var j2g = new TcpListener(IPAddress.Loopback, run.Port);
                j2g.Start();
                new Echo.Jump2Go.NowPlaying().begin_watching();
                using (var c = j2g.AcceptTcpClient())
                {
                    // The NextEvent line is dropped; in the other line, values with spaces run up
                    // to the next key, and Duration is posted as 3:35.
                    Send(c, "NextEvent: CutID=3099 Type=SONG ArtistName=X SongTitle=Y Duration=1:00\r\n" +
                            "CutID=3001 Type=SONG ArtistName=An Artist SongTitle=A Title Duration=3:35\r\n");
                    Assert.Equal(new[] { "|3001|An Artist|A Title|3:35|SONG" }, run.Posted(1));
                    Echo.Jump2Go.NowPlaying.guid = "ended"; // the reader does not come back after this drop
                }
                j2g.Stop();
            }
        }

        /// <summary>
        /// Starts a reader and sends it a line, recycles it, and gives whether the play-out side sees the
        /// old connection closed once the new one is up; then ends the new reader.
        /// </summary>
        static bool RecyclingClosesTheOldConnection(int port, Action start, Action recycle, Action end)
        {
            var playout = new TcpListener(IPAddress.Loopback, port);
            playout.Start();
            start();
            using (var old = playout.AcceptTcpClient())
            {
                Send(old, "Welcome to Maestro NowPlaying stream\r\n");
                // The recycle has to open a new connection, which the next accept waits for.
                recycle();
                using (var c = playout.AcceptTcpClient())
                {
                    // With a 5 second timeout, a connection left open makes Read throw
                    // IOException, giving false instead of hanging.
                    old.ReceiveTimeout = 5000;
                    // Read returns 0 only when the reader has closed its end.
                    try { return old.GetStream().Read(new byte[1], 0, 1) == 0; }
                    catch (IOException) { return false; }
                    finally { end(); playout.Stop(); }
                }
            }
        }

        [Fact]
        public void MaestroRecyclingClosesTheOldConnection()
        {
            // With recycle_overlap_seconds at 0, the old connection is expected to close within
            // the helper's 5 second read timeout; no post is made, so no server is started.
            using (var run = new Run(new Station { nowplaying = new StationConfigNowPlaying { maestro = true, recycle_overlap_seconds = 0 } }, standIn: false))
            {
                var maestro = new Echo.Maestro.NowPlaying();
                // The end action sets guid to "ended" so the reader stops instead of reconnecting
                // once the listener stops.
                Assert.True(RecyclingClosesTheOldConnection(run.Port, maestro.begin_watching, () => maestro.recycling_event(null, null), () => Echo.Maestro.NowPlaying.guid = "ended"));
            }
        }

        [Fact]
        public void Jump2GoRecyclingClosesTheOldConnection()
        {
            using (var run = new Run(new Station { mode = "jump2go", nowplaying = new StationConfigNowPlaying { recycle_overlap_seconds = 0 } }, standIn: false))
            {
                var j2g = new Echo.Jump2Go.NowPlaying();
                Assert.True(RecyclingClosesTheOldConnection(run.Port, j2g.begin_watching, () => j2g.recycling_event(null, null), () => Echo.Jump2Go.NowPlaying.guid = "ended"));
            }
        }

        [Fact]
        public void SpsModeListenerSkipsLiveAndNamesPlaceholdersRenronor()
        {
            // Lines are artist|title|category|cut|length; the line in category Live is skipped and
            // category 07 is posted as RENRONOR.
            using (var run = new Run(new Station { mode = "sps", nowplaying = new StationConfigNowPlaying { separator = "|" } }))
            {
                SPS.NowPlaying.NPServer();
                SendTo(run.Port, "Host|Talk|Live|0101|0:00\r\nAn Artist|A Title|07|0704|3:35\r\n");
                Assert.Equal(new[] { "RENRONOR|0704|An Artist|A Title|3:35|SONG" }, run.Posted(1));
            }
        }

        [Fact]
        public void SpsSecondListenerSplitsLinesBySeparator()
        {
            // A second SPS listener on its own address and port, set under sps_now_playing rather
            // than nowplaying.
            using (var run = new Run(new Station { sps_now_playing = new StationConfigSPSNowPlaying { bindaddress = "127.0.0.1", port = Net.FreePort() } }))
            {
                SPS.NowPlaying.NPServer(Program.mainStation.sps_now_playing.bindaddress, Program.mainStation.sps_now_playing.port);
                // Each line holds the same five fields split on the -\|- marker, with spaces
                // around the values.
                SendTo(Program.mainStation.sps_now_playing.port, string.Join("\r\n",
                    @" A -\|- T -\|- Pop -\|- 1234 -\|- 3:35",
                    @"A-\|-T-\|-Imaging-\|-ID01-\|-0:05", @"A-\|-T-\|-Break Note-\|-BN01-\|-0:00", @"A-\|-T-\|-BreakNote-\|-BN02-\|-0:00",
                    @"A-\|-T-\|-07 Songs-\|-0705-\|-3:00", @"A-\|-T-\|-Music 07-\|-0706-\|-3:00", @"A-\|-T-\|-08-\|-0707-\|-3:00") + "\n");
                // Values are trimmed and categories lower-cased; Imaging and both break-note
                // spellings are skipped; 07 Songs and Music 07 become RENRONOR, while 08 stays as
                // it is.
                Assert.Equal(new[] { "pop|1234|A|T|3:35|SONG", "RENRONOR|0705|A|T|3:00|SONG", "RENRONOR|0706|A|T|3:00|SONG", "08|0707|A|T|3:00|SONG" }, run.Posted(4));
            }
        }

        [Fact]
        public void Ss32RecordsBecomeEventsAndAPlaceholderPlayIsSaved()
        {
            using (var run = new Run(new Station { inboxpath = "RN" }))
            {
                // Starts the SS32 listener on nowplaying.bindaddress and port.
                new NPServer();
                // Records come from ForwardingServer's own formatter, so the listener is fed the
                // same record layout the forwarder sends.
                Func<string, string, string> record = (cat, cut) => ForwardingServer.get_message_from_song(new SS32Event { CatId = cat, CutId = cut, Title = "A Title", Artist = "An Artist", Len = "215" });
                // Both records go out in one write with nothing between them, so the listener has
                // to split them itself.
                SendTo(run.Port, record("POP", "0704") + record("rn", "0802"));
                Assert.Equal(new[] { "POP|0704|An Artist|A Title|215|SONG", "rn|0802|An Artist|A Title|215|SONG" }, run.Posted(2));
                // Only the record in category rn is stored as the last placeholder.
                Assert.True(Net.WaitFor(() => File.ReadAllText(LastPlaceholder.filename) == "0802"));
            }
        }

        [Fact]
        public void CsrdsListenerTakesPlayingDocuments()
        {
            using (var run = new Run(new Station { mode = "csrds" }))
            {
                // Only root elements named exactly Playing are taken; the category comes from
                // Cart, and type SPT is posted as PRO while MUS is posted as SONG.
                CSRDS.NowPlaying.NPServer();
                string Doc(string root, string type, string id) => "<" + root + "><type>" + type + "</type><Cart>POP</Cart><musicid>" + id +
                    "</musicid><Artist>A</Artist><SongTitle>T</SongTitle><Length>3:35</Length></" + root + ">";
                // Documents are read whether they follow each other directly or are separated by
                // CRLF.
                SendTo(run.Port, Doc("playing", "MUS", "5099") + Doc("Playing", "MUS", "5001") + "\r\n" + Doc("Playing", "SPT", "5002"));
                Assert.Equal(new[] { "POP|5001|A|T|3:35|SONG", "POP|5002|A|T|3:35|PRO" }, run.Posted(2));
            }
        }

        [Fact]
        public void NexgenListenerTakesPlayingSongsAndRenronorCommands()
        {
            using (var run = new Run(new Station { mode = "nexgen" }))
            {
                // Only type song with status playing, in any case, is posted; a macro titled Begin
                // Song Replacement is posted under RENRONOR, while the spot and the cued song are
                // dropped.
                Echo.Nexgen.NowPlaying.NPServer();
                string Doc(string type, string status, string title, string number) => "<audio><type>" + type + "</type><status>" + status +
                    "</status><artist>A</artist><title>" + title + "</title><number>" + number + "</number><length_in_secs>215</length_in_secs></audio>";
                SendTo(run.Port, Doc("spot", "playing", "Ad", "6099") + Doc("song", "cued", "T", "6098") + Doc("Song", "Playing", "T", "6001") + Doc("macro", "playing", "Begin Song Replacement", "0802"));
                Assert.Equal(new[] { "|6001|A|T|215|SONG", "RENRONOR|0802|A|Begin Song Replacement|215|SONG" }, run.Posted(2));
            }
        }

        [Fact]
        public void ZettaListenerSendsEachPlayingLogEventOnce()
        {
            using (var run = new Run(new Station { nowplaying = new StationConfigNowPlaying { zetta = true } }))
            {
                // A log event is posted when its StatusCode is 2, and only once per LogEventID; a
                // Length of 215.4 seconds is posted as 3:35.
                Echo.Zetta.NowPlaying.Server();
                string Clip(string id, string status, string asset) => "<ZettaClipboard><LogEvents><LogEvent LogEventID=\"" + id + "\" StatusCode=\"" + status +
                    "\"><Asset AssetID=\"" + asset + "\" AssetTypeID=\"1\" Title=\"T\"><Artist Name=\"A\"/><Resource Length=\"215.4\"/></Asset></LogEvent></LogEvents></ZettaClipboard>";
                SendTo(run.Port, Clip("71", "2", "7001") + Clip("71", "2", "7001") + Clip("72", "1", "7099") + Clip("73", "2", "7002"));
                Assert.Equal(new[] { "|7001|A|T|3:35|SONG", "|7002|A|T|3:35|SONG" }, run.Posted(2));
            }
        }

        /// <summary>
        /// Each "type|timestamp|cut" string becomes one EventData element with the timestamp in
        /// MMddyyyy-HHmmss form.
        /// </summary>
        static string AvFile(params string[] events) => "<Document>" + string.Concat(events.Select(e => e.Split('|')).Select(f =>
            "<EventData><Event_Type>" + f[0] + "</Event_Type><Timestamp>" + f[1] + "</Timestamp><CutID>" + f[2] +
            "</CutID><Artist>A</Artist><Title>T</Title><Duration>3:35</Duration></EventData>")) + "</Document>";

        [Fact]
        public void AudioVaultFilesGiveNewerMusicEvents()
        {
            using (var run = new Run(new Station { audiovault = new StationConfigAudioVault { np_dir = "np", np_file = "*.xml" } }))
            {
                Directory.CreateDirectory("np");
                // The first read only records what is already there; readOnce shows it happened,
                // so 8000 is never posted.
                File.WriteAllText("np/now.xml", AvFile("Music|03152024-142000|8000"));
                AudiovaultNP.beginWatching();
                Assert.True(Net.WaitFor(() => AudiovaultNP.readOnce));
                // A .txt file does not match np_file, so 8099 is never posted even though it is
                // the newest.
                File.WriteAllText("np/now.txt", AvFile("Music|03152024-150000|8099"));
                // Spot events and events no newer than the last one seen are skipped; the two
                // newer music events are posted oldest first, although the file lists them newest
                // first.
                File.WriteAllText("np/now.xml", AvFile("Music|03152024-143000|8004", "Spot|03152024-142700|8003", "Music|03152024-142500|8002", "Music|03152024-142000|8000"));
                Assert.Equal(new[] { "|8002|A|T|3:35|SONG", "|8004|A|T|3:35|SONG" }, run.Posted(2));
                // Another matching file in the same folder is also watched, and its newer event
                // follows.
                File.WriteAllText("np/next.xml", AvFile("Music|03152024-143500|8006"));
                Assert.Equal(new[] { "|8002|A|T|3:35|SONG", "|8004|A|T|3:35|SONG", "|8006|A|T|3:35|SONG" }, run.Posted(3));
            }
        }

        /// <summary>
        /// Each "start|category|id" string becomes one entry; a Duration of 215400 milliseconds is
        /// posted as 215 seconds.
        /// </summary>
        static string WaflFile(params string[] entries) => "<PlayList>" + string.Concat(entries.Select(e => e.Split('|')).Select(f =>
            "<PlayListEntry><StartTime>" + f[0] + "</StartTime><FullCut>" + f[1] + "/" + f[2] + "</FullCut><Id>" + f[2] + "</Id><Category>" + f[1] +
            "</Category><Artist>A</Artist><Title>T</Title><Duration>215400</Duration></PlayListEntry>")) + "</PlayList>";

        [Fact]
        public void WaflFileGivesNewerEntriesInItsCategories()
        {
            // Categories are a comma-separated list matched after trimming and ignoring case.
            using (var run = new Run(new Station { wafl = new StationConfigWAFL { np_file = "np.xml", category = "mus, Gold" } }))
            {
                File.WriteAllText("np.xml", WaflFile("Fri Mar 15 14:20:00 2024|MUS|9000"));
                WAFL.beginWatching();
                Assert.True(Net.WaitFor(() => WAFL.readOnce));
                // The padded Gold entry is posted with its category trimmed and lower-cased; SPOT
                // is not in the list, and 9000 was seen on the first read.
                File.WriteAllText("np.xml", WaflFile("Fri Mar 15 14:25:00 2024| Gold |9002", "Fri Mar 15 14:24:00 2024|SPOT|9003", "Fri Mar 15 14:20:00 2024|MUS|9000"));
                Assert.Equal(new[] { "gold|9002|A|T|215|SONG" }, run.Posted(1));
            }
        }

        [Fact]
        public void PostsReachRenronorInOrderOnceItIsUp()
        {
            // The server is down at first, so the posts made below have to be held until it comes
            // up.
            using (var run = new Run(new Station { apikey = "K1", nowplaying = new StationConfigNowPlaying { user = "u", pass = "p" } }, standIn: false))
            {
                NPServer.HandleSS32Event(new SS32Event { CatId = "POP", CutId = "1234", Artist = "A", Title = "T", Len = "3:35", Type = "SONG" });
                NPServer.HandleSS32Event(new SS32Event { CatId = "RENRONOR", CutId = "0802", Artist = "B", Title = "U", Len = "180", Type = "SONG" });
                // Gives both posts time to be tried and fail while nothing listens.
                Thread.Sleep(1000);
                run.Start();
                Assert.Equal(new[] { "POP|1234|A|T|3:35|SONG", "RENRONOR|0802|B|U|180|SONG" }, run.Posted(2));
                var r = Renronor.Server.Requests()[0];
                // The post goes to nowplaying.url as POST, with the station apikey as key and the
                // nowplaying user and password.
                Assert.Equal(new[] { "POST", run.Url, "K1", "u", "p" }, new[] { (string)r["verb"], (string)r["url"], (string)r["form"]["key"], (string)r["form"]["username"], (string)r["form"]["password"] });
            }
        }

        [Fact]
        public void ForwardingClientsGetTheRecordOfEachPlay()
        {
            using (var run = new Run(new Station { nowplaying = new StationConfigNowPlaying { forwarding = new StationConfigNowPlayingForwarding { bindaddress = "127.0.0.1", port = Net.FreePort() } } }, standIn: false))
            using (var client = new TcpClient())
            {
                // An empty URL keeps plays from being posted, so only forwarding is exercised.
                Program.mainStation.nowplaying.url = "";
                new ForwardingServer();
                Assert.True(Net.WaitFor(() => { client.Connect("127.0.0.1", Program.mainStation.nowplaying.forwarding.port); return true; }));
                Thread.Sleep(500); // the server adds the client on its own thread
                var song = new SS32Event { CatId = "POP", CutId = "1234", Title = "A Title", Artist = "An Artist", Len = "3:35" };
                var slot = new SS32Event { CatId = "RENRONOR", CutId = "0802", Title = "Slot", Artist = "Echo", Len = "180" };
                var reader = new BinaryReader(client.GetStream());
                // Each forwarded record is 132 bytes, so one fixed-size read takes exactly one
                // record.
                Func<string> next = () => Encoding.UTF8.GetString(reader.ReadBytes(132));
                NPServer.HandleSS32Event(song);
                NPServer.HandleSS32Event(slot);
                // Plays that follow at once each arrive whole, in either order.
                Assert.Equal(new[] { song, slot }.Select(ForwardingServer.get_message_from_song).OrderBy(r => r), new[] { next(), next() }.OrderBy(r => r));
                // With only_renronor_songs set, the POP play is not forwarded, so the next record
                // has to be the RENRONOR one.
                Program.mainStation.nowplaying.forwarding.only_renronor_songs = true;
                NPServer.HandleSS32Event(song);
                NPServer.HandleSS32Event(slot);
                Assert.Equal(ForwardingServer.get_message_from_song(slot), next());
            }
        }

        [Fact]
        public void ForwardingStopReleasesPortAndClientsForTheNextStart()
        {
            using (var run = new Run(new Station { nowplaying = new StationConfigNowPlaying { forwarding = new StationConfigNowPlayingForwarding { bindaddress = "127.0.0.1", port = Net.FreePort() } } }, standIn: false))
            using (var first = new TcpClient { ReceiveTimeout = 5000 })
            using (var second = new TcpClient { ReceiveTimeout = 5000 })
            {
                int port = Program.mainStation.nowplaying.forwarding.port;
                new ForwardingServer();
                Assert.True(Net.WaitFor(() => { first.Connect("127.0.0.1", port); return true; }));
                Thread.Sleep(500); // the server adds the client on its own thread
                // Stopping closes client connections, so the pending Read returns 0 for end of
                // stream.
                ForwardingServer.Server.stop();
                Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1));
                // Starting again on the same port shows that stop released it.
                new ForwardingServer();
                Assert.True(Net.WaitFor(() => { second.Connect("127.0.0.1", port); return true; }));
                Thread.Sleep(500);
                // broadcast sends the text as given, so nine bytes carry all of it.
                ForwardingServer.Server.broadcast("a record\r");
                Assert.Equal("a record\r", Encoding.UTF8.GetString(new BinaryReader(second.GetStream()).ReadBytes(9)));
                ForwardingServer.Server.stop();
            }
        }

        [Fact]
        public void LastPlaceholderIsSavedAndLoadedAtNextStart()
        {
            using (new TempDir())
            {
                Program.mainStation = new Station { nowplaying = new StationConfigNowPlaying() };
                // A RENRONOR play is stored by its cut in LastPlaceholder.filename.
                NPServer.HandleSS32Event(new SS32Event { CatId = "RENRONOR", CutId = "0915" });
                Assert.True(Net.WaitFor(() => File.ReadAllText(LastPlaceholder.filename) == "0915"));
                NPServer.lastPlaceholder = null;
                NPServer.loadLastPlaceholder();
                // "0915" is read as hour 9 and sequence 15, the first two digits and the last two.
                Assert.Equal(new[] { 9, 15 }, new[] { NPServer.lastPlaceholder._hour, NPServer.lastPlaceholder._seq });
                File.WriteAllText(LastPlaceholder.filename, "xx");
                // Unreadable content leaves the placeholder loaded before it in place.
                NPServer.loadLastPlaceholder();
                Assert.Equal("0915", NPServer.lastPlaceholder.placeholder);
            }
        }

        [Fact]
        public void MaestroFiltersOnStatusCartTypeCategoryAndDeck()
        {
            // With no lists configured only the status counts, and it is compared trimmed and
            // ignoring case.
            Program.mainStation = new Station { nowplaying = new StationConfigNowPlaying() };
            Func<string, string, string, string, bool> valid = (status, type, cat, deck) =>
                new Echo.Maestro.NowPlayingEntry { status = status, cartType = type, category = cat, wrkstnPlayline = deck }.is_valid_song();
            Assert.True(valid("Playing ", null, null, null));
            Assert.False(valid("STOPPED", null, null, null));
            // Once lists are set, each one is comma-separated and compared trimmed and ignoring
            // case; a missing cart type or an empty deck then fails.
            Program.mainStation.nowplaying.valid_cart_types = "song, ldr";
            Program.mainStation.nowplaying.valid_categories = "MUS";
            Program.mainStation.nowplaying.valid_decks = "a,B";
            Assert.True(valid("PLAYING", " Song", "mus", "b"));
            Assert.False(valid("PLAYING", "SPOT", "MUS", "A"));
            Assert.False(valid("PLAYING", null, "MUS", "A"));
            Assert.False(valid("PLAYING", "LDR", "NEWS", "A"));
            Assert.False(valid("PLAYING", "LDR", "MUS", "C"));
            Assert.False(valid("PLAYING", "LDR", "MUS", ""));
        }

        [Fact]
        public void RepeatOfOneCutWithinFiveSecondsIsDuplicate()
        {
            var maestro = new Echo.Maestro.NowPlaying();
            var udp = new Echo.Maestro.NowPlayingUDP();
            var j2g = new Echo.Jump2Go.NowPlaying();
            foreach (int ago in new[] { 1, 6 })
            {
                // All three readers share this check; the same cut within five seconds is a
                // duplicate, so one second ago gives true, six seconds ago gives false, and a
                // different cut is never a duplicate.
                Echo.Maestro.NowPlaying.last_received_cut = Echo.Maestro.NowPlayingUDP.last_received_cut = Echo.Jump2Go.NowPlaying.last_received_cut = "1001";
                Echo.Maestro.NowPlaying.last_received_time = Echo.Maestro.NowPlayingUDP.last_received_time = Echo.Jump2Go.NowPlaying.last_received_time = DateTime.Now.AddSeconds(-ago);
                Assert.Equal(new[] { ago < 5, ago < 5, ago < 5, false, false, false },
                    new[] { maestro.is_duplicate_data("1001"), udp.is_duplicate_data("1001"), j2g.is_duplicate_data("1001"), maestro.is_duplicate_data("1002"), udp.is_duplicate_data("1002"), j2g.is_duplicate_data("1002") });
            }
        }

        [Fact]
        public void Jump2GoFieldsSpanToTheNextKey()
        {
            // A tab and double spaces still separate keys; the title keeps its inner spaces and
            // parentheses up to the next key, and with no category the field is empty.
            var e = new Echo.Jump2Go.NowPlayingEntry("CutID=3001\tType=SONG ArtistName=An Artist  SongTitle=A Title (Live) Duration=3:35 ").getSS32Event();
            Assert.Equal(new[] { "3001", "SONG", "An Artist", "A Title (Live)", "3:35", "" }, new[] { e.CutId, e.Type, e.Artist, e.Title, e.Len, e.CatId });
            // An entry without Duration is not valid.
            Assert.False(new Echo.Jump2Go.NowPlayingEntry("CutID=3001 Type=SONG ArtistName=An Artist SongTitle=A Title").isValid());
        }
    }
}
