/*
 * Drives a plug through setup as a chain of reported steps, each wrapped by Step so progress sees
 * Working, then Done or Failed, and errors surface as PlugFailure. When the found plug still has
 * its own network, the laptop joins it, hands the plug the laptop's current Wi-Fi and password,
 * then returns; otherwise the plug's known host is used directly. It then polls until the plug
 * answers, registers it through the api with the token, and installs the returned script. Every
 * wait for something to settle goes through Settles and the injectable wait.
 */
namespace HomeworkGate.Core;

/// <summary>
/// Sets up a plug: puts it on the household's Wi-Fi, adds it to the household,
/// and gives it the script.
/// </summary>
public sealed class PlugSetup(ShellyClient shelly, IWifiControl wifi, Api api, string token, Func<TimeSpan, Task>? wait = null)
{
    /// <summary>
    /// Defaults to a real Task.Delay; a caller can pass a wait that returns at once, so Settles
    /// runs its checks without the pauses.
    /// </summary>
    private readonly Func<TimeSpan, Task> _wait = wait ?? (t => Task.Delay(t));
    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(2);
    /// <summary>
    /// With Pause at 2 seconds, one Settles call waits at most 14 times, about 28 seconds plus the
    /// checks themselves.
    /// </summary>
    public const int Tries = 15;

    /// <summary>Runs the setup, reporting each step as it goes.</summary>
    public async Task<PlugAdded?> RunAsync(PlugPlan plan, Action<PlugStep, PlugStepState, string> progress)
    {
        string host;
        var ssid = plan.Found.OwnNetwork;
        if (ssid is not null)
        {
            // The plug is still on its own network, so the laptop joins it, gives
            // the plug this Wi-Fi there, and comes back.
            var home = await wifi.CurrentNetworkAsync();
            // The current network is both what the plug is given and where the laptop must return,
            // so without one nothing can proceed.
            if (home is null)
            {
                progress.Invoke(PlugStep.Join, PlugStepState.Failed, "");
                throw new PlugFailure(PlugStep.Join, "This laptop isn’t on Wi-Fi, so it can’t give the plug yours.",
                    "Join your Wi-Fi, then try again.");
            }

            // Set inside the Wifi step's lambda; if the plug reports no address it stays null and
            // host falls back to the plug's .local name.
            string? ip = null;
            try
            {
                await Step(PlugStep.Join, progress, "Its light stops blinking",
                    () => JoinOwnNetworkAsync(ssid));

                await Step(PlugStep.Wifi, progress, $"It’s on {home}",
                    async () => ip = await JoinWifiAsync(home, plan.WifiPassword));
            }
            catch
            {
                // Whatever stopped it, the laptop goes back to its own Wi-Fi.
                try { await wifi.LeaveAsync(home); } catch { }
                // The rethrown error is whatever Step passed on, already reported as Failed for
                // its step.
                throw;
            }

            await Step(PlugStep.Back, progress, $"On {home} again",
                () => LeaveOwnNetworkAsync(home));

            // The address it reported on the Wi-Fi, or else its name there.
            host = ip ?? PlugFinder.HostFor(plan.Found.Id);
        }
        else
        {
            host = plan.Found.Host;
        }

        ShellyInfo? info = null;
        await Step(PlugStep.Find, progress, "It answers",
            async () => info = await WaitForAddressAsync(host));

        // WaitForAddressAsync either returns info or throws, so info is set here. A plug with
        // authentication on is stopped before it is added to the household, and the failure is
        // reported under Script because the script is what it would refuse.
        if (info!.AuthEnabled) { progress.Invoke(PlugStep.Script, PlugStepState.Failed, ""); throw Locked(); }

        PlugAdded? added = null;
        await Step(PlugStep.Add, progress, "In the household",
            async () =>
            {
                try
                {
                    // The filter on the general catch lets a PlugFailure through unchanged, while
                    // any other error becomes an Add failure.
                    added = await api.AddPlugAsync(token, plan.Name, plan.What, info!.Id, info.Model);
                }
                catch (PrintRefused r) when (r.Unlinked)
                {
                    throw new PlugFailure(PlugStep.Add, "This laptop isn’t linked to Homework Gate any more.", "Set up Homework Gate again from the tray, then add the plug.");
                }
                catch (Exception e) when (e is not PlugFailure)
                {
                    throw new PlugFailure(PlugStep.Add, $"Homework Gate didn’t answer: {e.Message}", "Check the internet connection, then try again.");
                }
            });

        await Step(PlugStep.Script, progress, "It follows the gate from now on",
            async () =>
            {
                // added is set, because the Add step either finished or threw before this step
                // ran.
                try { await shelly.InstallAsync(host, added!.Script); }
                catch (ShellyException e) when (e.Locked) { throw Locked(); }
                catch (Exception e) when (e is not PlugFailure) { throw new PlugFailure(PlugStep.Script, $"The plug refused the script: {e.Message}", "Try again. If it keeps happening, plug it in again."); }

                if (plan.Found.IsNew)
                {
                    // Closing the plug's own network is best effort: Try swallows any error, so a
                    // plug that keeps its network still counts as set up.
                    await Try(async () => { await shelly.CloseOwnNetworkAsync(host); return true; });
                }
            });

        return added;
    }

    private static PlugFailure Locked() => new(PlugStep.Script, "The plug has a password of its own set, so it won’t take the script.",
        "On the plug’s own page, turn Authentication off, then try again.");

    /// <summary>
    /// A ShellyException becomes a PlugFailure tagged with this step. Any other error, including a
    /// PlugFailure, is rethrown as it is after the step is marked Failed.
    /// </summary>
    private static async Task Step(PlugStep s, Action<PlugStep, PlugStepState, string> progress, string done, Func<Task> work)
    {
        progress.Invoke(s, PlugStepState.Working, "");
        try { await work(); progress.Invoke(s, PlugStepState.Done, done); }
        catch (ShellyException e) { progress.Invoke(s, PlugStepState.Failed, ""); throw new PlugFailure(s, e.Message, "Try again. If it keeps happening, plug it in again."); }
        catch { progress.Invoke(s, PlugStepState.Failed, ""); throw; }
    }

    /// <summary>Puts the laptop on the plug's own network and waits until the plug answers there.</summary>
    private async Task JoinOwnNetworkAsync(string ssid)
    {
        try { await wifi.JoinAsync(ssid); }
        catch (Exception e) when (e is not PlugFailure)
        {
            throw new PlugFailure(PlugStep.Join, $"This laptop couldn’t join the plug’s network: {e.Message}",
                "Plug it in again: its light blinks while it waits. Then try again.");
        }

        // Try turns any exception into null, so a plug not yet reachable just counts as not
        // answering until the tries run out.
        if (!await Settles(async () => await Try(() => shelly.InfoAsync(ShellyClient.OwnNetworkHost)) != null))
        {
            throw new PlugFailure(PlugStep.Join, "The plug’s own network didn’t answer.",
                "Plug it in again: its light blinks while it waits. Then try again.");
        }
    }

    /// <summary>Sets the plug's Wi-Fi and waits until it reports an address there.</summary>
    private async Task<string?> JoinWifiAsync(string laptopNetwork, string password)
    {
        // Not wrapped here; a ShellyException from this call becomes a PlugFailure through Step's
        // catch.
        await shelly.SetWifiAsync(ShellyClient.OwnNetworkHost, laptopNetwork, password);

        string? ip = null;
        var joined = await Settles(async () =>
        {
            try
            {
                var (state, plugIp) = await shelly.WifiStatusAsync(ShellyClient.OwnNetworkHost);
                // Errors while the plug switches networks count as not yet joined, so polling
                // continues instead of failing.
                if (state != "got ip") return false;
                ip = plugIp;
                return true;
            }
            catch { return false; }
        });
        if (!joined)
        {
            throw new PlugFailure(PlugStep.Wifi, $"The plug didn’t join {laptopNetwork}.",
                "Check the Wi-Fi password and try again. A plug far from the router may not reach it.");
        }

        return ip;
    }

    /// <summary>Puts the laptop back on the network it had, and makes sure.</summary>
    /// <remarks>
    /// Asking to switch returns before the laptop is on the new network, so this
    /// waits until it is.
    /// </remarks>
    private async Task LeaveOwnNetworkAsync(string home)
    {
        // A failed request to switch is ignored; the check below decides whether the laptop is
        // actually back.
        try { await wifi.LeaveAsync(home); } catch { }

        if (!await Settles(async () => await wifi.CurrentNetworkAsync() == home))
        {
            throw new PlugFailure(PlugStep.Back, $"This laptop didn’t get back on {home}.",
                "Join it from the Wi-Fi menu. The plug is on your Wi-Fi now, so it shows as one to add.");
        }
    }

    private async Task<ShellyInfo> WaitForAddressAsync(string host)
    {
        ShellyInfo? info = null;
        // info holds the latest result, so on success it is the answer from the final, successful
        // check.
        var ok = await Settles(async () => (info = await Try(() => shelly.InfoAsync(host))) != null);
        if (!ok)
        {
            throw new PlugFailure(PlugStep.Find, "The plug isn’t answering on your Wi-Fi.",
                "Give it a minute, then try again. If it keeps happening, plug it in again.");
        }
        return info!;
    }

    /// <summary>Retries until it holds, giving up after <see cref="Tries"/> tries.</summary>
    private async Task<bool> Settles(Func<Task<bool>> check)
    {
        // If check first holds on the third call, two pauses pass and true is returned. If it
        // never holds, 15 checks and 14 pauses pass, with no pause after the last.
        for (var tries = 0; tries < Tries; tries++)
        {
            if (await check()) return true;
            if (tries < Tries - 1) await _wait(Pause);
        }
        return false;
    }

    /// <summary>
    /// Any exception gives default, which is null for reference types, so callers treat failure and
    /// no answer alike.
    /// </summary>
    private static async Task<T?> Try<T>(Func<Task<T?>> f) { try { return await f(); } catch (Exception) { return default; } }
}
