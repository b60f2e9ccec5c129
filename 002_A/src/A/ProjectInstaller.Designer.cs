using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Configuration;
using BrasaDex;
using Newtonsoft.Json;
using MelbeRa;

namespace A
{
    [RunInstaller(true)]
    public sealed class ProjectInstaller : System.Configuration.Install.Installer
    {
        //Required designer variable
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        //Installer overrides dispose to clean up the designer
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!(this.components == null))
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            //Instantiate installers for process and services.
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            //Set information for the ServiceProcessInstaller.
            //Runs under the security context of the local system.
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            //No password is necessary because the account is a system account.
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;

            //specify what the service will be called in the service control manager
            this.serviceInstaller.ServiceName = EncodedStrings.Get(10238);
            //Add installers to collection. Order is not important.
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceProcessInstaller, this.serviceInstaller });
        }
    }
}
