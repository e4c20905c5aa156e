/*
 * Copies the running executable into a per-user folder under LocalApplicationData, CydeRo, then
 * the executable's base name. It creates a desktop shortcut and a Start menu shortcut that point
 * at that copy, then relaunches from the copy and exits the current process. When the program
 * already runs from that folder, it only refreshes the shortcuts. Before writing a new shortcut,
 * it deletes any .lnk in the same folders whose target resolves to the same executable. Errors are
 * caught and ignored, so the caller always carries on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace CydeRo.WinShell
{
    internal static class DesktopHelper
    {
        public static void EnsureInstallAndDesktopShortcut(AppConfig cfg)
        {
            // A case-insensitive --no-shortcut argument skips installation and shortcuts entirely.
            if (Environment.GetCommandLineArgs().Any(a => a.Equals("--no-shortcut", StringComparison.OrdinalIgnoreCase))) return;

            try
            {
                var exePath = Environment.ProcessPath;
                // ProcessPath can be null or point nowhere, and then there is nothing to copy.
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return;

                var exeName = Path.GetFileName(exePath);
                var baseName = Path.GetFileNameWithoutExtension(exeName);
                var installDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CydeRo",
                    baseName);
                var installExe = Path.Combine(installDir, exeName);

                // For example, running Downloads\Tool.exe gives the install path
                // LocalAppData\CydeRo\Tool\Tool.exe; the two differ, so the copy branch runs.
                if (!string.Equals(Path.GetFullPath(exePath), Path.GetFullPath(installExe), StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(installDir);
                    // Overwrite replaces an older installed copy. If the copy fails but an older
                    // copy exists, the shortcut still targets it. If no copy exists, the shortcut
                    // falls back to the running executable.
                    try { File.Copy(exePath, installExe, overwrite: true); }
                    catch
                    {
                        if (!File.Exists(installExe))
                            installExe = exePath;
                    }

                    CreateDesktopShortcut(cfg.Title, installExe);

                    // After that fallback both paths are equal, so the relaunch is skipped.
                    if (File.Exists(installExe) && !string.Equals(Path.GetFullPath(exePath), Path.GetFullPath(installExe), StringComparison.OrdinalIgnoreCase))
                    {
                        // Worked quoting: a"b becomes "a\"b", and c:\dir\ becomes "c:\dir\\", so
                        // the closing quote is not escaped.
                        try
                        {
                            // The installed copy gets this start's switches, each quoted so that it
                            // arrives unchanged, quotes and trailing backslashes included.
                            var args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""));
                            Process.Start(new ProcessStartInfo(installExe, args) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installExe) ?? installDir });
                            // Exit is reached only when Start did not throw; otherwise this
                            // process keeps running.
                            Environment.Exit(0);
                        }
                        catch { }
                    }
                }
                else
                {
                    // Already running from the install folder, so only the shortcuts are
                    // rewritten.
                    CreateDesktopShortcut(cfg.Title, installExe);
                }
            }
            catch { }
        }

        /// <summary>
        /// Needs the WScript.Shell COM class; without it, no shortcut is made.
        /// </summary>
        public static void CreateDesktopShortcut(string title, string targetExe)
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // DesktopDirectory can be empty or missing, so the virtual Desktop folder is tried
            // next.
            if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
                desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (string.IsNullOrWhiteSpace(desktop)) return;

            var lnkName = SanitizeFileName(string.IsNullOrWhiteSpace(title) ? "星河软件" : title) + ".lnk";
            var lnkPath = Path.Combine(desktop, lnkName);

            var workDir = Path.GetDirectoryName(targetExe) ?? desktop;

            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;

            dynamic shell = Activator.CreateInstance(shellType)!;

            // Clearing old links to the same target first means a changed title does not leave a
            // second shortcut behind.
            RemoveShortcutsPointingTo(shell, desktop, targetExe);

            try
            {
                var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                if (!string.IsNullOrWhiteSpace(programs))
                {
                    var groupDir = Path.Combine(programs, "星河软件");
                    if (Directory.Exists(groupDir))
                        RemoveShortcutsPointingTo(shell, groupDir, targetExe);
                }
            }
            catch { }

            var sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = targetExe;
            sc.WorkingDirectory = workDir;
            // Style 1 opens a normal window, and ",0" selects the executable's first icon.
            sc.WindowStyle = 1;
            sc.Description = title;
            sc.IconLocation = targetExe + ",0";
            sc.Save();

            // The Start menu copy is best effort; if it fails, the desktop shortcut already saved
            // remains.
            try
            {
                var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                if (!string.IsNullOrWhiteSpace(programs))
                {
                    var groupDir = Path.Combine(programs, "星河软件");
                    Directory.CreateDirectory(groupDir);
                    var startLnk = Path.Combine(groupDir, lnkName);
                    var sc2 = shell.CreateShortcut(startLnk);
                    sc2.TargetPath = targetExe;
                    sc2.WorkingDirectory = workDir;
                    sc2.WindowStyle = 1;
                    sc2.Description = title;
                    sc2.IconLocation = targetExe + ",0";
                    sc2.Save();
                    try { Marshal.FinalReleaseComObject(sc2); } catch { }
                }
            }
            catch { }

            try { Marshal.FinalReleaseComObject(sc); } catch { }
            try { Marshal.FinalReleaseComObject(shell); } catch { }
        }

        /// <summary>
        /// Deletes each .lnk whose target's full path equals targetExe, compared
        /// case-insensitively. Unreadable links and failed deletes are skipped one by one.
        /// </summary>
        private static void RemoveShortcutsPointingTo(dynamic shell, string folder, string targetExe)
        {
            try
            {
                var full = Path.GetFullPath(targetExe);
                foreach (var lnk in Directory.GetFiles(folder, "*.lnk"))
                {
                    try
                    {
                        dynamic sc = shell.CreateShortcut(lnk);
                        string? tp = sc.TargetPath as string;
                        // The shortcut object is released as soon as its target has been read.
                        try { Marshal.FinalReleaseComObject(sc); } catch { }
                        if (string.IsNullOrWhiteSpace(tp)) continue;
                        if (string.Equals(Path.GetFullPath(tp), full, StringComparison.OrdinalIgnoreCase))
                            File.Delete(lnk);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Example: "A/B:  C" becomes "A B   C" after replacement, then "A B C" once the spaces are
        /// collapsed. If the result is blank, the default name is used.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, ' ');
            name = string.Join(" ", name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            return string.IsNullOrWhiteSpace(name) ? "星河软件" : name;
        }
    }
}
