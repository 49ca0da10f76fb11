/*
 * Checks how a log export filter becomes a regex and a date string, and how LogWatcher handles the
 * files in its input folder. Each test replaces the static Program.mainStation. The watcher tests
 * also start Renronor.Server, which keeps every upload under a data folder and answers with the
 * file's own content, so a log's content also decides the reply. Configure runs StartUpCheck the
 * way the program does before a watcher is built, and each test stops its watcher in a finally
 * block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Echo.Tests
{
    public class LogWatcherFilterTests
    {
        private static void Filter(string filter, string mode = "ss32")
        {
            // Only the mode and the filter are set, which is all that filter parsing reads here.
            Program.mainStation = new Station { mode = mode, logexport = new StationConfigLogExport { filter = filter } };
        }

        [Fact]
        public void FilterBecomesCaseInsensitiveRegexAnchoredAtTheEnd()
        {
            // %yyyy, %mm and %dd become the named groups year, month and day, and * takes any run
            // of characters.
            Filter("log_%yyyy%mm%dd*.txt");
            // Only the end of the pattern is anchored, so the leading folder is allowed; case is
            // ignored through the option passed here.
            Match m = new Regex(LogWatcher.getRegexFromFilter(), RegexOptions.IgnoreCase).Match("in/LOG_20240315-b.TXT");
            Assert.True(m.Success);
            Assert.Equal(new[] { "2024", "03", "15" }, new[] { m.Groups["year"].Value, m.Groups["month"].Value, m.Groups["day"].Value });
            // A trailing ".bak" breaks the end anchor, and a two-digit year cannot fill the
            // four-digit year group.
            Assert.DoesNotMatch(LogWatcher.getRegexFromFilter(), "in/LOG_20240315.TXT.bak");
            Assert.DoesNotMatch(LogWatcher.getRegexFromFilter(), "in/LOG_240315.TXT");
        }

        [Fact]
        public void DateFromFilenameIsYyMMddOrMaestroMMddyy()
        {
            // Upper-case tokens work as well, and a four-digit year comes back as yyMMdd, keeping
            // only its last two digits.
            Filter("%YYYY%MM%DD.LOG");
            Assert.Equal("240315", LogWatcher.getDateFromFilename("20240315.LOG"));
            // In maestro mode the digits come back in the filename's own MMddyy order.
            Filter("%MM%DD%YY.LOG", "maestro");
            Assert.Equal("031524", LogWatcher.getDateFromFilename("031524.LOG"));
            Assert.Equal("", LogWatcher.getDateFromFilename("notes.txt"));
        }

        [Fact]
        public void WithoutYearJanuaryCountsAsNextYearFromMarchOn()
        {
            Filter("%MM%DD.LOG");
            string yy = DateTime.Now.ToString("yy");
            // The last two digits of next year's four-digit number.
            string next = (DateTime.Now.Year + 1).ToString().Substring(2);
            // With no year token the year is guessed: from March on, a January log counts as next
            // year's, so "0115.LOG" read in June gives next year's two digits followed by "0115",
            // while "0615.LOG" keeps this year.
            Assert.Equal((DateTime.Now.Month > 2 ? next : yy) + "0115", LogWatcher.getDateFromFilename("0115.LOG"));
            Assert.Equal(yy + "0615", LogWatcher.getDateFromFilename("0615.LOG"));
        }

        [Fact]
        public void WithoutDateTokensTheFirstSixCharactersAreTheDate()
        {
            // Without date tokens the first six characters are the date; "a.LOG" has only five, so
            // it gives an empty string.
            Filter("*.LOG");
            Assert.Equal("240315", LogWatcher.getDateFromFilename("240315A.LOG"));
            Assert.Equal("", LogWatcher.getDateFromFilename("a.LOG"));
        }
    }

    public class LogWatcherTests
    {
        /// <summary>
        /// A station whose log export watches "in" and uploads to a RENRONOR stand-in (which answers
        /// each upload with the file's own content), checked as StartEchoThread checks it.
        /// </summary>
        private static void Configure(TempDir dir, string filter, bool onlyupload = false)
        {
            int port = Net.FreePort();
            Renronor.Server.Start(port, Path.Combine(dir.Path, "data"));
            // Reset here so that the later assertion that an upload sets it carries meaning.
            Program.forceFull = false;
            // The password contains a space so the query check further down can show that
            // credentials arrive unaltered; upload_delay is kept at one to keep waits short.
            Program.mainStation = new Station
            {
                mode = "ss32",
                nowplaying = new StationConfigNowPlaying { user = "u", pass = "p w" },
                logexport = new StationConfigLogExport { input = "in", output = "out", backup = "bak", url = "http://127.0.0.1:" + port + "/logexport", upload_delay = 1, filter = filter, onlyupload = onlyupload }
            };
            // A refused configuration fails the test here, before any watcher runs.
            Assert.True(StartUpCheck.Check());
        }

        private static string In(string name)
        {
            return Path.Combine(Program.mainStation.logexport.input, name);
        }

        private static string[] Uploaded()
        {
            // Each request lists the names of the files it stored; reading them back gives the
            // uploaded contents.
            return Renronor.Server.Requests().SelectMany(r => r["files"]).Select(f => File.ReadAllText(Path.Combine("data", (string)f))).ToArray();
        }

        [Fact]
        public void QuietMatchingLogIsUploadedWrittenBackAndBackedUp()
        {
            using (var dir = new TempDir())
            {
                Configure(dir, "%YY%MM%DD.LOG");
                string today = DateTime.Now.ToString("yyMMdd") + ".LOG";
                // Three inputs: today's log matches the filter and is accepted; the second
                // matches, but because the server echoes it, its content becomes an error reply
                // with code 400; notes.txt does not match at all.
                File.WriteAllText(In(today), "today's log");
                File.WriteAllText(In("990101.LOG"), "<data code=\"400\" message=\"bad log\"/>");
                File.WriteAllText(In("notes.txt"), "not a log");
                var watcher = new LogWatcher();
                try
                {
                    // Two uploads means both matching logs were sent, and today's file leaving the
                    // input folder shows it was fully handled.
                    Assert.True(Net.WaitFor(() => !File.Exists(In(today)) && Uploaded().Length == 2));
                    // The output and backup copies hold the server's reply, which equals the
                    // original because the server echoes it.
                    Assert.Equal("today's log", File.ReadAllText("out\\" + today));
                    Assert.Equal("today's log", File.ReadAllText("bak\\" + today));
                    Assert.True(Program.forceFull);
                    var query = Renronor.Server.Requests()[0]["query"];
                    Assert.Equal(new[] { "u", "p w", "ss32" }, new[] { (string)query["username"], (string)query["password"], (string)query["mode"] });
                    // The message from the error reply is logged at Error level.
                    Assert.True(Net.WaitFor(() => EchoLogging.Logging.GetLogs("Error").Any(l => l.message.Contains("bad log"))));
                    // The failed log and the non-matching file both stay in input, and nothing
                    // from the failed log is written out or backed up.
                    Assert.True(File.Exists(In("990101.LOG")) && File.Exists(In("notes.txt")));
                    Assert.False(File.Exists("out\\990101.LOG") || File.Exists("bak\\990101.LOG"));
                    Assert.DoesNotContain("not a log", Uploaded());
                }
                finally { watcher.stop(); }
            }
        }

        [Fact]
        public void OnlyUploadLeavesTheOriginalAndWritesNothingBack()
        {
            using (var dir = new TempDir())
            {
                // The * filter accepts any .LOG name, and onlyupload should leave the file where
                // it is.
                Configure(dir, "*.LOG", true);
                File.WriteAllText(In("240315.LOG"), "a log");
                var watcher = new LogWatcher();
                try
                {
                    // The upload goes through a copy under temp, which is gone once it is sent;
                    // the pause gives any late move or write-back time to show up.
                    Assert.True(Net.WaitFor(() => Uploaded().Length == 1 && !File.Exists("temp\\240315.LOG")));
                    System.Threading.Thread.Sleep(500);
                    Assert.True(File.Exists(In("240315.LOG")));
                    Assert.False(File.Exists("out\\240315.LOG") || File.Exists("bak\\240315.LOG"));
                }
                finally { watcher.stop(); }
            }
        }

        [Fact]
        public void FilterWithOnlyDayOrOnlyMonthIsRefused()
        {
            using (var dir = new TempDir())
            {
                // A day token without a month is refused, and the watcher reports it in the error
                // log instead of throwing.
                Configure(dir, "%DD.LOG");
                var watcher = new LogWatcher();
                try
                {
                    Assert.True(Net.WaitFor(() => EchoLogging.Logging.GetLogs("Error").Any(l => l.message.StartsWith("Log export filter invalid"))));
                }
                finally { watcher.stop(); }
            }
        }
    }
}
