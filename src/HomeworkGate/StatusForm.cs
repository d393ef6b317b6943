/*
 * Builds a fixed-size dialog that shows whose laptop this is, how printing reaches the list, which
 * lock is on and the running version, with a Close button and two links. Each link hands its
 * action to ParentCodeForm.Need with its own wording. One action reruns setup; the other confirms,
 * then starts this same executable elevated with --uninstall.
 */
using System.Diagnostics;

namespace HomeworkGate;

/// <summary>
/// What clicking the tray icon shows: whose laptop this is and how to hand the homework in.
/// </summary>
sealed class StatusForm : Form
{
    public StatusForm(Core.Places places, Core.Device device)
    {
        Text = "Homework Gate";
        BackColor = Look.Paper;
        ForeColor = Look.Ink;
        Font = Look.Font(11f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 300);
        Icon = Look.TrayIcon(true);

        var mark = new PictureBox { Image = Look.Mark(44, Look.Violet), Width = 44, Height = 44, Location = new Point(36, 30) };
        var name = new Label
        {
            Text = device.Assigned ? device.Child + "’s laptop" : "Not assigned to anyone yet",
            AutoSize = true,
            Font = Look.Font(18f, FontStyle.Bold),
            Location = new Point(92, 36),
        };
        // When the laptop is assigned, the on-device lock line takes precedence over the NextDNS
        // line. A null NextDnsProfile reads as "not set up".
        var how = new Label
        {
            Text = device.Assigned
                ? "Print anything to “Homework Gate” to send it to tonight’s list.\n" +
                  (device.LocalFilter ? "The lock on this laptop: on" : "NextDNS: " + (device.NextDnsProfile is null ? "not set up" : "on")) + "."
                : "Pick who uses it on the parent page to turn on the lock.\nAnything printed here waits until then.",
            AutoSize = true,
            ForeColor = Look.Muted,
            Location = new Point(38, 100),
        };
        // A build number of 0 marks a developer build, and it gets the no-self-update wording.
        var version = new Label
        {
            Text = "Version " + Updater.Me.Version + (Updater.Me.Build == 0 ? " (developer build: doesn’t update itself)" : ", keeps itself up to date"),
            AutoSize = true,
            ForeColor = Look.Muted,
            Location = new Point(38, 160),
        };

        var close = Look.GoButton("Close");
        close.Width = 140;
        close.Location = new Point(36, 210);
        close.Click += delegate { Close(); };

        var setUp = new LinkLabel { Text = "Set up again", AutoSize = true, Location = new Point(200, 226), LinkColor = Look.Violet };
        setUp.LinkClicked += delegate
        {
            // The delegate below is passed to ParentCodeForm.Need together with the wording of the
            // action being gated.
            ParentCodeForm.Need(this, places, device, "set up again", delegate
            {
                // Hiding first keeps this dialog out of the way while setup runs. It closes only
                // after SetUpThenTray returns.
                Hide();
                Program.SetUpThenTray();
                Close();
            });
        };
        var remove = new LinkLabel { Text = "Remove from this computer", AutoSize = true, Location = new Point(310, 226), LinkColor = Look.Violet };
        remove.LinkClicked += delegate
        {
            ParentCodeForm.Need(this, places, device, "remove Homework Gate", delegate
            {
                if (MessageBox.Show("Remove Homework Gate, its printer and NextDNS from this computer?", "Homework Gate",
                    MessageBoxButtons.YesNo) != DialogResult.Yes)
                    return;
                try
                {
                    // The runas verb asks for elevation, and that needs UseShellExecute. If the
                    // prompt is declined, Win32Exception is caught below and the dialog stays
                    // open.
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--uninstall") { UseShellExecute = true, Verb = "runas" });
                    // The dialog closes only once the uninstall process has actually started.
                    Close();
                }
                catch (System.ComponentModel.Win32Exception) { /* they said no to the prompt */ }
            });
        };

        // None of the controls built above appear until they are added here.
        Controls.AddRange([mark, name, how, version, close, setUp, remove]);
    }
}
