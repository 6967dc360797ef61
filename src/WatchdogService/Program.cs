/*
 * Entry point of the Windows service process: it hands a single WatchdogService instance to
 * ServiceBase.Run, which blocks while the service control manager drives it.
 */
using System.ServiceProcess;
using ZennoTo.WatchdogService.Global;
using ZennoTo.WatchdogService.DataTransfer;

namespace WatchdogService
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new WatchdogService() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
