/*
 * Registers the agent as a Windows service running under LocalSystem with delayed automatic start;
 * its service name comes from Program.servicename, the same name that FindService looks up after
 * install.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using S1Agent;

namespace S1Agent
{
   /// <summary>
   /// RunInstaller(true) lets InstallHelper, called by Program.InstallService, find and run this
   /// installer.
   /// </summary>
   [RunInstaller(true)]
    public class ManagedInstallation : Installer
    {
        public ManagedInstallation()
        {

            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;

            serviceInstaller.DisplayName = "Lanrivo Cloud Agent";

            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.DelayedAutoStart = true;

            serviceInstaller.Description = "Enables Local Lanrivo Installations to support Cloud Web Sites";

            serviceInstaller.ServiceName = S1Agent.Program.servicename;

            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);
        }
    }
}
