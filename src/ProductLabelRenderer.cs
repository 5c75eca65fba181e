using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;

public static class ProductLabelRenderer
{
    /// <summary>
    /// Renders one label in millimetres, top to bottom. Each enabled field uses up height, and the
    /// method throws instead of clipping when the next field would pass the bottom margin.
    /// </summary>
    public static void Draw(Graphics g, ProductLabelTemplate t, ProductLabelContent item)
    {
        t.Validate();
        if (item == null || string.IsNullOrWhiteSpace(item.Name)) throw new ArgumentException("Ürün seçin.");
        // The DPI is read before PageUnit changes, so one module is a single device pixel. At 300
        // dpi that is 25.4 / 300 ≈ 0.085 mm.
        float dpi = g.DpiX;
        // Millimetres come from a scale on the world transform, and the fonts are sized in world
        // units (1 pt = 25.4/72 mm): libgdiplus (Mono) does not apply PageUnit to text. The scale
        // is appended, so a translation the caller set in millimetres still holds.
        var state = g.Save();
        g.PageUnit = GraphicsUnit.Pixel;
        g.ScaleTransform(dpi / 25.4f, g.DpiY / 25.4f, System.Drawing.Drawing2D.MatrixOrder.Append);
        g.Clear(Color.White);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        float margin = (float)t.Margin, w = (float)(t.Width - (decimal)2 * t.Margin), y = margin, bottom = (float)(t.Height - t.Margin);
        using (var letter = new Font("Arial", (float)t.FontSize * 25.4f / 72f, GraphicsUnit.World))
        using (var strong = new Font("Arial", (float)t.FontSize * 25.4f / 72f, FontStyle.Bold, GraphicsUnit.World))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
        {
            Action<string, Font, float> line = (text, font, height) =>
            {
                // The .01 mm slack lets float rounding at the exact bottom edge still count as a
                // fit.
                if (y + height > bottom + .01f) throw new ArgumentException("Seçilen alanlar etiket boyuna sığmıyor. Boyu artırın, yazıyı küçültün veya alanları kapatın.");
                // The text is filled as a path, which the world transform scales alike on a bitmap
                // and on a printer page; Mono's printer Graphics misplaces DrawString text there.
                using (var path = new System.Drawing.Drawing2D.GraphicsPath()) { path.AddString(text ?? "", font.FontFamily, (int)font.Style, font.Size, new RectangleF(margin, y, w, height), sf); g.FillPath(Brushes.Black, path); }
                y += height;
            };
            // Line height is 1.25 times the font size in millimetres (1 pt = 25.4/72 mm). A 10 pt
            // font gives about 4.41 mm.
            float step = (float)t.FontSize * 25.4f / 72f * 1.25f;
            if (t.ShowBusiness) line(item.Business, letter, step);
            if (t.ShowName) line(item.Name, letter, step * 1.4f);
            if (t.ShowPrice) line(item.Price.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL" + (string.IsNullOrEmpty(item.Unit) ? "" : " / " + item.Unit), strong, step * 1.1f);
            // Space for the code text is reserved here so the barcode height leaves room for it
            // below the bars.
            var codeHeight = t.ShowCode ? step : 0;
            if (t.ShowBarcode)
            {
                var bits = ProductLabelBarcode.Encode(item.Barcode, t.BarcodeType);
                // Bars are capped at 14 mm and take whatever height is left above the code line.
                var barHeight = Math.Min(14f, bottom - y - codeHeight);
                if (barHeight < 6f) throw new ArgumentException("Barkod için en az 6 mm yükseklik bırakın; etiket boyunu artırın veya alan azaltın.");
                // Each bar width is a whole number of device pixels, so every module prints the
                // same width. For a 40 mm usable width, 300 dpi and 95 modules, 40 / 0.0847 / 95
                // gives floor 4, so each module is about 0.339 mm.
                var module = 25.4f / dpi; var moduleCount = (int)Math.Floor(w / module / bits.Length); var actual = moduleCount * module;
                // Narrower than 0.24 mm per module is treated as unreadable, even when it would
                // fit in whole pixels.
                if (moduleCount < 1 || actual < .24f) throw new ArgumentException("Barkod bu etiket enine okunaklı sığmıyor. Eni artırın veya uygun EAN barkod türünü seçin.");
                // Rounding each module down leaves some spare width, and this centres the barcode
                // within the margins.
                var x0 = margin + (w - actual * bits.Length) / 2;
                for (int i = 0; i < bits.Length; i++) if (bits[i] == '1') g.FillRectangle(Brushes.Black, x0 + i * actual, y, actual, barHeight);
                y += barHeight;
            }
            if (t.ShowCode) line(item.Barcode, letter, codeHeight);
        }
        g.Restore(state);
    }

    public static System.Drawing.Bitmap Preview(ProductLabelTemplate t, ProductLabelContent item)
    {
        // The bitmap is sized from millimetres at a fixed 300 dpi and rounded up, so the label is
        // never cropped.
        t.Validate(); int w = (int)Math.Ceiling((double)t.Width / 25.4 * 300), h = (int)Math.Ceiling((double)t.Height / 25.4 * 300);
        var bitmap = new Bitmap(w, h); bitmap.SetResolution(300, 300);
        // The bitmap is handed to the caller only on success. On failure it is disposed and the
        // exception is passed on.
        try { using (var g = Graphics.FromImage(bitmap)) Draw(g, t, item); return bitmap; } catch { bitmap.Dispose(); throw; }
    }

    public static PrintDocument Document(ProductLabelTemplate t, ProductLabelContent item, int copies)
    {
        return BatchDocument(t, new ProductLabelBatchPlan(new[] { new ProductLabelBatchEntry { Item = item, Copies = copies } }));
    }

    public static PrintDocument BatchDocument(ProductLabelTemplate template, ProductLabelBatchPlan plan)
    {
        if (template == null || plan == null) throw new ArgumentException("Şablon ve baskı listesi gerekli.");
        // The template is cloned, so edits made after the document is built do not change pages
        // already queued for printing.
        var t = WireJson.Clone(template); t.Validate();
        var doc = new PrintDocument();
        try
        {
            doc.DocumentName = plan.ProductCount == 1 ? "SysaNix ürün etiketi" : "SysaNix toplu etiket";
            // Mono throws NullReferenceException for a printer that is not installed, so the name is
            // checked against the installed printers first.
            if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(t.Printer ?? "")) throw new ArgumentException("Windows yazıcısı bulunamadı. Sürücüyü kurup yazıcıları yenileyin.");
            doc.PrinterSettings.PrinterName = t.Printer;
            if (!doc.PrinterSettings.IsValid) throw new ArgumentException("Windows yazıcısı bulunamadı. Sürücüyü kurup yazıcıları yenileyin.");
            // A driver paper size counts as a match when both sides are within 0.6 mm of the
            // label. PaperSize uses hundredths of an inch.
            var paperSize = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => Math.Abs((decimal)p.Width * 25.4m / 100 - t.Width) < .6m && Math.Abs((decimal)p.Height * 25.4m / 100 - t.Height) < .6m);
            doc.DefaultPageSettings.PaperSize = paperSize ?? t.Paper();
            doc.DefaultPageSettings.Landscape = false;
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // Copies are expanded by the batch cursor, one page per label, so the driver copy
            // count stays at 1.
            doc.PrinterSettings.Copies = 1;
            // Mono has no measurement graphics for a printer (NotImplementedException); there the
            // labels are measured on a bitmap's Graphics at the printer's resolution, or 300 dpi.
            float dpiX, dpiY;
            try { using (var measurement = doc.PrinterSettings.CreateMeasurementGraphics()) { dpiX = measurement.DpiX; dpiY = measurement.DpiY; } }
            catch (NotImplementedException)
            {
                var resolution = doc.DefaultPageSettings.PrinterResolution;
                dpiX = resolution != null && resolution.X > 0 ? resolution.X : 300; dpiY = resolution != null && resolution.Y > 0 ? resolution.Y : dpiX;
            }
            plan.ValidateRenderable(t, dpiX, dpiY);
            var cursor = new ProductLabelBatchCursor(plan);
            // The cursor is reset at each print start, so the same document can be printed again
            // or previewed and then printed.
            doc.BeginPrint += (s, e) => cursor.Reset();
            doc.PrintPage += (s, e) =>
            {
                // PageBounds is in hundredths of an inch. A difference of more than 1.5 mm means
                // the driver used a different paper size, and the page is rejected rather than
                // printed misaligned.
                if (Math.Abs((decimal)e.PageBounds.Width * .254m * 100 / 100 - t.Width) > 1.5m || Math.Abs((decimal)e.PageBounds.Height * .254m * 100 / 100 - t.Height) > 1.5m)
                    throw new ArgumentException("Yazıcı sürücüsü seçilen etiket ölçüsünü değiştirdi. Sürücü kağıt ayarını etiket ölçüsüyle eşleştirin.");
                // The graphics state is restored after each page, so the unit and translation do
                // not carry over to the next page.
                var state = e.Graphics.Save();
                try
                {
                    e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                    // Shifts the origin by the printer's unprintable margin, so that millimetre 0
                    // lines up with the physical paper edge.
                    e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX * 25.4f / 100, -e.PageSettings.HardMarginY * 25.4f / 100);
                    Draw(e.Graphics, t, cursor.Current);
                    cursor.Advance();
                    e.HasMorePages = cursor.HasMore;
                }
                finally { e.Graphics.Restore(state); }
            };
            return doc;
        }
        catch { doc.Dispose(); throw; }
    }
}
