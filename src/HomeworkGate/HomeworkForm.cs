using System.Diagnostics;
using System.Runtime.CompilerServices;
using HomeworkGate.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace HomeworkGate;

/// <summary>
/// Tonight's list in a window of its own, on WebView2, signed in as the child. The decisions it makes
/// (which pages are ours, which links open the settings, its user agent) are HomeworkWindow's.
/// </summary>
internal sealed class HomeworkForm : Form
{
    private readonly Places _places;
    private readonly string _web;
    private readonly Action _reopen;
    private readonly WebView2 _view = new() { Dock = DockStyle.Fill };
    private readonly Panel _note = new() { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(40) };
    private readonly Label _said = new() { AutoSize = true, MaximumSize = new Size(520, 0), Location = new Point(40, 40) };
    private readonly Button _again = Look.GoButton("Try again");
    private readonly Button _parent = Look.GoButton("Open the parent page");
    private string? _returnTo;

    /// <summary>Opens the parent page behind the parent code; set by whoever has the device.</summary>
    public Action<IWin32Window>? ParentPage { get; set; }

    /// <summary>Whether the child is signed in in this window already.</summary>
    public bool SignedIn { get; private set; }

    public HomeworkForm(Places places, string web, Action reopen)
    {
        _places = places;
        _web = web;
        _reopen = reopen;
        Text = "Homework Gate: tonight’s list";
        BackColor = Look.Paper;
        ForeColor = Look.Ink;
        Font = Look.Font(11f);
        Icon = Look.TrayIcon(true);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 800);
        // Same spot as _parent: Note shows only one of the two buttons at a time.
        _again.Location = new Point(40, 140);
        // Hidden first, then handed to whoever reopens it, which may call Go again.
        _again.Click += (_, _) => { Hide(); _reopen(); };
        _parent.Location = new Point(40, 140);
        _parent.Click += (_, _) => ParentPage?.Invoke(this);
        _note.Controls.AddRange([_said, _again, _parent]);
        Controls.AddRange([_view, _note]);
    }

    /// <summary>Whether this laptop has the WebView2 runtime; <paramref name="why"/> says why not.</summary>
    public static bool Available(out string why)
    {
        try
        {
            why = "";
            if (Runtime() is not null) return true;
            why = "no WebView2 runtime";
        }
        catch (Exception e) { why = e.GetType().Name + ": " + e.Message; }
        return false;
    }

    /// <summary>
    /// Kept out of line so that a missing WebView2 assembly fails when this method is called,
    /// inside Available's try. Otherwise it would fail when Available itself is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string? Runtime() => CoreWebView2Environment.GetAvailableBrowserVersionString();

    public void Bring()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Loads the page; false when it won't load here. Back on the panel, the page she left is restored.</summary>
    public async Task<bool> Go(string url)
    {
        try
        {
            await ReadyAsync();
            // Returning to the panel while signed in resumes the last page outside it. Trailing
            // slashes are trimmed so a URL ending in / and the same URL without it count as the
            // same.
            var target = SignedIn && _returnTo is not null && url.TrimEnd('/') == _web.TrimEnd('/') ? _returnTo : url;
            var loaded = new TaskCompletionSource<bool>();
            // TrySetResult keeps the first completion and ignores any that follow before the
            // handler is detached.
            void Completed(object? s, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
            _view.CoreWebView2.NavigationCompleted += Completed;
            _note.Visible = false;
            _view.CoreWebView2.Navigate(target);
            var ok = await loaded.Task;
            // Detached so later navigations don't report into a finished completion source.
            _view.CoreWebView2.NavigationCompleted -= Completed;
            // Once true it stays true; a failed load never signs her out.
            SignedIn |= ok;
            return ok;
        }
        catch (Exception e)
        {
            _places.Log("homework window: couldn't load the page: " + e.Message, LogLevel.Warning);
            return false;
        }
    }

    private async Task ReadyAsync()
    {
        // The core is created only once, so the handlers below are attached only once.
        if (_view.CoreWebView2 is not null) return;
        await _view.EnsureCoreWebView2Async();
        var web = _view.CoreWebView2!;
        web.Settings.UserAgent = HomeworkWindow.UserAgent(web.Settings.UserAgent, Updater.Me.Version);
        web.NavigationStarting += (_, e) =>
        {
            if (!HomeworkWindow.OpensSettings(e.Uri)) return;
            e.Cancel = true;
            Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
        };
        // Marked handled, so no second window ever opens. The link either goes to the shell or
        // loads here.
        web.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (HomeworkWindow.OpensSettings(e.Uri)) Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            else web.Navigate(e.Uri);
        };
        web.SourceChanged += (_, _) =>
        {
            // Every page that isn't ours becomes the page to return to. Pages of ours leave it
            // unchanged.
            if (!HomeworkWindow.Ours(web.Source, _web)) _returnTo = web.Source;
        };
    }

    /// <summary>Nobody has been given this laptop yet, so there is nobody to sign in.</summary>
    public void Unassigned() => Note("Nobody uses this laptop yet. A parent picks who does on the parent page.", _parent);

    public void Failed(string text) => Note(text, _again);

    private void Note(string text, Button button)
    {
        _said.Text = text;
        // Exactly one of the two buttons is visible, the one passed in.
        _again.Visible = button == _again;
        _parent.Visible = button == _parent;
        _note.Visible = true;
        _note.BringToFront();
    }
}
