/*
 * Runs as a service whose start and stop requests go to a StartStopJob, which calls back into
 * OnServiceStart and OnServiceStop. Start logs the version, then starts the Async worker and then
 * the SaveLogsToDb saver. Stop shuts them down in reverse order, logs again and reports any
 * records StartupManager holds.
 */
#region

using System;
using System.Configuration.Install;
using System.ServiceProcess;
using MelbeRa;
using Microsoft.Win32;

#endregion

#pragma warning disable 1591 // disable missing comments warnings

namespace RenveTec
{
    public sealed class Program : ServiceBase
    {
        public Program()
        {
            InitializeComponent();
            // The job is built in the constructor so that it exists before the service controller
            // can call OnStart or OnStop.
            _startStopJob = new MelbeRa.StartStopJob(OnServiceStart, OnServiceStop, TimeSpan.FromSeconds(5));
        }

        protected override void OnStart(string[] args)
        {
            _startStopJob.Start(args);            
        }

        protected override void OnStop()
        {
            // Asks the service controller for 5000 ms more before the stop is treated as hung,
            // giving the stop job time to finish. Mono's ServiceBase has no service controller to
            // ask and throws NotImplementedException; the stop goes on without the extra time.
            try
            {
                RequestAdditionalTime(5000);
            }
            catch (NotImplementedException)
            {
            }
            _startStopJob.Stop();
        }

        private void OnServiceStart(string[] args)
        {
            ErrorLog.LogInfo("Fensatix Reporting Service {0} started {1} UTC", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), DateTime.UtcNow);

            // The lambda is evaluated only when the delegate runs, so its DateTime.UtcNow reflects
            // that moment, not necessarily the time logged just above.
            StartupManager.Add("Logger Service Timers", () =>
                    string.Format("Fensatix Reporting Service {0} started {1} UTC",
                        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), DateTime.UtcNow));

            _async = new Async();
            _async.Start();

            // A failure here is logged and swallowed, so the service keeps running with Async
            // alone; _logSaver stays null if the constructor threw.
            try
            {
                _logSaver = new SaveLogsToDb();
                _logSaver.Start();
            }
            catch (Exception e)
            {
                ErrorLog.LogError("AllworLoggerService.SaveLogsToDb Start error: " + e.Message);
            }
        }

        private void OnServiceStop()
        {
            // The null check covers a saver whose construction failed at start; _async has no
            // check, so this step assumes OnServiceStart ran.
            if (_logSaver != null)
            {
                _logSaver.Stop();
            }

            _async.Stop();

            ErrorLog.LogInfo("Fensatix Reporting Service {0} stopped {1} UTC",
               System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), DateTime.UtcNow);

            StartupManager.Add("Logger Service Timers", () =>
                   string.Format("Fensatix Reporting Service {0} stopped {1} UTC",
                       System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), DateTime.UtcNow));

            // StartupManager is asked to report only when it holds records.
            if (StartupManager.HasRecords)
                StartupManager.ReportError();
        }

        /// <summary> 
        /// Clean up any used resources.
        /// </summary>
        /// <param name="disposing"> true if managed resources should be disposed; otherwise, false. </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                if (components != null)
                    components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName is the name under which the service controller identifies this service.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "FensatixReportingService";
        }

        private Async _async;
        private readonly MelbeRa.StartStopJob _startStopJob;
        private SaveLogsToDb _logSaver;
        private System.ComponentModel.IContainer components;
    }
}
