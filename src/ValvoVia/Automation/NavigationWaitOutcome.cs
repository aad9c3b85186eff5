/*
 * Result of waiting for a page target: found, navigation failed, or timed out.
 */
namespace ValvoVia.Automation;

public enum NavigationWaitOutcome
{
    Found,
    NavigationFailed,
    Timeout,
}
