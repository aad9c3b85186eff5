/*
 * Immutable result of one address book update run: updated and failed entries, plus status flags.
 */
using System.Collections.Generic;

namespace ValvoVia.Services;

public sealed record AddressBookUpdateRunSummary(
    bool Ran,
    IReadOnlyList<string> Updated,
    IReadOnlyList<string> Failed,
    int AlreadyCurrent,
    bool RetryLater,
    bool IpChanged);
