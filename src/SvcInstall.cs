/*
 * Describes the Windows service to the installer run through ManagedInstallerClass. It runs under
 * the LocalSystem account and starts automatically.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace DaldeRel
{
    /// <summary>
    /// RunInstaller(true) is what lets ManagedInstallerClass.InstallHelper find this class in the
    /// assembly.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class SvcInstall : System.Configuration.Install.Installer
    {
        public SvcInstall()
        {
            var spi = new ServiceProcessInstaller();
            var si = new ServiceInstaller();

            spi.Account = ServiceAccount.LocalSystem;
            si.DisplayName = "Document Processor CORE3 Logserver";
            si.StartType = ServiceStartMode.Automatic;

            //// This must be identical to the ServiceBase name
            //// set in the constructor of Program.cs
            si.ServiceName = "Document Processor CORE3 Logserver";

            this.Installers.Add(spi);
            this.Installers.Add(si);
        }
    }
}
