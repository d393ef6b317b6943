using System.Drawing.Drawing2D;

namespace HomeworkGate;

/// <summary>How the program looks: its colours, its type, and the mark and tray icon, drawn in code.</summary>
internal static class Look
{
    public static readonly Color Paper = Color.FromArgb(255, 250, 240);
    public static readonly Color Ink = Color.FromArgb(26, 23, 48);
    public static readonly Color Muted = Color.FromArgb(108, 104, 122);
    public static readonly Color Violet = Color.FromArgb(92, 61, 196);
    public static readonly Color Go = Color.FromArgb(30, 122, 76);

    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    /// <summary>The mark in the tray: violet once the laptop is linked, grey until then.</summary>
    public static Icon TrayIcon(bool linked = false)
    {
        // The bitmap can go once its icon handle exists.
        using var mark = (Bitmap)Mark(32, linked ? Violet : Muted);
        return Icon.FromHandle(mark.GetHicon());
    }

    /// <summary>A gate: a rounded square with an open arch in it.</summary>
    public static Image Mark(int size, Color? colour = null)
    {
        var image = new Bitmap(size, size);
        using var g = Graphics.FromImage(image);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var square = new GraphicsPath();
        // The corners' radius is a quarter of the size: at 32 px, 8 px arcs drawn 16 px wide. The
        // -1 keeps the right and bottom edges inside the bitmap.
        var r = size / 4f;
        square.AddArc(0, 0, r * 2, r * 2, 180, 90);
        square.AddArc(size - r * 2 - 1, 0, r * 2, r * 2, 270, 90);
        square.AddArc(size - r * 2 - 1, size - r * 2 - 1, r * 2, r * 2, 0, 90);
        square.AddArc(0, size - r * 2 - 1, r * 2, r * 2, 90, 90);
        square.CloseFigure();
        using var fill = new SolidBrush(colour ?? Violet);
        g.FillPath(fill, square);
        // Never thinner than 2 px; at 32 px, size / 9 gives about 3.6 px.
        using var pen = new Pen(Paper, Math.Max(2f, size / 9f));
        var inset = size * 0.28f;
        g.DrawLine(pen, inset, size - inset, inset, size * 0.5f);
        // The arch runs from 0.3 to 0.7 of the height, so its ends meet both legs at 0.5. At 32 px
        // the inset is about 9 px.
        g.DrawArc(pen, inset, size * 0.3f, size - inset * 2, size * 0.4f, 180, 180);
        g.DrawLine(pen, size - inset, size * 0.5f, size - inset, size - inset);
        return image;
    }

    /// <summary>The button that moves things on.</summary>
    public static Button GoButton(string text)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Size = new Size(180, 44),
            Padding = new Padding(12, 0, 12, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = Violet,
            ForeColor = Color.White,
            Font = Font(11f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
