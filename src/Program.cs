/*
 * Installs or removes a Windows desktop program, depending on the command-line flags. Install
 * writes the embedded executable into Program Files, copies this installer beside it as
 * Uninstall.exe, sets folder permissions, creates shortcuts and writes an Add/Remove Programs
 * entry. When the folder already holds user data, only the executables are replaced. Uninstall
 * removes shortcuts, the registry entry and the installed files, then starts a temporary batch
 * script that deletes the whole folder once this process has exited.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;

namespace DeskGroup.Installer;

internal static class Program
{
    /// <summary>
    /// Shown in dialogs, used as the Start Menu folder name and written as the registry
    /// DisplayName.
    /// </summary>
    public const string ProductName = "Desktop Group";
    /// <summary>
    /// Used as the folder name under Program Files, as the process name to stop (the executable
    /// name without ".exe"), and as the subkey that uninstall deletes.
    /// </summary>
    public const string InstallDirName = "DeskGroup";
    public const string ExeName = "DeskGroup.exe";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DeskGroup";

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // Flags match without regard to case and may appear in any order; any other argument is
        // ignored.
        bool uninstall = args.Any(a =>
            string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "/u", StringComparison.OrdinalIgnoreCase));
        bool silent = args.Any(a =>
            string.Equals(a, "/S", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase));

        try
        {
            if (uninstall)
                DoUninstall(silent);
            else
                DoInstall(silent);
        }
        catch (Exception ex)
        {
            // Any exception that escapes install or uninstall ends the run with exit code 1; in
            // silent mode this exit code is the only sign of failure.
            Environment.ExitCode = 1;
            if (!silent)
                MessageBox.Show(ex.Message, "Desktop Group Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Resolved on each access rather than stored, so install, uninstall and the registry entry all
    /// compute the same path.
    /// </summary>
    static string InstallRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), InstallDirName);

    static void DoInstall(bool silent)
    {
        // Upgrade detection must run before any folder or file is created here, so it sees only
        // data left by an earlier install.
        var destDir = InstallRoot;
        var destExe = Path.Combine(destDir, ExeName);
        var uninstallExe = Path.Combine(destDir, "Uninstall.exe");
        // Upgrade: if config / license / calendar data already exists here,
        // preserve it — only update the executable.
        bool upgrade = HasExistingSettings(destDir);

        Directory.CreateDirectory(destDir);
        GrantUsersModify(destDir);

        // Stop a running instance so we can overwrite DeskGroup.exe
        foreach (var p in Process.GetProcessesByName(InstallDirName))
        {
            // Each kill is best-effort, waiting up to 5 seconds; a failure here only shows up
            // later if the extract cannot overwrite the locked file.
            try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
        }

        ExtractPayload(destExe);
        // The running installer becomes the uninstaller, so the same executable later runs with
        // /uninstall.
        File.Copy(Application.ExecutablePath, uninstallExe, overwrite: true);

        if (!upgrade)
        {
            // Fresh install only: create Boxes + shortcuts. Never overwrite existing user data on upgrade.
            // Boxes folder must be user-writable.
            Directory.CreateDirectory(Path.Combine(destDir, "Boxes"));
            // Run again once both executables exist, because the per-file restriction inside
            // GrantUsersModify only applies to files already present.
            GrantUsersModify(destDir);

            var desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Desktop Group.lnk");
            CreateShortcut(desktopLnk, destExe);

            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", ProductName);
            Directory.CreateDirectory(startMenu);
            CreateShortcut(Path.Combine(startMenu, "Desktop Group.lnk"), destExe);
            CreateShortcut(Path.Combine(startMenu, "Uninstall Desktop Group.lnk"), uninstallExe, "/uninstall");
        }
        else
        {
            // Re-apply write access after exe overwrite (the exes stay read-only for Users).
            GrantUsersModify(destDir);
        }

        // Written on both fresh install and upgrade, so the entry is refreshed each time.
        WriteUninstallRegistry(destExe, uninstallExe);

        if (!silent)
        {
            var msg = upgrade
                ? $"Đã cập nhật {ProductName}.\nChỉ thay {ExeName} — cấu hình trong:\n{destDir}\nđược giữ nguyên.\n\nChạy ngay?"
                : $"Đã cài {ProductName} vào:\n{destDir}\n\nChạy ngay?";
            var run = MessageBox.Show(msg, "Desktop Group Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (run == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(destExe) { UseShellExecute = true });
        }
        else
        {
            // A silent install still starts the program without asking.
            Process.Start(new ProcessStartInfo(destExe) { UseShellExecute = true });
        }
    }

    /// <summary>True if this folder already has user data we must not overwrite.</summary>
    static bool HasExistingSettings(string destDir)
    {
        // Any I/O error counts as "no data", so the folder is treated as a fresh install.
        try
        {
            if (File.Exists(Path.Combine(destDir, "config.json"))) return true;
            if (File.Exists(Path.Combine(destDir, "license.json"))) return true;
            if (File.Exists(Path.Combine(destDir, "calendar_notes.json"))) return true;
            var boxes = Path.Combine(destDir, "Boxes");
            // An empty Boxes folder does not count as user data; only a folder with at least one
            // entry does.
            if (Directory.Exists(boxes) && Directory.EnumerateFileSystemEntries(boxes).Any())
                return true;
        }
        catch { }
        return false;
    }

    static void DoUninstall(bool silent)
    {
        if (!silent)
        {
            var r = MessageBox.Show(
                $"Gỡ {ProductName} khỏi Program Files?\n(Cấu hình trong C:\\Program Files\\DeskGroup cũng sẽ bị xóa.)",
                "Desktop Group Uninstall",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            // Anything other than Yes stops here, before any process is stopped or file removed.
            if (r != DialogResult.Yes) return;
        }

        foreach (var p in Process.GetProcessesByName(InstallDirName))
        {
            try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
        }

        var destDir = InstallRoot;

        // Xóa shortcuts (không phụ thuộc vào việc xóa exe đang chạy)
        try
        {
            var desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Desktop Group.lnk");
            if (File.Exists(desktopLnk)) File.Delete(desktopLnk);
            // The .url file is the fallback that CreateShortcut writes; File.Delete does not throw
            // when the file is absent.
            File.Delete(Path.ChangeExtension(desktopLnk, ".url"));
        }
        catch { }
        try
        {
            var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", ProductName);
            if (Directory.Exists(startMenu)) Directory.Delete(startMenu, recursive: true);
        }
        catch { }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", writable: true);
            // Removes the same key that UninstallKey names, by deleting its last segment from the
            // parent key.
            key?.DeleteSubKeyTree(InstallDirName, throwOnMissingSubKey: false);
        }
        catch { }

        // Xóa các tệp đã cài (giữ lại Uninstall.exe — đang chạy từ đây)
        try
        {
            if (Directory.Exists(destDir))
            {
                // Only top-level files go here; subfolders such as Boxes are left for the cleanup
                // script.
                foreach (var f in Directory.GetFiles(destDir))
                {
                    // Uninstall.exe is the running process and cannot be deleted yet.
                    if (!string.Equals(Path.GetFileName(f), "Uninstall.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
            }
        }
        catch { }

        if (!silent)
            MessageBox.Show("Đã gỡ cài đặt.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Tự xóa Uninstall.exe sau khi tiến trình này kết thúc (dùng .bat)
        try
        {
            var batPath = Path.Combine(Path.GetTempPath(), "dg_uninstall_cleanup.bat");
            // The script waits 2 seconds so this process can exit and release Uninstall.exe, then
            // removes the folder tree and finally itself.
            File.WriteAllText(batPath,
                "@echo off\r\n" +
                "timeout /t 2 /nobreak >nul\r\n" +
                "rd /s /q \"" + destDir + "\"\r\n" +
                "del /f /q \"" + batPath + "\"\r\n");
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + batPath + "\"")
            {
                CreateNoWindow    = true,
                UseShellExecute   = false,
                WindowStyle       = ProcessWindowStyle.Hidden,
            });
        }
        catch { }
    }

    static void ExtractPayload(string destExe)
    {
        // When the payload is not embedded, the fallback looks for DeskGroup.exe next to the app
        // base directory first, then next to the process path.
        using var es = Assembly.GetExecutingAssembly().GetManifestResourceStream("DeskGroup.Payload.exe");
        if (es == null)
        {
            // Fallback: copy beside installer in dev/publish layout
            var sibling = Path.Combine(AppContext.BaseDirectory, ExeName);
            var alt = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "", ExeName);
            var src = File.Exists(sibling) ? sibling : alt;
            if (!File.Exists(src))
                throw new FileNotFoundException("Không tìm thấy DeskGroup.exe trong bộ cài (payload).");
            File.Copy(src, destExe, overwrite: true);
            return;
        }
        // FileMode.Create truncates an existing executable, so a shorter new payload leaves no
        // leftover bytes.
        using var fs = new FileStream(destExe, FileMode.Create, FileAccess.Write, FileShare.None);
        es.CopyTo(fs);
    }

    static void WriteUninstallRegistry(string exePath, string uninstaller)
    {
        // A null key is turned into an exception, which Main reports as a failed install.
        using var key = Registry.LocalMachine.CreateSubKey(UninstallKey, writable: true)
            ?? throw new InvalidOperationException("Không ghi được Uninstall registry (cần quyền Admin).");
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayIcon", exePath);
        key.SetValue("Publisher", "MelnoDor");
        key.SetValue("DisplayVersion", "1.0.0");
        key.SetValue("InstallLocation", InstallRoot);
        // The path is quoted so the space in "Program Files" does not split the command.
        key.SetValue("UninstallString", $"\"{uninstaller}\" /uninstall");
        key.SetValue("QuietUninstallString", $"\"{uninstaller}\" /uninstall /S");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        try
        {
            var fi = new FileInfo(exePath);
            // Size is in kilobytes: a 3,145,728-byte executable is stored as 3072.
            key.SetValue("EstimatedSize", (int)(fi.Length / 1024), RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>
    /// Grants Users modify rights on the folder, inherited by new files and subfolders. It then
    /// strips inherited rights from the two executables and gives Users read and execute only, with
    /// full control for LocalSystem (S-1-5-18) and Administrators (S-1-5-32-544). All failures are
    /// swallowed.
    /// </summary>
    static void GrantUsersModify(string dir)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "icacls",
                // BUILTIN\Users = *S-1-5-32-545; OI CI inherit to files/folders
                Arguments = $"\"{dir}\" /grant *S-1-5-32-545:(OI)(CI)M /T",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi);
            // Each icacls call is waited on for at most 8 seconds before moving on.
            p?.WaitForExit(8000);
            // DeskGroup.exe / Uninstall.exe run elevated: Users may only read and run them
            foreach (var exe in new[] { ExeName, "Uninstall.exe" }.Select(n => Path.Combine(dir, n)).Where(File.Exists))
            {
                // /inheritance:r drops the folder-level modify grant from this file, and /grant:r
                // replaces any existing entries for these accounts.
                psi.Arguments = $"\"{exe}\" /inheritance:r /grant:r *S-1-5-18:F *S-1-5-32-544:F *S-1-5-32-545:RX";
                using var q = Process.Start(psi);
                q?.WaitForExit(8000);
            }
        }
        catch { }
    }

    static void CreateShortcut(string lnkPath, string target, string args = "")
    {
        try
        {
            // When the WScript.Shell COM class is not registered, the method returns without
            // writing any shortcut and without using the fallback.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = target;
            sc.Arguments = args;
            sc.WorkingDirectory = Path.GetDirectoryName(target) ?? "";
            sc.Description = ProductName;
            // ",0" selects the first icon resource in the target file.
            sc.IconLocation = target + ",0";
            sc.Save();
        }
        catch
        {
            try
            {
                File.WriteAllText(Path.ChangeExtension(lnkPath, ".url"),
                    $"[InternetShortcut]\r\nURL=file:///{target.Replace('\\', '/')}\r\n");
            }
            catch { }
        }
    }
}
