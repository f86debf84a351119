/*
 * Each test runs the built installer under Mono in its own temporary work folder, which is created
 * when the test instance is built and deleted recursively in Dispose. Start launches mono with the
 * registry kept as files under work/registry and the repo's stubs folder first on PATH. Run waits
 * for that process and requires exit code 0. The tests then check the installed files, their Unix
 * modes and the uninstall key's values.xml, and the dialog test drives the windows with xdotool.
 */
using System.Diagnostics;
using System.Xml.Linq;

namespace DeskGroup.Installer.Tests;

/// <summary>Runs the built setup under Mono in a new folder that stands for Program Files.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class SetupTests : IDisposable
{
    static readonly string Repo = FindRepo();
    /// <summary>
    /// The parent folder of the test's base directory names the build configuration. For
    /// ".../bin/Release/&lt;framework&gt;/" this gives Release, so the installer and payload come
    /// from the same configuration.
    /// </summary>
    static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    static readonly string Installer = Path.Combine(Repo, "src", "bin", Config, "net48", "DeskGroup.Installer.exe");
    static readonly string Payload = Path.Combine(Repo, "stubs", "DeskGroup", "bin", Config, "net48", "DeskGroup.exe");

    /// <summary>
    /// xUnit creates a new instance for each test, so no two tests share a work folder.
    /// </summary>
    readonly string work = Directory.CreateTempSubdirectory("deskgroup-").FullName;

    string At(params string[] parts) => Path.Combine([work, .. parts]);
    string UninstallKeyDir => At("registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "deskgroup");

    static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    Process Start(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = work, UseShellExecute = false };
        psi.ArgumentList.Add(exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Mono keeps its emulated registry under this folder, so the test can read keys as files,
        // as UninstallKeyDir and values.xml show.
        psi.Environment["MONO_REGISTRY_PATH"] = At("registry");
        psi.Environment["PATH"] = Path.Combine(Repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(psi)!;
    }

    void Run(string exe, params string[] args)
    {
        using var p = Start(exe, args);
        // A setup that hangs, for example on a dialog in a silent run, fails here after 60 seconds
        // instead of blocking the test run.
        Assert.True(p.WaitForExit(60_000), "the setup did not end");
        Assert.Equal(0, p.ExitCode);
    }

    /// <summary>Runs xdotool on the display of the test; `search --sync --onlyvisible` waits until the dialog is shown.</summary>
    static void Xdotool(params string[] args)
    {
        using var x = Process.Start("xdotool", args);
        Assert.True(x.WaitForExit(30_000), "xdotool found no dialog");
        Assert.Equal(0, x.ExitCode);
    }

    /// <summary>Presses Enter, the default button, in the dialog with this title.</summary>
    static void PressEnter(string title) =>
        Xdotool("search", "--sync", "--onlyvisible", "--name", $"^{title}$", "windowfocus", "--sync", "key", "Return");

    void AssertInstallFolderGoes()
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (Directory.Exists(At("DeskGroup")) && DateTime.UtcNow < until) Thread.Sleep(200);
        Assert.False(Directory.Exists(At("DeskGroup")));
    }

    static void AssertUsersMayNotWrite(string path) =>
        Assert.Equal(UnixFileMode.None, File.GetUnixFileMode(path) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite));

    public void Dispose() => Directory.Delete(work, recursive: true);

    [Fact]
    public void SilentFreshInstall_InstallsPayloadUninstallerBoxesAndKey()
    {
        Run(Installer, "/S");

        Assert.Equal(File.ReadAllBytes(Payload), File.ReadAllBytes(At("DeskGroup", "DeskGroup.exe")));
        Assert.Equal(File.ReadAllBytes(Installer), File.ReadAllBytes(At("DeskGroup", "Uninstall.exe")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(At("DeskGroup", "Boxes")));
        // Boxes must stay writable by every user, while the two programs must not be.
        Assert.True(File.GetUnixFileMode(At("DeskGroup", "Boxes")).HasFlag(UnixFileMode.OtherWrite));
        AssertUsersMayNotWrite(At("DeskGroup", "DeskGroup.exe"));
        AssertUsersMayNotWrite(At("DeskGroup", "Uninstall.exe"));
        Assert.Contains(XDocument.Load(Path.Combine(UninstallKeyDir, "values.xml")).Root!.Elements("value"),
            v => (string?)v.Attribute("name") == "DisplayName" && v.Value == "Desktop Group");
    }

    [Fact]
    public void SilentUpgrade_ReplacesExeOnly_KeepsConfig()
    {
        // An existing install folder makes this an upgrade run.
        Directory.CreateDirectory(At("DeskGroup"));
        File.WriteAllText(At("DeskGroup", "config.json"), "{\"boxes\":3}");
        File.WriteAllText(At("DeskGroup", "DeskGroup.exe"), "old");

        Run(Installer, "/S");

        Assert.Equal(File.ReadAllBytes(Payload), File.ReadAllBytes(At("DeskGroup", "DeskGroup.exe")));
        Assert.Equal("{\"boxes\":3}", File.ReadAllText(At("DeskGroup", "config.json")));
        // An upgrade creates no Boxes folder, no desktop shortcut and no Programs folder.
        Assert.False(Directory.Exists(At("DeskGroup", "Boxes")));
        Assert.False(File.Exists(At("Desktop Group.url")));
        Assert.False(Directory.Exists(At("Programs", "Desktop Group")));
    }

    [Fact]
    public void SilentUninstall_RemovesShortcutsKeyAndInstallFolder()
    {
        Run(Installer, "/S");
        Assert.True(File.Exists(At("Desktop Group.url")));

        Run(At("DeskGroup", "Uninstall.exe"), "/uninstall", "/S");

        Assert.False(File.Exists(At("Desktop Group.url")));
        Assert.False(Directory.Exists(At("Programs", "Desktop Group")));
        Assert.False(Directory.Exists(UninstallKeyDir));
        AssertInstallFolderGoes();
    }

    [Fact]
    public void Uninstall_WithDialogs_RemovesInstallFolderOnlyAfterTheLastDialogCloses()
    {
        Run(Installer, "/S");

        using var uninstaller = Start(At("DeskGroup", "Uninstall.exe"), "/uninstall");
        PressEnter("Desktop Group Uninstall");
        Xdotool("search", "--sync", "--onlyvisible", "--name", "^Desktop Group$");
        // The four-second pause gives any early cleanup time to run while the second dialog is
        // still open.
        Thread.Sleep(4000);
        Assert.True(File.Exists(At("DeskGroup", "Uninstall.exe")), "the folder was cleaned up while the uninstaller still ran");

        PressEnter("Desktop Group");
        Assert.True(uninstaller.WaitForExit(30_000), "the uninstaller did not end");
        AssertInstallFolderGoes();
    }
}
