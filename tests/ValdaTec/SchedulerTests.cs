using System;
using ValdaTec.Concrete;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    public class SchedulerTests
    {
        private static readonly DateTime Start = new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);

        private static DateTime Local(int day, int hour, int minute) => new DateTime(2026, 3, day, hour, minute, 0, DateTimeKind.Local).ToUniversalTime();

        [Fact]
        public void DelayIntervalRunsAfterInitialDelayThenIntervalAfterEachRunEnds()
        {
            var clock = new ManualClock(Start);
            var scheduler = new DelayIntervalDaemonScheduler(clock);
            scheduler.RunAfterDelay(TimeSpan.FromMinutes(30));
            scheduler.SetInitialDelay(TimeSpan.FromMinutes(2));

            Assert.Equal(Start.AddMinutes(2), scheduler.GetNextRunTime());
            Assert.Equal(Start.AddMinutes(2), scheduler.GetNextRunTime());

            clock.UtcNow = Start.AddMinutes(2);
            scheduler.NotifyExecuting();
            clock.UtcNow = Start.AddMinutes(7);
            scheduler.NotifyExecuted();

            Assert.Equal(Start.AddMinutes(37), scheduler.GetNextRunTime());
        }

        [Fact]
        public void DelayIntervalSlotPassedWithoutRunWaitsAFullInterval()
        {
            var clock = new ManualClock(Start);
            var scheduler = new DelayIntervalDaemonScheduler(clock);
            scheduler.RunAfterDelay(TimeSpan.FromMinutes(30));
            scheduler.SetInitialDelay(TimeSpan.FromMinutes(2));
            scheduler.GetNextRunTime();

            clock.UtcNow = Start.AddMinutes(3);

            Assert.Equal(Start.AddMinutes(32), scheduler.GetNextRunTime());
        }

        [Fact]
        public void DailyTimeRollsOverToTheNextDayAfterTheTimeHasPassed()
        {
            var clock = new ManualClock(Local(2, 23, 0));
            var scheduler = new DailyTimeDaemonScheduler(clock);
            scheduler.RunDailyAt(new TimeSpan(2, 30, 0));
            scheduler.SetInitialDelay(TimeSpan.FromMinutes(5));

            Assert.Equal(Local(3, 2, 30), scheduler.GetNextRunTime());

            clock.UtcNow = Local(3, 2, 30);
            scheduler.NotifyExecuting();
            clock.UtcNow = Local(3, 2, 45);
            scheduler.NotifyExecuted();

            Assert.Equal(Local(4, 2, 30), scheduler.GetNextRunTime());
        }

        [Fact]
        public void DailyTimeFirstRunIsTodayWhenTheInitialDelayEndsBeforeIt()
        {
            var scheduler = new DailyTimeDaemonScheduler(new ManualClock(Local(2, 1, 0)));
            scheduler.RunDailyAt(new TimeSpan(2, 30, 0));
            scheduler.SetInitialDelay(TimeSpan.FromMinutes(5));

            Assert.Equal(Local(2, 2, 30), scheduler.GetNextRunTime());
        }
    }
}
