/*
 * Manages a Task Scheduler logon task by running schtasks.exe from the system directory through
 * ProcessRunner, with each run limited to 30 seconds. EnsureAsync queries the task as XML and
 * reads it with ParseTaskXml. It creates the task, or recreates it with /F, only when the task is
 * missing or AutoStartTaskInfo.Matches rejects it for the given exe path. RemoveAsync deletes only
 * a task that the query finds. A nonzero exit from create or delete throws
 * InvalidOperationException with the process detail.
 */
using System.Xml.Linq;
using ValvoVia.Utilities;

namespace ValvoVia.Services;

/// <summary>
/// Windows 작업 스케줄러의 로그온 작업 "ValvoVia"로 자동 시작(--background, 가장 높은 권한)을 등록·갱신·삭제한다.
/// </summary>
public static class AutoStartService
{
    public const string TaskName = "ValvoVia";

    private static readonly TimeSpan SchtasksTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Task XML elements are in this namespace, so each lookup below must name it; a plain element
    /// name would match nothing.
    /// </summary>
    private static readonly XNamespace TaskXml = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    private static string Schtasks => Path.Combine(Environment.SystemDirectory, "schtasks.exe");

    /// <summary>작업이 없으면 만들고, 형태가 다르면 다시 만든다.</summary>
    public static async Task<AutoStartChange> EnsureAsync(string exePath, CancellationToken ct)
    {
        var existing = await QueryAsync(ct);
        if (existing is not null && existing.Matches(exePath))
        {
            return AutoStartChange.Unchanged;
        }

        // The exe path is quoted in /TR so paths with spaces work, and --background follows it. /F
        // overwrites an existing task without a prompt, which is how the Updated case replaces it.
        var result = await ProcessRunner.RunAsync(Schtasks,
            ["/Create", "/TN", TaskName, "/TR", $"\"{exePath}\" --background", "/SC", "ONLOGON", "/RL", "HIGHEST", "/F"],
            SchtasksTimeout, ct);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("Windows 자동 실행 작업을 등록하지 못했습니다. " + result.Detail);
        }
        // Created or Updated is decided by the query made before the create.
        return existing is null ? AutoStartChange.Created : AutoStartChange.Updated;
    }

    /// <summary>작업이 있으면 지운다.</summary>
    public static async Task<AutoStartChange> RemoveAsync(CancellationToken ct)
    {
        if (await QueryAsync(ct) is null)
        {
            return AutoStartChange.NotPresent;
        }

        var result = await ProcessRunner.RunAsync(Schtasks, ["/Delete", "/TN", TaskName, "/F"], SchtasksTimeout, ct);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("Windows 자동 실행 작업을 삭제하지 못했습니다. " + result.Detail);
        }
        return AutoStartChange.Removed;
    }

    /// <summary>등록된 작업의 설정. 작업이 없으면 null.</summary>
    private static async Task<AutoStartTaskInfo?> QueryAsync(CancellationToken ct)
    {
        var result = await ProcessRunner.RunAsync(Schtasks, ["/Query", "/TN", TaskName, "/XML"], SchtasksTimeout, ct);
        // A nonzero exit or blank output gives null. Any failed query therefore looks like a
        // missing task: EnsureAsync then creates the task and reports Created, and RemoveAsync
        // reports NotPresent.
        return result.ExitCode == 0 && result.Output.Trim().Length > 0 ? ParseTaskXml(result.Output) : null;
    }

    /// <summary>schtasks /XML 출력에서 자동 시작 판정에 쓰는 값만 읽는다.</summary>
    public static AutoStartTaskInfo ParseTaskXml(string xml)
    {
        // The text is trimmed first because XDocument.Parse rejects whitespace before an XML
        // declaration.
        var root = XDocument.Parse(xml.Trim()).Root ?? throw new FormatException("작업 XML이 비어 있습니다.");
        // Command and Arguments come from the first Exec only. The number of children of Actions
        // is passed separately, so extra actions can still be detected.
        var exec = root.Descendants(TaskXml + "Exec").ToArray();
        var runLevel = root.Descendants(TaskXml + "RunLevel").FirstOrDefault()?.Value ?? "";
        var enabled = root.Element(TaskXml + "Settings")?.Element(TaskXml + "Enabled")?.Value;
        return new AutoStartTaskInfo(
            exec.FirstOrDefault()?.Element(TaskXml + "Command")?.Value ?? "",
            exec.FirstOrDefault()?.Element(TaskXml + "Arguments")?.Value ?? "",
            root.Element(TaskXml + "Actions")?.Elements().Count() ?? 0,
            runLevel == "HighestAvailable" ? "Highest" : "Limited",
            root.Descendants(TaskXml + "LogonTrigger").Count(),
            !string.Equals(enabled, "false", StringComparison.OrdinalIgnoreCase));
    }
}
