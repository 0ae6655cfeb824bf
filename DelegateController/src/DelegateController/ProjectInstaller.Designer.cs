using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;

namespace DelegateController
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstallerDelegateController = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstallerDelegateController = new System.ServiceProcess.ServiceInstaller();

            this.serviceProcessInstallerDelegateController.Password = null;
            this.serviceProcessInstallerDelegateController.Username = null;

            this.serviceInstallerDelegateController.ServiceName = "DelegateController";


            this.Installers.AddRange(new Installer[] { this.serviceProcessInstallerDelegateController, this.serviceInstallerDelegateController});
        }

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstallerDelegateController;
        private System.ServiceProcess.ServiceInstaller serviceInstallerDelegateController;

        #endregion
    }
}
