using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Core = HomeworkGate.Core;

namespace HomeworkGate;

/// <summary>
/// The thing that runs all weekend: a tray icon that watches the bag for the printed file, sends it, and keeps the
/// clock honest. Everything it does is the core's job; this is only the part that wakes up and notices.
/// </summary>
sealed class TrayContext : ApplicationContext
{
    private readonly Core.Places _places;
    private readonly NotifyIcon _icon = new();
    private readonly Core.Spool _spool;
    /// <summary>
    /// One tick a second drives everything. Each *At field holds the next time its job is due, and
    /// MinValue makes the first tick run it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Three minutes, because uploading a whole print goes through this client.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(3) };
    private DateTime _retryAt = DateTime.MinValue;
    private DateTime _checkInAt = DateTime.MinValue;
    private DateTime _updateAt = DateTime.MinValue;
    /// <summary>
    /// The async Tick handler returns at its first await while the timer keeps firing. This flag
    /// stops a second tick from starting an overlapping send.
    /// </summary>
    private bool _sending;
    private Core.Device? _device;
    private PrintProgressForm? _progress;
    private readonly Core.PrintJobs _jobs = new();
    private HomeworkForm? _homework;
    private bool _following;
    private DateTime _followAt = DateTime.MinValue;
    private Core.MicrophoneAccess? _microphone;
    private bool _microphoneUnread;
    private DateTime _microphoneAt = DateTime.MinValue;
    private AddPlugForm? _plug;

    public TrayContext(Core.Places places)
    {
        _places = places;
        _spool = new Core.Spool(places);
        _device = Core.Device.Load(places);
        _icon.Icon = Look.TrayIcon(_device is not null);
        _icon.Text = _device is null ? "Homework Gate: not linked"
            : _device.Assigned ? "Homework Gate: " + _device.Child + "’s laptop" : "Homework Gate: not assigned yet";
        _icon.Visible = true;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open tonight’s list", null, delegate { Open(""); });
        menu.Items.Add("How to send homework", null, delegate
            { Tip("Send homework", "In any app, choose Print, pick the “Homework Gate” printer, and print. It lands in your inbox; put it on a day there."); });
        menu.Items.Add(new ToolStripSeparator());
        var addPlug = menu.Items.Add("Add a plug…", null, delegate { AddPlug(); });
        // Checked at every opening, because Unlinked can clear _device while the tray runs.
        menu.Opening += (_, _) => addPlug.Visible = _device is not null;
        menu.Items.Add("Quit", null, delegate { _icon.Visible = false; ExitThread(); });
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += delegate { Open(""); };
        Microphone();

        _timer.Tick += async delegate { await TickAsync(); };
        _timer.Start();
    }

    /// <summary>Show the window that says a print is on its way; it counts down with its own clock from then.</summary>
    private void ShowProgress()
    {
        if (_progress is null)
            _progress = new PrintProgressForm(_jobs, delegate { Open("/inbox"); });
        _progress.Open();
    }

    private async Task TickAsync()
    {
        string? current = null;
        var sendingHere = false;
        try
        {
            if (DateTime.UtcNow >= _microphoneAt) Microphone();
            foreach (var claimed in _spool.Collect())
            {
                _places.Log("collected " + Path.GetFileName(claimed), LogLevel.Information);
                _jobs.Sending(claimed, DateTime.UtcNow);
                ShowProgress();
            }
            if (_progress?.Visible == true) _progress.Render(DateTime.UtcNow);

            // At most once every 3 seconds, only while some job is being read, and never while an
            // earlier ask is still out.
            if (_device is { } followed && !_following && DateTime.UtcNow >= _followAt && _jobs.Reading.Any())
            {
                // Ask how the jobs that are on their way are getting on, on their own, not just when someone presses submit:
                // the list has to catch up on its own even when nothing has been asked today. Not while a ask is still out.
                _followAt = DateTime.UtcNow.AddSeconds(3);
                // Not awaited; FollowAsync catches all of its own failures.
                _ = FollowAsync(followed);
            }
            if (_device is { } device && DateTime.UtcNow >= _checkInAt)
            {
                // Tell the site the agent is alive. A failure is not fatal.
                _checkInAt = DateTime.UtcNow.AddMinutes(5);
                _ = CheckInAsync(device);
            }

            // Never during a send, so a restart can't cut an upload short.
            if (!_sending && DateTime.UtcNow >= _updateAt)
            {
                // A copy already on the disk that is newer than this process is an update that has not happened yet:
                // the install, or the scheduled task, left it there. Take it now rather than waiting to be let in.
                _updateAt = DateTime.UtcNow.AddMinutes(1);
                if (Updater.NewerInstalled()) RestartIntoUpdate();
            }
            // After a failure, sending waits until _retryAt: 60 seconds after a refusal, 10
            // seconds after any other error.
            if (_sending || _device is null || DateTime.UtcNow < _retryAt) return;
            var pending = _spool.Pending();
            if (pending.Count == 0) return;
            // sendingHere records that this tick took the flag. The finally then clears only a
            // flag this tick set, never one held by a send still running in another tick.
            _sending = sendingHere = true;
            var api = new Core.Api(_http, _device.Server);
            // Files go one at a time. A failure stops the rest, which stay pending for the next
            // try.
            foreach (var file in pending)
            {
                current = file;
                var job = _jobs.Sending(file, DateTime.UtcNow);
                ShowProgress();
                var receipt = await api.PrintAsync(_device.Token, file);
                // A file leaves the spool only after the server has returned a receipt for it.
                Core.Spool.Sent(file);
                _jobs.Sent(file, receipt, DateTime.UtcNow);
                _places.Log(
                    $"print: sent {Path.GetFileName(file)} as assignment {receipt.Id} in {(DateTime.UtcNow - job.Started).TotalSeconds:0} s",
                    LogLevel.Information);
            }
        }
        catch (Core.PrintRefused by) when (by.Unlinked)
        {
            // Someone pressed "set this laptop free" on the child's account: look again, and if it really is gone, stop.
            _places.Log("print refused: this computer isn't linked", LogLevel.Error);
            Unlinked();
        }
        catch (Core.PrintRefused by)
        {
            _places.Log($"print refused by the server ({(int)by.Status}), will retry: {by.Message}", LogLevel.Error);
            // The file that was in flight goes back to waiting in the list.
            if (current is not null) _jobs.Waiting(current);
            _retryAt = DateTime.UtcNow.AddSeconds(60);  // all weekend is fine
        }
        catch (Exception e)
        {
            _places.Log("send failed, will retry: " + e.Message, LogLevel.Warning);
            if (current is not null) _jobs.Waiting(current);
            _retryAt = DateTime.UtcNow.AddSeconds(10);
        }
        finally
        {
            if (sendingHere) _sending = false;
        }
    }

    /// <summary>
    /// Asks the site how the jobs that are on their way are getting on, on its own clock, not just when someone
    /// presses submit: the list has to catch up with the printer when nobody has asked all day. Only ever one of
    /// these in the air at once.
    /// </summary>
    private async Task FollowAsync(Core.Device device)
    {
        // This runs before the first await, so the caller's !_following check can't let a second
        // call slip in.
        _following = true;
        try
        {
            var api = new Core.Api(_http, device.Server);
            // A snapshot, because Checked can move jobs out of Reading during the loop.
            foreach (var job in _jobs.Reading.ToList())
            {
                var status = await api.PrintStatusAsync(device.Token, job.Id!.Value);
                _jobs.Checked(job, status, DateTime.UtcNow);
                var waited = $"{(DateTime.UtcNow - job.Started).TotalSeconds:0}";
                // Printing ends once the page is read, or once the site stops believing it will be: read how it ended.
                if (job.Step == Core.PrintStep.Ready) _places.Log($"print: assignment {job.Id} read, {waited} s after printing", LogLevel.Information);
                if (job.Step == Core.PrintStep.Failed) _places.Log($"print: assignment {job.Id} couldn't be read, {waited} s after printing", LogLevel.Warning);
            }
        }
        catch (Core.PrintRefused by) when (by.Unlinked) { Unlinked(); }
        catch (Exception e) { _places.Log("print: couldn't ask how a print is getting on: " + e.Message, LogLevel.Warning); }
        finally
        {
            _following = false;
        }
    }

    /// <summary>One check-in; a failure is only logged.</summary>
    private async Task CheckInAsync(Core.Device device)
    {
        try { await new Core.Api(_http, device.Server).CheckInAsync(device.Token, null, Updater.Me); }
        catch (Core.PrintRefused by) when (by.Unlinked)
        {
            _places.Log("check-in refused: this computer isn't linked", LogLevel.Error);
            Unlinked();
        }
        catch (Exception e)
        {
            // It runs again in five minutes, so one failure is nothing.
            _places.Log("check-in failed: " + e.Message, LogLevel.Warning);
        }
    }

    private void RestartIntoUpdate()
    {
        // Hand over to the build that is on the disk: it starts its own tray, and this one goes.
        _places.Log("tray: restarting into the new build", LogLevel.Information);
        try
        {
            // The new process is started before this one hides its icon and exits. If the start
            // fails, this tray keeps running and checks again a minute later.
            Process.Start(new ProcessStartInfo(Installer.InstalledExe, "--tray") { UseShellExecute = false });
            _icon.Visible = false;
            ExitThread();
        }
        catch (Exception e) { _places.Log("tray: couldn't restart into the new build: " + e.Message, LogLevel.Error); }
    }

    /// <summary>
    /// Reads whether Windows lets apps in this session use the microphone, once a minute, and logs it when it
    /// changes. Read for the log and nothing else.
    /// </summary>
    private void Microphone()
    {
        // The next read is scheduled first, so a failing read also waits a minute.
        _microphoneAt = DateTime.UtcNow.AddMinutes(1);
        try
        {
            using var lettingApps = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Core.Microphone.Key);
            using var desktopApps = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Core.Microphone.DesktopAppsKey);
            var level = Core.Microphone.Read(lettingApps?.GetValue("Value") as string,
                                             desktopApps?.GetValue("Value") as string);
            _microphoneUnread = false;
            // _microphone starts null, so the first reading is always logged.
            if (level == _microphone) return;
            _microphone = level;
            _places.Log($"voice: windows microphone access {level}",
                level == Core.MicrophoneAccess.Allowed ? LogLevel.Information : LogLevel.Warning);
        }
        catch (Exception e)
        {
            // Reported once while it stays unreadable, not every sixty seconds.
            if (_microphoneUnread) return;
            _microphoneUnread = true;
            _places.Log("voice: couldn't read windows microphone access: " + e.Message,
                LogLevel.Warning);
        }
    }

    /// <summary>Opens the form that adds a plug, or brings it to the front.</summary>
    private void AddPlug()
    {
        if (_device is not { } device) return;
        // An open form is reused and only brought to the front.
        if (_plug is null || _plug.IsDisposed)
        {
            _plug = new AddPlugForm(_places, device);
            _plug.FormClosed += delegate { _plug = null; };
            _plug.Show();
        }
        _plug.Activate();
    }

    private void Tip(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.None);

    /// <summary>
    /// Opens the homework site in a window of its own, signed in as the child. Where there is no web view, or the
    /// page won't load there, the address comes up in the browser instead.
    /// </summary>
    private async void Open(string path)
    {
        var web = _device?.Web ?? "https://portal.example";
        if (_device is not { } device)
        {
            await OpenInBrowser(path);
            return;
        }
        if (!HomeworkForm.Available(out var why))
        {
            _places.Log("homework window: no web view on this laptop, opening the browser: " + why,
                LogLevel.Warning);
            await OpenInBrowser(path);
            return;
        }
        if (_homework is null || _homework.IsDisposed)
        {
            // The callback reopens the same path.
            _homework = new HomeworkForm(_places, web, () => Open(path));
            _homework.ParentPage = owner => ParentCodeForm.ParentPage(owner, _places, device);
            _homework.FormClosed += delegate { _homework = null; };
        }
        // A local copy, because FormClosed can set _homework to null during the awaits below.
        var window = _homework;
        window.Bring();
        // An already signed-in window goes straight to the address, without asking for a sign-in
        // link.
        if (window.SignedIn)
        {
            if (!await window.Go(web + path))
                await OpenInBrowser(path);
            return;
        }
        // An unassigned laptop has no student to sign in as, so no link is asked for.
        if (!device.Assigned)
        {
            window.Unassigned();
            return;
        }
        string link;
        try { link = (await new Core.Api(_http, device.Server).StudentLinkAsync(device.Token)).To(path); }
        catch (Core.PrintRefused by) when (by.Unlinked)
        {
            Unlinked();
            window.Close();
            return;
        }
        catch (Exception e)
        {
            _places.Log("homework window: couldn't sign him in: " + e.Message, LogLevel.Warning);
            window.Failed("Homework Gate didn’t answer. Check the internet connection and try again.");
            return;
        }
        if (await window.Go(link))
            _places.Log("homework: opened signed in, in the app", LogLevel.Information);
        else
        {
            // A link that won't load closes the window and falls back to the browser.
            window.Close();
            await OpenInBrowser(path);
        }
    }

    /// <summary>
    /// The plain way, still here for the fallback: hand the web site a sign-in link to a browser. Used where there is
    /// no web view on the laptop, and as the fallback when the window cannot load the page.
    /// </summary>
    private async Task OpenInBrowser(string path)
    {
        var web = _device?.Web ?? "https://portal.example";
        var url = web + path;
        // The child is signed in where the laptop is assigned: the link leads the browser in.
        if (_device is { Assigned: true } device)
        {
            try
            {
                var link = await new Core.Api(_http, device.Server).StudentLinkAsync(device.Token);
                url = link.To(path);
                _places.Log("homework: opened signed in", LogLevel.Information);
            }
            catch (Core.PrintRefused by) when (by.Unlinked) { Unlinked(); }
            catch (Exception e)
            {
                _places.Log("homework: couldn't sign him in, opening the address: " + e.Message,
                    LogLevel.Warning);
            }
        }
        // Reached even when the sign-in link failed; the plain address opens instead.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { _places.Log("homework: couldn't open the browser: " + e.Message, LogLevel.Error); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _icon.Dispose();
            _http.Dispose();
            _progress?.Dispose();
            _homework?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>The server said this computer is unlinked: stop sending and show it in the tray.</summary>
    private void Unlinked()
    {
        // Several calls can report the same refusal; only the first one acts.
        if (_device is null) return;
        _device = null;
        _icon.Icon = Look.TrayIcon(false);
        _icon.Text = "Homework Gate: not linked";
        // Removed before it is added, so the handler is never attached twice.
        _icon.BalloonTipClicked -= SetUpAgain;
        _icon.BalloonTipClicked += SetUpAgain;
        Tip("This laptop isn’t linked any more", "Click here to set it up again.");
    }

    private void SetUpAgain(object? sender, EventArgs e)
    {
        // Detached first, so a later balloon click doesn't start setup again.
        _icon.BalloonTipClicked -= SetUpAgain;
        Program.SetUpThenTray();
        // Reloaded from disk after setup; null when nothing was saved.
        _device = Core.Device.Load(_places);
        _icon.Icon = Look.TrayIcon(_device is not null);
        _icon.Text = _device is null ? "Homework Gate: not linked"
            : _device.Assigned ? "Homework Gate: " + _device.Child + "’s laptop" : "Homework Gate: not assigned yet";
    }
}
