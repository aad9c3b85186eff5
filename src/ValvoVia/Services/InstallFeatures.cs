using System;
using Microsoft.Win32;

namespace ValvoVia.Services;

/// <summary>
/// 이 설치에 포함된 기능.
///
/// 두 기능을 서로 독립적으로 켜고 끌 수 있다.
/// 예) 드라이버만 필요한 경우 → DriverEnabled=true, ScanEnabled=false.
///
/// 값은 HKLM\SOFTWARE\ValvoVia\Features 에 저장된다.
/// 값이 없거나 읽기에 실패하면 전체 설치로 간주한다.
/// </summary>
public sealed record InstallFeatures(bool ScanEnabled, bool DriverEnabled)
{
    public const string KeyPath = @"SOFTWARE\ValvoVia\Features";

    /// <summary>설치 정보가 없을 때 — 모든 기능을 켠다.</summary>
    public static readonly InstallFeatures Full = new(true, true);

    public bool IsFull => ScanEnabled && DriverEnabled;

    public static InstallFeatures Load()
    {
        try
        {
            // The 64-bit view reads the same key even from a 32-bit process, so both builds see
            // one set of values.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(KeyPath, false);
            if (key is null)
            {
                return Full;
            }

            // Only a DWORD value counts. A missing value or one of another type reads as off.
            bool scan = key.GetValue("ScanEnabled") is int s && s != 0;
            bool driver = key.GetValue("DriverEnabled") is int d && d != 0;

            // 둘 다 꺼진 값은 전체로 간주한다.
            return scan || driver ? new InstallFeatures(scan, driver) : Full;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or System.IO.IOException)
        {
            // A denied or failed read enables everything rather than disabling features.
            return Full;
        }
    }
}
