/*
 * Declares two immutable records for address-book scan results and editor reads.
 */
using ValvoVia.Models;

namespace ValvoVia.Services;

/// <summary>
/// Problem defaults to null when omitted.
/// </summary>
internal sealed record SameNameScan(IReadOnlyList<AddressBookSlotInfo> NameMatches, IReadOnlyList<AddressBookSlotInfo> OneTouchOnly, string? Problem = null);

/// <summary>
/// Only Kind and Detail are required; Name, Host and Protocol default to null.
/// </summary>
internal sealed record EditorRead(RecipientKind Kind, string Detail, string? Name = null, string? Host = null, string? Protocol = null);
