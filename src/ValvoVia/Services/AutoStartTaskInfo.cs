namespace ValvoVia.Services;

/// <summary>
/// Windows 작업 스케줄러의 자동시작 작업 설정.
/// 실행하는 명령·인자·권한을 담으며,
/// <see cref="Matches"/>가 이 앱의 자동시작 등록 형태와 일치하는지 판정한다.
/// </summary>
public sealed record AutoStartTaskInfo(
    string Command,
    string Arguments,
    int ActionCount,
    string RunLevel,
    int LogonTriggerCount,
    bool Enabled)
{
    /// <summary>이 앱(<paramref name="exePath"/>)의 자동시작 작업으로 보이는 설정인지 판정.</summary>
    public bool Matches(string exePath) =>
        ActionCount == 1
        && LogonTriggerCount >= 1
        && Enabled
        && string.Equals(Command.Trim('"'), exePath, StringComparison.OrdinalIgnoreCase)
        && Arguments.Trim() == "--background"
        && RunLevel == "Highest";
}
