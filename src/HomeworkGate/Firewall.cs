using System.Text;
using HomeworkGate.Core;

namespace HomeworkGate;

/// <summary>
/// The app side of the lock in Windows Firewall: outbound blocked, with a rule for each program let out
/// and one that keeps each browser off the public encrypted DNS resolvers. All of it through PowerShell.
/// </summary>
internal static class Firewall
{
    private const string Group = "Homework Gate";

    /// <summary>The plan in force, by its fingerprint; the same plan isn't applied twice.</summary>
    private static string? _applied;

    /// <summary>Applies the plan; false when it is the one already in force.</summary>
    public static bool Apply(FirewallPlan plan)
    {
        // The first Apply always runs, because _applied starts null and no fingerprint matches it.
        // After that, an unchanged plan makes no PowerShell call at all.
        if (plan.Fingerprint == _applied) return false;
        if (!plan.BlockOutbound)
        {
            Free();
            return true;
        }
        // The whole group is cleared before it is rebuilt, so rules from the previous plan can't
        // outlive it. A missing group is not an error.
        var script = new StringBuilder($"Remove-NetFirewallRule -Group '{Group}' -ErrorAction SilentlyContinue\n");
        foreach (var program in plan.Allow)
        {
            // A program outside the admin folders is let out only when it is signed by who makes it.
            if (program.Publishers.Count > 0 && !(Signature.Publisher(program.Path) is { } signer && program.Publishers.Any(signer.Contains)))
                continue;
            script.Append($"New-NetFirewallRule -Group '{Group}' -DisplayName '{Quote("Homework Gate: " + program.Why)}' -Direction Outbound -Action Allow -Program '{Quote(program.Path)}' | Out-Null\n");
        }
        foreach (var doh in plan.DohBlocks)
            script.Append($"New-NetFirewallRule -Group '{Group}' -DisplayName '{Quote(doh.RuleName)}' -Direction Outbound -Action Block -Program '{Quote(doh.Program)}' -RemoteAddress {string.Join(",", doh.Addresses)} | Out-Null\n");
        // The default block comes last in the script, after every allow and DoH rule it depends on
        // is in place.
        script.Append("Set-NetFirewallProfile -All -DefaultOutboundAction Block\n");
        Installer.PowerShell(script.ToString());
        // This is recorded only after PowerShell returns. A failing script throws there, so
        // _applied keeps its old value and the next Apply tries again.
        _applied = plan.Fingerprint;
        return true;
    }

    /// <summary>Every rule of ours gone, and outbound allowed again.</summary>
    public static void Free()
    {
        Installer.PowerShell($"""
            Remove-NetFirewallRule -Group '{Group}' -ErrorAction SilentlyContinue
            Set-NetFirewallProfile -All -DefaultOutboundAction Allow
            """, check: false);
        _applied = "free";
    }

    /// <summary>
    /// A single-quoted PowerShell string escapes a quote by doubling it: it's becomes it''s.
    /// </summary>
    private static string Quote(string text) => text.Replace("'", "''");
}
