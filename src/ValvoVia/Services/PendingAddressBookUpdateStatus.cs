/*
 * Status enums for a pending address-book update. The two with JsonStringEnumConverter serialize
 * as member names rather than numbers, so renaming a member changes the stored JSON.
 */
using System.Text.Json.Serialization;

namespace ValvoVia.Services;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PendingAddressBookUpdateStatus
{
    Pending,
    Skipped,
    NotReachable,
    Updated,
    Failed,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PendingAddressBookFailureKind
{
    Retryable,
    ManualReview,
}

public enum PcIpChangeNoticeKind
{
    None,
    AutoUpdateChecking,
    AutoUpdateNeedsReview,
    ManualUpdateRequired,
}
