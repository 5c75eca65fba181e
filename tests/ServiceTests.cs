/*
 * Exercises the technical-service flow from intake to delivery in three ways: directly on a seeded
 * BusinessData, against a BusinessServer in a temporary folder, and through the client's own
 * pages. ServiceTests builds cards with Intake and ReadyForDelivery, which call the data methods
 * in the order the state rules demand. Its Server helper reads, changes and commits snapshots over
 * the request API. The portal test also compiles and runs a local portal process beside that
 * server. ServicePageTests fills and clicks the real windows with Client, queuing an answer for
 * each window before the click that opens it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Technical service: intake, state moves, quote, consent, bill, delivery with warranty and the
// delivery slip, photos, through BusinessData and ServiceDeliveryDocument as the service pages call them.
public class ServiceTests
{
    /// <summary>
    /// Opens a card for the seeded customer CR-001 in "Kabul edildi", the only state a new card may
    /// start in.
    /// </summary>
    static ServiceCard Intake(BusinessData d)
    {
        return d.AddService("CR-001", "Telefon", "356938035643809", "Ekran açılmıyor", "Kabul edildi", "Kılıflı teslim alındı");
    }

    // Intake, review, a quote of a part and labour, the customer's consent, the bill and the work
    // up to "Teslime hazır".
    static ServiceCard ReadyForDelivery(BusinessData d)
    {
        // Each step below is allowed only after the one before it, so this order is required.
        var card = Intake(d);
        d.SetServiceState(card.Id, "İncelemede", "Arıza incelemeye alındı");
        // The quote's labour line names HZ-1, so the item has to exist first. ServiceOnly marks it
        // as a service rather than a stocked part.
        var labour = new ItemCard { Id = "HZ-1", Name = "Servis işçiliği", Barcode = "HIZMET-1", ServiceOnly = true, Price = 500, VatRate = 20, Unit = "Hizmet" };
        d.Items.Add(labour);
        // The part price is marked TaxIncluded while the labour price is not, so the quote mixes
        // both kinds of pricing.
        var q = d.QuoteService(card.Id, new List<DocumentLine> {
            new DocumentLine { Item = "ST-001", Qty = 1, Price = 150, VatRate = 20, TaxIncluded = true },
            new DocumentLine { Item = "HZ-1", Qty = 1, Price = 500, VatRate = 20 } });
        // Approving the latest quote is what lets BillService run and lets the state move to
        // "İşlemde" later.
        d.ApproveService(card.Id, q.Id, "Ayşe Yılmaz", "Tel", "Telefonda onaylandı");
        d.BillService(card.Id, "SRV-F-0001", "Merkez", DateTime.Now);
        d.SetServiceState(card.Id, "İşlemde", "Parça değişiyor");
        d.SetServiceState(card.Id, "Teslime hazır", "Test edildi");
        return card;
    }

    /// <summary>
    /// The ellipse keeps the test image from being one flat colour before it is encoded in the
    /// requested format.
    /// </summary>
    static byte[] Picture(int width, int height, ImageFormat format)
    {
        using (var b = new Bitmap(width, height))
        {
            using (var g = Graphics.FromImage(b)) { g.Clear(Color.SteelBlue); g.FillEllipse(Brushes.Orange, 10, 10, width / 2, height / 2); }
            // The bitmap is saved into the stream before ToArray, so the returned bytes are the
            // complete encoded image.
            using (var ms = new MemoryStream()) { b.Save(ms, format); return ms.ToArray(); }
        }
    }

    [Fact]
    public void IntakeOpensACardWithItsCase()
    {
        var d = BusinessData.Seed();
        var card = Intake(d);
        Assert.Equal("Kabul edildi", card.Status);
        Assert.Equal("CR-001", card.Party);
        // Every card has a matching case, and intake writes exactly one history entry into it.
        var c = d.ServiceCases.Single(x => x.Card == card.Id);
        Assert.Equal("Kabul edildi", c.History.Single().State);
        // Validate throws InvalidDataException when the saved data breaks one of its rules, so
        // reaching the end means the data is consistent.
        d.Validate();
    }

    [Fact]
    public void IntakeNeedsCustomerDeviceFaultAndTheFirstState()
    {
        var d = BusinessData.Seed();
        // The three calls fail on an empty device, a whitespace-only fault and an unknown
        // customer, in that order.
        Assert.Throws<ArgumentException>(() => d.AddService("CR-001", "", "1", "Arıza", "Kabul edildi", ""));
        Assert.Throws<ArgumentException>(() => d.AddService("CR-001", "Telefon", "1", " ", "Kabul edildi", ""));
        Assert.Throws<ArgumentException>(() => d.AddService("YOK", "Telefon", "1", "Arıza", "Kabul edildi", ""));
        // The card is valid except for its first state, which must be "Kabul edildi".
        var error = Assert.Throws<ArgumentException>(() => d.AddService("CR-001", "Telefon", "1", "Arıza", "İşlemde", ""));
        Assert.Equal("Yeni servis kabul edildi durumunda açılmalı.", error.Message);
        // None of the refused calls leaves a card behind.
        Assert.Empty(d.Services);
    }

    [Fact]
    public void UpdateKeepsCustomerAndSerialAndMovesTheStateByItsRules()
    {
        var d = BusinessData.Seed();
        var card = Intake(d);
        d.UpdateService(card.Id, "CR-001", "Akıllı telefon", card.Serial, "Ekran ve şarj", "İncelemede", "İncelemeye alındı");
        Assert.Equal("Akıllı telefon", card.Device);
        Assert.Equal("İncelemede", card.Status);
        Assert.Equal("İncelemede", d.ServiceCases.Single().History.Last().State);
        // The serial number cannot change on update ("000" differs from the saved one).
        Assert.Throws<ArgumentException>(() => d.UpdateService(card.Id, "CR-001", "Telefon", "000", "Arıza", "İncelemede", ""));
        // An update cannot jump from "İncelemede" to "Teslime hazır".
        Assert.Throws<ArgumentException>(() => d.UpdateService(card.Id, "CR-001", "Telefon", card.Serial, "Arıza", "Teslime hazır", "not"));
        d.Validate();
    }

    [Fact]
    public void StatesMoveOnlyAlongTheServiceFlow()
    {
        var d = BusinessData.Seed();
        var card = Intake(d);
        // From "Kabul edildi" the card may not skip review and go straight to work.
        Assert.Throws<ArgumentException>(() => d.SetServiceState(card.Id, "İşlemde", "Atlanamaz"));
        d.SetServiceState(card.Id, "İncelemede", "İncelemeye alındı");
        Assert.Equal("İncelemede", card.Status);
        var error = Assert.Throws<ArgumentException>(() => d.SetServiceState(card.Id, "İşlemde", "Onaysız"));
        Assert.Equal("İşlem öncesi müşteri teklif onayını kaydedin.", error.Message);
        // Delivery is refused straight after review as well.
        Assert.Throws<ArgumentException>(() => d.SetServiceState(card.Id, "Teslim edildi", "Doğrudan teslim"));
        d.AddServiceEvent(card.Id, "İşlem notu", "Müşteri arandı");
        // The three entries are intake, the move to "İncelemede" and the note. The refused moves
        // add nothing.
        Assert.Equal(3, d.ServiceCases.Single().History.Count);
    }

    [Fact]
    public void QuoteAndConsentAreVersionedAndOnlyTheLatestIsApproved()
    {
        var d = BusinessData.Seed();
        var card = Intake(d);
        // A quote with no lines is refused.
        Assert.Throws<ArgumentException>(() => d.QuoteService(card.Id, new List<DocumentLine>()));
        var first = d.QuoteService(card.Id, new List<DocumentLine> { new DocumentLine { Item = "ST-001", Qty = 1, Price = 150, VatRate = 20 } });
        var second = d.QuoteService(card.Id, new List<DocumentLine> { new DocumentLine { Item = "ST-002", Qty = 1, Price = 325, VatRate = 20 } });
        // Quote versions count per card, so the second quote is version 2.
        Assert.Equal(2, second.Version);
        // Only the latest quote can be approved, so the first one is refused.
        Assert.Throws<ArgumentException>(() => d.ApproveService(card.Id, first.Id, "Ayşe", "Tel", "onay"));
        // Approval needs a non-empty note.
        Assert.Throws<ArgumentException>(() => d.ApproveService(card.Id, second.Id, "Ayşe", "Tel", ""));
        d.ApproveService(card.Id, second.Id, "Ayşe", "WhatsApp", "Mesajla onay verdi");
        Assert.True(second.Approved);
        Assert.Equal("WhatsApp", second.Channel);
        d.Validate();
    }

    [Fact]
    public void BillPostsTheApprovedQuoteOnce()
    {
        var d = BusinessData.Seed();
        var card = Intake(d);
        // Two units at 150 with 20% VAT added on top give 300 + 60 = 360.
        var q = d.QuoteService(card.Id, new List<DocumentLine> { new DocumentLine { Item = "ST-001", Qty = 2, Price = 150, VatRate = 20 } });
        // Billing before any approval is refused.
        Assert.Throws<ArgumentException>(() => d.BillService(card.Id, "SRV-F-1", "Merkez", DateTime.Now));
        d.ApproveService(card.Id, q.Id, "Ayşe", "Tel", "onay");
        var rows = d.BillService(card.Id, "SRV-F-1", "Merkez", DateTime.Now);
        Assert.Equal(360m, rows.Sum(x => x.Amount));
        Assert.All(rows, x => Assert.Equal(card.Id, x.ServiceId));
        // Billing takes the two units out of Merkez stock, which leaves 40.
        Assert.Equal(40m, d.Stock("ST-001", "Merkez"));
        // A card is billed once; a second document number is refused.
        Assert.Throws<ArgumentException>(() => d.BillService(card.Id, "SRV-F-2", "Merkez", DateTime.Now));
        d.Validate();
        // A saved bill whose quote is not approved is refused by the server's data check.
        q.Approved = false;
        Assert.Equal("Servis belgesinin onaylı teklif bağlantısı geçersiz.", Assert.Throws<InvalidDataException>(() => d.Validate()).Message);
    }

    [Fact]
    public void DeliveryWithSixMonthsWarrantyAndTheDeliverySlip()
    {
        var d = BusinessData.Seed();
        var card = ReadyForDelivery(d);
        // The slip can only be built after delivery.
        Assert.Throws<ArgumentException>(() => ServiceDeliveryDocument.Build(d, card.Id, "Yönetici", DateTime.UtcNow));
        // With the bill unpaid, delivery is refused unless the open-account flag is true.
        var open = Assert.Throws<ArgumentException>(() => d.DeliverService(card.Id, "Ayşe Yılmaz", 6, false));
        Assert.StartsWith("Açık servis borcu var", open.Message);
        // 37 months of warranty is refused even with the flag set.
        Assert.Throws<ArgumentException>(() => d.DeliverService(card.Id, "Ayşe Yılmaz", 37, true));
        d.DeliverService(card.Id, "Ayşe Yılmaz", 6, true);
        var c = d.ServiceCases.Single(x => x.Card == card.Id);
        Assert.Equal("Teslim edildi", card.Status);
        Assert.Equal(6, c.WarrantyMonths);
        d.Validate();
        string slip = ServiceDeliveryDocument.Build(d, card.Id, "Yönetici", DateTime.UtcNow);
        Assert.StartsWith("SERVİS TESLİM BELGESİ", slip);
        Assert.Contains("Servis no: " + card.Id, slip);
        Assert.Contains("Seri / IMEI: 356938035643809", slip);
        Assert.Contains("Belge: SRV-F-0001", slip);
        Assert.Contains("Kayıtlı teslim alan: Ayşe Yılmaz", slip);
        Assert.Contains("Kaydedilen garanti süresi: 6 ay.", slip);
        // The technician role is refused the slip, while "Yönetici" gets it above.
        Assert.Throws<UnauthorizedAccessException>(() => ServiceDeliveryDocument.Build(d, card.Id, "Teknisyen", DateTime.UtcNow));
        // A repeat opened inside the delivered card's warranty links back to it and carries the
        // coverage note.
        var repeat = d.RepeatService(card.Id, "Aynı arıza tekrarladı");
        Assert.Equal(card.Id, repeat.ParentService);
        Assert.Equal("Önceki servis garantisi içinde; kapsam incelemesi gerekir.", repeat.Note);
    }

    [Fact]
    public void ALargePictureIsShrunkToAJpegTheCaseTakes()
    {
        var d = BusinessData.Seed();
        var card = Intake(d);
        byte[] large = Picture(3000, 2000, ImageFormat.Png);
        // A 3000×2000 PNG is refused as it stands.
        Assert.Throws<ArgumentException>(() => d.AddServicePhoto(card.Id, "buyuk.png", large));
        // Shrinking turns it into a JPEG of at most 250000 bytes.
        byte[] jpeg = BusinessData.ServicePhotoJpeg(large);
        Assert.True(jpeg.Length <= 250000);
        using (var ms = new MemoryStream(jpeg)) using (var img = Image.FromStream(ms))
        {
            Assert.Equal(ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
            // The width is capped at 1280 and the aspect ratio kept: 2000 × 1280 / 3000 = 853.33,
            // stored as 853.
            Assert.Equal(1280, img.Width);
            Assert.Equal(853, img.Height);
        }
        d.AddServicePhoto(card.Id, "buyuk.jpg", jpeg);
        var photo = d.ServiceCases.Single().Photos.Single();
        Assert.Equal("buyuk.jpg", photo.Name);
        // The photo is stored as Base64 of exactly the bytes given.
        Assert.Equal(jpeg, Convert.FromBase64String(photo.Base64));
        d.Validate();
    }

    [Fact]
    public void ASmallPictureKeepsItsSizeAndANonPictureIsRefused()
    {
        // A 640-pixel-wide picture is not enlarged to 1280.
        byte[] small = BusinessData.ServicePhotoJpeg(Picture(640, 480, ImageFormat.Png));
        using (var ms = new MemoryStream(small)) using (var img = Image.FromStream(ms)) Assert.Equal(640, img.Width);
        // Text bytes and an empty array are both refused, the text with the message the page also
        // shows.
        var error = Assert.Throws<ArgumentException>(() => BusinessData.ServicePhotoJpeg(Encoding.UTF8.GetBytes("bu bir fotoğraf değil")));
        Assert.Equal("Seçilen dosya fotoğraf olarak okunamadı; JPEG veya PNG seçin.", error.Message);
        Assert.Throws<ArgumentException>(() => BusinessData.ServicePhotoJpeg(new byte[0]));
    }

    // Against the server: a tenant on its own three-month trial (the licence check stays in force),
    // an administrator and a technician.
    sealed class Server : IDisposable
    {
        /// <summary>
        /// A fresh folder per instance keeps each test's database apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "sysanix-service-" + Guid.NewGuid().ToString("N"));
        public readonly BusinessServer Host;
        public string Admin;
        public Server()
        {
            Directory.CreateDirectory(Folder);
            Host = new BusinessServer(Path.Combine(Folder, "server.db"), false, true);
            Host.Bootstrap("T1", "Deneme Servis", "yonetici", "Yonetici-Parola-1");
            // The trial lets the tenant work while the licence check stays on.
            Host.StartTrialLocal("T1");
            Admin = Login("yonetici", "Yonetici-Parola-1");
        }
        /// <summary>
        /// Every call is stamped with protocol version 9 before it is handled.
        /// </summary>
        public ApiResponse Call(ApiRequest q) { q.ProtocolVersion = 9; return Host.Handle(q); }
        /// <summary>
        /// On failure, the server's error text becomes the assertion message.
        /// </summary>
        public ApiResponse Ok(ApiRequest q) { var r = Call(q); Assert.True(r.Ok, r.Error); return r; }
        public string Login(string name, string password) { return Ok(new ApiRequest { Op = "login", Tenant = "T1", Name = name, Password = password }).Token; }
        /// <summary>
        /// Reads the current snapshot, applies the change to a WireJson clone, and commits it with
        /// the revision that was read and a new RequestId.
        /// </summary>
        public BusinessSnapshot Commit(string token, Action<BusinessData> change)
        {
            var current = Ok(new ApiRequest { Op = "read", Token = token }).Snapshot;
            var data = WireJson.Clone(current.Data); change(data);
            return Ok(new ApiRequest { Op = "commit", Token = token, Data = data, Revision = current.Revision, RequestId = Guid.NewGuid().ToString("N") }).Snapshot;
        }
        /// <summary>
        /// Leftover files that cannot be deleted are ignored, so disposal does not fail the test.
        /// </summary>
        public void Dispose() { Host.Dispose(); try { Directory.Delete(Folder, true); } catch (IOException) { } }
    }

    /// <summary>
    /// The server tenant starts without CR-001, so the customer is added the first time. The card
    /// id is captured from the change when Commit runs it.
    /// </summary>
    static string TakeIn(Server s, string technician)
    {
        string id = null;
        s.Commit(s.Admin, d =>
        {
            if (!d.Parties.Any(x => x.Id == "CR-001")) d.Parties.Add(new PartyCard { Id = "CR-001", Name = "Ayşe Yılmaz", Type = "Müşteri", Phone = "05550000000" });
            var card = d.AddService("CR-001", "Telefon", "356938035643809", "Ekran açılmıyor", "Kabul edildi", ""); card.Technician = technician; id = card.Id;
        });
        return id;
    }

    [Fact]
    public void ATechnicianUpdatesHisOwnCaseOnTheServer()
    {
        using (var s = new Server())
        {
            // The administrator creates the technician account that the rest of the test logs in
            // with.
            s.Ok(new ApiRequest { Op = "user-save", Token = s.Admin, Name = "teknik", Role = "Teknisyen", Active = true, Password = "Teknik-Parola-1" });
            string mine = TakeIn(s, "teknik"), other = TakeIn(s, "baska");
            string tech = s.Login("teknik", "Teknik-Parola-1");
            var view = s.Ok(new ApiRequest { Op = "read", Token = tech }).Snapshot;
            // Of the two cases, the technician's read returns only his own.
            Assert.Equal(new[] { mine }, view.Data.Services.Select(x => x.Id).ToArray());
            // A "Durum" action moves the state, checked against the revision just read.
            var done = s.Ok(new ApiRequest { Op = "service-update", Token = tech, ServiceId = mine, ServiceAction = "Durum", ServiceState = "İncelemede", ServiceNote = "Arıza incelemeye alındı", RequestId = Guid.NewGuid().ToString("N"), Revision = view.Revision }).Snapshot;
            Assert.Equal("İncelemede", done.Data.Services.Single().Status);
            var last = done.Data.ServiceCases.Single().History.Last();
            Assert.Equal("Arıza incelemeye alındı", last.Note);
            // The server records who made the history entry.
            Assert.False(string.IsNullOrEmpty(last.Actor));
            var note = s.Ok(new ApiRequest { Op = "service-update", Token = tech, ServiceId = mine, ServiceAction = "Not", ServiceNote = "Parça sipariş edildi", RequestId = Guid.NewGuid().ToString("N"), Revision = done.Revision }).Snapshot;
            Assert.Equal("Parça sipariş edildi", note.Data.ServiceCases.Single().History.Last().Note);
            // Touching another technician's case returns AUTH.
            var refused = s.Call(new ApiRequest { Op = "service-update", Token = tech, ServiceId = other, ServiceAction = "Not", ServiceNote = "Deneme", RequestId = Guid.NewGuid().ToString("N"), Revision = note.Revision });
            Assert.Equal("AUTH", refused.Code);
            // The state rules apply on the server too: work before approval fails.
            var skip = s.Call(new ApiRequest { Op = "service-update", Token = tech, ServiceId = mine, ServiceAction = "Durum", ServiceState = "İşlemde", ServiceNote = "Onaysız", RequestId = Guid.NewGuid().ToString("N"), Revision = note.Revision });
            Assert.False(skip.Ok);
            // A technician cannot commit whole data, only send service updates.
            Assert.Equal("AUTH", s.Call(new ApiRequest { Op = "commit", Token = tech, Data = note.Data, Revision = note.Revision, RequestId = Guid.NewGuid().ToString("N") }).Code);
        }
    }

    /// <summary>
    /// Binds port 0 so the system assigns a free port, reads it, then releases it for the portal.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    // The portal stand-in (stubs/portal) is built with mcs and run with mono on a free local port.
    static Process StartPortal(string folder, int port, string key)
    {
        // The portal source is found two folders above the test binaries, under stubs/portal.
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        string exe = Path.Combine(folder, "PortalStub.exe");
        // Standard output is read to its end before WaitForExit, so a full pipe cannot stall the
        // build.
        using (var build = Process.Start(new ProcessStartInfo("mcs", "-out:\"" + exe + "\" -r:System.Web.Extensions \"" + Path.Combine(root, "stubs", "portal", "PortalStub.cs") + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
        { build.StandardOutput.ReadToEnd(); build.WaitForExit(); Assert.Equal(0, build.ExitCode); }
        var portal = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --port " + port + " --key " + key) { UseShellExecute = false, RedirectStandardOutput = true });
        // Reading the first output line waits until the portal has started and announced itself.
        Assert.StartsWith("Portal deneme sunucusu", portal.StandardOutput.ReadLine());
        return portal;
    }

    [Fact]
    public void ThePortalLinkIsCreatedUpdatedAndRevokedThroughTheStandIn()
    {
        using (var s = new Server())
        {
            // Two hex GUIDs make a 64-character key, shared by the portal process and the server
            // configuration.
            string key = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            int port = FreePort();
            var portal = StartPortal(s.Folder, port, key);
            try
            {
                string id = TakeIn(s, "");
                // Creating a link before any portal is configured returns INVALID.
                Assert.Equal("INVALID", s.Call(new ApiRequest { Op = "portal-create", Token = s.Admin, ServiceId = id, Password = "Yonetici-Parola-1", Portal = new PortalCommand { Note = "Cihaz teslim alındı", Hours = 24 } }).Code);
                // An address other than the local portal is refused with INVALID.
                Assert.Equal("INVALID", s.Call(new ApiRequest { Op = "portal-configure", Token = s.Admin, Password = "Yonetici-Parola-1", Portal = new PortalCommand { Url = "http://portal.example.com/", ApiKey = key } }).Code);
                var configured = s.Ok(new ApiRequest { Op = "portal-configure", Token = s.Admin, Password = "Yonetici-Parola-1", Portal = new PortalCommand { Url = "http://127.0.0.1:" + port + "/", ApiKey = key } }).Portal;
                Assert.True(configured.Configured);
                Assert.Equal("http://127.0.0.1:" + port + "/", s.Ok(new ApiRequest { Op = "portal-info", Token = s.Admin }).Portal.Url);

                var created = s.Ok(new ApiRequest { Op = "portal-create", Token = s.Admin, ServiceId = id, Password = "Yonetici-Parola-1", Portal = new PortalCommand { Note = "Cihaz teslim alındı", Hours = 24 } }).Portal;
                // The link is the portal address, "#", and a 43-character token of letters,
                // digits, "_" and "-".
                Assert.Matches("^http://127\\.0\\.0\\.1:" + port + "/#[A-Za-z0-9_-]{43}$", created.Link);
                Assert.Matches("^[0-9]{6}$", created.Pin);
                Assert.False(string.IsNullOrEmpty(created.ExpiresUtc));
                // Portal commands also ask for the administrator's password again; a wrong one
                // returns AUTH.
                Assert.Equal("AUTH", s.Call(new ApiRequest { Op = "portal-update", Token = s.Admin, ServiceId = id, Password = "yanlis-parola", Portal = new PortalCommand { Note = "x" } }).Code);
                s.Ok(new ApiRequest { Op = "portal-update", Token = s.Admin, ServiceId = id, Password = "Yonetici-Parola-1", Portal = new PortalCommand { Note = "İncelemede" } });
                s.Ok(new ApiRequest { Op = "portal-revoke", Token = s.Admin, ServiceId = id, Password = "Yonetici-Parola-1" });
                // The link is gone from the portal: a second revoke is refused there.
                Assert.False(s.Call(new ApiRequest { Op = "portal-revoke", Token = s.Admin, ServiceId = id, Password = "Yonetici-Parola-1" }).Ok);
            }
            finally { portal.Kill(); portal.WaitForExit(); portal.Dispose(); }
        }
    }
}

// The service jobs through the client's own pages in --demo: "Teknik servis", the case page and
// its editors, as a user fills and clicks them.
[Collection("client")]
public class ServicePageTests
{
    /// <summary>
    /// Selects the first item whose text starts with the prefix, such as "CR-001 |"; First throws
    /// when none matches.
    /// </summary>
    static void Choose(Control root, string label, string prefix)
    {
        var box = (ComboBox)Client.Input(root, label);
        box.SelectedItem = box.Items.Cast<object>().First(x => Convert.ToString(x).StartsWith(prefix));
    }
    // The message of ShowOperationProblem's window, which is then closed.
    static string Problem(Form f) { string text = Client.All(f).OfType<TextBox>().First(x => x.Name == "originalError").Text; Client.Close(f, DialogResult.Cancel); return text; }
    /// <summary>
    /// Looks for the text anywhere inside any label on the page.
    /// </summary>
    static bool Shows(Control page, string text) { return Client.All(page).OfType<Label>().Any(x => x.Text.Contains(text)); }
    // Mono's open-file dialog: its file name box and Open button belong to the FileDialog that owns the form.
    static void PickFile(Form f, string path)
    {
        // The private "owner" field may sit on a base type, so the loop walks up the hierarchy
        // until it finds it.
        FieldInfo ownerField = null;
        for (var t = f.GetType(); ownerField == null && t != null; t = t.BaseType) ownerField = t.GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic);
        var dialog = (FileDialog)ownerField.GetValue(f);
        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).Text = path;
        ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).PerformClick();
    }
    /// <summary>
    /// Goes to "Teknik servis" and selects the card's row in the grid whose first column is
    /// "Kayıt". It then opens the case page and checks its heading.
    /// </summary>
    static void OpenCase(Client c, string id)
    {
        c.Do(() =>
        {
            c.Invoke("LiveNavigate", "Teknik servis");
            var g = Client.All(c.Page).OfType<DataGridView>().First(x => x.Columns.Count > 0 && x.Columns[0].HeaderText == "Kayıt");
            var row = g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[0].Value) == id); g.CurrentCell = row.Cells[0];
            Client.Click(c.Page, "Servis işlemleri / geçmiş");
            Assert.True(Shows(c.Page, "Servis / " + id));
        });
    }
    static void SetState(Client c, string state, string note)
    {
        // The answer is queued before the click because the click opens the state window.
        c.Answer(f => { Client.Fill(f, "İşlem durumu", state); Client.Fill(f, "İşlem notu", note); Client.Click(f, "Kaydet"); });
        c.Do(() => Client.Click(c.Page, "İşlem durumu"));
    }

    [Fact]
    public void APhoneIsTakenInQuotedApprovedBilledAndDeliveredWithSixMonthsWarranty()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            // Intake: saved without a device the page shows the intake rule and keeps the window; with it the card is taken in.
            string missing = null;
            // The first save, with no device, raises the problem window that the second Answer
            // reads; the form stays open, so the device is filled and saved again.
            c.Answer(f =>
            {
                Choose(f, "Müşteri", "CR-001 |"); Client.Fill(f, "Seri / IMEI", "356938035643809"); Client.Fill(f, "Bildirilen arıza *", "Ekran açılmıyor");
                Client.Click(f, "Kaydet");
                Client.Fill(f, "Cihaz *", "Telefon"); Client.Click(f, "Kaydet");
            }).Answer(f => missing = Problem(f));
            c.Do(() => { c.Invoke("LiveNavigate", "Teknik servis"); Client.Click(c.Page, "Cihaz kabul"); });
            Assert.Equal("Müşteri, cihaz (en çok 200) ve arıza (en çok 1000 karakter) gerekli.", missing);
            var card = c.Data.Services.Single();
            Assert.Equal("Telefon", card.Device); Assert.Equal("356938035643809", card.Serial); Assert.Equal("Kabul edildi", card.Status);
            OpenCase(c, card.Id);

            SetState(c, "İncelemede", "Arıza incelemeye alındı");
            Assert.Equal("İncelemede", c.Data.Services.Single().Status);
            c.Do(() => Assert.True(Shows(c.Page, "Durum: İncelemede")));

            // A quote of a part and labour.
            c.Answer(f =>
            {
                // Labour is entered as a price and VAT rate apart from the parts.
                Client.Fill(f, "Parçalar hariç işçilik ücreti", 500m); Client.Fill(f, "İşçilik parçalar hariç KDV %", 20m);
                Choose(f, "Stok kartı / parça", "ST-001 |"); Client.Click(f, "Seçili parçayı listeye ekle");
                Client.Click(f, "Fiyat onayına gönder");
            });
            c.Do(() => Client.Click(c.Page, "Fiyat / parça"));
            var quote = c.Data.ServiceCases.Single().Quotes.Single();
            Assert.Equal(2, quote.Lines.Count); Assert.Equal("ST-001", quote.Lines[0].Item);
            // The page turns the labour line into a service-only item priced at 500.
            var labour = c.Data.Items.Single(x => x.Id == quote.Lines[1].Item);
            Assert.True(labour.ServiceOnly); Assert.Equal(500m, labour.Price);
            // The summary shows the quote number, the total in N2 format and the waiting state.
            c.Do(() => Assert.True(Shows(c.Page, "Teklif 1 // " + quote.Lines.Sum(x => x.Total).ToString("N2") + " ₺ // Onay bekliyor")));

            // Work before the customer's consent is refused with the page's message.
            string early = null;
            // The refused save opens the problem window; the state window is then cancelled.
            c.Answer(f => { Client.Fill(f, "İşlem durumu", "İşlemde"); Client.Fill(f, "İşlem notu", "Onaysız"); Client.Click(f, "Kaydet"); Client.Close(f, DialogResult.Cancel); })
             .Answer(f => early = Problem(f));
            c.Do(() => Client.Click(c.Page, "İşlem durumu"));
            Assert.Equal("İşlem öncesi müşteri teklif onayını kaydedin.", early);

            c.Answer(f => { Client.Fill(f, "Onay veren müşteri/yetkili", "Ayşe Yılmaz"); Client.Fill(f, "Onay kanalı", "Tel"); Client.Fill(f, "Onay notu", "Telefonda onaylandı"); Client.Click(f, "Onayı kaydet"); });
            c.Do(() => Client.Click(c.Page, "Fiyat onayı"));
            Assert.True(c.Data.ServiceCases.Single().Quotes.Single().Approved);

            decimal stock = c.Data.Stock("ST-001", "Merkez");
            c.Answer(f => { Client.Fill(f, "E-Fatura / fiş numarası", "SRV-F-0001"); Choose(f, "Stok çıkacak depo", "Merkez |"); Client.Click(f, "Bu kart için fatura oluştur"); });
            c.Do(() => Client.Click(c.Page, "Faturaya dönüştür"));
            // The bill takes one unit of the part out of Merkez.
            Assert.Equal(stock - 1, c.Data.Stock("ST-001", "Merkez"));
            // The entries posted for the card add up to the quote total.
            Assert.Equal(quote.Lines.Sum(x => x.Total), c.Data.Entries.Where(x => x.ServiceId == card.Id).Sum(x => x.Amount));
            c.Do(() => Assert.Contains(Client.All(c.Page).OfType<DataGridView>(), g => g.Columns[0].HeaderText == "No" && g.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells[0].Value) == "SRV-F-0001")));

            SetState(c, "İşlemde", "Parça değişiyor");
            SetState(c, "Teslime hazır", "Test edildi");

            // Delivery: the open debt is refused until open-account delivery is ticked.
            string debt = null;
            c.Answer(f =>
            {
                // The first click is refused for the open debt. After the open-account box is
                // ticked, the second click completes delivery.
                Client.Fill(f, "Teslim alan", "Ayşe Yılmaz"); Client.Fill(f, "Garanti (ay)", 6m); Client.Click(f, "Teslimatı tamamla");
                Client.All(f).OfType<CheckBox>().Single(x => x.Text.StartsWith("Varsa açık borçla")).Checked = true; Client.Click(f, "Teslimatı tamamla");
            }).Answer(f => debt = Problem(f));
            c.Do(() => Client.Click(c.Page, "Teslimat"));
            Assert.StartsWith("Açık servis borcu var", debt);
            var delivered = c.Data.ServiceCases.Single();
            Assert.Equal("Teslim edildi", c.Data.Services.Single().Status);
            Assert.Equal(6, delivered.WarrantyMonths); Assert.Equal("Ayşe Yılmaz", delivered.DeliveredTo);
            c.Do(() => Assert.True(Shows(c.Page, "Teslim: Ayşe Yılmaz") && Shows(c.Page, "Garanti 6 ay")));
            // The saved data file holds the same.
            Assert.Equal("Teslim edildi", BusinessData.Load(c.DataFile).Services.Single().Status);

            string slip = null;
            // The slip window holds a single text box, whose text is read before the window is
            // closed.
            c.Answer(f => { slip = Client.All(f).OfType<TextBox>().Single().Text; Client.Close(f, DialogResult.Cancel); });
            c.Do(() => Client.Click(c.Page, "Teslimat tutanağı"));
            Assert.StartsWith("SERVİS TESLİM BELGESİ", slip);
            Assert.Contains("Seri / IMEI: 356938035643809", slip);
            Assert.Contains("Belge: SRV-F-0001", slip);
            Assert.Contains("Kaydedilen garanti süresi: 6 ay.", slip);
        }
    }

    [Fact]
    public void APhotoIsShrunkToAJpegAndANonPictureIsRefused()
    {
        var d = BusinessData.Seed();
        // The card is added before the client starts, so the case page can open it.
        var card = d.AddService("CR-001", "Telefon", "356938035643809", "Ekran açılmıyor", "Kabul edildi", "");
        using (var c = new Client(d))
        {
            // A plain blue PNG large enough to be shrunk, and a text file with a .png name.
            string large = Path.Combine(c.Folder, "buyuk.png"), text = Path.Combine(c.Folder, "not.png");
            using (var b = new Bitmap(3000, 2000)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.SteelBlue); b.Save(large, ImageFormat.Png); }
            File.WriteAllText(text, "bu bir fotoğraf değil");
            OpenCase(c, card.Id);
            c.Answer(f => PickFile(f, large));
            c.Do(() => Client.Click(c.Page, "Fotoğraf ekle"));
            var photo = c.Data.ServiceCases.Single().Photos.Single();
            // The stored name takes a .jpg extension to match the shrunk content.
            Assert.Equal("buyuk.jpg", photo.Name);
            using (var ms = new MemoryStream(Convert.FromBase64String(photo.Base64))) using (var img = Image.FromStream(ms))
            { Assert.Equal(ImageFormat.Jpeg.Guid, img.RawFormat.Guid); Assert.Equal(1280, img.Width); }
            // The case page shows the one stored photo.
            c.Do(() => Assert.Single(Client.All(c.Page).OfType<PictureBox>()));

            // After the text file is picked, the error message box is answered with OK.
            c.Answer(f => PickFile(f, text)).Answer(DialogResult.OK);
            c.Do(() => Client.Click(c.Page, "Fotoğraf ekle"));
            // The message shown ends with the refusal text, and no second photo is stored.
            Assert.EndsWith(": Seçilen dosya fotoğraf olarak okunamadı; JPEG veya PNG seçin.", c.Dialogs.Last());
            Assert.Single(c.Data.ServiceCases.Single().Photos);
        }
    }
}
