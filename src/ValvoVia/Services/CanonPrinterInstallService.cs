/*
 * Adds a new Windows print queue that prints RAW to a Canon device's IP on port 9100, and reuses
 * existing drivers and ports without changing them. InstallAsync runs in a fixed order: privilege
 * and x64 checks, a TCP reachability test, one print snapshot, driver reuse or installation
 * through CanonDriverLocator, port reuse or creation, queue creation, and a final check against a
 * fresh snapshot. A port is rolled back only if it was created in the same call and adding the
 * queue then fails. Progress is reported as text through the log callback passed to the
 * constructor.
 */
using System.IO;
using System.Runtime.InteropServices;
using ValvoVia.Models;

namespace ValvoVia.Services;

/// <summary>
/// 예외 메시지는 사용자에게 그대로 표시되는 한국어 문장이어야 한다.
/// </summary>
public sealed class PrinterInstallException : Exception
{
    /// <summary>
    /// The message is passed unchanged to Exception, so it is the text shown to the user.
    /// </summary>
    public PrinterInstallException(string message) : base(message)
    {
    }
}

/// <summary>
/// Each InstallAsync call works only from the snapshots it reads itself, and the instance keeps
/// nothing between calls except the log callback.
/// </summary>
public sealed class CanonPrinterInstallService
{
    /// <summary>
    /// These alias the settings constants, so changing the values there changes every connection
    /// check, port lookup and port created here.
    /// </summary>
    private const int RawPort = CanonPrinterInstallSettings.RawPort;
    private const int RemoteUiPort = CanonPrinterInstallSettings.RemoteUiPort;

    /// <summary>
    /// TCP 연결 확인 시간 제한.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    private readonly Action<string> _log;

    public CanonPrinterInstallService(Action<string> log) => _log = log;

    public async Task<PrinterInstallResult> InstallAsync(
        CanonPrinterInstallSettings settings, CancellationToken cancellationToken)
    {
        // Admin rights are checked first, before any network or spooler work.
        if (!FirewallManager.IsAdministrator())
        {
            throw new PrinterInstallException("관리자 권한으로 실행해야 프린터를 설치할 수 있습니다.");
        }

        // 동봉된 드라이버(CNLB0MA64)는 64비트 Windows 전용이다.
        if (!Environment.Is64BitOperatingSystem || RuntimeInformation.OSArchitecture != Architecture.X64)
        {
            // This point is reached both on a 32-bit OS and on a 64-bit OS whose architecture is
            // not x64, such as Arm64.
            throw new PrinterInstallException("동봉된 Canon 드라이버는 64비트(x64) Windows 전용입니다.");
        }

        // 1) 실제 복합기 도달 확인 (RAW는 필수, Remote UI는 참고)
        await CheckConnectionAsync(settings.PrinterIp, cancellationToken);

        // 2) 실제 Windows 큐와 포트 재검증
        _log("Windows 프린터 정보 확인");
        // This one snapshot feeds FindExistingPrinters, the first driver lookup, ResolvePort and
        // ResolvePrinterName. A driver installed in step 3 is not reflected in it, but the port
        // and name choices do not read drivers.
        var snapshot = await WindowsPrinterService.GetSnapshotAsync(cancellationToken);
        string driverName = CanonPrinterInstallSettings.PreferredDriverName;

        // Printers on the same IP are only reported. They neither stop the install nor change the
        // chosen name.
        IReadOnlyList<WindowsPrinterInfo> existing = FindExistingPrinters(snapshot, settings.PrinterIp);
        if (existing.Count > 0)
        {
            _log($"참고: 같은 IP의 기존 프린터 {existing.Count}개 (변경하지 않고 그대로 둡니다)");
            foreach (var p in existing)
            {
                _log("  " + p.Name + " / " + p.PortName);
            }
        }

        // 3) 드라이버 (설치된 드라이버가 있으면 재사용, 없으면 동봉 INF 등록)
        var (installedDriver, driverInstalledNow) = await EnsureDriverAsync(snapshot, driverName, cancellationToken);

        // 4) 포트
        var (portName, createPort) = ResolvePort(snapshot, settings);
        // Stays false when an existing port is reused, so rollback never removes a port that was
        // already there.
        bool portCreatedNow = false;
        if (createPort)
        {
            _log($"TCP/IP 포트 생성: {portName} → {settings.PrinterIp}:{RawPort} (RAW, SNMP 사용 안 함)");
            await TcpPrinterPortService.CreateRawPortAsync(portName, settings.PrinterIp, RawPort, cancellationToken);
            portCreatedNow = true; // 이번 시도에서만 롤백 대상이 된다
            _log("✓ TCP/IP 포트 생성 완료");
        }

        // 5) 프린터 생성 (기존 큐는 건드리지 않음)
        string printerName;
        // The try also covers name resolution, so an invalid name rolls back a port created above.
        try
        {
            printerName = ResolvePrinterName(snapshot, settings);
            _log("Windows 프린터 생성: " + printerName);
            await WindowsPrinterService.AddPrinterAsync(printerName, installedDriver, portName, cancellationToken);
            _log("✓ 새 프린터 추가 완료");
        }
        catch
        {
            // Rollback runs before the rethrow, and RollbackPortAsync catches its own errors, so
            // the original exception is the one that propagates.
            if (portCreatedNow)
            {
                await RollbackPortAsync(portName);
            }
            throw;
        }

        // 6) 검증
        _log("설치 결과 검증");
        await VerifyAsync(printerName, installedDriver, portName, settings.PrinterIp, cancellationToken);

        // driverInstalledNow and portCreatedNow tell the caller what this call added as opposed to
        // reused.
        return new PrinterInstallResult(printerName, installedDriver, portName, settings.PrinterIp,
            driverInstalledNow, portCreatedNow, false);
    }

    /// <summary>
    /// 복합기 RAW 포트(9100) 연결을 확인한다. 연결되지 않으면 설치를 중단한다.
    /// Remote UI 포트(8000)의 응답 여부는 참고로만 기록한다.
    /// </summary>
    public async Task CheckConnectionAsync(string ip, CancellationToken cancellationToken)
    {
        _log($"복합기 연결 확인: {ip}:{RawPort}");
        // RAW reachability is required, so a failed connection aborts before anything is changed
        // on the PC.
        if (!await TcpPrinterPortService.CanConnectAsync(ip, RawPort, ConnectTimeout, cancellationToken))
        {
            throw new PrinterInstallException("복합기 RAW 9100 포트에 연결할 수 없습니다.");
        }
        _log("✓ RAW 9100 연결 확인");

        // Remote UI is probed with the same timeout, but its result is only logged.
        bool webUiOpen = await TcpPrinterPortService.CanConnectAsync(ip, RemoteUiPort, ConnectTimeout, cancellationToken);
        _log(webUiOpen
            ? $"참고: Remote UI {RemoteUiPort} 포트 응답"
            : $"참고: Remote UI {RemoteUiPort} 포트 응답 없음 (인쇄에는 영향 없음)");
    }

    /// <summary>
    /// 포트의 호스트가 같은 IP인 기존 프린터를 찾는다.
    /// 기존 큐·포트·이름은 변경하지 않는다.
    /// </summary>
    public static IReadOnlyList<WindowsPrinterInfo> FindExistingPrinters(WindowsPrintSnapshot snapshot, string ip)
    {
        // Ports are matched by comparing their host string with the IP case-insensitively, and
        // then every printer whose PortName is one of those ports is returned.
        var portsToIp = snapshot.Ports.Where(p => string.Equals(p.Host, ip, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return snapshot.Printers.Where(p => portsToIp.Contains(p.PortName)).ToList();
    }

    /// <summary>같은 이름의 프린터가 있으면 " (2)", " (3)" … 을 붙인 이름을 쓴다.</summary>
    private string ResolvePrinterName(WindowsPrintSnapshot snapshot, CanonPrinterInstallSettings settings)
    {
        // A custom name is trimmed. Otherwise the automatic name from the settings is used.
        string baseName = settings.HasCustomName ? settings.PrinterName.Trim() : settings.AutoPrinterName;
        string candidate = baseName;
        int suffix = 2;
        // Suffixes start at 2. If Canon and Canon (2) both exist, the loop tries Canon (2) and
        // settles on Canon (3).
        while (snapshot.FindPrinter(candidate) is not null)
        {
            candidate = $"{baseName} ({suffix})";
            suffix++;
        }
        // Validation runs on the final candidate, so a suffix that makes the name invalid still
        // aborts the install.
        if (!CanonPrinterInstallSettings.IsValidPrinterName(candidate, out string? error))
        {
            throw new PrinterInstallException(error!);
        }
        if (candidate != baseName)
        {
            _log($"참고: '{baseName}' 이름이 이미 있어 '{candidate}'으로 설치합니다.");
        }
        _log("✓ 프린터 이름 결정: " + candidate);
        return candidate;
    }

    /// <summary>
    /// 같은 이름의 포트를 먼저, 없으면 같은 IP의 RAW 포트를 재사용한다.
    /// 다른 대상을 가리키는 같은 이름 포트는 덮어쓰지 않는다.
    /// </summary>
    private (string PortName, bool Created) ResolvePort(WindowsPrintSnapshot snapshot, CanonPrinterInstallSettings settings)
    {
        string ip = settings.PrinterIp;
        // A port with the requested name wins over any other port, but only if it already sends
        // RAW to this IP on port 9100. Otherwise the install stops rather than overwrite it.
        var sameName = snapshot.FindPort(settings.PortName);
        if (sameName is not null)
        {
            if (!sameName.IsRawTo(ip, RawPort))
            {
                // An empty Host is reported as a port that is not TCP/IP.
                string target = sameName.Host.Length == 0 ? "TCP/IP 아님" : $"{sameName.Host}:{sameName.PortNumber}";
                throw new PrinterInstallException(
                    $"포트 이름 {sameName.Name}이(가) 다른 대상({target})을 가리키고 있어 중단합니다. 기존 포트는 변경하지 않습니다.");
            }
            _log("✓ 기존 RAW 포트 확인");
            _log("✓ 기존 포트 재사용: " + sameName.Name);
            return (sameName.Name, false);
        }

        // Without a same-name port, the first RAW port to this IP in snapshot order is reused,
        // even under a different name.
        var byIp = snapshot.Ports.FirstOrDefault(p => p.IsRawTo(ip, RawPort));
        if (byIp is not null)
        {
            _log("✓ 기존 RAW 포트 확인");
            _log("✓ 같은 IP의 기존 포트 재사용: " + byIp.Name);
            return (byIp.Name, false);
        }

        // Only this path requests a new port, and the true flag makes InstallAsync create it and
        // mark it for rollback.
        return (settings.PortName, true);
    }

    /// <summary>
    /// 이름이 정확히 일치하는 설치된 드라이버를 재사용하고, 없으면 동봉 INF를 검증해
    /// Driver Store에 등록한 뒤 프린터 드라이버를 추가한다.
    /// </summary>
    private async Task<(string Name, bool Installed)> EnsureDriverAsync(
        WindowsPrintSnapshot snapshot, string driverName, CancellationToken cancellationToken)
    {
        _log("Canon 프린터 드라이버 확인");
        // Reuse needs an exact, case-sensitive name match on an x64 driver. Any other name leads
        // to installing the bundled package.
        string? installed = CanonDriverLocator.FindInstalled(snapshot, driverName);
        if (installed is not null)
        {
            _log("✓ 설치된 드라이버 재사용: " + installed);
            return (installed, false);
        }

        string packageFolder = CanonPrinterInstallSettings.DriverPackageFolder;
        _log("설치된 드라이버 없음 - 동봉 INF 확인: " + CanonPrinterInstallSettings.BundledInfRelativePath);
        // SelectPackage throws on any failed check, so pnputil only runs on an INF that passed
        // them.
        CanonInfPackage package = CanonDriverLocator.SelectPackage(packageFolder, driverName);
        _log($"✓ INF 확인: {Path.GetRelativePath(packageFolder, package.InfPath)} / {driverName} / {package.DriverVerText} / CAT·CAB 확인");

        _log("Driver Store 등록 (pnputil)");
        // A reboot recommendation is only logged, and the installation continues.
        bool rebootRecommended = await CanonDriverLocator.AddToDriverStoreAsync(package.InfPath, cancellationToken);
        _log(rebootRecommended ? "✓ Driver Store 등록 완료 (Windows가 재부팅을 권장합니다)" : "✓ Driver Store 등록 완료");

        _log("프린터 드라이버 추가: " + driverName);
        await WindowsPrinterService.AddPrinterDriverAsync(driverName, cancellationToken);

        // A fresh snapshot is read because the one passed in predates the driver install. If the
        // driver is still not listed, the install stops.
        var refreshed = await WindowsPrinterService.GetSnapshotAsync(cancellationToken);
        string resultName = CanonDriverLocator.FindInstalled(refreshed, driverName)
            ?? throw new PrinterInstallException("Canon 프린터 드라이버를 찾을 수 없습니다.");
        _log("✓ 드라이버 설치 확인: " + resultName);
        return (resultName, true);
    }

    /// <summary>설치 결과를 검증한다: 프린터 큐 존재, 드라이버 이름, 포트 이름,
    /// 포트 주소(IP:9100, RAW). 모두 맞아야 설치 성공으로 확정한다.</summary>
    private async Task VerifyAsync(string printerName, string driverName, string portName, string ip,
                                    CancellationToken cancellationToken)
    {
        // A new snapshot is read so the checks see the spooler's state after AddPrinterAsync.
        var snapshot = await WindowsPrinterService.GetSnapshotAsync(cancellationToken);

        var printer = snapshot.FindPrinter(printerName)
                      ?? throw new PrinterInstallException("검증 실패: 프린터 큐 '" + printerName + "'이(가) 없습니다.");
        _log("✓ 프린터 큐 존재");
        // The checks run in order: queue, driver, port name, then port target. The first mismatch
        // throws and reports the actual value.
        if (!string.Equals(printer.DriverName, driverName, StringComparison.OrdinalIgnoreCase))
        {
            throw new PrinterInstallException("검증 실패: 드라이버가 다릅니다. (" + printer.DriverName + ")");
        }
        _log("✓ Driver Name 일치: " + printer.DriverName);
        if (!string.Equals(printer.PortName, portName, StringComparison.OrdinalIgnoreCase))
        {
            throw new PrinterInstallException("검증 실패: 포트가 다릅니다. (" + printer.PortName + ")");
        }
        _log("✓ Port Name 일치: " + printer.PortName);

        var port = snapshot.FindPort(portName);
        // A port missing from the snapshot fails in the same way as a port pointing elsewhere.
        if (port is null || !port.IsRawTo(ip, RawPort))
        {
            throw new PrinterInstallException($"검증 실패: 포트 주소가 {ip}:{RawPort}(RAW)가 아닙니다.");
        }
        _log($"✓ Port IP 일치: {port.Host}:{port.PortNumber}");
    }

    /// <summary>프린터 생성이 실패했을 때 이번에 만든 포트만 제거한다.</summary>
    private async Task RollbackPortAsync(string portName)
    {
        try
        {
            // CancellationToken.None lets the cleanup run even when the install was cancelled. A
            // false result means the port was left in place.
            bool removed = await TcpPrinterPortService.RemoveIfUnusedAsync(portName, CancellationToken.None);
            _log(removed
                ? "롤백: 이번에 만든 포트 " + portName + " 삭제"
                : "롤백: 포트 " + portName + "은(는) 사용 중이거나 없어 남겨 둡니다.");
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown, so the caller's rethrow keeps the original
            // exception.
            _log("롤백 실패: 포트 " + portName + " - " + ex.Message);
        }
    }
}
