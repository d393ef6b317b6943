/*
 * Runs the first-run setup window. It gets a pairing code from the server and waits for a parent
 * to link this laptop, either through the code or link or by typing their email and parent code.
 * It then saves the device and runs the install steps one at a time, showing each result. RunAsync
 * starts when the window is shown and goes straight to the steps if a saved device still answers.
 * Otherwise Who and Start pick a path, and Start launches one background pairing loop whose code,
 * poll id and link fields are shared with the sign-in, copy-link and parent-code handlers. One
 * cancellation source, cancelled on closing, stops polling and requests, and Failed reports any
 * other error.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using HomeworkGate.Core;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace HomeworkGate;

/// <summary>The first run. Two ways in: a parent finishes setting up the laptop
/// themselves, or a student shows a code and a parent brings it back there.</summary>
internal sealed class SetupForm : Form
{
    private readonly Places _places;
    /// <summary>
    /// One client serves pairing, polling, the parent-code post and installer downloads, so its 30
    /// second timeout applies to each; a timeout surfaces as a cancellation that _stop did not ask
    /// for.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Api _api;
    /// <summary>
    /// Cancelled when the form closes, which ends the polling loops and any request in flight;
    /// handlers tell that cancellation apart from a timeout by checking IsCancellationRequested.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    private readonly Label _title = new() { AutoSize = false, Width = 530, Height = 44 };
    private readonly Label _lede = new() { AutoSize = false, Width = 520, Height = 56 };
    private readonly Button _parent = Look.GoButton("I’m a parent");
    private readonly Button _student = Look.GoButton("I’m a student");
    private readonly Button _signIn = Look.GoButton("Sign in");
    private readonly PictureBox _qr = new() { Width = 200, Height = 200, SizeMode = PictureBoxSizeMode.Zoom };
    private readonly Label _code = new() { AutoSize = true };
    private readonly Label _codeHint = new() { AutoSize = true };
    private readonly Label _status = new() { AutoSize = false, Width = 520, Height = 48 };
    private readonly FlowLayoutPanel _steps = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
    private readonly Button _again = Look.GoButton("Try again");
    private readonly Button _parentPage = Look.GoButton("Open the parent page");
    private readonly Button _finish = Look.GoButton("Finish");
    private readonly LinkLabel _back = new() { Text = "Back", AutoSize = true, LinkColor = Look.Violet };

    // Set up for the student yourself: an email and a parent code, no code to carry over.
    private readonly TextBox _email = new() { Width = 320, AccessibleName = "Your email" };
    private readonly TextBox _parentCode = new() { Width = 320, AccessibleName = "Parent code", UseSystemPasswordChar = true };
    private readonly Button _addByCode = Look.GoButton("Add this laptop");

    /// <summary>
    /// _poll, _pairCode and _pairLink stay empty until the first pairing reply arrives, and the
    /// handlers that need them do nothing useful before then; _web starts at the default site and
    /// is replaced by the scheme and host of the pairing link.
    /// </summary>
    private string _poll = "", _name, _web = "https://family-setup.example", _pairCode = "", _pairLink = "";
    private bool _asStudent;

    /// <summary>
    /// Static, so it can be read after this form is gone; it turns true only once every step in
    /// FinishAsync has finished, and stays false when setup stops, fails or is closed early.
    /// </summary>
    public static bool Succeeded { get; private set; }

    public SetupForm(Places places, string name)
    {
        _places = places;
        _name = name;
        _api = new Api(_http, Program.Server);

        Text = "Set up Homework Gate";
        BackColor = Look.Paper;
        ForeColor = Look.Ink;
        Font = Look.Font(11);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(600, 640);
        Icon = Look.TrayIcon();

        var mark = new PictureBox { Image = Look.Mark(44), Width = 44, Height = 44, Location = new Point(40, 34) };
        var wordmark = new Label { Text = "Homework Gate", AutoSize = true, Font = Look.Font(15, FontStyle.Bold), Location = new Point(94, 42) };

        _title.Font = Look.Font(20, FontStyle.Bold);
        _title.Location = new Point(38, 104);
        _lede.Location = new Point(40, 152);
        _lede.ForeColor = Look.Muted;

        _parent.Location = new Point(40, 230);
        _student.Location = new Point(_parent.Right + 16, 230);
        _student.BackColor = Look.Paper;
        _student.ForeColor = Look.Ink;

        _qr.Location = new Point(40, 216);
        _code.Font = Look.Font(30, FontStyle.Bold);
        _code.ForeColor = Look.Violet;
        _code.Location = new Point(270, 236);
        _codeHint.ForeColor = Look.Muted;
        _codeHint.Location = new Point(274, 296);

        _signIn.Location = new Point(40, 440);
        _status.Location = new Point(40, 500);

        _steps.Location = new Point(40, 210);
        _again.Location = new Point(40, 560);
        _parentPage.Location = new Point(40, 560);
        _finish.Location = new Point(40, 560);
        _back.Location = new Point(44, 580);
        // Back only changes the screen; a pairing loop already running keeps going, so the code
        // and poll id stay valid if the other path is picked.
        _back.LinkClicked += (_, _) => Who();

        _email.Location = new Point(40, 220);
        _parentCode.Location = new Point(40, 260);
        _addByCode.Location = new Point(40, 304);
        _addByCode.Click += async (_, _) => await AddByCodeAsync();
        // Enter in the parent-code box submits like the button, and SuppressKeyPress keeps the key
        // from reaching the text box.
        _parentCode.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await AddByCodeAsync(); }
        };

        _parent.Click += (_, _) => Start(parent: true);
        _student.Click += (_, _) => Start(parent: false);
        _signIn.Click += (_, _) =>
        {
            if (_asStudent) AskParent();
            else OpenSignIn();
        };
        // Reruns every step from the start with the device kept from the last attempt; the device
        // is not linked again.
        _again.Click += async (_, _) => { if (_linked is not null) await FinishAsync(_linked); };
        _parentPage.Click += (_, _) => Browse(_web + "/parent");
        _finish.Click += (_, _) => Close();

        Controls.AddRange(new Control[]
        {
            mark, wordmark, _title, _lede, _parent, _student,
            _qr, _code, _codeHint, _signIn, _status,
            _steps, _again, _parentPage, _finish, _back,
            _email, _parentCode, _addByCode,
        });

        // Work starts on Shown rather than in the constructor, so the window is on screen before
        // the network calls begin.
        Shown += async (_, _) => await RunAsync();
        FormClosing += (_, _) => _stop.Cancel();
    }

    /// <summary>The linked device, kept so Try again can finish setup.</summary>
    private Device? _linked;

    /// <summary>
    /// Hides every switchable control that is not passed in; the title, lede and status labels are
    /// not in the list and stay visible on every screen.
    /// </summary>
    private void Show(params Control[] visible)
    {
        foreach (var control in new Control[]
        {
            _parent, _student, _qr, _code, _codeHint, _signIn,
            _steps, _again, _parentPage, _finish, _back,
            _email, _parentCode, _addByCode,
        })
        {
            control.Visible = visible.Contains(control);
        }
    }

    private async Task RunAsync()
    {
        try
        {
            Installer.PrepareFolders(_places);
            _places.Log("setup started");

            // A laptop set up before carries straight on to the setup steps.
            var existing = await StillLinkedAsync();
            // A saved device the server still accepts skips the who screen entirely; when there is
            // no saved device or the server can't be reached, the who screen is shown and a new
            // pairing starts.
            if (existing is not null) { await FinishAsync(existing); return; }

            Who();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Failed(e); }
    }

    private void Who()
    {
        // The title is empty only on the very first call, so this logs just when someone comes
        // back with Back.
        if (_title.Text.Length > 0) _places.Log("setup: back to who");

        _title.Text = "Who’s setting up this laptop?";
        _lede.Text = "Free time, earned by finishing homework. The app doesn’t assume whose computer this is.";
        _status.Text = "";
        Show(_parent, _student);
    }

    private void Start(bool parent)
    {
        _places.Log(parent ? "setup: a parent is setting up" : "setup: a student is setting up");
        // _asStudent decides what the shared sign-in button does: copy a link for a parent, or
        // open the browser sign-in.
        _asStudent = !parent;
        if (parent)
        {
            _title.Text = "Add this laptop to your household";
            _lede.Text = "Type your email and your parent code (you set it on the parent page, under Devices). No parent code yet? Sign in instead.";
            _signIn.Text = "Sign in instead";
            _status.Text = "";
            Show(_email, _parentCode, _addByCode, _signIn, _back);
        }
        else
        {
            _title.Text = "A parent finishes setting this up";
            _lede.Text = "Send your parent the link. They sign in on their phone and add this laptop, and it sets itself up. You don’t need to sign in.";
            _signIn.Text = "Ask my parent";
            Show(_qr, _code, _codeHint, _signIn, _back);
        }

        // Both paths start pairing, because the parent-code path also needs the poll id it
        // returns. The task is not awaited, and the _pairing flag keeps Back followed by a new
        // choice from starting a second loop.
        if (!_pairing) PairAsync(openSignIn: false);
    }

    private bool _pairing;

    /// <summary>
    /// Any linked device goes to FinishAsync; a cancellation caused by closing is swallowed, and
    /// other errors, including timeouts, go to Failed. The flag is cleared in finally so a later
    /// Start can pair again.
    /// </summary>
    private async Task PairAsync(bool openSignIn)
    {
        _pairing = true;
        try
        {
            var linked = await WaitForParentAsync(openSignIn);
            if (linked is not null) await FinishAsync(linked);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception e) { Failed(e); }
        finally { _pairing = false; }
    }

    /// <summary>The alternative to pairing: straight away, with the parent's email
    /// and the parent code they set under Devices.</summary>
    private async Task AddByCodeAsync()
    {
        // Without a poll id from pairing there is nothing to attach the laptop to, so the click is
        // ignored, as it is when either box is blank.
        if (_poll.Length == 0 || _email.Text.Trim().Length == 0 || _parentCode.Text.Trim().Length == 0) return;

        _addByCode.Enabled = false;
        _status.ForeColor = Look.Muted;
        _status.Text = "Checking…";
        try
        {
            using var r = await _http.PostAsJsonAsync(
                Program.Server.TrimEnd('/') + "/api/devices/pair/parent-code",
                new { poll = _poll, email = _email.Text.Trim(), parentCode = _parentCode.Text.Trim() },
                _stop.Token);

            // Success does not finish setup here; the pairing loop's next poll sees the laptop as
            // linked and moves on to FinishAsync.
            if (r.IsSuccessStatusCode)
            {
                _places.Log("setup: added with the parent code");
                _status.Text = "Added. Finishing setup…";
                _parentCode.Text = "";
                return;
            }

            // This default message stays when the reply body isn't JSON or has no string "error"
            // property; otherwise the server's own text replaces it.
            var said = "That email and parent code don’t match a household. Check both, or sign in instead.";
            try
            {
                using var body = JsonDocument.Parse(await r.Content.ReadAsStringAsync(_stop.Token));
                if (body.RootElement.TryGetProperty("error", out var e) && e.GetString() is { } m) said = m;
            }
            catch (JsonException) { }

            _status.ForeColor = Color.FromArgb(179, 59, 41);
            _status.Text = said;
            _places.Log("setup: parent code refused", LogLevel.Warning);
        }
        catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException && !_stop.IsCancellationRequested)
        {
            _status.ForeColor = Color.FromArgb(179, 59, 41);
            _status.Text = "Couldn’t reach Homework Gate: " + e.Message;
            _places.Log("setup: parent code check failed: " + e.Message, LogLevel.Error);
        }
        catch (OperationCanceledException) { }
        finally { _addByCode.Enabled = true; }
    }

    /// <summary>Run setup once a device is linked, one step at a time. A step that
    /// fails stops setup, and Try again runs the steps from the start.</summary>
    private async Task FinishAsync(Device linked)
    {
        // Kept before any step runs, so that Failed offers Try again even when the first step
        // throws.
        _linked = linked;
        try
        {
            // Clearing the rows lets Try again redraw the step list from scratch instead of
            // appending to the failed one.
            _steps.Controls.Clear();
            Show(_steps);
            _title.Text = "Added to your household";
            _lede.Text = "Finishing setup. This takes a minute.";
            _status.Text = "";
            _places.Log($"setup: linked (assigned: {(linked.Assigned ? "yes" : "no")})");

            // Each StepAsync rethrows on failure, so a failed step skips every later one and lands
            // in Failed below.
            await StepAsync("Homework Gate printer", async () =>
            {
                await Installer.InstallPrinterAsync(_places, _http);
                return "Ready in every app's printer list";
            });

            // The device's LocalFilter flag chooses between installing the local lock and setting
            // up NextDNS; only one of the two runs.
            if (linked.LocalFilter)
            {
                await StepAsync("The lock on this laptop", async () =>
                {
                    await Installer.InstallLocalFilterAsync(linked);
                    return linked.Assigned ? "Sites follow tonight's lock, on any network" : "Installed; it turns on once someone uses this laptop";
                });
            }
            else
            {
                await StepAsync("NextDNS on this laptop", async () =>
                {
                    // A device with no NextDNS profile counts this step as done with a skip note
                    // instead of failing setup.
                    if (string.IsNullOrEmpty(linked.NextDnsProfile))
                        return linked.Assigned ? "Skipped: no NextDNS profile set up for him yet" : "Skipped until someone uses this laptop";
                    await Installer.InstallNextDnsAsync(linked.NextDnsProfile, _http);
                    return "Profile " + linked.NextDnsProfile;
                });
            }

            await StepAsync("Browsers use the lock", () =>
            {
                Installer.LockBrowserDns();
                return Task.FromResult("Chrome, Edge and Firefox can't look past it");
            });

            await StepAsync("Starts with Windows", () =>
            {
                Installer.InstallApp();
                Installer.StartLockService();
                return Task.FromResult("In the tray, next to the clock");
            });

            if (linked.Assigned)
            {
                _title.Text = "All set. This is " + linked.Child + "’s laptop.";
                _lede.Text = "Print anything to “Homework Gate” and it goes straight into " + linked.Child + "’s inbox.";
                Show(_steps, _finish);
            }
            else
            {
                // A laptop for a student somebody hasn't added. It is set up, but
                // nothing it does is serious until a parent says who uses it, and
                // that lives on the parent page.
                _title.Text = "Ready. Pick who uses this laptop.";
                _lede.Text = "Choose who uses it on the parent page to turn on the lock. Anything printed here waits until then.";
                // Moves Finish to the right of the parent-page button, since both share the row at
                // 560 on this screen.
                _finish.Location = new Point(_parentPage.Right + 16, 560);
                Show(_steps, _parentPage, _finish);
            }

            _places.Log($"setup finished ({(linked.LocalFilter ? "local filter" : "NextDNS")}, assigned: {(linked.Assigned ? "yes" : "no")})");
            // Set last, so any exception above leaves it false.
            Succeeded = true;
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception e) { Failed(e); }
    }

    /// <summary>
    /// Updated by StepAsync and never reset, so a failure before any step logs "linking" and later
    /// ones log the step last started.
    /// </summary>
    private string _step = "linking";

    private void Failed(Exception e)
    {
        _places.Log($"setup failed at {_step}: {e}", LogLevel.Error);

        _status.ForeColor = Color.FromArgb(178, 58, 42);
        _status.Text = "Setup stopped: " + e.Message;

        // Which buttons appear depends on whether a device was linked: with one, Try again reruns
        // the steps; without one, the only way on is Close.
        if (_linked is not null)
        {
            // The laptop is registered even when an installer fails, and the
            // laptop works, so say that and let someone try again once it can.
            Show(_steps, _again);
        }
        else
        {
            _finish.Text = "Close";
            Show(_finish);
        }
    }

    private void OpenSignIn()
    {
        // The code arrives once pairing has started; a click before that only says so.
        if (string.IsNullOrEmpty(_pairCode)) { _status.Text = "Getting a code…"; return; }

        _places.Log("setup: sign-in opened in the browser");
        // Escaping the code keeps it a single query value in the URL.
        Browse(_web + "/add?code=" + Uri.EscapeDataString(_pairCode) + "&from=app");
        _status.ForeColor = Look.Muted;
        _status.Text = "Finish in the browser. This window carries on by itself once the laptop is added.";
        _signIn.Text = "Open the sign-in again";
    }

    private void AskParent()
    {
        if (string.IsNullOrEmpty(_pairLink)) { _status.Text = "Getting a code…"; return; }

        try
        {
            Clipboard.SetText("Can you add my laptop to Homework Gate? Open this and sign in: " + _pairLink);
            _places.Log("setup: the link copied for a parent");
            _status.ForeColor = Look.Muted;
            _status.Text = "Copied. Paste it into a text or an email to your parent. This window carries on once they add the laptop.";
        }
        catch (Exception e)
        {
            _places.Log("setup: copying the link failed: " + e.GetType().Name, LogLevel.Error);
            // If the clipboard can't be written, the parent is pointed at the host of the pairing
            // link and the code to type there.
            _status.Text = $"Couldn’t copy it. Your parent can scan the code, or go to {new Uri(_pairLink).Host}/add and type {_pairCode}.";
        }
    }

    /// <summary>Open the page in the default browser by way of Explorer, and
    /// through the shell if Explorer can't be started.</summary>
    private static void Browse(string url)
    {
        try
        {
            // The URL is quoted so explorer receives it as one argument; a Win32Exception, raised
            // when explorer can't be started, falls back to letting the shell open the URL.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = false });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    /// <summary>A laptop linked before: refresh what the server says about it and
    /// save that. Null when there is none, or the server can't be reached.</summary>
    private async Task<Device?> StillLinkedAsync()
    {
        var device = Device.Load(_places);
        if (device is null) return null;

        try
        {
            // Asks the server the device was saved with, using its stored token, rather than
            // Program.Server.
            var config = await new Api(_http, device.Server).ConfigAsync(device.Token, _stop.Token);
            // The copy keeps the saved server, token and name, and replaces only the child,
            // NextDNS profile and local-filter flag; Child becomes "" when no child is set.
            var refreshed = device with
            {
                Child = config.Child?.Name ?? "",
                NextDnsProfile = config.NextDnsProfile,
                LocalFilter = config.LocalFilter,
            };
            refreshed.Save(_places);
            return refreshed;
        }
        catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException && !_stop.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Keep showing a code until a parent gives it to this laptop.</summary>
    private async Task<Device?> WaitForParentAsync(bool openSignIn)
    {
        // Once sign-in has been opened, each new code opens it again, so the browser always shows
        // the current code.
        var signedIn = false;
        while (!_stop.IsCancellationRequested)
        {
            var begun = await _api.StartPairingAsync(_name, _stop.Token);
            _pairCode = begun.Code;
            _poll = begun.Poll;
            _pairLink = begun.Link ?? "";
            if (Uri.TryCreate(begun.Link, UriKind.Absolute, out var target)) _web = target.GetLeftPart(UriPartial.Authority);

            _code.Text = begun.Code;
            _codeHint.Text = "No app? They can go to\n" + (target?.Host ?? "family-setup.example") + "/add and type it.";
            // The old image is disposed only after the new one is showing, so the picture box
            // never holds a disposed image.
            var shown = _qr.Image;
            // With no link, the QR code carries the bare code instead.
            _qr.Image = Qr(string.IsNullOrEmpty(begun.Link) ? begun.Code : begun.Link);
            shown?.Dispose();
            _places.Log("setup: showing a code");

            if (openSignIn || signedIn)
            {
                OpenSignIn();
                signedIn = true;
                openSignIn = false;
            }
            else
            {
                _status.ForeColor = Look.Muted;
                _status.Text = "Waiting for a parent…";
            }

            // Polls every two seconds. "waiting" keeps polling, "linked" with a token saves and
            // returns the device, and any other status breaks out so the outer loop asks for a
            // fresh code.
            while (!_stop.IsCancellationRequested)
            {
                await Task.Delay(2000, _stop.Token);
                var poll = await _api.PollAsync(begun.Poll, _stop.Token);
                if (poll.Status == "linked" && poll.Token is { } token)
                {
                    var config = await _api.ConfigAsync(token, _stop.Token);
                    // The new device records Program.Server and the site host from the pairing
                    // link, which StillLinkedAsync later reads back on the next run.
                    var device = new Device(Program.Server, token, config.Child?.Name ?? "", _name, config.NextDnsProfile, _web, config.LocalFilter);
                    device.Save(_places);
                    return device;
                }

                if (poll.Status == "waiting") continue;
                break;
            }
        }
        return null;
    }

    private async Task StepAsync(string name, Func<Task<string>> work)
    {
        _step = name;
        var row = new Label
        {
            AutoSize = true,
            Font = Look.Font(12.5f, FontStyle.Bold),
            Text = "…  " + name,
            Margin = new Padding(0, 10, 0, 0)
        };
        var detail = new Label { AutoSize = true, ForeColor = Look.Muted, Margin = new Padding(26, 2, 0, 0) };
        _steps.Controls.Add(row);
        _steps.Controls.Add(detail);

        try
        {
            // Task.Run keeps the installer work off the UI thread; the await resumes on the UI
            // thread, so the labels can be updated afterwards.
            detail.Text = await Task.Run(work);
            _places.Log("setup step done: " + name);
            row.Text = "✓  " + name;
            row.ForeColor = Look.Go;
        }
        catch
        {
            row.Text = "✗  " + name;
            row.ForeColor = Color.FromArgb(178, 58, 42);
            throw;
        }
    }

    private static Image Qr(string text)
    {
        using var generator = new QRCodeGenerator();
        // Medium error correction; the text is a link or, without one, the bare code.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Ten pixels per module, with the dark and light colours given as RGB bytes.
        var png = new PngByteQRCode(data).GetGraphic(10, new byte[] { 0x1A, 0x17, 0x30 }, new byte[] { 0xFF, 0xFA, 0xF0 });
        // The stream is left open because GDI+ needs it for the image's whole life.
        return Image.FromStream(new MemoryStream(png));
    }
}
