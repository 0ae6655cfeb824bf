/*
 * Runs one DelegateController as a Windows service; ServiceBase.Run blocks while the service
 * control manager drives it.
 */
using WMI.Win32;
using System.ServiceProcess;

using TorteBex.Logging;

namespace DelegateController
{
    static class DelegateControllerMain
    {
        /// <summary>
        /// Main entry point
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new DelegateController() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
