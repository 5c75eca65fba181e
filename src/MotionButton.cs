using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class MotionButton : System.Windows.Forms.Button
{
    readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 16 };
    float hover;
    bool inside;
    public bool Primary;
    public string Glyph = "";

    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
    {
        System.Drawing.Size text = System.Windows.Forms.TextRenderer.MeasureText(Text, Font);
        System.Drawing.Size preferred = base.GetPreferredSize(proposedSize);
        return new System.Drawing.Size(Math.Max(preferred.Width, text.Width + 30), Math.Max(preferred.Height, text.Height + 18));
    }

    public MotionButton()
    {
        SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        Cursor = System.Windows.Forms.Cursors.Hand;
        animation.Tick += (s, e) =>
        {
            // Each 16 ms tick moves hover by 0.12, so a full fade takes about 9 ticks, roughly 140
            // ms.
            hover += (inside ? 1 : -1) * 0.12f;
            hover = Math.Max(0, Math.Min(1, hover));
            Invalidate();
            // The timer stops once hover is clamped at 0 or 1 and restarts on the next enter or
            // leave.
            if (hover == 0 || hover == 1) animation.Stop();
        };
        MouseEnter += (s, e) => { inside = true; animation.Start(); };
        MouseLeave += (s, e) => { inside = false; animation.Start(); };
    }
    /// <summary>
    /// Linear blend of the RGB channels from a (t = 0) to b (t = 1). The alpha channel is always
    /// opaque.
    /// </summary>
    static System.Drawing.Color Mix(System.Drawing.Color a, System.Drawing.Color b, float t)
    {
        return System.Drawing.Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }
    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Inset by one pixel and shrunk by 3 so the anti-aliased border stays inside the control.
        RectangleF rect = new RectangleF(1f, 1f, Width - 3, Height - 3);
        using (GraphicsPath path = new GraphicsPath())
        {
            // Used as the arc's bounding size, so each corner radius is 7 pixels.
            float r = 14f;
            path.AddArc(rect.X, rect.Y, r, r, 180, 90);
            path.AddArc(rect.Right - r, rect.Y, r, r, 270, 90);
            path.AddArc(rect.Right - r, rect.Bottom - r, r, r, 0, 90);
            path.AddArc(rect.X, rect.Bottom - r, r, r, 90, 90);
            path.CloseFigure();
            System.Drawing.Color top = Primary ? Mix(System.Drawing.Color.FromArgb(64, 92, 172), System.Drawing.Color.FromArgb(86, 115, 203), hover) : Mix(System.Drawing.Color.White, System.Drawing.Color.FromArgb(231, 236, 250), hover);
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(top)) e.Graphics.FillPath(brush, path);
            using (System.Drawing.Pen pen = new System.Drawing.Pen(Primary ? top : System.Drawing.Color.FromArgb(218, 224, 236))) e.Graphics.DrawPath(pen, path);
            // Keeps 12 pixels of padding on each side before the text is ellipsised.
            System.Drawing.Rectangle textRect = new System.Drawing.Rectangle(12, 0, Width - 24, Height);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, Text, Font, textRect, Primary ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(43, 55, 82), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (Focused)
            {
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(134, 155, 211))) e.Graphics.DrawRectangle(pen, 4, 4, Width - 9, Height - 9);
            }
        }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) animation.Dispose();
        base.Dispose(disposing);
    }
}
