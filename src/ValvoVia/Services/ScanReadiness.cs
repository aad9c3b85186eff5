namespace ValvoVia.Services;

/// <summary>화면·트레이에 보여 줄 스캔 준비 상태 판정.</summary>
public static class ScanReadiness
{
    public const string FirewallWarning = "Windows 방화벽 확인 필요";

    /// <summary>서버는 실행 중인데 방화벽이 준비되지 않았는지.</summary>
    public static bool NeedsFirewallAttention(bool firewallReady, bool serverReady) => serverReady && !firewallReady;

    /// <summary>폴더·방화벽·서버가 모두 준비되어 Canon 스캔을 받을 수 있는지.</summary>
    public static bool IsCanonScanReady(bool folderReady, bool firewallReady, bool serverReady) =>
        folderReady && firewallReady && serverReady;

    /// <summary>트레이 메뉴에 보일 경고 한 줄. 방화벽 경고가 먼저, 없으면 PC IP 변경 안내.</summary>
    public static string? TrayWarning(bool firewallReady, bool serverReady, string? ipChangeTrayText) =>
        NeedsFirewallAttention(firewallReady, serverReady) ? FirewallWarning : ipChangeTrayText;
}
