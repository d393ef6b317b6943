/*
 * A Windows Forms dialog takes a parent through adding a smart plug. After a parent-code check
 * when the form is shown, it polls every few seconds for plug networks nearby and for Shelly
 * devices on the home Wi-Fi, then lets one be picked and named. It then runs a PlugSetup and shows
 * each step's progress until setup succeeds or fails. Draw rebuilds the whole body from _phase
 * whenever state changes. The polling loop is cancelled through _looking when a plug is picked, a
 * new search starts or the form closes, and setup progress is posted back to the UI thread into
 * the labels kept in _rows.
 */
using System.Net.Http;
using HomeworkGate.Core;
using Microsoft.Extensions.Logging;

namespace HomeworkGate;

/// <summary>Finds a plug that is new or already on the home Wi-Fi, lets it be named and sets it up.</summary>
internal sealed class AddPlugForm : Form
{
    private readonly Places _places;
    private readonly Device _device;
    /// <summary>
    /// One client serves the ShellyClient and every Api made here, so the 30-second timeout covers
    /// all their requests; Dispose releases it.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly WindowsWifi _wifi = new();
    private readonly ShellyClient _shelly;
    private readonly FlowLayoutPanel _body = new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Dock = DockStyle.Fill,
        Padding = new Padding(32, 24, 32, 24),
    };

    /// <summary>Shelly is asked once per host; a host that did not answer is remembered too.</summary>
    private readonly Dictionary<string, ShellyInfo> _infos = new();
    /// <summary>
    /// Names the server holds for plugs. While this list is empty it is fetched again on every pass
    /// of the search.
    /// </summary>
    private List<KnownPlug> _known = [];
    /// <summary>
    /// The list last drawn, compared with each new pass so the body is rebuilt only when what was
    /// seen changes.
    /// </summary>
    private List<FoundPlug> _found = [];
    /// <summary>
    /// Source for the running search loop. It is replaced by each StartLooking and cancelled by
    /// Pick and by closing the form.
    /// </summary>
    private CancellationTokenSource? _looking;
    private Phase _phase = Phase.Looking;
    private FoundPlug? _picked;
    private string? _home;

    // The naming form.
    private readonly TextBox _name = Field();
    private readonly TextBox _what = Field();
    private readonly TextBox _password = Field(secret: true);
    /// <summary>
    /// Maps each setup step to its mark, title and detail labels. DrawConnecting rebuilds it and
    /// Mark writes progress into it.
    /// </summary>
    private readonly Dictionary<PlugStep, (Label Mark, Label Title, Label Detail)> _rows = new();
    private PlugFailure? _failure;
    private PlugAdded? _added;
    /// <summary>
    /// Holds the current TextChanged handler so DrawNaming can unhook the previous one first. The
    /// text boxes live as long as the form, so without this they would gather one handler per draw,
    /// each bound to an old button.
    /// </summary>
    private EventHandler? _enable;

    public AddPlugForm(Places places, Device device)
    {
        _places = places;
        _device = device;
        _shelly = new ShellyClient(_http);
        Text = "Add a plug";
        BackColor = Look.Paper;
        ForeColor = Look.Ink;
        Font = Look.Font(11f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(580, 640);
        Icon = Look.TrayIcon(true);
        Controls.Add(_body);
        // Stops the search loop so it does not keep polling and drawing while the form closes.
        FormClosing += (_, _) => _looking?.Cancel();
        Shown += (_, _) =>
        {
            var asked = false;
            // Need receives a callback that sets asked. Searching starts only if that callback ran
            // before Need returned; otherwise the dialog closes at once.
            ParentCodeForm.Need(this, places, device, "add a plug", () => asked = true);
            if (asked) StartLooking();
            else Close();
        };
    }

    /// <summary>"your child" until the device is assigned to a child.</summary>
    private string Child => _device.Assigned ? _device.Child : "your child";

    // --- what it is looking for ---------------------------------------------

    private void StartLooking()
    {
        // Clears whatever a previous pick, failure or success left, including the typed password,
        // so Back, Try again and Add another all start from a fresh search.
        _phase = Phase.Looking;
        _picked = null;
        _failure = null;
        _added = null;
        _password.Text = "";
        _places.Log("plug: looking", LogLevel.Information);
        // Cancels any loop still running before a new one starts, so only one loop updates _found
        // and draws.
        _looking?.Cancel();
        var stop = _looking = new CancellationTokenSource();
        Draw();
        // Not awaited; LookAsync catches its own errors and ends quietly on cancellation.
        _ = LookAsync(stop.Token);
    }

    /// <remarks>
    /// Lists the plug networks nearby and the plugs found on the home Wi-Fi that answer as Shelly, every few seconds.
    /// </remarks>
    private async Task LookAsync(CancellationToken stop)
    {
        // Each pass fetches names if needed, reads the current network, lists nearby plug
        // networks, browses the home Wi-Fi, and then waits three seconds.
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // The page's names for the plugs, matched by their Shelly id.
                if (_known.Count == 0) try { _known = await new Api(_http, _device.Server).PlugsAsync(_device.Token, stop); }
                    catch (Exception e) when (e is HttpRequestException or PrintRefused) { }

                _home = await _wifi.CurrentNetworkAsync();
                var nearby = await _wifi.NearbyPlugNetworksAsync();
                var onWifi = await PlugFinder.BrowseAsync(2.0, stop);

                // Nearby plug networks become new plugs. Hosts on the Wi-Fi are appended after
                // them, and each gets the server's name when its Shelly id matches a known plug.
                var found = nearby.Select(FoundPlug.New).ToList();
                foreach (var (_, host) in onWifi)
                {
                    // Each host is asked once, and a null answer is cached too. A host that failed
                    // once is skipped on every later pass without being asked again.
                    if (!_infos.TryGetValue(host, out var info))
                        _infos[host] = info = await AskAsync(host, stop);
                    if (info is null) continue;
                    var known = _known.FirstOrDefault(k => k.ShellyId == info.Id);
                    found.Add(FoundPlug.OnWifi(info, host, known?.Name));
                }

                // A cancel during the awaits above, such as from Pick, ends the loop here, so a
                // stale list does not replace what is now shown.
                if (stop.IsCancellationRequested) return;
                // Relies on FoundPlug equality. An unchanged list leaves the buttons alone instead
                // of rebuilding them every three seconds.
                if (!found.SequenceEqual(_found))
                {
                    _found = found;
                    _places.Log($"plug: seen (nearby {nearby.Count}, on the Wi-Fi {onWifi.Count})", LogLevel.Information);
                    Draw();
                }
                // On cancel this delay throws OperationCanceledException, which the handler below
                // turns into a return.
                await Task.Delay(TimeSpan.FromSeconds(3), stop);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                // Any other failure is logged and the loop waits five seconds before its next
                // pass, so a failing query does not spin.
                _places.Log("plug: looking failed: " + e.Message, LogLevel.Error);
                try { await Task.Delay(TimeSpan.FromSeconds(5), stop); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary><see cref="ShellyClient.InfoAsync"/>, with null for a host that does not answer as Shelly.</summary>
    private async Task<ShellyInfo?> AskAsync(string host, CancellationToken stop)
    {
        // Only ShellyException becomes null. Cancellation and other errors propagate to
        // LookAsync's handlers.
        try { return await _shelly.InfoAsync(host, ct: stop); }
        catch (ShellyException) { return null; }
    }

    private void Pick(FoundPlug plug)
    {
        // Stops the search so the list cannot redraw over the naming form.
        _looking?.Cancel();
        _picked = plug;
        var known = _known.FirstOrDefault(k => k.ShellyId == plug.Id);
        // A plug added before keeps its name as the default, and What comes from the server's
        // entry with the same Shelly id.
        _name.Text = plug.AddedAs ?? "";
        _what.Text = known?.What ?? "";
        _phase = Phase.Naming;
        _places.Log($"plug: picked (new {(plug.IsNew ? "yes" : "no")}, again {(plug.AddedAs is null ? "no" : "yes")})", LogLevel.Information);
        Draw();
    }

    // --- setting it up ------------------------------------------------------

    private async Task ConnectAsync()
    {
        // ConnectAsync does nothing unless a plug has been picked.
        if (_picked is not { } plug) return;
        // Name and what are trimmed, but the password is passed exactly as typed.
        var plan = new PlugPlan(plug, _name.Text.Trim(), _what.Text.Trim(), _password.Text);
        _password.Text = ""; // the plan holds it now; the form does not need to hold it any longer
        // The page is drawn once before setup begins, so the step rows exist when the first
        // progress callback arrives.
        _phase = Phase.Connecting;
        _failure = null;
        Draw();
        var setup = new PlugSetup(_shelly, _wifi, new Api(_http, _device.Server), _device.Token);
        try
        {
            // Progress is posted with BeginInvoke so Mark touches labels on the UI thread. Steps
            // without a row are ignored there.
            _added = await setup.RunAsync(plan, (step, state, detail) => BeginInvoke(() => Mark(step, state, detail)));
            _phase = Phase.Done;
            _places.Log($"plug: set up (new {(plug.IsNew ? "yes" : "no")}, replaced {(_added.Replaced ? "yes" : "no")})", LogLevel.Information);
        }
        catch (PlugFailure e)
        {
            _failure = e;
            _phase = Phase.Failed;
            _places.Log($"plug: {e.Step} failed: {e.What}", LogLevel.Error);
        }
        catch (Exception e)
        {
            // An unexpected exception is shown as a failure of the Add step with a generic fix.
            _failure = new PlugFailure(PlugStep.Add, e.Message, "Try again.");
            _phase = Phase.Failed;
            _places.Log("plug: failed: " + e.Message, LogLevel.Error);
        }
        // The form may have been closed while setup ran, and drawing onto a disposed form would
        // throw.
        if (!IsDisposed) Draw();
    }

    private static readonly Color Bad = Color.FromArgb(179, 59, 41);

    private void Mark(PlugStep step, PlugStepState state, string detail)
    {
        if (!_rows.TryGetValue(step, out var row)) return;
        // Any state other than Working or Done shows as a red cross with a red title.
        var (symbol, colour, titleColour) = state switch
        {
            PlugStepState.Working => ("…", Look.Ink, Look.Ink),
            PlugStepState.Done => ("✓", Look.Go, Look.Go),
            _ => ("✗", Bad, Bad),
        };
        row.Mark.Text = symbol;
        row.Mark.ForeColor = colour;
        row.Title.ForeColor = titleColour;
        row.Detail.Text = detail;
        row.Detail.Visible = detail.Length > 0;
    }

    // --- drawing ------------------------------------------------------------

    private void Draw()
    {
        // Layout is suspended while the header and the page for the current phase are added, then
        // applied once.
        _body.SuspendLayout();
        _body.Controls.Clear();
        var header = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 12) };
        header.Controls.Add(new PictureBox { Image = Look.Mark(36, Look.Violet), Size = new Size(36, 36), Margin = new Padding(0, 0, 10, 0) });
        header.Controls.Add(new Label { Text = "Homework Gate", AutoSize = true, Font = Look.Font(14f, FontStyle.Bold), Margin = new Padding(0, 6, 0, 0) });
        _body.Controls.Add(header);
        switch (_phase)
        {
            case Phase.Looking: DrawLooking(); break;
            case Phase.Naming: DrawNaming(); break;
            // Failed shares the connecting page, so the step rows still show where setup stopped.
            case Phase.Connecting or Phase.Failed: DrawConnecting(); break;
            case Phase.Done: DrawDone(); break;
        }
        _body.ResumeLayout();
    }

    private void DrawLooking()
    {
        Title("Add a plug");
        Paragraph("Plug it into the wall, with the TV plugged into it. Its light blinks while it waits. This laptop is looking for it.");
        // When Wi-Fi listing was refused, a note and a link to Windows Location settings are shown
        // above the list.
        if (_wifi.Refused)
        {
            Paragraph("To see a new plug, turn on Location for desktop apps. Windows counts a look at Wi-Fi names as location.", Bad);
            var open = Link("Open Location settings");
            open.LinkClicked += (_, _) => Start("ms-settings:privacy-location");
            _body.Controls.Add(open);
        }
        foreach (var found in _found)
        {
            var row = new TableLayoutPanel { BackColor = Color.White, Width = 500, Height = 76, ColumnCount = 2, RowCount = 2, Padding = new Padding(14, 10, 14, 10), Margin = new Padding(0, 0, 0, 10) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.Controls.Add(new Label { Text = found.Kind, AutoSize = true, Font = Look.Font(11.5f, FontStyle.Bold) }, 0, 0);
            row.Controls.Add(new Label { Text = Line(found), AutoSize = true, ForeColor = Look.Muted }, 0, 1);
            var add = Look.GoButton(found.AddedAs is null ? "Add" : "Set up again");
            add.Width = 150;
            add.Height = 44;
            add.Font = Look.Font(11f, FontStyle.Bold);
            // Each iteration's found is captured separately, so every button picks its own plug.
            add.Click += (_, _) => Pick(found);
            row.Controls.Add(add, 1, 0);
            row.SetRowSpan(add, 2);
            _body.Controls.Add(row);
        }
        Paragraph(_found.Count == 0
            ? "Looking… Nothing yet. A new plug shows within a few seconds of being plugged in; one already on your Wi-Fi shows at once."
            : "Still looking for others.");
    }

    /// <summary>
    /// AddedAs is checked first, so a plug with AddedAs "Desk" reads "Already added as Desk" even
    /// when it is also new.
    /// </summary>
    private static string Line(FoundPlug found) => found.AddedAs is { } name ? "Already added as " + name
        : found.IsNew ? "New: waiting for your Wi-Fi"
        : "On your Wi-Fi";

    private void DrawNaming()
    {
        // With no pick the plug counts as not new, and no password is asked for.
        var isNew = _picked?.IsNew ?? false;
        Title("Name it");
        Paragraph("It switches off while " + Child + " is locked and on while their free time is open.");
        Labelled("Name", _name, "Living room plug");
        Labelled("What’s on it", _what, "the TV");
        if (isNew)
        {
            // Only a new plug needs the Wi-Fi password. The label names the current network when
            // one was read.
            Labelled("Your Wi-Fi’s password" + (_home is { } home ? " for " + home : ""), _password);
            Paragraph("Sent to the plug so it can join, and kept nowhere.");
        }
        var go = Look.GoButton(isNew ? "Connect it" : "Add it");
        go.Margin = new Padding(0, 12, 0, 8);
        _name.TextChanged -= _enable;
        _password.TextChanged -= _enable;
        _enable = (_, _) => Enabled();
        _name.TextChanged += _enable;
        _password.TextChanged += _enable;
        // Example: a name of only spaces keeps the button disabled, and a new plug also needs a
        // non-empty password.
        void Enabled() => go.Enabled = _name.Text.Trim().Length > 0 && (!isNew || _password.Text.Length > 0);
        Enabled();
        // Each draw makes a new button, so this Click handler is attached once per button.
        go.Click += async (_, _) => await ConnectAsync();
        _body.Controls.Add(go);
        var back = Link("Back");
        back.LinkClicked += (_, _) => StartLooking();
        _body.Controls.Add(back);
        // Pressing Enter in the form runs ConnectAsync through this button.
        AcceptButton = go;
        _name.Focus();
    }

    private void DrawConnecting()
    {
        var failed = _phase == Phase.Failed;
        Title(failed ? "It stopped" : "Connecting " + _name.Text.Trim());
        Paragraph(failed ? "Nothing to undo: try again once it’s fixed." : "A minute or two. The laptop leaves your Wi-Fi for a moment to talk to the plug.");
        // Rows are remade on each draw but keep whatever they had been marked.
        var kept = _rows.ToDictionary(r => r.Key, r => (Mark: r.Value.Mark.Text, MarkColour: r.Value.Mark.ForeColor, TitleColour: r.Value.Title.ForeColor, Detail: r.Value.Detail.Text));
        _rows.Clear();
        // The steps come from PlugSteps.For, so the list depends on the picked plug.
        foreach (var step in PlugSteps.For(_picked))
        {
            var line = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 4, 0, 0) };
            var mark = new Label { Text = "·", AutoSize = false, Width = 22, ForeColor = Look.Muted, Font = Look.Font(11.5f, FontStyle.Bold) };
            var title = new Label { Text = PlugSteps.Title(step), AutoSize = true, ForeColor = Look.Muted, Font = Look.Font(11.5f, FontStyle.Bold) };
            line.Controls.AddRange([mark, title]);
            var detail = new Label { AutoSize = true, ForeColor = Look.Muted, Margin = new Padding(24, 0, 0, 2), Visible = false };
            _body.Controls.AddRange([line, detail]);
            _rows[step] = (mark, title, detail);
            // A row still showing the dot was never marked, and it keeps the fresh muted look.
            if (kept.TryGetValue(step, out var k) && k.Mark != "·")
            {
                mark.Text = k.Mark;
                mark.ForeColor = k.MarkColour;
                title.ForeColor = k.TitleColour;
                detail.Text = k.Detail;
                detail.Visible = detail.Text.Length > 0;
            }
        }
        if (_failure is { } failure)
        {
            Paragraph(failure.What, Bad);
            Paragraph(failure.Fix);
            var again = Look.GoButton("Try again");
            again.Margin = new Padding(0, 12, 0, 0);
            // Rows are cleared first, so the next setup does not restore this attempt's marks.
            again.Click += (_, _) => { _rows.Clear(); StartLooking(); };
            _body.Controls.Add(again);
        }
    }

    private void DrawDone()
    {
        // Clears the step rows, so a later "Add another" setup starts unmarked.
        _rows.Clear();
        // Prefers the name the server returned for the added device over the typed one.
        Title((_added?.Device.Name ?? _name.Text.Trim()) + " is set up");
        Paragraph("It’s off while " + Child + " is locked and on while their free time is open. Within a minute, Devices on the parent page shows what it sees: on and drawing, off, or nothing plugged into it.");
        var done = Look.GoButton("Done");
        done.Margin = new Padding(0, 12, 0, 8);
        done.Click += (_, _) => Close();
        _body.Controls.Add(done);
        var again = Link("Add another");
        again.LinkClicked += (_, _) => StartLooking();
        _body.Controls.Add(again);
    }

    private void Title(string text) => _body.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(510, 0), Font = Look.Font(20f, FontStyle.Bold), Margin = new Padding(0, 4, 0, 8) });
    private void Paragraph(string text, Color? color = null) => _body.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(510, 0), ForeColor = color ?? Look.Muted, Margin = new Padding(0, 0, 0, 10) });

    private void Labelled(string label, TextBox box, string placeholder = "")
    {
        _body.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Look.Muted, Font = Look.Font(10f, FontStyle.Bold), Margin = new Padding(0, 6, 0, 2) });
        // The placeholder text becomes the box's accessible name; it is not shown inside the box.
        box.AccessibleName = placeholder;
        _body.Controls.Add(box);
    }

    /// <summary>
    /// With secret set, the box masks input with the system password character.
    /// </summary>
    private static TextBox Field(bool secret = false) => new() { Width = 380, UseSystemPasswordChar = secret, Margin = new Padding(0, 0, 0, 6) };
    private static LinkLabel Link(string text) => new() { Text = text, AutoSize = true, LinkColor = Look.Violet, Margin = new Padding(0, 4, 0, 8) };

    private void Start(string uri)
    {
        // Shell execution lets Windows open the settings URI. A failure is only logged, and the
        // form carries on.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception e) { _places.Log("plug: couldn't open " + uri + ": " + e.Message, LogLevel.Warning); }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the search token source and the HttpClient that the ShellyClient and every Api
        // here used.
        if (disposing) { _looking?.Dispose(); _http.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Draw chooses the page from this value, and Failed reuses the Connecting page.
    /// </summary>
    private enum Phase { Looking, Naming, Connecting, Failed, Done }
}
