/*
 * Runs the service on import schedules whose CSV paths do not exist, so every run fails and leaves
 * a LastMessage naming the file. The tests then check the saved run dates, the next dates and the
 * stored password, and that Once schedules run a single time.
 */
using System;
using System.Linq;
using System.Threading;
using ADPhotos.Common;
using ADPhotos.Common.Model;
using ADPhotos.Common.Security;
using Xunit;

namespace ADPhotos.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Drops the fraction of a second, so 10:15:42.730 becomes 10:15:42.
        /// </summary>
        private static DateTime Seconds(DateTime date) => date.AddTicks(-(date.Ticks % TimeSpan.TicksPerSecond));

        private static Schedule Import(string name, TriggerType trigger, DateTime next, int period = 0) => new Schedule
        {
            Name = name, TriggerType = trigger, NextRunDate = Seconds(next), Period = period,
            FilePathToImport = "/nonexistent/" + name + ".csv"
        };

        [Fact]
        public void OverdueSchedulesRunAndMoveOnByTheirTriggerAndKeepTheError()
        {
            ServiceRunner.NewConfigurationFolder();
            DateTime now = DateTime.Now;
            // Each start is overdue by less than one period, so one step lands in the future:
            // daily at now minus 23 hours moves to now plus 1 hour, and every 30 minutes at now
            // minus 10 minutes moves to now plus 20.
            Schedule[] schedules =
            {
                Import("daily", TriggerType.Daily, now.AddDays(-1).AddHours(1)),
                Import("weekly", TriggerType.Weekly, now.AddDays(-7).AddHours(1)),
                Import("minutes", TriggerType.EveryMinutes, now.AddMinutes(-10), 30),
                Import("hours", TriggerType.EveryHours, now.AddHours(-1), 2),
                Import("monthly", TriggerType.Monthly, now.AddDays(-3)),
            };
            schedules[0].Password = "Passw0rd";

            var saved = ServiceRunner.Run(list => list.All(s => s.LastMessage != null), schedules);

            for (int i = 0; i < schedules.Length; i++)
            {
                // LastRunDate must equal the planned time, not the moment the run happened.
                Assert.Equal(schedules[i].NextRunDate, saved[i].LastRunDate);
                Assert.Contains(schedules[i].Name + ".csv", saved[i].LastMessage);
            }
            Assert.Equal(schedules[0].NextRunDate.AddDays(1), saved[0].NextRunDate);
            Assert.Equal(schedules[1].NextRunDate.AddDays(7), saved[1].NextRunDate);
            Assert.Equal(schedules[2].NextRunDate.AddMinutes(30), saved[2].NextRunDate);
            Assert.Equal(schedules[3].NextRunDate.AddHours(2), saved[3].NextRunDate);
            Assert.Equal(CommonLib.CalculateNextDate(schedules[4].NextRunDate.Day).Date, saved[4].NextRunDate.Date);
            // The saved password only decrypts back if the service stored it encrypted.
            Assert.Equal("Passw0rd", SecurityUtils.DecryptString(saved[0].Password));
        }

        [Fact]
        public void OnceSchedulesRunOnceAtTheirTimeAndNotAgainOnReload()
        {
            ServiceRunner.NewConfigurationFolder();
            Schedule overdue = Import("overdue", TriggerType.Once, DateTime.Now.AddMinutes(-1));
            Schedule later = Import("later", TriggerType.Once, DateTime.Now.AddSeconds(3));

            var saved = ServiceRunner.Run(list => list.All(s => s.LastMessage != null), overdue, later);
            // The later schedule must not have run before its time.
            Assert.True(DateTime.Now >= later.NextRunDate);

            // Clearing the messages and saving gives the service a changed file; two seconds later
            // neither Once schedule may have run again.
            saved.ForEach(s => s.LastMessage = null);
            ServiceRunner.Save(saved);
            Thread.Sleep(2000);
            Assert.All(ServiceRunner.WaitFor(list => true), s => Assert.Null(s.LastMessage));

            // A Once schedule 60 days ahead must still let the service start; the condition is
            // true at once.
            ServiceRunner.NewConfigurationFolder();
            ServiceRunner.Run(list => true, Import("far", TriggerType.Once, DateTime.Now.AddDays(60)));
        }
    }
}
