/*
 * Application settings read from Settings.xml in the configuration folder, plus the mail and
 * log-file settings used to write and send a run's log. XmlSerializer builds the object with its
 * initializers, so a file keeps the defaults for any element it leaves out.
 */
using System.IO;
using System.Xml.Serialization;

namespace ADPhotos.Common.Configuration
{
    public class AppSettings
    {
        public int MaximumImageSize { get; set; } = 96;
        public int ImageQuality { get; set; } = 90;
        public EmailSettings EmailSettings { get; set; } = new EmailSettings();

        // The defaults when Settings.xml is missing.
        public static AppSettings Load()
        {
            // The folder is read on each call, so a change to CommonLib.ConfigurationFolderPath
            // applies to the next Load.
            string path = Path.Combine(CommonLib.ConfigurationFolderPath, "Settings.xml");
            if (!File.Exists(path))
                return new AppSettings();
            using (FileStream fs = File.OpenRead(path))
            {
                return (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(fs);
            }
        }
    }

    public class EmailSettings
    {
        public string SmtpServer { get; set; }
        /// <summary>
        /// 25 is the standard SMTP port.
        /// </summary>
        public int Port { get; set; } = 25;
        public bool EnableSsl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string From { get; set; }
    }

    public class LogFileSettings
    {
        public string FilePath { get; set; }
        public string EmailTo { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
    }
}
