using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Echo.Tests
{
    public class NowPlayingTests
    {
        static void Send(TcpClient c, string s) { var b = Encoding.UTF8.GetBytes(s); c.GetStream().Write(b, 0, b.Length); }
        static bool Played(string cut) => Net.WaitFor(() => NPServer.lastSong != null && NPServer.lastSong.cut == cut);

        static string MaestroXml(string cart, string status = "PLAYING") =>
            "<nowPlaying><status>" + status + "</status><cartNumber>" + cart + "</cartNumber><title>T" + cart + "</title><artist>A</artist><actualLength>215.00</actualLength></nowPlaying>";

        [Fact]
        public void MaestroTcp()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { nowplaying = new StationConfigNowPlaying { maestro = true, bindaddress = "127.0.0.1", port = port } };
                NPServer.lastSong = null;
                var server = new TcpListener(IPAddress.Loopback, port); server.Start();
                new Echo.Maestro.NowPlaying().begin_watching();
                using (var c = server.AcceptTcpClient())
                {
                    Send(c, "Welcome to Maestro NowPlaying stream\r\n" + MaestroXml("1001") + "\r\n");
                    Assert.True(Played("1001"));
                }
                using (var c = server.AcceptTcpClient())
                {
                    Send(c, MaestroXml("1002"));
                    Assert.True(Played("1002"));
                }
                Echo.Maestro.NowPlaying.guid = "ended";
                server.Stop();
            }
        }

        [Fact]
        public void MaestroUdp()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { connectiontype = "udp", nowplaying = new StationConfigNowPlaying { maestro = true, bindaddress = "127.0.0.1", port = port } };
                NPServer.lastSong = null;
                using (var maestro = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)))
                {
                    new Echo.Maestro.NowPlayingUDP().begin_watching();
                    string rem = "0100007F:" + port.ToString("X4");
                    int local = 0;
                    Assert.True(Net.WaitFor(() => { foreach (var l in File.ReadAllLines("/proc/net/udp")) { var f = l.Trim().Split(' '); if (f[2] == rem) local = Convert.ToInt32(f[1].Split(':')[1], 16); } return local != 0; }));
                    var b = Encoding.ASCII.GetBytes(MaestroXml("2001"));
                    maestro.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, local));
                    Assert.True(Played("2001"));
                }
            }
        }

        [Fact]
        public void Jump2Go()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { mode = "jump2go", nowplaying = new StationConfigNowPlaying { bindaddress = "127.0.0.1", port = port } };
                NPServer.lastSong = null;
                var server = new TcpListener(IPAddress.Loopback, port); server.Start();
                new Jump2Go.NowPlaying().begin_watching();
                using (var c = server.AcceptTcpClient())
                {
                    Send(c, "NextEvent: CutID=9999 Type=SONG ArtistName=X SongTitle=Y Duration=1:00\r\nCutID=3001 Type=SONG ArtistName=An Artist SongTitle=A Title Duration=3:35\r\n");
                    Assert.True(Played("3001"));
                }
                Echo.Jump2Go.NowPlaying.guid = "ended";
                server.Stop();
            }
        }

        [Fact]
        public void Sps()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { mode = "sps", nowplaying = new StationConfigNowPlaying { bindaddress = "127.0.0.1", port = port, separator = "|" } };
                NPServer.lastSong = null;
                SPS.NowPlaying.NPServer();
                Assert.True(Net.WaitFor(() => { using (var c = new TcpClient("127.0.0.1", port)) Send(c, "An Artist|A Title|07|0704|3:35\r\n"); return true; }));
                Assert.True(Played("0704"));
                Assert.Equal("RENRONOR", NPServer.lastSong.category);
            }
        }

        [Fact]
        public void SpsSecond()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { nowplaying = new StationConfigNowPlaying { separator = "|" }, sps_now_playing = new StationConfigSPSNowPlaying { bindaddress = "127.0.0.1", port = port } };
                NPServer.lastSong = null;
                SPS.NowPlaying.NPServer(Program.mainStation.sps_now_playing.bindaddress, Program.mainStation.sps_now_playing.port);
                Assert.True(Net.WaitFor(() => { using (var c = new TcpClient("127.0.0.1", port)) Send(c, "An Artist|A Title|pop|1234|3:35\r\n"); return true; }));
                Assert.True(Played("1234"));
            }
        }

        [Fact]
        public void Csrds()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { mode = "csrds", nowplaying = new StationConfigNowPlaying { bindaddress = "127.0.0.1", port = port } };
                NPServer.lastSong = null;
                CSRDS.NowPlaying.NPServer();
                Assert.True(Net.WaitFor(() => { using (var c = new TcpClient("127.0.0.1", port)) Send(c, "<Playing><type>MUS</type><Cart>POP</Cart><musicid>5001</musicid><Artist>A</Artist><SongTitle>T</SongTitle><Length>3:35</Length></Playing>"); return true; }));
                Assert.True(Played("5001"));
            }
        }

        [Fact]
        public void Nexgen()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { mode = "nexgen", nowplaying = new StationConfigNowPlaying { bindaddress = "127.0.0.1", port = port } };
                NPServer.lastSong = null;
                Echo.Nexgen.NowPlaying.NPServer();
                Assert.True(Net.WaitFor(() => { using (var c = new TcpClient("127.0.0.1", port)) Send(c, "<audio><type>song</type><status>playing</status><artist>A</artist><title>T</title><number>6001</number><length_in_secs>215</length_in_secs></audio>"); return true; }));
                Assert.True(Played("6001"));
            }
        }

        [Fact]
        public void Zetta()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { nowplaying = new StationConfigNowPlaying { zetta = true, bindaddress = "127.0.0.1", port = port } };
                NPServer.lastSong = null;
                Echo.Zetta.NowPlaying.Server();
                string x = "<ZettaClipboard><LogEvents><LogEvent LogEventID=\"77\" StatusCode=\"2\"><Asset AssetID=\"7001\" AssetTypeID=\"1\" Title=\"T\"><Artist Name=\"A\"/><Resource Length=\"215.4\"/></Asset></LogEvent></LogEvents></ZettaClipboard>";
                Assert.True(Net.WaitFor(() => { using (var c = new TcpClient("127.0.0.1", port)) Send(c, x); return true; }));
                Assert.True(Played("7001"));
            }
        }

        static string Av(params string[] ev)
        {
            var s = new StringBuilder("<Document>");
            foreach (var e in ev) { var f = e.Split('|'); s.Append("<EventData><Event_Type>" + f[0] + "</Event_Type><Timestamp>" + f[1] + "</Timestamp><CutID>" + f[2] + "</CutID><Artist>A</Artist><Title>T</Title><Duration>3:35</Duration></EventData>"); }
            return s.Append("</Document>").ToString();
        }

        [Fact]
        public void AudioVault()
        {
            using (var dir = new TempDir())
            {
                Directory.CreateDirectory("np");
                File.WriteAllText("np/now.xml", Av("Music|03152024-142000|8000"));
                Program.mainStation = new Station { audiovault = new StationConfigAudioVault { np_dir = "np", np_file = "*.xml" }, nowplaying = new StationConfigNowPlaying() };
                NPServer.lastSong = null;
                AudiovaultNP.beginWatching();
                Assert.True(Net.WaitFor(() => AudiovaultNP.readOnce));
                System.Threading.Thread.Sleep(1000);
                Assert.Null(NPServer.lastSong);
                File.WriteAllText("np/now.xml", Av("Music|03152024-142500|8002", "Spot|03152024-142400|8003", "Music|03152024-142000|8000"));
                Assert.True(Played("8002"));
            }
        }

        [Fact]
        public void Wafl()
        {
            using (var dir = new TempDir())
            {
                string Pl(params string[] ev) { var s = new StringBuilder("<PlayList>"); foreach (var e in ev) { var f = e.Split('|'); s.Append("<PlayListEntry><StartTime>" + f[0] + "</StartTime><FullCut>" + f[2] + "</FullCut><Id>" + f[2] + "</Id><Category>" + f[1] + "</Category><Artist>A</Artist><Title>T</Title><Duration>215000</Duration></PlayListEntry>"); } return s.Append("</PlayList>").ToString(); }
                File.WriteAllText("np.xml", Pl("Fri Mar 15 14:20:00 2024|MUS|9000"));
                Program.mainStation = new Station { wafl = new StationConfigWAFL { np_file = "np.xml", category = "mus, gold" }, nowplaying = new StationConfigNowPlaying() };
                NPServer.lastSong = null;
                WAFL.beginWatching();
                Assert.True(Net.WaitFor(() => WAFL.readOnce));
                System.Threading.Thread.Sleep(1000);
                Assert.Null(NPServer.lastSong);
                File.WriteAllText("np.xml", Pl("Fri Mar 15 14:20:00 2024|MUS|9000", "Fri Mar 15 14:24:00 2024|SPOT|9003", "Fri Mar 15 14:25:00 2024|Gold|9002"));
                Assert.True(Played("9002"));
            }
        }

        [Fact]
        public void Forwarding()
        {
            using (new TempDir())
            {
                int port = Net.FreePort();
                Program.mainStation = new Station { nowplaying = new StationConfigNowPlaying { forwarding = new StationConfigNowPlayingForwarding { bindaddress = "127.0.0.1", port = port } } };
                new ForwardingServer();
                var song = new SS32Event { CatId = "POP", CutId = "1234", Title = "A Title", Artist = "An Artist", Len = "3:35" };
                var slot = new SS32Event { CatId = "RENRONOR", CutId = "0802", Title = "Slot", Artist = "Echo", Len = "180" };
                using (var c = new TcpClient()) 
                {
                    Assert.True(Net.WaitFor(() => { c.Connect("127.0.0.1", port); return true; }));
                    System.Threading.Thread.Sleep(500); // the server adds the client on its own thread
                    var r = new BinaryReader(c.GetStream());
                    NPServer.HandleSS32Event(song);
                    Assert.Equal(ForwardingServer.get_message_from_song(song), Encoding.UTF8.GetString(r.ReadBytes(132)));
                    Program.mainStation.nowplaying.forwarding.only_renronor_songs = true;
                    NPServer.HandleSS32Event(song);
                    NPServer.HandleSS32Event(slot);
                    Assert.Equal(ForwardingServer.get_message_from_song(slot), Encoding.UTF8.GetString(r.ReadBytes(132)));
                }
            }
        }

        [Fact]
        public void LastPlaceholderIsLoadedAtNextStart()
        {
            using (new TempDir())
            {
                Program.mainStation = new Station { nowplaying = new StationConfigNowPlaying() };
                NPServer.HandleSS32Event(new SS32Event { CatId = "RENRONOR", CutId = "0915" });
                Assert.True(Net.WaitFor(() => File.ReadAllText(LastPlaceholder.filename) == "0915"));
                NPServer.lastPlaceholder = null;
                NPServer.loadLastPlaceholder();
                Assert.Equal(new[] { 9, 15 }, new[] { NPServer.lastPlaceholder._hour, NPServer.lastPlaceholder._seq });
                File.WriteAllText(LastPlaceholder.filename, "xx");
                NPServer.loadLastPlaceholder();
                Assert.Equal("0915", NPServer.lastPlaceholder.placeholder);
            }
        }

        [Fact]
        public void MaestroFiltersOnStatusCartTypeCategoryAndDeck()
        {
            Program.mainStation = new Station { nowplaying = new StationConfigNowPlaying() };
            Func<string, string, string, string, bool> valid = (status, type, cat, deck) =>
                new Echo.Maestro.NowPlayingEntry { status = status, cartType = type, category = cat, wrkstnPlayline = deck }.is_valid_song();
            Assert.True(valid("Playing ", null, null, null));
            Assert.False(valid("STOPPED", null, null, null));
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
                Echo.Maestro.NowPlaying.last_received_cut = Echo.Maestro.NowPlayingUDP.last_received_cut = Echo.Jump2Go.NowPlaying.last_received_cut = "1001";
                Echo.Maestro.NowPlaying.last_received_time = Echo.Maestro.NowPlayingUDP.last_received_time = Echo.Jump2Go.NowPlaying.last_received_time = DateTime.Now.AddSeconds(-ago);
                Assert.Equal(new[] { ago < 5, ago < 5, ago < 5, false, false, false },
                    new[] { maestro.is_duplicate_data("1001"), udp.is_duplicate_data("1001"), j2g.is_duplicate_data("1001"), maestro.is_duplicate_data("1002"), udp.is_duplicate_data("1002"), j2g.is_duplicate_data("1002") });
            }
        }

        [Fact]
        public void Jump2GoFieldsSpanToTheNextKey()
        {
            var e = new Echo.Jump2Go.NowPlayingEntry("CutID=3001 Type=SONG ArtistName=An Artist SongTitle=A Title Duration=3:35").getSS32Event();
            Assert.Equal(new[] { "3001", "SONG", "An Artist", "A Title", "3:35", "" }, new[] { e.CutId, e.Type, e.Artist, e.Title, e.Len, e.CatId });
            Assert.False(new Echo.Jump2Go.NowPlayingEntry("CutID=3001 Type=SONG ArtistName=An Artist SongTitle=A Title").isValid());
        }
    }
}
