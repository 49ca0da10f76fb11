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
            Program.mainStation = new Station { mode = mode, logexport = new StationConfigLogExport { filter = filter } };
        }

        [Fact]
        public void FilterBecomesCaseInsensitiveRegexAnchoredAtTheEnd()
        {
            Filter("log_%yyyy%mm%dd*.txt");
            Match m = new Regex(LogWatcher.getRegexFromFilter(), RegexOptions.IgnoreCase).Match("in/LOG_20240315-b.TXT");
            Assert.True(m.Success);
            Assert.Equal(new[] { "2024", "03", "15" }, new[] { m.Groups["year"].Value, m.Groups["month"].Value, m.Groups["day"].Value });
            Assert.DoesNotMatch(LogWatcher.getRegexFromFilter(), "in/LOG_20240315.TXT.bak");
            Assert.DoesNotMatch(LogWatcher.getRegexFromFilter(), "in/LOG_240315.TXT");
        }

        [Fact]
        public void DateFromFilenameIsYyMMddOrMaestroMMddyy()
        {
            Filter("%YYYY%MM%DD.LOG");
            Assert.Equal("240315", LogWatcher.getDateFromFilename("20240315.LOG"));
            Filter("%MM%DD%YY.LOG", "maestro");
            Assert.Equal("031524", LogWatcher.getDateFromFilename("031524.LOG"));
            Assert.Equal("", LogWatcher.getDateFromFilename("notes.txt"));
        }

        [Fact]
        public void WithoutYearJanuaryCountsAsNextYearFromMarchOn()
        {
            Filter("%MM%DD.LOG");
            string yy = DateTime.Now.ToString("yy");
            string next = (DateTime.Now.Year + 1).ToString().Substring(2);
            Assert.Equal((DateTime.Now.Month > 2 ? next : yy) + "0115", LogWatcher.getDateFromFilename("0115.LOG"));
            Assert.Equal(yy + "0615", LogWatcher.getDateFromFilename("0615.LOG"));
        }

        [Fact]
        public void WithoutDateTokensTheFirstSixCharactersAreTheDate()
        {
            Filter("*.LOG");
            Assert.Equal("240315", LogWatcher.getDateFromFilename("240315A.LOG"));
            Assert.Equal("", LogWatcher.getDateFromFilename("a.LOG"));
        }
    }
}
