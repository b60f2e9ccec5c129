using ReportScheduling;

namespace RenveTec
{
    /// <summary>
    /// The service's essential work: Program.OnServiceStart starts it outside its try, so a failure
    /// here fails the start; OnServiceStop stops it. It runs the call monitor and the report
    /// scheduler. The monitor starts in restore mode and publishes that; the scheduler follows the
    /// published system state, so it loads its events once ManageState ends restore mode.
    /// </summary>
    sealed class Async
    {
        private RenveTec _callMonitor;
        private ReportScheduler _reportScheduler;

        public void Start()
        {
            _callMonitor = new RenveTec();
            _reportScheduler = new ReportScheduler();
            _reportScheduler.Start();
            _callMonitor.ManageState();
        }

        public void Stop()
        {
            if (_reportScheduler != null) _reportScheduler.Stop();
            if (_callMonitor != null) _callMonitor.CacheStateJobs();
        }
    }
}
