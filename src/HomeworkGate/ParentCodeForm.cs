/*
 * A dialog that gets a parent's approval in one of two modes. Need asks for the code, stores the
 * resulting ParentSession in a static field, and skips the dialog while that session is still
 * Active. ParentPage asks for the code, gets a sign-in URL from the server and opens it in the
 * shell; it never caches anything. In approval mode the parent can instead be sent a link, which
 * the dialog polls every two seconds until an approval arrives. Closing the dialog cancels _stop,
 * which ends any request or poll still running.
 */
using System.Diagnostics;
using HomeworkGate.Core;
using Microsoft.Extensions.Logging;

namespace HomeworkGate;

/// <summary>
/// Asks for the parent code before something only a parent does. A parent who isn't there can approve
/// by a link instead. An approval is trusted for <see cref="ParentSession.Length"/>.
/// </summary>
internal sealed class ParentCodeForm : Form
{
    /// <summary>
    /// Static, so one approval covers every later dialog in this process until Active() reports
    /// false.
    /// </summary>
    private static ParentSession? _session;

    private readonly Places _places;
    private readonly Device _device;
    private readonly bool _signIn;
    /// <summary>
    /// Each dialog has its own client, disposed with the form.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly CancellationTokenSource _stop = new();
    private readonly TextBox _code = new() { Width = 240, UseSystemPasswordChar = true, Location = new Point(32, 110) };
    private readonly Button _ok = Look.GoButton("Continue");
    private readonly Label _said = new() { AutoSize = false, Width = 540, Height = 64, Location = new Point(32, 200) };
    private readonly LinkLabel _ask = new() { Text = "No code to hand? Ask a parent by a link", AutoSize = true, LinkColor = Look.Violet, Location = new Point(32, 270) };

    /// <summary>The approval, once there is one.</summary>
    private ParentSession? Approved { get; set; }

    /// <summary>Where the parent page signs in, in sign-in mode.</summary>
    private string? SignInUrl { get; set; }

    private ParentCodeForm(Places places, Device device, string what, bool signIn)
    {
        _places = places;
        _device = device;
        _signIn = signIn;
        Text = "Homework Gate";
        BackColor = Look.Paper;
        ForeColor = Look.Ink;
        Font = Look.Font(11f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(600, 320);
        Icon = Look.TrayIcon(true);

        var title = new Label { Text = "A parent’s code to " + what, AutoSize = true, Font = Look.Font(15f, FontStyle.Bold), Location = new Point(30, 28) };
        var hint = new Label { Text = "The parent code is set on the parent page, under Devices.", AutoSize = true, ForeColor = Look.Muted, Location = new Point(32, 74) };
        _ok.Location = new Point(32, 148);
        // Handlers are async void; CheckAsync catches its own failures so none escape the UI
        // thread.
        _ok.Click += async (_, _) => await CheckAsync();
        AcceptButton = _ok;
        // The link route is offered only in approval mode, never for signing in to the parent
        // page.
        _ask.Visible = !signIn;
        _ask.LinkClicked += async (_, _) => await AskAsync();
        Controls.AddRange([title, hint, _code, _ok, _said, _ask]);
        // Cancelling here ends pending requests and the approval poll; their
        // OperationCanceledException is swallowed.
        FormClosing += (_, _) => _stop.Cancel();
    }

    /// <summary>Runs <paramref name="then"/> once a parent has approved, asking for the code unless an approval still holds.</summary>
    public static void Need(IWin32Window owner, Places places, Device device, string what, Action then)
    {
        // A missing or expired session opens the dialog. If the dialog is closed without approval,
        // `then` does not run.
        if (_session?.Active() != true)
        {
            using var form = new ParentCodeForm(places, device, what, signIn: false);
            if (form.ShowDialog(owner) != DialogResult.OK) return;
            // In approval mode Done runs only after Approved is set, so an OK result always brings
            // a session.
            _session = form.Approved;
        }
        // Logged whether the approval is new or a cached one.
        places.Log($"parent: approved to {what}");
        then();
    }

    /// <summary>Opens the parent page, signed in, once the parent code is given.</summary>
    public static void ParentPage(IWin32Window owner, Places places, Device device)
    {
        using var form = new ParentCodeForm(places, device, "open the parent page", signIn: true);
        if (form.ShowDialog(owner) != DialogResult.OK) return;
        // SignInUrl is set before Done in sign-in mode, so it is not null after OK.
        try { Process.Start(new ProcessStartInfo(form.SignInUrl!) { UseShellExecute = true }); }
        catch (Exception e) { places.Log("parent: couldn't open the parent page: " + e.Message, LogLevel.Error); }
    }

    private async Task CheckAsync()
    {
        var code = _code.Text.Trim();
        // An empty or all-space code does nothing: no request, no message.
        if (code.Length == 0) return;
        // Disabled while a check is in flight so Enter can't send the code twice; the finally
        // block re-enables it on every path.
        _ok.Enabled = false;
        Say("Checking…", Look.Muted);
        try
        {
            if (_signIn)
            {
                SignInUrl = await _http.ParentSignInAsync(_device.Server, _device.Token, code, _stop.Token);
                Done();
                return;
            }
            // A null from ParentSession.From is shown as a wrong code; the dialog stays open for
            // another try.
            var session = ParentSession.From((await _http.ParentCodeAsync(_device.Server, _device.Token, code, _stop.Token))!);
            if (session is null) Say("That’s not the parent code.", Color.FromArgb(179, 59, 41));
            else { Approved = session; Done(); }
        }
        catch (ParentCodeRefused e)
        {
            // The server's reason goes only to the log; the box is cleared and the exception's
            // message is what the user sees.
            _places.Log("parent: code refused: " + e.Why, LogLevel.Warning);
            _code.Text = "";
            Say(e.Message, Color.FromArgb(179, 59, 41));
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException)
        {
            _places.Log("parent: code check failed: " + e.Message, LogLevel.Warning);
            Say("Couldn’t reach Homework Gate: " + e.Message, Color.FromArgb(179, 59, 41));
        }
        finally { _ok.Enabled = true; }
    }

    /// <summary>Sends a parent a link to approve from their phone, then waits for the approval.</summary>
    private async Task AskAsync()
    {
        _ask.Enabled = false;
        try
        {
            var ask = (await _http.AskParentAsync(_device.Server, _device.Token, _stop.Token))!;
            // A clipboard failure is ignored, because the link is also shown in the dialog.
            try { Clipboard.SetText(ask.Link); } catch (Exception) { }
            _places.Log("parent: asked by a link");
            Say("Copied a link for a parent: " + ask.Link + "\nThis carries on once they approve.", Look.Muted);
            while (!_stop.IsCancellationRequested)
            {
                await Task.Delay(2000, _stop.Token);
                // A null session means not approved yet, so polling continues until approval or
                // closing.
                if (ParentSession.From((await _http.ParentApprovalAsync(_device.Server, _device.Token, ask.Id, _stop.Token))!) is { } session)
                {
                    Approved = session;
                    Done();
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException)
        {
            _places.Log("parent: asking failed: " + e.Message, LogLevel.Warning);
            Say("Couldn’t reach Homework Gate: " + e.Message, Color.FromArgb(179, 59, 41));
            // The link is re-enabled only after a network or JSON failure, so the parent can be
            // asked again.
            _ask.Enabled = true;
        }
    }

    private void Say(string text, Color colour)
    {
        _said.ForeColor = colour;
        _said.Text = text;
    }

    private void Done()
    {
        // Need and ParentPage read this OK from ShowDialog.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _http.Dispose(); _stop.Dispose(); }
        base.Dispose(disposing);
    }
}
