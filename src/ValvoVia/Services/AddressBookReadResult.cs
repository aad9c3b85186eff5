/*
 * Result of one address-book read: the entry rows and the detected Remote UI profile name.
 */
namespace ValvoVia.Services;

public sealed record AddressBookReadResult(
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string Profile);
