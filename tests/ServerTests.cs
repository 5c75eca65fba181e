using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Two server roots made by ServiceProvision.Create, as first setup makes them: the main root is served
// by SecureServerHost in this process, the migration target by the console program
// (`mono SysaNix-Sunucu.exe --root DIR`) in its own process. Both listen on 127.0.0.1 on free ports.
// No root holds a licence issuer key: nothing here makes a key or licence the server accepts.
public sealed class ServerFixture : IDisposable
{
    /// <summary>
    /// The administrator password for every tenant in both roots.
    /// </summary>
    public const string Password = "Yonetici.2026";
    public readonly string Root, TargetRoot, ReadyLine;
    public readonly ConnectionProfile Profile, TargetProfile;
    public readonly SecureServerHost Host;
    public readonly BusinessClient Admin;
    readonly Process console;

    public ServerFixture()
    {
        Root = Temp(); TargetRoot = Temp();
        var ports = FreePorts(2);
        // Both roots are provisioned at once because each Create does slow key and hash work.
        // Result rethrows a failure wrapped in an AggregateException.
        var main = Task.Run(() => ServiceProvision.Create(Root, "isletme", "Deneme İşletmesi", "yonetici", Password, ports[0], false));
        var target = Task.Run(() => ServiceProvision.Create(TargetRoot, "tasima", "Yeni Bilgisayar", "yonetici", Password, ports[1], false));
        Profile = main.Result; TargetProfile = target.Result;
        // The trial starts with StartTrialLocal, the call first setup makes where the trial marker
        // ships; "lisanssiz" has neither licence nor trial, "tasima" is the tenant to move.
        using (var setup = new BusinessServer(Path.Combine(Root, "server.db"), true))
        {
            setup.StartTrialLocal("isletme");
            setup.AddTenantLocal("lisanssiz", "Lisanssız İşletme", "yonetici", Password);
            setup.AddTenantLocal("tasima", "Taşınacak İşletme", "yonetici", Password); setup.StartTrialLocal("tasima");
        }
        // Tenants and trials are written through the setup server, which is closed before the host
        // starts serving.
        Host = new SecureServerHost(Root, false); Host.Start();
        console = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(ServerProgram).Assembly.Location + "\" --root \"" + TargetRoot + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Blocks until the console program writes its first line, so no test starts before the
        // second server has reported its port.
        ReadyLine = console.StandardOutput.ReadLine();
        // Admin is shared by every test. Its Current snapshot moves on with each commit any test
        // makes through it.
        Admin = Client("isletme"); Admin.Login("yonetici", Password);
    }

    public BusinessClient Client(string tenant, ConnectionProfile profile = null)
    {
        var p = profile ?? Profile;
        // Only host, port and fingerprint are copied, with the tenant set fresh, so the shared
        // profiles are never changed by a client.
        return new BusinessClient(new ConnectionProfile { Host = p.Host, Port = p.Port, Fingerprint = p.Fingerprint, Tenant = tenant });
    }

    static string Temp() { return Path.Combine(Path.GetTempPath(), "sysanix-sunucu-" + Guid.NewGuid().ToString("N")); }

    static int[] FreePorts(int count)
    {
        // All listeners are bound before any is stopped, so the ports returned are distinct. They
        // are free again only from Stop on, until the servers bind them.
        var listeners = Enumerable.Range(0, count).Select(_ => { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); return l; }).ToList();
        var ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
        listeners.ForEach(l => l.Stop());
        return ports;
    }

    public void Dispose()
    {
        // Kill only if still running, then wait at most 5 seconds. Errors are swallowed so that
        // Host disposal and directory deletion still run.
        try { if (!console.HasExited) console.Kill(); console.WaitForExit(5000); } catch { }
        // The host is disposed before the roots are deleted. While it runs, a second host on the
        // same root fails with IOException, as the provisioning test shows.
        Host.Dispose();
        foreach (var dir in new[] { Root, TargetRoot }) try { Directory.Delete(dir, true); } catch { }
    }
}

// The server tests share the two roots and run apart from the other tests: PBKDF2 and RSA under
// Mono are slow enough that a busy machine could reach the client's 15-second reply timeout.
[CollectionDefinition("server", DisableParallelization = true)]
public class ServerCollection : ICollectionFixture<ServerFixture> { }

/// <summary>
/// Shares ServerFixture with every class in the "server" collection, one test at a time.
/// </summary>
[Collection("server")]
public class ServerTests
{
    const string Password = ServerFixture.Password;
    readonly ServerFixture f;
    public ServerTests(ServerFixture fixture) { f = fixture; }

    static string Id() { return Guid.NewGuid().ToString("N"); }

    // Every user-facing refusal reaches the client as Ok=false with a code and a Turkish message.
    static ApiResponse Refused(ApiResponse r, string code, string text)
    {
        Assert.False(r.Ok);
        Assert.Equal(code, r.Code);
        Assert.Contains(text, r.Error);
        return r;
    }

    void SaveUser(string name, string role, string password)
    {
        f.Admin.Require(new ApiRequest { Op = "user-save", Name = name, Role = role, Active = true, Password = password });
    }

    // A product, a customer whose card id is its name, and the business's e-document identity.
    static BusinessSnapshot Catalog(BusinessClient c)
    {
        // The roots are shared across tests, so the product, customer and e-document identity are
        // added once; later calls just return the current snapshot.
        var s = c.Read(); if (s.Data.Items.Any(x => x.Id == "ST-T01")) return s;
        var d = s.Data;
        d.Items.Add(new ItemCard { Id = "ST-T01", Name = "Deneme ürünü", Barcode = "8690000000103", Price = 120, VatRate = 20, TaxIncluded = true, Opening = 50 });
        d.Parties.Add(new PartyCard { Id = "Deneme Ltd", Name = "Deneme Ltd", Type = "Müşteri", Phone = "", TaxNumber = "1234567890", TaxOffice = "Çankaya", Address = "Atatürk Bulvarı 1", City = "Ankara", District = "Çankaya" });
        var e = d.EDocumentSettings; e.LegalName = "Deneme İşletmesi Ltd"; e.TaxNumber = "9876543210"; e.TaxOffice = "Kızılay"; e.Address = "Cumhuriyet Cad. 2"; e.City = "Ankara"; e.District = "Çankaya";
        var r = c.Commit(d, Id(), s.Revision); Assert.True(r.Ok, r.Error);
        return r.Snapshot;
    }

    static Entry Sale(BusinessData d)
    {
        var item = d.Items.Single(x => x.Id == "ST-T01");
        // Party matches the customer card id added in Catalog; item values are copied from the
        // card.
        var e = new Entry { Id = Id(), Type = "Satış", Date = DateTime.Now, Party = "Deneme Ltd", Item = item.Id, Qty = 1, Price = item.Price, VatRate = item.VatRate, TaxIncluded = item.TaxIncluded, From = "Merkez" };
        d.Post(e); return e;
    }

    static byte[] Base32(string text)
    {
        var bytes = new List<byte>(); int value = 0, bits = 0;
        // Each character adds 5 bits to value; whenever 8 or more are pending, the top byte is
        // emitted and 8 bits are kept back. 16 characters give 80 bits, which is 10 bytes.
        // Leftover bits under 8 at the end are dropped.
        foreach (char ch in text) { value = (value << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch); bits += 5; if (bits >= 8) { bits -= 8; bytes.Add((byte)(value >> bits)); } }
        return bytes.ToArray();
    }

    [Fact]
    public void ProvisionedRootStartsAndServesOverPinnedTls()
    {
        foreach (var file in new[] { "server.pfx", "key.bin", "server.json", "connection.json", "server.db", "provision.ready" }) Assert.True(File.Exists(Path.Combine(f.Root, file)), file);
        using (var cert = ServiceProvision.Certificate(f.Root))
        {
            Assert.Equal("CN=SysaNix Local Service", cert.Subject);
            Assert.True(cert.HasPrivateKey);
            Assert.Equal(3072, cert.PublicKey.Key.KeySize);
            // The certificate runs two years from provisioning. The window allows ten minutes
            // between fixture start and this check.
            Assert.InRange(cert.NotAfter.ToUniversalTime(), DateTime.UtcNow.AddYears(2).AddMinutes(-10), DateTime.UtcNow.AddYears(2));
            // This OID is the TLS server authentication usage.
            Assert.Equal("1.3.6.1.5.5.7.3.1", cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages[0].Value);
            Assert.Equal(f.Profile.Fingerprint, ServiceProvision.Fingerprint(cert));
        }
        Assert.Equal("127.0.0.1", f.Profile.Host);
        // The console program on the second root.
        Assert.Equal("SysaNix hizmeti hazır. Port: " + f.TargetProfile.Port, f.ReadyLine);
        // No token has been obtained on this client, so the read is refused as an ended session.
        Refused(f.Client("tasima", f.TargetProfile).Call(new ApiRequest { Op = "read" }), "AUTH", "Oturum sona erdi");
        // A client with another fingerprint does not talk to the server at all.
        var stranger = new BusinessClient(new ConnectionProfile { Host = "127.0.0.1", Port = f.Profile.Port, Fingerprint = new string('A', 64), Tenant = "isletme" });
        Assert.ThrowsAny<Exception>(() => stranger.Call(new ApiRequest { Op = "read" }));
        // A provisioned root is neither provisioned again nor served twice.
        Assert.Contains("zaten kurulu", Assert.Throws<InvalidOperationException>(() => ServiceProvision.Create(f.Root, "isletme", "Yeni", "yonetici", Password, 47000, false)).Message);
        // Fails because the fixture's running host already serves this root.
        Assert.Throws<IOException>(() => new SecureServerHost(f.Root, false));
    }

    [Fact]
    public void SignInReadsTheSnapshotAndSignsOut()
    {
        var c = f.Client("isletme");
        Assert.Contains("parola hatalı", Assert.Throws<InvalidOperationException>(() => c.Login("yonetici", "yanlis-parola")).Message);
        // An unknown user gets the same message as a wrong password.
        Assert.Contains("parola hatalı", Assert.Throws<InvalidOperationException>(() => c.Login("olmayan", Password)).Message);
        c.Login("yonetici", Password);
        Assert.Equal("Yönetici", c.Role);
        Assert.Equal("Deneme", c.License.Mode);
        Assert.Equal("isletme", c.Current.Tenant);
        Assert.Equal("Deneme İşletmesi", c.Read().Data.Business);
        string token = c.Token;
        c.Logout();
        Assert.Null(c.Token);
        // The old token is sent by hand after logout to show the server has dropped it.
        Refused(c.Call(new ApiRequest { Op = "read", Token = token }), "AUTH", "Oturum sona erdi");
    }

    [Fact]
    public void FiveFailedSignInsLockTheAccount()
    {
        SaveUser("kilitlenen", "İşlem görevlisi", "Kasiyer.2026");
        var c = f.Client("isletme");
        // Five wrong passwords in a row; the sixth attempt is refused as locked even with the
        // right password.
        for (int i = 0; i < 5; i++) Assert.Contains("parola hatalı", Assert.Throws<InvalidOperationException>(() => c.Login("kilitlenen", "yanlis-" + i)).Message);
        Assert.Contains("kilitli", Assert.Throws<InvalidOperationException>(() => c.Login("kilitlenen", "Kasiyer.2026")).Message);
    }

    [Fact]
    public void WithoutLicenceOrTrialOnlyLicenceBackupMigrationAndLogoutPass()
    {
        var c = f.Client("lisanssiz"); c.Login("yonetici", Password);
        Assert.False(c.License.CanUse);
        Assert.Equal("Lisanssız", c.License.Mode);
        Assert.Null(c.Current);
        // Every op here is stopped by the licence gate before its own checks, so each gets the
        // expired-licence text.
        foreach (var op in new[] { "read", "commit", "operation-status", "users", "user-save", "audit", "password", "session-list", "session-revoke", "mfa-info", "mfa-begin", "restore", "recover", "document-history", "offline-sale", "service-update", "production-plan" })
            Assert.StartsWith("Lisans süresi doldu", Refused(c.Call(new ApiRequest { Op = op }), "INVALID", "Lisans").Error);
        Assert.False(c.Require(new ApiRequest { Op = "license-info" }).License.CanUse);
        Assert.Equal("lisanssiz", c.Require(new ApiRequest { Op = "backup" }).Snapshot.Tenant);
        Assert.False(c.Require(new ApiRequest { Op = "auto-backup-info" }).BackupInfo.Enabled);
        Assert.True(c.Require(new ApiRequest { Op = "auto-backup-enable", Password = Password }).BackupInfo.Enabled);
        // Disabling again leaves this tenant's automatic backup as it was.
        Assert.False(c.Require(new ApiRequest { Op = "auto-backup-disable" }).BackupInfo.Enabled);
        // Migration passes the licence gate and stops at its own checks.
        Refused(c.Call(new ApiRequest { Op = "migration-export", Password = Password, ArchivePassword = "kısa" }), "INVALID", "Yedek parolası");
        Refused(c.Call(new ApiRequest { Op = "migration-import", Password = Password }), "INVALID", "Taşıma dosyası eksik");
        Refused(c.Call(new ApiRequest { Op = "license-install" }), "INVALID", "Lisans");
        c.Logout();
    }

    [Fact]
    public void UnsignedTamperedOrForeignLicencesAreRefused()
    {
        var c = f.Client("lisanssiz"); c.Login("yonetici", Password);
        // Builds a grant that is right in every field for this tenant; each variant below changes
        // one thing.
        Func<Action<LicenseGrant>, LicenseGrant> grant = change => { var g = new LicenseGrant { Id = "LIS-" + Id(), Tenant = "lisanssiz", IssuedTo = "Lisanssız İşletme", StartsUtc = DateTime.UtcNow.AddDays(-1), EndsUtc = DateTime.UtcNow.AddYears(1), MaxActiveUsers = 5, Modules = LicensePolicy.Modules.ToList() }; change(g); return g; };
        // A throwaway key the server does not trust; it is dropped with this test.
        using (var untrusted = new RSACryptoServiceProvider(2048))
        {
            var signed = LicensePolicy.Sign(grant(g => { }), untrusted);
            // Unsigned, signed with an untrusted key, payload edited under the old signature,
            // another tenant, expired, a cut-down module list, and a single seat.
            var licences = new[] {
                new SignedLicense { Payload = WireJson.Encode(grant(g => { })) },
                signed,
                new SignedLicense { Payload = signed.Payload.Replace("\"MaxActiveUsers\":5", "\"MaxActiveUsers\":500"), Signature = signed.Signature },
                LicensePolicy.Sign(grant(g => g.Tenant = "isletme"), untrusted),
                LicensePolicy.Sign(grant(g => { g.StartsUtc = DateTime.UtcNow.AddYears(-2); g.EndsUtc = DateTime.UtcNow.AddDays(-1); }), untrusted),
                LicensePolicy.Sign(grant(g => g.Modules = new List<string> { "servis" }), untrusted),
                LicensePolicy.Sign(grant(g => g.MaxActiveUsers = 1), untrusted) };
            foreach (var licence in licences) Refused(c.Call(new ApiRequest { Op = "license-install", License = licence }), "INVALID", "Lisans");
        }
        var info = c.Require(new ApiRequest { Op = "license-info" }).License;
        Assert.False(info.CanUse);
        Assert.Equal("Lisanssız", info.Mode);
        // Refused installs leave the tenant unlicensed.
        Refused(c.Call(new ApiRequest { Op = "read" }), "INVALID", "Lisans süresi doldu");
    }

    [Fact]
    public void AccountRecoveryNeedsAPinnedIssuer()
    {
        Refused(f.Client("isletme").Call(new ApiRequest { Op = "account-recovery-begin", Name = "yonetici", Password = "Yeni-Parola-2026!" }), "INVALID", "yayıncı anahtarı");
    }

    [Fact]
    public void CommitAppliesOnceAtItsRevisionAndOperationStatusReportsIt()
    {
        var before = f.Admin.Read(); var d = before.Data;
        d.Items.Add(new ItemCard { Id = "ST-K01", Name = "Kayıt denemesi", Barcode = "8690000000202", Price = 80, Opening = 3 });
        string request = Id();
        var r = f.Admin.Commit(d, request, before.Revision);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(before.Revision + 1, r.Snapshot.Revision);
        Assert.Contains(r.Snapshot.Data.Items, x => x.Id == "ST-K01");
        Assert.Equal("APPLIED", f.Admin.Require(new ApiRequest { Op = "operation-status", RequestId = request }).Code);
        Assert.Equal("NOT_COMMITTED", f.Admin.Require(new ApiRequest { Op = "operation-status", RequestId = Id() }).Code);
        // The same request again is answered without a second change.
        Assert.True(f.Admin.Commit(d, request, before.Revision).Ok);
        Assert.Equal(before.Revision + 1, f.Admin.Read().Revision);
        // The same request id with different content is refused rather than applied.
        Refused(f.Admin.Call(new ApiRequest { Op = "commit", Data = f.Admin.Current.Data, RequestId = request, Revision = f.Admin.Current.Revision }), "INVALID", "farklı içerikle");
        // A new request at the old revision is a conflict because the revision has moved on.
        var stale = f.Admin.Commit(f.Admin.Current.Data, Id(), before.Revision);
        Assert.Equal("CONFLICT", stale.Code);
    }

    [Fact]
    public void UsersAreSavedWithinTheSeatsAndAudited()
    {
        var licence = f.Admin.Require(new ApiRequest { Op = "license-info" }).License;
        // The trial sets no seat limit (0); a licence's limit is refused in the licence test.
        Assert.Equal("Deneme", licence.Mode);
        Assert.Equal(0, licence.MaxActiveUsers);
        SaveUser("kasiyer", "İşlem görevlisi", "Kasiyer.2026");
        var users = f.Admin.Require(new ApiRequest { Op = "users" }).Users;
        Assert.Contains(users, x => x.Name == "kasiyer" && x.Role == "İşlem görevlisi" && x.Active);
        // Names clash regardless of case.
        Refused(f.Admin.Call(new ApiRequest { Op = "user-save", Name = "KASIYER", Role = "Salt okunur", Active = true, Password = "Baska.2026" }), "INVALID", "kullanımda");
        var admin = users.Single(x => x.Name == "yonetici");
        // Demoting the only active administrator is refused.
        Refused(f.Admin.Call(new ApiRequest { Op = "user-save", UserId = admin.Id, Name = "yonetici", Role = "İşlem görevlisi", Active = true }), "INVALID", "Son etkin yönetici");
        Refused(f.Admin.Call(new ApiRequest { Op = "user-save", Name = "yeni", Role = "Patron", Active = true, Password = "Baska.2026" }), "INVALID", "Rol geçersiz");
        Assert.Contains(f.Admin.Require(new ApiRequest { Op = "audit" }).Audit, x => x.Action == "Kullanıcı eklendi" && x.Detail.StartsWith("kasiyer"));
    }

    [Fact]
    public void SessionsAreListedAndAnotherSessionIsRevoked()
    {
        var second = f.Client("isletme"); second.Login("yonetici", Password);
        var sessions = f.Admin.Require(new ApiRequest { Op = "session-list" }).Sessions;
        var own = sessions.Single(x => x.Current);
        // Admin sessions from other tests may also be listed. The newest non-current one belongs
        // to second, which has just signed in.
        var other = sessions.Where(x => !x.Current && x.Name == "yonetici").OrderByDescending(x => x.StartedUtc).First();
        Refused(f.Admin.Call(new ApiRequest { Op = "session-revoke", SessionId = own.Id, Password = Password }), "INVALID", "Kendi oturumunuz");
        Refused(f.Admin.Call(new ApiRequest { Op = "session-revoke", SessionId = Id(), Password = Password }), "INVALID", "etkin değil");
        f.Admin.Require(new ApiRequest { Op = "session-revoke", SessionId = other.Id, Password = Password });
        Refused(second.Call(new ApiRequest { Op = "read" }), "AUTH", "Oturum sona erdi");
        Assert.DoesNotContain(f.Admin.Require(new ApiRequest { Op = "session-list" }).Sessions, x => x.Id == other.Id);
    }

    [Fact]
    public void PasswordChangeNeedsTheCurrentPasswordAndEndsTheSessions()
    {
        SaveUser("parola.degisen", "İşlem görevlisi", "Eski.Parola.1");
        var c = f.Client("isletme"); c.Login("parola.degisen", "Eski.Parola.1");
        // For this op, Name carries the current password and Password the new one.
        Refused(c.Call(new ApiRequest { Op = "password", Name = "yanlis-parola", Password = "Yeni.Parola.2" }), "AUTH", "Mevcut parola yanlış");
        c.Require(new ApiRequest { Op = "password", Name = "Eski.Parola.1", Password = "Yeni.Parola.2" });
        // The change ends every session of the user, including the one that made it.
        Refused(c.Call(new ApiRequest { Op = "read" }), "AUTH", "Oturum iptal edildi");
        c.Login("parola.degisen", "Yeni.Parola.2");
        Assert.Equal("İşlem görevlisi", c.Role);
    }

    [Fact]
    public void TwoStepSignInIsEnabledUsedAndDisabled()
    {
        SaveUser("iki.adim", "İşlem görevlisi", "Iki.Adim.2026");
        var c = f.Client("isletme"); c.Login("iki.adim", "Iki.Adim.2026");
        var secret = Base32(c.Require(new ApiRequest { Op = "mfa-begin", Password = "Iki.Adim.2026" }).MfaSetupSecret);
        // The step is read once, so the wrong code, the enabling code and the later sign-in code
        // all come from the same step even if the clock crosses a step boundary meanwhile.
        long step = Totp.Counter(DateTime.UtcNow);
        // Picks a six-digit code that is sure to differ from the valid code for this step. If the
        // valid code is "000000", the wrong one is "000001".
        string wrong = Totp.Code(secret, step) == "000000" ? "000001" : "000000";
        Refused(c.Call(new ApiRequest { Op = "mfa-enable", MfaCode = wrong }), "INVALID", "Kod doğrulanamadı");
        var enabled = c.Require(new ApiRequest { Op = "mfa-enable", MfaCode = Totp.Code(secret, step) });
        Assert.True(enabled.MfaEnabled);
        Assert.Equal(8, enabled.RecoveryCodes.Length);
        var m = f.Client("isletme");
        Assert.Equal("MFA_REQUIRED", m.Call(new ApiRequest { Op = "login", Name = "iki.adim", Password = "Iki.Adim.2026" }).Code);
        // The enabling step is spent, so the next step's code signs in.
        m.Login("iki.adim", "Iki.Adim.2026", Totp.Code(secret, step + 1));
        Assert.True(m.Require(new ApiRequest { Op = "mfa-info" }).MfaEnabled);
        // A recovery code stands in for the authenticator code when disabling.
        m.Require(new ApiRequest { Op = "mfa-disable", Password = "Iki.Adim.2026", MfaCode = enabled.RecoveryCodes[0] });
        // With two-step sign-in off, the password alone signs in again.
        Assert.True(m.Call(new ApiRequest { Op = "login", Name = "iki.adim", Password = "Iki.Adim.2026" }).Ok);
    }

    [Fact]
    public void BackupIsRestoredAndTheRestoreRecovered()
    {
        var backup = f.Admin.Require(new ApiRequest { Op = "backup" });
        Assert.Equal("isletme", backup.Snapshot.Tenant);
        long revision = f.Admin.Read().Revision;
        var restore = new ApiRequest { Op = "restore", RequestId = Id(), Revision = revision, Data = backup.Snapshot.Data, DeliveryArchives = backup.DeliveryArchives, DeliveryNumbers = backup.DeliveryNumbers };
        var restored = f.Admin.Require(restore);
        Assert.Equal(revision + 1, restored.Snapshot.Revision);
        Assert.Equal(WireJson.Encode(backup.Snapshot.Data), WireJson.Encode(restored.Snapshot.Data));
        // A fresh request id at the now-stale revision shows restore checks the revision as commit
        // does.
        restore.RequestId = Id();
        Assert.Equal("CONFLICT", f.Admin.Call(restore).Code);
        // Recover at the revision the restore produced moves it one further.
        Assert.Equal(revision + 2, f.Admin.Require(new ApiRequest { Op = "recover", RequestId = Id(), Revision = revision + 1 }).Snapshot.Revision);
        Assert.Contains(f.Admin.Require(new ApiRequest { Op = "audit" }).Audit, x => x.Action == "Yedek geri yüklendi");
    }

    [Fact]
    public void MigrationMovesATenantIntoAnEmptyOneOnAnotherServer()
    {
        var source = f.Client("tasima"); source.Login("yonetici", Password);
        var d = source.Read().Data;
        d.Items.Add(new ItemCard { Id = "ST-M01", Name = "Taşınan ürün", Barcode = "8690000000301", Price = 45, Opening = 7 });
        Assert.True(source.Commit(d, Id(), source.Current.Revision).Ok);
        const string archive = "Tasima.Arsiv.Parolasi.2026";
        var export = source.Require(new ApiRequest { Op = "migration-export", Password = Password, ArchivePassword = archive });
        // Counts only the item committed above; no other test adds items to this tenant.
        Assert.Equal(1, export.MigrationSummary.Items);
        var target = f.Client("tasima", f.TargetProfile); target.Login("yonetici", Password);
        // The new server's tenant has no licence yet; migration passes the licence gate.
        Assert.False(target.License.CanUse);
        // A wrong archive password is refused, and the good import below still succeeds.
        Refused(target.Call(new ApiRequest { Op = "migration-import", Password = Password, ArchivePassword = "Yanlis.Arsiv.Parolasi.1", MigrationBlob = export.MigrationBlob }), "INVALID", "parolası yanlış");
        var imported = target.Require(new ApiRequest { Op = "migration-import", Password = Password, ArchivePassword = archive, MigrationBlob = export.MigrationBlob });
        Assert.True(imported.MigrationSummary.LoginRequired);
        // The moved users sign in on the new server and see the moved data and trial.
        var moved = f.Client("tasima", f.TargetProfile); moved.Login("yonetici", Password);
        Assert.Equal("Deneme", moved.License.Mode);
        Assert.Equal("Taşınacak İşletme", moved.Current.Data.Business);
        Assert.Contains(moved.Current.Data.Items, x => x.Id == "ST-M01");
    }

    [Fact]
    public void AutomaticBackupIsEnabledAndMadeNow()
    {
        // Automatic backup starts switched off for this tenant; the unlicensed test toggles only
        // its own tenant.
        Refused(f.Admin.Call(new ApiRequest { Op = "auto-backup-now" }), "INVALID", "Otomatik yedek kapalı");
        var on = f.Admin.Require(new ApiRequest { Op = "auto-backup-enable", Password = Password });
        Assert.True(on.BackupInfo.Enabled);
        Assert.False(String.IsNullOrEmpty(on.BackupRecoveryKey));
        string second = Path.Combine(Path.GetTempPath(), "sysanix-ikinci-" + Guid.NewGuid().ToString("N"));
        // A relative external folder such as "yedek" is refused.
        Assert.ThrowsAny<Exception>(() => f.Admin.Require(new ApiRequest { Op = "auto-backup-storage", Password = Password, BackupStorage = new BackupStorageSettings { ExternalRoot = "yedek", KeepCount = 7 } }));
        f.Admin.Require(new ApiRequest { Op = "auto-backup-storage", Password = Password, BackupStorage = new BackupStorageSettings { ExternalRoot = second, KeepCount = 7 } });
        var now = f.Admin.Require(new ApiRequest { Op = "auto-backup-now" }).BackupInfo;
        Assert.Null(now.LastError);
        Assert.Null(now.LastMirrorError);
        Assert.True(Directory.GetFiles(second, "*", SearchOption.AllDirectories).Length > 0);
        Assert.True(BackupStorage.OwnFile(now.LastFile));
        Assert.True(File.Exists(Path.Combine(BusinessServer.BackupTenantFolder(f.Root, "isletme"), now.LastFile)));
        Assert.Equal(now.LastFile, f.Admin.Require(new ApiRequest { Op = "auto-backup-info" }).BackupInfo.LastFile);
    }

    [Fact]
    public void DocumentHistoryAndAQueuedOfflineSale()
    {
        var s = Catalog(f.Admin); var d = s.Data; var sale = Sale(d);
        Assert.True(f.Admin.Commit(d, Id(), s.Revision).Ok);
        var history = f.Admin.Require(new ApiRequest { Op = "document-history", HistoryKey = sale.Id }).History;
        Assert.Equal(sale.Id, history.Key);
        Assert.Equal("Deneme Ltd", history.PartyName);
        Assert.Equal(sale.Amount, history.OriginalGross);
        Refused(f.Admin.Call(new ApiRequest { Op = "document-history", HistoryKey = "yok" }), "INVALID", "bulunamadı");
        var item = f.Admin.Current.Data.Items.Single(x => x.Id == "ST-T01");
        var queued = new OfflineSale { Id = "OFF-" + Id(), Party = "Deneme Ltd", CapturedUtc = DateTime.UtcNow, Lines = new List<CartLine> { new CartLine { Item = item.Id, Qty = 2, Price = item.Price, VatRate = item.VatRate, TaxIncluded = item.TaxIncluded } } };
        // Cash and tender are set to the computed total so the sale is fully paid.
        queued.Cash = queued.Tender = queued.Total;
        var applied = f.Admin.Require(new ApiRequest { Op = "offline-sale", RequestId = queued.Id, OfflineSale = queued });
        Assert.Equal("APPLIED", applied.Code);
        // The queued sale's entries carry its id as Group; two units were sold.
        Assert.Equal(2m, applied.Snapshot.Data.Entries.Where(x => x.Group == queued.Id && x.Type == "Satış").Sum(x => x.Qty));
        // A retry is answered without a second sale; the same id with other content is refused.
        Assert.Equal(applied.Snapshot.Revision, f.Admin.Require(new ApiRequest { Op = "offline-sale", RequestId = queued.Id, OfflineSale = queued }).Snapshot.Revision);
        // Quantity changes and payment is recomputed so that only the content differs under the
        // same id.
        queued.Lines[0].Qty = 3; queued.Cash = queued.Tender = queued.Total;
        Refused(f.Admin.Call(new ApiRequest { Op = "offline-sale", RequestId = queued.Id, OfflineSale = queued }), "INVALID", "başka kullanıcı veya içerikle");
    }

    [Fact]
    public void EDocumentIsQueuedSentAndQueriedThroughTheSandboxProvider()
    {
        // The name of the sandbox adapter listed by edoc-info.
        const string provider = "LOCAL-DEMO-NOT-GIB";
        var s = Catalog(f.Admin); var d = s.Data; var sale = Sale(d);
        var doc = d.CreateEDocument(sale.Id, "e-Arşiv");
        Assert.True(f.Admin.Commit(d, Id(), s.Revision).Ok);
        // The document is marked Hazır and committed before any provider job is prepared.
        d = f.Admin.Current.Data; d.SetEDocumentState(doc.Id, "Hazır");
        Assert.True(f.Admin.Commit(d, Id(), f.Admin.Current.Revision).Ok);
        Assert.Contains(provider, f.Admin.Require(new ApiRequest { Op = "edoc-info" }).DeliveryInfo.Providers);
        // An unknown provider name is refused before any credential check.
        Refused(f.Admin.Call(new ApiRequest { Op = "edoc-prepare", EDProvider = "CANLI", EDDocument = doc.Id }), "INVALID", "sağlayıcı adaptörü kayıtlı değil");
        // The provider credential is stored before a job is prepared for it.
        f.Admin.Require(new ApiRequest { Op = "edoc-credential", EDProvider = provider, Password = Password, EDSecret = "sandbox-erisim" });
        // The prepared job id comes back in Code.
        string job = f.Admin.Require(new ApiRequest { Op = "edoc-prepare", EDProvider = provider, EDDocument = doc.Id }).Code;
        Func<string, EDeliveryRecord> run = op => {
            Assert.Equal("SCHEDULED", f.Admin.Require(new ApiRequest { Op = op, EDProvider = provider, EDJob = job }).Code);
            // Polls every 100 ms, up to 100 times (about 10 seconds), until no delivery work is
            // running.
            for (int i = 0; ; i++) { var info = f.Admin.Require(new ApiRequest { Op = "edoc-info" }).DeliveryInfo; if (!info.Busy) return info.Records.Single(x => x.Id == job); Assert.True(i < 100, "E-belge işi bitmedi."); Thread.Sleep(100); }
        };
        // Sending leaves the record Pending; a later query moves it to Accepted.
        Assert.Equal("Pending", run("edoc-send").State);
        var accepted = run("edoc-query");
        Assert.Equal("Accepted", accepted.State);
        Assert.Equal(doc.Id, accepted.Document);
        Assert.StartsWith("LOCAL-DEMO-", accepted.RemoteId);
    }
}
