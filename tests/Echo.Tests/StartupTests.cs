/*
 * Exercises configuration loading, startup checks, threaded logging and the AudioVault cc write,
 * all of which go through the program's static state. Each test runs in a TempDir, so the relative
 * file names land in a fresh working folder. Between steps, ConfigurationTests.Reset clears cached
 * values so the next read goes back to the files. The logging test points NLog at an in-memory
 * target and restores the earlier configuration in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Echo.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Uses reflection to set the non-public static properties _key, _url and _XML to null,
        /// then clears the download flags. Without this, a key, URL or XML cached by an earlier
        /// step or test would be returned instead of values read from the files just written.
        /// </summary>
        internal static void Reset()
        {
            foreach (string name in new[] { "_key", "_url", "_XML" })
            {
                typeof(EchoUI.Configuration).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            EchoUI.Configuration.Downloaded = false;
            EchoUI.Configuration.DownloadedValid = false;
            EchoUI.Configuration.DownloadedXML = "";
        }

        [Fact]
        public void KeyFileGivesKeyAndUrlAndServerCopyIsUsedOnlyWhenItParses()
        {
            using (var dir = new TempDir())
            {
                Reset();
                // The key file's first line is the key, padded with spaces, and its second line is
                // a URL containing %key. The assertions expect the key to be trimmed to abc123 and
                // %key.xml to become abc123.xml, which is the local file written next.
                File.WriteAllText("key.txt", " abc123 \nfile://" + dir.Path + "/%key.xml\n");
                File.WriteAllText("abc123.xml", "<Station><apikey>abc123</apikey></Station>");
                File.WriteAllText("station.xml", "<Station><apikey>local</apikey></Station>");

                Assert.Equal("abc123", EchoUI.Configuration.key);
                Assert.Equal("file://" + dir.Path + "/abc123.xml", EchoUI.Configuration.url);
                Assert.Equal("abc123", Program.GetStationConfig().apikey);
                Assert.True(EchoUI.Configuration.DownloadedValid);

                // In the second pass the downloaded XML no longer parses, so the apikey comes from
                // the local station.xml and DownloadedValid stays false.
                Reset();
                File.WriteAllText("abc123.xml", "<Station><apikey>broken");
                Assert.Equal("local", Program.GetStationConfig().apikey);
                Assert.False(EchoUI.Configuration.DownloadedValid);

                Reset();
                // With only a key line, the URL falls back to DEFAULT_URL with %key replaced by
                // the key.
                File.WriteAllText("key.txt", "abc123\n");
                Assert.Equal(EchoUI.Configuration.DEFAULT_URL.Replace("%key", "abc123"), EchoUI.Configuration.url);
            }
        }

        [Fact]
        public void DownloadedCopyReplacesStationXmlAndBacksUpTheOldOneOnA24HourClock()
        {
            using (new TempDir())
            {
                Reset();
                File.WriteAllText("station.xml", "<Station><apikey>old</apikey></Station>");
                // A backup taken twelve hours before, named on a 12-hour clock, has the name an
                // afternoon backup would get without the 24-hour clock.
                Directory.CreateDirectory("backup_config");
                // Writes files named on the 12-hour "hh" clock for this second and the next two,
                // so one exists for whichever of those seconds the save below runs in.
                for (int s = 0; s < 3; s++)
                {
                    File.WriteAllText(@"backup_config\" + DateTime.Now.AddSeconds(s).ToString("yyyyMMddhhmmss") + ".xml", "earlier");
                }
                // Before noon, "hh" and "HH" give the same name, so the file for the current
                // second is removed; the name clash only arises in the afternoon.
                if (DateTime.Now.Hour < 12) File.Delete(@"backup_config\" + DateTime.Now.ToString("yyyyMMddhhmmss") + ".xml");
                EchoUI.Configuration.DownloadedXML = "<Station><apikey>new</apikey></Station>";

                EchoUI.Configuration.SaveDownloadedXML();

                Assert.Equal("<Station><apikey>new</apikey></Station>", File.ReadAllText("station.xml"));
                // The new backup is matched by its 24-hour name up to the hour and must hold the
                // old contents, which the "earlier" files do not.
                Assert.Contains(Directory.GetFiles("."), f => f.Contains(@"backup_config\" + DateTime.Now.ToString("yyyyMMddHH")) && File.ReadAllText(f).Contains("old"));

                // An identical download writes nothing and backs up nothing.
                int files = Directory.GetFiles(".").Length;
                // station.xml already equals the downloaded text, so no backup is made and the
                // file count is unchanged.
                Assert.False(EchoUI.Configuration.BackupCurrentXML());
                Assert.Equal(files, Directory.GetFiles(".").Length);
            }
        }
    }

    public class StartUpCheckTests
    {
        [Fact]
        public void CheckMakesDirectoriesAndFillsDefaults()
        {
            using (new TempDir())
            {
                // Goes in with mode "AudioVault" and an interval of 1. The assertions expect the
                // folders to gain a trailing backslash and to be created along with out\renronor
                // and temp\, prefix and extension to be filled in, mode to become "maestro" and
                // the interval to be 10.
                Program.mainStation = new Station { audiodir = "audio", outputdir = "out", inboxpath = "renronor", mode = "AudioVault", echologs = new StationConfigEchoLogs { interval = 1 } };

                Assert.True(StartUpCheck.Check());

                Station s = Program.mainStation;
                Assert.True(Directory.Exists(@"audio\") && Directory.Exists(@"out\") && Directory.Exists(@"out\renronor") && Directory.Exists(@"temp\"));
                Assert.Equal(new[] { @"audio\", @"out\", "", "wav", "maestro" }, new[] { s.audiodir, s.outputdir, s.prefix, s.extension, s.mode });
                Assert.Equal(10, s.echologs.interval);

                // Without a mode, the check leaves the mode as "ss32".
                Program.mainStation = new Station { audiodir = "audio", outputdir = "out" };
                StartUpCheck.Check();
                Assert.Equal("ss32", Program.mainStation.mode);
            }
        }

        [Fact]
        public void LoggingFromSeveralThreadsAtOnceNamesEachCallerAndKeepsLogging()
        {
            var memory = new NLog.Targets.MemoryTarget { Layout = "${logger} ${message}" };
            NLog.Config.LoggingConfiguration previous = NLog.LogManager.Configuration;
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(memory, NLog.LogLevel.Debug);
            try
            {
                // Eight threads log 200 messages each at the same time. Every line must carry this
                // test class's full name as its logger, and a call made after they finish must
                // still be logged.
                var threads = Enumerable.Range(0, 8).Select(n => new Thread(() => { for (int i = 0; i < 200; i++) EchoLogging.Logging.Info("thread {0}", n); })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
                EchoLogging.Logging.Info("after");

                Assert.Equal(typeof(StartUpCheckTests).FullName + " after", memory.Logs.Last());
                Assert.All(memory.Logs, l => Assert.StartsWith(typeof(StartUpCheckTests).FullName, l));
            }
            finally
            {
                // Restores the earlier NLog configuration so later tests log where they did
                // before.
                NLog.LogManager.Configuration = previous;
            }
        }
    }

    public class AudiovaultCCTests
    {
        [Fact]
        public void FailedCcWriteIsNoPlacement()
        {
            using (new TempDir())
            {
                // cc_file lists two comma-separated paths; the second is inside a folder that does
                // not exist, so only the write to cc1.txt succeeds.
                Program.mainStation = new Station { audiovault = new StationConfigAudioVault { cc_file = "cc1.txt, missing/cc2.txt" } };
                Program.last = null;

                Assert.False(AudiovaultCC.InsertSong("REN", "1234", "0701"));
                Assert.Equal("1234", File.ReadAllText("cc1.txt"));
                // Even though cc1.txt received the cut, InsertSong returns false and Program.last
                // stays null, so a partial write counts as no placement.
                Assert.Null(Program.last);
            }
        }
    }
}
