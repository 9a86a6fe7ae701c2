using System.ServiceProcess;

namespace WoWCalendarSync
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {       
    ServiceBase[] ServicesToRun;   
    ServicesToRun = new ServiceBase[]
    {
        new WoWCalendarSync()
    };
    // Blocks until the service stops, and works only when the service control manager launches it.
    ServiceBase.Run(ServicesToRun);
        }
    }
}
