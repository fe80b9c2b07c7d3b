/*
 * Runs a Windows service that hosts a Rails web application as a child Ruby process. The
 * constructor reads the Ruby install folder from the registry and adjusts PATH and RUBYOPT for
 * this process. OnStart then runs a blocking database migration through rake and launches the
 * Rails server. mRailsApp holds the current server process, and its Exited handler restarts it
 * unless OnStop has already cleared the field. Failures go to a dedicated event log and are
 * rethrown.
 */
using System;
using System.Security;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace iPhoneConfigurationWebUtilityService
{
    public class SparkyToolService : ServiceBase
    {
        /// <summary>
        /// InitializeComponent assigns this to ServiceName, and it is the same string the project
        /// installer registers.
        /// </summary>
        public const string STServiceName = "Apple iPhone Configuration Web Utility";
        private const string STEventSource = "iPhone Config Service";
        private const string STEventLogName = "iPhone Config Utility";
        private const string SoftwareConfigurationErrorMessage = 
        	"Verify required software packages are installed.\n" +
        	"1) Ruby should be installed with the One Click Installer.\n" +
        	"2) sqlite3-ruby should be installed with gem.\n" +
        	"3) .NET 2.0 should be installed.\n";
        
        private EventLog mEventLog;
        private Process mRailsApp;
        private string mRubyBasePath;
        
        public SparkyToolService()
        {
            InitializeComponent();
            
            // The source is registered only when it is missing, so later constructions reuse the
            // existing registration.
            if (!EventLog.SourceExists(STEventSource))
                EventLog.CreateEventSource(STEventSource, STEventLogName);
            mEventLog.Source = STEventSource;
            mEventLog.Log = STEventLogName;
            
            
            try {
                // If the key is absent, OpenSubKey returns null and the GetValue call throws. The
                // catch below logs that and rethrows, so the service is never constructed.
                var key = Registry.LocalMachine.OpenSubKey("Software\\Apple Inc.\\iPhone Configuration Web Utility");
                mRubyBasePath = (string) key.GetValue("RubyPath");
                
                var path = mRubyBasePath + "\\bin";
                var pathEnv = Environment.GetEnvironmentVariable("PATH");
                // The bin folder is prepended only when it is not already present. For example, a
                // RubyPath of C:\ruby gives C:\ruby\bin followed by the old PATH. Child processes
                // started later resolve ruby tools from it.
                if (pathEnv == null || !pathEnv.Contains(path)) {
                    pathEnv = path + ";" + pathEnv;
                    Environment.SetEnvironmentVariable("PATH", pathEnv);
                }
                
                // The option makes Ruby load RubyGems, and it is set only when absent so any
                // existing value is kept.
                if (Environment.GetEnvironmentVariable("RUBYOPT") == null) {
                    Environment.SetEnvironmentVariable("RUBYOPT", "-rubygems");
                }
            } catch (Exception e) {
                mEventLog.WriteEntry("Ruby One Click install appears to be missing. " +
                	"Could not find string registry entry at HKEY_LOCAL_MACHINE" +
                	"\\SOFTWARE\\Apple Inc.\\iPhone Configuration Web Utility\\RubyPath. " + e);
                throw;
            }
        }

        public static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new SparkyToolService() };
            ServiceBase.Run(ServicesToRun);
        }

        private void InitializeComponent()
        {
            mEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(mEventLog)).BeginInit();
            mEventLog.Log = STEventLogName;
            mEventLog.Source = STEventSource;
            ServiceName = STServiceName;
            ((System.ComponentModel.ISupportInitialize)(mEventLog)).EndInit();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override void OnStart(string[] args)
        {
            StartRailsApp();
            mEventLog.WriteEntry("Service started");
        }
        
        private void mRailsApp_Exited(object sender, EventArgs args)
        {
            // Each exited server's handles are released. OnStop clears mRailsApp before killing,
            // and each start replaces it, so only the current server's exit triggers a restart.
            ((Process) sender).Dispose();
            // Any Exited event whose sender is not the current process is ignored, so a server
            // killed by OnStop does not trigger a restart.
            if (sender != mRailsApp)
                return;
            try {
                mEventLog.WriteEntry("Apple iPhone Configuration Web Utility unexpectedly exited. Restarting...");
                // A failed restart is logged but not rethrown from this event callback. mRailsApp
                // may then be left null, so no further automatic restarts happen.
                StartRailsApp();
                mEventLog.WriteEntry("Restarted Apple iPhone Configuration Web Utility");
            } catch(Exception e) {
                mEventLog.WriteEntry("Error restaring Apple iPhone Configuration Web Utility. " + e);
            }
        }

        protected override void OnStop()
        {
            // The field is cleared before Kill so that the Exited event this causes sees a
            // different sender and does not restart the server.
            Process app = mRailsApp;
            mRailsApp = null;
            try {
                if (app != null)
                    app.Kill();
            } catch (InvalidOperationException) {
                // The server already exited or never started, so there is nothing to kill.
            }
            mEventLog.WriteEntry("Service stoped");
        }
        
        public void StartRailsApp()
        {
            // set rails working directory
            mRailsApp = null;
            
            var appPath = System.Windows.Forms.Application.ExecutablePath;
            // Everything from the last separator onward is dropped. For example, C:\app\svc.exe
            // becomes C:\app, which then serves as the working directory for the migration and the
            // Rails server.
            appPath = appPath.Substring(0, appPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

            mEventLog.WriteEntry("Setting working directory to " + appPath);
            
            System.IO.Directory.SetCurrentDirectory(appPath);
            
            RunRakeDBMigrate(appPath);
            RunRailsServer(appPath);
        }
        
        private void RunRakeDBMigrate(string workingDirectory)
        {
            try {
                using var rakeApp = new Process();
                var info = rakeApp.StartInfo;
                info.WorkingDirectory = workingDirectory;
                info.UseShellExecute = true;
                info.FileName = mRubyBasePath + "\\bin\\rake.bat";
                info.Arguments = "db:migrate --trace RAILS_ENV=production";
                rakeApp.Start();
                // OnStart blocks here until the migration finishes. A nonzero exit code throws,
                // the catch below logs it again, and the rethrow stops the server from being
                // launched.
                rakeApp.WaitForExit();
                
                if (rakeApp.ExitCode != 0) {
                    mEventLog.WriteEntry("Error migrating database. Got code " + 
                    	rakeApp.ExitCode + "\n" + SoftwareConfigurationErrorMessage);
                    throw new Exception("Could not start service. Database migration failed.\n");
                }
                
                mEventLog.WriteEntry("Database migration succeeded.\n");
            } catch (Exception e) {
                mEventLog.WriteEntry("Database migration failed.\n" + e + "\n" + SoftwareConfigurationErrorMessage);
                throw;
            }
        }
        
        private void RunRailsServer(string workingDirectory)
        {
            // run script/server -e production
            try {
                mRailsApp = new Process();
                
                var info = mRailsApp.StartInfo;

                info.WorkingDirectory = workingDirectory;            
                info.UseShellExecute = true;
                info.FileName = mRubyBasePath + "\\bin\\ruby.exe";
                info.Arguments = "script\\server -e production";
                
                // Exited only fires with EnableRaisingEvents set. The handler is attached before
                // Start so that even an immediate exit is seen.
                mRailsApp.EnableRaisingEvents = true;
                mRailsApp.Exited += new EventHandler(mRailsApp_Exited);
                
                mRailsApp.Start();
            } catch (Exception e) {
                mEventLog.WriteEntry("Error starting rails.\n" + e + "\n" + SoftwareConfigurationErrorMessage);
                throw;
            }
            
            mEventLog.WriteEntry("Rails server started");
        }
    }
}
