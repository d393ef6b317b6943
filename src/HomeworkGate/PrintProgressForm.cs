/*
 * Shows a small, non-activating window that lists print jobs, with one row per job in
 * PrintJobs.All. Open renders the rows, then shows the window and places it. Render brings the
 * rows in line with the current jobs: it drops rows whose job has gone, adds rows for new jobs,
 * and updates each row's text from PrintJobs.Line. When the user closes the window, it hides
 * instead and tells the jobs it was closed.
 */
using HomeworkGate.Core;

using System.Drawing;
using System.Windows.Forms;

namespace HomeworkGate;

// what's happening with your prints, in the corner of the screen
// The form never takes activation: the window you print from is the one you're writing in, and stealing its keyboard would only get in the way.
internal sealed class PrintProgressForm :Form
{
  private const int Wide= 380;

  private readonly PrintJobs _jobs;
  private readonly Action _openInbox;
  private readonly FlowLayoutPanel _list;
  /// <summary>
  /// Keyed by the job object, so a job equal to one already listed reuses its row and is updated in
  /// place.
  /// </summary>
  private readonly Dictionary<PrintJob, Row> _rows= [];

  public PrintProgressForm(PrintJobs jobs, Action openInbox)
  {
    _jobs= jobs;
    _openInbox= openInbox;
    Text= "Homework Gate: your prints";
    BackColor= Look.Paper;
    ForeColor= Look.Ink;
    Font= Look.Font(10.5f);
    Icon= Look.TrayIcon(true);
    FormBorderStyle= FormBorderStyle.FixedToolWindow;
    TopMost= true;
    ShowInTaskbar= false;
    StartPosition= FormStartPosition.Manual;
    AutoSize= true;
    AutoSizeMode= AutoSizeMode.GrowAndShrink;
    MinimumSize= new Size(Wide, 0);
    // Width is fixed at Wide, and height grows with the rows up to 600.
    MaximumSize= new Size(Wide, 600);
    Controls.Add(_list= new FlowLayoutPanel
    {
      FlowDirection= FlowDirection.TopDown,
      WrapContents= false,
      AutoSize= true,
      AutoSizeMode= AutoSizeMode.GrowAndShrink,
      Padding= new Padding(16, 12, 16, 12),
      Dock= DockStyle.Fill,
    });
  }

  protected override bool ShowWithoutActivation => true;

  public void Open()
  {
    // Rendering comes before the visibility check so an open window still refreshes, and before
    // Show so Corner uses the final size.
    Render(DateTime.UtcNow);
    if (Visible) return;
    Show();
    Corner();
  }

  // bottom right, clear of the lock notice, which is the top right
  private void Corner()
  {
    // With the fallback 1280 by 800 area, a window 380 wide and 100 high lands at (888, 688).
    var area= Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
    Location= new Point(area.Right - Width - 12, area.Bottom - Height - 12);
  }

  public void Render(DateTime now)
  {
    _list.SuspendLayout();
    // ToList snapshots the gone keys first, because removing from the dictionary while enumerating
    // it would throw.
    foreach (var gone in _rows.Keys.Except(_jobs.All).ToList())
    {
      _list.Controls.Remove(_rows[gone].Panel);
      _rows[gone].Panel.Dispose();
      _rows.Remove(gone);
    }
    foreach (var job in _jobs.All)
    {
      if (!_rows.TryGetValue(job, out var row))
      {
        row= new Row(_openInbox);
        _rows[job]= row;
        _list.Controls.Add(row.Panel);
      }
      row.Show(job, now);
    }
    _list.ResumeLayout();
    // Autosize changes the height, so the window is re-anchored to keep its bottom edge in place.
    if (Visible) Corner();
  }

  protected override void OnFormClosing(FormClosingEventArgs e)
  {
    // Closes for other reasons, such as shutdown, go through normally.
    if (e.CloseReason== CloseReason.UserClosing)
    {
      e.Cancel= true;
      Hide();
      _jobs.Closed();
      return;
    }
    base.OnFormClosing(e);
  }

  private sealed class Row
  {
    public readonly FlowLayoutPanel Panel;
    private readonly Label _headline;
    private readonly Label _detail;
    private readonly LinkLabel _open;

    public Row(Action openInbox)
    {
      Panel= new FlowLayoutPanel
      {
        FlowDirection= FlowDirection.TopDown,
        WrapContents= false,
        AutoSize= true,
        Margin= new Padding(0, 4, 0, 8),
      };
      // Labels wrap at 340 pixels, inside the panel's 16-pixel padding on each side.
      _headline= new Label { AutoSize= true, MaximumSize= new Size(Wide - 40, 0), Font= Look.Font(10.5f, FontStyle.Bold) };
      _detail= new Label { AutoSize= true, MaximumSize= new Size(Wide - 40, 0), ForeColor= Look.Muted };
      _open= new LinkLabel { Text= "Open the inbox", AutoSize= true, LinkColor= Look.Violet, Visible= false };
      _open.LinkClicked+= (_, _) => openInbox();
      Panel.Controls.AddRange([_headline, _detail, _open]);
    }

    public void Show(PrintJob job, DateTime now)
    {
      var (headline, detail)= PrintJobs.Line(job, now);
      // Text is assigned only when it changed, which avoids a relayout on every render.
      if (_headline.Text!= headline) _headline.Text= headline;
      if (_detail.Text!= detail) _detail.Text= detail;
      _open.Visible= job.Step== PrintStep.Ready;
    }
  }
}
