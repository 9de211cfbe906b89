/*
 * Runs the scheduling service in one of two ways: in an interactive session it starts in the
 * console and stops after console input; otherwise ServiceBase.Run hosts it.
 */
using System;
using System.ServiceProcess;

namespace ADPhotosSchedulingService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            var service = new ADPSchedulingService();

            if (Environment.UserInteractive)
            {
                service.StartConsole(args);
                Console.WriteLine(@"Press any key to stop program");
                Console.Read();
                service.StopConsole();
            }
            else
            {
                ServiceBase.Run(service);
            }
        }
    }
}
