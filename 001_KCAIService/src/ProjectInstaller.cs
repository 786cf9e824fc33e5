/*
 * Registers KCAutoImportService with Windows at install time, running it under LocalSystem and
 * starting it automatically at boot.
 */
using System.ComponentModel;
using System.ServiceProcess;

namespace KCAIService
{
    /// <summary>
    /// RunInstaller(true) lets installutil discover and run this installer class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : global::System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// ServiceProcessInstaller sets the account for the whole process; ServiceInstaller sets
        /// the per-service name, display text and start mode.
        /// </summary>
        private ServiceProcessInstaller AutoImportServiceProcessInstaller;
        private ServiceInstaller AutoImportServiceInstaller;

        /// <summary>
        /// Constructor
        /// </summary>
        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize Components
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoImportServiceProcessInstaller = new ServiceProcessInstaller();
            this.AutoImportServiceInstaller = new ServiceInstaller();

            // 
            // AutoImportServiceProcessInstaller
            // 
            this.AutoImportServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.AutoImportServiceProcessInstaller.Password = null;
            this.AutoImportServiceProcessInstaller.Username = null;
            // 
            // AutoImportServiceInstaller
            // 
            this.AutoImportServiceInstaller.Description = "Provides the ability to launch  Velneto Capture Pro Auto Import ";
            this.AutoImportServiceInstaller.DisplayName = "Velneto Capture Auto Import Service";
            this.AutoImportServiceInstaller.ServiceName = "KCAutoImportService";
            this.AutoImportServiceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new global::System.Configuration.Install.Installer[] {
                this.AutoImportServiceProcessInstaller,
                this.AutoImportServiceInstaller});
        }
    }
}
