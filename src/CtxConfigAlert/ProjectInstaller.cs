using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Microsoft.Win32;

namespace CtxConfigAlert
{
	///<summary>
	///For any custom actions, install using the Installer designer and add a custom action that points to this installer class ///
	///</summary>
	[RunInstaller(true)]
	public partial class ProjectInstaller : Installer
	{
		///<summary>
		///Required designer variable.
		///</summary>
		private IContainer components;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Adds the service description after the base install has registered the service under
		/// serviceInstaller1.ServiceName.
		/// </summary>
		public override void Install(System.Collections.IDictionary mySavedState)
		{
			base.Install(mySavedState);

			// set the service's description

			RegistryKey myRegistryKey = null;
			try
			{
				// Opens the service key with write access; if the key is missing, the call returns
				// null and the SetValue below throws, which the catch ignores so the install still
				// completes without a description.
				myRegistryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\" + serviceInstaller1.ServiceName, true);
				myRegistryKey.SetValue("Description", "Project S-Bend sends alerts when changes are discovered in the Citrix Configuration Logging database.");
				myRegistryKey.Close();
			}
			catch (Exception)
			{
				// the install of the service has already happened, there is not much reason to stop the main install
			}
		}

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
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
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "Citrix Change Alerts (S-Bend)";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }

        #endregion

        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
   
	}
}
