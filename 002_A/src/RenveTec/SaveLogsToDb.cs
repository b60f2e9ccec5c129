namespace RenveTec
{
    /// <summary>
    /// The log-database upkeep: Program.OnServiceStart starts it inside a try, so a failure is only
    /// logged; OnServiceStop stops it. It runs the ELMAH table trim.
    /// </summary>
    sealed class SaveLogsToDb
    {
        private readonly ElmahSizeMonitor _elmahSizeMonitor;

        public SaveLogsToDb()
        {
            _elmahSizeMonitor = new ElmahSizeMonitor();
        }

        public void Start()
        {
            _elmahSizeMonitor.Start();
        }

        public void Stop()
        {
            _elmahSizeMonitor.Stop();
        }
    }
}
