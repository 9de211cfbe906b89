/*
 * A saved job, either import or export, against the directory or Office 365, with its trigger,
 * connection details, files and log settings. The static methods do not do the work themselves.
 * For an import they read the list from CSV or Excel; for an export they gather the settings. Both
 * then start the BackgroundWorker with a positional object array, so the order of that array is
 * what the worker's handler relies on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ADPhotos.Common.Configuration;
using ExcelDataReader;

namespace ADPhotos.Common.Model
{
    public class Schedule
    {
        public string Name { get; set; }
        public ScheduleType ScheduleType { get; set; }
        public TriggerType TriggerType { get; set; }
        public int Period { get; set; }
        public DateTime NextRunDate { get; set; }
        public DateTime LastRunDate { get; set; }
        public string LastMessage { get; set; }
        public EnvironmentType EnvironmentType { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DomainServer { get; set; }
        public string Domain { get; set; }
        public ObjectClass ObjectClass { get; set; }
        public PhotoProperty PhotoProperty { get; set; }
        public string FilePathToImport { get; set; }
        public string PropertiesToExport { get; set; }
        public string FileType { get; set; }
        public string ExportFolderPath { get; set; }
        public LogFileSettings LogFileSettings { get; set; }

        // Each line is "account,photo file".
        public static void ImportFromCsv(Schedule schedule, BackgroundWorker worker)
        {
            // Blank lines are skipped, and each line is split at its first comma only, so the
            // photo path may itself contain commas. " jsmith , /tmp/p.png" gives ["jsmith",
            // "/tmp/p.png"], while a line with no comma gives a row with one element.
            Import(schedule, worker, File.ReadAllLines(schedule.FilePathToImport)
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(new[] { ',' }, 2).Select(s => s.Trim()).ToArray())
                .ToList());
        }

        // The first two columns of each row of the first sheet.
        public static void ImportFromExcel(Schedule schedule, BackgroundWorker worker)
        {
            var rows = new List<string[]>();
            using (FileStream stream = File.OpenRead(schedule.FilePathToImport))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                // CreateReader picks the .xls or .xlsx reader from the stream's content, and Read
                // walks only the first sheet's rows. Rows whose first cell is empty are skipped, a
                // header row is kept like any other, and an empty second cell becomes "" through
                // Convert.ToString.
                while (reader.Read())
                {
                    if (reader.GetValue(0) != null)
                        rows.Add(new[] { Convert.ToString(reader.GetValue(0)), Convert.ToString(reader.GetValue(1)) });
                }
            }
            Import(schedule, worker, rows);
        }

        private static void Import(Schedule schedule, BackgroundWorker worker, List<string[]> rows)
        {
            // RunWorkerAsync throws if the worker is already busy.
            worker.RunWorkerAsync(new object[]
            {
                schedule.UserName, schedule.Password, schedule.DomainServer, schedule.Domain, schedule.ObjectClass,
                schedule.PhotoProperty, rows, schedule.FilePathToImport, schedule.EnvironmentType
            });
        }

        public static void Export(Schedule schedule, BackgroundWorker worker)
        {
            // PropertiesToExport is passed as the raw string. The order differs from the import
            // array: ObjectClass is sixth here but fifth there.
            worker.RunWorkerAsync(new object[]
            {
                schedule.UserName, schedule.Password, schedule.DomainServer, schedule.Domain,
                schedule.PropertiesToExport, schedule.ObjectClass, schedule.PhotoProperty, schedule.FileType,
                schedule.ExportFolderPath, schedule.EnvironmentType
            });
        }
    }
}
