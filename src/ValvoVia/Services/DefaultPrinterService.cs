/*
 * Wraps the Windows winspool calls that read and set the default printer by name.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ValvoVia.Services;

public static class DefaultPrinterService
{
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDefaultPrinter(string pszPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter([Out] char[]? pszBuffer, ref int pcchBuffer);

    /// <summary>
    /// Failure surfaces as a Win32Exception carrying the last Win32 error.
    /// </summary>
    public static void SetDefault(string printerName)
    {
        if (!SetDefaultPrinter(printerName))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Calls twice: first with a null buffer to learn the required length in characters, then with
    /// a buffer of that size. Returns null on no reported size or a failed second call, and trims
    /// trailing NULs.
    /// </summary>
    public static string? GetDefault()
    {
        int size = 0;
        GetDefaultPrinter(null, ref size);
        if (size <= 0) return null;
        var buffer = new char[size];
        if (!GetDefaultPrinter(buffer, ref size)) return null;
        return new string(buffer).TrimEnd('\0');
    }
}
