namespace RenveTec
{
    /// <summary>
    /// The log-database upkeep: Program.OnServiceStart starts it inside a try, so a failure is only
    /// logged; OnServiceStop stops it. What it runs is set out by the service-start issue.
    /// </summary>
    sealed class SaveLogsToDb
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
