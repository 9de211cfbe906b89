using System;
using System.IO;

namespace ADPhotos.Common
{
    public static class CommonLib
    {
        public const string ScheduleXmlFileName = "Schedules.xml";

        public static string ConfigurationFolderPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ADPhotos");

        public static string ScheduleXmlFilePath => Path.Combine(ConfigurationFolderPath, ScheduleXmlFileName);

        /// <summary>
        /// The next date after today on the given day of the month, clamped to the month's last day,
        /// at the current time of day.
        /// </summary>
        public static DateTime CalculateNextDate(int day)
        {
            DateTime now = DateTime.Now;
            DateTime DayOfMonth(DateTime month) =>
                new DateTime(month.Year, month.Month, Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)));
            DateTime date = DayOfMonth(now);
            if (date <= now.Date)
                date = DayOfMonth(now.AddMonths(1));
            return date + now.TimeOfDay;
        }
    }
}
