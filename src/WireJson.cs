using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Serializes with object keys sorted ordinally, so equal data gives equal text and hashes.</summary>
public static class WireJson
{
    /// <summary>
    /// Round-tripping through a plain dictionary and sorting keys ordinally makes equal data encode
    /// to the same string whatever the member order.
    /// </summary>
    public static string Encode(object value)
    {
        // Limits of 12,000,000 characters and 100 levels of nesting apply to both Encode and
        // Decode; larger or deeper data throws.
        // Mono's DeserializeObject refuses a bare null, so null is written directly.
        if (value == null) return "null";
        var serializer = new JavaScriptSerializer { MaxJsonLength = 12000000, RecursionLimit = 100 };
        return UnsetDates(serializer.Serialize(Canonical(serializer.DeserializeObject(serializer.Serialize(value)))));
    }
    /// <summary>
    /// Mono's serializer writes any date before the year 100, the unset DateTime among them, as
    /// 1 January 100; the unset date is put back as .NET writes it, so it reads back as unset.
    /// </summary>
    public static string UnsetDates(string json) { return json.Replace("\\/Date(-59011459200000)\\/", "\\/Date(-62135596800000)\\/"); }
    static object Canonical(object value)
    {
        var o = value as Dictionary<string, object>;
        if (o != null) { var sorted = new SortedList(StringComparer.Ordinal); foreach (var p in o) sorted.Add(p.Key, Canonical(p.Value)); return sorted; }
        var a = value as object[];
        // Array order is kept; only object keys are sorted.
        return a == null ? value : a.Select(Canonical).ToArray();
    }
    public static T Decode<T>(string value) { if (value == "null") return default(T); return new JavaScriptSerializer { MaxJsonLength = 12000000, RecursionLimit = 100 }.Deserialize<T>(UnsetDates(value)); }
    /// <summary>
    /// A deep copy through JSON, so [ScriptIgnore] members and anything the serializer skips come
    /// back at their defaults.
    /// </summary>
    public static T Clone<T>(T value) { return Decode<T>(Encode(value)); }
    public static bool TrackEquals(TraceSelection a, TraceSelection b) { return Encode(a) == Encode(b); }
    public static string Random()
    {
        // 32 random bytes from the crypto generator give a 44-character Base64 string.
        var b = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return Convert.ToBase64String(b);
    }
    public static string Hash(string value)
    {
        // The hash is taken over the UTF-8 bytes, so hashes of the same Encode output can be
        // compared.
        using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }
}
public class UserInfo { public string Id, Name, Role; public bool Active; public DateTime? AccessUntilUtc; }
public class BusinessSnapshot { public int PreparationSchema; public string Tenant; public long Revision; public BusinessData Data; }
public class TenantRecord {
    public string Id;
    public long Revision;
    public DateTime? TrialStartsUtc, TrialEndsUtc;
    public BusinessData Data;
    public BusinessData RecoveryData;
    public SignedLicense License;
    public EDocumentNumberState DeliveryNumbers = new EDocumentNumberState();
    public string ProtectedDeliveryArchives;
    public string ProtectedRecoveryDeliveryArchives;
    /// <summary>
    /// Not serialized directly; the protected string fields above are what get stored.
    /// </summary>
    [ScriptIgnore] public List<EDeliveryState> DeliveryArchives = new List<EDeliveryState>();
    [ScriptIgnore] public List<EDeliveryState> RecoveryDeliveryArchives = new List<EDeliveryState>();
    public AutomaticBackupPlan AutomaticBackup;
    public Dictionary<string, CommitReceipt> Receipts = new Dictionary<string, CommitReceipt>();
}
public class CommitReceipt { public string User, Hash; public long Revision; }
public class AuditRecord { public DateTime Utc; public string Tenant, User, Action, Detail; public long Revision; }
public class ServerState {
    public int SchemaVersion = 7;
    public List<TenantRecord> Tenants = new List<TenantRecord>();
    public List<ServerUser> Users = new List<ServerUser>();
    public List<AuditRecord> Audit = new List<AuditRecord>();
}
public partial class ApiRequest {
    public string Op;
    public string Token;
    public string Tenant;
    public string Name;
    public string Password;
    public string RequestId;
    public string UserId;
    public string Role;
    public bool Active;
    public long Revision;
    public BusinessData Data;
    public SignedLicense License;
    public int ProtocolVersion;
    public string ServiceId;
    public string ServiceAction;
    public string ServiceState;
    public string ServiceNote;
    public string MfaCode;
    public string EDSeries;
    public int EDYear;
    public EDocumentNumberState DeliveryNumbers;
    public string EDProvider;
    public string EDSecret;
    public string EDDocument;
    public string EDJob;
    public string EDReason;
    public List<EDeliveryState> DeliveryArchives;
    public CapacityRequest CapacityRequest;
    public PortalCommand Portal;
    public bool SetAccessExpiry;
    public DateTime? AccessUntilUtc;
    public string SessionId;
    public BackupStorageSettings BackupStorage;
    public RecoveryAuthorization RecoveryAuthorization; public string ArchivePassword;
    public string MigrationBlob;
    public Dictionary<string, string> ClientPreferences;
    public string ProductionJobKey;
    public string HistoryKey;
    public OfflineSale OfflineSale;
}
public partial class ApiResponse {
    public bool Ok;
    public string Error;
    public string Code;
    public string Token;
    public string Role;
    public string Name;
    public string Tenant;
    public BusinessSnapshot Snapshot;
    public List<UserInfo> Users;
    public List<AuditRecord> Audit;
    public EDocumentNumberState DeliveryNumbers;
    public EDeliveryServiceInfo DeliveryInfo;
    public List<EDeliveryState> DeliveryArchives;
    public CapacityReport Capacity;
    public PortalResult Portal;
    public List<SessionInfo> Sessions;
    public bool MfaEnabled;
    public string MfaSetupSecret;
    public string[] RecoveryCodes;
    public RecoveryChallenge RecoveryChallenge;
    public LicenseInfo License;
    public string MigrationBlob;
    public MigrationSummary MigrationSummary;
    public MultiLevelMaterialPlan MaterialPlanning;
    public DocumentHistoryResult History;
    public AutomaticBackupInfo BackupInfo;
    public string BackupRecoveryKey;
}
/// <summary>
/// Every session gets a fresh 32-hex-character Id and its start time in UTC.
/// </summary>
class ServerSession { public string Id = Guid.NewGuid().ToString("N"); public string User; public int Version; public DateTime Expires; public DateTime StartedUtc = DateTime.UtcNow; }
