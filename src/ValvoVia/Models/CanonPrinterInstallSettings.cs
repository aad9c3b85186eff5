namespace ValvoVia.Models;

/// <summary>
/// Canon Generic Plus UFR II 인쇄 포트 설치 입력값.
/// </summary>
/// <param name="PrinterIp">복합기 IP 주소.</param>
/// <param name="PrinterName">Windows 프린터 이름(비우면 "Canon {IP}").</param>
public sealed record CanonPrinterInstallSettings(string PrinterIp, string PrinterName)
{
    /// <summary>복합기 raw 인쇄 포트.</summary>
    public const int RawPort = 9100;

    /// <summary>복합기 RemoteUI HTTP 포트.</summary>
    public const int RemoteUiPort = 8000;

    /// <summary>포트 이름 접두사.</summary>
    public const string PortNamePrefix = "DS_CANON_";

    /// <summary>Windows 프린터 이름 최대 길이.</summary>
    public const int MaxPrinterNameLength = 200;

    /// <summary>설치 대상 드라이버의 display name.</summary>
    public const string PreferredDriverName = "Canon Generic Plus UFR II";

    /// <summary>함께 배포하는 INF 파일 경로(Driver\CNLB0MA64.INF).</summary>
    public const string BundledInfRelativePath = @"Driver\CNLB0MA64.INF";

    /// <summary>함께 배포하는 드라이버 패키지 폴더 경로.</summary>
    public static string DriverPackageFolder =>
        Path.Combine(AppContext.BaseDirectory, "Drivers", "CanonUFRII");

    /// <summary>생성/사용할 인쇄 포트 이름.</summary>
    public string PortName => PortNamePrefix + PrinterIp;

    /// <summary>프린터 이름이 비었을 때 사용하는 기본 이름.</summary>
    public string AutoPrinterName => $"Canon {PrinterIp}";

    /// <summary>사용자가 지정한 프린터 이름 사용 여부.</summary>
    public bool HasCustomName => !string.IsNullOrWhiteSpace(PrinterName);

    /// <summary>프린터 이름이 쌍따옴표 명령문에 안전한지 확인한다.</summary>
    public static bool IsValidPrinterName(string name, out string error)
    {
        // Length is checked before characters, so a name that is both too long and has bad
        // characters reports only the length error. An empty name passes, and HasCustomName
        // decides whether AutoPrinterName replaces it.
        if (name.Length > MaxPrinterNameLength)
        {
            error = $"프린터 이름은 {MaxPrinterNameLength}자 이하로 입력하세요.";
            return false;
        }
        // 쌍따옴표/백슬래시/쉼표/느낌표/제어문자는 PowerShell 명령문을 깨뜨린다.
        if (name.Any(c => char.IsControl(c) || c is '"' or '\\' or ',' or '!'))
        {
            // Control characters are rejected too, though the message lists only the four visible
            // ones.
            error = "프린터 이름에는 \\ , ! \" 문자를 사용할 수 없습니다.";
            return false;
        }
        // The out parameter must be set on every path, and empty means no error.
        error = "";
        return true;
    }
}
