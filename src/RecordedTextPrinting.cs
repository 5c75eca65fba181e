using System;
using System.Drawing;
using System.Drawing.Printing;

public static class RecordedTextPrinting
{
    public static void Attach(PrintDocument doc, string text)
    {
        if (doc == null || string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Yazdırılacak belge metni gerekli.");
        // Resetting on BeginPrint lets the same document be printed or previewed again from the
        // start.
        string remaining = text;
        doc.BeginPrint += (s, e) => remaining = text;
        doc.PrintPage += (s, e) => {
            using (var f = new Font("Segoe UI", 10))
            {
                if (e.Graphics == null || e.MarginBounds.Width <= 0 || e.MarginBounds.Height <= 0)
                    throw new ArgumentException("Yazdırılabilir sayfa alanı yok; kağıt ve kenar boşluklarını kontrol edin.");
                RectangleF bounds = e.MarginBounds;
                int count, lines;
                // The count of characters that fit in the margin box decides the page break; the
                // rest carries over to the next page.
                e.Graphics.MeasureString(remaining, f, bounds.Size, StringFormat.GenericTypographic, out count, out lines);
                // A zero count would repeat the same page forever, so it throws instead.
                if (count <= 0)
                    throw new ArgumentException("Belge bu kağıt alanına sığmıyor; kağıt ve kenar boşluklarını kontrol edin.");
                e.Graphics.DrawString(remaining.Substring(0, count), f, Brushes.Black, bounds, StringFormat.GenericTypographic);
                remaining = remaining.Substring(count);
                e.HasMorePages = remaining.Length > 0;
            }
        };
    }
}
