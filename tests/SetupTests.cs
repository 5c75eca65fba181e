using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

// The setup's jobs, through the built SysaNix-Kurulum.exe and its own InstallUpdate class.
public class SetupTests
{
    /// <summary>
    /// The built programs are read from the "out" folder two levels above the test's base
    /// directory, so these tests need a build first.
    /// </summary>
    static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out"));
    /// <summary>
    /// Every call makes a new folder under the temp path with a unique name, so no two tests share
    /// files. Nothing here deletes these folders.
    /// </summary>
    static string Folder() { string d = Path.Combine(Path.GetTempPath(), "sysanix-setup-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    /// <summary>
    /// Takes the package the setup ships inside itself and copies it to a new folder as a plain
    /// zip. Assembly.LoadFile is used only to read the embedded resource.
    /// </summary>
    static string Package()
    {
        string zip = Path.Combine(Folder(), "CustomerPackage.zip");
        using (var resource = Assembly.LoadFile(Path.Combine(Out, "SysaNix-Kurulum.exe")).GetManifestResourceStream("CustomerPackage.zip"))
        using (var file = File.Create(zip)) resource.CopyTo(file);
        return zip;
    }

    /// <summary>
    /// Runs the setup with no window through mono. Returns its exit code, which is 0 on success and
    /// 1 when the target holds no install.
    /// </summary>
    static int Update(string target)
    {
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Out, "SysaNix-Kurulum.exe") + "\" --update-existing --target \"" + target + "\"") { UseShellExecute = false });
        // If the setup is still running after 120 s, reading ExitCode throws, so a hang fails the
        // test rather than passing it.
        p.WaitForExit(120000);
        return p.ExitCode;
    }

    [Fact]
    public void ClientInstallPutsTheProgramsInAFreshFolder()
    {
        string stage = Folder(), target = Path.Combine(Folder(), "SysaNix");
        // The package is unpacked into a staging folder first, and that folder must be recognized
        // as an install before it is applied.
        InstallUpdate.Extract(Package(), stage, false);
        Assert.True(InstallUpdate.Recognized(stage, false));
        // Apply runs before Complete. The target only counts as an install once both have run.
        var engine = new InstallUpdate(target, false);
        engine.Apply(stage, null);
        engine.Complete();
        Assert.True(InstallUpdate.Recognized(target, false));
        Assert.True(File.Exists(Path.Combine(target, "SysaNix-0.23.exe.config")));
        Assert.True(File.Exists(Path.Combine(target, "install-service.ps1")));
    }

    [Fact]
    public void UpdateWithoutAWindowReplacesFilesAndKeepsData()
    {
        string target = Folder();
        // The target becomes an existing install by unpacking the package straight into it.
        InstallUpdate.Extract(Package(), target, false);
        string exe = Path.Combine(target, "SysaNix-Sunucu.exe"), data = Path.Combine(target, "veri.json");
        // The server program is overwritten with a short text, so a length equal to the built file
        // proves the update replaced it.
        File.WriteAllText(exe, "eski sürüm");
        // This data file is not in the package and must survive the update unchanged.
        File.WriteAllText(data, "{}");
        Assert.Equal(0, Update(target));
        Assert.Equal(new FileInfo(Path.Combine(Out, "SysaNix-Sunucu.exe")).Length, new FileInfo(exe).Length);
        Assert.Equal("{}", File.ReadAllText(data));
        // The result log is written under the user's LocalApplicationData, not the target, and it
        // must begin with "OK".
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaNix", "Updates", "customer-update.log");
        Assert.StartsWith("OK", File.ReadAllText(log));
    }

    [Fact]
    public void UpdateOfAFolderWithNoInstallFailsAndChangesNothing()
    {
        string target = Folder();
        File.WriteAllText(Path.Combine(target, "not.txt"), "x");
        // With no install in the target, the update exits with 1, and the folder still holds only
        // the one file it had.
        Assert.Equal(1, Update(target));
        Assert.Equal(new[] { Path.Combine(target, "not.txt") }, Directory.GetFiles(target));
    }
}
