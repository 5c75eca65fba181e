using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// One tenant's queue for one provider and environment; Schema 1 is the only version accepted.
/// </summary>
public sealed class EDeliveryState { public int Schema = 1; public string Tenant, Provider; public bool Sandbox; public List<EDeliveryRecord> Records = new List<EDeliveryRecord>(); }
/// <summary>
/// A new record starts as Queued with no cancellation; Id and PayloadHash are EDeliveryStore.Digest
/// values, the original file is kept as Base64 with its own hash.
/// </summary>
public sealed class EDeliveryRecord { public string Id, ProviderId, Document, Kind, Payload, PayloadHash, State = "Queued", RemoteId, CancelState = "None", CancelKey, CancelReason, OriginalBase64, OriginalHash; public List<EDeliveryEvent> Events = new List<EDeliveryEvent>(); }
public sealed class EDeliveryEvent { public string Action; public DateTime Utc; }
public sealed class EDeliveryResult { public string RemoteId, State; }

/// <summary>
/// The credential vault and queue file of one tenant, provider and sandbox flag. Every entry in the
/// file is protected with DPAPI for the current Windows user, with entropy bound to those three and
/// the entry name. With the reader/writer pair the queue lives with the caller (the server keeps it
/// in its own sealed state) and only the credential stays in the file.
/// </summary>
public sealed class EDeliveryStore
{
    public readonly string TenantId, ProviderId; public readonly bool Sandbox;
    readonly string path; readonly Func<string> queueReader; readonly Action<string> queueWriter;
    static readonly ConcurrentDictionary<string, object> gates = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    public EDeliveryStore(string folder, string tenant, string provider, bool sandbox) : this(folder, tenant, provider, sandbox, null, null) { }
    public EDeliveryStore(string folder, string tenant, string provider, bool sandbox, Func<string> readQueue, Action<string> writeQueue)
    {
        TenantId = tenant; ProviderId = provider; Sandbox = sandbox; queueReader = readQueue; queueWriter = writeQueue;
        // The file name is a digest, so tenant and provider names never appear on disk.
        path = Path.Combine(Path.GetFullPath(folder), "edelivery-" + Digest(tenant + "\n" + provider + "\n" + sandbox).ToLowerInvariant() + ".json");
    }
    /// <summary>SHA-256 of the UTF-8 text as upper-case hex.</summary>
    public static string Digest(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", ""); }
    byte[] Entropy(string name) { return Encoding.UTF8.GetBytes("Valvitor.EDelivery.Store.v1|" + TenantId + "|" + ProviderId + "|" + Sandbox + "|" + name); }
    Dictionary<string, string> Load() { return File.Exists(path) ? WireJson.Decode<Dictionary<string, string>>(File.ReadAllText(path, Encoding.UTF8)) ?? new Dictionary<string, string>() : new Dictionary<string, string>(); }
    public bool HasCredential { get { string value; return Load().TryGetValue("credential", out value) && !String.IsNullOrEmpty(value); } }
    public void SetCredential(string secret) { if (String.IsNullOrEmpty(secret)) throw new ArgumentException("Sağlayıcı erişim bilgisi boş olamaz."); Lock(() => { Write("credential", secret); return 0; }); }
    /// <summary>Returns null for a missing entry.</summary>
    public string Read(string name)
    {
        if (name == "queue" && queueReader != null) return queueReader();
        string value; if (!Load().TryGetValue(name, out value) || value == null) return null;
        var plain = ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy(name), DataProtectionScope.CurrentUser);
        try { return Encoding.UTF8.GetString(plain); } finally { Array.Clear(plain, 0, plain.Length); }
    }
    /// <summary>Rewrites the whole file atomically; call inside Lock.</summary>
    public void Write(string name, string text)
    {
        if (name == "queue" && queueWriter != null) { queueWriter(text); return; }
        var entries = Load(); var plain = Encoding.UTF8.GetBytes(text);
        try { entries[name] = Convert.ToBase64String(ProtectedData.Protect(plain, Entropy(name), DataProtectionScope.CurrentUser)); } finally { Array.Clear(plain, 0, plain.Length); }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        ArchiveCrypto.AtomicWrite(path, Encoding.UTF8.GetBytes(WireJson.Encode(entries)));
    }
    /// <summary>
    /// Serialises read-modify-write on this vault: a gate shared by every instance for the same file
    /// in this process, then an exclusive lock file against other processes. Re-entry on the same
    /// thread runs the action directly. Waits about one second, then refuses rather than blocking.
    /// </summary>
    public T Lock<T>(Func<T> action)
    {
        var gate = gates.GetOrAdd(path, _ => new object());
        if (Monitor.IsEntered(gate)) return action();
        if (!Monitor.TryEnter(gate, 1000)) throw new InvalidOperationException("E-belge deposu başka bir işlemde kullanılıyor. Biraz sonra tekrar deneyin.");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            FileStream lease = null;
            for (int i = 0; lease == null; i++)
            {
                try { lease = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { if (i == 19) throw new InvalidOperationException("E-belge deposu başka programda kullanılıyor. Biraz sonra tekrar deneyin."); Thread.Sleep(50); }
            }
            using (lease) return action();
        }
        finally { Monitor.Exit(gate); }
    }
}
