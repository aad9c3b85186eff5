/*
 * An immutable success flag with a message, returned by the firewall operations.
 */
namespace ValvoVia.Services;

public sealed record FirewallResult(bool Success, string Message)
{
    public static FirewallResult Ok(string message) => new(true, message);
    public static FirewallResult Fail(string message) => new(false, message);
}
