using System.IO;

namespace RENMETO.Util
{
    /// <summary>
    /// Environment of the running service.
    /// </summary>
    public static class KcEnv
    {
        /// <summary>
        /// The folder that holds the running KCAIService.exe; the service is installed beside
        /// Capture.exe.
        /// </summary>
        public static string AppRootPath
        {
            get
            {
                return Path.GetDirectoryName(typeof(KcEnv).Assembly.Location);
            }
        }
    }
}
