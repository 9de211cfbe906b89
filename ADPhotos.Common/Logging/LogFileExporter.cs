/*
 * Writes a run's per-object log as CSV and can mail it. Nothing happens without log-file settings.
 * A file path makes it write the CSV to that path, and an address makes it send the CSV as an
 * attachment through the configured SMTP server, with the %NAME% variables filled into the subject
 * and body.
 */
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using ADPhotos.Common.Configuration;
using ADPhotos.Common.Model;

namespace ADPhotos.Common.Logging
{
    public static class LogFileExporter
    {
        // Each %NAME% of the mail's subject and body is replaced by that variable's value.
        public static void ExportLogFile(ActionType actionType, Logs logs, LogFileSettings logFileSettings,
            EmailSettings emailSettings, NameValueCollection variables)
        {
            if (logFileSettings == null)
                return;
            // Each line is name,status,message, so a successful entry ends in a comma, e.g.
            // "jsmith,Updated,".
            string csv = string.Concat(logs.Select(l => l.Name + "," + l.Status + "," + l.ErrorMessage + "\r\n"));
            if (!string.IsNullOrEmpty(logFileSettings.FilePath))
                File.WriteAllText(logFileSettings.FilePath, csv);
            if (string.IsNullOrEmpty(logFileSettings.EmailTo))
                return;

            // Keys are replaced one after another. With SCHEDULE_NAME=nightly and UpdatedCount=1,
            // the subject "%SCHEDULE_NAME%: %UpdatedCount% updated" gives "nightly: 1 updated". A
            // null subject or body becomes empty.
            string Replace(string text) =>
                variables.AllKeys.Aggregate(text ?? "", (result, key) => result.Replace("%" + key + "%", variables[key]));
            using (var client = new SmtpClient(emailSettings.SmtpServer, emailSettings.Port) { EnableSsl = emailSettings.EnableSsl })
            using (var message = new MailMessage(emailSettings.From, logFileSettings.EmailTo,
                       Replace(logFileSettings.EmailSubject), Replace(logFileSettings.EmailBody)))
            {
                // Credentials are set only when a user name is configured; otherwise the mail is
                // sent without authentication.
                if (!string.IsNullOrEmpty(emailSettings.UserName))
                    client.Credentials = new NetworkCredential(emailSettings.UserName, emailSettings.Password);
                // The same CSV is attached as UTF-8 bytes, and its file name comes from the
                // action, e.g. Import gives "Import log.csv".
                message.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes(csv)), actionType + " log.csv"));
                client.Send(message);
            }
        }
    }
}
