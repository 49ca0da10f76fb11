using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Echo.Tests
{
    /// <summary>
    /// The RENRONOR stand-in, in-process, over the data folder "srv" of the working folder.
    /// </summary>
    sealed class RenronorStandIn : IDisposable
    {
        public readonly int Port = Net.FreePort();
        public RenronorStandIn() { Renronor.Server.Start(Port, "srv"); }
        public string Url(string path) { return "http://127.0.0.1:" + Port + path; }
        /// <summary>
        /// The parent folder is created first so nested data paths like "songs/K1.txt" can be
        /// written.
        /// </summary>
        public void Data(string file, string text) { Directory.CreateDirectory(Path.GetDirectoryName("srv/" + file)); File.WriteAllText("srv/" + file, text); }
        public JObject[] Received(string path) { return Renronor.Server.Requests().Where(r => (string)r["path"] == path).ToArray(); }
        /// <summary>
        /// Names in "files" are relative to the srv data folder.
        /// </summary>
        public string FileText(JObject request, int i = 0) { return File.ReadAllText("srv/" + (string)request["files"][i]); }
        public void Dispose() { Renronor.Server.Stop(); }

        /// <summary>
        /// A station that polls this stand-in, with a fresh copy state.
        /// </summary>
        public Station Station(string mode = "ss32")
        {
            // Program, Takeover and NPServer keep static state across tests. All of it is cleared
            // here so an earlier test's last song, forced full update or daily copies cannot
            // change this test's results.
            Program.last = null;
            Program.forceFull = false;
            Program.dailyCopiedPlaceholders.Clear();
            Takeover.Disable();
            NPServer.lastSong = null;
            NPServer.lastPlaceholder = null;
            // Assigning mainStation makes this the station that Program reads. It is also returned
            // so a test can change single fields before polling.
            return Program.mainStation = new Station
            {
                apikey = "K1", mode = mode, updateurl = Url("/update"), api_url = Url("/api"), audiodir = "audio", outputdir = "out",
                inboxpath = "rn", prefix = "", extension = "mp3", placeholder_prefix = "RN", updateinterval = 10,
                nowplaying = new StationConfigNowPlaying { user = "u", pass = "p w", url = Url("/nowplaying") },
                echologs = new StationConfigEchoLogs { url = Url("/echologs") }
            };
        }

        public static void Poll()
        {
            // OnTimedEvent is private, so reflection is the only way in. The sender and event
            // arguments are both passed as null, so the handler must not read them. If the method
            // is renamed, GetMethod returns null and every poll test fails here.
            typeof(Program).GetMethod("OnTimedEvent", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });
        }

        /// <summary>
        /// The file text names its source path, so each copy shows which source file it came from.
        /// </summary>
        public static void Audio(string path) { File.WriteAllText(path, "audio of " + path); }
    }

    public class RenronorJobsTests
    {
        [Fact]
        public void StartDownloadsConfigurationSavesItAndBacksUpTheOldOne()
        {
            // TempDir comes first because the server and all relative paths ("srv", "audio",
            // "out") resolve against the working folder it sets.
            using (new TempDir())
            using (var s = new RenronorStandIn())
            {
                string served = "<Station><apikey>K1</apikey><updateurl>" + s.Url("/update") + "</updateurl></Station>";
                s.Data("configs/K1.xml", served);
                // The first line is the key and the second the config URL. The test relies on %key
                // being filled with K1, since the data served is configs/K1.xml.
                File.WriteAllText("key.txt", "K1\n" + s.Url("/ss32/echo_configs/%key.xml") + "\n");
                File.WriteAllText("station.xml", "<Station><apikey>old</apikey></Station>");
                // The configuration is cached, so Reset is needed before the new key.txt and
                // station.xml are read.
                ConfigurationTests.Reset();

                Assert.Equal(served, EchoUI.Configuration.GetXML());
                Assert.Equal(s.Url("/update"), Program.GetStationConfig().updateurl);
                EchoUI.Configuration.SaveDownloadedXML();
                Assert.Equal(served, File.ReadAllText("station.xml"));
                string backup = Directory.GetFiles(".").Single(f => Path.GetFileName(f).StartsWith(@"backup_config\"));
                Assert.Equal("<Station><apikey>old</apikey></Station>", File.ReadAllText(backup));

                // With no server copy (404) the saved station.xml is read.
                File.Delete("srv/configs/K1.xml");
                File.WriteAllText("station.xml", "<Station><apikey>local</apikey></Station>");
                ConfigurationTests.Reset();
                Assert.Equal("local", Program.GetStationConfig().apikey);
                // After the 404 the local file is used and the download is marked invalid.
                Assert.False(EchoUI.Configuration.DownloadedValid);
            }
        }

        [Fact]
        public void ConfigUploadSendsStationAndWideOrbitXml()
        {
            using (new TempDir())
            using (var s = new RenronorStandIn())
            {
                s.Station();
                File.WriteAllText("station.xml", "<Station>one</Station>");
                File.WriteAllText("wideorbit.xml", "<WideOrbit>two</WideOrbit>");
                ConfigUpload.UploadConfig();

                // Other /api calls can arrive, so only ConfigUpload calls for key K1 are counted.
                JObject[] got = s.Received("/api").Where(r => (string)r["query"]["method"] == "Station.Echo.ConfigUpload" && (string)r["query"]["key"] == "K1").ToArray();
                // The order matters: station.xml is sent before wideorbit.xml.
                Assert.Equal(new[] { "<Station>one</Station>", "<WideOrbit>two</WideOrbit>" }, got.Select(r => s.FileText(r)));
            }
        }

        [Fact]
        public void FirstPollIsAFullUpdateAndTheCopyIntervalHoldsBackTheNextCopy()
        {
            using (new TempDir())
            using (var s = new RenronorStandIn())
            {
                s.Station().filecopyinterval = 60;
                // Only the first poll is forced full. The second poll sends no "full" because the
                // flag is cleared.
                Program.forceFull = true;
                s.Data("songs/K1.txt", "0101 rok 1111\n0102 rok 2222\n");
                RenronorStandIn.Audio(@"audio\rok\1111.mp3");
                RenronorStandIn.Audio(@"audio\rok\2222.mp3");
                RenronorStandIn.Audio(@"audio\rok\3333.mp3");

                RenronorStandIn.Poll();
                JObject first = s.Received("/update").Single();
                Assert.Equal(DateTime.Now.ToString("MM/dd/yyyy"), (string)first["query"]["date"]);
                Assert.NotNull(first["query"]["full"]);
                Assert.Equal(@"audio of audio\rok\1111.mp3", File.ReadAllText(@"out\rn\0101.mp3"));
                Assert.Equal(@"audio of audio\rok\2222.mp3", File.ReadAllText(@"out\rn\0102.mp3"));

                s.Data("songs/K1.txt", "0103 rok 3333\n");
                RenronorStandIn.Poll();
                // Index 1 is the second /update request.
                Assert.Null(s.Received("/update")[1]["query"]["full"]);
                // The 60-unit copy interval has not passed, so 0103 is not copied yet.
                Assert.False(File.Exists(@"out\rn\0103.mp3"));

                // Once the interval is over the next poll copies it.
                Program.mainStation.filecopyinterval = 0;
                RenronorStandIn.Poll();
                Assert.Equal(@"audio of audio\rok\3333.mp3", File.ReadAllText(@"out\rn\0103.mp3"));
            }
        }

        [Fact]
        public void CopyRulesOncePerDaySpsMaestroAndMissingFile()
        {
            using (new TempDir())
            using (var s = new RenronorStandIn())
            {
                // copy_placeholders_once: a placeholder is filled once a day.
                s.Station().copy_placeholders_once = true;
                RenronorStandIn.Audio(@"audio\rok\1111.mp3");
                RenronorStandIn.Audio(@"audio\rok\2222.mp3");
                Assert.True(Program.copyFile("rok", "1111", "0101"));
                // Placeholder 0101 was already filled today, so this copy is refused and the file
                // keeps 1111.
                Assert.False(Program.copyFile("rok", "2222", "0101"));
                Assert.Equal(@"audio of audio\rok\1111.mp3", File.ReadAllText(@"out\rn\0101.mp3"));

                // SPS: the placeholder's first two characters are the folder, the category starts the name.
                s.Station("sps");
                RenronorStandIn.Audio(@"audio\rok\rok1111.mp3");
                Assert.True(Program.copyFile("rok", "1111", "0201"));
                Assert.Equal(@"audio of audio\rok\rok1111.mp3", File.ReadAllText(@"out\02\0201.mp3"));

                // Maestro: no category (so the audiosubdir list is searched), placeholder 0103 is RN01C.
                s.Station("maestro").audiosubdir = "a|b";
                Directory.CreateDirectory(@"audio\");
                RenronorStandIn.Audio(@"audio\b\4444.mp3");
                Assert.True(Program.copyFile("rok", "4444", "0103"));
                Assert.Equal(@"audio of audio\b\4444.mp3", File.ReadAllText(@"out\rn\RN01C.mp3"));

                // A missing song is logged, not copied.
                s.Station();
                Assert.False(Program.copyFile("rok", "9999", "0104"));
                Assert.False(File.Exists(@"out\rn\0104.mp3"));
                Assert.Contains(EchoLogging.Logging.GetLogs("Error"), l => l.message.Contains(@"File does not exist: audio\rok\9999.mp3"));
            }
        }

        [Fact]
        public void EmptyOutputDirectoryFallsBackToTheAudioDirectory()
        {
            using (new TempDir())
            using (var s = new RenronorStandIn())
            {
                s.Station().outputdir = "";
                // The check runs after outputdir is emptied, so the audio folder becomes the
                // output folder and copies land in audio\rn.
                StartUpCheck.Check();
                RenronorStandIn.Audio(@"audio\rok\1111.mp3");
                Assert.True(Program.copyFile("rok", "1111", "0101"));
                Assert.Equal(@"audio of audio\rok\1111.mp3", File.ReadAllText(@"audio\rn\0101.mp3"));
            }
        }

        [Fact]
        public void UpdateWithoutACodeIsTheOldApiAndItsSongsAreCopied()
        {
            using (new TempDir())
            using (var s = new RenronorStandIn())
            {
                // A file URI makes the update body come from old.xml. That XML has no code, so it
                // is read as the old API.
                s.Station().updateurl = new Uri(Path.GetFullPath("old.xml")).AbsoluteUri;
                File.WriteAllText("old.xml", "<data message=\"1 song\"><song category=\"rok\" cut=\"1111\" placeholder=\"0101\" /></data>");
                RenronorStandIn.Audio(@"audio\rok\1111.mp3");
                RenronorStandIn.Poll();
                Assert.Equal(@"audio of audio\rok\1111.mp3", File.ReadAllText(@"out\rn\0101.mp3"));
            }
        }

        [Fact]
        public void AudioVaultCcModeWritesTheCutToEachCcFile()
        {
            using (new TempDir())
            using (var s = new RenronorStandIn())
            {
                // Both names in the comma-and-space list get written. With cc_include_placeholder
                // each file holds the placeholder line, then the cut: "0101\n1111".
                s.Station().audiovault = new StationConfigAudioVault { cc_file = "one.cc, two.cc", cc_include_placeholder = true };
                Program.forceFull = true;
                s.Data("songs/K1.txt", "0101 rok 1111\n");

                RenronorStandIn.Poll();
                // In this mode no full update is requested even though forceFull is set, and no
                // audio is copied.
                Assert.Null(s.Received("/update").Single()["query"]["full"]);
                Assert.Equal("0101\n1111", File.ReadAllText("one.cc"));
                Assert.Equal("0101\n1111", File.ReadAllText("two.cc"));
                Assert.False(File.Exists(@"out\rn\0101.mp3"));
            }
        }

        [Fact]
        public void TakeoverFillsNextPlaceholderAndFallsBackOnTheBackupList()
        {
            using (new TempDir())
            using (var s = new RenronorStandIn())
            {
                s.Station().takeoverfuturehours = 1;
                s.Data("takeover/K1.txt", "rok 1111\nrok 2222\nrok 3333\nrok 4444\n");
                foreach (string cut in new[] { "2222", "3333", "4444" }) RenronorStandIn.Audio(@"audio\rok\" + cut + ".mp3");
                // Placeholder 0704 plays, then cut 2222, so 2222 counts as just played.
                NPServer.HandleSS32Event(new SS32Event { CatId = "rn", CutId = "0704" });
                NPServer.HandleSS32Event(new SS32Event { CatId = "rok", CutId = "2222" });

                // 1111 has no file and 2222 just played: 3333 goes after 0704 and into 0801.
                RenronorStandIn.Poll();
                Assert.True(Takeover.enabled);
                Assert.Equal(@"audio of audio\rok\3333.mp3", File.ReadAllText(@"out\rn\0705.mp3"));
                Assert.Equal(@"audio of audio\rok\3333.mp3", File.ReadAllText(@"out\rn\0801.mp3"));

                // Now playing removes 3333 and 2222 from the backup and is posted to the stand-in.
                NPServer.HandleSS32Event(new SS32Event { CatId = "rn", CutId = "0705" });
                NPServer.HandleSS32Event(new SS32Event { CatId = "rok", CutId = "3333" });
                NPServer.HandleSS32Event(new SS32Event { CatId = "rok", CutId = "2222" });
                // Now-playing posts are sent in the background, one per event: five here. Index 3
                // is the fourth event, rok 3333.
                Assert.True(Net.WaitFor(() => s.Received("/nowplaying").Length == 5));
                Assert.Equal("3333", (string)s.Received("/nowplaying")[3]["form"]["cut"]);

                // The server is gone: the next backup song fills the placeholder after 0705.
                Renronor.Server.Stop();
                RenronorStandIn.Poll();
                Assert.Equal(@"audio of audio\rok\4444.mp3", File.ReadAllText(@"out\rn\0706.mp3"));
            }
        }

        [Fact]
        public void HeartbeatShowsUpThenDownOnceTheServiceStops()
        {
            using (new TempDir())
            using (var s = new RenronorStandIn())
            using (var window = new EchoUI.Echo())
            {
                s.Station();
                Heartbeat.begin();
                // The finally block disposes the timer so it stops firing into later tests.
                try
                {
                    // The label is set from the timer thread, so the test waits instead of reading
                    // it at once.
                    Assert.True(Net.WaitFor(() => window.lblServerStatus.Text == "UP"));
                    Assert.StartsWith("Echo ", (string)s.Received("/api").Last()["form"]["client"]);
                    Renronor.Server.Stop();
                    // Due time 0 with no period fires one check right away instead of waiting for
                    // the next beat.
                    Heartbeat.timer.Change(0, System.Threading.Timeout.Infinite);
                    Assert.True(Net.WaitFor(() => window.lblServerStatus.Text == "DOWN"));
                }
                finally { Heartbeat.timer.Dispose(); }
            }
        }

        [Fact]
        public void EchoLogUploadSendsEachGzippedLogOfTheDay()
        {
            using (new TempDir())
            using (var s = new RenronorStandIn())
            {
                s.Station();
                string folder = @"logs\" + LoggingUpload.date() + @"\";
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "Info.txt"), "info lines");
                File.WriteAllText(Path.Combine(folder, "Error.txt"), "error lines");
                File.WriteAllText(Path.Combine(folder, "Warn.txt"), "warn lines");

                // A log still held open for writing, sharing reads only, while the tick runs.
                using (new StreamWriter(Path.Combine(folder, "Warn.txt"), true))
                    typeof(LoggingUpload).GetMethod("timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });

                JObject[] got = s.Received("/echologs");
                // The password "p w" holds a space and must arrive unchanged in the query.
                Assert.All(got, r => Assert.Equal(new[] { "u", "p w", LoggingUpload.date() }, new[] { "username", "password", "date" }.Select(k => (string)r["query"][k])));
                // The upload order is not fixed, so texts are sorted before comparing. Warn.txt
                // must still be read while another writer holds it open.
                Assert.Equal(new[] { "error lines", "info lines", "warn lines" }, got.Select(r => Gunzip("srv/" + (string)r["files"][0])).OrderBy(t => t));
            }
        }

        static string Gunzip(string file)
        {
            // GZipStream closes the file stream it wraps when it is disposed.
            using (var z = new GZipStream(File.OpenRead(file), CompressionMode.Decompress))
            using (var r = new StreamReader(z)) return r.ReadToEnd();
        }
    }
}
