using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
namespace iPhoneConfigurationWebUtilityService
{
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
        private ServiceProcessInstaller sparkyToolServiceProcessInstaller;
        private ServiceInstaller sparkyToolServiceInstaller;
        
        public ProjectInstaller()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
            this.sparkyToolServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.sparkyToolServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // sparkyToolServiceProcessInstaller
            // 
            this.sparkyToolServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.sparkyToolServiceProcessInstaller.Password = null;
            this.sparkyToolServiceProcessInstaller.Username = null;
            // 
            // sparkyToolServiceInstaller
            // 
            this.sparkyToolServiceInstaller.ServiceName = "Apple iPhone Configuration Web Utility";
            this.sparkyToolServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.sparkyToolServiceProcessInstaller,
            this.sparkyToolServiceInstaller});

		}


	}
}
