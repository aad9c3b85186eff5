/*
 * Two enums: a per-entry verification verdict, and the kind of URL match found among address-book
 * entries.
 */
namespace ValvoVia.Services;

public enum AddressBookEntryCheck
{
    Verified,
    AlreadyCurrent,
    SlotNameMismatch,
    DuplicateName,
    NameAtOtherSlot,
    NotFound,
    UrlMismatch,
    Unreadable,
}

public enum AddressBookMatchKind
{
    NoMatch,
    ExactUrl,
    DifferentUrl,
    Multiple,
    Unreadable,
}
