using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The files and records behind sign-in, backup, restore, migration and account recovery, as the
// client pages write and read them.
public class AccountTests
{
    /// <summary>
    /// Each test gets its own GUID-named temp folder, so tests running side by side never share
    /// files.
    /// </summary>
    static string Folder() { string dir = Path.Combine(Path.GetTempPath(), "sysanix-acct-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    internal static void Sell(BusinessData d)
    {
        // Sells one unit of ST-001. The stock asserts below count on this: the seeded 42 in
        // "Merkez" drops to 41 after one call.
        d.RetailSale(Guid.NewGuid().ToString("N"), "Örnek müşteri", new List<CartLine> { new CartLine { Item = "ST-001", Qty = 1, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 150, 0, 150, false);
    }

    [Fact]
    public void LocalBackupIsRestoredAfterAChangeWithTheCountsShown()
    {
        string dir = Folder();
        var d = BusinessData.Seed(); string live = Path.Combine(dir, "isletme.json"), copy = Path.Combine(dir, "yedek.json");
        // The copy is taken before the sale, so the backup holds fewer entries than the live file.
        // The false overwrite flag needs the fresh folder, where yedek.json does not exist yet.
        d.Save(live); File.Copy(live, copy, false);
        Sell(d); d.Save(live);
        var backup = BusinessData.Load(copy);
        // Before is the live data and After is the backup. The review works on a candidate, and d
        // keeps its sale (41) until something commits the candidate.
        var review = RestoreReview.Prepare(d, backup, "Yönetici", 0, "yedek.json", null);
        var entries = review.Counts.Single(x => x.Name == "Tüm hareketler (iptaller dahil)");
        Assert.Equal(d.Entries.Count, entries.Before);
        Assert.Equal(backup.Entries.Count, entries.After);
        Assert.True(entries.Before > entries.After);
        // With no change since Prepare and the same role and third argument, the review still
        // applies.
        Assert.True(review.Matches(d, "Yönetici", 0));
        var restored = WireJson.Clone(review.Candidate);
        Assert.Equal(42m, restored.Stock("ST-001", "Merkez"));
        Assert.Equal(41m, d.Stock("ST-001", "Merkez"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RestoreReviewIsRefusedToStaffAndGoesStaleAfterAChange()
    {
        var d = BusinessData.Seed(); var backup = BusinessData.Seed();
        // Only the administrator role may prepare a restore. Staff get
        // UnauthorizedAccessException.
        Assert.Throws<UnauthorizedAccessException>(() => RestoreReview.Prepare(d, backup, "İşlem görevlisi", 0, "yedek.json", null));
        var review = RestoreReview.Prepare(d, backup, "Yönetici", 3, "yedek.json", null);
        // A third argument other than the one given to Prepare (3 here) makes the review stale
        // even though the data is unchanged.
        Assert.False(review.Matches(d, "Yönetici", 4));
        Sell(d);
        Assert.False(review.Matches(d, "Yönetici", 3));
    }

    [Fact]
    public void EncryptedBusinessBackupRoundTripsAndRefusesAWrongPassword()
    {
        string dir = Folder(), file = Path.Combine(dir, "SysaNix.ytbackup");
        var d = BusinessData.Seed(); Sell(d);
        BackupCrypto.Write(file, new BackupEnvelope { Tenant = "valvitor", Data = d, CreatedUtc = DateTime.UtcNow }, "yedek-parolasi-12");
        var back = BackupCrypto.Read(file, "yedek-parolasi-12");
        Assert.Equal("valvitor", back.Tenant);
        // Comparing the encoded JSON checks the whole record and not just the references.
        Assert.Equal(WireJson.Encode(d), WireJson.Encode(back.Data));
        Assert.Throws<InvalidDataException>(() => BackupCrypto.Read(file, "baska-parola-123"));
        Assert.Throws<ArgumentException>(() => BackupCrypto.Write(Path.Combine(dir, "kisa.ytbackup"), new BackupEnvelope { Tenant = "valvitor", Data = d }, "kisa"));
        // An envelope without a tenant is refused as data, not as an argument.
        Assert.Throws<InvalidDataException>(() => BackupCrypto.Write(Path.Combine(dir, "kiracisiz.ytbackup"), new BackupEnvelope { Data = d }, "yedek-parolasi-12"));
        Assert.False(File.Exists(Path.Combine(dir, "kisa.ytbackup")));
        Directory.Delete(dir, true);
    }

    static BusinessMigration Migration()
    {
        var data = BusinessData.Seed();
        var admin = new ServerUser { Id = Guid.NewGuid().ToString("N"), Tenant = "valvitor", Name = "yonetici", Role = "Yönetici" }; admin.SetPassword("parola-123");
        return new BusinessMigration { FormatVersion = 1, DataSchemaVersion = 9, ProducerVersion = "0.42.0", CreatedUtc = DateTime.UtcNow, Tenant = new TenantRecord { Id = "valvitor", Data = data }, Users = new List<ServerUser> { admin }, ExportUser = "yonetici", BusinessHash = WireJson.Hash(WireJson.Encode(data)) };
    }

    [Fact]
    public void MigrationFileIsVerifiedWithItsPasswordBeforeUse()
    {
        string dir = Folder(), file = Path.Combine(dir, "SysaNix-Tam.ytmove");
        var blob = MigrationCrypto.Write(Migration(), "tasima-parolasi-16k");
        ArchiveCrypto.AtomicWrite(file, blob);
        var back = MigrationCrypto.Read(ArchiveCrypto.ReadFile(file), "tasima-parolasi-16k");
        Assert.Equal("valvitor", back.Tenant.Id);
        Assert.Equal(WireJson.Hash(WireJson.Encode(back.Tenant.Data)), back.BusinessHash);
        Assert.Equal(new[] { "yonetici" }, back.Users.Select(x => x.Name).ToArray());
        Assert.Throws<InvalidDataException>(() => MigrationCrypto.Read(blob, "yanlis-tasima-parolasi"));
        // A 12-character password is refused, while the 19-character one above is accepted.
        Assert.Throws<ArgumentException>(() => MigrationCrypto.Write(Migration(), "on-iki-karak"));
        var broken = Migration(); broken.BusinessHash = "x";
        Assert.Throws<InvalidDataException>(() => MigrationCrypto.Write(broken, "tasima-parolasi-16k"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RecoveryRequestAndPermitFilesAreReadBackStrictly()
    {
        string dir = Folder(), request = Path.Combine(dir, "hesap-kurtarma.ytreq"), permit = Path.Combine(dir, "hesap-kurtarma.ytreset");
        var challenge = new RecoveryChallenge { Version = 1, Tenant = "valvitor", Account = "yonetici", Nonce = new string('a', 64), Instance = new string('b', 32), ExpiresUtc = DateTime.UtcNow.AddMinutes(15) };
        ArchiveCrypto.AtomicWrite(request, Encoding.UTF8.GetBytes(WireJson.Encode(challenge)));
        var read = BackupCompatibility.Decode<RecoveryChallenge>(File.ReadAllText(request, Encoding.UTF8));
        Assert.Equal("yonetici", read.Account);
        Assert.Equal(challenge.Nonce, read.Nonce);
        File.WriteAllText(permit, WireJson.Encode(new RecoveryAuthorization { Payload = "p", Signature = "s" }), Encoding.UTF8);
        Assert.Equal("s", BackupCompatibility.Decode<RecoveryAuthorization>(File.ReadAllText(permit, Encoding.UTF8)).Signature);
        // Same payload and signature plus one extra member. Decoding must throw, so a permit
        // cannot carry fields the type does not define.
        File.WriteAllText(permit, "{\"Payload\":\"p\",\"Signature\":\"s\",\"Password\":\"x\"}", Encoding.UTF8);
        Assert.ThrowsAny<Exception>(() => BackupCompatibility.Decode<RecoveryAuthorization>(File.ReadAllText(permit, Encoding.UTF8)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ConnectionProfileIsReadBackAndCheckedByTheClient()
    {
        string dir = Folder(), file = Path.Combine(dir, "connection.json");
        var profile = new ConnectionProfile { Host = "127.0.0.1", Port = 47120, Tenant = "valvitor", Fingerprint = new string('A', 64) };
        File.WriteAllText(file, WireJson.Encode(profile), Encoding.UTF8);
        var read = WireJson.Decode<ConnectionProfile>(File.ReadAllText(file));
        var client = new BusinessClient(read);
        Assert.Equal("valvitor", client.Profile.Tenant);
        Assert.Equal(47120, client.Profile.Port);
        // Each of these must throw ArgumentException in the constructor, before any connection is
        // tried.
        Assert.Throws<ArgumentException>(() => new BusinessClient(new ConnectionProfile { Tenant = "valvitor", Fingerprint = "kisa" }));
        Assert.Throws<ArgumentException>(() => new BusinessClient(new ConnectionProfile { Port = 0, Tenant = "valvitor", Fingerprint = new string('A', 64) }));
        Assert.Throws<ArgumentException>(() => new BusinessClient(null));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PendingWriteAndStartupTicketAreKeptUnderTheUsersProtection()
    {
        var pending = new PendingWrite { User = "yonetici", Tenant = "valvitor", Fingerprint = new string('A', 64), Request = new ApiRequest { Op = "commit", RequestId = "r1", Revision = 4, Data = BusinessData.Seed() } };
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(WireJson.Encode(pending)), null, DataProtectionScope.CurrentUser);
        var back = WireJson.Decode<PendingWrite>(Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser)));
        Assert.Equal("r1", back.Request.RequestId);
        Assert.Equal(4, back.Request.Revision);
        Assert.Equal("yonetici", back.User);
        var ticket = new StartupTicket { Profile = new ConnectionProfile { Tenant = "valvitor", Fingerprint = new string('A', 64) }, Token = "t", Name = "yonetici", Role = "Yönetici", ExpiresUtc = DateTime.UtcNow.AddMinutes(1) };
        var read = WireJson.Decode<StartupTicket>(Encoding.UTF8.GetString(ProtectedData.Unprotect(ProtectedData.Protect(Encoding.UTF8.GetBytes(WireJson.Encode(ticket)), null, DataProtectionScope.CurrentUser), null, DataProtectionScope.CurrentUser)));
        Assert.Equal("valvitor", read.Profile.Tenant);
        Assert.True(read.ExpiresUtc > DateTime.UtcNow);
        // Flipping one bit of the protected bytes must make Unprotect throw, so a changed pending
        // write is not read back.
        cipher[cipher.Length - 1] ^= 1;
        Assert.ThrowsAny<Exception>(() => ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser));
    }

    [Fact]
    public void MigratedPreferencesReplaceTheLocalOnes()
    {
        string dir = Folder(), file = Path.Combine(dir, "tercih.bin");
        var store = new PreferenceStore(file); Assert.True(store.Set("filter:cari", "Örnek"));
        // ReplaceAll is run on a second store over the same file. Keys missing from the new set
        // are dropped, which is why "filter:cari" reads back as null.
        new PreferenceStore(file).ReplaceAll(new Dictionary<string, string> { { "choice:depo", "\"Merkez\"" } });
        var read = new PreferenceStore(file);
        Assert.Null(read.LastError);
        // Values are kept as JSON text: "\"Merkez\"" reads back as the plain string Merkez.
        Assert.Equal("Merkez", read.Get<string>("choice:depo"));
        Assert.Null(read.Get<string>("filter:cari"));
        Assert.Throws<InvalidDataException>(() => read.ReplaceAll(null));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TimedAccessEndsAtItsTimeAndIsNotGivenToAnAdministrator()
    {
        var user = new ServerUser { Id = "u", Tenant = "valvitor", Name = "operator", Role = "İşlem görevlisi", AccessUntilUtc = DateTime.UtcNow.AddDays(1) };
        Assert.True(AccountAccess.Allowed(user));
        // Access one day ahead is allowed now but not two days later, when AccessUntilUtc has
        // passed.
        Assert.False(AccountAccess.AllowedAt(user, DateTime.UtcNow.AddDays(2)));
        user.Active = false; Assert.False(AccountAccess.Allowed(user));
        // Timed access on an administrator is refused when stored, not only when checked at
        // sign-in.
        Assert.Throws<InvalidDataException>(() => AccountAccess.ValidateStored(new ServerUser { Role = "Yönetici", AccessUntilUtc = DateTime.UtcNow.AddDays(1) }));
    }
}

// A server root made by ServiceProvision.Create in a temp folder and served by SecureServerHost on
// 127.0.0.1: "isletme" runs on the trial started with StartTrialLocal, "lisanssiz" has neither a
// licence nor a trial. No licence or key is made.
public sealed class AccountServer : IDisposable
{
    /// <summary>
    /// One password for every account the fixture makes, so tests can sign in as any of them.
    /// </summary>
    public const string Password = "Yonetici.2026";
    public readonly string Root = Path.Combine(Path.GetTempPath(), "sysanix-hesap-" + Guid.NewGuid().ToString("N"));
    public readonly ConnectionProfile Profile;
    public readonly SecureServerHost Host;
    public readonly BusinessClient Admin;

    public AccountServer()
    {
        Profile = ServiceProvision.Create(Root, "isletme", "Deneme İşletmesi", "yonetici", Password, FreePort(), false);
        // The setup server is disposed at the end of this block, before the host opens the same
        // root and server.db.
        using (var setup = new BusinessServer(Path.Combine(Root, "server.db"), true))
        { setup.StartTrialLocal("isletme"); setup.AddTenantLocal("lisanssiz", "Lisanssız İşletme", "yonetici", Password); }
        Host = new SecureServerHost(Root, false); Host.Start();
        Admin = Client("isletme"); Admin.Login("yonetici", Password);
        // Two extra administrators, so the tests that change two-step sign-in or a password leave
        // "yonetici" as every other test expects it.
        foreach (var name in new[] { "ikiadim", "parolaci" }) Admin.Require(new ApiRequest { Op = "user-save", Name = name, Role = "Yönetici", Active = true, Password = Password });
    }

    public BusinessClient Client(string tenant) { return new BusinessClient(new ConnectionProfile { Host = Profile.Host, Port = Profile.Port, Fingerprint = Profile.Fingerprint, Tenant = tenant }); }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so the server can bind
        // to that port.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port;
    }

    /// <summary>
    /// Deletion errors are ignored, so a file still held open does not fail the run.
    /// </summary>
    public void Dispose() { Host.Dispose(); try { Directory.Delete(Root, true); } catch { } }
}

// The client's own pages of sign-in, first setup, licence lock, backup and the account pages,
// driven as a user drives them.
[Collection("client")]
public class AccountClientTests : IClassFixture<AccountServer>
{
    const string Password = AccountServer.Password;
    readonly AccountServer server;
    /// <summary>
    /// One AccountServer is shared by every test in this class, so sessions and accounts made by
    /// one test remain visible to the others.
    /// </summary>
    public AccountClientTests(AccountServer fixture) { server = fixture; }


    /// <summary>
    /// Gives null when no label starts with the text.
    /// </summary>
    static Label LabelStarting(Control root, string text) { return Client.All(root).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith(text)); }

    // The sign-in page's fields, as a user fills them from the connection profile; returns when the sign-in has ended.
    internal static void SignIn(Client c, ConnectionProfile profile, string tenant, string user, string password, string code = null)
    {
        c.Do(() =>
        {
            Client.Fill(c.App, "Ana bilgisayar adı / IP", profile.Host); Client.Fill(c.App, "Bağlantı noktası", profile.Port);
            Client.Fill(c.App, "İşletme kodu", tenant); Client.Fill(c.App, "Sunucu kimliği (bağlantı profilinden)", profile.Fingerprint);
            Client.Fill(c.App, "Kullanıcı adı", user); Client.Fill(c.App, "Parola", password);
            if (code != null) { Client.All(c.App).OfType<CheckBox>().Single(x => x.Name == "loginMfaToggle").Checked = true; Client.Fill(c.App, "Doğrulama / kurtarma kodu (etkinse)", code); }
            Client.Click(c.App, "Giriş yap");
        });
        // On timeout, the texts of all labels are added to the message to show which page the
        // sign-in stopped on.
        try { c.Until(() => !c.Get<bool>("networkBusy"), "Giriş bitmedi"); }
        catch (TimeoutException) { throw new TimeoutException("Giriş bitmedi: " + c.Do(() => string.Join(" | ", Client.All(c.App).OfType<Label>().Select(l => l.Text)))); }
    }

    Client SignedIn(string user)
    {
        var c = new Client(demo: false);
        // If sign-in fails, the client is disposed before the exception goes on, so no window
        // stays open.
        try { SignIn(c, server.Profile, "isletme", user, Password); Assert.NotNull(c.Get("tabs")); return c; }
        catch { c.Dispose(); throw; }
    }

    // An item of the shell's "Oturum / Yönetim" menu.
    static void Menu(Client c, string item)
    {
        c.Do(() =>
        {
            var menu = c.Get<ToolStrip>("tools").Items.OfType<ToolStripDropDownButton>().Single(x => x.Text == "Oturum / Yönetim");
            menu.DropDownItems.Cast<ToolStripItem>().Single(x => x.Text == item).PerformClick();
        });
    }

    // Mono's file dialog: the file name box and its Open / Save button.
    static void PickFile(Form f, string path)
    {
        // The exact-type check skips controls derived from ComboBox. Only the editable drop-down
        // is taken as the file name box.
        Client.All(f).OfType<ComboBox>().First(x => x.GetType() == typeof(ComboBox) && x.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Client.All(f).OfType<Button>().First(b => b.Text != "Cancel" && b.Text != "Help").PerformClick();
    }

    static bool AtSignIn(Client c) { return c.Get("tabs") == null && Client.All(c.App).OfType<Label>().Any(l => l.Text == "SysaNix - Güvenli Sunucu Girişi"); }

    static byte[] Base32(string text)
    {
        var bytes = new List<byte>(); int value = 0, bits = 0;
        // Each character adds 5 bits, and every time 8 or more are held the top 8 become a byte.
        // Leftover bits under 8 are dropped: a 32-character secret gives 160 bits, or 20 bytes.
        foreach (char ch in text) { value = (value << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch); bits += 5; if (bits >= 8) { bits -= 8; bytes.Add((byte)(value >> bits)); } }
        return bytes.ToArray();
    }

    [Fact]
    public void SignInShowsAWrongPasswordThenOpensTheShellAndSignsOut()
    {
        using (var c = new Client(demo: false))
        {
            SignIn(c, server.Profile, "isletme", "yonetici", "yanlis-parola");
            c.Do(() =>
            {
                Assert.Equal("Bağlantı kurulamadı: İşletme, kullanıcı veya parola hatalı.", LabelStarting(c.App, "Bağlantı kurulamadı").Text);
                // A failed sign-in leaves no remote client behind.
                Assert.True(AtSignIn(c)); Assert.Null(c.Get("remote"));
            });
            SignIn(c, server.Profile, "isletme", "yonetici", Password);
            var remote = c.Get<BusinessClient>("remote"); string token = remote.Token;
            Assert.Equal("Yönetici", remote.Role); Assert.True(remote.License.CanUse);
            Assert.NotNull(c.Get("tabs")); Assert.Equal("Deneme İşletmesi", c.Data.Business);
            // The profile is kept after the sign-in; the password is not.
            var kept = WireJson.Decode<ConnectionProfile>(File.ReadAllText(Path.Combine(c.Folder, "local", "SysaNix", "Client012", "connection.json")));
            Assert.Equal(server.Profile.Fingerprint, kept.Fingerprint); Assert.Equal("isletme", kept.Tenant);
            Menu(c, "Çıkış");
            c.Do(() => Assert.True(AtSignIn(c)));
            Assert.Null(c.Get("remote"));
            // The token from before the sign-out is refused with AUTH, so "Çıkış" ends the session
            // on the server as well as in the client.
            Assert.Equal("AUTH", server.Client("isletme").Call(new ApiRequest { Op = "read", Token = token }).Code);
            Assert.Empty(c.Dialogs);
        }
    }

    [Fact]
    public void WithoutLicenceOrTrialTheLockedPageOffersRenewalBackupAndMigration()
    {
        using (var c = new Client(demo: false))
        {
            SignIn(c, server.Profile, "lisanssiz", "yonetici", Password);
            c.Do(() =>
            {
                Assert.Null(c.Get("tabs"));
                Assert.NotNull(LabelStarting(c.App, "Bu lisans "));
                var buttons = Client.All(c.App).OfType<Button>().Select(b => b.Text).ToList();
                // Without a licence or trial the shell tabs are not built. Only these actions are
                // offered on the locked page.
                foreach (var b in new[] { "Yenileme lisansı yükle", "Şifreli işletme yedeği al", "Bilgisayar taşıma tam yedeği al", "Oturumu kapat" }) Assert.Contains(b, buttons);
                Assert.False(c.Get<BusinessClient>("remote").License.CanUse);
                Client.Click(c.App, "Oturumu kapat");
                Assert.True(AtSignIn(c));
            });
            Assert.Null(c.Get("remote"));
        }
    }

    [Fact]
    public void AdministratorAddsAUserWithTimedAccessAndSeesItInTheUsersPage()
    {
        using (var c = SignedIn("yonetici"))
        {
            DateTime until = DateTime.Today.AddDays(1).AddHours(18);
            Action<Form> fill = d =>
            {
                Client.Fill(d, "Kullanıcı adı", "gecici"); Client.Fill(d, "Rol", "İşlem görevlisi"); Client.Fill(d, "Parola (6–128 karakter)", "Gecici.2026");
                Client.All(d).OfType<CheckBox>().Single(x => x.Text.StartsWith("Geçici erişim")).Checked = true;
                Client.All(d).OfType<DateTimePicker>().Single().Value = until;
                Client.Click(d, "Kaydet");
            };
            // An empty name is refused with the server's message and the editor stays open.
            c.Answer(d => Client.Click(d, "Kaydet")).Answer(DialogResult.OK).Answer(fill);
            Menu(c, "Kullanıcılar");
            c.Do(() => Client.Click(c.Page, "Kullanıcı ekle"));
            Assert.Contains(c.Dialogs, x => x.EndsWith(": Kod/kullanıcı adı 1–60 harf, rakam, nokta, tire veya alt çizgi olmalı."));
            c.Do(() =>
            {
                Assert.Equal("Kullanıcılar ve roller", c.Page.Text);
                var row = Client.All(c.Page).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[1].Value) == "gecici");
                Assert.Equal("İşlem görevlisi", row.Cells[2].Value); Assert.Equal("Etkin", row.Cells[3].Value);
                // The users page shows the local time to the minute in this format.
                Assert.Equal(until.ToString("dd.MM.yyyy HH:mm"), row.Cells[4].Value);
            });
            var saved = server.Admin.Require(new ApiRequest { Op = "users" }).Users.Single(u => u.Name == "gecici");
            Assert.Equal(until, saved.AccessUntilUtc.Value.ToLocalTime());
            var op = server.Client("isletme"); op.Login("gecici", "Gecici.2026"); Assert.Equal("İşlem görevlisi", op.Role);
        }
    }

    [Fact]
    public void ChangePasswordRefusesAWrongCurrentPassword()
    {
        using (var c = SignedIn("parolaci"))
        {
            // A wrong current password first, then a repeat that differs. Each is followed by an
            // OK on its message, and the last Cancel closes the dialog.
            c.Answer(d => { Client.Fill(d, "Mevcut parola", "yanlis-parola"); Client.Fill(d, "Yeni parola (6–128 karakter)", "Yeni.Parola.1"); Client.Fill(d, "Yeni parola tekrar", "Yeni.Parola.1"); Client.Click(d, "Parolayı değiştir"); })
             .Answer(DialogResult.OK)
             .Answer(d => { Client.Fill(d, "Mevcut parola", Password); Client.Fill(d, "Yeni parola tekrar", "Baska.Parola"); Client.Click(d, "Parolayı değiştir"); })
             .Answer(DialogResult.OK).Answer(DialogResult.Cancel);
            Menu(c, "Parolam");
            Assert.EndsWith(": Mevcut parola yanlış.", c.Dialogs[1]);
            Assert.EndsWith(": Yeni parolayı iki kez aynı yazın; en az 6 karakter.", c.Dialogs[2]);
            Assert.NotNull(c.Get("remote")); Assert.NotNull(c.Get("tabs"));
            // The password is unchanged.
            server.Client("isletme").Login("parolaci", Password);
        }
    }

    [Fact]
    public void TwoStepSignInIsTurnedOnWithACodeFromTheShownSecretAndOff()
    {
        using (var c = SignedIn("ikiadim"))
        {
            string secret = null; string[] recovery = null;
            c.Answer(d =>
            {
                secret = Client.Input(d, "Kurulum anahtarı (doğrulama uygulamasına girin)").Text;
                // The code is computed from the secret the dialog shows, so the test proves the
                // shown secret is the one the server keeps.
                Client.Fill(d, "Doğrulayıcıdaki altı haneli kod", Totp.Code(Base32(secret), Totp.Counter(DateTime.UtcNow)));
                Client.Click(d, "Açmayı onayla");
            }).Answer(r => { recovery = Client.All(r).OfType<TextBox>().Single(x => x.Multiline).Lines; Client.Click(r, "Kaydettim / kapat"); })
              .Answer(DialogResult.OK);
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "İki aşamalı doğrulama");
                Assert.NotNull(LabelStarting(c.Page, "Doğrulama kapalı"));
                Client.Fill(c.Page, "Mevcut parolanız", Password); Client.Click(c.Page, "Kurulumu başlat");
                Assert.True(AtSignIn(c));
            });
            // A 32-character secret and eight recovery codes are shown once.
            Assert.Equal(32, secret.Length); Assert.Equal(8, recovery.Length);
            Assert.EndsWith(": İki aşamalı doğrulama açıldı. Oturumlar kapatıldı; kodla yeniden giriş yapın.", c.Dialogs.Last());
            // Without a code the sign-in shows the server's request for one; with the next step's code it passes.
            SignIn(c, server.Profile, "isletme", "ikiadim", Password);
            c.Do(() => Assert.StartsWith("Bağlantı kurulamadı: Doğrulama uygulamasındaki altı haneli kodu veya tek kullanımlık kurtarma kodunu girin.", LabelStarting(c.App, "Bağlantı kurulamadı").Text));
            // The code of the following time step is used, so it differs from the code given when
            // turning the feature on.
            SignIn(c, server.Profile, "isletme", "ikiadim", Password, Totp.Code(Base32(secret), Totp.Counter(DateTime.UtcNow) + 1));
            Assert.NotNull(c.Get("tabs"));
            // Off with the password and a recovery code; a wrong code is refused first.
            string problem = null;
            c.Answer(d => { problem = d.Text + ": " + Client.TextOf(d) + " " + string.Join(" ", Client.All(d).OfType<TextBoxBase>().Select(x => x.Text)); Client.Close(d, DialogResult.OK); });
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "İki aşamalı doğrulama");
                Assert.NotNull(LabelStarting(c.Page, "Doğrulama açık"));
                // "000000" stands for a wrong code. It must be refused and two-step sign-in stays
                // on.
                Client.Fill(c.Page, "Mevcut parolanız", Password); Client.Fill(c.Page, "Güncel doğrulama veya kurtarma kodu", "000000"); Client.Click(c.Page, "Doğrulayarak kapat");
            });
            Assert.StartsWith("Doğrulama için yardım: ", problem); Assert.Contains("Parola ve güncel doğrulama/kurtarma kodu gerekli.", problem);
            c.Do(() =>
            {
                // A recovery code is accepted in place of a current authenticator code.
                Client.Fill(c.Page, "Güncel doğrulama veya kurtarma kodu", recovery[0]); Client.Click(c.Page, "Doğrulayarak kapat");
                Assert.True(AtSignIn(c));
            });
            // Once it is off, a password alone no longer gets the MFA_REQUIRED answer.
            Assert.False(server.Client("isletme").Call(new ApiRequest { Op = "login", Name = "ikiadim", Password = Password }).Code == "MFA_REQUIRED");
            SignIn(c, server.Profile, "isletme", "ikiadim", Password);
            Assert.NotNull(c.Get("tabs"));
        }
    }

    [Fact]
    public void SessionsPageListsThisSessionAndClosesAnother()
    {
        var other = server.Client("isletme"); other.Login("parolaci", Password);
        using (var c = SignedIn("yonetici"))
        {
            Menu(c, "Açık oturumlar");
            Func<DataGridView> grid = () => Client.All(c.Page).OfType<DataGridView>().Single();
            c.Do(() =>
            {
                Assert.Equal("Açık oturumlar", c.Page.Text);
                var rows = grid().Rows.Cast<DataGridViewRow>().ToList();
                // Column 5 marks the caller's own session with "Evet". Exactly one row may carry
                // it.
                var mine = rows.Single(r => Convert.ToString(r.Cells[5].Value) == "Evet");
                Assert.Equal("yonetici", mine.Cells[1].Value); Assert.Equal("Yönetici", mine.Cells[2].Value);
                Assert.Contains(rows, r => Convert.ToString(r.Cells[1].Value) == "parolaci");
            });
            // Another user's session: a wrong administrator password is refused, the right one closes it.
            Action<string> close = pw => c.Do(() =>
            {
                // Last, because other tests on the shared server may have left more than one
                // "parolaci" session.
                var g = grid(); g.CurrentCell = g.Rows.Cast<DataGridViewRow>().Last(r => Convert.ToString(r.Cells[1].Value) == "parolaci").Cells[0];
                Client.Fill(c.Page, "Yönetici parolanız (başka oturumu kapatmak için)", pw); Client.Click(c.Page, "Seçilen oturumu kapat");
            });
            c.Answer(DialogResult.OK); close("yanlis-parola");
            Assert.Equal("Oturum kapatılamadı: Mevcut parola yanlış.", c.Dialogs.Last());
            // After the refused attempt, the other session still reads.
            Assert.True(other.Call(new ApiRequest { Op = "read" }).Ok);
            close(Password);
            Assert.Equal("AUTH", other.Call(new ApiRequest { Op = "read" }).Code);
        }
    }
    [Fact]
    public void DemoLocalBackupIsRestoredAfterAChangeWithTheReviewCounts()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            string backup = Path.Combine(c.Folder, "yedek.json"), broken = Path.Combine(c.Folder, "bozuk.json");
            // Content that is not JSON, for the restore to refuse.
            File.WriteAllText(broken, "{ bu bir yedek değil");
            int before = c.Data.Entries.Count;
            c.Answer(d => PickFile(d, backup)).Answer(DialogResult.OK);
            c.Do(() => { c.Invoke("LiveNavigate", "Veri yedekleme"); Client.Click(c.Page, "Yedek dışa aktar"); });
            Assert.EndsWith(": Yedek oluşturuldu.", c.Dialogs.Last());
            Assert.Equal(before, BusinessData.Load(backup).Entries.Count);
            // A file that is not a backup is refused and nothing changes.
            c.Answer(d => PickFile(d, broken)).Answer(DialogResult.OK);
            c.Do(() => Client.Click(c.Page, "Doğrulanmış yedeği geri yükle"));
            Assert.Contains("Yedek doğrulanamadı. Mevcut veriler değiştirilmedi.", c.Dialogs.Last());
            // A sale after the backup, then the restore with its review.
            Assert.True(c.Invoke<bool>("Commit", (Action)(() => AccountTests.Sell(c.Data))));
            Assert.Equal(41m, c.Data.Stock("ST-001", "Merkez"));
            object now = null, after = null;
            c.Answer(d => PickFile(d, backup)).Answer(d =>
            {
                var row = Client.All(d).OfType<DataGridView>().Single(x => x.Name == "restoreReviewCounts").Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == "Tüm hareketler (iptaller dahil)");
                now = row.Cells[1].Value; after = row.Cells[2].Value;
                Client.All(d).OfType<CheckBox>().Single(x => x.Name == "restoreReviewAcknowledge").Checked = true;
                Client.Click(d, "Onayla ve yedeği geri yükle");
            }).Answer(DialogResult.OK);
            c.Do(() => Client.Click(c.Page, "Doğrulanmış yedeği geri yükle"));
            // The review shows the current count, which includes the sale, and the backup's count,
            // which matches the count before the sale.
            Assert.True(Convert.ToInt32(now) > before); Assert.Equal(before, Convert.ToInt32(after));
            Assert.EndsWith(": Yedek doğrulandı ve geri yüklendi.", c.Dialogs.Last());
            Assert.Equal(before, c.Data.Entries.Count); Assert.Equal(42m, c.Data.Stock("ST-001", "Merkez"));
            // The restore is written to the data file as well as applied in memory.
            Assert.Equal(before, BusinessData.Load(c.DataFile).Entries.Count);
        }
    }

    // The server processes whose command line names this root (the ones first setup started).
    static int[] ServersOn(string root)
    {
        var found = new List<int>();
        // Linux only: reads /proc/<pid>/cmdline for every process.
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            int pid; if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
            // Arguments in cmdline are separated by NUL characters, turned into spaces here for
            // the match. A process that exits during the scan throws and is skipped. The GUID in
            // root keeps other processes from matching.
            try { if (File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ').Contains("--root " + root)) found.Add(pid); } catch { }
        }
        return found.ToArray();
    }

    [Fact]
    public void FirstServerSetupCreatesARootWhoseServerSignsInToTheLockedPage()
    {
        string root = Path.Combine(Path.GetTempPath(), "sysanix-kurulum-" + Guid.NewGuid().ToString("N")); int port = AccountServer.FreePort();
        // Setup creates certificates and starts a server, which takes longer than the usual wait.
        // The old timeout is restored in finally.
        var timeout = Client.Timeout; Client.Timeout = TimeSpan.FromSeconds(120);
        try
        {
            using (var c = new Client(demo: false))
            {
                string mismatch = null;
                c.Answer(f =>
                {
                    Client.Fill(f, "İşletme adı", "Yeni İşletme"); Client.Fill(f, "İşletme kodu (ör. valvitor)", "yeni"); Client.Fill(f, "Yönetici kullanıcı adı", "yonetici");
                    // A wrong repeat on purpose, to see the dialog refuse it and stay open.
                    Client.Fill(f, "Parola (en az 6 karakter)", Password); Client.Fill(f, "Parola tekrar", "baska");
                    Client.Fill(f, "Sunucu veri klasörü", root); Client.Fill(f, "Bağlantı noktası", port);
                    Client.All(f).OfType<CheckBox>().Single(x => x.Text.StartsWith("Bu ana bilgisayara")).Checked = false;
                    // A wrong repeat leaves the dialog open with its message.
                    Client.Click(f, "Kurulumu oluştur"); mismatch = Client.TextOf(f);
                    Client.Fill(f, "Parola tekrar", Password); Client.Click(f, "Kurulumu oluştur");
                    // The creation runs in the background; the dialog closes after its message.
                    var end = DateTime.UtcNow.AddSeconds(110);
                    // This handler runs on the UI thread, so it pumps events itself while the
                    // background setup finishes and closes the dialog. The 110 s limit stays below
                    // the 120 s client timeout.
                    while (f.Visible && !f.IsDisposed && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                }).Answer(DialogResult.OK);
                c.Do(() => Client.Click(c.App, "İlk ana bilgisayar kurulumu"));
                Assert.Contains("Parola tekrarı eşleşmiyor.", mismatch);
                // Everything up to the first ": " is the dialog's title and is cut off before the
                // check.
                Assert.StartsWith("Kurulum oluşturuldu.", c.Dialogs.Last().Substring(c.Dialogs.Last().IndexOf(": ") + 2));
                foreach (var file in new[] { "server.pfx", "server.json", "connection.json", "server.db", "provision.ready" }) Assert.True(File.Exists(Path.Combine(root, file)), file);
                var profile = WireJson.Decode<ConnectionProfile>(File.ReadAllText(Path.Combine(root, "connection.json")));
                Assert.Equal(port, profile.Port); Assert.Equal("yeni", profile.Tenant);
                // Back at the sign-in page with the new profile; the server it started answers (no trial: the locked page).
                c.Do(() => { Assert.True(AtSignIn(c)); Assert.Equal("yeni", Client.Input(c.App, "İşletme kodu").Text); });
                Assert.NotEmpty(ServersOn(root));
                // The newly started server may not be listening yet, so sign-in is retried for up
                // to 60 s until a remote client exists.
                for (var end = DateTime.UtcNow.AddSeconds(60); ; System.Threading.Thread.Sleep(200)) { SignIn(c, profile, "yeni", "yonetici", Password); if (c.Get("remote") != null || DateTime.UtcNow > end) break; }
                c.Do(() => { Assert.NotNull(LabelStarting(c.App, "Bu lisans ")); Assert.Contains(Client.All(c.App).OfType<Button>(), b => b.Text == "Yenileme lisansı yükle"); });
            }
        }
        finally
        {
            Client.Timeout = timeout;
            // The servers started by setup outlive the client and must be killed before the root
            // can be deleted.
            foreach (int pid in ServersOn(root)) try { using (var p = System.Diagnostics.Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); } } catch { }
            try { Directory.Delete(root, true); } catch { }
        }
    }
}
