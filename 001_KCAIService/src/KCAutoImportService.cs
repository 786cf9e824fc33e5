/*
 * Windows service whose start checks that Capture.exe is present in the application root folder
 * and then hands it to KCAutoImportServiceThread to run in auto import mode. Stopping asks that
 * helper to shut the application down.
 */
using System.ServiceProcess;
using System.ComponentModel;

namespace KCAIService
{
    public class KCAutoImportService : ServiceBase
    {
        private IContainer components;

        public KCAutoImportService()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Start Working Thread
            string rootPath = RENMETO.Util.KcEnv.AppRootPath;

            // Check the App Root Path
            if (!System.IO.Directory.Exists(rootPath))
            {
                // Returning without throwing still reports the service as started, just with no
                // worker thread running.
                return;
            }

            // Check whether "Capture.exe" exists
            string capturePath = System.IO.Path.Combine(rootPath, "Capture.exe");
            if (!System.IO.File.Exists(capturePath))
            {
                return;
            }

            // Start Auto Import Mode at Capture.exe
            KCAutoImportServiceThread.StartAIMode(capturePath);
        }

        protected override void OnStop()
        {
            // Request "Capture.exe" to quit
            KCAutoImportServiceThread.StopAI();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must equal the name set in ProjectInstaller, or the installed service will
        /// not match this class.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "KCAutoImportService";
        }
    }
}
