using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ValvoVia.Services;

/// <summary>
/// PC IP 가 바뀌었을 때 갱신할 주소록 등록을 정한다.
///
/// 설정장치 목록(registrations)의 등록마다 기억한 PC IP(RegisteredPcIp)가 현재 PC IP 와 같으면
/// 그 등록의 남은 갱신 저장을 해소하고, 다르면 새 PC IP 로 바꾼 등록 URL 로 갱신 저장을 만든다.
/// 같은 IP 변경으로 이미 실패한 저장은 새로 만들지 않고 NeedsReview 로 남긴다.
/// 복합기가 현재 PC 서브넷에 없으면 Skipped 로 세운다.
/// </summary>
public static class AddressBookIpChangePlanner
{
    public const string DifferentNetworkReason = "다른 네트워크 - 복합기가 현재 PC 네트워크(서브넷)에 없음";
    public const string UnknownSubnetReason = "현재 네트워크 서브넷을 확인할 수 없음";

    public static AddressBookIpChangePlan Plan(
        IReadOnlyList<AddressBookRegistrationRecord> records,
        IReadOnlyList<PendingAddressBookUpdate> existing,
        ScanNetworkInfo current,
        DateTimeOffset now)
    {
        // Works on a copy so the caller's list is left untouched. This copy is returned as
        // Updates, holding kept, reused and new entries.
        var merged = existing.ToList();
        var changed = new List<PendingAddressBookUpdate>();
        var skipped = new List<PendingAddressBookUpdate>();
        var needsReview = new List<PendingAddressBookUpdate>();
        var affectedPcs = new List<string>();
        var added = 0;
        var resolved = 0;
        var targets = 0;

        foreach (var record in records)
        {
            // A record that already points at the current IP is not counted in ChangedRecords. Its
            // Pending, Skipped and Failed entries are dropped and counted in Removed.
            if (record.RegisteredPcIp == current.Ip)
            {
                // 돌아온 PC IP: 이 복합기·슬롯·주소록 이름의 남은 갱신 저장(대기·건너뜀·실패 등)을 해소한다.
                resolved += merged.RemoveAll(u =>
                    u.CopierIp == record.CopierIp
                    && u.Slot == record.Slot
                    && u.AddressBookName == record.Name
                    && IsActionable(u));
                continue;
            }

            targets++;
            // Keeps each old IP once, in first-seen order.
            if (!affectedPcs.Contains(record.RegisteredPcIp))
            {
                affectedPcs.Add(record.RegisteredPcIp);
            }

            bool SameRecord(PendingAddressBookUpdate u) =>
                u.CopierIp == record.CopierIp
                && u.Slot == record.Slot
                && u.AddressBookName == record.Name;

            // 같은 IP 변경(예전 IP → 현재 IP)으로 이미 실패한 저장은 새로 만들지 않고 검토 대상으로 남긴다.
            var failedSameIp = merged.FirstOrDefault(u =>
                SameRecord(u)
                && u.Status == PendingAddressBookUpdateStatus.Failed
                && u.OldPcIp == record.RegisteredPcIp
                && u.NewPcIp == current.Ip);

            // The failed entry stays in Updates unchanged and goes into neither Pending nor Held.
            if (failedSameIp is not null)
            {
                needsReview.Add(failedSameIp);
                continue;
            }

            // An unusable URL becomes "" so the length test below can catch it. The subnet test
            // runs first, so an off-network copier gets a network reason even when its URL is also
            // unusable.
            var newUrl = ReplaceHost(record.RegisteredUrl, current.Ip) ?? "";
            PendingAddressBookUpdateStatus status;
            string? reason = null;
            if (!current.IsSameSubnet(record.CopierIp))
            {
                // 서브넷 길이를 알 수 있을 때만 다른 네트워크로 보고, 아니면 서브넷을 알 수 없다고 남긴다.
                var knownMask = current.PrefixLength is > 0 and <= 32;
                reason = knownMask ? DifferentNetworkReason : UnknownSubnetReason;
                status = PendingAddressBookUpdateStatus.Skipped;
            }
            else if (newUrl.Length > 0)
            {
                status = PendingAddressBookUpdateStatus.Pending;
            }
            else
            {
                status = PendingAddressBookUpdateStatus.Skipped;
                reason = "등록 URL을 해석할 수 없음";
            }

            // 같은 IP 변경·같은 상태의 열린 저장이 이미 있으면 그대로 다시 쓰고,
            // 없으면 이 등록의 예전 저장을 지우고 새로 추가한다.
            var pending = merged.FirstOrDefault(u =>
                SameRecord(u)
                && IsOpen(u)
                && u.OldPcIp == record.RegisteredPcIp
                && u.NewPcIp == current.Ip
                && u.Status == status);

            if (pending is null)
            {
                // This also removes Failed entries left by other IP changes for the same record.
                resolved += merged.RemoveAll(u => SameRecord(u) && IsActionable(u));
                pending = new PendingAddressBookUpdate(record.CopierIp, record.CopierModel, record.RemoteUiProfile, record.Slot, record.Name,
                    record.RegisteredPcIp, current.Ip, record.RegisteredUrl, newUrl, now, status, reason);
                merged.Add(pending);
                added++;
            }

            if (status == PendingAddressBookUpdateStatus.Pending)
            {
                changed.Add(pending);
            }
            else
            {
                skipped.Add(pending);
            }
        }

        return new AddressBookIpChangePlan(changed, skipped, affectedPcs, added, resolved, targets, merged)
        {
            NeedsReview = needsReview
        };
    }

    static bool IsOpen(PendingAddressBookUpdate u) =>
        u.Status is PendingAddressBookUpdateStatus.Pending
            or PendingAddressBookUpdateStatus.Skipped;

    /// <summary>
    /// Statuses other than these three are never removed by the planner.
    /// </summary>
    static bool IsActionable(PendingAddressBookUpdate u) =>
        IsOpen(u) || u.Status == PendingAddressBookUpdateStatus.Failed;

    /// <summary>
    /// URL 의 IPv4 host 만 새 IP 로 바꾼다(포트·경로·https·import 인코딩 보존).
    /// newIp 가 IPv4 가 아니거나, URL 이 절대 URL 이 아니거나, host 가 IPv4 가 아니거나,
    /// userinfo 가 있으면 null.
    /// </summary>
    public static string? ReplaceHost(string url, string newIp)
    {
        // 새 PC IP 는 등록 URL 의 host 로 쓰이므로 IPv4 리터럴만 허용한다 — IPv6 는
        // URL 로 감쌀 때 대괄호가 필요해 host 치환으로 문법이 깨진다.
        if (!IPAddress.TryParse(newIp, out var parsedNewIp) || parsedNewIp.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }

        var trimmed = url.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed)
            || parsed.HostNameType != UriHostNameType.IPv4
            || parsed.UserInfo.Length > 0)
        {
            return null;
        }

        // 원본 문자열에서 scheme://host 다음에 오는 첫 글자가 URL 구조 접두(/, :, ?, #) 이거나
        // 비어 있으면 host 문자열만 새로 붙인다(포트·경로·import 인코딩 보존).
        // Uri.ToString() 은 import 의 의도적인 '%20' 등을 디코드할 수 있어 기본 경로로 쓰지 않는다.
        var prefix = parsed.Scheme + "://";
        // The host must appear verbatim right after the scheme. Otherwise the rebuild below is
        // used.
        if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && trimmed.Length >= prefix.Length + parsed.Host.Length
            && string.Compare(trimmed, prefix.Length, parsed.Host, 0, parsed.Host.Length, StringComparison.OrdinalIgnoreCase) == 0)
        {
            var rest = trimmed[(prefix.Length + parsed.Host.Length)..];
            if (rest.Length == 0 || rest[0] is '/' or ':' or '?' or '#')
            {
                return trimmed[..prefix.Length] + newIp + rest;
            }
        }

        // 원본 문자열에서 host 를 그대로 찾지 못한 URL 은 Uri 의 정규화 형태로 만든다.
        // host-only URL 은 UriBuilder 가 Path="/" 를 넣으므로 원래 끝에 '/' 가 없었으면
        // 끼어든 trailing slash 를 되돌린다.
        var rebuilt = new UriBuilder(parsed) { Host = newIp };
        // HttpRequestUrl leaves out the fragment and a default port, so this path drops both.
        var result = rebuilt.Uri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped);
        if (parsed.AbsolutePath == "/" && !trimmed.EndsWith('/'))
        {
            return result.TrimEnd('/');
        }

        return result;
    }
}

/// <summary>
/// <see cref="AddressBookIpChangePlanner.Plan"/>의 결과.
/// </summary>
/// <param name="Pending">새 PC IP로 자동수정할 후보.</param>
/// <param name="Held">다른 네트워크·URL 해석 불가로 보류한 후보.</param>
/// <param name="OldPcIps">등록 당시의 (바뀌기 전) PC IP.</param>
/// <param name="Added">새로 추가한 갱신 저장 수.</param>
/// <param name="Removed">해소해 지운 갱신 저장 수.</param>
/// <param name="ChangedRecords">PC IP가 달라진 등록 수.</param>
/// <param name="Updates">저장할 전체 갱신 목록.</param>
public sealed record AddressBookIpChangePlan(
    IReadOnlyList<PendingAddressBookUpdate> Pending,
    IReadOnlyList<PendingAddressBookUpdate> Held,
    IReadOnlyList<string> OldPcIps,
    int Added,
    int Removed,
    int ChangedRecords,
    List<PendingAddressBookUpdate> Updates)
{
    /// <summary>같은 IP 변경으로 이미 실패해 사용자 확인이 필요한 저장.</summary>
    public IReadOnlyList<PendingAddressBookUpdate> NeedsReview { get; init; } = [];
}
