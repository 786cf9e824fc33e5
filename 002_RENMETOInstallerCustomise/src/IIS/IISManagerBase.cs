using System;
using System.DirectoryServices;
using RENMETO.Installer.Customise.IIS.Interface;

namespace RENMETO.Installer.Customise.IIS
{
    /// <summary>
    /// Metabase paths and calls shared by the IIS managers.
    /// </summary>
    public class IISManagerBase
    {
        protected const string w3svcMetabasePath = "W3SVC";

        /// <summary>
        /// Set by each manager to the version it was created for.
        /// </summary>
        protected IISVersion version;

        public IISManagerBase()
        {
        }

        public IISVersion Version
        {
            get
            {
                return this.version;
            }
        }

        /// <summary>
        /// The ADSI path IIS://server/path; a null or empty server is localhost.
        /// </summary>
        public static string CreateMetaPath(string server, string path)
        {
            return "IIS://" + (string.IsNullOrEmpty(server) ? "localhost" : server) + "/" + path;
        }

        /// <summary>
        /// Unloads the application at that metabase path. False, traced, when it fails.
        /// </summary>
        public static bool StopApplication(string adsiPath)
        {
            try
            {
                using (DirectoryEntry app = new DirectoryEntry(adsiPath))
                {
                    app.Invoke("AppUnLoad");
                }
                return true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
                return false;
            }
        }
    }
}
