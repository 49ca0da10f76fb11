using System;
using GARVEVEX;
using Xunit;

namespace Echo.Tests
{
    public class ScheduleExportTests
    {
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
            Schedule.schedule = Day(DateTime.Today);
            string name = new ScheduleExport(Day(DateTime.Today.AddDays(1))).Filename();
            Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyyMMdd") + "-" + DateTime.Now.ToString("HH") + ".txt", name);
        }
    }
}
