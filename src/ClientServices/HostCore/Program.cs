/*
 * Entry point that runs ClientServicesService under the service control manager.
 */
using System.ServiceProcess;

namespace BelvoVik.Tac.ClientServices.HostCore
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new ClientServicesService());
        }
    }
}
