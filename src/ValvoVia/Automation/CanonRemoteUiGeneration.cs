namespace ValvoVia.Automation;

/// <summary>Which Canon web-UI generation a page belongs to.</summary>
public enum CanonRemoteUiGeneration
{
    /// <summary>
    /// Unknown is value 0, so an unset field of this type reads as Unknown.
    /// </summary>
    Unknown,
    Standard,
    Legacy,
}
