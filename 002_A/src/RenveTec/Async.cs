namespace RenveTec
{
    /// <summary>
    /// The service's essential work: Program.OnServiceStart starts it outside its try, so a failure
    /// here fails the start; OnServiceStop stops it. What it runs is set out by the service-start
    /// issue.
    /// </summary>
    sealed class Async
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
