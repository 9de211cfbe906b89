/*
 * Runs a service that reads import and export schedules from an XML file, waits on a one-shot
 * timer for the earliest due schedule, and runs it on a background worker.
 * RetrieveSchedulesFromXml loads the list. ResetTimerForSchedules picks the next schedule into
 * _runSchedule and arms the timer. TimerElapsed advances that schedule's dates, and
 * ScheduleActionHandler passes it with the matching worker to Schedule's import or export method.
 * Each worker's DoWork ends in SaveSchedulesToXml, which encrypts passwords, rewrites the file,
 * reloads it and re-arms the timer, so the cycle repeats. A FileSystemWatcher reloads and re-arms
 * when the file changes, and worker completion closes the shared Exchange and O365 sessions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Serialization;
using ADPhotos.Common;
using ADPhotos.Common.ActiveDirectory;
using ADPhotos.Common.Configuration;
using ADPhotos.Common.Helpers;
using ADPhotos.Common.Imaging;
using ADPhotos.Common.Logging;
using ADPhotos.Common.Model;
using ADPhotos.Common.O365;
using ADPhotos.Common.O365.Sessions;
using ADPhotos.Common.Security;

namespace ADPhotosSchedulingService
{
    public class ADPSchedulingService : ServiceBase
    {
        /// <summary>
        /// Reloaded at the start of each import run and before each export log is written; supplies
        /// the image size, image quality and email settings.
        /// </summary>
        private AppSettings _appSettings;
        /// <summary>
        /// Watches only the schedule file in the configuration folder. Its Changed handler is
        /// detached while this service writes that file.
        /// </summary>
        private readonly FileSystemWatcher _watcher = new FileSystemWatcher();
        /// <summary>
        /// Replaced as a whole by each reload, so _runSchedule keeps pointing into the old list
        /// until ResetTimerForSchedules runs; that is why a reload is always followed by a reset
        /// here.
        /// </summary>
        private List<Schedule> _schedulesList = new List<Schedule>();
        private readonly BackgroundWorker _bgWorkerImportMultiple = new BackgroundWorker();
        private readonly BackgroundWorker _bgWorkerExportMultiple = new BackgroundWorker();
        private Timer _timer;
        /// <summary>
        /// Schedule the timer is armed for, shared by TimerElapsed, ScheduleActionHandler and both
        /// workers. Its changes reach disk only because SaveSchedulesToXml serializes the list that
        /// holds it.
        /// </summary>
        private Schedule _runSchedule;
        /// <summary>
        /// UTC write time of the file as last loaded; watcher_Changed compares against it to skip
        /// events that bring no new content.
        /// </summary>
        private DateTime _loadedWriteTime;
        private IContainer components;

        /// <summary>
        /// Starts the trace log before anything else runs, falling back to Trace.log in the current
        /// directory when no directory can be taken from the assembly location.
        /// </summary>
        public ADPSchedulingService()
        {
            InitializeComponent();
            string logPath = "Trace.log";

            // Trace.log goes in the Errors folder of the executing directory
            string codebase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (codebase != null)
            {
                logPath = Path.Combine(codebase, "Errors");
                logPath = Path.Combine(logPath, "Trace.log");
            }
            Logger.StartLogging(logPath);
        }

        /// <summary>
        /// Handlers are attached before ResetTimerForSchedules because an overdue schedule arms the
        /// timer with a zero delay, and it can fire at once on a pool thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Checked once at start, again in TimerElapsed while not full, and again at the start
            // of every import run.
            Utilities.IsFullVersion = Utilities.ValidateLicenseOffline();

            RetrieveSchedulesFromXml();
            StartFileWatcher();

            _bgWorkerImportMultiple.WorkerReportsProgress = true;
            _bgWorkerExportMultiple.WorkerReportsProgress = true;

            _bgWorkerImportMultiple.DoWork += bgWorkerImportMultiple_DoWork;
            _bgWorkerExportMultiple.DoWork += bgWorkerExportMultiple_DoWork;

            _bgWorkerImportMultiple.RunWorkerCompleted += _bgWorkerImportMultiple_RunWorkerCompleted;
            _bgWorkerExportMultiple.RunWorkerCompleted += _bgWorkerExportMultiple_RunWorkerCompleted;
            ResetTimerForSchedules();
        }

        protected override void OnStop()
        {
        }

        public void StartConsole(string[] args)
        {
            OnStart(args);
        }

        public void StopConsole()
        {
            OnStop();
        }

        /// <summary>
        /// On first start with no file, the list is still empty because RetrieveSchedulesFromXml
        /// returned early, so an empty schedule list is written for the watcher to track.
        /// </summary>
        private void StartFileWatcher()
        {
            if (!File.Exists(CommonLib.ScheduleXmlFilePath))
            {
                var serializer = new XmlSerializer(_schedulesList.GetType());
                using (FileStream fs = Utilities.ScheduleWriteFileStream)
                {
                    serializer.Serialize(fs, _schedulesList);
                }
            }
            _watcher.Path = CommonLib.ConfigurationFolderPath;
            _watcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
            // Only Changed is handled, so a rename or deletion of the file does not reload the
            // list.
            _watcher.Filter = CommonLib.ScheduleXmlFileName;

            //now hook up the events you're interested in.
            _watcher.Changed += watcher_Changed;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A missing file keeps the current list. The write time is taken before the read, so a
        /// save made during the read still differs from _loadedWriteTime and is loaded by the next
        /// Changed event.
        /// </summary>
        private void RetrieveSchedulesFromXml()
        {
            if (!File.Exists(CommonLib.ScheduleXmlFilePath))
            {
                // File does not exist
                return;
            }
            _loadedWriteTime = File.GetLastWriteTimeUtc(CommonLib.ScheduleXmlFilePath);
            try
            {
                // The list is cleared before deserializing. If deserializing throws, the same list
                // object stays empty, and ResetTimerForSchedules then arms nothing.
                _schedulesList.Clear();
                using (FileStream fs = Utilities.ScheduleReadFileStream)
                {
                    var serializer = new XmlSerializer(typeof(List<Schedule>));
                    _schedulesList = (List<Schedule>)serializer.Deserialize(fs);
                }
            }
            catch (Exception e)
            {
                Logger.WriteToEventLog(e);
            }
        }

        /// <summary>
        /// Synchronized locks on this instance, the same lock watcher_Changed takes, so saves from
        /// the workers or the handler never interleave with each other or with a reload.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void SaveSchedulesToXml()
        {
            try
            {
                // Detached so the service's own write does not trigger a reload mid-save. Events
                // that arrive after reattaching are skipped because the reload in finally records
                // the new write time.
                _watcher.Changed -= watcher_Changed;
                // make sure service does no save passwords in plain text
                foreach (Schedule schedule in _schedulesList)
                {
                    // A password that already decrypts is left as it is.
                    if (!String.IsNullOrWhiteSpace(schedule.Password) &&
                        !SecurityUtils.IsEncrypted(schedule.Password))
                    {
                        // ResetTimerForSchedules decrypts _runSchedule's password in memory for
                        // the run; this puts it back to its encrypted form before anything is
                        // written.
                        schedule.Password = SecurityUtils.EncryptString(schedule.Password);
                    }
                }
                using (FileStream fs = Utilities.ScheduleWriteFileStream)
                {
                    var serializer = new XmlSerializer(_schedulesList.GetType());
                    serializer.Serialize(fs, _schedulesList);
                }
            }
            catch (Exception e)
            {
                File.Create(AppDomain.CurrentDomain.BaseDirectory + "SaveToXml done" + DateTime.Now.Millisecond.ToString() + DateTime.Now.Millisecond.ToString() + ".txt").Dispose();
                Logger.Write(e);
                Logger.WriteToEventLog(e);
            }
            finally
            {
                // Runs even when the write fails, so the list in memory is reloaded from whatever
                // the file now holds and the timer is always re-armed after a save.
                _watcher.Changed += watcher_Changed;
                RetrieveSchedulesFromXml();
                ResetTimerForSchedules();
            }
        }

        /// <summary>
        /// With an empty list, the old timer is disposed and nothing is armed; the service then
        /// idles until the file changes.
        /// </summary>
        private void ResetTimerForSchedules()
        {
            if (_timer != null)
                _timer.Dispose();

            if (_schedulesList.Count <= 0)
                return;

            // A Once schedule drops out once LastRunDate has reached NextRunDate. The earliest
            // NextRunDate wins, and ties keep list order because OrderBy is stable. Example: an
            // unrun Once at 08:00 and a Daily at 09:00 the same day pick the Once schedule.
            _runSchedule = _schedulesList.Where(p => p.TriggerType != TriggerType.Once || p.LastRunDate < p.NextRunDate).OrderBy(p => p.NextRunDate).FirstOrDefault();
            if (_runSchedule != null)
            {
                DateTime now = DateTime.Now;
                bool runNow = false;
                // check if we passed the runtime and schedule to run ASAP
                if (_runSchedule.NextRunDate < now)
                {
                    runNow = true;
                }
                // decrypt
                if (!string.IsNullOrEmpty(_runSchedule.Password) &&
                     SecurityUtils.IsEncrypted(_runSchedule.Password)) // can be null
                    _runSchedule.Password = SecurityUtils.DecryptString(_runSchedule.Password);
                // The timer fires once only. Each run re-arms it through SaveSchedulesToXml, which
                // calls this method again. The timer takes less than 50 days, so a later schedule
                // is re-armed from TimerElapsed after 24 days.
                _timer = new Timer(TimerElapsed, null, runNow ? TimeSpan.Zero : _runSchedule.NextRunDate < now.AddDays(24) ? _runSchedule.NextRunDate - now : TimeSpan.FromDays(24), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, and only once per arming because the period is infinite.
        /// </summary>
        private void TimerElapsed(object state)
        {
            try
            {
                // Reached after a 24-day wake-up that is still early, or when the schedule's date
                // changed after arming.
                if (_runSchedule.NextRunDate > DateTime.Now)
                {
                    ResetTimerForSchedules();
                    return;
                }
                // The run that armed this timer may still be finishing in its worker.
                while (_bgWorkerImportMultiple.IsBusy || _bgWorkerExportMultiple.IsBusy)
                    Thread.Sleep(100);
                if (!Utilities.IsFullVersion)
                {
                    Utilities.IsFullVersion = Utilities.ValidateLicenseOffline();
                }
                // Rearm Timer variables
                _runSchedule.LastRunDate = new DateTime(_runSchedule.NextRunDate.Year, _runSchedule.NextRunDate.Month, _runSchedule.NextRunDate.Day, _runSchedule.NextRunDate.Hour, _runSchedule.NextRunDate.Minute, _runSchedule.NextRunDate.Second, 0);
                // Each trigger advances from the previous NextRunDate, not from now. After
                // downtime the schedule catches up one period per run, and each overdue run fires
                // immediately. Example: a daily 09:00 schedule that is three days late runs three
                // times back to back. A Once schedule that has run keeps NextRunDate equal to
                // LastRunDate, which leaves it out of ResetTimerForSchedules.
                switch (_runSchedule.TriggerType)
                {
                    case TriggerType.Once:
                        _runSchedule.NextRunDate = _runSchedule.LastRunDate;
                        break;
                    case TriggerType.Daily:
                        _runSchedule.NextRunDate = _runSchedule.NextRunDate.AddDays(1);
                        break;
                    case TriggerType.Weekly:
                        _runSchedule.NextRunDate = _runSchedule.NextRunDate.AddDays(7);
                        break;
                    case TriggerType.Monthly:
                        // Unlike the other cases, only the day of the month is taken from the old
                        // date; the rest of the result comes from CommonLib.CalculateNextDate.
                        _runSchedule.NextRunDate = CommonLib.CalculateNextDate(_runSchedule.NextRunDate.Day);
                        break;
                    case TriggerType.EveryMinutes:
                        // Period is read as minutes here and as hours in the next case. Example:
                        // every 15 minutes from 10:00 gives 10:15.
                        _runSchedule.NextRunDate = _runSchedule.NextRunDate.AddMinutes(_runSchedule.Period);
                        break;
                    case TriggerType.EveryHours:
                        _runSchedule.NextRunDate = _runSchedule.NextRunDate.AddHours(_runSchedule.Period);
                        break;
                }
                // Only dispatches from the timer thread; the import or export itself is done by
                // the worker passed along.
                ScheduleActionHandler();
            }
            catch (Exception ex)
            {
                Logger.WriteToEventLog(ex);
            }
        }

        /// <summary>
        /// On success, saving and re-arming are left to the worker's DoWork; the catch below covers
        /// only a failed dispatch.
        /// </summary>
        private void ScheduleActionHandler()
        {
            try
            {
                switch (_runSchedule.ScheduleType)
                {
                    case ScheduleType.Import: // import
                        {
                            // The file type is picked by a substring match, not by extension. Any
                            // path containing ".csv" anywhere goes to CSV import. A path matching
                            // neither pattern is an error.
                            if (_runSchedule.FilePathToImport.ToLower().Contains(".csv"))
                            {
                                Schedule.ImportFromCsv(_runSchedule, _bgWorkerImportMultiple);
                            }
                            else if (_runSchedule.FilePathToImport.ToLower().Contains(".xls") || _runSchedule.FilePathToImport.ToLower().Contains(".xlsx"))
                            {
                                Schedule.ImportFromExcel(_runSchedule, _bgWorkerImportMultiple);
                            }
                            else
                            {
                                // The path is passed as the exception's parameter name, so it
                                // appears in the message stored in LastMessage.
                                throw new ArgumentOutOfRangeException(_runSchedule.FilePathToImport);
                            }
                            break;
                        }
                    case ScheduleType.Export: // export
                        {
                            Schedule.Export(_runSchedule, _bgWorkerExportMultiple);
                            break;
                        }
                    default:
                        {
                            throw new ArgumentOutOfRangeException(_runSchedule.ScheduleType.ToString());
                        }
                }
            }
            catch (Exception e)
            {
                Logger.WriteToEventLog(e);
                // On failure the message is saved, and SaveSchedulesToXml arms the next timer.
                _runSchedule.LastMessage = e.Message;
                SaveSchedulesToXml();
            }
        }

        // One write can raise Changed many times, on several threads and after the handler is
        // reattached, and under Mono each read raises it too, so the file as last loaded is skipped.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (File.GetLastWriteTimeUtc(CommonLib.ScheduleXmlFilePath) == _loadedWriteTime)
                return;
            // The reload replaces _runSchedule's list, so the reset is needed to re-select it and
            // discard the timer armed for the old object.
            RetrieveSchedulesFromXml();
            ResetTimerForSchedules();
        }

        /// <summary>
        /// Argument layout: 0 user name, 1 password, 2 domain server, 3 domain, 4 object class, 5
        /// photo property, 6 list of account and photo path pairs, 8 environment; index 7 is not
        /// read. Each file is tried on its own, so one failure does not stop the rest.
        /// </summary>
        private void bgWorkerImportMultiple_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] param = (object[])e.Argument;
            string userName = (string)param[0];
            string password = (string)param[1];
            string domainServer = (string)param[2];
            string domain = (string)param[3];
            ObjectClass objectClass = (ObjectClass)param[4];
            PhotoProperty photoProperty = (PhotoProperty)param[5];
            List<string[]> filesListToImport = (List<string[]>)param[6];
            EnvironmentType envType = (EnvironmentType)param[8];

            O365Repository o365Rep = null;
            if (envType == EnvironmentType.O365)
            {
                // For O365 the domain server and domain values become the repository's two
                // constructor arguments.
                o365Rep = new O365Repository(domainServer, domain);
            }

            _appSettings = AppSettings.Load();

            int updatedCount = 0;
            int errorsCount = 0;
            int objNotFound = 0;
            Logs logs = new Logs();
            // Re-checked for each run, so the trial watermark follows the licence state at run
            // time.
            Utilities.IsFullVersion = Utilities.ValidateLicenseOffline();

            int processedCount = filesListToImport.Count;
            // Shared across iterations. Each pass refills it through the ref argument, and the
            // using below disposes that image once its bytes are sent.
            Image resizedImage = null;
            foreach (string[] pair in filesListToImport)
            {
                string account = pair[0];
                string photoFilePath = pair[1];

                var logEntry = new LogEntry(account, LogEntryStatus.NoStatus);
                logs.Add(logEntry);

                try
                {
                    using (Image image = Image.FromFile(photoFilePath))
                    {
                        image.ResizeImage(_appSettings.MaximumImageSize, true, ref resizedImage);
                        if (!Utilities.IsFullVersion)
                        {
                            // The watermarked image replaces resizedImage, so it is the one the
                            // using block disposes.
                            resizedImage = resizedImage.SetTrialWatermark();
                        }
                        using (resizedImage)
                        {
                            byte[] newBytes = resizedImage.GetImageBytes(PhotoFormat.Jpg, _appSettings.ImageQuality);
                            // An environment type that matches neither case writes no photo but is
                            // still counted as updated.
                            switch (envType)
                            {
                                case EnvironmentType.AD:
                                    ADUtilities.SetPhoto(userName, password, domainServer, domain, account, objectClass, photoProperty, newBytes);
                                    break;
                                case EnvironmentType.O365:
                                    o365Rep?.SetPhoto(account, newBytes);
                                    break;
                            }
                        }
                    }
                    logEntry.Status = LogEntryStatus.Updated;
                    updatedCount++;
                }
                catch (Exception ex)
                {
                    logEntry.Status = LogEntryStatus.Error;
                    logEntry.ErrorMessage = ex.Message;
                    errorsCount++;
                    Logger.WriteToEventLog(ex);
                    // A not-found failure counts both as an error and as not found. Example: 10
                    // files with 3 errors, 2 of them not found, give "Updated 7 user(s), Not found
                    // 2, Errors 3".
                    if (ex.Message.Contains("not found"))
                    {
                        objNotFound++;
                    }
                }
            }
            try
            {
                if (_runSchedule != null)
                {
                    _runSchedule.LastMessage = errorsCount > 0 ? String.Format("Updated {0} user(s), Not found {1}, Errors {2} (check log for errors)", updatedCount, objNotFound, errorsCount) : String.Format("Updated {0} user(s)", updatedCount);

                    // Values passed to LogFileExporter along with the schedule's log settings;
                    // SkippedCount carries the not-found count.
                    var variables = new NameValueCollection
                {
                    {"SCHEDULE_NAME", _runSchedule.Name},
                    {"time", DateTime.Now.ToShortTimeString()},
                    {"date", DateTime.Now.ToShortDateString()},
                    {"ProcessedCount", Convert.ToString(processedCount)},
                    {"UpdatedCount", Convert.ToString(updatedCount)},
                    {"SkippedCount", Convert.ToString(objNotFound)},
                    {"ErrorCount", Convert.ToString(errorsCount)},
                };

                    LogFileExporter.ExportLogFile(ActionType.Import, logs, _runSchedule.LogFileSettings, _appSettings.EmailSettings, variables);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToEventLog(ex);
            }
            finally
            {
                // Saving in finally writes LastMessage to the file and re-arms the timer even when
                // exporting the log fails.
                SaveSchedulesToXml();
            }
        }

        /// <summary>
        /// Argument layout: 0 user name, 1 password, 2 domain server, 3 domain, 4
        /// semicolon-separated property pairs, 5 object class, 6 photo property, 7 file type, 8
        /// folder, 9 environment. The counts come back through out parameters from the called
        /// export method.
        /// </summary>
        private void bgWorkerExportMultiple_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] param = (object[])e.Argument;
            string userName = (string)param[0];
            string password = (string)param[1];
            string domainServer = (string)param[2];
            string domain = (string)param[3];
            string[] propToExportPairs = ((string)param[4]).Split(';');
            ObjectClass objectClass = (ObjectClass)param[5];
            PhotoProperty photoProperty = (PhotoProperty)param[6];
            string fileType = (string)param[7];
            string folderPath = (string)param[8];
            EnvironmentType envType = (EnvironmentType)param[9];
            var logs = new Logs();
            int processedCount, exportedPhotosCount, objWithoutPhotosCount, errorsCount;
            // Any environment other than AD goes to the O365 repository.
            string message = envType == EnvironmentType.AD
                ? ADUtilities.SavePhotosForWizard(userName, password, domainServer, domain, propToExportPairs, objectClass,
                    photoProperty, fileType, (BackgroundWorker)sender, folderPath, out processedCount,
                    out exportedPhotosCount, out objWithoutPhotosCount, out errorsCount, logs)
                : new O365Repository(domainServer, domain).SavePhotosToFileSystemForWizard(propToExportPairs,
                    fileType, (BackgroundWorker)sender, folderPath, out processedCount, out exportedPhotosCount,
                    out objWithoutPhotosCount, out errorsCount, logs);
            try
            {
                if (_runSchedule != null)
                {
                    _runSchedule.LastMessage = message;

                    var variables = new NameValueCollection
                {
                    {"SCHEDULE_NAME", _runSchedule.Name},
                    {"time", DateTime.Now.ToShortTimeString()},
                    {"date", DateTime.Now.ToShortDateString()},
                    {"ProcessedCount", Convert.ToString(processedCount)},
                    {"ExportedPhotosCount", Convert.ToString(exportedPhotosCount)},
                    {"ObjWithoutPhotosCount", Convert.ToString(objWithoutPhotosCount)},
                    {"ErrorCount", Convert.ToString(errorsCount)},
                };

                    _appSettings = AppSettings.Load();
                    LogFileExporter.ExportLogFile(ActionType.Export, logs, _runSchedule.LogFileSettings, _appSettings.EmailSettings, variables);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToEventLog(ex);
            }
            finally
            {
                SaveSchedulesToXml();
            }
        }

        /// <summary>
        /// Both completion handlers close both singleton sessions after every run, whichever
        /// environment the run used.
        /// </summary>
        private static void _bgWorkerExportMultiple_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            CloseSessions();
        }

        private static void _bgWorkerImportMultiple_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            CloseSessions();
        }

        private static void CloseSessions()
        {
            ExchangeSession.Instance.CloseExchangeSession();
            O365Session.Instance.CloseExchangeSession();
        }

        /// <summary>
        /// InitializeComponent never assigns components, so only the base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName identifies this service to the service control manager when started through
        /// ServiceBase.Run.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "ADPhotosSchedulingService";
        }
    }
}
