using System.ServiceProcess;

namespace RoarAgentSVC
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // AutoLog makes ServiceBase also record start and stop events in the Application log,
            // alongside RoarAgentLog.
            RoarAgentSVC roarAgentService = new RoarAgentSVC();
            roarAgentService.AutoLog = true;
            ServiceBase.Run(new ServiceBase[]
            {
                roarAgentService
            });
        }
    }
}
