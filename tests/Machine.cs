using System.Diagnostics;
using Xunit;

namespace PowerWizInstallAPconsole.Tests;

/// <summary>
/// A temporary folder that plays one machine: the built program of one part with its bat.sys and
/// packages in app/, the product's install folder install/, and a registry store of its own.
/// </summary>
sealed class Machine : IDisposable
{
    public const string ProductKey = @"SOFTWARE\BRIVERIA\PowerWiz";
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}";

    static readonly string RepoRoot = FindRepoRoot();
    readonly string folder = Directory.CreateTempSubdirectory("powerwiz-").FullName;

    public string App => Path.Combine(folder, "app");
    public string Install => Path.Combine(folder, "install") + "/";
    string RegistryRoot => Path.Combine(folder, "registry");

    public Machine(string part)
    {
        Directory.CreateDirectory(App);
        string exe = Path.Combine(RepoRoot, part + "_PowerWizInstallAPconsole", "bin", "Debug", "net48", "PowerWizInstallAPconsole.exe");
        File.Copy(exe, Path.Combine(App, "PowerWizInstallAPconsole.exe"));
    }

    static string FindRepoRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "run")))
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }

    public void BatSys(string text) => File.WriteAllText(Path.Combine(App, "bat.sys"), text);

    public string Package(string name, string version)
    {
        string path = Path.Combine(App, name + ".msi");
        File.WriteAllText(path, $"""
            #!/usr/bin/env msiexec.exe
            ProductCode={"{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}"}
            ProductName=PowerWiz
            INSTALLDIR={Install}
            File={RepoRoot}/stubs/bin/PowerWiz.exe
            HKLM\{ProductKey}\Path={Install}
            HKLM\{ProductKey}\AP_Version={version}

            """);
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    /// <summary>Runs the program under stubs/run in app/ and returns its exit code.</summary>
    public int Run(string model = "x550")
    {
        var start = new ProcessStartInfo(Path.Combine(RepoRoot, "stubs", "run"), "PowerWizInstallAPconsole.exe") { WorkingDirectory = App };
        start.Environment["BIOS_MODEL_NAME"] = model;
        return Start(start);
    }

    /// <summary>Installs a package as Windows Installer would, with PowerWiz left stopped.</summary>
    public void InstallDirectly(string package)
    {
        var start = new ProcessStartInfo(package);
        start.Environment["PATH"] = Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        Assert.Equal(0, Start(start));
    }

    int Start(ProcessStartInfo start)
    {
        start.Environment["REGISTRY_ROOT"] = RegistryRoot;
        using var process = Process.Start(start)!;
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }

    string RegFile(string key, string value) =>
        Path.Combine(RegistryRoot, "hkey_local_machine", key.ToLowerInvariant().Replace('\\', '/'), value.ToLowerInvariant());

    public string? Reg(string key, string value) => File.Exists(RegFile(key, value)) ? File.ReadAllText(RegFile(key, value)) : null;

    public void SetReg(string key, string value, string text) => File.WriteAllText(RegFile(key, value), text);

    public bool RegistryWritten => Directory.Exists(RegistryRoot);

    /// <summary>The ids of the live processes run from this machine's install folder.</summary>
    public List<int> PowerWizPids()
    {
        var pids = new List<int>();
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out int pid))
                continue;
            try
            {
                if (new FileInfo(Path.Combine(dir, "exe")).LinkTarget?.StartsWith(Install) == true)
                    pids.Add(pid);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return pids;
    }

    /// <summary>
    /// Stops each PowerWiz that this machine ran, by its id, and waits until it is gone: the
    /// program under test stops the first process named PowerWiz that it finds, zombies included.
    /// </summary>
    public void Dispose()
    {
        foreach (int pid in PowerWizPids())
        {
            try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid); i++)
                Thread.Sleep(100);
        }
        Directory.Delete(folder, true);
    }
}
