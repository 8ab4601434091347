/*
 * Hands the service's single instance to the Windows service control manager and blocks.
 */
using System.ServiceProcess;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new PhomePluginWindowsService());
        }
    }
}
