/*
 * Produces the local resolver's fixed config text and the two name files derived from lock rules.
 * Allowed names are the permanent allow list plus assistant grants still in force, less any
 * blocked name, and blocked names are the cleaned block list. When the rules are locked the
 * blocked file also carries the wildcard entry, and both files start with a header naming the
 * state and rule version. NextExpiry tells the caller when the next grant lapses, which is when
 * the allowed file changes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace HomeworkGate.Core;

/// The config the lock runs locally: the dnscrypt-proxy config and its two name files.
/// Fixed rather than parameterised: one fixed local configuration cannot itself be the
/// thing that unlocks the network.
public static class ResolverConfig
{
    public const string ConfigFile = "dnscrypt-proxy.toml";
    public const string AllowedFile = "allowed-names.txt";
    public const string BlockedFile = "blocked-names.txt";
    public const string BlockAll = "*.*";

    /// <summary>
    /// Line endings are normalised and a final newline added so the text is identical on every
    /// platform; hot reload is on so rewritten name files apply without a restart.
    /// </summary>
    public static string Toml() =>
        """
        # Written by Homework Gate (design/lock.md). Rewritten by setup; the name files by the lock service.
        listen_addresses = ['127.0.0.1:53', '[::1]:53']
        server_names = ['cloudflare', 'google']
        ipv6_servers = false
        require_nolog = true
        require_nofilter = true
        bootstrap_resolvers = ['1.1.1.1:53', '8.8.8.8:53']
        ignore_system_dns = true
        netprobe_address = '1.1.1.1:53'
        netprobe_timeout = 30
        block_unqualified = true
        block_undelegated = true
        blocked_query_response = 'refused'
        enable_hot_reload = true
        cache = true
        cache_min_ttl = 60
        cache_max_ttl = 300
        cache_neg_min_ttl = 10
        cache_neg_max_ttl = 60
        log_level = 2
        log_file = 'dnscrypt-proxy.log'
        log_files_max_size = 5
        log_files_max_backups = 1

        [blocked_names]
        blocked_names_file = 'blocked-names.txt'

        [allowed_names]
        allowed_names_file = 'allowed-names.txt'

        [sources.public-resolvers]
        urls = ['https://raw.githubusercontent.com/DNSCrypt/dnscrypt-resolvers/master/v3/public-resolvers.md', 'https://download.dnscrypt.info/resolvers-list/v3/public-resolvers.md']
        cache_file = 'public-resolvers.md'
        minisign_key = 'RWQf6LRCGA9i53mlYecO4IzT51TGPpvWucNSCh1CBM0QTaLn73Y7GFO3'
        refresh_delay = 73
        """.ReplaceLineEndings("\n") + "\n";

    public static IReadOnlyList<string> Allowed(LockRules rules, DateTimeOffset now)
    {
        var blocked = Blocked(rules).ToHashSet();
        // Both lists pass through Clean first, so a block wins even if the two were written
        // differently: allowing Example.com. and blocking example.com leaves nothing allowed.
        return Clean(rules.Allow.Concat(rules.AssistantAllow.Where(a => a.Until > now).Select(a => a.Domain))).Where(d => !blocked.Contains(d)).ToList();
    }

    public static IReadOnlyList<string> Blocked(LockRules rules) => Clean(rules.Block);

    public static (string Allowed, string Blocked) Files(LockRules rules, DateTimeOffset now)
    {
        var allow = new StringBuilder($"# Homework Gate: {(rules.Locked ? "locked" : "free")}, rules {rules.Version}\n");
        foreach (var d in Allowed(rules, now)) allow.Append(d).Append('\n');
        var block = new StringBuilder($"# Homework Gate: {(rules.Locked ? "locked" : "free")}, rules {rules.Version}\n");
        // Only the locked state adds the wildcard; when free, the named blocks still apply.
        if (rules.Locked) block.Append(BlockAll).Append('\n');
        foreach (var d in Blocked(rules)) block.Append(d).Append('\n');
        return (allow.ToString(), block.ToString());
    }

    /// <summary>
    /// Min over nullable values gives null when no grant is still in the future.
    /// </summary>
    public static DateTimeOffset? NextExpiry(LockRules rules, DateTimeOffset now) =>
        rules.AssistantAllow.Where(a => a.Until > now).Min(a => (DateTimeOffset?)a.Until);

    /// One line per name, as it goes in the file: trimmed, lower-case, in its ASCII form,
    /// each once. Names that don't convert, or don't parse, are dropped here so the file
    /// the user sees is the file that is in force.
    public static IReadOnlyList<string> Clean(IEnumerable<string> domains)
    {
        var ascii = new IdnMapping();
        var seen = new HashSet<string>();
        var kept = new List<string>();
        foreach (var raw in domains)
        {
            // Null becomes empty and a trailing dot is dropped, so Example.COM. and example.com
            // end up as one entry.
            var d = (raw ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            // Empty or invalid names make GetAscii throw ArgumentException and are skipped.
            try { d = ascii.GetAscii(d); }
            catch (ArgumentException) { continue; }
            // The pattern needs two or more labels of 1 to 63 letters, digits or hyphens, none
            // starting or ending with a hyphen, so single-label names and the wildcard never
            // survive here; the first spelling of a duplicate keeps its place.
            if (d.Length <= 253 && Domain().IsMatch(d) && seen.Add(d)) kept.Add(d);
        }
        return kept;
    }

    private static Regex Domain() => new(@"^(?!-)[a-z0-9-]{1,63}(?<!-)(\.(?!-)[a-z0-9-]{1,63}(?<!-))+$");
}
