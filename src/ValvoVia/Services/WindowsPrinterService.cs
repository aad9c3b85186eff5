using System.Text.Json;
using ValvoVia.Models;
using ValvoVia.Utilities;

namespace ValvoVia.Services;

/// <summary>
/// 프린터/포트/드라이버 정보의 불변 스냅샷. 조회 시점의 대상 PC 현황을 한 번에 묶는다.
/// </summary>
/// <param name="Printers">Windows에 등록된 프린터 목록.</param>
/// <param name="Ports">Windows에 등록된 프린터 포트 목록.</param>
/// <param name="Drivers">Windows에 설치된 프린터 드라이버 목록.</param>
public sealed record WindowsPrintSnapshot(
    IReadOnlyList<WindowsPrinterInfo> Printers,
    IReadOnlyList<WindowsPrinterPortInfo> Ports,
    IReadOnlyList<WindowsPrinterDriverInfo> Drivers)
{
    /// <summary>이름으로 프린터를 찾는다(대소문자 무시). 없으면 null.</summary>
    /// <param name="name">찾을 프린터 이름.</param>
    /// <returns>일치하는 프린터, 없으면 null.</returns>
    public WindowsPrinterInfo? FindPrinter(string name) =>
        Printers.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>이름으로 포트를 찾는다(대소문자 무시). 없으면 null.</summary>
    /// <param name="name">찾을 포트 이름.</param>
    /// <returns>일치하는 포트, 없으면 null.</returns>
    public WindowsPrinterPortInfo? FindPort(string name) =>
        Ports.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>지정한 포트를 사용하는 프린터들을 반환한다(대소문자 무시).</summary>
    /// <param name="portName">포트 이름.</param>
    /// <returns>해당 포트를 쓰는 프린터 시퀀스.</returns>
    public IEnumerable<WindowsPrinterInfo> PrintersUsingPort(string portName) =>
        Printers.Where(p => string.Equals(p.PortName, portName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// PowerShell PrintManagement 모듈로 Windows 프린터/포트/드라이버 정보를 조회하고
/// 드라이버 추가·프린터 등록을 수행한다. 조회 결과는 JSON으로 받는다.
/// </summary>
public static class WindowsPrinterService
{
    /// <summary>조회 전용 타임아웃(60초).</summary>
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(60);

    /// <summary>드라이버 추가/프린터 등록 타임아웃(5분).</summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Windows x64 드라이버 환경 식별자.</summary>
    public const string X64Environment = "Windows x64";

    /// <summary>프린터/포트/드라이버 목록을 한 번에 조회한다.</summary>
    public static async Task<WindowsPrintSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        // [PS 호환] -InputObject로 감싸 단일/빈 결과도 항상 배열로 직렬화한다.
        var result = await ProcessRunner.RunPowerShellAsync(
            "Import-Module PrintManagement\r\n" +
            "$printers = @(Get-Printer | ForEach-Object { [pscustomobject]@{ Name = [string]$_.Name; DriverName = [string]$_.DriverName; PortName = [string]$_.PortName } })\r\n" +
            "$ports = @(Get-PrinterPort | ForEach-Object { [pscustomobject]@{ Name = [string]$_.Name; Host = [string]$_.PrinterHostAddress; PortNumber = [int]$_.PortNumber; Protocol = [int]$_.Protocol } })\r\n" +
            "$drivers = @(Get-PrinterDriver | ForEach-Object { [pscustomobject]@{ Name = [string]$_.Name; Environment = [string]$_.PrinterEnvironment } })\r\n" +
            "'P:' + (ConvertTo-Json -InputObject $printers -Compress -Depth 2)\r\n" +
            "'T:' + (ConvertTo-Json -InputObject $ports -Compress -Depth 2)\r\n" +
            "'D:' + (ConvertTo-Json -InputObject $drivers -Compress -Depth 2)",
            QueryTimeout, cancellationToken);
        // A nonzero exit aborts the whole snapshot, so no partial lists are returned.
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("Windows 프린터 정보를 읽지 못했습니다. " + result.Detail);
        }
        // Trimming strips the carriage return from CRLF output, so prefixes and JSON are read
        // without it. Sections are found by prefix, so their order and any other output lines do
        // not matter.
        var lines = result.Output.Split('\n').Select(l => l.Trim()).ToList();
        return new WindowsPrintSnapshot(
            ParseSection<WindowsPrinterInfo>(lines, "P:"),
            ParseSection<WindowsPrinterPortInfo>(lines, "T:"),
            ParseSection<WindowsPrinterDriverInfo>(lines, "D:"));
    }

    /// <summary>INF의 드라이버를 Windows에 추가한다.</summary>
    /// <param name="driverName">추가할 드라이버 이름(INF display name).</param>
    /// <param name="cancellationToken">취소 토큰.</param>
    public static async Task AddPrinterDriverAsync(string driverName, CancellationToken cancellationToken)
    {
        // Without -InfPath, Add-PrinterDriver takes the driver from those already staged on the
        // machine, so the name must match the INF display name exactly.
        var result = await ProcessRunner.RunPowerShellAsync(
            $"Add-PrinterDriver -Name {ProcessRunner.PsQuote(driverName)}", InstallTimeout, cancellationToken);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("프린터 드라이버를 Windows에 추가하지 못했습니다. " + result.Detail);
        }
    }

    /// <summary>프린터를 등록한다(관리자 권한 필요).</summary>
    /// <param name="printerName">등록할 프린터 이름.</param>
    /// <param name="driverName">사용할 드라이버 이름.</param>
    /// <param name="portName">연결할 포트 이름.</param>
    /// <param name="cancellationToken">취소 토큰.</param>
    public static async Task AddPrinterAsync(string printerName, string driverName, string portName,
        CancellationToken cancellationToken)
    {
        // Each name is quoted on its own. The driver must already be added and the port must exist
        // before this runs.
        var command = $"Add-Printer -Name {ProcessRunner.PsQuote(printerName)} " +
                      $"-DriverName {ProcessRunner.PsQuote(driverName)} -PortName {ProcessRunner.PsQuote(portName)}";
        var result = await ProcessRunner.RunPowerShellAsync(command, InstallTimeout, cancellationToken);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("Windows 프린터를 추가하지 못했습니다. " + result.Detail);
        }
    }

    /// <summary>출력에서 prefix로 시작하는 라인을 JSON으로 파싱해 배열로 변환한다(단일값 객체도 허용).</summary>
    /// <param name="lines">전체 출력 라인.</param>
    /// <param name="prefix">찾을 접두사(예: "P:").</param>
    /// <returns>파싱된 항목 배열(없으면 빈 배열).</returns>
    private static IReadOnlyList<T> ParseSection<T>(List<string> lines, string prefix)
    {
        // Only the first matching line is read. A missing section throws instead of yielding an
        // empty list, so an empty list means the section was present and empty.
        var line = lines.FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal))
                   ?? throw new InvalidOperationException("Windows 프린터 정보 형식이 올바르지 않습니다.");
        // Deserialize builds new objects, so the results stay valid after the document is
        // disposed. Default options match property names case-sensitively, so the item types must
        // use the same names as the script's fields.
        using var doc = JsonDocument.Parse(line[prefix.Length..]);
        var root = doc.RootElement;
        // [PS 호환] PowerShell JSON에서 빈/단일/복수 배열은 래핑 방식이 다를 수 있다 — value 구조를 풀고 Array/Object 모두 처리.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("value", out var valueEl)) { root = valueEl; }
        // A lone object becomes a one-element list.
        if (root.ValueKind == JsonValueKind.Object) { return new[] { root.Deserialize<T>()! }; }
        // Any other kind, such as a JSON null, yields an empty list.
        return root.ValueKind == JsonValueKind.Array ? root.Deserialize<List<T>>() ?? new List<T>() : new List<T>();
    }
}
