/*
 * Runs as a Windows service that repeats one pass until stopped, waiting between passes for as
 * long as each pass asks. A pass loads the saved rules, checks in with the server when a device is
 * saved there, and saves any fresh rules. It then writes the resolver's name files and restarts
 * the resolver if it doesn't answer, or else points DNS at it. Last, it builds a firewall plan and
 * applies it. The pass records what it put in force in _report, and the next check-in sends that
 * report.
 */
using System.ServiceProcess;
using System.Text.Json;
using HomeworkGate.Core;
using Microsoft.Extensions.Logging;

namespace HomeworkGate;

/// <summary>
/// The Windows service that follows tonight's lock: it checks in with what it has in force, saves the
/// rules it gets back (so the gate holds across restarts and without the server), writes the resolver's
/// name files, points the DNS here, and applies the firewall plan for apps.
/// </summary>
internal sealed class LockService : ServiceBase
{
    private readonly Places _places;
    /// <summary>
    /// A timeout surfaces as TaskCanceledException, which PassAsync treats as not reaching the
    /// server.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    /// <summary>
    /// Built at the end of each pass and sent with the following check-in, so the server always
    /// sees the previous pass's state.
    /// </summary>
    private LockReport? _report;

    public LockService(Places places)
    {
        _places = places;
        ServiceName = Installer.LockServiceName;
    }

    protected override void OnStart(string[] args) => _loop = Task.Run(RunAsync);

    protected override void OnStop()
    {
        _stop.Cancel();
        // Waits at most 10 seconds for the loop to notice the cancellation; an exception from the
        // loop is swallowed here.
        try { _loop?.Wait(TimeSpan.FromSeconds(10)); } catch (AggregateException) { }
    }

    private async Task RunAsync()
    {
        _places.Log("lock: started");
        while (!_stop.IsCancellationRequested)
        {
            TimeSpan wait;
            try { wait = await PassAsync(DateTimeOffset.UtcNow); }
            catch (Exception e)
            {
                _places.Log("lock: a pass failed: " + e.Message, LogLevel.Error);
                // A pass that throws is retried after a fixed minute.
                wait = TimeSpan.FromSeconds(60);
            }
            // Cancelling _stop ends the wait at once, and the loop exits.
            try { await Task.Delay(wait, _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
        _places.Log("lock: stopped");
    }

    /// <summary>One pass: check in, then put the rules in force. Returns how long until the next one.</summary>
    internal async Task<TimeSpan> PassAsync(DateTimeOffset now)
    {
        var rules = LockRules.Load(LocalFilter.RulesFile);
        // Only the first pass builds this "starting" report from the saved rules; later passes
        // overwrite it at the end of the pass.
        _report ??= new LockReport("starting", "", rules?.Locked, rules?.Version ?? "");
        if (Device.Load(new Places(LocalFilter.Dir)) is not { } device)
            _places.Log("lock: no device here, running on the saved rules", LogLevel.Warning);
        else
        {
            try
            {
                rules = await new Api(_http, device.Server).CheckInAsync(device.Token, _report, Updater.Me);
                rules.Save(LocalFilter.RulesFile);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                _places.Log("lock: couldn't check in, running on the saved rules: " + e.Message, LogLevel.Warning);
            }
        }
        // With neither saved nor fresh rules, nothing is written or enforced, and the pass tries
        // again in a minute.
        if (rules is null) return TimeSpan.FromSeconds(60);

        LocalFilter.Write(rules);
        string dns;
        if (!await LocalFilter.AnswersAsync())
        {
            LocalFilter.Restart();
            dns = "restarted";
        }
        else
        {
            LocalFilter.PointDnsHere();
            dns = "here";
        }
        var plan = AppLock.Plan(rules, now, WindowsFolders.Current(), [Installer.InstalledExe, LocalFilter.Program, Installer.PrinterProgram],
            File.Exists, d => Directory.Exists(d) ? Directory.GetDirectories(d) : []);
        if (Firewall.Apply(plan)) _places.Log($"lock: firewall {(plan.BlockOutbound ? $"blocks all but {plan.Allow.Count} programs" : "free")}");
        _report = new LockReport(dns, rules.Locked ? "locked: " + rules.Why : "free", rules.Locked, rules.Version,
            plan.BlockOutbound ? $"{plan.Allow.Count} programs allowed" : "");

        // The rules' check-again interval, never under 5 seconds. If something the rules allow
        // ends sooner, the pass wakes just after it ends: with a 60-second interval and an
        // allowance ending in 30 seconds, next is 31 seconds.
        var next = TimeSpan.FromSeconds(Math.Max(5, rules.CheckAgainSeconds));
        if (ResolverConfig.NextExpiry(rules, now) is { } ends && ends - now < next) next = ends - now + TimeSpan.FromSeconds(1);
        return next;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _http.Dispose(); _stop.Dispose(); }
        base.Dispose(disposing);
    }
}
