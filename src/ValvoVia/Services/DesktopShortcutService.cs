/*
 * Makes sure a Desktop shortcut named 스캔폴더 points at a given folder, using the WScript.Shell COM
 * object. An existing shortcut is never changed: its target is read back through existingTarget
 * and compared with the requested folder. A new shortcut is written only when no file exists. Each
 * COM object is released in a finally block.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ValvoVia.Services;

public static class DesktopShortcutService
{
    public const string ShortcutName = "스캔폴더";

    public static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName + ".lnk");

    /// <summary>
    /// existingTarget stays null unless a shortcut file already exists.
    /// </summary>
    public static DesktopShortcutResult Ensure(string folder, out string? existingTarget)
    {
        existingTarget = null;
        var normalizedFolder = Normalize(folder);
        var shortcutPath = ShortcutPath;

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows 바로가기 기능(WScript.Shell)을 사용할 수 없습니다.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            if (File.Exists(shortcutPath))
            {
                dynamic existing = shell.CreateShortcut(shortcutPath);
                try { existingTarget = (string?)existing.TargetPath; }
                finally { Marshal.FinalReleaseComObject(existing); }

                // Both sides go through Normalize and compare case-insensitively, so "C:\Scan\"
                // and "c:\scan" count as AlreadyExists.
                return string.Equals(Normalize(existingTarget), normalizedFolder, StringComparison.OrdinalIgnoreCase)
                    ? DesktopShortcutResult.AlreadyExists
                    : DesktopShortcutResult.DifferentTarget;
            }

            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            try
            {
                shortcut.TargetPath = normalizedFolder;
                shortcut.WorkingDirectory = normalizedFolder;
                shortcut.Description = "대성OA Canon Connect 스캔 저장 폴더";
                shortcut.Save();
            }
            finally
            {
                Marshal.FinalReleaseComObject(shortcut);
            }

            return DesktopShortcutResult.Created;
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Blank input yields an empty string, and if GetFullPath throws, the trimmed input is returned
    /// unchanged.
    /// </summary>
    private static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim())); }
        catch { return path.Trim(); }
    }
}
