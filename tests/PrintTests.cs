using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Labels, scale barcodes and the live scale through the program's own classes, as the label page,
// the scale barcode page and the live scale dialog use them.
public class PrintTests
{
    /// <summary>
    /// Indexed by digit. ReadEan13 looks codes up here directly, inverted, and inverted and
    /// reversed.
    /// </summary>
    static readonly string[] EanL = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    /// <summary>
    /// Indexed by the first digit: the L/G order of the six left-half digits.
    /// </summary>
    static readonly string[] EanFirst = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    // Reads an EAN-13 module pattern back to its digits: L and G code the left half (their order
    // gives the first digit), R = L inverted codes the right half.
    static string ReadEan13(string bits)
    {
        // 95 modules = 3 start + 6 × 7 + 5 centre + 6 × 7 + 3 end.
        Assert.Equal(95, bits.Length);
        Assert.Equal("101", bits.Substring(0, 3));
        // The centre guard starts at 3 + 6 × 7 = 45.
        Assert.Equal("01010", bits.Substring(45, 5));
        // The end guard starts at 45 + 5 + 6 × 7 = 92.
        Assert.Equal("101", bits.Substring(92, 3));
        string parity = "", digits = "";
        for (int i = 0; i < 6; i++)
        {
            var s = bits.Substring(3 + 7 * i, 7);
            // A G code is an L code inverted and reversed, so undoing both finds its digit in the
            // L table.
            int l = Array.IndexOf(EanL, s), g = Array.IndexOf(EanL, new string(s.Reverse().Select(c => c == '1' ? '0' : '1').ToArray()));
            Assert.True(l >= 0 || g >= 0, "Sol yarıda okunamayan basamak");
            parity += l >= 0 ? "L" : "G"; digits += l >= 0 ? l : g;
        }
        for (int i = 0; i < 6; i++)
        {
            // The right half starts at 50, after the centre guard. An R code is only inverted, not
            // reversed.
            int r = Array.IndexOf(EanL, new string(bits.Substring(50 + 7 * i, 7).Select(c => c == '1' ? '0' : '1').ToArray()));
            Assert.True(r >= 0, "Sağ yarıda okunamayan basamak");
            digits += r;
        }
        // An L/G order not in EanFirst gives -1 here, so the digits read can't match an expected
        // barcode.
        return Array.IndexOf(EanFirst, parity) + digits;
    }

    /// <summary>
    /// Tests get valid barcodes from the program's own check digit instead of hand-worked ones.
    /// </summary>
    static string ScaleBarcode(string first12) { return first12 + BusinessData.Ean13Check(first12); }

    [Fact]
    public void LabelTemplateIsValidatedAndItsBarcodeReadsBack()
    {
        new ProductLabelTemplate { Name = "50 x 30 mm", Width = 50, Height = 30 }.Validate();
        // Validate refuses each of these with ArgumentException: width 10, font size 30, and
        // barcode type QR.
        Assert.Throws<ArgumentException>(() => new ProductLabelTemplate { Width = 10, Height = 30 }.Validate());
        Assert.Throws<ArgumentException>(() => new ProductLabelTemplate { Width = 50, Height = 30, FontSize = 30 }.Validate());
        Assert.Throws<ArgumentException>(() => new ProductLabelTemplate { Width = 50, Height = 30, BarcodeType = "QR" }.Validate());
        Assert.Equal("8690000000012", ReadEan13(ProductLabelBarcode.Encode("8690000000012", "Otomatik")));
        // This code fails EAN-13 (refused below), so "Otomatik" encodes it another way. 123 = 10
        // symbols of 11 modules plus a 13-module stop.
        Assert.Equal(123, ProductLabelBarcode.Encode("8690000000011", "Otomatik").Length);
        Assert.Equal("4006381333931", ReadEan13(ProductLabelBarcode.Encode("4006381333931", "EAN-13")));
        // 67 = 3 + 4 × 7 + 5 + 4 × 7 + 3, the EAN-8 layout for an 8-digit code.
        Assert.Equal(67, ProductLabelBarcode.Encode("96385074", "Otomatik").Length);
        Assert.Throws<ArgumentException>(() => ProductLabelBarcode.Encode("8690000000011", "EAN-13"));
        Assert.Throws<ArgumentException>(() => ProductLabelBarcode.Encode("", "Otomatik"));
        // A letter outside the Code 128 character set is refused.
        Assert.Throws<ArgumentException>(() => ProductLabelBarcode.Encode("ŞEKER", "Code 128"));
        // Code 128 set B: start B (211214), "A" (111323), check symbol, stop; 11 modules a symbol.
        var code = ProductLabelBarcode.Encode("A-1", "Otomatik");
        // 5 symbols × 11 + 13 for the stop = 68.
        Assert.Equal((1 + 3 + 1) * 11 + 13, code.Length);
        Assert.StartsWith("11010010000", code);
        Assert.EndsWith("1100011101011", code);
    }

    [Fact]
    public void LabelPreviewIsDrawnAtThreeHundredDpiAndABatchOfThreeIsPlanned()
    {
        var template = new ProductLabelTemplate { Name = "50 x 30 mm", Width = 50, Height = 30, ShowBusiness = true };
        var item = new ProductLabelContent { Business = "Örnek işletme", Name = "USB-C kablo", Barcode = "8690000000011", Price = 150, Unit = "Adet" };
        using (var image = ProductLabelRenderer.Preview(template, item))
        {
            // 50 / 25.4 × 300 ≈ 590.6 and 30 / 25.4 × 300 ≈ 354.3. So 591 × 355 means the size is
            // rounded up.
            Assert.Equal(591, image.Width);
            Assert.Equal(355, image.Height);
            int dark = 0;
            // Every third pixel both ways (a ninth of them) is enough to tell a drawn label from a
            // blank one.
            for (int x = 0; x < image.Width; x += 3) for (int y = 0; y < image.Height; y += 3) if (image.GetPixel(x, y).GetBrightness() < .5f) dark++;
            Assert.True(dark > 100, "Önizlemede çizim yok");
        }
        // A 20 × 15 label is refused at preview.
        Assert.Throws<ArgumentException>(() => ProductLabelRenderer.Preview(new ProductLabelTemplate { Width = 20, Height = 15 }, item));
        var plan = new ProductLabelBatchPlan(new[] { new ProductLabelBatchEntry { Item = item, Copies = 2 }, new ProductLabelBatchEntry { Item = new ProductLabelContent { Name = "Mouse", Barcode = "8690000000028", Price = 325 }, Copies = 1 } });
        Assert.Equal(3, plan.TotalCopies);
        // PageAt is zero-based, and each entry repeats for its copies. Pages 0 and 1 are the
        // cable, page 2 the mouse.
        Assert.Equal("USB-C kablo", plan.PageAt(1).Name);
        Assert.Equal("Mouse", plan.PageAt(2).Name);
        plan.ValidateRenderable(template);
        // Zero copies fail when the plan is built. A missing barcode fails only when checked
        // against a template.
        Assert.Throws<ArgumentException>(() => new ProductLabelBatchPlan(new[] { new ProductLabelBatchEntry { Item = item, Copies = 0 } }));
        Assert.Throws<ArgumentException>(() => new ProductLabelBatchPlan(new[] { new ProductLabelBatchEntry { Item = new ProductLabelContent { Name = "Barkodsuz" }, Copies = 1 } }).ValidateRenderable(template));
    }

    [Fact]
    public void ScaleRuleDecodesABarcodeToItemAndWeightWhichIsSold()
    {
        var d = BusinessData.Seed();
        d.AddScaleRule("21", "Tartılı ürün", 100);
        d.MapScaleProduct("21", "00123", "ST-003");
        d.Validate();
        // Prefix 21, product code 00123, value 00250. 250 / divisor 100 = 2.5.
        var scanned = d.DecodeBarcode(ScaleBarcode("210012300250"));
        Assert.Equal("ST-003", scanned.Item);
        Assert.Equal(2.5m, scanned.Qty);
        Assert.True(scanned.Encoded);
        var plain = d.DecodeBarcode("8690000000028");
        Assert.Equal("ST-002", plain.Item);
        Assert.Equal(1m, plain.Qty);
        // 2.5 × 210 = 525 is the total, paid in full.
        d.RetailSale("TARTI-1", "Örnek müşteri", new List<CartLine> { new CartLine { Item = scanned.Item, Qty = scanned.Qty, Price = 210, VatRate = 20, TaxIncluded = true } }, 0, 525, 0, 525, false);
        // 27.5 after selling 2.5 means the seed holds 30 of ST-003 in Merkez.
        Assert.Equal(27.5m, d.Stock("ST-003", "Merkez"));
        Assert.Contains("21;Tartılı ürün;100;00123;ST-003;A4 kağıt (örnek)", d.ScaleBarcodeCsv());
        // The same prefix can't be added twice, and divisor 1000 is refused.
        Assert.Throws<ArgumentException>(() => d.AddScaleRule("21", "İkinci", 10));
        Assert.Throws<ArgumentException>(() => d.AddScaleRule("22", "Bölen", 1000));
        // The seed's item barcodes start with 86, so a rule for 86 would stop them scanning.
        Assert.Throws<ArgumentException>(() => d.AddScaleRule("86", "Çakışan", 100));
        // The product code must be the full five digits.
        Assert.Throws<ArgumentException>(() => d.MapScaleProduct("21", "123", "ST-003"));
        // A later item card whose 13-digit barcode starts with a rule's prefix is refused too.
        d.Items.Add(new ItemCard { Id = "ST-099", Name = "Çakışan ürün", Barcode = "2112345678906", Price = 10 });
        Assert.Contains("normal barkodla çakışıyor", Assert.Throws<InvalidDataException>(() => d.Validate()).Message);
    }

    [Fact]
    public void MalformedScaleBarcodeIsRefused()
    {
        var d = BusinessData.Seed();
        d.AddScaleRule("21", "Tartılı ürün", 100);
        d.MapScaleProduct("21", "00123", "ST-003");
        var good = ScaleBarcode("210012300250");
        // Adding 1 mod 10 always changes the check digit and keeps one digit (9 becomes 0).
        var wrongCheck = good.Substring(0, 12) + (char)('0' + (good[12] - '0' + 1) % 10);
        Assert.Contains("kontrol", Assert.Throws<ArgumentException>(() => d.DecodeBarcode(wrongCheck)).Message);
        // Product code 00999 has no mapping.
        Assert.Contains("eşleştirilmemiş", Assert.Throws<ArgumentException>(() => d.DecodeBarcode(ScaleBarcode("210099900250"))).Message);
        // A zero weight field is refused.
        Assert.Throws<ArgumentException>(() => d.DecodeBarcode(ScaleBarcode("210012300000")));
        // 11 digits, too short.
        Assert.Throws<ArgumentException>(() => d.DecodeBarcode("21001230025"));
        Assert.Throws<ArgumentException>(() => d.DecodeBarcode(" "));
    }

    [Fact]
    public void LiveScaleLinesOfTheStAndSicsProfiles()
    {
        var st = LiveScaleParser.Parse("ST,GS,+  1.250kg", "ST");
        Assert.True(st.Stable); Assert.Equal(1.25m, st.Value); Assert.Equal("kg", st.Unit);
        Assert.Equal(1.25m, st.Quantity("kg"));
        // Converting kg to gram multiplies by 1000.
        Assert.Equal(1250m, st.Quantity("gram"));
        var moving = LiveScaleParser.Parse("US,NT,-0.020kg", "ST");
        Assert.False(moving.Stable); Assert.Equal(-0.02m, moving.Value);
        var sics = LiveScaleParser.Parse("S S      0.500 kg", "SICS");
        Assert.True(sics.Stable); Assert.Equal(0.5m, sics.Value);
        var grams = LiveScaleParser.Parse("S D    480 g", "SICS");
        // 480 g read as kg is 0.48.
        Assert.False(grams.Stable); Assert.Equal(0.48m, grams.Quantity("kg"));
        // The line must match the chosen profile; a SICS line under ST is refused.
        Assert.Throws<ArgumentException>(() => LiveScaleParser.Parse("S S      0.500 kg", "ST"));
        // An overload status is refused, and its message names the status.
        Assert.Contains("OL", Assert.Throws<ArgumentException>(() => LiveScaleParser.Parse("OL,GS,+ 99.999kg", "ST")).Message);
        Assert.Contains("S +", Assert.Throws<ArgumentException>(() => LiveScaleParser.Parse("S +", "SICS")).Message);
        Assert.Throws<ArgumentException>(() => LiveScaleParser.Parse("ST,GS,+  1.234kg", "ST").Quantity("kg"));
        Assert.Throws<ArgumentException>(() => st.Quantity("Adet"));
        // Over TCP a host name is refused. The dialog test shows the message asks for an IP
        // address.
        Assert.Throws<ArgumentException>(() => new LiveScaleSettings { Transport = "TCP", Address = "terazi" }.Validate());
    }

    /// <summary>A scale on TCP: four settling lines, then the stable 1.250 kg, one line every 100 ms.</summary>
    internal static TcpListener Scale(int count, string settling, out int port)
    {
        // Port 0 lets the system choose a free port, read back below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A background thread won't keep the test process alive if nothing ever connects.
        new Thread(() =>
        {
            try
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                    for (int i = 0; i < count; i++)
                    {
                        // With settling "0.9" the first lines read 0.900 kg, 0.910 kg, 0.920 kg
                        // and 0.930 kg, all unstable. Then 1.250 kg stable, each line ending CRLF.
                        var line = Encoding.ASCII.GetBytes((i < 4 ? "US,GS,+  " + settling + i + "0kg" : "ST,GS,+  1.250kg") + "\r\n");
                        stream.Write(line, 0, line.Length);
                        Thread.Sleep(100);
                    }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return listener;
    }

    [Fact]
    public void LiveScaleConnectionOverTcpGivesTheStableWeight()
    {
        // 40 lines at 100 ms give about 4 s of data. The loop below waits at most 50 × 100 ms.
        var listener = Scale(40, "0.9", out int port);
        using (var connection = new LiveScaleConnection())
        {
            var settings = new LiveScaleSettings { Transport = "TCP", Address = "127.0.0.1", TcpPort = port, Profile = "ST" };
            connection.Start(settings);
            LiveScaleReading reading = null;
            // Until a reading has arrived, Current throws InvalidOperationException and the loop
            // tries again.
            for (int i = 0; i < 50 && reading == null; i++) { Thread.Sleep(100); try { reading = connection.Current(); } catch (InvalidOperationException) { } }
            Assert.NotNull(reading);
            Assert.True(reading.Stable);
            Assert.Equal(1.25m, reading.Quantity("kg"));
        }
        listener.Stop();
    }

    internal static string Run(string file, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // A nonzero exit gives null. Callers treat that as missing, e.g. no "PDF" queue for
            // lpstat -p.
            return p.ExitCode == 0 ? text : null;
        }
    }

    // The device is Debian's CUPS with its PDF printer (cups-daemon, cups-client,
    // printer-driver-cups-pdf): the scheduler is started and the "PDF" queue made when missing.
    internal static void PdfPrinter()
    {
        // Fails at once with the packages to install, not later on a missing file.
        Assert.True(File.Exists("/usr/sbin/cupsd") && File.Exists("/usr/lib/cups/backend/cups-pdf"), "CUPS ve PDF yazıcısı gerekli: cups-daemon, cups-client, printer-driver-cups-pdf");
        // The scheduler is started when not running, then given up to 5 s to come up.
        if (Run("lpstat", "-r") == null || !Run("lpstat", "-r").Contains("is running")) { Run("/usr/sbin/cupsd", ""); for (int i = 0; i < 50 && (Run("lpstat", "-r") ?? "").Contains("not running"); i++) Thread.Sleep(100); }
        // -E enables the new queue and lets it accept jobs.
        if (Run("lpstat", "-p PDF") == null) Assert.NotNull(Run("lpadmin", "-p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_noopt.ppd"));
    }

    internal static int PdfPages(string path)
    {
        // Ghostscript prints the page count. -dNOSAFER is needed for PostScript to open the file
        // by name.
        var text = Run("gs", "-q -dNODISPLAY -dNOSAFER -c \"(" + path + ") (r) file runpdfbegin pdfpagecount = quit\"");
        // -1 on failure, so callers retry it like a half-written file.
        return text == null ? -1 : int.Parse(text.Trim());
    }

    [Fact]
    public void BatchOfThreeLabelsIsPrintedToThePdfPrinter()
    {
        PdfPrinter();
        // cups-pdf writes into ~/PDF, anonymous jobs into its spool.
        var folders = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF"), "/var/spool/cups-pdf/ANONYMOUS" };
        // One second back so a file stamped within clock granularity of the start still counts.
        var start = DateTime.UtcNow.AddSeconds(-1);
        var template = new ProductLabelTemplate { Name = "50 x 30 mm", Width = 50, Height = 30, Printer = "PDF" };
        var plan = new ProductLabelBatchPlan(new[] {
            new ProductLabelBatchEntry { Item = new ProductLabelContent { Name = "USB-C kablo", Barcode = "8690000000012", Price = 150, Unit = "Adet" }, Copies = 2 },
            new ProductLabelBatchEntry { Item = new ProductLabelContent { Name = "Mouse", Barcode = "8690000000028", Price = 325, Unit = "Adet" }, Copies = 1 } });
        using (var doc = ProductLabelRenderer.BatchDocument(template, plan)) doc.Print();
        string pdf = null;
        // Waits up to 300 × 100 ms for CUPS to write the file.
        for (int i = 0; i < 300 && pdf == null; i++)
        {
            Thread.Sleep(100);
            pdf = folders.Where(Directory.Exists).SelectMany(x => Directory.GetFiles(x, "*.pdf")).FirstOrDefault(x => File.GetLastWriteTimeUtc(x) >= start && new FileInfo(x).Length > 0);
        }
        Assert.NotNull(pdf);
        int pages = -1;
        // A non-empty file may still be incomplete, so the count is retried until it is 3.
        for (int i = 0; i < 50 && pages != 3; i++) { pages = PdfPages(pdf); if (pages != 3) Thread.Sleep(100); }
        Assert.Equal(3, pages);
        // An unknown printer is refused when the document is built, before any job is queued.
        Assert.Throws<ArgumentException>(() => ProductLabelRenderer.BatchDocument(new ProductLabelTemplate { Name = "x", Width = 50, Height = 30, Printer = "Olmayan yazıcı" }, plan));
    }
}

// Through the client's own pages in --demo: the printer page and the receipt printed to the
// CUPS PDF printer, the label page and its batch dialog, the scale barcode page and the till, and
// the live scale dialog over TCP, as the module tree opens them.
[Collection("client")]
public class PrintPageTests
{
    static void Nav(Client c, string page) { c.Invoke("LiveNavigate", page); }
    static string ScaleBarcode(string first12) { return first12 + BusinessData.Ean13Check(first12); }
    /// <summary>Clicks the button whose text, its line breaks read as spaces, begins with text (the till's buttons carry their key below).</summary>
    static void Press(Control root, string text)
    {
        // Whitespace is collapsed, so text with a space matches a caption split across lines.
        var b = Client.All(root).OfType<Button>().FirstOrDefault(x => System.Text.RegularExpressions.Regex.Replace(x.Text, @"\s+", " ").Trim().StartsWith(text));
        if (b == null) throw new InvalidOperationException("Düğme yok: " + text); b.PerformClick();
    }
    /// <summary>
    /// The input's message label is the control step places after it in the parent's order.
    /// </summary>
    static Label After(Control input, int step = 1) { return (Label)input.Parent.Controls[input.Parent.Controls.GetChildIndex(input) + step]; }

    /// <summary>Hands the next window to then once ready holds for it; until then the answer waits a tick of the harness and asks again.</summary>
    static Action<Form> When(Client c, Func<Form, bool> ready, Action<Form> then, string what)
    {
        int ticks = 0; Action<Form> wait = null;
        // A window not yet ready re-queues this same answer, so it is offered again next tick.
        // After 300 tries it throws with the window's text.
        wait = f => { if (ready(f)) { then(f); return; } if (++ticks > 300) throw new TimeoutException(what + ": " + Client.TextOf(f)); c.Answer(wait); };
        return wait;
    }

    /// <summary>The PDF the PDF printer wrote after start (cups-pdf writes into ~/PDF, anonymous jobs into its spool).</summary>
    static string NewPdf(DateTime start)
    {
        var folders = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF"), "/var/spool/cups-pdf/ANONYMOUS" };
        for (int i = 0; i < 300; i++)
        {
            // The newest match is taken, since an earlier job since start may also be there.
            var pdf = folders.Where(Directory.Exists).SelectMany(x => Directory.GetFiles(x, "*.pdf")).Where(x => File.GetLastWriteTimeUtc(x) >= start && new FileInfo(x).Length > 0).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
            if (pdf != null) return pdf;
            Thread.Sleep(100);
        }
        throw new TimeoutException("PDF yazıcısı dosya yazmadı.");
    }

    [Fact]
    public void TheReceiptOfASaleIsPrintedToThePdfPrinterWithTheRecordedProfile()
    {
        PrintTests.PdfPrinter();
        using (var c = new Client(BusinessData.Seed()))
        {
            // "Cihaz ayarları": the receipt gets the PDF printer, 80 mm thermal paper, upright; saved for this user.
            c.Answer(DialogResult.OK);
            c.Do(() =>
            {
                Nav(c, "Cihaz ayarları");
                var combos = Client.All(c.Page).OfType<ComboBox>().ToList();
                combos.Single(x => x.Items.Contains("Satış fişi")).SelectedItem = "Satış fişi";
                combos.Single(x => x.Items.Contains("PDF")).SelectedItem = "PDF";
                combos.Single(x => x.Items.Contains("Termal 80 mm")).SelectedItem = "Termal 80 mm";
                // The combo offering "Yatay" is the orientation box.
                combos.Single(x => x.Items.Contains("Yatay")).SelectedItem = "Dikey";
                Client.Click(c.Page, "Profili bu kullanıcı için kaydet");
            });
            Assert.EndsWith(": Bu belge için yazıcı/kâğıt seçiminiz bu bilgisayarda ve kullanıcı hesabınızda korunur.", c.Dialogs.Last());
            // The page opened again reads the profile back from the user's preferences.
            c.Do(() =>
            {
                // Leaving and reopening the page rebuilds it, so the values come from stored
                // preferences.
                Nav(c, "Başlangıç"); Nav(c, "Cihaz ayarları");
                var combos = Client.All(c.Page).OfType<ComboBox>().ToList();
                // Choosing the document again loads its saved profile.
                combos.Single(x => x.Items.Contains("Satış fişi")).SelectedItem = "Satış fişi";
                Assert.Equal("PDF", combos.Single(x => x.Items.Contains("PDF")).Text);
                Assert.Equal("Termal 80 mm", combos.Single(x => x.Items.Contains("Termal 80 mm")).Text);
            });
            // A cash sale at the till; its receipt window goes to the Windows print dialog, and the
            // job is sent from the print preview (Mono's preview print button is a stub, so the
            // answer prints the preview's own document as that button does on Windows).
            var start = DateTime.UtcNow.AddSeconds(-1);
            string printer = null, preview = null;
            // Answers come in order: the sale, its approval, the receipt window (text kept, then
            // print settings), the print dialog, and the preview, which may take several ticks to
            // appear.
            c.Answer(d => Client.Click(d, "Satışı kaydet")).Answer(d => Client.Click(d, "Onayla ve kaydet"))
             .Answer(d => { preview = Client.All(d).OfType<TextBox>().First().Text; Client.Click(d, "Windows yazdırma ayarları"); Client.Close(d, DialogResult.OK); })
             .Answer(d => { printer = Client.All(d).OfType<ComboBox>().First().Text; Client.Click(d, "OK"); })
             .Answer(When(c, f => f is PrintPreviewDialog, f => { ((PrintPreviewDialog)f).Document.Print(); Client.Close(f, DialogResult.OK); }, "Önizleme"));
            c.Do(() =>
            {
                Nav(c, "Barkodlu satış");
                Client.All(c.Page).OfType<BarcodeInput>().Single().Text = "8690000000011";
                Client.Click(c.Page, "Barkodu ekle (Enter / Tab)"); Press(c.Page, "Peşin sat");
            });
            Assert.Equal("PDF", printer);
            Assert.Contains("USB-C kablo (örnek)", preview);
            var sale = c.Data.Entries.Single(x => x.Type == "Satış" && !x.Cancelled);
            Assert.Equal(150m, sale.Amount);
            var pdf = NewPdf(start);
            string text = null;
            // The file may still be being written, so extraction is retried for up to 5 s.
            for (int i = 0; i < 50 && (text == null || !text.Contains("USB-C")); i++) { text = PrintTests.Run("pdftotext", "\"" + pdf + "\" -"); if (text == null || !text.Contains("USB-C")) Thread.Sleep(100); }
            // (Under Mono the PDF's text layer drops some Turkish letters, so ASCII words are looked for.)
            Assert.Contains("kaydedildi", text);
            Assert.Contains("USB-C", text);
            // The recorded thermal paper: 80 mm wide (227 points).
            Assert.Matches(@"Page size:\s+22[67](\.\d+)? x ", PrintTests.Run("pdfinfo", "\"" + pdf + "\""));
        }
    }

    [Fact]
    public void ALabelIsPreviewedAndABatchOfThreeIsPrintedFromTheLabelPage()
    {
        PrintTests.PdfPrinter();
        using (var c = new Client(BusinessData.Seed()))
        {
            c.Do(() =>
            {
                Nav(c, "Etiket ve barkod yazdırma");
                var page = c.Page;
                Assert.Equal("50 x 30 mm", Client.Input(page, "Hazır / kayıtlı şablon").Text);
                Client.Fill(page, "Etiketi basılacak ürün", "Kablosuz mouse (örnek) | Kod ST-002 | 8690000000028");
                Client.Fill(page, "Barkod biçimi", "Otomatik");
                Client.Click(page, "Önizlemeyi güncelle");
                var picture = Client.All(page).OfType<PictureBox>().Single(x => x.Name == "product-label-preview");
                Func<string> status = () => Client.All(page).OfType<Label>().Select(x => x.Text).First(x => x.StartsWith("Önizleme") || x.StartsWith("Şablonu"));
                // On failure the page's own status explains the missing image.
                Assert.True(picture.Image != null, status());
                Assert.Equal(591, picture.Image.Width); Assert.Equal(355, picture.Image.Height);
                Assert.StartsWith("Önizleme güncel.", status());
                // As EAN-13 the item's barcode is refused for its check digit, with the reason on the page.
                Client.Fill(page, "Barkod biçimi", "EAN-13");
                Client.Click(page, "Önizlemeyi güncelle");
                // A refused preview clears the picture.
                Assert.Null(picture.Image);
                Assert.Equal("Önizleme oluşturulamadı: EAN-13 kontrol basamağı hatalı: 8690000000028", status());
                Client.Fill(page, "Barkod biçimi", "Otomatik");
            });
            var start = DateTime.UtcNow.AddSeconds(-1);
            string summary = null, previewed = null, confirm = null; var lines = new List<string>();
            c.Answer(d =>
            {
                var grid = Client.All(d).OfType<DataGridView>().Single(x => x.Name == "batch-label-grid");
                Func<string, DataGridViewRow> row = name => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Product"].Value == name);
                // Two mouse labels plus one cable label make 3.
                row("Kablosuz mouse (örnek)").Cells["Selected"].Value = true; row("Kablosuz mouse (örnek)").Cells["Copies"].Value = 2;
                row("USB-C kablo (örnek)").Cells["Selected"].Value = true;
                summary = Client.All(d).Single(x => x.Name == "batch-label-summary").Text;
                ((ComboBox)Client.All(d).Single(x => x.Name == "batch-label-printer")).SelectedItem = "PDF";
                Client.Click(d, "Seçili etiketi önizle");
                Client.Click(d, "Toplu etiketleri yazdır");
                Client.Click(d, "Kapat");
            })
             .Answer(d => { var image = Client.All(d).OfType<PictureBox>().Single().Image; previewed = d.Text + " " + image.Width + "x" + image.Height; Client.Click(d, "Kapat"); })
             .Answer(d => { confirm = Client.TextOf(d); lines.AddRange(Client.All(d).OfType<ListBox>().Single().Items.Cast<string>()); Client.Click(d, "Yazdırma kuyruğuna gönder"); })
             .Answer(DialogResult.OK);
            c.Do(() => Client.Click(c.Page, "Toplu etiket listesi"));
            Assert.StartsWith("2 ürün, 3 etiket.", summary);
            Assert.Equal("Etiket önizlemesi • Kablosuz mouse (örnek) 591x355", previewed);
            Assert.StartsWith("Yazıcı: PDF\nŞablon: 50 × 30 mm\n2 ürün / 3 etiket.", confirm);
            Assert.Equal(new[] { "Kablosuz mouse (örnek)  |  8690000000028  |  2 adet", "USB-C kablo (örnek)  |  8690000000011  |  1 adet" }, lines);
            Assert.EndsWith(": Toplu etiketler yazıcı kuyruğuna gönderildi.", c.Dialogs.Last());
            var pdf = NewPdf(start);
            int pages = -1;
            for (int i = 0; i < 50 && pages != 3; i++) { pages = PrintTests.PdfPages(pdf); if (pages != 3) Thread.Sleep(100); }
            Assert.Equal(3, pages);
        }
    }

    [Fact]
    public void AWeighedBarcodeRuleIsAddedTriedAndSoldAndAMalformedOneIsRefused()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            // Dialogs records every window: rule dialog, its saved box, mapping dialog, its saved
            // box.
            c.Answer(d => { Client.Fill(d, "İki rakamlı önek (ör. 21)", "21"); Client.Fill(d, "Ad", "Tartılı ürün"); Client.Fill(d, "Miktar böleni", "100"); Client.Click(d, "Kaydet"); }).Answer(DialogResult.OK);
            c.Do(() => { Nav(c, "Terazi barkod ayarları"); Client.Click(c.Page, "Barkod biçimi ekle"); });
            c.Answer(d => { Client.Fill(d, "Önek", "21"); Client.Fill(d, "Beş rakamlı ürün kodu (başındaki sıfırlar korunur)", "00123"); Client.Fill(d, "Stok kartı", "ST-003 | A4 kağıt (örnek)"); Client.Click(d, "Eşleştirmeyi kaydet"); }).Answer(DialogResult.OK);
            c.Do(() => Client.Click(c.Page, "Terazi ürün kodunu eşleştir"));
            Assert.Equal(4, c.Dialogs.Count); Assert.StartsWith("Miktarlı barkod biçimi: ", c.Dialogs[0]); Assert.StartsWith("Terazi ürün kodu: ", c.Dialogs[2]);
            Assert.Equal(": Kaydedildi.", c.Dialogs[1]); Assert.Equal(": Kaydedildi.", c.Dialogs[3]);
            c.Do(() =>
            {
                var row = Client.All(c.Page).OfType<DataGridView>().First().Rows[0];
                Assert.Equal(new[] { "21", "Tartılı ürün", "100", "00123", "ST-003", "A4 kağıt (örnek)" }, row.Cells.Cast<DataGridViewCell>().Select(x => Convert.ToString(x.Value)).ToArray());
            });
            // The rule is read back from the data file, so it was saved, not only held in memory.
            var rule = BusinessData.Load(c.DataFile).ScaleRules.Single();
            Assert.Equal(100, rule.Divisor); Assert.Equal("ST-003", rule.Products["00123"]);
            // The barcode try decodes item and weight; a wrong check digit is refused with the code's message.
            string good = ScaleBarcode("210012300250"), bad = good.Substring(0, 12) + (char)('0' + (good[12] - '0' + 1) % 10), decoded = null, refused = null;
            c.Answer(d =>
            {
                var box = Client.Input(d, "Barkod");
                // The decode result shows in the label after the barcode box.
                box.Text = good; Client.Click(d, "Çözümle"); decoded = After(box).Text;
                box.Text = bad; Client.Click(d, "Çözümle"); refused = After(box).Text;
                Client.Close(d, DialogResult.OK);
            });
            c.Do(() => Client.Click(c.Page, "Etiketi işlem yapmadan dene"));
            Assert.Equal("Terazi barkodu\r\nÜrün: A4 kağıt (örnek) (ST-003)\r\nMiktar: 2,5 Adet", decoded);
            Assert.Equal("Terazi barkodu EAN-13 uzunluk/kontrol basamağı hatalı.", refused);
            // At the till the weighed barcode adds 2.5 of the item and is sold; the malformed one is refused.
            c.Answer(d => Client.Click(d, "Satışı kaydet")).Answer(d => Client.Click(d, "Onayla ve kaydet")).Answer(DialogResult.OK);
            c.Do(() =>
            {
                Nav(c, "Barkodlu satış");
                Client.All(c.Page).OfType<BarcodeInput>().Single().Text = good;
                Client.Click(c.Page, "Barkodu ekle (Enter / Tab)");
                var line = c.Get<DataGridView>("grid").Rows[0];
                Assert.StartsWith("A4 kağıt (örnek)", Convert.ToString(line.Cells[0].Value)); Assert.Equal(2.5m, Convert.ToDecimal(line.Cells[1].Value));
                Press(c.Page, "Peşin sat");
            });
            var sale = c.Data.Entries.Single(x => x.Type == "Satış" && !x.Cancelled);
            Assert.Equal("ST-003", sale.Item); Assert.Equal(2.5m, sale.Qty); Assert.Equal(525m, sale.Amount);
            // The stock is read from disk after the sale.
            Assert.Equal(27.5m, BusinessData.Load(c.DataFile).Stock("ST-003", "Merkez"));
            c.Answer(DialogResult.OK);
            c.Do(() =>
            {
                Client.All(c.Page).OfType<BarcodeInput>().Single().Text = bad;
                Client.Click(c.Page, "Barkodu ekle (Enter / Tab)");
                // A refused barcode adds no line.
                Assert.Equal(0, c.Get<DataGridView>("grid").Rows.Count);
            });
            Assert.Equal("Barkod okunamadı: Terazi barkodu EAN-13 uzunluk/kontrol basamağı hatalı.", c.Dialogs.Last());
        }
    }

    [Fact]
    public void TheLiveScaleDialogReadsAStableWeightOverTcpAndAppliesItToTheSaleLine()
    {
        var data = BusinessData.Seed();
        // An ordinary 869 barcode, not a scale prefix; its quantity comes from the live scale.
        string barcode = ScaleBarcode("869000000010");
        data.Items.Add(new ItemCard { Id = "ST-010", Name = "Beyaz peynir", Barcode = barcode, Price = 300, Unit = "kg", Opening = 10 });
        // The scale: a load settling (unstable lines), then the stable 1.250 kg until the dialog disconnects.
        var listener = PrintTests.Scale(300, "1.1", out int port);
        try
        {
            using (var c = new Client(data))
            {
                string refused = null, shown = null, confirm = null, kept = null;
                Func<Form, Label> weight = f => Client.All(f).OfType<Label>().Single(x => x.Name == "liveWeight");
                // A scale address that is no IP address is refused with the settings' message; then the scale's own address connects.
                c.Answer(d => { Client.Fill(d, "Bağlantı", "TCP"); Client.Fill(d, "Terazi IP adresi", "terazi"); Client.Fill(d, "TCP portu (üretici ayarı)", port); Client.Fill(d, "Veri profili (terazinin çıkışıyla aynı)", "ST"); Client.Click(d, "Bağlan / yeniden bağlan"); })
                 .Answer(When(c, f => After(weight(f)).Text.Length > 0, f => { refused = After(weight(f)).Text; Client.Fill(f, "Terazi IP adresi", "127.0.0.1"); Client.Click(f, "Bağlan / yeniden bağlan"); }, "Adres uyarısı"))
                 .Answer(When(c, f => weight(f).Text.EndsWith(" · KARARLI"), f =>
                 {
                     // The save time is kept so the next check waits over a second of further
                     // readings.
                     shown = weight(f).Text; Client.Click(f, "Ayarları kaydet"); var saved = DateTime.UtcNow;
                     // The readings that follow leave the confirmation of the save in place.
                     c.Answer(When(c, g => DateTime.UtcNow > saved.AddSeconds(1), g =>
                     {
                         kept = After(weight(g)).Text;
                         // The weight confirmation is answered Yes before the click that opens it.
                         c.Answer(d => { confirm = Client.TextOf(d); Client.Close(d, DialogResult.Yes); });
                         Client.Click(g, "Kararlı ağırlığı satıra uygula");
                     }, "Kayıt mesajı"));
                 }, "Kararlı ağırlık"));
                c.Do(() =>
                {
                    Nav(c, "Barkodlu satış");
                    Client.All(c.Page).OfType<BarcodeInput>().Single().Text = barcode;
                    Client.Click(c.Page, "Barkodu ekle (Enter / Tab)");
                    // Selecting row 0 makes it the line the weight is applied to.
                    var grid = c.Get<DataGridView>("grid"); grid.CurrentCell = grid.Rows[0].Cells[0];
                    Press(c.Page, "Canlı teraziden miktar al");
                    Assert.Equal(1.25m, Convert.ToDecimal(grid.Rows[0].Cells[1].Value));
                });
                Assert.Equal("Terazinin IP adresini girin (ör. 192.168.1.50).", refused);
                Assert.Equal("1,25 kg · KARARLI", shown); Assert.Equal("Bu terminal / kullanıcı için kaydedildi.", kept);
                Assert.Equal("1,25 kg seçili satış satırına uygulanacak. Terazi ekranıyla karşılaştırdınız mı?", confirm);
                // Over the whole test only the live scale dialog and the weight confirmation are
                // shown.
                Assert.Equal(new[] { "Canlı terazi — USB/COM ve Ethernet", "Ağırlığı onayla" }, c.Dialogs.Select(x => x.Substring(0, x.IndexOf(": "))).Distinct().ToArray());
                c.Answer(d => Client.Click(d, "Satışı kaydet")).Answer(d => Client.Click(d, "Onayla ve kaydet")).Answer(DialogResult.OK);
                c.Do(() => Press(c.Page, "Peşin sat"));
                var sale = c.Data.Entries.Single(x => x.Type == "Satış" && !x.Cancelled);
                // 1.25 × 300 = 375.
                Assert.Equal("ST-010", sale.Item); Assert.Equal(1.25m, sale.Qty); Assert.Equal(375m, sale.Amount);
                // 10 opening − 1.25 sold = 8.75.
                Assert.Equal(8.75m, BusinessData.Load(c.DataFile).Stock("ST-010", "Merkez"));
            }
        }
        finally { listener.Stop(); }
    }
}
