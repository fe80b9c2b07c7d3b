/*
 * Tests a service that migrates a database, then starts and watches a Rails server. The service
 * tests run the start-service script from the stubs folder with an app folder and a Ruby folder.
 * They then check the event log entries that Entries reads as numbered files under that folder:
 * the order of startup messages, a restart after the server is killed, a failed migration, and a
 * stop with no restart. Other tests build the service in this process against a file-backed Mono
 * registry and check the installer settings. WaitFor polls, because the service does its work in
 * other processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using iPhoneConfigurationWebUtilityService;
using Xunit;

// One class, so that the test changing this process's environment never runs beside the ones
// that start the service.
public class SparkyToolServiceTests
{
    static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

    [Fact]
    public void ServiceMigratesThenServesRestartsAfterUnexpectedExitAndStopsWithoutRestart()
    {
        var app = TempDir();
        var service = StartService(app, Path.Combine(Root, "stubs", "ruby"));
        int server = 0;
        try {
            WaitFor(() => Has(app, "Service started"));
            var log = Entries(app);
            // The first entry must match exactly, so the service must set its working directory
            // before it logs anything else.
            Assert.Equal("Setting working directory to " + app, log[0]);
            Assert.True(Index(log, "Database migration succeeded.") < Index(log, "Rails server started"));
            Assert.True(Index(log, "Rails server started") < Index(log, "Service started"));

            var first = ServerPid(app);
            // kill sends SIGTERM to the server only, so from the service's side the server exited
            // unexpectedly.
            Run("kill", first.ToString()).WaitForExit();
            WaitFor(() => Has(app, "Restarted "));
            Assert.True(Has(app, "Apple iPhone Configuration Web Utility unexpectedly exited. Restarting..."));
            // This is stored outside the try so the finally block can kill the restarted server if
            // an assertion fails.
            server = ServerPid(app);
            Assert.NotEqual(first, server);
            Assert.True(Directory.Exists("/proc/" + server));

            Run("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(30000));
            // The server must end together with the service; a live /proc entry would mean it
            // outlived the stop.
            WaitFor(() => !Directory.Exists("/proc/" + server));
            log = Entries(app);
            // If "Service stoped" is missing, Index returns -1 and Skip(-1) skips nothing, so the
            // earlier restart message fails this check. The test therefore also requires the stop
            // entry.
            Assert.DoesNotContain(log.Skip(Index(log, "Service stoped")), e => e.Contains("unexpectedly exited"));
        } finally {
            if (!service.HasExited)
                service.Kill();
            if (server != 0 && Directory.Exists("/proc/" + server))
                Run("kill", server.ToString()).WaitForExit();
        }
    }

    [Fact]
    public void FailedMigrationIsLoggedAndTheServerNeverStarts()
    {
        var ruby = TempDir();
        Directory.CreateDirectory(Path.Combine(ruby, "bin"));
        var rake = Path.Combine(ruby, "bin", "rake.bat");
        // The service must run bin/rake.bat under the Ruby folder for the migration; this script
        // always exits with 3, the code the log must quote.
        File.WriteAllText(rake, "#!/bin/sh\nexit 3\n");
        Run("chmod", "+x \"" + rake + "\"").WaitForExit();
        var app = TempDir();

        var service = StartService(app, ruby);
        Assert.True(service.WaitForExit(30000));

        Assert.NotEqual(0, service.ExitCode);
        Assert.True(Has(app, "Error migrating database. Got code 3"));
        Assert.False(Has(app, "Rails server started"));
    }

    [Fact]
    public void StartUpNeedsRubyPathThenPutsRubyOnPathOnceAndKeepsRubyOpt()
    {
        var dir = TempDir();
        var path = Environment.GetEnvironmentVariable("PATH");
        var rubyOpt = Environment.GetEnvironmentVariable("RUBYOPT");
        // Mono reads its registry and event log locations from these variables, so both live under
        // the temporary folder.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "eventlog"));
        try {
            Assert.ThrowsAny<Exception>(() => new SparkyToolService());
            Assert.StartsWith("Ruby One Click install appears to be missing.", Assert.Single(Entries(dir)));

            // Mono's file registry stores each key as a lower-cased directory path holding
            // values.xml.
            var key = Path.Combine(dir, "registry", "LocalMachine", "software", "apple inc.", "iphone configuration web utility");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"RubyPath\" type=\"string\">/opt/ruby</value></values>");
            // RUBYOPT is cleared so the constructor has to supply -rubygems itself.
            Environment.SetEnvironmentVariable("RUBYOPT", null);
            new SparkyToolService();
            Assert.Equal("-rubygems", Environment.GetEnvironmentVariable("RUBYOPT"));

            Environment.SetEnvironmentVariable("RUBYOPT", "-w");
            new SparkyToolService();
            Assert.Equal("-w", Environment.GetEnvironmentVariable("RUBYOPT"));
            // PATH is not reset between the two constructions, so exactly one match shows the Ruby
            // bin folder is added only when it is missing.
            Assert.Single(Regex.Matches(Environment.GetEnvironmentVariable("PATH"), Regex.Escape("/opt/ruby\\bin")).Cast<Match>());
        } finally {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("RUBYOPT", rubyOpt);
        }
    }

    [Fact]
    public void InstallerRegistersTheServiceToStartAutomaticallyAsLocalSystem()
    {
        var installer = new ProjectInstaller();
        var service = Assert.Single(installer.Installers.OfType<ServiceInstaller>());
        Assert.Equal(SparkyToolService.STServiceName, service.ServiceName);
        Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        Assert.Equal(ServiceAccount.LocalSystem, Assert.Single(installer.Installers.OfType<ServiceProcessInstaller>()).Account);
    }

    static string FindRoot(string dir)
    {
        // BaseDirectory ends with a slash, and GetDirectoryName("/a/b/") returns "/a/b", so
        // without TrimEnd the first step would not move up.
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }

    static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    static Process Run(string file, string arguments)
    {
        return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
    }

    static Process StartService(string app, string ruby)
    {
        // Each path is quoted so a path with spaces stays one argument.
        return Run(Path.Combine(Root, "stubs", "start-service"), "\"" + app + "\" \"" + ruby + "\"");
    }

    // The event log's entries in order: Mono writes each as a numbered file whose message
    // follows six header lines.
    static List<string> Entries(string dir)
    {
        var log = new DirectoryInfo(Path.Combine(dir, "eventlog", "iPhone Config Utility"));
        if (!log.Exists)
            return new List<string>();
        // Files are sorted by number so that 10.log follows 9.log instead of 1.log. Trailing NULs,
        // spaces and newlines are trimmed so StartsWith and Equal compare only the message.
        return log.GetFiles("*.log")
            .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f.Name)))
            .Select(f => string.Join("\n", File.ReadAllLines(f.FullName).Skip(6)).TrimEnd('\0', ' ', '\n'))
            .ToList();
    }

    static int Index(List<string> entries, string start)
    {
        // Entries are matched by prefix, so messages with extra trailing detail still match; -1
        // means no match.
        return entries.FindIndex(e => e.StartsWith(start));
    }

    static bool Has(string dir, string start)
    {
        return Index(Entries(dir), start) >= 0;
    }

    // The pid that the stand-in server noted last in stubs.log.
    static int ServerPid(string app)
    {
        var line = File.ReadAllLines(Path.Combine(app, "stubs.log")).Last();
        // The 5 skips the length of " pid ", so "started pid 4321" yields 4321.
        return int.Parse(line.Substring(line.LastIndexOf(" pid ") + 5));
    }

    static void WaitFor(Func<bool> condition)
    {
        // Up to 300 polls, 100 ms apart, give about 30 seconds. The final check turns a timeout
        // into a failed assertion.
        for (int i = 0; i < 300 && !condition(); i++)
            Thread.Sleep(100);
        Assert.True(condition());
    }
}
