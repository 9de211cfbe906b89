/*
 * Checks three helpers without running the service: the monthly next-date rule, offline licence
 * validation in a fresh configuration folder, and password encryption with its Base64 test.
 */
using System;
using System.IO;
using ADPhotos.Common;
using ADPhotos.Common.Helpers;
using ADPhotos.Common.Security;
using Xunit;

namespace ADPhotos.Tests
{
    public class RuleTests
    {
        [Fact]
        public void NextMonthlyDateIsClampedToTheMonthsEndAndRollsIntoTheNextMonth()
        {
            DateTime today = DateTime.Today;
            DateTime nextMonth = today.AddMonths(1);

            // The same day next month is expected, cut to that month's length, so 31 January gives
            // 28 or 29 February; the next check requires the current time of day to be kept, to
            // within a minute.
            DateTime sameDay = CommonLib.CalculateNextDate(today.Day);
            Assert.Equal(new DateTime(nextMonth.Year, nextMonth.Month, Math.Min(today.Day, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month))), sameDay.Date);
            Assert.True((DateTime.Now - sameDay.TimeOfDay).TimeOfDay < TimeSpan.FromMinutes(1));

            // Day 31 must land on the last day of some month between one and 31 days ahead.
            DateTime lastDay = CommonLib.CalculateNextDate(31);
            Assert.Equal(DateTime.DaysInMonth(lastDay.Year, lastDay.Month), lastDay.Day);
            Assert.InRange(lastDay.Date, today.AddDays(1), today.AddDays(31));
        }

        [Fact]
        public void ForgedOrMissingLicenceIsRefused()
        {
            string folder = ServiceRunner.NewConfigurationFolder();
            // With no licence file in the new folder the check fails, and a file whose signature
            // is 256 zero bytes must fail too.
            Assert.False(Utilities.ValidateLicenseOffline());
            File.WriteAllText(Path.Combine(folder, "License.xml"),
                "<License><Name>Example Ltd</Name><Signature>" + Convert.ToBase64String(new byte[256]) + "</Signature></License>");
            Assert.False(Utilities.ValidateLicenseOffline());
        }

        [Fact]
        public void PasswordsRoundTripThroughBase64Encryption()
        {
            string encrypted = SecurityUtils.EncryptString("secret!");
            Assert.True(SecurityUtils.IsBase64Encoded(encrypted));
            Assert.Equal("secret!", SecurityUtils.DecryptString(encrypted));
            // Plain text with a non-Base64 character, a three-character string and the empty
            // string must all be rejected.
            Assert.False(SecurityUtils.IsBase64Encoded("secret!"));
            Assert.False(SecurityUtils.IsBase64Encoded("abc"));
            Assert.False(SecurityUtils.IsBase64Encoded(""));
        }
    }
}
