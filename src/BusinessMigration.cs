using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

#region Uygulama alanı
public class ItemCard
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Barcode { get; set; }
    public decimal Price { get; set; }
    public decimal Opening { get; set; }
    public string Unit { get; set; }
    public string Category { get; set; }
    public string Brand { get; set; }
    public string Model { get; set; }
    public string Shelf { get; set; }
    public string Notes { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal MinimumStock { get; set; }
    public bool ServiceOnly { get; set; }
    public string TrackingMode { get; set; }
    public string Condition { get; set; }
    public decimal NewPrice { get; set; }
    public decimal UsedPrice { get; set; }
    public decimal RenewedPrice { get; set; }
    public decimal FaultyPrice { get; set; }
    public decimal VatRate { get; set; }
    public bool TaxIncluded { get; set; }
}

public class PartyCard
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Phone { get; set; }
    public string Type { get; set; }
    public string Address { get; set; }
    public string City { get; set; }
    public string District { get; set; }
    public string Email { get; set; }
    public string TaxOffice { get; set; }
    public string TaxNumber { get; set; }
    public string Contact { get; set; }
    public string GroupName { get; set; }
    public string Notes { get; set; }
    public decimal CreditLimit { get; set; }
}

public class ServiceCard
{
    public string Id { get; set; }
    public string Party { get; set; }
    public string Device { get; set; }
    public string Serial { get; set; }
    public string Fault { get; set; }
    public string Status { get; set; }
    public string Note { get; set; }
    public DateTime Date { get; set; }
    public string Brand { get; set; }
    public string Model { get; set; }
    public string Accessories { get; set; }
    public string BodyCondition { get; set; }
    public string Technician { get; set; }
    public string ParentService { get; set; }
}

#endregion

#region Taşınabilir işletme yedeği

public class BusinessMigration
{
    public int FormatVersion;
    public int DataSchemaVersion;
    public string ProducerVersion;
    public string IssuerPublic;
    public string ExportUser;
    public string BusinessHash;
    public string RecoveryRecipient;
    public DateTime CreatedUtc;
    public TenantRecord Tenant;
    public string BackupPassword;
    public List<EDeliveryState> DeliveryArchives = new List<EDeliveryState>();
    public List<EDeliveryState> RecoveryDeliveryArchives = new List<EDeliveryState>();
    public List<ServerUser> Users = new List<ServerUser>();
    public List<AuditRecord> Audit = new List<AuditRecord>();
    public Dictionary<string, string> PortableMfa = new Dictionary<string, string>();
    public Dictionary<string, string> Preferences = new Dictionary<string, string>();
}
public class MigrationSummary
{
    public string Business;
    public string Tenant;
    public string BusinessHash;
    public string ExportUser;
    public int Users;
    public int Items;
    public int Parties;
    public int Entries;
    public bool LoginRequired;
    public Dictionary<string, string> Preferences;
}
public static class MigrationCrypto
{
    /// <summary>
    /// Limit on the UTF-8 byte count of the package JSON, not its character count. It is applied
    /// both before sealing and after opening.
    /// </summary>
    public const int MaximumPlaintextBytes = 8000000;
    public static void CheckSize(string json)
    {
        if (Encoding.UTF8.GetByteCount(json) > MaximumPlaintextBytes) throw new InvalidDataException("Tam taşıma içeriği 8.000.000 bayt sınırını aşıyor. Kısmi yedek üretilmedi.");
    }
    /// <summary>
    /// Encodes, checks the size, seals, then reads the sealed bytes straight back with the same
    /// password. A package that cannot pass Read and Validate therefore never leaves this method.
    /// </summary>
    public static byte[] Write(BusinessMigration value, string password)
    {
        string plain = WireJson.Encode(value);
        CheckSize(plain); byte[] data = ArchiveCrypto.Seal("YTM1", plain, password, 16);
        Read(data, password); return data;
    }
    /// <summary>
    /// Decryption is followed by the size limit and full validation. A wrong password or a
    /// malformed package throws before any data is returned.
    /// </summary>
    public static BusinessMigration Read(byte[] bytes, string password)
    {
        string plain = ArchiveCrypto.Open(bytes, "YTM1", password, 16); CheckSize(plain);
        return Validate(BackupCompatibility.Decode<BusinessMigration>(plain));
    }
    /// <summary>
    /// Rebuilds the hash as an older producer would have computed it. Schema 9 and later use the
    /// plain encoding.
    /// </summary>
    static string EDocumentMigrationHash(BusinessData data, int schema)
    {
        if (schema >= 9) return WireJson.Hash(WireJson.Encode(data));
        // For schema 8, the plain encoding is used whenever any newer e-document field holds a
        // value. Otherwise those fields are removed from a dictionary copy before hashing.
        if (schema == 8)
        {
            bool had = !String.IsNullOrEmpty(data.EDocumentSettings.GivenName) || !String.IsNullOrEmpty(data.EDocumentSettings.FamilyName) ||
                data.EDocuments.Any(d => (d.Ubl != null && d.Ubl.Format != 0) || d.SourceType != "Satış" || !String.IsNullOrEmpty(d.BuyerGivenName) || !String.IsNullOrEmpty(d.BuyerFamilyName));
            if (had) return WireJson.Hash(WireJson.Encode(data));
            var root = WireJson.Decode<Dictionary<string, object>>(WireJson.Encode(data));
            var settings = root["EDocumentSettings"] as Dictionary<string, object>;
            settings.Remove("GivenName"); settings.Remove("FamilyName");
            foreach (object o in (System.Collections.IEnumerable)root["EDocuments"]) { var doc = o as Dictionary<string, object>; doc.Remove("Ubl"); doc.Remove("SourceType"); doc.Remove("BuyerGivenName"); doc.Remove("BuyerFamilyName"); }
            return WireJson.Hash(WireJson.Encode(root));
        }
        // For schema 7, e-document data must be empty or default, because that producer had no
        // such fields. The whole e-document section is then dropped before hashing.
        if (data.EDocuments.Count > 0 || data.EDocumentHistory.Count > 0 || WireJson.Encode(data.EDocumentSettings) != WireJson.Encode(new EDocumentSettings())) throw new InvalidDataException("Eski taşıma sürümü yeni e-belge alanı içeremez.");
        var legacy = WireJson.Decode<Dictionary<string, object>>(WireJson.Encode(data));
        legacy.Remove("EDocumentSettings"); legacy.Remove("EDocuments"); legacy.Remove("EDocumentHistory");
        return WireJson.Hash(WireJson.Encode(legacy));
    }
    public static BusinessMigration Validate(BusinessMigration value)
    {
        // A package needs from 1 to 1000 users, all belonging to this tenant. Ids and names must
        // be unique, with names compared case-insensitively. At least one user must be an active
        // "Yönetici". Schema must be in 7..9.
        if (value == null || value.FormatVersion != 1 || value.DataSchemaVersion < 7 || value.DataSchemaVersion > 9 || String.IsNullOrWhiteSpace(value.ProducerVersion) || value.CreatedUtc == default(DateTime) || value.Tenant == null || value.Tenant.Data == null || value.Tenant.Revision < 0 || String.IsNullOrWhiteSpace(value.Tenant.Id) || value.Users == null || value.Users.Count == 0 || value.Users.Count > 1000 || value.Users.Any(x => x == null || x.Name == null || x.Tenant != value.Tenant.Id) || value.Users.Select(x => x.Id).Distinct().Count() != value.Users.Count || value.Users.Select(x => x.Name.ToUpperInvariant()).Distinct().Count() != value.Users.Count || !value.Users.Any(x => x.Active && x.Role == "Yönetici") || value.Audit == null || value.Audit.Any(x => x == null || x.Tenant != value.Tenant.Id) || value.PortableMfa == null) throw new InvalidDataException("Taşıma paketi sürümü, işletmesi veya kullanıcı yapısı geçersiz.");
        value.Tenant.DeliveryNumbers.Validate();
        EDeliveryBackup.Validate(value.DeliveryArchives, value.Tenant.Id);
        EDeliveryBackup.Validate(value.RecoveryDeliveryArchives, value.Tenant.Id);
        // Fields bound to a Windows account cannot travel to another installation, so their
        // presence rejects the package.
        if (value.Tenant.ProtectedDeliveryArchives != null || value.Tenant.ProtectedRecoveryDeliveryArchives != null) throw new InvalidDataException("Taşıma arşivi Windows hesabına bağlı alan içeremez.");
        value.Tenant.Data.Validate();
        if (value.Tenant.RecoveryData != null) value.Tenant.RecoveryData.Validate();
        // The stored hash is accepted if it matches either the current encoding of the business
        // data or the encoding the declared schema would have produced. Packages from schema 7 and
        // 8 can therefore still match after the data classes gained e-document fields.
        if (value.BusinessHash != WireJson.Hash(WireJson.Encode(value.Tenant.Data)) && value.BusinessHash != EDocumentMigrationHash(value.Tenant.Data, value.DataSchemaVersion)) throw new InvalidDataException("İşletme içeriği karşılaştırması başarısız; kayıt aktarılmadı.");
        foreach (ServerUser u in value.Users)
        {
            AccountAccess.ValidateStored(u);
            // Salt and hash must each decode to exactly 32 bytes. MfaSecret may only be null or
            // the marker "portable"; the real key travels in PortableMfa.
            if (String.IsNullOrWhiteSpace(u.Id) || String.IsNullOrWhiteSpace(u.Name) || u.Name.Length > 60 || !ServerUser.Roles.Contains(u.Role) || u.Version < 0 || u.Failures < 0 || Convert.FromBase64String(u.Salt).Length != 32 || Convert.FromBase64String(u.Hash).Length != 32 || u.RecoveryHashes == null || (u.MfaSecret != null && u.MfaSecret != "portable")) throw new InvalidDataException("Taşınan kullanıcı kaydı geçersiz.");
            string secret; bool has = value.PortableMfa.TryGetValue(u.Id, out secret);
            // A user has a PortableMfa entry exactly when MfaSecret is "portable". The entry must
            // decode to 20 bytes.
            if (has != (u.MfaSecret == "portable") || (has && Convert.FromBase64String(secret).Length != 20)) throw new InvalidDataException("Taşınan ikinci doğrulama anahtarı eksik/geçersiz.");
        }
        // Rejects keys whose id matches no user in the package, so no orphaned second-factor
        // secret can be imported.
        if (value.PortableMfa.Keys.Any(x => !value.Users.Any(u => u.Id == x))) throw new InvalidDataException("İkinci doğrulama anahtarı başka kullanıcıya ait.");
        PreferenceStore.CheckValues(value.Preferences);
        // The automatic backup password must be empty or "portable". If it is "portable",
        // BackupPassword must carry the actual value.
        if ((value.Tenant.AutomaticBackup != null && !String.IsNullOrEmpty(value.Tenant.AutomaticBackup.ProtectedPassword) && value.Tenant.AutomaticBackup.ProtectedPassword != "portable") || (value.Tenant.AutomaticBackup != null && value.Tenant.AutomaticBackup.ProtectedPassword == "portable" && String.IsNullOrEmpty(value.BackupPassword))) throw new InvalidDataException("Otomatik yedek kurtarma anahtarı eksik.");
        if (value.IssuerPublic != null)
        {
            string key = LicensePolicy.NormalizePublicKey(value.IssuerPublic);
            // The issuer key must already be in normalized form, so the stored text is exactly the
            // key used to verify the license.
            if (key != value.IssuerPublic) throw new InvalidDataException("Yayıncı anahtarı standart biçimde değil.");
            if (value.Tenant.License != null) new LicensePolicy(null, key, true).Verify(value.Tenant.License, value.Tenant.Id);
        }
        else if (value.Tenant.License != null) throw new InvalidDataException("Lisansın yayıncı açık anahtarı eksik.");
        // Runs only after every check has passed. It lifts the package to schema 9 and recomputes
        // the hash, so the returned object always carries the current schema and the current-form
        // hash.
        value.DataSchemaVersion = 9; value.BusinessHash = WireJson.Hash(WireJson.Encode(value.Tenant.Data));
        return value;
    }
}

public sealed class CapacityJobBinding
{
    public string Job;
    public string Recipe;
    public string Product;
    public decimal Qty;
}

public sealed class CapacityScenarioDocument
{
    public int Format;
    public string Scope;
    public string Business;
    public DateTime SavedUtc;
    public CapacityRequest Request;
    public List<CapacityJobBinding> Jobs = new List<CapacityJobBinding>();
}

#endregion
