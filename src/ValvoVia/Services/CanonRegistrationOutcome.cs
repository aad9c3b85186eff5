namespace ValvoVia.Services;

/// <summary>
/// Members take integer values in declaration order, so inserting one shifts those after it.
/// </summary>
public enum CanonRegistrationOutcome
{
    /// <summary>No existing one-touch slot; a new one was created.</summary>
    Registered,
    /// <summary>A slot named as this PC already pointed here — nothing rewritten.</summary>
    AlreadyRegistered,
    /// <summary>The PC-name slot has not been touched. Set it manually.</summary>
    NeedsReview,
    /// <summary>Several one-touch slots already carry this PC name.</summary>
    DuplicateNames,
    Updated,
    Replaced,
}
