/*
 * Registers the PeldaTor Windows service for installer tools, running as LocalSystem and starting
 * automatically, under PeldaTor's name and display name constants.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PeldaTor
{
    [RunInstaller(true)]
    public class PeldaTorInstaller : Installer
    {
        public PeldaTorInstaller()
        {
            this.Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            this.Installers.Add(new ServiceInstaller { ServiceName = PeldaTor.SERVICENAME, DisplayName = PeldaTor.DISPLAYNAME, StartType = ServiceStartMode.Automatic });
        }
    }
}
