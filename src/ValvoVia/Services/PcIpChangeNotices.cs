/*
 * Chooses the notice to show after the PC's IP changes. Evaluate collects the old IPs, drops
 * blanks and the current IP, and removes duplicates; if none are left it returns None. Otherwise
 * it builds a "old → new" text and picks one of three notices from whether auto-update is on and
 * how the pending updates for the current IP stand. Each notice carries a screen banner, a tray
 * line, balloon text and a log line.
 */
namespace ValvoVia.Services;

/// <summary>PC IP 변경 안내 — 메인 창 배너, 트레이 경고 줄, 트레이 알림, 로그 문구.</summary>
public sealed record PcIpChangeNotice(
    PcIpChangeNoticeKind Kind,
    string Screen,
    string? Tray,
    string? Balloon,
    string? Log)
{
    /// <summary>
    /// None has an empty banner and no tray, balloon or log text, and it is the only notice whose
    /// Visible is false.
    /// </summary>
    public static PcIpChangeNotice None { get; } = new(PcIpChangeNoticeKind.None, "", null, null, null);

    public bool Visible => Kind != PcIpChangeNoticeKind.None;
}

/// <summary>주소록 등록 당시의 PC IP와 현재 PC IP를 비교해 보여 줄 안내를 정한다.</summary>
public static class PcIpChangeNotices
{
    public static PcIpChangeNotice Evaluate(
        string? registeredPcIp,
        string currentPcIp,
        bool autoUpdateEnabled,
        IReadOnlyList<AddressBookRegistrationRecord> registrations,
        IReadOnlyList<PendingAddressBookUpdate> pending)
    {
        // The separate registeredPcIp is used only when there are no registration records. For
        // example, records holding A, A and an empty IP with current IP B give the old IPs [A] and
        // the text "A → B". If every record already holds B, the result is None even when
        // registeredPcIp differs.
        var oldIps = registrations.Select(r => r.RegisteredPcIp)
            .Append(registrations.Count == 0 ? registeredPcIp : null)
            .OfType<string>()
            .Where(ip => ip.Length > 0 && ip != currentPcIp)
            .Distinct()
            .ToArray();
        if (oldIps.Length == 0)
        {
            return PcIpChangeNotice.None;
        }

        var change = $"{string.Join(", ", oldIps)} → {currentPcIp}";
        // When auto-update is off, this notice wins whatever the pending updates say.
        if (!autoUpdateEnabled)
        {
            return new PcIpChangeNotice(PcIpChangeNoticeKind.ManualUpdateRequired,
                $"⚠ PC IP가 바뀌었습니다 ({change}). 복합기 주소록의 스캔 주소를 직접 수정하거나 주소록을 다시 등록해주세요.",
                "PC IP 변경 - 복합기 주소록 수정 필요",
                $"PC IP가 바뀌었습니다 ({change}).\n복합기 주소록의 스캔 주소를 수정해야 스캔을 받을 수 있습니다.",
                "[NETWORK] 주소록 자동수정이 꺼져 있어 복합기 주소록을 직접 수정해야 합니다.");
        }

        // Only pending updates aimed at the current IP count. A failed, skipped or unreachable
        // one, one marked for manual review, or one checked and found unverified needs review.
        // Otherwise, including when nothing is pending, the result is AutoUpdateChecking.
        var needsReview = pending.Any(p => p.NewPcIp == currentPcIp
            && (p.Status is PendingAddressBookUpdateStatus.Failed or PendingAddressBookUpdateStatus.Skipped
                    or PendingAddressBookUpdateStatus.NotReachable
                || p.FailureKind == PendingAddressBookFailureKind.ManualReview
                || p is { VerifiedAt: not null, Verified: false }));
        if (needsReview)
        {
            return new PcIpChangeNotice(PcIpChangeNoticeKind.AutoUpdateNeedsReview,
                $"⚠ PC IP가 바뀌었지만 ({change}) 복합기 주소록을 자동으로 수정하지 못했습니다. 로그를 확인해주세요.",
                "PC IP 변경 - 복합기 주소록 확인 필요",
                $"PC IP가 바뀌었지만 ({change}) 복합기 주소록을 자동으로 수정하지 못했습니다.\n프로그램을 열어 확인해주세요.",
                "[NETWORK] 복합기 주소록 자동수정에 확인이 필요한 항목이 있습니다.");
        }

        return new PcIpChangeNotice(PcIpChangeNoticeKind.AutoUpdateChecking,
            $"PC IP가 바뀌었습니다 ({change}). 복합기 주소록의 스캔 주소를 자동으로 확인·수정하는 중입니다.",
            "PC IP 변경 - 주소록 자동수정 확인 중",
            $"PC IP가 바뀌어 ({change}) 복합기 주소록의 스캔 주소를 자동으로 확인·수정합니다.",
            "[NETWORK] 복합기 주소록 자동수정을 확인합니다.");
    }
}
