/*
 * Integration tests that run schedules through ServiceRunner and check the results on the local
 * LDAP, Office 365 and mail endpoints. A static constructor writes a 300×200 PNG that every
 * generated list points to. Schedule builds a daily job that is due a minute ago and uses the test
 * credentials, and WriteList writes a CSV list into a new configuration folder. Each test runs its
 * schedules until a condition on the saved list holds, then checks LastMessage, the stored or
 * downloaded photos and the written files.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using ADPhotos.Common;
using ADPhotos.Common.ActiveDirectory;
using ADPhotos.Common.Configuration;
using ADPhotos.Common.Model;
using Novell.Directory.Ldap;
using Xunit;

namespace ADPhotos.Tests
{
    public class JobTests
    {
        // The photo that the lists, tests/data/*.xls* among them, name.
        public const string Photo = "/tmp/adphotos-test/photo.png";

        static JobTests()
        {
            // The folder is created first because Bitmap.Save does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(Photo));
            using (var bitmap = new Bitmap(300, 200))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(Color.SteelBlue);
                bitmap.Save(Photo, ImageFormat.Png);
            }
        }

        /// <summary>
        /// A NextRunDate one minute in the past makes the job due at once. AD jobs point at an LDAP
        /// server on port 3890 and O365 jobs at an HTTP service on port 8025. ExportFolderPath
        /// takes CommonLib.ConfigurationFolderPath as it is at the moment of the call.
        /// </summary>
        public static Schedule Schedule(EnvironmentType environment, ScheduleType type, string file = null) => new Schedule
        {
            Name = type + " " + file, ScheduleType = type, TriggerType = TriggerType.Daily, NextRunDate = DateTime.Now.AddMinutes(-1),
            EnvironmentType = environment, UserName = "cn=admin,dc=example,dc=local", Password = "secret", Domain = "example.local",
            DomainServer = environment == EnvironmentType.AD ? "127.0.0.1:3890" : "http://127.0.0.1:8025/v1.0",
            FilePathToImport = file, ExportFolderPath = CommonLib.ConfigurationFolderPath
        };

        public static string WriteList(params string[] accounts)
        {
            // Each line is "account,photo path", the format ImportFromCsv reads.
            string path = Path.Combine(ServiceRunner.NewConfigurationFolder(), "list.csv");
            File.WriteAllLines(path, accounts.Select(a => a + "," + Photo));
            return path;
        }

        // A JPEG resized to 96 pixels at most, with the light watermark across its middle.
        public static void AssertTrialPhoto(byte[] photo)
        {
            // The expected size follows from the 300×200 source with the default MaximumImageSize
            // of 96: the long side goes to 96 and the short side to 64. Row 32 is the middle line,
            // where the centred "TRIAL" text must leave at least one pixel with red above 150,
            // well above SteelBlue's red of 70.
            using (var image = new Bitmap(new MemoryStream(photo)))
            {
                Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
                Assert.Equal(new Size(96, 64), image.Size);
                Assert.Contains(Enumerable.Range(0, 96).Select(x => image.GetPixel(x, 32)), p => p.R > 150);
            }
        }

        private static byte[] ReadPhoto(string cn, PhotoProperty property)
        {
            var connection = new LdapConnection();
            connection.Connect("127.0.0.1", 3890);
            connection.Bind("cn=admin,dc=example,dc=local", "secret");
            // The entry is read directly by DN, e.g. cn "John Smith" gives "cn=John
            // Smith,dc=example,dc=local"; the signed bytes are cast back to unsigned.
            LdapAttribute photo = connection.Read("cn=" + cn + ",dc=example,dc=local").getAttribute(property.ToString());
            connection.Disconnect();
            return Array.ConvertAll(photo.ByteValue, b => (byte)b);
        }

        [Fact]
        public void ImportsFromCsvAndCountsUnknownAccounts()
        {
            Schedule import = Schedule(EnvironmentType.AD, ScheduleType.Import, WriteList("jsmith", "nobody"));

            // Run waits until the first saved schedule has a message.
            var saved = ServiceRunner.Run(list => list[0].LastMessage != null, import);

            // jsmith is updated and nobody is not found, and the unknown account also counts as
            // one of the errors.
            Assert.Equal("Updated 1 user(s), Not found 1, Errors 1 (check log for errors)", saved[0].LastMessage);
            AssertTrialPhoto(ReadPhoto("John Smith", PhotoProperty.thumbnailPhoto));
        }

        [Fact]
        public void ImportsFromXlsxAndXls()
        {
            ServiceRunner.NewConfigurationFolder();
            // The path is relative to the working directory, three levels up.
            Schedule contacts = Schedule(EnvironmentType.AD, ScheduleType.Import, Path.GetFullPath("../../../data/contacts.xlsx"));
            contacts.ObjectClass = ObjectClass.Contact;
            contacts.PhotoProperty = PhotoProperty.jpegPhoto;
            Schedule users = Schedule(EnvironmentType.AD, ScheduleType.Import, Path.GetFullPath("../../../data/users.xls"));

            // Both schedules run together, and the wait ends only when each one has a message.
            var saved = ServiceRunner.Run(list => list.All(s => s.LastMessage != null), contacts, users);

            Assert.All(saved, s => Assert.Equal("Updated 1 user(s)", s.LastMessage));
            AssertTrialPhoto(ReadPhoto("Ann Lee", PhotoProperty.jpegPhoto));
            // The users list keeps the default User class and thumbnailPhoto, while the contacts
            // list was switched to Contact and jpegPhoto.
            AssertTrialPhoto(ReadPhoto("Mary Jones", PhotoProperty.thumbnailPhoto));
        }
    
        [Fact]
        public void ExportsPhotosNamedByPropertiesAndCountsThoseWithoutOrTheBindError()
        {
            string folder = ServiceRunner.NewConfigurationFolder();
            using (var stream = new MemoryStream())
            {
                // A JPEG copy of the test photo is stored on jsmith, so exactly one user has a
                // jpegPhoto; mjones has none and is counted as without photo.
                new Bitmap(Photo).Save(stream, ImageFormat.Jpeg);
                ADUtilities.SetPhoto("cn=admin,dc=example,dc=local", "secret", "127.0.0.1:3890", "example.local", "jsmith",
                    ObjectClass.User, PhotoProperty.jpegPhoto, stream.ToArray());
            }
            Schedule[] exports = Enumerable.Range(0, 3).Select(i => Schedule(EnvironmentType.AD, ScheduleType.Export)).ToArray();
            foreach (Schedule export in exports)
            {
                export.PhotoProperty = PhotoProperty.jpegPhoto;
                export.PropertiesToExport = "sAMAccountName";
                export.FileType = "jpg";
            }
            // The ";"-separated list travels as one string, and the expected name John_Smith shows
            // the two values joined with "_".
            exports[1].PropertiesToExport = "givenName;sn";
            exports[1].FileType = "png";
            exports[2].Password = "wrong";
            exports[2].TriggerType = TriggerType.Once;
            // The failing export runs once, three seconds later, so the bind error stays as its
            // last message.
            exports[2].NextRunDate = DateTime.Now.AddSeconds(3);

            var saved = ServiceRunner.Run(list => list.All(s => s.LastMessage != null), exports);

            Assert.Equal("Exported 1 photo(s), without photo 1, errors 0", saved[0].LastMessage);
            Assert.Equal(saved[0].LastMessage, saved[1].LastMessage);
            // The LDAP bind failure comes back as the library's message, through the outer catch
            // of ExportPhotos.
            Assert.Equal("Invalid Credentials", saved[2].LastMessage);
            Assert.Equal(ImageFormat.Jpeg, Image.FromFile(Path.Combine(folder, "jsmith.jpg")).RawFormat);
            Assert.Equal(ImageFormat.Png, Image.FromFile(Path.Combine(folder, "John_Smith.png")).RawFormat);
            // No file is written for the user without a photo.
            Assert.False(File.Exists(Path.Combine(folder, "mjones.jpg")));
        }
    
        [Fact]
        public void ImportsIntoAndExportsFromO365()
        {
            Schedule import = Schedule(EnvironmentType.O365, ScheduleType.Import, WriteList("jsmith", "nobody"));
            import.Domain = "example.com";
            Schedule export = Schedule(EnvironmentType.O365, ScheduleType.Export);
            // The export runs once, three seconds after start.
            export.NextRunDate = DateTime.Now.AddSeconds(3);
            export.TriggerType = TriggerType.Once;
            export.PropertiesToExport = "displayName";
            export.FileType = "bmp";

            var saved = ServiceRunner.Run(list => list.All(s => s.LastMessage != null), import, export);

            Assert.Equal("Updated 1 user(s), Not found 1, Errors 1 (check log for errors)", saved[0].LastMessage);
            // The photo is downloaded straight from the service, with "@" left unescaped in the
            // path.
            AssertTrialPhoto(new WebClient().DownloadData("http://127.0.0.1:8025/v1.0/users/jsmith@example.com/photo/$value"));
            Assert.Equal("Exported 1 photo(s), without photo 1, errors 0", saved[1].LastMessage);
            // The file is named by displayName, with the space kept.
            Assert.Equal(ImageFormat.Bmp, Image.FromFile(Path.Combine(export.ExportFolderPath, "John Smith.bmp")).RawFormat);
        }

        [Fact]
        public void WritesAndMailsTheLogOfARun()
        {
            Schedule import = Schedule(EnvironmentType.AD, ScheduleType.Import, WriteList("jsmith", "nobody"));
            import.Name = "nightly";
            // The log goes into the export folder. The Settings.xml written there sends mail to
            // port 2525 without credentials, so that folder must be the one AppSettings.Load
            // reads.
            string log = Path.Combine(import.ExportFolderPath, "log.csv");
            import.LogFileSettings = new LogFileSettings
            {
                FilePath = log, EmailTo = "it@example.com", EmailSubject = "%SCHEDULE_NAME%: %UpdatedCount% updated", EmailBody = "Errors: %ErrorCount%"
            };
            File.WriteAllText(Path.Combine(import.ExportFolderPath, "Settings.xml"),
                "<AppSettings><EmailSettings><SmtpServer>127.0.0.1</SmtpServer><Port>2525</Port><From>photos@example.com</From></EmailSettings></AppSettings>");
            // start lets the check pick out the single mail file written after the run began.
            DateTime start = DateTime.Now;

            ServiceRunner.Run(list => list[0].LastMessage != null, import);

            // There is one line per account: the updated one has an empty message, and the unknown
            // one carries the not-found message.
            Assert.Equal(new[] { "jsmith,Updated,", "nobody,Error,Object nobody not found" }, File.ReadAllLines(log));
            string mail = File.ReadAllText(new DirectoryInfo("/tmp/adphotos-stubs/mail").GetFiles().Single(f => f.LastWriteTime >= start).FullName);
            // The subject and body show the variables filled in, and the attachment is the log
            // file's bytes in Base64, named after the Import action.
            foreach (string part in new[] { "From: photos@example.com", "To: it@example.com", "Subject: nightly: 1 updated", "Errors: 1",
                         "filename=\"Import log.csv\"", Convert.ToBase64String(File.ReadAllBytes(log)) })
                Assert.Contains(part, mail);
        }
    }
}
