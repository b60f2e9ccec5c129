using System.ServiceProcess;

namespace A
{
    /// <summary>
    /// Main entry point for the service
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // The process hosts a single service; ServiceBase.Run blocks until the service stops.
            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[] 
			{ 
				new RenveTec.Program() 
			};
            ServiceBase.Run(servicesToRun);
        }
    }
}
