/*
 * Runs KCAutoImportService under the service control manager and returns when the service stops.
 */
using System.ServiceProcess;

namespace KCAIService
{
    internal static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new KCAutoImportService() });
        }
    }
}
