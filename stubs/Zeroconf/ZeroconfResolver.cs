// Stand-in for the Zeroconf package, which is not served here (nor is a Makaretu.Dns.Multicast that
// builds for net48). It has only what PlugFinder calls: ResolveAsync and the host shape it reads.
// It sends a real mDNS question (PTR for the service) and reads the PTR, SRV and A answers.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Zeroconf;

/// <summary>
/// Services here carry only a port, while the real IService also holds the TXT properties; this
/// stub reads no TXT records. A host gets an address only from an IPv4 A answer whose name matches
/// an SRV target.
/// </summary>
public interface IService { int Port { get; } }

public interface IZeroconfHost
{
    string? Id { get; }
    string? DisplayName { get; }
    string? IPAddress { get; }
    IReadOnlyDictionary<string, IService> Services { get; }
}

internal sealed class Service(int port) : IService { public int Port { get; } = port; }

internal sealed class Host : IZeroconfHost
{
    public string? Id { get; set; }
    public string? DisplayName { get; set; }
    public string? IPAddress { get; set; }
    public Dictionary<string, IService> Found { get; } = new();
    public IReadOnlyDictionary<string, IService> Services => Found;
}

public static class ZeroconfResolver
{
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime = default, int retries = 2,
        int retryDelayMilliseconds = 2000, CancellationToken cancellationToken = default)
    {
        var hosts = new Dictionary<string, Host>(StringComparer.OrdinalIgnoreCase);
        var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // SRV target → instance
        var addresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var udp = new UdpClient(new IPEndPoint(System.Net.IPAddress.Any, 0));
        var query = Question(protocol.TrimEnd('.'));
        for (var tries = 0; ; tries++)
        {
            try { await udp.SendAsync(query, query.Length, new IPEndPoint(System.Net.IPAddress.Parse("224.0.0.251"), 5353)); break; }
            catch (SocketException) when (tries < retries) { await Task.Delay(retryDelayMilliseconds, cancellationToken); }
        }
        var until = DateTime.UtcNow + (scanTime == default ? TimeSpan.FromSeconds(2) : scanTime);
        Task<UdpReceiveResult>? receive = null;
        while (DateTime.UtcNow < until && !cancellationToken.IsCancellationRequested)
        {
            receive = udp.ReceiveAsync();
            if (await Task.WhenAny(receive, Task.Delay(until - DateTime.UtcNow, cancellationToken)) != receive) break;
            var answer = await receive;
            receive = null;
            foreach (var (name, type, data, start, message) in Records(answer.Buffer))
            {
                var at = start;
                if (type == 12 && string.Equals(name, protocol.TrimEnd('.'), StringComparison.OrdinalIgnoreCase))
                {
                    var instance = Name(message, ref at);
                    if (!hosts.ContainsKey(instance)) hosts[instance] = new Host { DisplayName = instance.Split('.')[0] };
                }
                else if (type == 33)
                {
                    var port = (data[4] << 8) | data[5];
                    at += 6;
                    targets[Name(message, ref at)] = name;
                    if (!hosts.TryGetValue(name, out var host)) hosts[name] = host = new Host { DisplayName = name.Split('.')[0] };
                    host.Found[protocol] = new Service(port);
                }
                else if (type == 1 && data.Length == 4) addresses[name] = new IPAddress(data).ToString();
            }
        }
        _ = receive?.ContinueWith(r => r.Exception, TaskScheduler.Default); // the socket closes under it
        foreach (var target in targets)
            if (addresses.TryGetValue(target.Key, out var ip)) hosts[target.Value].IPAddress = hosts[target.Value].Id = ip;
        return hosts.Values.ToList();
    }

    private static byte[] Question(string name)
    {
        var bytes = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            bytes.Add((byte)label.Length);
            bytes.AddRange(Encoding.UTF8.GetBytes(label));
        }
        bytes.AddRange(new byte[] { 0, 0, 12, 0, 1 });
        return bytes.ToArray();
    }

    // Every answer, authority and additional record: its name, type, data, and where the data starts.
    private static IEnumerable<(string Name, int Type, byte[] Data, int At, byte[] Message)> Records(byte[] m)
    {
        var at = 12;
        int Short(int i) => (m[i] << 8) | m[i + 1];
        for (var q = 0; q < Short(4); q++) { Name(m, ref at); at += 4; }
        var count = Short(6) + Short(8) + Short(10);
        for (var r = 0; r < count && at < m.Length; r++)
        {
            var name = Name(m, ref at);
            var type = Short(at);
            var length = Short(at + 8);
            at += 10;
            yield return (name, type, m.Skip(at).Take(length).ToArray(), at, m);
            at += length;
        }
    }

    private static string Name(byte[] m, ref int at)
    {
        var labels = new List<string>();
        var end = -1;
        while (m[at] != 0)
        {
            if ((m[at] & 0xC0) == 0xC0)
            {
                if (end < 0) end = at + 2;
                at = ((m[at] & 0x3F) << 8) | m[at + 1];
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(m, at + 1, m[at]));
            at += m[at] + 1;
        }
        at = end < 0 ? at + 1 : end;
        return string.Join(".", labels);
    }
}
