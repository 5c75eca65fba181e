using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

// BusinessServer serializes all mutations, so concurrent clients cannot corrupt totals.
public sealed class BusinessServer : IDisposable {
    string backupRoot;
    bool shuttingDown;
    readonly bool portalLocalTesting;
    internal string DeliveryFailureType;
    readonly ServerStore store;
    LicensePolicy licenses;
    ServerState state;
    readonly ServerUser dummy;
    /// <summary>
    /// This fingerprint covers every field a recovery must not silently override. It is captured
    /// when the request is made and compared again when the request completes. With no user, a
    /// random value is used so that no later account can match it.
    /// </summary>
    static string RecoveryUserState(ServerUser user) => user == null ? WireJson.Random() : WireJson.Hash(user.Id + "|" + user.Tenant + "|" + user.Name.ToUpperInvariant() + "|" + user.Version + "|" + user.Salt + "|" + user.Hash + "|" + user.Active);
    string RecoveryFolder { get { return Path.Combine(backupRoot, "Recovery"); } }
    string RecoveryInstance() {
        string path = Path.Combine(backupRoot, "recovery-instance.txt");
        if (!File.Exists(path)) { var id = Guid.NewGuid().ToString("N"); ArchiveCrypto.AtomicWrite(path, Encoding.ASCII.GetBytes(id)); }
        var value = File.ReadAllText(path);
        // The instance id ties a signed recovery authorization to this machine's data folder; a
        // file of any other shape stops recovery instead of being replaced.
        if (value.Length != 32 || value.Any(x => !Uri.IsHexDigit(x))) throw new InvalidDataException("Kurtarma sunucu kimliği geçersiz.");
        return value;
    }
    ApiResponse BeginAccountRecovery(ApiRequest q) {
        if (licenses.PinnedPublicKey == null) throw new ArgumentException("Yetkili kurtarma için yayıncı anahtarı yapılandırılmalı.");
        ValidateName(q.Tenant); ValidateName(q.Name); Directory.CreateDirectory(RecoveryFolder);
        // Pending requests older than 20 minutes are renamed to .expired rather than deleted, so
        // they drop out of both limits below while still being kept on disk.
        foreach (var old in Directory.GetFiles(RecoveryFolder, "*.pending")) if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddMinutes(-20)) File.Move(old, Path.ChangeExtension(old, "expired"));
        var pendingFiles = Directory.GetFiles(RecoveryFolder, "*.pending");
        // The hard cap of 100 outstanding requests and the burst limit (6 within 15 minutes) apply
        // to all tenants together, because every request shares one folder.
        if (pendingFiles.Length >= 100) throw new ArgumentException("Bekleyen kurtarma sayısı sınırına ulaşıldı; destek yöneticisi incelemeli.");
        if (pendingFiles.Count(path => File.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddMinutes(-15)) >= 6) throw new ArgumentException("Kısa sürede çok fazla kurtarma talebi. Daha sonra tekrar deneyin.");
        var user = state.Users.FirstOrDefault(x => x.Tenant == q.Tenant && String.Equals(x.Name, q.Name, StringComparison.OrdinalIgnoreCase));
        // The user lookup comes before the password check, but nothing is disclosed: the challenge
        // is built the same way whether or not the account exists.
        if (q.Password == null || q.Password.Length < 12) throw new ArgumentException("Kurtarma için yeni parola en az 12 karakter olmalı.");
        // The new password is hashed now and only its digest goes into the challenge, so the
        // signer approves an exact credential without ever seeing the password.
        var proposed = new ServerUser(); proposed.SetPassword(q.Password);
        var challenge = new RecoveryChallenge { Version = 1, Tenant = q.Tenant, Account = q.Name, Instance = RecoveryInstance(), IssuerFingerprint = licenses.IssuerFingerprint, Nonce = BitConverter.ToString(RandomRecoveryBytes()).Replace("-", ""), ExpiresUtc = DateTime.UtcNow.AddMinutes(15), CredentialDigest = WireJson.Hash(proposed.Salt + "|" + proposed.Hash), UserState = RecoveryUserState(user) };
        var pending = new RecoveryPending { Challenge = challenge, Salt = proposed.Salt, Hash = proposed.Hash };
        // The salt and hash are stored under machine-scope DPAPI, so the .pending file cannot be
        // read on another computer.
        byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(WireJson.Encode(pending)), null, DataProtectionScope.LocalMachine);
        // The file name is the nonce, which is 64 hex characters from 32 random bytes, so
        // completion can find the request without an index.
        ArchiveCrypto.AtomicWrite(Path.Combine(RecoveryFolder, challenge.Nonce + ".pending"), protectedBytes);
        // An audit entry is written only for an existing account, so unknown names leave no tenant
        // record.
        if (user != null) Atomic(() => Audit(user.Tenant, "Hesap kurtarma", "Yetkili kurtarma talebi", user.Name, 0));
        return new ApiResponse { Ok = true, RecoveryChallenge = challenge };
    }
    static byte[] RandomRecoveryBytes() { var b = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(b); return b; }
    ApiResponse CompleteAccountRecovery(ApiRequest q) {
        if (licenses.PinnedPublicKey == null) throw new ArgumentException("Kurtarma yayıncısı yapılandırılmamış.");
        var c = RecoverySignatures.Verify(q.RecoveryAuthorization, licenses.PinnedPublicKey);
        // The signed challenge must match the tenant, account, machine and publisher. Its expiry
        // must lie between now and 16 minutes ahead, which allows one minute of clock drift over
        // the 15 minutes issued.
        if (c.Tenant != q.Tenant || c.Account != q.Name || c.Instance != RecoveryInstance() || c.ExpiresUtc.ToUniversalTime() < DateTime.UtcNow || c.ExpiresUtc.ToUniversalTime() > DateTime.UtcNow.AddMinutes(16) || c.IssuerFingerprint != licenses.IssuerFingerprint) throw new ArgumentException("Kurtarma izni bu sunucu/hesap için geçerli değil veya süresi doldu.");
        var path = Path.Combine(RecoveryFolder, c.Nonce + ".pending");
        if (!File.Exists(path)) throw new ArgumentException("Kurtarma izni kullanılmış veya talep bulunamadı.");
        var pending = WireJson.Decode<RecoveryPending>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.LocalMachine)));
        // The whole signed challenge must match the stored one byte for byte, and the digest must
        // match the stored salt and hash, so a signature cannot carry over a different password.
        if (pending == null || WireJson.Encode(c) != WireJson.Encode(pending.Challenge) || c.CredentialDigest != WireJson.Hash(pending.Salt + "|" + pending.Hash)) throw new ArgumentException("Kurtarma talebinin parola özeti uyuşmuyor.");
        var user = state.Users.FirstOrDefault(x => x.Tenant == c.Tenant && String.Equals(x.Name, c.Account, StringComparison.OrdinalIgnoreCase));
        // If the account changed in any way after the request (name, password, version, active
        // flag), the fingerprint differs and a new request is needed.
        if (user == null || !user.Active || c.UserState != RecoveryUserState(user)) throw new ArgumentException("Hesap bulunamadı, kapalı veya talep sonrası değişmiş. Yeni talep hazırlayın.");
        // The file is renamed to .used before the password changes, so the same authorization
        // cannot be replayed. If the Atomic below fails, the request is still spent.
        File.Move(path, Path.Combine(RecoveryFolder, c.Nonce + ".used"));
        // Version++ ends every existing session, and the lockout counters are cleared so the
        // recovered owner can sign in at once. Substring(0, 12) expects a fingerprint of at least
        // 12 characters.
        Atomic(() => { user.Salt = pending.Salt; user.Hash = pending.Hash; user.Version++; user.Failures = 0; user.LockedUntil = DateTime.MinValue; Audit(user.Tenant, "Yetkili yayıncı " + c.IssuerFingerprint.Substring(0, 12), "Parola yetkili kurtarmayla yenilendi", user.Name + " / " + c.Nonce, 0); });
        return new ApiResponse { Ok = true, Name = user.Name };
    }
    public static string BackupTenantFolder(string root, string tenant) {
        // The tenant id is hashed into the folder name, so any allowed tenant code gives a
        // fixed-length, path-safe directory name.
        using (var sha256 = SHA256.Create()) return Path.Combine(root, "AutoBackups", BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(tenant))).Replace("-", ""));
    }
    AutomaticBackupInfo BackupInfo(TenantRecord tenant) {
        var plan = tenant.AutomaticBackup ?? new AutomaticBackupPlan();
        return new AutomaticBackupInfo {
            Enabled = plan.Enabled,
            LastFile = plan.LastFile,
            LastError = plan.LastError,
            LastUtc = plan.LastUtc,
            ExternalRoot = plan.ExternalRoot,
            KeepCount = plan.KeepCount,
            LastMirrorFile = plan.LastMirrorFile,
            LastMirrorError = plan.LastMirrorError,
            LastMirrorUtc = plan.LastMirrorUtc,
            SameVolume = !String.IsNullOrEmpty(plan.ExternalRoot) && String.Equals(Path.GetPathRoot(plan.ExternalRoot), Path.GetPathRoot(backupRoot), StringComparison.OrdinalIgnoreCase)
        };
    }
    string BackupPassword(TenantRecord tenant) {
        if (tenant.AutomaticBackup == null || String.IsNullOrWhiteSpace(tenant.AutomaticBackup.ProtectedPassword)) throw new ArgumentException("Otomatik yedek henüz yapılandırılmadı.");
        // Machine-scope DPAPI: the backup password can be read only on this computer, which is why
        // migration carries it in plaintext inside its own encrypted archive.
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(tenant.AutomaticBackup.ProtectedPassword), null, DataProtectionScope.LocalMachine));
    }
    void CreateAutomaticBackup(TenantRecord tenant, DateTime now) {
        var plan = tenant.AutomaticBackup;
        if (plan == null || !plan.Enabled) throw new ArgumentException("Otomatik yedek kapalı.");
        try {
            var folder = BackupTenantFolder(backupRoot, tenant.Id);
            Directory.CreateDirectory(folder);
            // The timestamp plus 8 random hex characters keeps names unique when two backups fall
            // in the same second, for example yt-20240101-020000-a1b2c3d4.ytbackup.
            var file = "yt-" + now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ytbackup";
            var path = Path.Combine(folder, file);
            var password = BackupPassword(tenant);
            BackupCrypto.Write(path, new BackupEnvelope {
                Tenant = tenant.Id,
                Data = WireJson.Clone(tenant.Data),
                DeliveryArchives = WireJson.Clone(tenant.DeliveryArchives),
                DeliveryNumbers = WireJson.Clone(tenant.DeliveryNumbers),
                CreatedUtc = now
            }, password);
            // The file is read back and compared field by field against live state before it
            // counts as a success; a write that reads back differently is treated as a failure.
            var copy = BackupCrypto.Read(path, password);
            if (copy.Tenant != tenant.Id || WireJson.Encode(copy.Data) != WireJson.Encode(tenant.Data) || WireJson.Encode(copy.DeliveryArchives) != WireJson.Encode(tenant.DeliveryArchives) || WireJson.Encode(copy.DeliveryNumbers) != WireJson.Encode(tenant.DeliveryNumbers)) throw new InvalidDataException("Yedek yeniden okuma kontrolü başarısız.");
            // Validate runs on the decoded copy, not the live data, to prove the restore path
            // accepts the file.
            copy.Data.Validate();
            // LastUtc advances only after verification, so an unverified file never delays the
            // next 24-hour attempt.
            Atomic(() => { plan.LastUtc = now; plan.LastFile = file; plan.LastError = null; Audit(tenant.Id, "Windows hizmeti", "Otomatik yedek doğrulandı", file, tenant.Revision); });
            FinishBackupCopies(tenant, path, now);
        } catch {
            // The tenant is looked up again instead of using the captured plan, because an earlier
            // failed Atomic may have replaced the state graph.
            Action fail = () => { state.Tenants.Single(x => x.Id == tenant.Id).AutomaticBackup.LastError = "Yedek oluşturulamadı. Ana bilgisayardaki disk alanını ve klasör erişimini kontrol edin."; Audit(tenant.Id, "Windows hizmeti", "Otomatik yedek başarısız", "", tenant.Revision); };
            // The error is recorded and then rethrown; the scheduler swallows it per tenant, while
            // "auto-backup-now" returns it to the caller.
            Atomic(fail); throw;
        }
    }
    public void RunDueBackups(DateTime now) {
        // All backups run under the server lock, so no commit can change tenant data between the
        // write and the read-back comparison.
        lock (gate) {
            if (shuttingDown) return;
            // ToArray takes a copy because Atomic may replace state.Tenants during the loop.
            foreach (var tenant in state.Tenants.Where(t => t.AutomaticBackup != null && t.AutomaticBackup.Enabled).ToArray()) {
                try {
                    var plan = tenant.AutomaticBackup;
                    // A default LastUtc means no backup has been verified yet, for example after
                    // migration, so one runs at once.
                    if (plan.LastUtc == default(DateTime) || now - plan.LastUtc >= TimeSpan.FromHours(24)) CreateAutomaticBackup(tenant, now);
                    else if (!String.IsNullOrEmpty(plan.ExternalRoot) && plan.LastMirrorError != null && now - plan.LastMirrorAttemptUtc >= TimeSpan.FromMinutes(15) && BackupStorage.OwnFile(plan.LastFile)) {
                        var path = Path.Combine(BackupTenantFolder(backupRoot, tenant.Id), plan.LastFile);
                        FinishBackupCopies(tenant, path, now);
                    }
                } catch { }
            }
        }
    }
    ApiResponse AutomaticBackupOperation(ServerUser user, ApiRequest q) {
        Admin(user); var tenant = state.Tenants.Single(t => t.Id == user.Tenant);
        if (q.Op == "auto-backup-storage") {
            SetBackupStorage(user, q, tenant);
            return new ApiResponse { Ok = true, BackupInfo = BackupInfo(tenant) };
        }
        if (q.Op == "auto-backup-info") return new ApiResponse { Ok = true, BackupInfo = BackupInfo(tenant) };
        if (q.Op == "auto-backup-enable" || q.Op == "auto-backup-key") {
            RequireCurrentPassword(user, q.Password);
            // The MFA code is consumed only after the password is verified, so a wrong password
            // cannot use up a one-time recovery code.
            if (!String.IsNullOrEmpty(user.MfaSecret) && !ConsumeMfa(user, q.MfaCode)) FactorFailure(user, "Güncel doğrulama/kurtarma kodu gerekli.");
            if (q.Op == "auto-backup-enable") Atomic(() => {
                if (tenant.AutomaticBackup == null) tenant.AutomaticBackup = new AutomaticBackupPlan();
                // The random backup password is created once and kept; enabling again reuses it,
                // so earlier backups stay readable.
                if (String.IsNullOrWhiteSpace(tenant.AutomaticBackup.ProtectedPassword)) tenant.AutomaticBackup.ProtectedPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(WireJson.Random()), null, DataProtectionScope.LocalMachine));
                tenant.AutomaticBackup.Enabled = true; Audit(tenant.Id, user.Id, "Otomatik yedek açıldı", "24 saat; yerel ana bilgisayar", tenant.Revision);
            });
            // The recovery key goes back to the administrator on every enable or key request,
            // because it is the only way to open these backups on another machine.
            return new ApiResponse { Ok = true, BackupInfo = BackupInfo(tenant), BackupRecoveryKey = BackupPassword(tenant) };
        }
        // Disabling keeps the password and the file history, so enabling again continues with the
        // same key.
        if (q.Op == "auto-backup-disable") { Atomic(() => { if (tenant.AutomaticBackup != null) tenant.AutomaticBackup.Enabled = false; Audit(tenant.Id, user.Id, "Otomatik yedek kapatıldı", "", tenant.Revision); }); return new ApiResponse { Ok = true, BackupInfo = BackupInfo(tenant) }; }
        if (q.Op == "auto-backup-now") { CreateAutomaticBackup(tenant, DateTime.UtcNow); return new ApiResponse { Ok = true, BackupInfo = BackupInfo(tenant) }; }
        throw new ArgumentException("Yedek işlemi geçersiz.");
    }
    void SetBackupStorage(ServerUser user, ApiRequest q, TenantRecord tenant) {
        RequireCurrentPassword(user, q.Password);
        if (!String.IsNullOrEmpty(user.MfaSecret) && !ConsumeMfa(user, q.MfaCode)) FactorFailure(user, "Güncel doğrulama/kurtarma kodu gerekli.");
        var value = q.BackupStorage; if (value == null) throw new ArgumentException("Yedek konumu ayarları eksik.");
        BackupStorage.ValidateCount(value.KeepCount);
        // ValidateRoot returns null when no second location is wanted; every later step treats
        // null as "mirror off".
        var root = BackupStorage.ValidateRoot(value.ExternalRoot, backupRoot);
        if (root != null) {
            // Verify an actual write succeeds before a nightly job relies on it.
            Directory.CreateDirectory(root); BackupStorage.NoLinks(root);
            // CreateNew with a random name means the probe can never overwrite an existing file.
            var probe = Path.Combine(root, ".valvitor-write-test-" + Guid.NewGuid().ToString("N"));
            // Flush(true) forces the byte to disk, so a destination that only caches writes still
            // fails here.
            try { using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.WriteByte(1); stream.Flush(true); } }
            finally { if (File.Exists(probe)) File.Delete(probe); }
        }
        Atomic(() => {
            if (tenant.AutomaticBackup == null) tenant.AutomaticBackup = new AutomaticBackupPlan();
            var plan = tenant.AutomaticBackup;
            // A new location clears all mirror history, so the status shown never describes a
            // different destination.
            plan.ExternalRoot = root; plan.KeepCount = value.KeepCount; plan.LastMirrorUtc = default(DateTime); plan.LastMirrorAttemptUtc = default(DateTime); plan.LastMirrorError = null; plan.LastMirrorFile = null;
            Audit(tenant.Id, user.Id, "Yedek kopya/saklama ayarı değişti", "İkinci konum: " + (root == null ? "kapalı" : "açık") + "; tutulacak en az " + value.KeepCount + " doğrulanmış yedek", tenant.Revision);
        });
    }
    void FinishBackupCopies(TenantRecord tenant, string source, DateTime now) {
        var plan = tenant.AutomaticBackup;
        var password = BackupPassword(tenant);
        // Record a retryable attempt before touching the destination so a
        // failure cannot cause the scheduler to retry every minute.
        if (!String.IsNullOrEmpty(plan.ExternalRoot)) {
            // The attempt time is saved in its own Atomic before copying, so a copy that hangs or
            // crashes still holds off retries for 15 minutes.
            Action start = () => plan.LastMirrorAttemptUtc = now;
            Atomic(start);
            try {
                var root = BackupStorage.ValidateRoot(plan.ExternalRoot, backupRoot);
                var copied = BackupStorage.CopyVerified(source, root, tenant.Id, password);
                Atomic(() => { plan.LastMirrorUtc = now; plan.LastMirrorFile = Path.GetFileName(copied); plan.LastMirrorError = null; plan.LastError = null; Audit(tenant.Id, "Windows hizmeti", "İkinci yedek kopyası doğrulandı", plan.LastMirrorFile, tenant.Revision); });
            } catch {
                Action fail = () => { plan.LastMirrorError = "İkinci kopya oluşturulamadı. Ana bilgisayara bağlı diski, boş alanı ve Windows hizmetinin yazma iznini kontrol edin."; plan.LastError = "Yerel yedek doğrulandı; ikinci konuma kopyalama başarısız. Eski yedekler silinmedi."; Audit(tenant.Id, "Windows hizmeti", "İkinci yedek kopyası başarısız", "Yerel yedek korundu", tenant.Revision); };
                // It returns without pruning, so old verified backups are kept whenever the second
                // copy could not be made.
                Atomic(fail); return;
            }
        }
        try {
            // A failed prune must not mark the whole cycle successful.
            int removed = BackupStorage.Prune(BackupTenantFolder(backupRoot, tenant.Id), tenant.Id, password, plan.KeepCount, plan.LastFile);
            // The mirror is pruned against its own latest file, because its name can differ from
            // the local one.
            if (!String.IsNullOrEmpty(plan.ExternalRoot)) removed += BackupStorage.Prune(BackupTenantFolder(plan.ExternalRoot, tenant.Id), tenant.Id, password, plan.KeepCount, plan.LastMirrorFile);
            if (removed > 0) Atomic(() => Audit(tenant.Id, "Windows hizmeti", "Yedek saklama politikası uygulandı", removed + " eski doğrulanmış kopya silindi", tenant.Revision));
        } catch {
            // A prune failure is recorded but not rethrown, because the new backup itself is
            // already verified.
            Action fail = () => plan.LastError = "Yeni yedek doğrulandı; eski yedeklerin saklama temizliği tamamlanamadı. Dosyalarınızı kontrol edin.";
            Atomic(fail);
        }
    }
    void RequireMigrationOwner(ServerUser user, ApiRequest q) {
        Admin(user); RequireCurrentPassword(user, q.Password);
        if (!String.IsNullOrEmpty(user.MfaSecret) && !ConsumeMfa(user, q.MfaCode)) FactorFailure(user, "Güncel doğrulama veya kurtarma kodu gerekli.");
    }
    ApiResponse ExportMigration(ServerUser user, ApiRequest q) {
        RequireMigrationOwner(user, q);
        var tenant = state.Tenants.Single(t => t.Id == user.Tenant);
        PreferenceStore.CheckValues(q.ClientPreferences ?? new Dictionary<string, string>());
        // The migration carries users, audit entries and the publisher key, and the business hash
        // lets the importer check which data arrived.
        var value = new BusinessMigration { FormatVersion = 1, DataSchemaVersion = 9, ProducerVersion = "0.42.0", CreatedUtc = DateTime.UtcNow, Tenant = WireJson.Clone(tenant), Users = WireJson.Clone(state.Users.Where(x => x.Tenant == user.Tenant).ToList()), Audit = WireJson.Clone(state.Audit.Where(x => x.Tenant == user.Tenant).ToList()), IssuerPublic = licenses.PinnedPublicKey, ExportUser = user.Name, Preferences = q.ClientPreferences ?? new Dictionary<string, string>(), BusinessHash = WireJson.Hash(WireJson.Encode(tenant.Data)) };
        value.DeliveryArchives = WireJson.Clone(tenant.DeliveryArchives); value.RecoveryDeliveryArchives = WireJson.Clone(tenant.RecoveryDeliveryArchives);
        // The sealed fields are cleared because they are bound to this Windows account and this
        // tenant's entropy; the plain lists travel in separate fields instead.
        value.Tenant.ProtectedDeliveryArchives = null; value.Tenant.ProtectedRecoveryDeliveryArchives = null;
        // DPAPI-protected MFA secrets cannot be opened on another machine, so they are exported in
        // the clear inside the encrypted archive. "portable" marks them to be sealed again on
        // import.
        foreach (var copied in value.Users) { var source = state.Users.Single(x => x.Id == copied.Id); if (!String.IsNullOrEmpty(source.MfaSecret)) { value.PortableMfa[copied.Id] = Convert.ToBase64String(ReadMfa(source)); copied.MfaSecret = "portable"; } }
        // The backup password is moved out of machine-scope protection in the same way, so earlier
        // automatic backups stay readable after the move.
        if (value.Tenant.AutomaticBackup != null && !String.IsNullOrEmpty(value.Tenant.AutomaticBackup.ProtectedPassword)) { value.BackupPassword = BackupPassword(tenant); value.Tenant.AutomaticBackup.ProtectedPassword = "portable"; }
        var blob = MigrationCrypto.Write(value, q.ArchivePassword);
        Atomic(() => Audit(tenant.Id, user.Id, "Tam taşıma yedeği doğrulandı", "Kullanıcı/rol/lisans/işletme; Windows anahtarına bağlı değil", tenant.Revision));
        return new ApiResponse { Ok = true, MigrationBlob = Convert.ToBase64String(blob), MigrationSummary = Summary(value, false) };
    }
    static MigrationSummary Summary(BusinessMigration value, bool login) { return new MigrationSummary { Business = value.Tenant.Data.Business, Tenant = value.Tenant.Id, BusinessHash = value.BusinessHash, ExportUser = value.ExportUser, Users = value.Users.Count, Items = value.Tenant.Data.Items.Count, Parties = value.Tenant.Data.Parties.Count, Entries = value.Tenant.Data.Entries.Count, LoginRequired = login, Preferences = login ? value.Preferences : null }; }
    ApiResponse ImportMigration(ServerUser user, ApiRequest q) {
        // The limit is checked on the base64 text, about 11 MB, before decoding, so a huge blob is
        // rejected without being allocated.
        RequireMigrationOwner(user, q); if (q.MigrationBlob == null || q.MigrationBlob.Length > 11000000) throw new ArgumentException("Taşıma dosyası eksik veya çok büyük.");
        var value = MigrationCrypto.Read(Convert.FromBase64String(q.MigrationBlob), q.ArchivePassword);
        var target = state.Tenants.Single(t => t.Id == user.Tenant);
        // The target tenant must use the same code as the exported one, because backup folders,
        // entropy and receipts all depend on the id.
        if (value.Tenant.Id != target.Id) throw new ArgumentException("Yeni kurulumda yedekteki işletme kodunu kullanın: " + value.Tenant.Id);
        var empty = new BusinessData { Business = target.Data.Business }; empty.Validate();
        // A target counts as empty only if its data equals a freshly validated business with the
        // same name, it has exactly one user (the installing admin), and it has no receipts or
        // delivery archives.
        if (WireJson.Encode(target.Data) != WireJson.Encode(empty) || state.Users.Count(x => x.Tenant == target.Id) != 1 || target.Receipts.Count != 0 || target.DeliveryArchives.Count != 0) throw new ArgumentException("Tam taşıma yalnız yeni/boş işletmeye yüklenir. Mevcut kayıtların üzerine yazılmadı.");
        // A server with a pinned publisher accepts only the same key; one that already serves
        // other tenants also refuses a change in publisher.
        if ((licenses.PinnedPublicKey != null && licenses.PinnedPublicKey != value.IssuerPublic) || (state.Tenants.Count > 1 && licenses.PinnedPublicKey != value.IssuerPublic)) throw new ArgumentException("Taşıma paketinin lisans yayıncısı bu sunucuyla uyuşmuyor.");
        // The delivery archives are rebuilt through Restore against an empty list, so they are
        // validated for this tenant id before use.
        var imported = WireJson.Clone(value.Tenant); imported.DeliveryArchives = EDeliveryBackup.Restore(new List<EDeliveryState>(), value.DeliveryArchives, imported.Id); imported.RecoveryDeliveryArchives = WireJson.Clone(value.RecoveryDeliveryArchives);
        // Portable MFA secrets are sealed again with this machine's DPAPI before they reach state.
        var users = WireJson.Clone(value.Users); foreach (var u in users) { string mfa; if (value.PortableMfa.TryGetValue(u.Id, out mfa)) u.MfaSecret = Convert.ToBase64String(ProtectedData.Protect(Convert.FromBase64String(mfa), null, DataProtectionScope.LocalMachine)); }
        if (imported.AutomaticBackup != null) {
            if (!String.IsNullOrEmpty(value.BackupPassword)) imported.AutomaticBackup.ProtectedPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value.BackupPassword), null, DataProtectionScope.LocalMachine));
            // Mirror settings point at the old machine's disks, so they are reset and must be
            // configured again here.
            imported.AutomaticBackup.ExternalRoot = null; imported.AutomaticBackup.KeepCount = 0; imported.AutomaticBackup.LastMirrorFile = null; imported.AutomaticBackup.LastMirrorError = null; imported.AutomaticBackup.LastMirrorUtc = default(DateTime); imported.AutomaticBackup.LastMirrorAttemptUtc = default(DateTime);
            // The destination machine's disk state is not guaranteed until it
            // backs up and reverifies; importing apparent success would suppress
            // immediate retry and make a failed/empty backup look protected.
            imported.AutomaticBackup.LastFile = null; imported.AutomaticBackup.LastUtc = default(DateTime); imported.AutomaticBackup.LastError = null;
        }
        var replacement = licenses;
        // The new policy is built and the publisher pinned before Atomic, but licenses is swapped
        // only after the state write succeeds.
        if (value.IssuerPublic != null) { replacement = new LicensePolicy(backupRoot, value.IssuerPublic, true); store.PinIssuer(value.IssuerPublic); }
        Atomic(() => { state.Tenants[state.Tenants.IndexOf(target)] = imported; state.Users.RemoveAll(x => x.Tenant == target.Id); state.Users.AddRange(users); state.Audit.RemoveAll(x => x.Tenant == target.Id); state.Audit.AddRange(value.Audit); Audit(target.Id, "Yetkili taşıma", "Tam işletme yedeği yüklendi", value.BusinessHash, imported.Revision); });
        licenses = replacement;
        // Sessions of imported user ids and of users that no longer exist are removed, which also
        // ends the installing admin's own session.
        foreach (var id in sessions.Keys.ToArray()) { var session = sessions[id]; if (!state.Users.Any(x => x.Id == session.User) || users.Any(x => x.Id == session.User)) sessions.Remove(id); }
        return new ApiResponse { Ok = true, MigrationSummary = Summary(value, true) };
    }
    static bool PortalOperation(string op) { return new[] { "portal-info", "portal-configure", "portal-create", "portal-update", "portal-revoke" }.Contains(op); }
    // The portal address must be a public HTTPS host, never a private-network device.
    static bool PrivateAddress(System.Net.IPAddress ip) {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (System.Net.IPAddress.IsLoopback(ip) || ip.Equals(System.Net.IPAddress.Any) || ip.Equals(System.Net.IPAddress.IPv6Any) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal) return true;
        // For IPv6 this treats fc00::/7 (unique local) and ff00::/8 (multicast) as private.
        var b = ip.GetAddressBytes(); if (b.Length == 16) return (b[0] & 0xfe) == 0xfc || b[0] == 255;
        // For IPv4, private ranges are 10/8, 0/8, 127/8, 224 and above (multicast and reserved),
        // 169.254/16, 172.16–31, 192.168/16 and 100.64/10 (shared carrier space).
        return b[0] == 10 || b[0] == 0 || b[0] == 127 || b[0] >= 224 || (b[0] == 169 && b[1] == 254) || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
    }
    public static Uri ValidatePortalUrl(string text, bool local) {
        // Only a bare origin is accepted, with no credentials, query, fragment or path, because
        // routes are appended to it later.
        Uri value; if (!Uri.TryCreate(text, UriKind.Absolute, out value) || value.UserInfo != "" || value.Query != "" || value.Fragment != "" || value.AbsolutePath != "/") throw new ArgumentException("Portal adresi HTTPS kök adresi olmalı.");
        // Plain HTTP is allowed only in local test mode, and only to the literal address
        // 127.0.0.1.
        if (local && value.Scheme == "http" && value.Host == "127.0.0.1") return value;
        // Host names without a dot or ending in .local are refused because they resolve only on
        // the local network.
        if (value.Scheme != "https" || value.Port != 443 || value.IsLoopback || value.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || value.Host.IndexOf('.') < 0) throw new ArgumentException("Portal için bağımsız HTTPS adresi gerekli. Yerel HTTP yalnız ayrı test ortamında kullanılır.");
        // Literal IP hosts are checked here; named hosts are checked after DNS resolution in
        // SendPortal.
        System.Net.IPAddress ip; if (System.Net.IPAddress.TryParse(value.Host, out ip) && PrivateAddress(ip)) throw new ArgumentException("İç ağ adresi portal hedefi olamaz.");
        return value;
    }
    readonly HashSet<string> portalBusy = new HashSet<string>();
    readonly Dictionary<string, DeliveryAdapter> deliveryAdapters = new Dictionary<string, DeliveryAdapter>();
    readonly HashSet<string> deliveryJobs = new HashSet<string>();
    readonly Dictionary<string, PendingMfa> pendingMfa = new Dictionary<string, PendingMfa>();
    string PortalFile(string tenant) { using (var h = SHA256.Create()) return Path.Combine(backupRoot, "portal-" + BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(tenant))).Replace("-", "").ToLowerInvariant() + ".json"); }
    /// <summary>
    /// A 20000-byte cap on the settings file limits what a damaged file can make the server decode.
    /// </summary>
    PortalSettings ReadPortal(string tenant) { var p = PortalFile(tenant); if (!File.Exists(p)) return null; if (new FileInfo(p).Length > 20000) throw new InvalidDataException("Portal yapılandırması geçersiz."); return WireJson.Decode<PortalSettings>(File.ReadAllText(p, Encoding.UTF8)); }
    /// <summary>
    /// The reference is a one-way hash per portal namespace, so the portal never sees internal
    /// service ids, and a new namespace yields new references.
    /// </summary>
    static string Reference(PortalSettings setting, string service) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(setting.Namespace + "|" + service))).Replace("-", "").ToLowerInvariant(); }
    ApiResponse HandlePortal(ApiRequest q) {
        string tenant = null, actor = null, service = null, op = q.Op; PortalSettings setting = null; object request = null; bool accepted = false;
        try {
            lock (gate) {
                // This is checked inside the lock, like the rest of Handle, because this path
                // skips Handle's own checks.
                if (q.ProtocolVersion != 9) return new ApiResponse { Code = "UPDATE", Error = "Uyumlu istemci ve sunucuyu birlikte güncelleyin." };
                var user = Authenticate(q.Token); Admin(user); if (q.Tenant != null && q.Tenant != user.Tenant) throw new UnauthorizedAccessException("Başka işletmeye erişim yok.");
                tenant = user.Tenant; actor = user.Id; setting = ReadPortal(tenant);
                if (op == "portal-info") return new ApiResponse { Ok = true, Portal = new PortalResult { Configured = setting != null, Url = setting == null ? null : setting.Url } };
                RequireCurrentPassword(user, q.Password); if (!String.IsNullOrEmpty(user.MfaSecret) && !ConsumeMfa(user, q.MfaCode)) FactorFailure(user, "Güncel MFA veya kurtarma kodu gerekli.");
                // Only one portal call per tenant may be outstanding, because the HTTP request
                // below runs outside the lock.
                if (portalBusy.Contains(tenant)) throw new InvalidOperationException("Bu işletmede portal işlemi sürüyor; sonucu kontrol ettikten sonra yeniden deneyin.");
                if (op == "portal-configure") {
                    if (q.Portal == null) throw new ArgumentException("Portal ayarı eksik.");
                    Uri validated = ValidatePortalUrl(q.Portal.Url, portalLocalTesting);
                    if (q.Portal.ApiKey == null || !System.Text.RegularExpressions.Regex.IsMatch(q.Portal.ApiKey, "^[A-Za-z0-9_-]{43,128}$")) throw new ArgumentException("Portalın rastgele yönetim anahtarı gerekli.");
                    // Reconfiguring keeps the existing namespace, so references to links already
                    // issued stay the same.
                    var value = new PortalSettings { Url = validated.AbsoluteUri, Namespace = setting == null ? Guid.NewGuid().ToString("N") : setting.Namespace, ProtectedKey = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(q.Portal.ApiKey), null, DataProtectionScope.LocalMachine)) };
                    ArchiveCrypto.AtomicWrite(PortalFile(tenant), Encoding.UTF8.GetBytes(WireJson.Encode(value)));
                    Atomic(() => Audit(tenant, actor, "Portal yapılandırıldı", "HTTPS hedefi / özel anahtar Windows korumasında", 0));
                    return new ApiResponse { Ok = true, Portal = new PortalResult { Configured = true, Url = value.Url } };
                }
                if (setting == null) throw new ArgumentException("Önce bağımsız portal sunucusunu yapılandırın. Henüz canlı portal açılmadı.");
                ValidatePortalUrl(setting.Url, portalLocalTesting);
                var tenantData = state.Tenants.Single(t => t.Id == tenant);
                // Revoking skips the licence check, so links can still be withdrawn after a
                // licence lapses.
                if (op != "portal-revoke") licenses.CheckModule(tenantData, state.Users.Count(x => x.Tenant == tenant && x.Active), "servis");
                var serviceRecord = tenantData.Data.Services.FirstOrDefault(x => x.Id == q.ServiceId);
                if (serviceRecord == null) throw new ArgumentException("Bu işletmede servis kaydı bulunamadı.");
                service = serviceRecord.Id;
                if (op != "portal-revoke") {
                    if (q.Portal == null || q.Portal.Note == null || q.Portal.Note.Length > 500) throw new ArgumentException("Yalnız müşteriye açık 0–500 karakter açıklama girin.");
                    if (!BusinessData.ServiceStates.Contains(serviceRecord.Status)) throw new ArgumentException("Servis durumu geçersiz.");
                    if (op == "portal-create") {
                        if (q.Portal.Hours < 1 || q.Portal.Hours > 720) throw new ArgumentException("Bağlantı 1–720 saat geçerli olabilir.");
                        // The service reference hashes the customer and date rather than the
                        // service id, so the portal can group visits without seeing ids.
                        request = new { reference = Reference(setting, service), serviceReference = Reference(setting, serviceRecord.Party + "|" + serviceRecord.Date.Date.ToString("yyyy-MM-dd")), businessName = tenantData.Data.Business, serviceId = service, status = serviceRecord.Status, note = q.Portal.Note, expiresHours = q.Portal.Hours };
                    } else request = new { serviceReference = Reference(setting, serviceRecord.Party + "|" + serviceRecord.Date.Date.ToString("yyyy-MM-dd")), status = serviceRecord.Status, note = q.Portal.Note };
                }
                // The busy marker is set only once all validation has passed; accepted makes sure
                // finally removes it whatever happens next.
                portalBusy.Add(tenant); accepted = true;
            }
            var path = op == "portal-create" ? "admin/links" : "admin/links/" + Reference(setting, service);
            // The network call runs outside the lock, so a slow portal does not block other
            // clients.
            Dictionary<string, object> response = SendPortal(setting, op == "portal-create" ? "POST" : op == "portal-update" ? "PATCH" : "DELETE", path, request);
            lock (gate) Atomic(() => Audit(tenant, actor, op == "portal-create" ? "Müşteri takip bağlantısı oluşturuldu" : op == "portal-update" ? "Müşteri takip durumu paylaşıldı" : "Müşteri takip bağlantısı iptal edildi", service + " / yalnız açık servis durumu", 0));
            return new ApiResponse { Ok = true, Portal = new PortalResult { Configured = true, Url = setting.Url, Link = response.ContainsKey("link") ? (string)response["link"] : null, Pin = response.ContainsKey("pin") ? (string)response["pin"] : null, ExpiresUtc = response.ContainsKey("expiresUtc") ? (string)response["expiresUtc"] : null } };
        } catch (UnauthorizedAccessException error) { return new ApiResponse { Code = "AUTH", Error = error.Message }; }
        catch (ArgumentException error) { return new ApiResponse { Code = "INVALID", Error = error.Message }; }
        catch (InvalidOperationException error) { return new ApiResponse { Code = "INVALID", Error = error.Message }; }
        catch (Exception) { return new ApiResponse { Code = "PORTAL", Error = "Portal işlemi doğrulanamadı. Bağlantıyı ve sunucuyu kontrol edin. Yeni bağlantıyı yeniden oluşturmak eski bağlantıyı iptal eder; paylaşım yapılmadan sonucu doğrulayın." }; }
        finally { if (accepted) lock (gate) portalBusy.Remove(tenant); }
    }
    Dictionary<string, object> SendPortal(PortalSettings setting, string method, string route, object payload) {
        var baseUri = ValidatePortalUrl(setting.Url, portalLocalTesting);
        // Every address the host resolves to must be public, to stop names that point at internal
        // machines; only the local HTTP test mode is exempt.
        if (!portalLocalTesting || baseUri.Scheme != "http") { var resolved = System.Net.Dns.GetHostAddresses(baseUri.DnsSafeHost); if (resolved.Length == 0 || resolved.Any(PrivateAddress)) throw new ArgumentException("Portal hedefi genel HTTPS sunucusu olmalı."); }
        // Redirects and proxies are turned off, so the request cannot be sent on to a host that
        // was not checked.
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(new Uri(baseUri, route)); request.Method = method; request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.AllowAutoRedirect = false; request.Proxy = null; request.ContentType = "application/json";
        request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(setting.ProtectedKey), null, DataProtectionScope.LocalMachine));
        if (payload != null) { var body = Encoding.UTF8.GetBytes(WireJson.Encode(payload)); request.ContentLength = body.Length; using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length); }
        else request.ContentLength = 0;
        using (var response = (System.Net.HttpWebResponse)request.GetResponse()) {
            if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) throw new IOException("Portal yanıtı doğrulanamadı.");
            // The response is capped at 16000 bytes while it is read, so a large reply fails
            // before it is buffered.
            using (var stream = response.GetResponseStream()) using (var memory = new MemoryStream()) { var buffer = new byte[4096]; int n; while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { if (memory.Length + n > 16000) throw new InvalidDataException("Portal yanıtı çok büyük."); memory.Write(buffer, 0, n); }
                var result = WireJson.Decode<Dictionary<string, object>>(Encoding.UTF8.GetString(memory.ToArray()));
                // A created link must be on the portal's own origin with a 43-character fragment
                // token and a 6-digit PIN; any other shape is rejected before it reaches the user.
                if (method == "POST") { string link = result.ContainsKey("link") ? result["link"] as string : null; string pin = result.ContainsKey("pin") ? result["pin"] as string : null; Uri link2; if (!Uri.TryCreate(link, UriKind.Absolute, out link2) || link2.GetLeftPart(UriPartial.Authority) != baseUri.GetLeftPart(UriPartial.Authority) || link2.AbsolutePath != "/" || link2.UserInfo != "" || link2.Query != "" || !System.Text.RegularExpressions.Regex.IsMatch(link2.Fragment, "^#[A-Za-z0-9_-]{43}$") || pin == null || !System.Text.RegularExpressions.Regex.IsMatch(pin, "^[0-9]{6}$")) throw new InvalidDataException("Portal bağlantısı doğrulanamadı."); }
                return result;
            }
        }
    }
    ApiResponse ReadDocumentHistory(ServerUser user, ApiRequest q) {
        if (!new[] { "Yönetici", "İşlem görevlisi", "Salt okunur", "Muhasebe" }.Contains(user.Role)) throw new UnauthorizedAccessException("Mali belge geçmişine erişim yetkiniz yok.");
        var data = state.Tenants.Single(t => t.Id == user.Tenant).Data;
        return new ApiResponse { Ok = true, History = data.GetDocumentHistory(q.HistoryKey) };
    }
    readonly object gate = new object();
    readonly Dictionary<string, ServerSession> sessions = new Dictionary<string, ServerSession>();

    sealed class DeliveryAdapter {
        public IEDeliveryProvider Provider;
        public bool ProductionApproved;
    }

    /// <summary>
    /// The entropy includes the tenant and the archive kind, so a sealed blob cannot be swapped
    /// between tenants or between live and recovery data.
    /// </summary>
    static byte[] DeliveryEntropy(string tenant, bool recovery) { return Encoding.UTF8.GetBytes("Valvitor.EDelivery.Database.v1|" + tenant + "|" + recovery); }
    static string SealDelivery(List<EDeliveryState> value, string tenant, bool recovery) {
        // An empty list is stored as null rather than as sealed data.
        EDeliveryBackup.Validate(value, tenant); if (value.Count == 0) return null;
        var plain = Encoding.UTF8.GetBytes(WireJson.Encode(value));
        // This uses CurrentUser scope, unlike the other secrets, so only the service account can
        // open the data. The plaintext buffer is wiped in every case.
        try { return Convert.ToBase64String(ProtectedData.Protect(plain, DeliveryEntropy(tenant, recovery), DataProtectionScope.CurrentUser)); }
        finally { Array.Clear(plain, 0, plain.Length); }
    }
    static List<EDeliveryState> OpenDelivery(string value, string tenant, bool recovery) {
        if (value == null) return new List<EDeliveryState>();
        var plain = ProtectedData.Unprotect(Convert.FromBase64String(value), DeliveryEntropy(tenant, recovery), DataProtectionScope.CurrentUser);
        try { var result = WireJson.Decode<List<EDeliveryState>>(Encoding.UTF8.GetString(plain)); EDeliveryBackup.Validate(result, tenant); return result; }
        finally { Array.Clear(plain, 0, plain.Length); }
    }
    static void HydrateDelivery(TenantRecord t) { if (t.ProtectedDeliveryArchives != null) t.DeliveryArchives = OpenDelivery(t.ProtectedDeliveryArchives, t.Id, false); if (t.ProtectedRecoveryDeliveryArchives != null) t.RecoveryDeliveryArchives = OpenDelivery(t.ProtectedRecoveryDeliveryArchives, t.Id, true); }
    void SealAllDelivery() { foreach (var t in state.Tenants) { t.ProtectedDeliveryArchives = SealDelivery(t.DeliveryArchives, t.Id, false); t.ProtectedRecoveryDeliveryArchives = SealDelivery(t.RecoveryDeliveryArchives, t.Id, true); } }
    void HydrateAllDelivery() { foreach (var t in state.Tenants) HydrateDelivery(t); }
    /// <summary>
    /// A non-sandbox provider can be registered only with explicit production approval; a duplicate
    /// id throws from Dictionary.Add.
    /// </summary>
    internal void RegisterEDeliveryProvider(IEDeliveryProvider provider, bool productionApproved = false) { if (provider == null || String.IsNullOrWhiteSpace(provider.Id) || (!provider.Sandbox && !productionApproved)) throw new InvalidOperationException("Sağlayıcı yayın onayı gerekli."); lock (gate) deliveryAdapters.Add(provider.Id, new DeliveryAdapter { Provider = provider, ProductionApproved = productionApproved }); }
    EDeliveryStore DeliveryStore(string tenant, IEDeliveryProvider provider) {
        return new EDeliveryStore(Path.Combine(backupRoot, "EDeliveryCredentials"), tenant, provider.Id, provider.Sandbox,
            () => { lock (gate) { var t = state.Tenants.Single(x => x.Id == tenant); var d = t.DeliveryArchives.SingleOrDefault(x => x.Provider == provider.Id && x.Sandbox == provider.Sandbox); return d == null ? null : WireJson.Encode(d); } },
            text => { var value = WireJson.Decode<EDeliveryState>(text); EDeliveryCoordinator.ValidateSnapshot(value, tenant, provider.Id, provider.Sandbox); lock (gate) { if (shuttingDown) throw new InvalidOperationException("Sunucu kapanıyor."); var t = state.Tenants.Single(x => x.Id == tenant); var old = t.DeliveryArchives.SingleOrDefault(x => x.Provider == provider.Id && x.Sandbox == provider.Sandbox); foreach (var r in value.Records.Where(r => (r.State == "Queued" || r.State == "Sending") && (old == null || !old.Records.Any(o => o.Id == r.Id && o.State == r.State)))) RequireDeliverySource(t, r.Document); Atomic(() => { if (old != null) t.DeliveryArchives.Remove(old); t.DeliveryArchives.Add(value); }); } });
    }
    static void RequireDeliverySource(TenantRecord t, string document) {
        var doc = t.Data.EDocuments.SingleOrDefault(x => x.Id == document); if (doc == null || doc.State != "Hazır") throw new ArgumentException("Hazır ve etkin kaynak taslak gerekli.");
        if (BusinessData.EDocumentIssues(doc).Count != 0) throw new ArgumentException("Belge ön kontrolündeki eksikleri tamamlayın.");
        // At most one live delivery per sale: any other active record whose document has the same
        // source blocks a new one.
        if (t.DeliveryArchives.SelectMany(x => x.Records).Any(j => j.Document != document && j.State != "Rejected" && j.State != "Withdrawn" && j.CancelState != "Cancelled" && t.Data.EDocuments.Any(d => d.Id == j.Document && d.Source == doc.Source))) throw new ArgumentException("Bu satış için başka etkin e-belge gönderimi var.");
        // Grouped entries are matched by group; an ungrouped entry is matched by its own id.
        var entries = t.Data.Entries.Where(x => x.Type == doc.SourceType && (x.Group == doc.Source || (String.IsNullOrEmpty(x.Group) && x.Id == doc.Source))).ToList(); if (entries.Count == 0 || entries.Any(x => x.Cancelled)) throw new ArgumentException("Kaynak satış iptal edilmiş veya bulunamıyor.");
    }
    void ValidateDeliveryTradeChanges(TenantRecord tenant, BusinessData proposed) {
        // Sources are collected only when an entry moves from live to cancelled in this commit.
        var deliverySources = tenant.Data.Entries.Where(x => !x.Cancelled && proposed.Entries.Any(n => n.Id == x.Id && n.Cancelled)).Select(x => string.IsNullOrEmpty(x.Group) ? x.Id : x.Group).ToArray();
        var removedDocuments = tenant.Data.EDocuments.Where(d => d.State != "Vazgeçildi" && proposed.EDocuments.Any(p => p.Id == d.Id && p.State == "Vazgeçildi")).Select(d => d.Id).ToArray();
        if (deliverySources.Length == 0 && removedDocuments.Length == 0) return;
        // Rejected, withdrawn and officially cancelled records no longer hold the sale, so only
        // the remaining ones block cancellation.
        foreach (var job in tenant.DeliveryArchives.SelectMany(x => x.Records).Where(x => x.State != "Rejected" && x.State != "Withdrawn" && x.CancelState != "Cancelled")) {
            if (removedDocuments.Contains(job.Document)) throw new ArgumentException("Gönderim kaydı bulunan taslağı kapatmadan önce kuyruk/resmî iptal durumunu doğrulayın.");
            var doc = tenant.Data.EDocuments.SingleOrDefault(x => x.Id == job.Document);
            if (doc != null && deliverySources.Contains(doc.Source)) throw new ArgumentException("Bu satışın e-belge gönderimi/kuyruğu var. Önce gönderilmemiş kuyruğu geri çekin veya resmî iptal sonucunu doğrulayın.");
        }
    }
    ApiResponse HandleEDelivery(ApiRequest q) {
        try {
            ServerUser user; string tenant; DeliveryAdapter adapter;
            lock (gate) {
                if (q.ProtocolVersion != 9) throw new ArgumentException("İstemci güncellemesi gerekli.");
                user = Authenticate(q.Token); Admin(user); tenant = user.Tenant; if (q.Tenant != null && q.Tenant != tenant) throw new UnauthorizedAccessException("Başka işletmeye erişim yok.");
                // The info request works even without a licence, so the queue state can still be
                // read.
                if (q.Op == "edoc-info") return new ApiResponse { Ok = true, DeliveryInfo = new EDeliveryServiceInfo { Providers = deliveryAdapters.Keys.ToArray(), Busy = deliveryJobs.Any(x => x.StartsWith(tenant + "|", StringComparison.Ordinal)), Records = WireJson.Clone(state.Tenants.Single(x => x.Id == tenant).DeliveryArchives.SelectMany(x => x.Records).ToArray()) } };
                if (!licenses.Info(state.Tenants.Single(x => x.Id == tenant)).CanUse) throw new InvalidOperationException("Etkin lisans gerekli.");
                if (q.Op == "edoc-number") { var t = state.Tenants.Single(x => x.Id == tenant); return new ApiResponse { Ok = true, Code = ReserveEDeliveryNumber(t, q.EDDocument, q.EDSeries, q.EDYear, user.Id) }; }
                if (q.EDProvider == null || !deliveryAdapters.TryGetValue(q.EDProvider, out adapter)) throw new ArgumentException("Derlenmiş sağlayıcı adaptörü kayıtlı değil; canlı gönderim kapalı.");
            }
            var store = DeliveryStore(tenant, adapter.Provider);
            var engine = new EDeliveryCoordinator(store, tenant, adapter.Provider, adapter.ProductionApproved);
            if (q.Op == "edoc-credential") {
                // Credential changes need the full owner checks again, because the store work runs
                // outside the lock.
                lock (gate) { user = Authenticate(q.Token); RequireMigrationOwner(user, q); }
                store.SetCredential(q.EDSecret);
                lock (gate) Atomic(() => Audit(tenant, user.Id, "E-belge erişim bilgisi güncellendi", adapter.Provider.Id, 0));
                return new ApiResponse { Ok = true };
            }
            if (q.Op == "edoc-prepare") {
                EDocumentRecord doc;
                lock (gate) { var t = state.Tenants.Single(x => x.Id == tenant); RequireDeliverySource(t, q.EDDocument); doc = WireJson.Clone(t.Data.EDocuments.Single(x => x.Id == q.EDDocument)); }
                var numbered = adapter.Provider as IEDeliveryNumberedProvider;
                EDeliveryRecord job;
                if (numbered != null && numbered.NeedsLocalNumber) {
                    string number;
                    // The number is reserved under the lock and kept even if Prepare then fails,
                    // so numbers are never handed out twice.
                    lock (gate) { var t = state.Tenants.Single(x => x.Id == tenant); number = ReserveEDeliveryNumber(t, doc.Id, q.EDSeries, q.EDYear, user.Id); }
                    job = engine.Prepare(doc, numbered.BuildNumberedPayload(doc, number));
                } else job = engine.PrepareDocument(doc);
                lock (gate) { Atomic(() => Audit(tenant, user.Id, "E-belge kuyruğa alındı", job.Id, 0)); }
                return new ApiResponse { Ok = true, Code = job.Id };
            }
            if (q.Op == "edoc-withdraw") { engine.Withdraw(q.EDJob); return new ApiResponse { Ok = true }; }
            if (!new[] { "edoc-send", "edoc-query", "edoc-cancel", "edoc-cancel-query", "edoc-archive" }.Contains(q.Op)) throw new ArgumentException("E-belge işlemi desteklenmiyor.");
            var pending = tenant + "|" + q.EDProvider + "|" + q.EDJob;
            var op = q.Op; var jobId = q.EDJob; var reason = q.EDReason;
            // The key tenant|provider|job removes duplicates, so a repeated request returns
            // SCHEDULED without running the work twice. The marker is removed again if the audit
            // write fails.
            lock (gate) { Authenticate(q.Token); if (shuttingDown) throw new InvalidOperationException("Sunucu kapanıyor."); if (deliveryJobs.Contains(pending)) return new ApiResponse { Ok = true, Code = "SCHEDULED" }; if (!engine.List().Any(x => x.Id == jobId)) throw new ArgumentException("Kuyruk kaydı bulunamadı."); deliveryJobs.Add(pending); try { Atomic(() => Audit(tenant, user.Id, "E-belge işi planlandı", op + " / " + jobId, 0)); } catch { deliveryJobs.Remove(pending); throw; } }
            // Background work: failures are audited only while the server is running, and the job
            // marker is always cleared.
            Task.Run(() => { try { if (op == "edoc-send") engine.Send(jobId); else if (op == "edoc-query") engine.Query(jobId); else if (op == "edoc-cancel") engine.Cancel(jobId, reason); else if (op == "edoc-cancel-query") engine.QueryCancellation(jobId); else engine.Archive(jobId); } catch { lock (gate) if (!shuttingDown) { try { Atomic(() => Audit(tenant, user.Id, "E-belge işi tamamlanamadı", "Durumu sorgulayın / " + jobId, 0)); } catch { } } } finally { lock (gate) deliveryJobs.Remove(pending); } });
            return new ApiResponse { Ok = true, Code = "SCHEDULED" };
        }
        catch (UnauthorizedAccessException error) { return new ApiResponse { Code = "AUTH", Error = error.Message }; } catch (ArgumentException error) { return new ApiResponse { Code = "INVALID", Error = error.Message }; } catch (InvalidOperationException error) { return new ApiResponse { Code = "INVALID", Error = error.Message }; } catch (Exception error) { DeliveryFailureType = error.GetType().Name + ": " + error.StackTrace; return new ApiResponse { Code = "SERVER", Error = "E-belge işlemi tamamlanamadı. Kayıt korunarak durduruldu." }; }
    }
    string ReserveEDeliveryNumber(TenantRecord tenant, string document, string series, int year, string actor) {
        RequireDeliverySource(tenant, document);
        var docDate = UblDraftFields.Options(tenant.Data.EDocuments.Single(d => d.Id == document), "").IssueDate;
        // The series year must match the issue date of the draft; a draft with no date is refused.
        if (docDate == default(DateTime) || docDate.Year != year) throw new ArgumentException("Seri yılı hazır taslağın kayıtlı belge tarihiyle uyuşmuyor.");
        string number = null;
        Atomic(new Action(() => { number = tenant.DeliveryNumbers.Reserve(document, series, year); Audit(tenant.Id, actor, "E-belge seri/sıra ayrıldı", number, 0); }));
        return number;
    }
    static byte[] ReadMfa(ServerUser u) { return ProtectedData.Unprotect(Convert.FromBase64String(u.MfaSecret), null, DataProtectionScope.LocalMachine); }
    bool ConsumeMfa(ServerUser user, string code) {
        // The last counter stops an earlier or repeated TOTP code from being accepted.
        var step = Totp.Verify(ReadMfa(user), code, DateTime.UtcNow, user.MfaLastCounter);
        // Recovery codes are compared as salted hashes, trimmed and upper-cased, so case and
        // surrounding spaces do not matter.
        var recovery = WireJson.Hash(user.Id + "|" + (code ?? "").Trim().ToUpperInvariant());
        bool isRecovery = user.RecoveryHashes != null && user.RecoveryHashes.Contains(recovery);
        if (!step.HasValue && !isRecovery) return false;
        // TOTP codes are accepted in order; replay within the same counter is rejected.
        Atomic(() => { if (step.HasValue) user.MfaLastCounter = step.Value; else user.RecoveryHashes.Remove(recovery); });
        return true;
    }
    ApiResponse MfaLogin(ServerUser user, ApiRequest q) {
        if (String.IsNullOrEmpty(user.MfaSecret)) return null;
        if (String.IsNullOrWhiteSpace(q.MfaCode)) return new ApiResponse { Code = "MFA_REQUIRED", Error = "Doğrulama uygulamasındaki altı haneli kodu veya tek kullanımlık kurtarma kodunu girin." };
        if (ConsumeMfa(user, q.MfaCode)) return null;
        // Five failed second-factor attempts lock the account for 15 minutes, counted together
        // with password failures.
        Atomic(() => { user.Failures++; if (user.Failures >= 5) user.LockedUntil = DateTime.UtcNow.AddMinutes(15); Audit(user.Tenant, user.Id, "Başarısız ikinci doğrulama", "", 0); });
        throw new UnauthorizedAccessException("Doğrulama kodu yanlış veya daha önce kullanıldı.");
    }

    // Password-correct mutations also spend the account-lockout budget.  This
    // prevents an authenticated but compromised session from brute-forcing the
    // independent current-password or MFA factor forever.
    void FactorFailure(ServerUser user, string message) {
        // Reaching the lock also bumps Version, which ends every session of the account.
        Atomic(() => { user.Failures++; if (user.Failures >= 5) { user.LockedUntil = DateTime.UtcNow.AddMinutes(15); user.Version++; } Audit(user.Tenant, user.Id, "Başarısız güvenlik doğrulaması", "", 0); });
        throw new UnauthorizedAccessException(message);
    }

    void RequireCurrentPassword(ServerUser user, string password) {
        // While locked, the password is not even checked, so a guess cannot succeed during the
        // lockout.
        if (user.LockedUntil > DateTime.UtcNow) throw new UnauthorizedAccessException("Hesap geçici olarak kilitli.");
        if (!user.Verify(password)) FactorFailure(user, "Mevcut parola yanlış.");
    }

    ApiResponse MfaOperation(ServerUser user, ApiRequest q) {
        if (q.Op == "mfa-info") return new ApiResponse { Ok = true, MfaEnabled = !String.IsNullOrEmpty(user.MfaSecret) };
        if (q.Op == "mfa-begin") {
            RequireCurrentPassword(user, q.Password);
            if (!String.IsNullOrEmpty(user.MfaSecret)) throw new ArgumentException("Önce mevcut iki aşamalı doğrulamayı doğrulayarak kapatın.");
            var secret = new byte[20];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
            // The setup secret is kept only in memory for 10 minutes and is lost if the server
            // restarts.
            pendingMfa[user.Id] = new PendingMfa { Secret = secret, Expires = DateTime.UtcNow.AddMinutes(10) };
            return new ApiResponse { Ok = true, MfaSetupSecret = Totp.Base32(secret) };
        }
        if (q.Op == "mfa-enable") {
            PendingMfa pending; if (!pendingMfa.TryGetValue(user.Id, out pending) || pending.Expires < DateTime.UtcNow) throw new ArgumentException("Doğrulama kurulumu süresi doldu; yeniden başlatın.");
            // A counter of -1 accepts any current step; the step that was used is then saved as
            // the last counter.
            long? step = Totp.Verify(pending.Secret, q.MfaCode, DateTime.UtcNow, -1);
            // Five wrong codes throw away the pending secret, so setup must start again.
            if (!step.HasValue) { pending.Failures++; if (pending.Failures >= 5) { pendingMfa.Remove(user.Id); throw new ArgumentException("Çok sayıda yanlış kod. Kurulumu yeniden başlatın."); } throw new ArgumentException("Kod doğrulanamadı. Anahtar ve telefon saatini kontrol edin."); }
            // Eight codes, each 16 random bytes shown as 32 hex characters; only their hashes are
            // stored.
            var codes = Enumerable.Range(0, 8).Select(_ => { var b = new byte[16]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(b); return BitConverter.ToString(b).Replace("-", ""); }).ToArray();
            Atomic(() => { user.MfaSecret = Convert.ToBase64String(ProtectedData.Protect(pending.Secret, null, DataProtectionScope.LocalMachine)); user.MfaLastCounter = step.Value; user.RecoveryHashes = codes.Select(c => WireJson.Hash(user.Id + "|" + c)).ToList(); user.Failures = 0; user.Version++; Audit(user.Tenant, user.Id, "İki aşamalı doğrulama açıldı", "", 0); });
            pendingMfa.Remove(user.Id);
            return new ApiResponse { Ok = true, MfaEnabled = true, RecoveryCodes = codes };
        }
        if (q.Op == "mfa-disable") {
            RequireCurrentPassword(user, q.Password);
            // MFA can be turned off only with a code that passes, never with the password alone.
            if (String.IsNullOrEmpty(user.MfaSecret) || !ConsumeMfa(user, q.MfaCode)) FactorFailure(user, "Parola ve güncel doğrulama/kurtarma kodu gerekli.");
            Action disable = () => { user.MfaSecret = null; user.MfaLastCounter = -1; user.RecoveryHashes.Clear(); user.Version++; Audit(user.Tenant, user.Id, "İki aşamalı doğrulama kapatıldı", "", 0); };
            Atomic(disable);
            return new ApiResponse { Ok = true };
        }
        throw new ArgumentException("Doğrulama işlemi geçersiz.");
    }

    ApiResponse ReadMaterialPlan(ServerUser user, ApiRequest q) {
        if (!new[] { "Yönetici", "İşlem görevlisi", "Salt okunur", "Muhasebe" }.Contains(user.Role)) throw new UnauthorizedAccessException("Üretim malzeme planına erişim yetkiniz yok.");
        var tenant = state.Tenants.Single(t => t.Id == user.Tenant);
        var view = tenant.Data.MultiLevelPlan(q.ProductionJobKey); view.Revision = tenant.Revision;
        return new ApiResponse { Ok = true, MaterialPlanning = view };
    }

    // Repeated client retries of a queued sale are applied only once.
    ApiResponse ApplyOfflineSale(ServerUser u, ApiRequest q) {
        var sale = q.OfflineSale;
        if (sale == null || q.RequestId != sale.Id) throw new ArgumentException("Kuyruk ve istek kimliği uyuşmuyor.");
        sale.Validate();
        // The hash covers the whole sale, so a retry with the same id but different content is
        // refused.
        var tenant = state.Tenants.Single(t => t.Id == u.Tenant); var hash = WireJson.Hash("offline-sale|" + WireJson.Encode(sale));
        CommitReceipt receipt;
        if (tenant.Receipts.TryGetValue(sale.Id, out receipt)) {
            if (receipt.User != u.Id || receipt.Hash != hash) throw new ArgumentException("Kuyruk kimliği başka kullanıcı veya içerikle kullanılmış.");
            // The receipt exists but the sale is gone (for example after a restore), so the server
            // asks for review instead of booking the sale again.
            if (!tenant.Data.Entries.Any(x => x.Group == sale.Id)) return new ApiResponse { Code = "REVIEW", Error = "Bu kimlik daha önce eşitlenmiş; geri yüklemeden sonra ilgili satış bulunamıyor. Otomatik yeniden satış yapılmadı; yönetici incelemeli." };
            return new ApiResponse { Ok = true, Code = "APPLIED", Snapshot = Snapshot(u) };
        }
        // The role check comes after the receipt check, so a user whose role changed still gets a
        // confirmation for a sale already applied.
        if (u.Role != "Yönetici" && u.Role != "İşlem görevlisi") throw new UnauthorizedAccessException("Kuyruktan satış eşitleme yetkiniz yok.");
        int users = state.Users.Count(x => x.Tenant == u.Tenant && x.Active);
        licenses.CheckModule(tenant, users, "perakende"); licenses.CheckModule(tenant, users, "ticari");
        sale.CheckCatalog(tenant.Data);
        if (u.Role != "Yönetici" && sale.Discount != 0) throw new UnauthorizedAccessException("Görevli kuyrukta indirim uygulayamaz.");
        var shift = tenant.Data.CashShifts.FirstOrDefault(x => x.Owner == u.Id && !x.Closed);
        // A queued sale must belong to the cashier's open shift and be captured after that shift
        // opened; it is never moved to another shift.
        if (sale.Shift != (shift == null ? null : shift.Id) || shift != null && sale.CapturedUtc.ToUniversalTime() < shift.OpenUtc.ToUniversalTime()) throw new ArgumentException("Kuyruğun kasa vardiyası değişmiş veya kapanmış. Kayıt otomatik başka vardiyaya taşınmaz; yönetici incelemeli.");
        var proposed = WireJson.Clone(tenant.Data); var entryStart = proposed.Entries.Count; var settlementStart = proposed.Settlements.Count;
        proposed.RetailSale(sale.Id, sale.Party, sale.Lines, sale.Discount, sale.Cash, 0, sale.Tender, sale.AllowCredit);
        // The new entries and settlements take the capture time, and their creator is stamped by
        // the server, not the client.
        var saleDate = sale.CapturedUtc.ToLocalTime(); foreach (var e in proposed.Entries.Skip(entryStart)) { e.Date = saleDate; e.Note = "Çevrimdışı sıra / " + sale.Id; } foreach (var s in proposed.Settlements.Skip(settlementStart)) { s.Date = saleDate; s.CreatedBy = u.Id; s.CreatedUtc = DateTime.UtcNow; }
        BusinessData.StampShifts(tenant.Data, proposed, u); ValidateChange(tenant.Data, proposed, u.Role); licenses.CheckChanges(tenant, proposed, users); proposed.Validate();
        Atomic(() => { tenant.Data = proposed; tenant.Revision++; tenant.Receipts.Add(sale.Id, new CommitReceipt { User = u.Id, Hash = hash, Revision = tenant.Revision }); Audit(u.Tenant, u.Id, "Çevrimdışı satış eşitlendi", sale.Id, tenant.Revision); });
        return new ApiResponse { Ok = true, Code = "APPLIED", Snapshot = Snapshot(u) };
    }

    ApiResponse ReadCapacityPlan(ServerUser user, ApiRequest q) {
        if (!new[] { "Yönetici", "İşlem görevlisi", "Salt okunur", "Muhasebe" }.Contains(user.Role)) throw new UnauthorizedAccessException("Üretim kapasite planına erişim yetkiniz yok.");
        var tenant = state.Tenants.Single(t => t.Id == user.Tenant);
        var view = tenant.Data.PlanCapacity(q.CapacityRequest); view.Revision = tenant.Revision;
        return new ApiResponse { Ok = true, Capacity = view };
    }

    public BusinessServer(string database, bool requireIssuer = false, bool allowLocalPortalTesting = false) {
        portalLocalTesting = allowLocalPortalTesting; backupRoot = Path.GetDirectoryName(Path.GetFullPath(database));
        store = new ServerStore(database);
        try {
            licenses = new LicensePolicy(backupRoot, store.ReadIssuer(), requireIssuer);
            if (licenses.PinnedPublicKey != null) store.PinIssuer(licenses.PinnedPublicKey);
            var raw = store.Read(); state = raw == null ? new ServerState() : WireJson.Decode<ServerState>(raw);
            // Versions 1 to 10 are accepted; a newer file fails without being rewritten.
            if (state == null || state.SchemaVersion > 10 || state.SchemaVersion < 1) throw new InvalidDataException("Sunucu veri sürümü desteklenmiyor. Yeni sürümle açın; mevcut dosya değiştirilmedi.");
            foreach (var t in state.Tenants) { HydrateDelivery(t); t.Data.Validate(); t.DeliveryNumbers.Validate(); EDeliveryBackup.Validate(t.DeliveryArchives, t.Id); EDeliveryBackup.Validate(t.RecoveryDeliveryArchives, t.Id); }
            // Stored licences need a pinned publisher key, otherwise startup fails instead of
            // running unlicensed.
            if (state.Tenants.Any(t => t.License != null) && licenses.PinnedPublicKey == null) throw new InvalidDataException("Kayıtlı lisansın yayıncı anahtarı eksik; yazılabilir geliştirme moduna geçilmedi.");
            foreach (var u in state.Users) AccountAccess.ValidateStored(u);
            // The version in memory is raised to what timed access needs; it reaches disk at the
            // next write.
            state.SchemaVersion = Math.Max(state.SchemaVersion, state.Users.Any(x => x.AccessUntilUtc.HasValue) ? 8 : 7);
            dummy = new ServerUser(); dummy.SetPassword(WireJson.Random());
        } catch { store.Dispose(); throw; }
    }
    void Atomic(Action action) {
        // This snapshot is the rollback point, so it must be taken before the action changes
        // anything. Objects held by callers (tenant, user, plan) belong to the discarded graph
        // after a rollback.
        var old = WireJson.Encode(state);
        // Every mutation runs through here: the whole state is serialized first, the action runs,
        // the schema version is raised to the lowest level that can hold what now exists (10 for
        // e-invoice queues or reserved numbers, 9 for e-documents or non-default e-document
        // settings, 8 for timed access), delivery archives are sealed, and the state is written.
        // If the action or the write throws, the in-memory state is rebuilt from the earlier
        // serialization, so memory never runs ahead of disk.
        try { action(); if (state.Tenants.Any(x => x.DeliveryArchives.Count > 0 || x.RecoveryDeliveryArchives.Count > 0 || x.DeliveryNumbers.Reservations.Count > 0)) state.SchemaVersion = Math.Max(state.SchemaVersion, 10); else if (state.Tenants.Any(x => x.Data.EDocuments.Count > 0 || WireJson.Encode(x.Data.EDocumentSettings) != WireJson.Encode(new EDocumentSettings()))) state.SchemaVersion = Math.Max(state.SchemaVersion, 9); else if (state.Users.Any(x => x.AccessUntilUtc.HasValue)) state.SchemaVersion = Math.Max(state.SchemaVersion, 8); SealAllDelivery(); store.Write(WireJson.Encode(state)); }
        catch { state = WireJson.Decode<ServerState>(old); HydrateAllDelivery(); throw; }
    }
    void Audit(string tenant, string user, string action, string detail, long revision) { state.Audit.Add(new AuditRecord { Utc = DateTime.UtcNow, Tenant = tenant, User = user, Action = action, Detail = detail, Revision = revision }); }

    public void Bootstrap(string tenant, string business, string name, string password) {
        lock (gate) { if (state.Tenants.Count != 0) throw new InvalidOperationException("İlk kurulum daha önce yapıldı."); AddTenantLocal(tenant, business, name, password); }
    }

    public void StartTrialLocal(string tenant) {
        lock (gate) {
            var t = state.Tenants.Single(x => x.Id == tenant);
            if (t.License != null || t.TrialStartsUtc.HasValue) throw new InvalidOperationException("Bu işletmede deneme süresi daha önce başlatılmış.");
            var start = DateTime.UtcNow;
            // AddMonths(3) keeps calendar months, for example Jan 31 plus 3 months is Apr 30.
            Atomic(() => { t.TrialStartsUtc = start; t.TrialEndsUtc = start.AddMonths(3); Audit(tenant, "system", "3 aylık deneme başladı", "İlk ana bilgisayar kurulumu", t.Revision); });
        }
    }

    public void AddTenantLocal(string tenant, string business, string name, string password) {
        lock (gate) {
            ValidateName(tenant); ValidateName(name);
            if (String.IsNullOrWhiteSpace(business) || business.Length > 120 || state.Tenants.Any(t => t.Id == tenant)) throw new ArgumentException("İşletme bilgisi geçersiz veya mevcut.");
            var admin = new ServerUser { Id = Guid.NewGuid().ToString("N"), Tenant = tenant, Name = name, Role = "Yönetici" }; admin.SetPassword(password);
            Atomic(() => { state.Tenants.Add(new TenantRecord { Id = tenant, Data = new BusinessData { Business = business } }); state.Users.Add(admin); Audit(tenant, admin.Id, "İşletme oluşturuldu", name, 0); });
        }
    }

    static void ValidateName(string name) {
        // Names are 1 to 60 letters, digits, dots, hyphens or underscores with no edge spaces, so
        // they are also safe in file names and keys.
        if (String.IsNullOrWhiteSpace(name) || name.Length > 60 || name != name.Trim() || name.Any(c => !Char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.')) throw new ArgumentException("Kod/kullanıcı adı 1–60 harf, rakam, nokta, tire veya alt çizgi olmalı.");
    }
    public static void ValidateSetup(string tenant, string business, string user, string password) {
        ValidateName(tenant); ValidateName(user);
        if (String.IsNullOrWhiteSpace(business) || business.Length > 120) throw new ArgumentException("İşletme adı 1–120 karakter olmalı.");
        if (password == null || password.Length < 6 || password.Length > 128) throw new ArgumentException("Parola 6–128 karakter olmalı.");
    }

    ApiResponse Login(ApiRequest q) {
        var u = state.Users.FirstOrDefault(x => x.Tenant == q.Tenant && String.Equals(x.Name, q.Name, StringComparison.OrdinalIgnoreCase));
        // The password is checked against a throwaway account when the name is unknown, so a
        // missing user costs the same hashing work as a wrong password.
        bool ok = (u ?? dummy).Verify(q.Password);
        // The unknown-user error text matches the wrong-password text below, so the reply does not
        // reveal which accounts exist.
        if (u == null) throw new UnauthorizedAccessException("İşletme, kullanıcı veya parola hatalı.");
        // Disabled, expired and locked accounts are turned away before a failure is counted, so
        // further attempts during a lockout do not extend it.
        if (!AccountAccess.Allowed(u) || u.LockedUntil > DateTime.UtcNow) throw new UnauthorizedAccessException("Hesap kapalı, erişim süresi dolmuş veya geçici olarak kilitli.");
        if (!ok) {
            Action fail = () => { u.Failures++; if (u.Failures >= 5) u.LockedUntil = DateTime.UtcNow.AddMinutes(15); Audit(u.Tenant, u.Id, "Başarısız giriş", "", 0); };
            Atomic(fail);
            throw new UnauthorizedAccessException("İşletme, kullanıcı veya parola hatalı.");
        }

        // Failures and the lockout are reset only after the second factor passes; a correct
        // password alone leaves the counter where it was.
        var mfa = MfaLogin(u, q); if (mfa != null) return mfa;
        Action success = () => { u.Failures = 0; u.LockedUntil = DateTime.MinValue; Audit(u.Tenant, u.Id, "Giriş", "", 0); };
        Atomic(success);
        // Expired sessions are removed before the capacity check, so stale tokens never use up the
        // limit of 1000.
        string[] expired = sessions.Where(x => x.Value.Expires < DateTime.UtcNow).Select(x => x.Key).ToArray();
        foreach (var expiredToken in expired) sessions.Remove(expiredToken);
        if (sessions.Count >= 1000) throw new InvalidOperationException("Oturum kapasitesi dolu.");
        // Only the hash of the token is kept as the key, and the client receives the raw value.
        // The session records the user's Version, so any later Version++ ends this session at the
        // next Authenticate.
        var token = WireJson.Random(); sessions[WireJson.Hash(token)] = new ServerSession { User = u.Id, Version = u.Version, Expires = DateTime.UtcNow.AddHours(8) };
        var license = licenses.Info(state.Tenants.Single(t => t.Id == u.Tenant));
        return new ApiResponse { Ok = true, Token = token, Role = u.Role, Name = u.Name, Tenant = u.Tenant, License = license, Snapshot = license.CanUse ? Snapshot(u) : null };
    }

    ServerUser Authenticate(string token) {
        ServerSession s;
        if (token == null || !sessions.TryGetValue(WireJson.Hash(token), out s) || s.Expires < DateTime.UtcNow) throw new UnauthorizedAccessException("Oturum sona erdi; yeniden giriş yapın.");
        // A session is valid only while the user's Version matches the one recorded at login.
        // Password, role, MFA and lockout changes bump Version, and that revokes every existing
        // token.
        var user = state.Users.FirstOrDefault(x => x.Id == s.User); if (user == null || !AccountAccess.Allowed(user) || user.Version != s.Version) throw new UnauthorizedAccessException("Oturum iptal edildi; yeniden giriş yapın.");
        return user;
    }

    BusinessSnapshot Snapshot(string tenant) {
        TenantRecord t = state.Tenants.Single(x => x.Id == tenant);
        return new BusinessSnapshot { PreparationSchema = 1, Tenant = t.Id, Revision = t.Revision, Data = WireJson.Clone(t.Data) };
    }
    static void Admin(ServerUser u) { if (u.Role != "Yönetici") throw new UnauthorizedAccessException("Bu işlem işletme yöneticisi yetkisi gerektirir."); }

    // Map domain failures to stable, non-fatal codes. Older clients and network
    // code can still rely on human text, while the UI can take recovery actions.
    public ApiResponse Handle(ApiRequest q) {
        // E-delivery and portal requests are routed before the server lock, because they take the
        // lock only for short sections around network work.
        if (q != null && q.Op != null && q.Op.StartsWith("edoc-", StringComparison.Ordinal)) return HandleEDelivery(q);
        if (q != null && PortalOperation(q.Op)) return HandlePortal(q);
        lock (gate) try {
            if (q == null) throw new ArgumentException("İstek boş.");
            if (q.ProtocolVersion != 9) return new ApiResponse { Code = "UPDATE", Error = "İstemci sürümü bu sunucu için eski. SysaNix 0.42 veya uyumlu yeni istemciyi açın." };
            if (q.Op == "login") return Login(q);
            if (q.Op == "account-recovery-begin") return BeginAccountRecovery(q);
            if (q.Op == "account-recovery-complete") return CompleteAccountRecovery(q);
            var u = Authenticate(q.Token);
            if (q.Tenant != null && q.Tenant != u.Tenant) throw new UnauthorizedAccessException("Başka işletmeye erişim yok.");
            var tenant = state.Tenants.Single(t => t.Id == u.Tenant);
            // Without a valid licence, only licence, backup, migration, backup-setting and logout
            // operations work, so data can always be taken out.
            if (!licenses.Info(tenant).CanUse && !new[] { "license-info", "license-install", "backup", "migration-export", "migration-import", "auto-backup-storage", "auto-backup-info", "auto-backup-enable", "auto-backup-disable", "auto-backup-key", "auto-backup-now", "logout" }.Contains(q.Op)) throw new InvalidOperationException("Lisans süresi doldu veya henüz etkin değil. Yenileme için lisans@yazilim.example ile iletişime geçin. Kayıtlarınızı korumak için yedekleme ve bilgisayar taşıma seçenekleri açıktır.");
            if (q.Op == "session-list") return ListSessions(u, q);
            if (q.Op == "session-revoke") return RevokeSession(u, q);
            if (q.Op == "migration-export") return ExportMigration(u, q);
            if (q.Op == "migration-import") return ImportMigration(u, q);
            if (q.Op == "auto-backup-storage" || q.Op == "auto-backup-info" || q.Op == "auto-backup-enable" || q.Op == "auto-backup-disable" || q.Op == "auto-backup-key" || q.Op == "auto-backup-now") return AutomaticBackupOperation(u, q);
            if (q.Op == "mfa-info" || q.Op == "mfa-begin" || q.Op == "mfa-enable" || q.Op == "mfa-disable") return MfaOperation(u, q);
            if (q.Op == "logout") { sessions.Remove(WireJson.Hash(q.Token)); return new ApiResponse { Ok = true }; }
            if (q.Op == "read") return new ApiResponse { Ok = true, Snapshot = Snapshot(u) };
            if (q.Op == "operation-status") {
                var record = state.Tenants.Single(t => t.Id == u.Tenant);
                if (q.RequestId == null) throw new ArgumentException("İşlem kimliği gerekli.");
                CommitReceipt status;
                bool found = record.Receipts.TryGetValue(q.RequestId, out status);
                // Anyone can see their own receipt; someone else's receipt needs an administrator.
                if (found && status.User != u.Id) Admin(u);
                return new ApiResponse { Ok = true, Code = found ? "APPLIED" : "NOT_COMMITTED" };
            }
            if (q.Op == "production-capacity") return ReadCapacityPlan(u, q);
            if (q.Op == "production-plan") return ReadMaterialPlan(u, q);
            if (q.Op == "document-history") return ReadDocumentHistory(u, q);
            if (q.Op == "offline-sale") return ApplyOfflineSale(u, q);
            if (q.Op == "service-update") return UpdateTechnicianService(u, q);
            if (q.Op == "commit") {
                // Technicians have no complete company/payroll data. Server-side
                // enforcement matters because a modified client can omit UI checks.
                if (u.Role == "Teknisyen") throw new UnauthorizedAccessException("Teknisyen mali/ortak veriye yazamaz; servis işlemini kullanın.");
                return Commit(u, q);
            }
            if (q.Op == "license-info") return new ApiResponse { Ok = true, License = licenses.Info(state.Tenants.Single(t => t.Id == u.Tenant)) };
            if (q.Op == "license-install") { Admin(u); InstallLicenseLocal(u.Tenant, q.License, u.Id); return new ApiResponse { Ok = true, License = licenses.Info(state.Tenants.Single(t => t.Id == u.Tenant)) }; }
            if (q.Op == "users") { Admin(u); return new ApiResponse { Ok = true, Users = state.Users.Where(x => x.Tenant == u.Tenant).Select(x => x.Public()).ToList() }; }
            if (q.Op == "user-save-timed" || q.Op == "user-save") { Admin(u); bool updateExpiry = q.Op == "user-save-timed" ? q.SetAccessExpiry : true; if (!updateExpiry) throw new ArgumentException("Süre ayarı açıkça gönderilmeli."); SaveUser(u, q); return new ApiResponse { Ok = true }; }
            if (q.Op == "password") {
                // The current password arrives in the Name field for this operation.
                RequireCurrentPassword(u, q.Name);
                Action change = () => { u.SetPassword(q.Password); Audit(u.Tenant, u.Id, "Parola değişti", "", 0); };
                Atomic(change);
                return new ApiResponse { Ok = true };
            }
            if (q.Op == "audit") { Admin(u); return new ApiResponse { Ok = true, Audit = WireJson.Clone(state.Audit.Where(x => x.Tenant == u.Tenant).OrderByDescending(x => x.Utc).Take(1000).ToList()) }; }
            if (q.Op == "backup") { Admin(u); Action backupAudit = () => Audit(u.Tenant, u.Id, "Yedek dışa aktarıldı", "", state.Tenants.Single(t => t.Id == u.Tenant).Revision); Atomic(backupAudit); return new ApiResponse { Ok = true, Snapshot = Snapshot(u), DeliveryArchives = WireJson.Clone(state.Tenants.Single(t => t.Id == u.Tenant).DeliveryArchives), DeliveryNumbers = WireJson.Clone(state.Tenants.Single(t => t.Id == u.Tenant).DeliveryNumbers) }; }
            if (q.Op == "restore") { Admin(u); return Restore(u, q); }
            if (q.Op == "recover") { Admin(u); return Restore(u, q); }
            throw new ArgumentException("İşlem desteklenmiyor.");
        } catch (UnauthorizedAccessException x) { return new ApiResponse { Error = x.Message, Code = "AUTH" }; }
        catch (ArgumentException x) { return new ApiResponse { Error = x.Message, Code = "INVALID" }; }
        catch (InvalidDataException x) { return new ApiResponse { Error = x.Message, Code = "INVALID" }; }
        // Licence refusals (LicensePolicy) are definite refusals with their own text, as in the
        // e-delivery and portal handlers.
        catch (InvalidOperationException x) { return new ApiResponse { Error = x.Message, Code = "INVALID" }; }
        catch (Exception) { return new ApiResponse { Error = "Sunucu işlemi tamamlanamadı. Sunucu durumunu kontrol edin.", Code = "SERVER" }; }
    }

    // Role changes revoke server sessions immediately instead of waiting for
    // the original token to expire.
    void SaveUser(ServerUser actor, ApiRequest q) {
        // The licence seat count includes the saved user as active, without counting them twice.
        if (q.Active) { int active = state.Users.Count(x => x.Tenant == actor.Tenant && x.Active && x.Id != q.UserId) + 1; licenses.CheckUsers(state.Tenants.Single(t => t.Id == actor.Tenant), active); }
        ValidateName(q.Name); if (!ServerUser.Roles.Contains(q.Role)) throw new ArgumentException("Rol geçersiz.");
        var target = state.Users.FirstOrDefault(x => x.Id == q.UserId && x.Tenant == actor.Tenant); if (q.UserId != null && target == null) throw new UnauthorizedAccessException("Kullanıcı bu işletmede bulunamadı.");
        if (state.Users.Any(x => x.Tenant == actor.Tenant && x.Id != q.UserId && String.Equals(x.Name, q.Name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Kullanıcı adı kullanımda.");
        // The last active administrator cannot be disabled or demoted, so the tenant never loses
        // its administrator.
        if (target != null && target.Role == "Yönetici" && target.Active && (!q.Active || q.Role != "Yönetici") && state.Users.Count(x => x.Tenant == actor.Tenant && x.Role == "Yönetici" && x.Active) == 1) throw new ArgumentException("Son etkin yönetici kapatılamaz.");
        ServerUser next = target == null ? new ServerUser { Id = Guid.NewGuid().ToString("N"), Tenant = actor.Tenant } : WireJson.Clone(target); next.Name = q.Name; next.Role = q.Role; next.Active = q.Active;
        if (q.SetAccessExpiry) {
            next.AccessUntilUtc = q.AccessUntilUtc == null ? (DateTime?)null : q.AccessUntilUtc.Value.ToUniversalTime();
            if (next.AccessUntilUtc.HasValue && next.AccessUntilUtc.Value <= DateTime.UtcNow) throw new ArgumentException("Erişim bitişi gelecekte olmalı; hemen durdurmak için hesabı kapatın.");
        }
        AccountAccess.ValidateStored(next);
        // Version++ on every save ends the target's existing sessions.
        if (target == null || !String.IsNullOrEmpty(q.Password)) next.SetPassword(q.Password); next.Version++;
        Atomic(() => { if (target != null) state.Users.Remove(target); state.Users.Add(next); Audit(actor.Tenant, actor.Id, target == null ? "Kullanıcı eklendi" : "Kullanıcı/rol/parola güncellendi", next.Name + " / erişim bitişi: " + (next.AccessUntilUtc == null ? "süresiz" : next.AccessUntilUtc.Value.ToString("O")), 0); });
    }

    ApiResponse Commit(ServerUser u, ApiRequest q) {
        if (u.Role == "Salt okunur") throw new UnauthorizedAccessException("Salt okunur kullanıcı kayıt değiştiremez.");
        if (q.Data == null || String.IsNullOrWhiteSpace(q.RequestId) || q.RequestId.Length > 80) throw new ArgumentException("İşlem verisi veya tekrar anahtarı eksik.");
        var t = state.Tenants.Single(x => x.Id == u.Tenant); var hash = WireJson.Hash("commit|" + WireJson.Encode(q.Data));
        CommitReceipt receipt;
        // A repeat with the same key and content returns the current snapshot without applying the
        // change again.
        if (t.Receipts.TryGetValue(q.RequestId, out receipt)) { if (receipt.User != u.Id || receipt.Hash != hash) throw new ArgumentException("İşlem anahtarı farklı içerikle kullanıldı."); return new ApiResponse { Ok = true, Snapshot = Snapshot(u) }; }
        // Optimistic concurrency: the client's revision must match exactly.
        if (q.Revision != t.Revision) return new ApiResponse { Code = "CONFLICT", Error = "Kayıtlar başka terminalde değişti. Yenileyip işlemi yeniden hazırlayın.", Snapshot = Snapshot(u) };
        var proposed = WireJson.Clone(q.Data); BusinessData.StampShifts(t.Data, proposed, u); BusinessData.StampJournalShifts(t.Data, proposed, u);
        ValidateChange(t.Data, proposed, u.Role); ValidateDeliveryTradeChanges(t, proposed); BusinessData.StampEDocuments(t.Data, proposed, u.Name); BusinessData.StampVatChanges(t.Data, proposed, u.Name); licenses.CheckChanges(t, proposed, state.Users.Count(x => x.Tenant == u.Tenant && x.Active));
        // Approval fields are set by the server: clearing approval removes the approver, and a new
        // approval stamps the current user.
        foreach (var plan in proposed.Plans) { var old = t.Data.Plans.FirstOrDefault(x => x.Id == plan.Id); if (old == null) { plan.CreatedBy = u.Id; plan.CreatedUtc = DateTime.UtcNow; } else { plan.CreatedBy = old.CreatedBy; plan.CreatedUtc = old.CreatedUtc; } if (!plan.Approved) { plan.ApprovedBy = null; plan.ApprovedUtc = default(DateTime); } if (plan.Approved && (old == null || !old.Approved)) { plan.ApprovedBy = u.Id; plan.ApprovedUtc = DateTime.UtcNow; } }
        foreach (var settlement in proposed.Settlements) { var old = t.Data.Settlements.FirstOrDefault(x => x.Id == settlement.Id); if (old == null) { settlement.CreatedBy = u.Id; settlement.CreatedUtc = DateTime.UtcNow; } if (settlement.Cancelled && (old == null || !old.Cancelled)) settlement.CancelledBy = u.Id; }
        foreach (var voucher in proposed.Journals.Where(x => !t.Data.Journals.Any(o => o.Id == x.Id))) { voucher.CreatedBy = u.Id; voucher.CreatedUtc = DateTime.UtcNow; }
        foreach (var order in proposed.OutsideOrders.Where(x => !t.Data.OutsideOrders.Any(o => o.Id == x.Id))) { order.CreatedBy = u.Id; order.CreatedUtc = DateTime.UtcNow; }
        // Quality and period-lock events are append-only, so new items are those beyond the
        // previous count.
        foreach (var ev in proposed.QualityEvents.Skip(t.Data.QualityEvents.Count)) { ev.Actor = u.Id; ev.Utc = DateTime.UtcNow; }
        foreach (var ev in proposed.PeriodLocks.Skip(t.Data.PeriodLocks.Count)) { ev.Actor = u.Id; ev.Utc = DateTime.UtcNow; }
        foreach (var job in proposed.ProductionJobs.Where(x => !t.Data.ProductionJobs.Any(o => o.Id == x.Id))) { job.CreatedBy = u.Id; job.CreatedUtc = DateTime.UtcNow; }
        foreach (var serviceCase in proposed.ServiceCases) { var old = t.Data.ServiceCases.FirstOrDefault(x => x.Card == serviceCase.Card); var start = old == null ? 0 : old.History.Count; foreach (var ev in serviceCase.History.Skip(start)) { ev.Actor = u.Id; ev.Utc = DateTime.UtcNow; } }
        proposed.Validate(); Atomic(() => { t.Data = proposed; t.Revision++; t.Receipts.Add(q.RequestId, new CommitReceipt { User = u.Id, Hash = hash, Revision = t.Revision }); Audit(u.Tenant, u.Id, "Kayıt değişikliği", "İşlem: " + q.RequestId, t.Revision); });
        return new ApiResponse { Ok = true, Snapshot = Snapshot(u) };
    }
    static bool Equal(object a, object b) { return WireJson.Encode(a) == WireJson.Encode(b); }

    // Closed accounting voucher/references are append-only. Admin corrections
    // must use reversal/replacement vouchers, never a changed historical fact.
    public static void ValidateChange(BusinessData old, BusinessData next, string role) {
        if (old == null || next == null) throw new ArgumentException("Veri eksik.");
        BusinessData.ValidateEDocumentChange(old, next, role);
        BusinessData.ValidateVatChanges(old, next, role);
        if (role == "Muhasebe") { BusinessData.ValidateAccountantOnly(old, next); return; }
        bool admin = role == "Yönetici"; if (!admin && role != "İşlem görevlisi") throw new UnauthorizedAccessException("Kayıt yetkisi yok.");
        BusinessData.ValidateOutsideChanges(old, next, admin);
        BusinessData.ValidateTrackingChanges(old, next, admin);
        BusinessData.ValidateScaleChanges(old, next, admin);
        BusinessData.ValidateAssetChanges(old, next, admin);
        BusinessData.ValidateJournalChanges(old, next, admin, false);
        BusinessData.ValidatePeriodChanges(old, next, admin);
        BusinessData.ValidateShiftChanges(old, next);
        BusinessData.ValidateProductionChanges(old, next, admin); BusinessData.ValidateNewProduction(old, next); BusinessData.CheckNewServiceHistory(old, next); BusinessData.ValidateServiceChanges(old, next, admin); BusinessData.ValidatePlanChanges(old, next, admin); BusinessData.ValidateMaterialRequestChanges(old, next); BusinessData.ValidateSettlementChanges(old, next, admin);
        // No old entry may be removed; a change can only cancel.
        if (old.Entries.Any(x => !next.Entries.Any(n => n.Id == x.Id))) throw new ArgumentException("Geçmiş hareketler silinemez.");
        var expected = WireJson.Clone(old);
        // Apart from the cancel flag, old entries must stay identical, and a cancelled entry
        // cannot become active again.
        foreach (var e in old.Entries) { var n = next.Entries.First(x => x.Id == e.Id); var copy = WireJson.Clone(n); copy.Cancelled = e.Cancelled; if (!Equal(copy, e) || (e.Cancelled && !n.Cancelled)) throw new ArgumentException("Geçmiş hareket değiştirilemez veya yeniden etkinleştirilemez."); }
        // Cancelling is replayed on a copy, newest first, so cancellations that cascade through
        // linked entries give the expected result; the client must cancel the full linked set.
        foreach (var n in next.Entries.Where(x => old.Entries.Any(e => e.Id == x.Id && !e.Cancelled) && x.Cancelled).OrderByDescending(x => x.Date).ThenByDescending(x => old.Entries.FindIndex(e => e.Id == x.Id))) { if (!admin) throw new UnauthorizedAccessException("İptal için yönetici gerekli."); if (!expected.Entries.First(e => e.Id == n.Id).Cancelled) expected.Cancel(n.Id); }
        if (!Equal(expected.Entries, next.Entries.Where(x => old.Entries.Any(e => e.Id == x.Id)).ToList())) throw new ArgumentException("Bağlı hareketlerin tamamı birlikte iptal edilmeli.");
        // Products, prices, opening stock, branches and business identity are
        // managed settings. Staff may create sales but cannot redefine
        // the commercial basis used by invoices, tax and opening inventory.
        if (old.Items.Any(x => !next.Items.Any(n => n.Id == x.Id && n.Opening == x.Opening))) throw new ArgumentException("Mevcut ürün/açılış stoğu silinemez veya değiştirilemez.");
        if (!admin) {
            if (!Equal(old.Items, next.Items) || !Equal(old.Services, next.Services) || old.Business != next.Business || !Equal(old.Branches, next.Branches) || !Equal(old.Warehouses, next.Warehouses) || !Equal(old.FinanceCards, next.FinanceCards) || old.DefaultCash != next.DefaultCash || old.DefaultBank != next.DefaultBank || old.DefaultPos != next.DefaultPos) throw new UnauthorizedAccessException("Ürün, fiyat, servis ve işletme tanımları için yönetici gerekli.");
            if (old.Parties.Any(x => !next.Parties.Any(n => BusinessServer.Equal(x, n)))) throw new UnauthorizedAccessException("Görevli mevcut cari kartını değiştiremez.");
        }
        foreach (var n in next.Entries.Where(x => !old.Entries.Any(e => e.Id == x.Id))) {
            if (n.Cancelled) throw new ArgumentException("Yeni hareket iptal durumunda olamaz.");
            // New entries cannot join an existing group, except supplier return collections.
            if (!String.IsNullOrEmpty(n.Group) && old.Entries.Any(x => x.Group == n.Group) && n.Type != "Tedarikçi iade tahsilatı") throw new ArgumentException("Yeni işlem geçmiş bir işlem grubuna eklenemez.");
            if (!admin) {
                if (!new[] { "Satış", "Tahsilat", "Kart tahsilatı" }.Contains(n.Type)) throw new UnauthorizedAccessException("Bu hareket için yönetici gerekli.");
                // Staff sales must use the catalog price, VAT and tax-included flag with no
                // discount.
                if (n.Type == "Satış") { var item = old.Items.FirstOrDefault(x => x.Id == n.Item); if (item == null || n.Discount != 0 || n.Price != item.Price || n.VatRate != item.VatRate || n.TaxIncluded != item.TaxIncluded) throw new UnauthorizedAccessException("İskonto veya farklı fiyat/vergi için yönetici gerekli."); }
            }
        }
    }

    ApiResponse Restore(ServerUser u, ApiRequest q) {
        if (String.IsNullOrWhiteSpace(q.RequestId) || q.RequestId.Length > 80) throw new ArgumentException("Geri yükleme işlem kimliği gerekli.");
        var t = state.Tenants.Single(x => x.Id == u.Tenant);
        // Recover uses a fixed hash because its content comes from the server's own recovery copy.
        var hash = WireJson.Hash(q.Op == "recover" ? "recover" : "restore|" + WireJson.Encode(q.Data) + "|" + WireJson.Encode(q.DeliveryArchives) + "|" + WireJson.Encode(q.DeliveryNumbers));
        CommitReceipt receipt;
        if (t.Receipts.TryGetValue(q.RequestId, out receipt)) { if (receipt.User != u.Id || receipt.Hash != hash) throw new ArgumentException("İşlem anahtarı farklı içerikle kullanıldı."); return new ApiResponse { Ok = true, Snapshot = Snapshot(u) }; }
        // Recover restores the copy kept by the previous restore, so running it twice toggles
        // between the two states.
        if (q.Op == "recover") { q.Data = t.RecoveryData; q.DeliveryArchives = t.RecoveryDeliveryArchives; }
        if (q.Data == null) throw new ArgumentException("Yedek/kurtarma kopyası eksik.");
        if (q.Revision != t.Revision) return new ApiResponse { Code = "CONFLICT", Error = "Geri yüklemeden önce güncel kayıtları alın." };
        var incoming = WireJson.Clone(q.Data); incoming.Validate();
        // A restore is refused while delivery work is running, because that work would write to
        // replaced archives.
        if (deliveryJobs.Any(x => x.StartsWith(u.Tenant + "|", StringComparison.Ordinal))) throw new ArgumentException("E-belge işi sürüyor; geri yüklemeden önce tamamlanmasını bekleyin.");
        // Number reservations are merged, never replaced, so a restore cannot reuse numbers
        // already issued.
        var incomingNumbers = EDocumentNumberState.Merge(t.DeliveryNumbers, q.DeliveryNumbers ?? new EDocumentNumberState());
        var incomingDelivery = EDeliveryBackup.Restore(t.DeliveryArchives, q.DeliveryArchives ?? new List<EDeliveryState>(), t.Id);
        licenses.CheckModule(t, state.Users.Count(x => x.Tenant == u.Tenant && x.Active), "ticari");
        Atomic(() => { t.RecoveryData = WireJson.Clone(t.Data); t.RecoveryDeliveryArchives = WireJson.Clone(t.DeliveryArchives); t.DeliveryArchives = incomingDelivery; t.DeliveryNumbers = incomingNumbers; t.Data = incoming; t.Revision++; t.Receipts.Add(q.RequestId, new CommitReceipt { User = u.Id, Hash = hash, Revision = t.Revision }); Audit(u.Tenant, u.Id, "Yedek geri yüklendi", "Önceki sürüm: " + (t.Revision - 1), t.Revision); });
        return new ApiResponse { Ok = true, Snapshot = Snapshot(u) };
    }

    // Direct setup/emergency activation.
    public void InstallLicenseLocal(string tenant, SignedLicense license, string actor) {
        lock (gate) {
            licenses.Verify(license, tenant);
            var t = state.Tenants.Single(x => x.Id == tenant);
            Atomic(() => { t.License = WireJson.Clone(license); Audit(tenant, actor, "Lisans güncellendi", "İmzalı yetki belgesi", t.Revision); });
        }
    }

    /// <summary>
    /// After shuttingDown is set, scheduled backups and delivery writes stop.
    /// </summary>
    public void Dispose() { lock (gate) { shuttingDown = true; store.Dispose(); } }

    bool ActiveSession(ServerSession session) {
        var user = state.Users.FirstOrDefault(x => x.Id == session.User);
        return session.Expires > DateTime.UtcNow && user != null && AccountAccess.Allowed(user) && user.Version == session.Version;
    }

    // A version change already invalidates older tokens. Listing also trims
    // expired entries so operators see an accurate, bounded session count.
    ApiResponse ListSessions(ServerUser actor, ApiRequest request) {
        Admin(actor);
        foreach (var expired in sessions.Where(x => !ActiveSession(x.Value)).Select(x => x.Key).ToArray()) sessions.Remove(expired);
        var items = new List<SessionInfo>();
        string current = WireJson.Hash(request.Token);
        foreach (var pair in sessions) {
            // Single is safe because the loop above removed every session whose user is missing.
            var user = state.Users.Single(x => x.Id == pair.Value.User);
            if (user.Tenant != actor.Tenant) continue;
            items.Add(new SessionInfo {
                Id = pair.Value.Id,
                UserId = user.Id,
                Name = user.Name,
                Role = user.Role,
                StartedUtc = pair.Value.StartedUtc,
                ExpiresUtc = user.AccessUntilUtc.HasValue && user.AccessUntilUtc.Value < pair.Value.Expires ? user.AccessUntilUtc.Value : pair.Value.Expires,
                Current = pair.Key == current
            });
        }
        return new ApiResponse { Ok = true, Sessions = items.OrderByDescending(x => x.Current).ThenBy(x => x.Name).ThenBy(x => x.StartedUtc).ToList() };
    }

    ApiResponse RevokeSession(ServerUser actor, ApiRequest request) {
        Admin(actor);
        if (String.IsNullOrEmpty(request.SessionId) || request.SessionId.Length != 32) throw new ArgumentException("Oturumu listeden seçin.");
        var match = sessions.FirstOrDefault(x => x.Value.Id == request.SessionId && ActiveSession(x.Value));
        var target = match.Value == null ? null : state.Users.FirstOrDefault(x => x.Id == match.Value.User && x.Tenant == actor.Tenant);
        if (target == null) throw new ArgumentException("Oturum artık etkin değil veya bu işletmeye ait değil. Listeyi yenileyin.");
        // The caller's own session must be ended with logout, not revoked.
        if (match.Key == WireJson.Hash(request.Token)) throw new ArgumentException("Kendi oturumunuz için Oturumu kapat seçeneğini kullanın.");
        RequireCurrentPassword(actor, request.Password);
        if (!String.IsNullOrEmpty(actor.MfaSecret) && !ConsumeMfa(actor, request.MfaCode)) FactorFailure(actor, "Güncel doğrulama veya tek kullanımlık kurtarma kodu gerekli.");
        Atomic(() => Audit(actor.Tenant, actor.Id, "Oturum yönetici tarafından kapatıldı", target.Name + " / oturum " + request.SessionId, 0));
        sessions.Remove(match.Key);
        return new ApiResponse { Ok = true };
    }

    // Technicians receive only their own service cards and the matching customers.
    BusinessSnapshot Snapshot(ServerUser user) {
        var snapshot = Snapshot(user.Tenant); if (user.Role != "Teknisyen") return snapshot;
        var restricted = new BusinessData { Business = snapshot.Data.Business };
        // Technicians see cards assigned to them by name or by id.
        restricted.Services = snapshot.Data.Services.Where(x => String.Equals(x.Technician, user.Name, StringComparison.OrdinalIgnoreCase) || x.Technician == user.Id).ToList();
        var services = restricted.Services.Select(x => x.Id).ToArray(); var parties = restricted.Services.Select(x => x.Party).Distinct().ToArray();
        restricted.Parties = snapshot.Data.Parties.Where(x => parties.Contains(x.Id)).Select(x => new PartyCard { Id = x.Id, Name = x.Name, Phone = x.Phone, Type = "Müşteri" }).ToList();
        // Quotes and approval or document history are removed; these lists come from a clone made
        // by the snapshot.
        restricted.ServiceCases = snapshot.Data.ServiceCases.Where(x => services.Contains(x.Card)).ToList(); foreach (var item in restricted.ServiceCases) { item.Quotes.Clear(); item.History = item.History.Where(x => !new[] { "Müşteri onayı", "Teklif", "Belgeleme" }.Contains(x.Kind)).ToList(); }
        snapshot.Data = restricted;
        return snapshot;
    }

    ApiResponse UpdateTechnicianService(ServerUser user, ApiRequest q) {
        if (user.Role != "Teknisyen" && user.Role != "Yönetici") throw new UnauthorizedAccessException("Servis işlem yetkisi yok.");
        var tenant = state.Tenants.Single(x => x.Id == user.Tenant);
        if (String.IsNullOrWhiteSpace(q.RequestId) || q.RequestId.Length > 80) throw new ArgumentException("Servis işlem kimliği gerekli.");
        var hash = WireJson.Hash("service-update|" + q.ServiceId + "|" + q.ServiceAction + "|" + q.ServiceState + "|" + q.ServiceNote);
        CommitReceipt receipt;
        if (tenant.Receipts.TryGetValue(q.RequestId, out receipt)) {
            if (receipt.User != user.Id || receipt.Hash != hash) throw new ArgumentException("İşlem anahtarı farklı içerikle kullanıldı.");
            return new ApiResponse { Ok = true, Snapshot = Snapshot(user) };
        }
        var card = tenant.Data.Services.FirstOrDefault(x => x.Id == q.ServiceId);
        if (card == null || (user.Role == "Teknisyen" && card.Technician != user.Id && !String.Equals(card.Technician, user.Name, StringComparison.OrdinalIgnoreCase))) throw new UnauthorizedAccessException("Bu servis size atanmış değil.");
        if (q.Revision != tenant.Revision) return new ApiResponse { Code = "CONFLICT", Error = "Kayıtlar değişti; yenileyip tekrar hazırlayın.", Snapshot = Snapshot(user) };
        // Service updates are part of the service module.
        licenses.CheckModule(tenant, state.Users.Count(x => x.Tenant == user.Tenant && x.Active), "servis");
        var proposed = WireJson.Clone(tenant.Data);
        // The history count is taken before the change, so only new events get server stamps.
        int before = proposed.ServiceCases.Where(x => x.Card == q.ServiceId).Select(x => x.History.Count).DefaultIfEmpty(0).First();
        var serviceCase = proposed.ServiceCaseFor(q.ServiceId);
        if (q.ServiceAction == "Not") proposed.AddServiceEvent(q.ServiceId, "İşlem notu", q.ServiceNote);
        else if (q.ServiceAction == "Durum") proposed.SetServiceState(q.ServiceId, q.ServiceState, q.ServiceNote); else throw new ArgumentException("Desteklenmeyen servis işlemi.");
        BusinessData.CheckNewServiceHistory(tenant.Data, proposed);
        BusinessData.ValidateServiceChanges(tenant.Data, proposed, true);
        // serviceCase belongs to proposed, so these stamps are part of the commit.
        foreach (var ev in serviceCase.History.Skip(before)) { ev.Actor = user.Id; ev.Utc = DateTime.UtcNow; }
        proposed.Validate();
        Atomic(() => { tenant.Data = proposed; tenant.Revision++; tenant.Receipts.Add(q.RequestId, new CommitReceipt { User = user.Id, Hash = hash, Revision = tenant.Revision }); Audit(user.Tenant, user.Id, "Servis işlemi", q.ServiceId + " / " + q.ServiceAction, tenant.Revision); });
        return new ApiResponse { Ok = true, Snapshot = Snapshot(user) };
    }
}
