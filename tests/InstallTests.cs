/*
 * Tests of the install console program, run for each built part through Machine, which gives every
 * test its own temporary folder, registry store and install folder. Each test writes a bat.sys and
 * numbered packages, runs the program once or twice, then checks registry values, the copied
 * bat.sys and which PowerWiz processes are alive. The model is passed through BIOS_MODEL_NAME, and
 * the package chosen, the version recorded and whether PowerWiz runs all follow from bat.sys and
 * what is already installed.
 */
using System.Diagnostics;
using Xunit;

namespace PowerWizInstallAPconsole.Tests;

// One class, so that xunit runs the tests one at a time: the program stops the first process
// named PowerWiz on the whole machine.
public class InstallTests
{
    /// <summary>
    /// The tests expect [main] v to become the Uninstall key's DisplayVersion, X550 with Movie=1 to
    /// install, and K401 with an empty Movie to change nothing.
    /// </summary>
    const string BatSys = "[main]\nv=1.2.5\n[X550]\nMovie=1\n[K401]\nMovie=\n";

    [Theory]
    [InlineData("001")]
    [InlineData("002")]
    public void WithoutPackageEndsAtOnce(string part)
    {
        using var machine = new Machine(part);
        machine.BatSys(BatSys);
        var clock = Stopwatch.StartNew();

        Assert.Equal(0, machine.Run());

        // Without any package the program must neither wait nor touch the registry store, whose
        // folder only appears once something is written.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
        Assert.False(machine.RegistryWritten);
    }

    [Theory]
    [InlineData("001")]
    [InlineData("002")]
    public void FreshInstallTakesHighestNumberedPackage(string part)
    {
        using var machine = new Machine(part);
        machine.BatSys(BatSys);
        machine.Package("12", "1.1.2");
        machine.Package("124", "1.2.4");
        // A package whose name is not a number must lose even with the highest version inside, and
        // 124 must beat 12 by number.
        machine.Package("abc", "9.9.9");

        // bat.sys lists the model as X550: the section is matched without regard to case.
        Assert.Equal(0, machine.Run("x550"));

        Assert.Equal("1.2.4", machine.Reg(Machine.ProductKey, "AP_Version"));
        Assert.Equal("1.2.5", machine.Reg(Machine.UninstallKey, "DisplayVersion"));
        Assert.Equal(BatSys, File.ReadAllText(machine.Install + "bat.sys"));
        Assert.Single(machine.PowerWizPids());
    }

    [Fact]
    public void UnlistedModelOrEmptyMovieChangesNothing()
    {
        using var machine = new Machine("001");
        machine.BatSys(BatSys);
        machine.Package("124", "1.2.4");

        Assert.Equal(0, machine.Run("Z999"));
        Assert.Equal(0, machine.Run("K401"));

        Assert.False(machine.RegistryWritten);
        Assert.False(Directory.Exists(machine.Install));
    }

    [Theory]
    [InlineData("001")]
    [InlineData("002")]
    public void UpgradeReinstallsAndRestartsKeepingStartup(string part)
    {
        using var machine = new Machine(part);
        machine.BatSys(BatSys);
        string old_package = machine.Package("124", "1.2.4");
        machine.InstallDirectly(old_package);
        // Deleting the old package leaves 125 as the only one, so the run must upgrade, and
        // Startup must survive the reinstall.
        File.Delete(old_package);
        machine.SetReg(Machine.ProductKey, "Startup", "1");
        using var old_app = Process.Start(machine.Install + "PowerWiz.exe");
        machine.Package("125", "1.2.5");

        Assert.Equal(0, machine.Run());

        // The program must stop the running old PowerWiz before reinstalling.
        Assert.True(old_app.WaitForExit(5_000));
        Assert.Equal("1.2.5", machine.Reg(Machine.ProductKey, "AP_Version"));
        Assert.Equal("1", machine.Reg(Machine.ProductKey, "Startup"));
        Assert.Equal("1.2.5", machine.Reg(Machine.UninstallKey, "DisplayVersion"));
        Assert.Equal(BatSys, File.ReadAllText(machine.Install + "bat.sys"));
        // A new PowerWiz must be running in place of the stopped one.
        Assert.NotEqual(old_app.Id, Assert.Single(machine.PowerWizPids()));
    }

    [Theory]
    [InlineData("001", "1.2.4")]
    [InlineData("002", "1.2.4")]
    // A recorded version with a two-digit part and no third one: 1.10 is 200, newer than 124.
    [InlineData("001", "1.10")]
    [InlineData("002", "1.10")]
    public void RefreshKeepsInstallAndLeavesStoppedAppStopped(string part, string installed_version)
    {
        using var machine = new Machine(part);
        machine.BatSys(BatSys);
        // The installed version is not older than package 124, so the run must refresh rather than
        // reinstall.
        machine.InstallDirectly(machine.Package("124", installed_version));
        machine.SetReg(Machine.ProductKey, "Startup", "1");
        // A value that only this install holds: a reinstall would remove it.
        machine.SetReg(Machine.ProductKey, "Marker", "kept");

        Assert.Equal(0, machine.Run());

        Assert.Equal("kept", machine.Reg(Machine.ProductKey, "Marker"));
        Assert.Equal("1", machine.Reg(Machine.ProductKey, "Startup"));
        Assert.Equal("1.2.5", machine.Reg(Machine.UninstallKey, "DisplayVersion"));
        Assert.Equal(BatSys, File.ReadAllText(machine.Install + "bat.sys"));
        // PowerWiz was never started here, and the refresh must not start it.
        Assert.Empty(machine.PowerWizPids());
    }

    [Theory]
    [InlineData("001")]
    [InlineData("002")]
    public void BatSysWithoutVersionLeavesDisplayVersionAlone(string part)
    {
        using var machine = new Machine(part);
        // No [main] section, so no version to record.
        machine.BatSys("[X550]\nMovie=1\n");
        machine.Package("124", "1.2.4");

        Assert.Equal(0, machine.Run());

        Assert.Single(machine.PowerWizPids());
        Assert.Null(machine.Reg(Machine.UninstallKey, "DisplayVersion"));
    }
}
