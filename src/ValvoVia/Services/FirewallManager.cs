/*
 * Adds an inbound TCP allow rule for one port to the Windows firewall through late-bound COM
 * objects, and reports the outcome as a FirewallResult instead of throwing. EnsureInboundTcpRule
 * first checks the platform and administrator rights. It then opens the firewall policy and its
 * rule collection and looks up a rule by a port-specific name, adding one only when that lookup
 * fails. Each COM object it obtains is released in a finally block, innermost first.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ValvoVia.Services;

public static class FirewallManager
{
    private const int NetFwRuleDirectionIn = 1;
    private const int NetFwActionAllow = 1;
    private const int NetFwIpProtocolTcp = 6;
    /// <summary>
    /// All bits below the sign bit are set, so the rule applies to every firewall profile.
    /// </summary>
    private const int NetFwProfileAll = int.MaxValue;

    public static FirewallResult EnsureInboundTcpRule(int port)
    {
        if (!OperatingSystem.IsWindows())
        {
            return FirewallResult.Fail("Windows가 아니므로 방화벽 규칙을 추가하지 않았습니다.");
        }

        if (!IsAdministrator())
        {
            return FirewallResult.Fail("관리자 권한이 아니므로 방화벽 규칙을 자동 추가하지 않았습니다.");
        }

        // The port is part of the name, so each port gets its own rule, and a rerun for the same
        // port finds the existing rule instead of adding a duplicate.
        var ruleName = $"Cyvaza Canon WebDAV {port}";

        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
                             ?? throw new InvalidOperationException("Windows 방화벽(HNetCfg.FwPolicy2)을 사용할 수 없습니다.");

            dynamic policy = Activator.CreateInstance(policyType)!;
            try
            {
                dynamic rules = policy.Rules;
                try
                {
                    if (RuleExists(rules, ruleName))
                    {
                        return FirewallResult.Ok("방화벽 규칙이 이미 있습니다.");
                    }

                    AddInboundTcpRule(rules, ruleName, port);
                    return FirewallResult.Ok("방화벽 규칙 확인/추가 완료");
                }
                finally
                {
                    Release(rules);
                }
            }
            finally
            {
                Release(policy);
            }
        }
        catch (Exception ex)
        {
            // Errors raised inside late-bound COM calls can arrive wrapped in a
            // TargetInvocationException, so the inner message is used when there is one.
            var message = ex is TargetInvocationException { InnerException: not null } target
                ? target.InnerException.Message
                : ex.Message;

            return FirewallResult.Fail(string.IsNullOrWhiteSpace(message)
                ? "방화벽 규칙 추가에 실패했습니다."
                : $"방화벽 규칙 추가 실패: {message.Trim()}");
        }
    }

    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static bool RuleExists(dynamic rules, string name)
    {
        try
        {
            // Item throws when no rule has this name, and any exception here, not only a missing
            // name, counts as absence.
            dynamic existing = rules.Item(name);
            Release(existing);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void AddInboundTcpRule(dynamic rules, string name, int port)
    {
        var ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule")
                       ?? throw new InvalidOperationException("Windows 방화벽 규칙(HNetCfg.FWRule)을 만들 수 없습니다.");

        dynamic rule = Activator.CreateInstance(ruleType)!;
        try
        {
            rule.Name = name;
            rule.Direction = NetFwRuleDirectionIn;
            rule.Action = NetFwActionAllow;
            rule.Protocol = NetFwIpProtocolTcp;
            // The port is formatted with the invariant culture, so 8080 becomes "8080".
            rule.LocalPorts = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            rule.Profiles = NetFwProfileAll;
            rule.Enabled = true;
            rules.Add(rule);
        }
        finally
        {
            Release(rule);
        }
    }

    private static void Release(object? comObject)
    {
        if (comObject != null && Marshal.IsComObject(comObject))
        {
            // This drops every runtime reference at once, so the object must not be used after
            // this call.
            Marshal.FinalReleaseComObject(comObject);
        }
    }
}
