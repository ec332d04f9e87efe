/*
 * Registers the service with install tools through RunInstaller; settings come from
 * InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

using System.ServiceProcess;

namespace MFTAgent
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
