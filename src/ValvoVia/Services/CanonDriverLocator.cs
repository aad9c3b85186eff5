/*
 * Reads the bundled Canon INF, decides whether it can be installed, and registers it with the
 * driver store. SelectPackage builds the fixed INF path, calls Parse, and rejects the package
 * unless its class, driver names, x64 decoration and required files all pass. Parse relies on
 * ReadSections, which splits the file into lowercase-named sections of key/value pairs after
 * StripComment and IndexOutsideQuotes cut off comments outside quotes. FindInstalled looks for an
 * already installed x64 driver in a print snapshot, and AddToDriverStoreAsync runs pnputil on the
 * validated INF and maps its exit code to a reboot flag.
 */
using System.Globalization;
using System.IO;
using ValvoVia.Models;
using ValvoVia.Utilities;

namespace ValvoVia.Services;

/// <summary>
/// 설치된 Canon 프린터 드라이버 탐색,
/// 동봉 INF의 파싱과 검증, Driver Store 등록(pnputil)을 담당한다.
/// </summary>
public static class CanonDriverLocator
{
    /// <summary>
    /// Time limit handed to ProcessRunner for the single pnputil run in AddToDriverStoreAsync.
    /// </summary>
    private static readonly TimeSpan PnpUtilTimeout = TimeSpan.FromMinutes(5);

    /// <summary>설치된 Canon 프린터 드라이버 중 지정 이름과 정확히 일치하는 항목을 찾는다.</summary>
    /// <remarks>
    /// <para>Environment가 "Windows x64"인 항목 중 이름이 정확히 일치하는 항목<b>만</b> 쓴다.
    /// 일치하는 드라이버가 없으면 <b>null</b>을 반환한다.</para>
    /// </remarks>
    public static string? FindInstalled(WindowsPrintSnapshot snapshot, string driverName) =>
        snapshot.Drivers
            .Where(d => string.Equals(d.Environment, WindowsPrinterService.X64Environment, StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Name)
            .FirstOrDefault(n => string.Equals(n, driverName, StringComparison.Ordinal));

    /// <summary>
    /// 동봉 INF(Driver\CNLB0MA64.INF)를 찾고 프린터 클래스, 드라이버 이름, x64 설치 항목,
    /// 필요한 파일을 검증한다.
    /// </summary>
    public static CanonInfPackage SelectPackage(string packageFolder, string driverName)
    {
        // The INF location is fixed relative to the package folder, and no other INF in the folder
        // is considered.
        string infPath = Path.Combine(packageFolder, "Driver", "CNLB0MA64.INF");
        if (!File.Exists(infPath))
        {
            throw new PrinterInstallException("Canon 프린터 드라이버를 찾을 수 없습니다.");
        }

        CanonInfPackage package = Parse(infPath);
        // A class other than Printer, or an INF that does not list driverName, is treated like a
        // missing INF. The name must match one of the names Parse collected from the x64 model
        // sections exactly, including case.
        if (!string.Equals(package.Class, "Printer", StringComparison.OrdinalIgnoreCase)
            || !package.DriverNames.Contains(driverName, StringComparer.Ordinal))
        {
            throw new PrinterInstallException("Canon 프린터 드라이버를 찾을 수 없습니다.");
        }

        // SupportsX64 comes from an NTamd64 decoration in the [Manufacturer] section.
        if (!package.SupportsX64)
        {
            throw new PrinterInstallException("동봉된 Canon 드라이버 INF에 64비트(x64) 설치 항목이 없습니다.");
        }
        // MissingFiles holds the names of absent catalog or cab files, or a marker text when no
        // CatalogFile entry exists, and every entry is listed in the message.
        if (package.MissingFiles.Count > 0)
        {
            throw new PrinterInstallException(
                "Canon 프린터 드라이버 패키지가 불완전합니다. (누락: " + string.Join(", ", package.MissingFiles) + ") Drivers\\CanonUFRII 폴더 전체를 다시 복사하세요.");
        }

        return package;
    }

    public static async Task<bool> AddToDriverStoreAsync(string infPath, CancellationToken cancellationToken)
    {
        // pnputil is taken from the Windows system directory, not looked up on PATH.
        string pnputil = Path.Combine(Environment.SystemDirectory, "pnputil.exe");
        if (!File.Exists(pnputil))
        {
            throw new PrinterInstallException("pnputil.exe를 찾을 수 없습니다.");
        }

        // With /add-driver and /install, pnputil stages the INF in the driver store and installs
        // it on matching devices.
        ProcessResult result = await ProcessRunner.RunAsync(
            pnputil, ["/add-driver", infPath, "/install"], PnpUtilTimeout, cancellationToken, null);
        // 3010 is the standard Windows code for success with a reboot required. Any other non-zero
        // code aborts with result.Detail appended to the message.
        return result.ExitCode switch
        {
            0 => false,    // 시스템 재시작 불필요
            3010 => true,  // 재시작 필요(설치 자체는 완료)
            _ => throw new PrinterInstallException(
                $"드라이버를 Driver Store에 등록하지 못했습니다. (pnputil 종료 코드 {result.ExitCode}) {result.Detail}"),
        };
    }

    // ------------------------------------------------------------- INF 파서
    /// <summary>설치 검증에 쓰는 항목만 뽑는 최소 INF 파서.</summary>
    public static CanonInfPackage Parse(string infPath)
    {
        // Section names come back lowercased, so every lookup below uses lowercase keys.
        var sections = ReadSections(infPath);
        // A missing [Strings] or [Version] section becomes an empty list, so Resolve returns
        // tokens unchanged and VersionValue yields empty strings.
        var strings = sections.GetValueOrDefault("strings") ?? [];
        var version = sections.GetValueOrDefault("version") ?? [];

        // Replaces a value that is a whole %token% with its [Strings] entry, matched
        // case-insensitively. For example, %Model% with Model = "Canon X" in [Strings] gives Canon
        // X. Unknown tokens and "%%" are returned as they are, percent signs included.
        string Resolve(string value)
        {
            value = Unquote(value);
            if (value.Length > 2 && value[0] == '%' && value[^1] == '%')
            {
                var entry = strings.FirstOrDefault(e =>
                    string.Equals(e.Key, value[1..^1], StringComparison.OrdinalIgnoreCase));
                if (entry.Key != null)
                {
                    return Unquote(entry.Value);
                }
            }
            return value;
        }

        // When a key repeats, the first match wins, and an absent key gives an empty string rather
        // than null.
        string VersionValue(string key) =>
            version.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Value ?? "";

        // [Manufacturer]의 "디스플레이=모델섹션,NTamd64"에서 x64 섹션 이름을 찾아 그 안의 디바이스 ID를 모은다.
        var ids = new List<string>();
        bool supportsX64 = false;
        foreach (var m in sections.GetValueOrDefault("manufacturer") ?? [])
        {
            // Each value is a model section name followed by target decorations. For example,
            // "Canon,NTamd64,NTx86" gives the parts Canon, NTamd64 and NTx86.
            var parts = m.Value.Split(',').Select(p => p.Trim()).ToArray();
            // An empty value splits into a single empty part and is skipped here.
            if (parts.Length == 0 || parts[0].Length == 0)
            {
                continue;
            }
            // StartsWith also accepts decorations that carry an OS version, such as NTamd64.10.0,
            // and the section name read below then includes that suffix.
            foreach (string part in parts.Skip(1).Where(d => d.StartsWith("NTamd64", StringComparison.OrdinalIgnoreCase)))
            {
                supportsX64 = true;
                // With the parts Canon and NTamd64 this reads section canon.ntamd64. A decoration
                // with no matching section adds no names but still marks x64 support.
                foreach (var line in sections.GetValueOrDefault($"{parts[0]}.{part}".ToLowerInvariant()) ?? [])
                {
                    // The key of a model line is resolved through [Strings], and these resolved
                    // keys become DriverNames.
                    string deviceId = Resolve(line.Key);
                    // Duplicates are dropped case-insensitively, so the list keeps the order in
                    // which names were first seen.
                    if (deviceId.Length > 0 && !Guid.TryParse(deviceId, out _)   // "{GUID}"(클래스 지정)는 PnP ID가 아니다
                        && !ids.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
                    {
                        ids.Add(deviceId);
                    }
                }
            }
        }

        // Catalog and cab files are looked up next to the INF, not in the package root.
        string folder = Path.GetDirectoryName(infPath)!;
        var missing = new List<string>();

        // The x64-specific catalog entry takes precedence over the generic CatalogFile entry.
        string catalog = VersionValue("CatalogFile.NTamd64");
        if (catalog.Length == 0)
        {
            catalog = VersionValue("CatalogFile");
        }
        if (catalog.Length == 0)
        {
            // A missing entry is recorded as text, so SelectPackage fails in the same way as for
            // an absent file.
            missing.Add("CatalogFile 항목 없음");
        }
        else if (!File.Exists(Path.Combine(folder, Unquote(catalog))))
        {
            missing.Add(Unquote(catalog));
        }

        // Source 파일이 분리 패키지(cab)라면 함께 있어야 한다.
        foreach (string key in new[] { "sourcedisksnames", "sourcedisksnames.amd64" })
        {
            foreach (var source in sections.GetValueOrDefault(key) ?? [])
            {
                // Field 0 is the disk description and field 1 the tag or cab name. Only names
                // ending in .cab are checked on disk.
                var fields = source.Value.Split(',').Select(f => Unquote(f.Trim())).ToArray();
                if (fields.Length > 1 && fields[1].EndsWith(".cab", StringComparison.OrdinalIgnoreCase)
                    && !File.Exists(Path.Combine(folder, fields[1])))
                {
                    missing.Add(fields[1]);
                }
            }
        }

        // Parse failures leave the date or the version null instead of throwing, and DriverVerText
        // then shows "-" for that part.
        ParseDriverVer(VersionValue("DriverVer"), out DateTime? driverDate, out Version? driverVersion);

        return new CanonInfPackage(
            infPath, Unquote(VersionValue("Class")), ids, supportsX64, driverDate, driverVersion, missing);
    }

    /// <summary>DriverVer = "05/28/2026, 4.10.25.0"(날짜, 버전)</summary>
    private static void ParseDriverVer(string value, out DateTime? date, out Version? version)
    {
        date = null;
        version = null;
        var parts = value.Split(',').Select(p => p.Trim()).ToArray();
        // The two month-first formats accept both zero-padded and unpadded month and day, and the
        // invariant culture keeps parsing independent of the machine's locale.
        if (parts.Length > 0 && DateTime.TryParseExact(
                parts[0], ["MM/dd/yyyy", "M/d/yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            date = parsed;
        }
        if (parts.Length > 1 && Version.TryParse(parts[1], out var parsedVersion))
        {
            version = parsedVersion;
        }
    }

    /// <summary>섹션 이름은 모두 소문자로, 항목은 (원본 키, 원본 값)으로 반환한다.</summary>
    private static Dictionary<string, List<KeyValuePair<string, string>>> ReadSections(string infPath)
    {
        // The case-insensitive comparer and the lowercasing below both make section lookups
        // independent of the INF's casing.
        var sections = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
        // Lines before the first section header have no list to go into and are skipped.
        List<KeyValuePair<string, string>>? current = null;

        foreach (string raw in File.ReadLines(infPath))
        {
            string line = StripComment(raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (line[0] == '[' && line[^1] == ']')
            {
                string name = line[1..^1].Trim().ToLowerInvariant();
                // A header that appears again reuses the existing list, so entries of repeated
                // sections are merged in file order.
                if (!sections.TryGetValue(name, out current))
                {
                    sections[name] = current = [];
                }
                continue;
            }
            if (current == null)
            {
                continue;
            }
            // Only the first '=' outside quotes splits key from value. A line without one is kept
            // as a key with an empty value.
            int split = IndexOutsideQuotes(line, '=');
            current.Add(split < 0
                ? new KeyValuePair<string, string>(line, "")
                : new KeyValuePair<string, string>(line[..split].Trim(), line[(split + 1)..].Trim()));
        }
        return sections;
    }

    /// <summary>따옴표 바깥의 ';'부터 줄 끝까지가 주석이다.</summary>
    private static string StripComment(string line)
    {
        int at = IndexOutsideQuotes(line, ';');
        return at < 0 ? line : line[..at];
    }

    private static int IndexOutsideQuotes(string line, char target)
    {
        // Each double quote toggles the quoted state. In "a;b";c the ';' at index 5 is found and
        // the one at index 2 is not.
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                quoted = !quoted;
            }
            else if (line[i] == target && !quoted)
            {
                return i;
            }
        }
        return -1;
    }

    private static string Unquote(string value)
    {
        // Only one pair of surrounding quotes is removed, and a lone quote character is left in
        // place.
        value = value.Trim();
        return value.Length >= 2 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;
    }
}

/// <summary>동봉 INF에서 읽은 설치 검증 항목.</summary>
public sealed record CanonInfPackage(
    string InfPath,
    string Class,
    IReadOnlyList<string> DriverNames,
    bool SupportsX64,
    DateTime? DriverDate,
    Version? DriverVersion,
    IReadOnlyList<string> MissingFiles)
{
    /// <summary>DriverVer 표시 문자열(날짜, 버전).</summary>
    public string DriverVerText =>
        DriverDate is null && DriverVersion is null
            ? "DriverVer 확인 불가"
            : $"DriverVer {DriverDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-"}, {DriverVersion?.ToString() ?? "-"}";
}
