using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The files and records behind sign-in, backup, restore, migration and account recovery, as the
// client pages write and read them.
public class AccountTests
{
    static string Folder() { string dir = Path.Combine(Path.GetTempPath(), "sysanix-acct-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    static void Sell(BusinessData d)
    {
        d.RetailSale(Guid.NewGuid().ToString("N"), "Örnek müşteri", new List<CartLine> { new CartLine { Item = "ST-001", Qty = 1, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 150, 0, 150, false);
    }

    [Fact]
    public void LocalBackupIsRestoredAfterAChangeWithTheCountsShown()
    {
        string dir = Folder();
        var d = BusinessData.Seed(); string live = Path.Combine(dir, "isletme.json"), copy = Path.Combine(dir, "yedek.json");
        d.Save(live); File.Copy(live, copy, false);
        Sell(d); d.Save(live);
        var backup = BusinessData.Load(copy);
        var review = RestoreReview.Prepare(d, backup, "Yönetici", 0, "yedek.json", null);
        var entries = review.Counts.Single(x => x.Name == "Tüm hareketler (iptaller dahil)");
        Assert.Equal(d.Entries.Count, entries.Before);
        Assert.Equal(backup.Entries.Count, entries.After);
        Assert.True(entries.Before > entries.After);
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
        Assert.Throws<UnauthorizedAccessException>(() => RestoreReview.Prepare(d, backup, "İşlem görevlisi", 0, "yedek.json", null));
        var review = RestoreReview.Prepare(d, backup, "Yönetici", 3, "yedek.json", null);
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
        Assert.Equal(WireJson.Encode(d), WireJson.Encode(back.Data));
        Assert.Throws<InvalidDataException>(() => BackupCrypto.Read(file, "baska-parola-123"));
        Assert.Throws<ArgumentException>(() => BackupCrypto.Write(Path.Combine(dir, "kisa.ytbackup"), new BackupEnvelope { Tenant = "valvitor", Data = d }, "kisa"));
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
        cipher[cipher.Length - 1] ^= 1;
        Assert.ThrowsAny<Exception>(() => ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser));
    }

    [Fact]
    public void MigratedPreferencesReplaceTheLocalOnes()
    {
        string dir = Folder(), file = Path.Combine(dir, "tercih.bin");
        var store = new PreferenceStore(file); Assert.True(store.Set("filter:cari", "Örnek"));
        new PreferenceStore(file).ReplaceAll(new Dictionary<string, string> { { "choice:depo", "\"Merkez\"" } });
        var read = new PreferenceStore(file);
        Assert.Null(read.LastError);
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
        Assert.False(AccountAccess.AllowedAt(user, DateTime.UtcNow.AddDays(2)));
        user.Active = false; Assert.False(AccountAccess.Allowed(user));
        Assert.Throws<InvalidDataException>(() => AccountAccess.ValidateStored(new ServerUser { Role = "Yönetici", AccessUntilUtc = DateTime.UtcNow.AddDays(1) }));
    }
}
