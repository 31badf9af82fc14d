/*
 * Entry point that passes one CtxConfigAlertService to ServiceBase.Run, which hosts it as a
 * Windows service.
 */
using System.ServiceProcess;

namespace SBend
{
    static class Program
    {

        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new CtxConfigAlertService() };

            ServiceBase.Run(ServicesToRun);
        }

    }

}
