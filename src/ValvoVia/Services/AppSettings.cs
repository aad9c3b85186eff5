using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ValvoVia.Services;

/// <summary>
/// 복합기 주소록에 등록한 한 건 — 슬롯·이름·등록 당시 PC IP·등록 URL 기록.
/// </summary>
public sealed record AddressBookRegistrationRecord(
    string CopierIp,
    string CopierModel,
    string RemoteUiProfile,
    string Slot,
    string Name,
    string RegisteredPcIp,
    string RegisteredUrl,
    DateTimeOffset LastSuccessAt);

public sealed class AppSettings
{
    public int Version { get; set; } = 1;
    public bool ServerConfigured { get; set; }

    public string Folder { get; set; } = ScanSettings.DefaultFolder;

    public bool UseHttps { get; set; } = true;

    /// <summary>
    /// The default port goes with UseHttps being true, so change the two defaults together.
    /// </summary>
    public int Port { get; set; } = ScanSettings.HttpsPort;

    public string User { get; set; } = ScanSettings.DefaultUser;

    public string? ProtectedPassword { get; set; }

    public string? PcIp { get; set; }

    public bool CreateDesktopShortcut { get; set; } = true;

    public bool AutoStart { get; set; } = true;

    public string? AdapterId { get; set; }

    public string? RegisteredPcIp { get; set; }

    public bool TrayNoticeShown { get; set; }

    /// <summary>
    /// 기본 ON. PC IP 가 바뀌었을 때 자동으로 주소록 갱신을 건다.
    /// </summary>
    public bool EnableAutomaticAddressBookIpUpdate { get; set; } = true;

    public List<AddressBookRegistrationRecord> AddressBookRegistrations { get; set; } = new();

    public List<PendingAddressBookUpdate> PendingAddressBookUpdates { get; set; } = new();

    /// <summary>
    /// 같은 copier_ip + name 의 기존 등록을 갈아치우거나 새로 추가한다.
    /// </summary>
    public void UpsertRegistration(AddressBookRegistrationRecord record)
    {
        // RemoveAll before Add keeps at most one record per CopierIp and Name pair. The match is
        // ordinal and case-sensitive, and the replacing record always moves to the end of the
        // list.
        AddressBookRegistrations.RemoveAll(r => r.CopierIp == record.CopierIp && r.Name == record.Name);
        AddressBookRegistrations.Add(record);
    }

    /// <summary>
    /// 같은 copier_ip + name 의 기존 등록을 찾는다.
    /// </summary>
    public AddressBookRegistrationRecord? FindRegistration(string copierIp, string name)
    {
        // The list has a public setter, so it can hold duplicates that did not come through
        // UpsertRegistration. Only the first match is returned.
        return AddressBookRegistrations.FirstOrDefault(r =>
            r.CopierIp == copierIp
            && r.Name == name);
    }
}
