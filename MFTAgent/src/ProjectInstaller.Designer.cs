using System.Diagnostics;
using System.Configuration.Install;
using System.ServiceProcess;

namespace MFTAgent
{
    partial class ProjectInstaller
    {
        private System.ComponentModel.IContainer components;
        internal ServiceProcessInstaller ServiceProcessInstaller1;
        internal ServiceInstaller ServiceInstaller1;

        [DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            ServiceProcessInstaller1 = new ServiceProcessInstaller();
            ServiceInstaller1 = new ServiceInstaller();

            //ServiceProcessInstaller1
            ServiceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            ServiceProcessInstaller1.Password = null;
            ServiceProcessInstaller1.Username = null;

            //ServiceInstaller1
            ServiceInstaller1.DelayedAutoStart = true;
            ServiceInstaller1.Description = "Multiple communications and I/O services";
            ServiceInstaller1.DisplayName = "Contoso SureSync MFT Agent";
            ServiceInstaller1.ServiceName = "SPIMFTService";
            ServiceInstaller1.ServicesDependedOn = new string[] { "RpcSs" };
            ServiceInstaller1.StartType = ServiceStartMode.Automatic;

            //ProjectInstaller
            Installers.AddRange(new Installer[] { ServiceProcessInstaller1, ServiceInstaller1 });
        }
    }
}
