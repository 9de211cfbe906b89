/*
 * Starts the scheduling service as a console app against a fresh temporary configuration folder
 * and reads its schedule file back for results. NewConfigurationFolder switches the shared static
 * folder path and silences the previous service's watcher. Save writes a schedule list there, Run
 * saves a list and then starts a service, and WaitFor polls the file until a condition holds.
 * Tests run one at a time because the folder path and the running service are shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using ADPhotos.Common;
using ADPhotos.Common.Model;
using ADPhotosSchedulingService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ADPhotos.Tests
{
    /// <summary>Runs the service on schedules in a configuration folder of the test's own.</summary>
    public static class ServiceRunner
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<Schedule>));
        private static ADPSchedulingService _service;

        // The folder path is static, so the service of the test before stops watching its folder first.
        public static string NewConfigurationFolder()
        {
            // The watcher is private, so reflection reaches it; the old service is not stopped,
            // only its file events are turned off.
            if (_service != null)
                ((FileSystemWatcher)typeof(ADPSchedulingService).GetField("_watcher", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(_service)).EnableRaisingEvents = false;
            Thread.Sleep(500);
            // A new GUID-named folder under the temp path starts empty, so no schedules or licence
            // from an earlier test carry over.
            return CommonLib.ConfigurationFolderPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "adphotos-" + Guid.NewGuid())).FullName;
        }

        public static void Save(List<Schedule> schedules)
        {
            using (FileStream fs = File.Create(CommonLib.ScheduleXmlFilePath))
                Serializer.Serialize(fs, schedules);
        }

        public static List<Schedule> Run(Func<List<Schedule>, bool> done, params Schedule[] schedules)
        {
            Save(schedules.ToList());
            // Saving first puts the schedules on disk before the service starts, and the instance
            // is kept so the next folder switch can silence it.
            _service = new ADPSchedulingService();
            _service.StartConsole(new string[0]);
            return WaitFor(done);
        }

        public static List<Schedule> WaitFor(Func<List<Schedule>, bool> done)
        {
            // Polls every 200 ms for up to 30 seconds and reopens the file each time;
            // FileShare.ReadWrite lets the service keep writing while it is read.
            for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(200))
            {
                try
                {
                    using (var fs = new FileStream(CommonLib.ScheduleXmlFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var schedules = (List<Schedule>)Serializer.Deserialize(fs);
                        if (done(schedules))
                            return schedules;
                    }
                }
                catch (InvalidOperationException) // read while the service was writing
                {
                }
            }
            throw new TimeoutException();
        }
    }
}
