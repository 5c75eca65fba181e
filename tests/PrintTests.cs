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
using Xunit;

// Labels, scale barcodes and the live scale through the program's own classes, as the label page,
// the scale barcode page and the live scale dialog use them.
public class PrintTests
{
    static readonly string[] EanL = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    static readonly string[] EanFirst = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    // Reads an EAN-13 module pattern back to its digits: L and G code the left half (their order
    // gives the first digit), R = L inverted codes the right half.
    static string ReadEan13(string bits)
    {
        Assert.Equal(95, bits.Length);
        Assert.Equal("101", bits.Substring(0, 3));
        Assert.Equal("01010", bits.Substring(45, 5));
        Assert.Equal("101", bits.Substring(92, 3));
        string parity = "", digits = "";
        for (int i = 0; i < 6; i++)
        {
            var s = bits.Substring(3 + 7 * i, 7);
            int l = Array.IndexOf(EanL, s), g = Array.IndexOf(EanL, new string(s.Reverse().Select(c => c == '1' ? '0' : '1').ToArray()));
            Assert.True(l >= 0 || g >= 0, "Sol yarıda okunamayan basamak");
            parity += l >= 0 ? "L" : "G"; digits += l >= 0 ? l : g;
        }
        for (int i = 0; i < 6; i++)
        {
            int r = Array.IndexOf(EanL, new string(bits.Substring(50 + 7 * i, 7).Select(c => c == '1' ? '0' : '1').ToArray()));
            Assert.True(r >= 0, "Sağ yarıda okunamayan basamak");
            digits += r;
        }
        return Array.IndexOf(EanFirst, parity) + digits;
    }

    static string ScaleBarcode(string first12) { return first12 + BusinessData.Ean13Check(first12); }

    [Fact]
    public void LabelTemplateIsValidatedAndItsBarcodeReadsBack()
    {
        new ProductLabelTemplate { Name = "50 x 30 mm", Width = 50, Height = 30 }.Validate();
        Assert.Throws<ArgumentException>(() => new ProductLabelTemplate { Width = 10, Height = 30 }.Validate());
        Assert.Throws<ArgumentException>(() => new ProductLabelTemplate { Width = 50, Height = 30, FontSize = 30 }.Validate());
        Assert.Throws<ArgumentException>(() => new ProductLabelTemplate { Width = 50, Height = 30, BarcodeType = "QR" }.Validate());
        Assert.Equal("8690000000012", ReadEan13(ProductLabelBarcode.Encode("8690000000012", "Otomatik")));
        Assert.Equal(123, ProductLabelBarcode.Encode("8690000000011", "Otomatik").Length);
        Assert.Equal("4006381333931", ReadEan13(ProductLabelBarcode.Encode("4006381333931", "EAN-13")));
        Assert.Equal(67, ProductLabelBarcode.Encode("96385074", "Otomatik").Length);
        Assert.Throws<ArgumentException>(() => ProductLabelBarcode.Encode("8690000000011", "EAN-13"));
        Assert.Throws<ArgumentException>(() => ProductLabelBarcode.Encode("", "Otomatik"));
        Assert.Throws<ArgumentException>(() => ProductLabelBarcode.Encode("ŞEKER", "Code 128"));
        // Code 128 set B: start B (211214), "A" (111323), check symbol, stop; 11 modules a symbol.
        var code = ProductLabelBarcode.Encode("A-1", "Otomatik");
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
            Assert.Equal(591, image.Width);
            Assert.Equal(355, image.Height);
            int dark = 0;
            for (int x = 0; x < image.Width; x += 3) for (int y = 0; y < image.Height; y += 3) if (image.GetPixel(x, y).GetBrightness() < .5f) dark++;
            Assert.True(dark > 100, "Önizlemede çizim yok");
        }
        Assert.Throws<ArgumentException>(() => ProductLabelRenderer.Preview(new ProductLabelTemplate { Width = 20, Height = 15 }, item));
        var plan = new ProductLabelBatchPlan(new[] { new ProductLabelBatchEntry { Item = item, Copies = 2 }, new ProductLabelBatchEntry { Item = new ProductLabelContent { Name = "Mouse", Barcode = "8690000000028", Price = 325 }, Copies = 1 } });
        Assert.Equal(3, plan.TotalCopies);
        Assert.Equal("USB-C kablo", plan.PageAt(1).Name);
        Assert.Equal("Mouse", plan.PageAt(2).Name);
        plan.ValidateRenderable(template);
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
        var scanned = d.DecodeBarcode(ScaleBarcode("210012300250"));
        Assert.Equal("ST-003", scanned.Item);
        Assert.Equal(2.5m, scanned.Qty);
        Assert.True(scanned.Encoded);
        var plain = d.DecodeBarcode("8690000000028");
        Assert.Equal("ST-002", plain.Item);
        Assert.Equal(1m, plain.Qty);
        d.RetailSale("TARTI-1", "Örnek müşteri", new List<CartLine> { new CartLine { Item = scanned.Item, Qty = scanned.Qty, Price = 210, VatRate = 20, TaxIncluded = true } }, 0, 525, 0, 525, false);
        Assert.Equal(27.5m, d.Stock("ST-003", "Merkez"));
        Assert.Contains("21;Tartılı ürün;100;00123;ST-003;A4 kağıt (örnek)", d.ScaleBarcodeCsv());
        Assert.Throws<ArgumentException>(() => d.AddScaleRule("21", "İkinci", 10));
        Assert.Throws<ArgumentException>(() => d.AddScaleRule("22", "Bölen", 1000));
        Assert.Throws<ArgumentException>(() => d.MapScaleProduct("21", "123", "ST-003"));
    }

    [Fact]
    public void MalformedScaleBarcodeIsRefused()
    {
        var d = BusinessData.Seed();
        d.AddScaleRule("21", "Tartılı ürün", 100);
        d.MapScaleProduct("21", "00123", "ST-003");
        var good = ScaleBarcode("210012300250");
        var wrongCheck = good.Substring(0, 12) + (char)('0' + (good[12] - '0' + 1) % 10);
        Assert.Contains("kontrol", Assert.Throws<ArgumentException>(() => d.DecodeBarcode(wrongCheck)).Message);
        Assert.Contains("eşleştirilmemiş", Assert.Throws<ArgumentException>(() => d.DecodeBarcode(ScaleBarcode("210099900250"))).Message);
        Assert.Throws<ArgumentException>(() => d.DecodeBarcode(ScaleBarcode("210012300000")));
        Assert.Throws<ArgumentException>(() => d.DecodeBarcode("21001230025"));
        Assert.Throws<ArgumentException>(() => d.DecodeBarcode(" "));
    }

    [Fact]
    public void LiveScaleLinesOfTheStAndSicsProfiles()
    {
        var st = LiveScaleParser.Parse("ST,GS,+  1.250kg", "ST");
        Assert.True(st.Stable); Assert.Equal(1.25m, st.Value); Assert.Equal("kg", st.Unit);
        Assert.Equal(1.25m, st.Quantity("kg"));
        Assert.Equal(1250m, st.Quantity("gram"));
        var moving = LiveScaleParser.Parse("US,NT,-0.020kg", "ST");
        Assert.False(moving.Stable); Assert.Equal(-0.02m, moving.Value);
        var sics = LiveScaleParser.Parse("S S      0.500 kg", "SICS");
        Assert.True(sics.Stable); Assert.Equal(0.5m, sics.Value);
        var grams = LiveScaleParser.Parse("S D    480 g", "SICS");
        Assert.False(grams.Stable); Assert.Equal(0.48m, grams.Quantity("kg"));
        Assert.Throws<ArgumentException>(() => LiveScaleParser.Parse("S S      0.500 kg", "ST"));
        Assert.Contains("OL", Assert.Throws<ArgumentException>(() => LiveScaleParser.Parse("OL,GS,+ 99.999kg", "ST")).Message);
        Assert.Contains("S +", Assert.Throws<ArgumentException>(() => LiveScaleParser.Parse("S +", "SICS")).Message);
        Assert.Throws<ArgumentException>(() => LiveScaleParser.Parse("ST,GS,+  1.234kg", "ST").Quantity("kg"));
        Assert.Throws<ArgumentException>(() => st.Quantity("Adet"));
        Assert.Throws<ArgumentException>(() => new LiveScaleSettings { Transport = "TCP", Address = "terazi" }.Validate());
    }

    [Fact]
    public void LiveScaleConnectionOverTcpGivesTheStableWeight()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var device = new Thread(() =>
        {
            try
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                    for (int i = 0; i < 40; i++)
                    {
                        var line = Encoding.ASCII.GetBytes((i < 4 ? "US,GS,+  0.9" + i + "0kg" : "ST,GS,+  1.250kg") + "\r\n");
                        stream.Write(line, 0, line.Length);
                        Thread.Sleep(100);
                    }
            }
            catch (Exception) { }
        }) { IsBackground = true };
        device.Start();
        using (var connection = new LiveScaleConnection())
        {
            var settings = new LiveScaleSettings { Transport = "TCP", Address = "127.0.0.1", TcpPort = port, Profile = "ST" };
            connection.Start(settings);
            LiveScaleReading reading = null;
            for (int i = 0; i < 50 && reading == null; i++) { Thread.Sleep(100); try { reading = connection.Current(); } catch (InvalidOperationException) { } }
            Assert.NotNull(reading);
            Assert.True(reading.Stable);
            Assert.Equal(1.25m, reading.Quantity("kg"));
        }
        listener.Stop();
    }

    static string Run(string file, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0 ? text : null;
        }
    }

    // The device is Debian's CUPS with its PDF printer (cups-daemon, cups-client,
    // printer-driver-cups-pdf): the scheduler is started and the "PDF" queue made when missing.
    static void PdfPrinter()
    {
        Assert.True(File.Exists("/usr/sbin/cupsd") && File.Exists("/usr/lib/cups/backend/cups-pdf"), "CUPS ve PDF yazıcısı gerekli: cups-daemon, cups-client, printer-driver-cups-pdf");
        if (Run("lpstat", "-r") == null || !Run("lpstat", "-r").Contains("is running")) { Run("/usr/sbin/cupsd", ""); for (int i = 0; i < 50 && (Run("lpstat", "-r") ?? "").Contains("not running"); i++) Thread.Sleep(100); }
        if (Run("lpstat", "-p PDF") == null) Assert.NotNull(Run("lpadmin", "-p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_noopt.ppd"));
    }

    static int PdfPages(string path)
    {
        var text = Run("gs", "-q -dNODISPLAY -dNOSAFER -c \"(" + path + ") (r) file runpdfbegin pdfpagecount = quit\"");
        return text == null ? -1 : int.Parse(text.Trim());
    }

    [Fact]
    public void BatchOfThreeLabelsIsPrintedToThePdfPrinter()
    {
        PdfPrinter();
        var folders = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF"), "/var/spool/cups-pdf/ANONYMOUS" };
        var start = DateTime.UtcNow.AddSeconds(-1);
        var template = new ProductLabelTemplate { Name = "50 x 30 mm", Width = 50, Height = 30, Printer = "PDF" };
        var plan = new ProductLabelBatchPlan(new[] {
            new ProductLabelBatchEntry { Item = new ProductLabelContent { Name = "USB-C kablo", Barcode = "8690000000012", Price = 150, Unit = "Adet" }, Copies = 2 },
            new ProductLabelBatchEntry { Item = new ProductLabelContent { Name = "Mouse", Barcode = "8690000000028", Price = 325, Unit = "Adet" }, Copies = 1 } });
        using (var doc = ProductLabelRenderer.BatchDocument(template, plan)) doc.Print();
        string pdf = null;
        for (int i = 0; i < 300 && pdf == null; i++)
        {
            Thread.Sleep(100);
            pdf = folders.Where(Directory.Exists).SelectMany(x => Directory.GetFiles(x, "*.pdf")).FirstOrDefault(x => File.GetLastWriteTimeUtc(x) >= start && new FileInfo(x).Length > 0);
        }
        Assert.NotNull(pdf);
        int pages = -1;
        for (int i = 0; i < 50 && pages != 3; i++) { pages = PdfPages(pdf); if (pages != 3) Thread.Sleep(100); }
        Assert.Equal(3, pages);
        Assert.Throws<ArgumentException>(() => ProductLabelRenderer.BatchDocument(new ProductLabelTemplate { Name = "x", Width = 50, Height = 30, Printer = "Olmayan yazıcı" }, plan));
    }
}
