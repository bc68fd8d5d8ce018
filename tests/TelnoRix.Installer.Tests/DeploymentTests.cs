/*
 * Integration tests that run the whole deployment against a throwaway folder tree and the real
 * local-machine registry, and read back what it left behind. Each test builds its options through
 * Options, optionally changes them, and calls InstallerDeployment.Run with a small fake package.
 * The deployment's log lines go into _log, so tests can check the tool commands it ran without
 * running them. The constructor and Dispose clear the product's registry keys and delete the temp
 * tree, so every test starts from nothing.
 */
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

// The tests share HKLM\Software\TelnoRix and the uninstall entries, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelnoRix.Installer.Tests;

public sealed class DeploymentTests : IDisposable
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Each test instance gets its own root; the "N" format gives 32 hex digits with no hyphens, so
    /// the folder name is a single plain token.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "telnorix-" + Guid.NewGuid().ToString("N"));
    private readonly string _package;
    /// <summary>
    /// Collects every line the deployment reports, including the "&gt; tool args" lines for
    /// external commands, in the order they were written.
    /// </summary>
    private readonly List<string> _log = new();

    public DeploymentTests()
    {
        // Passing false makes the delete a no-op when the key is missing, so a key left by an
        // earlier aborted run is removed and an absent one raises no error.
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\TelnoRix", false);
        _package = Path.Combine(_root, "package");
        // The package holds a binary, web.config, appsettings.json and an App_Data seed file;
        // later tests edit these to tell package copies from kept files.
        Directory.CreateDirectory(Path.Combine(_package, "App_Data"));
        File.WriteAllText(Path.Combine(_package, "TelnoRix.dll"), "v1");
        File.WriteAllText(Path.Combine(_package, "web.config"), "<configuration />");
        File.WriteAllText(Path.Combine(_package, "appsettings.json"), "{ \"AllowedHosts\": \"*\" }");
        File.WriteAllText(Path.Combine(_package, "App_Data", "seed.txt"), "seed v1");
    }

    public void Dispose()
    {
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\TelnoRix", false);
        Registry.LocalMachine.DeleteSubKeyTree(UninstallPath + @"\{11111111-2222-3333-4444-555555555555}", false);
        Registry.LocalMachine.DeleteSubKeyTree(UninstallPath + @"\TelnoRixSetup", false);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Puts every output path under _root and turns on custom identity, LDAP and email, so a clean
    /// install goes through every optional step.
    /// </summary>
    private InstallerOptions Options(InstallMode mode)
    {
        var options = InstallerOptions.CreateDefault();
        options.Mode = mode;
        options.InstallPath = Path.Combine(_root, "inetpub", "TelnoRix");
        options.ScriptsDirectory = Path.Combine(_root, "Scripts");
        options.DatabasePath = Path.Combine(_root, "data", "TelnoRix.db");
        options.HttpPort = 8088;
        options.UseCustomAppPoolIdentity = true;
        options.AppPoolUserName = @"CORP\svc-telnorix";
        options.AppPoolPassword = "Pa55word!";
        options.UseLdap = true;
        options.LdapServer = "dc01.corp.local";
        options.LdapBaseDn = "DC=corp,DC=local";
        options.SendEmailAlerts = true;
        options.SmtpServer = "mail.corp.local";
        options.EmailSender = "telnorix@corp.local";
        options.EmailRecipients = "ops@corp.local";
        return options;
    }

    /// <summary>
    /// The optional callback runs after the defaults are set, so one test can change a single field
    /// without rebuilding the rest.
    /// </summary>
    private void Run(InstallMode mode, Action<InstallerOptions>? change = null)
    {
        var options = Options(mode);
        change?.Invoke(options);
        InstallerDeployment.Run(options, _package, _log.Add);
    }

    /// <summary>
    /// The collection expression spreads parts after the fixed prefix; with no arguments it returns
    /// the install folder itself.
    /// </summary>
    private string InstallFile(params string[] parts) => Path.Combine([_root, "inetpub", "TelnoRix", .. parts]);

    [Fact]
    public void CleanInstallCopiesThePackageWritesSettingsAndRegistryAndIsDiscoveredAgain()
    {
        Run(InstallMode.Clean);

        Assert.Equal("v1", File.ReadAllText(InstallFile("TelnoRix.dll")));
        Assert.True(Directory.Exists(InstallFile("logs")));
        Assert.True(Directory.Exists(Path.Combine(_root, "data")));
        using (var settings = JsonDocument.Parse(File.ReadAllText(InstallFile("appsettings.json"))))
        {
            var root = settings.RootElement;
            Assert.Equal("*", root.GetProperty("AllowedHosts").GetString());
            Assert.Equal("Data Source=" + Path.Combine(_root, "data", "TelnoRix.db"), root.GetProperty("ConnectionStrings").GetProperty("DefaultConnection").GetString());
            Assert.Equal("DC=corp,DC=local", root.GetProperty("Ldap").GetProperty("BaseDn").GetString());
            Assert.Equal("ops@corp.local", root.GetProperty("Email").GetProperty("Recipients").GetString());
        }

        using (var key = Registry.LocalMachine.OpenSubKey(@"Software\TelnoRix"))
        {
            Assert.Equal(InstallFile(), key!.GetValue("InstallPath"));
            Assert.Equal(8088, key.GetValue("HttpPort"));
        }

        Assert.Contains(_log, line => line.Contains("appcmd.exe add site") && line.Contains("/bindings:http/*:8088:"));
        // The password must show up masked in the logged appcmd line and never in clear text, as
        // the next assertion checks across the whole log.
        Assert.Contains(_log, line => line.Contains("/processModel.password:********"));
        Assert.DoesNotContain(_log, line => line.Contains("Pa55word!"));
        // Exactly three icacls grants are expected, each giving the pool account modify rights
        // that folders and files beneath inherit.
        Assert.Equal(3, _log.Count(line => line.StartsWith("> icacls.exe") && line.Contains(@"CORP\svc-telnorix:(OI)(CI)M")));

        // Discovery reads the values the install just wrote, so its results must match the options
        // used, the scripts folder included.
        var discovered = InstallerDiscovery.FindExistingInstall();
        Assert.True(discovered.IsDetected);
        Assert.Equal(InstallFile(), discovered.InstallPath);
        Assert.Equal(8088, discovered.HttpPort);
        Assert.Equal(Path.Combine(_root, "Scripts"), discovered.ScriptsDirectory);
    }

    [Fact]
    public void AMissingPackageEndsTheRunNamingTheFolder()
    {
        Directory.Delete(_package, true);

        var error = Assert.Throws<DirectoryNotFoundException>(() => Run(InstallMode.Clean));

        Assert.Contains(_package, error.Message);
        // The missing package is reported before any target folder is created.
        Assert.False(Directory.Exists(InstallFile()));
    }

    [Fact]
    public void AToolThatFailsEndsTheRun()
    {
        var failing = Path.Combine(_root, "failing");
        Directory.CreateDirectory(failing);
        // The script writes "access denied" and exits with code 5; it goes first on PATH so the
        // deployment's icacls lookup finds it before the system copy.
        File.WriteAllText(Path.Combine(failing, "icacls.exe"), "#!/bin/sh\necho access denied\nexit 5\n");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", failing + Path.PathSeparator + path);
        try
        {
            System.Diagnostics.Process.Start("chmod", $"+x \"{Path.Combine(failing, "icacls.exe")}\"")!.WaitForExit();
            var error = Assert.Throws<InvalidOperationException>(() => Run(InstallMode.Clean));

            Assert.Contains("exit code 5", error.Message);
            Assert.Contains("access denied", _log);
            // The run stops at the failing tool, before the registry is written, so no product key
            // exists afterwards.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\TelnoRix"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void UpgradeReplacesPackageFilesButKeepsSettingsAndData()
    {
        Run(InstallMode.Clean);
        // A database file and a hand-edited web.config at the target stand in for a live site that
        // an upgrade must not overwrite.
        File.WriteAllText(InstallFile("App_Data", "TelnoRix.db"), "customer data");
        File.WriteAllText(InstallFile("web.config"), "<configuration site=\"edited\" />");
        File.WriteAllText(Path.Combine(_package, "TelnoRix.dll"), "v2");
        File.WriteAllText(Path.Combine(_package, "web.config"), "<configuration version=\"2\" />");
        File.WriteAllText(Path.Combine(_package, "appsettings.json"), "{}");
        // The new package ships its own database and an empty appsettings.json; the asserts below
        // show neither replaces the installed copy.
        File.WriteAllText(Path.Combine(_package, "App_Data", "TelnoRix.db"), "empty");
        _log.Clear();

        Run(InstallMode.Upgrade, options => options.ScriptsDirectory = Path.Combine(_root, "NewScripts"));

        Assert.Equal("v2", File.ReadAllText(InstallFile("TelnoRix.dll")));
        Assert.Equal("<configuration site=\"edited\" />", File.ReadAllText(InstallFile("web.config")));
        Assert.Contains("ConnectionStrings", File.ReadAllText(InstallFile("appsettings.json")));
        Assert.Equal("customer data", File.ReadAllText(InstallFile("App_Data", "TelnoRix.db")));
        Assert.True(Directory.Exists(Path.Combine(_root, "NewScripts")));
        // Each command line splits as ">", tool, verb, object, so words 2 and 3 give "stop
        // apppool"; an upgrade must run only these two commands, in this order.
        Assert.Equal(new[] { "stop apppool", "start apppool" }, _log.Where(line => line.StartsWith("> ")).Select(line => line.Split(' ')[2] + " " + line.Split(' ')[3]));
    }

    [Fact]
    public void UninstallWithBackupKeepsACopyAndTheScriptsFolder()
    {
        Run(InstallMode.Clean);

        Run(InstallMode.Uninstall);

        // Uninstall with the default options copies the site into a sibling backup folder;
        // Assert.Single requires exactly one backup.
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(_root, "inetpub", "TelnoRix-Backups")));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(backup, "TelnoRix.dll")));
        Assert.False(Directory.Exists(InstallFile()));
        Assert.True(Directory.Exists(Path.Combine(_root, "Scripts")));
        Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\TelnoRix"));
        Assert.Contains(_log, line => line.Contains("appcmd.exe delete site"));
    }

    [Fact]
    public void CompleteRemovalDeletesScriptsAndBackupsAndTheNewestPackage()
    {
        Run(InstallMode.Clean);
        // A backup from an earlier run, which the backup-root option must also remove.
        Directory.CreateDirectory(Path.Combine(_root, "inetpub", "TelnoRix-Backups", "TelnoRix-20260101-000000"));
        // Two uninstall entries share a display name; only the one with the higher version carries
        // an UninstallString.
        using (var braced = Registry.LocalMachine.CreateSubKey(UninstallPath + @"\{11111111-2222-3333-4444-555555555555}"))
        {
            braced.SetValue("DisplayName", "TelnoRix");
            braced.SetValue("DisplayVersion", "1.9.0");
        }

        using (var named = Registry.LocalMachine.CreateSubKey(UninstallPath + @"\TelnoRixSetup"))
        {
            named.SetValue("DisplayName", "TelnoRix");
            named.SetValue("DisplayVersion", "1.10.0");
            named.SetValue("UninstallString", "MsiExec.exe /X{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}");
        }

        Run(InstallMode.Uninstall, options =>
        {
            options.UninstallNoBackup = true;
            options.UninstallRemoveScriptsDirectory = true;
            options.UninstallRemoveBackupRoot = true;
        });

        Assert.False(Directory.Exists(InstallFile()));
        Assert.False(Directory.Exists(Path.Combine(_root, "Scripts")));
        Assert.False(Directory.Exists(Path.Combine(_root, "inetpub", "TelnoRix-Backups")));
        // The log must name 1.10.0, so versions are compared by number: as strings "1.9.0" would
        // sort higher.
        Assert.Contains(_log, line => line.Contains("1.10.0"));
        // The product code comes from the entry's UninstallString and is rerun as a silent msiexec
        // removal without reboot.
        Assert.Contains("> msiexec.exe /x {AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE} /qn /norestart", _log);
    }
}
