using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public class OfflineQueueRecord
{
    public OfflineSale Sale;
    public string Error;
    public System.DateTime UpdatedUtc;
    public long ServerRevision;
    public string State = "Bekliyor";
}
public class OfflineQueueFile
{
    public string Scope;
    public int Version = 1;
    public List<OfflineQueueRecord> Records = new List<OfflineQueueRecord>();
}
/// <summary>
/// Keeps locally captured offline sales in one file encrypted for the current Windows user, bound
/// to a scope identity; a file that fails to decrypt or validate is never overwritten.
/// </summary>
public sealed class OfflineQueueStore
{
    /// <summary>
    /// Every stored record must carry one of these states; Read rejects the whole file otherwise,
    /// so a new state must be added here first.
    /// </summary>
    static readonly string[] States = new string[] { "Bekliyor", "Sonuç belirsiz", "İnceleme gerekli", "Eşitlendi", "Vazgeçildi" };
    readonly string path, scope;
    public OfflineQueueStore(string path, string scope)
    {
        if (string.IsNullOrWhiteSpace(scope)) throw new System.ArgumentException("Kuyruk kapsamı gerekli.");
        this.path = Path.GetFullPath(path);
        this.scope = scope;
    }
    public static string Identity(string fingerprint, string tenant, string user)
    {
        // Only the user part is upper-cased, so user names differing only in case map to the same
        // queue, while fingerprint and tenant stay case-sensitive.
        return WireJson.Hash(fingerprint + "|" + tenant + "|" + user.ToUpperInvariant());
    }
    public bool Matches(string fingerprint, string tenant, string user)
    {
        return scope == Identity(fingerprint, tenant, user);
    }
    /// <summary>
    /// Holds an exclusive lock file for the whole read, modify and save, retrying 20 times 50 ms
    /// apart, about one second, before giving up.
    /// </summary>
    T Locked<T>(System.Func<OfflineQueueFile, T> action, bool write)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        FileStream lease = null;
        for (int i = 0; i < 20; i++)
        {
            try { lease = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); break; }
            catch (IOException) { if (i == 19) throw new IOException("Kuyruk başka programda kullanılıyor. Tekrar deneyin."); Thread.Sleep(50); }
        }
        using (lease)
        {
            OfflineQueueFile file = Read();
            T result = action(file);
            if (write) Save(file);
            // The result is cloned so callers never hold objects from the file that was just
            // saved.
            return WireJson.Clone<T>(result);
        }
    }
    OfflineQueueFile Read()
    {
        if (!File.Exists(path)) return new OfflineQueueFile { Scope = scope };
        // Checked before decrypting so an oversized file is refused without being read into
        // memory.
        if (new FileInfo(path).Length > 5000000L) throw new InvalidDataException("Kuyruk boyutu sınırı aşıldı; dosya korunuyor.");
        OfflineQueueFile file;
        try { file = WireJson.Decode<OfflineQueueFile>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))); }
        catch (System.Exception error) { throw new InvalidDataException("Kuyruk açılamadı; üzerine yazılmadı. Dosyayı koruyun: " + path, error); }
        // A file from another scope, version or with duplicate sale ids is refused rather than
        // repaired, so nothing is silently dropped.
        if (file == null || file.Version != 1 || file.Scope != scope || file.Records == null || file.Records.Count > 1000 || file.Records.Any(delegate(OfflineQueueRecord x) { return x == null || x.Sale == null || !States.Contains(x.State); }) || file.Records.Select(delegate(OfflineQueueRecord x) { return x.Sale.Id; }).Distinct().Count() != file.Records.Count) throw new InvalidDataException("Kuyruk yapısı/kullanıcı kapsamı geçersiz; dosya korunuyor.");
        foreach (OfflineQueueRecord r in file.Records) r.Sale.Validate();
        return file;
    }
    void Save(OfflineQueueFile file)
    {
        byte[] raw = Encoding.UTF8.GetBytes(WireJson.Encode(file));
        // Kept below the 5,000,000 byte read limit, leaving room for encryption overhead so a
        // saved file can always be read back.
        if (raw.Length > 4500000) throw new InvalidDataException("Kuyruk dolu. Yeni kayıt eklenmedi.");
        byte[] cipher = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, cipher);
        // Written to a temporary file first and swapped in, keeping the previous copy as .bak, so
        // a failed write never leaves a half-written queue.
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
    }
    public List<OfflineQueueRecord> List() { return Locked(delegate(OfflineQueueFile file) { return file.Records; }, false); }
    public OfflineQueueRecord Enqueue(OfflineSale sale)
    {
        // Works on a copy so later changes to the caller's object cannot alter what is queued.
        sale = WireJson.Clone<OfflineSale>(sale);
        sale.Validate();
        return Locked(delegate(OfflineQueueFile file)
        {
            OfflineQueueRecord existing = file.Records.FirstOrDefault(delegate(OfflineQueueRecord x) { return x.Sale.Id == sale.Id; });
            if (existing != null)
            {
                // Re-enqueueing the same id is idempotent only for identical content; the same id
                // with a different sale is rejected.
                if (WireJson.Encode(existing.Sale) != WireJson.Encode(sale)) throw new System.ArgumentException("Kuyruk kimliği farklı içerikle tekrar kullanılamaz.");
                return existing;
            }
            if (file.Records.Count >= 1000) throw new InvalidDataException("Kuyrukta 1000 kayıt sınırı var; kayıtlar silinmedi.");
            OfflineQueueRecord r = new OfflineQueueRecord { Sale = sale, UpdatedUtc = System.DateTime.UtcNow };
            file.Records.Add(r);
            return r;
        }, true);
    }
    System.IO.FileStream SendLease()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        try { return new FileStream(path + ".send.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) { throw new IOException("Kuyruk eşitlemesi başka pencerede sürüyor; tamamlanınca tekrar deneyin.", error); }
    }
    public OfflineQueueRecord Cancel(string id)
    {
        // Takes the send lock so a cancel cannot race a send of the same record.
        using (SendLease()) return CancelCore(id, null);
    }
    /// <summary>Cancel, naming in the record the user who dropped it.</summary>
    public OfflineQueueRecord Abandon(string id, string actor) { using (SendLease()) return CancelCore(id, actor); }
    OfflineQueueRecord CancelCore(string id, string actor)
    {
        return Locked(delegate(OfflineQueueFile file)
        {
            OfflineQueueRecord r = file.Records.First(delegate(OfflineQueueRecord x) { return x.Sale.Id == id; });
            // A record whose outcome is uncertain may already exist on the server, so only pending
            // or review records can be abandoned.
            if (r.State != "Bekliyor" && r.State != "İnceleme gerekli") throw new System.InvalidOperationException("Belirsiz veya eşitlenmiş kayıt kuyruktan iptal edilemez. Önce aynı kimlikle sonucu doğrulayın.");
            r.State = "Vazgeçildi"; r.Error = "Yerel kuyruktan vazgeçildi" + (string.IsNullOrEmpty(actor) ? "" : " (" + actor + ")") + "; sunucu mali iptali yapılmadı."; r.UpdatedUtc = System.DateTime.UtcNow;
            return r;
        }, true);
    }
    OfflineQueueRecord Update(string id, string state, string error, long revision)
    {
        return Locked(delegate(OfflineQueueFile file)
        {
            OfflineQueueRecord r = file.Records.First(delegate(OfflineQueueRecord x) { return x.Sale.Id == id; });
            // Synced and abandoned are final; late results never overwrite them.
            if (r.State == "Eşitlendi" || r.State == "Vazgeçildi") return r;
            r.State = state; r.Error = error == null ? null : error.Substring(0, System.Math.Min(1000, error.Length)); r.UpdatedUtc = System.DateTime.UtcNow; r.ServerRevision = revision;
            return r;
        }, true);
    }
    public OfflineQueueRecord Send(string id, System.Func<ApiRequest, ApiResponse> call)
    {
        // A second window sending at the same time fails immediately instead of waiting.
        using (SendLease()) return SendCore(id, call);
    }
    OfflineQueueRecord SendCore(string id, System.Func<ApiRequest, ApiResponse> call)
    {
        OfflineQueueRecord r = Locked(delegate(OfflineQueueFile file)
        {
            OfflineQueueRecord x = file.Records.First(delegate(OfflineQueueRecord y) { return y.Sale.Id == id; });
            if (x.State == "Eşitlendi" || x.State == "Vazgeçildi") return x;
            // Marked uncertain and saved before the call, so a crash mid-request leaves it to be
            // retried with the same id rather than resent as new.
            x.State = "Sonuç belirsiz"; x.Error = "Sunucu yanıtı bekleniyor. Aynı kimlikle tekrar denenebilir."; x.UpdatedUtc = System.DateTime.UtcNow;
            return x;
        }, true);
        if (r.State == "Eşitlendi" || r.State == "Vazgeçildi") return r;
        ApiResponse response;
        try { response = call(new ApiRequest { Op = "offline-sale", RequestId = r.Sale.Id, OfflineSale = WireJson.Clone<OfflineSale>(r.Sale) }); }
        catch (System.Exception error) { return Update(id, "Sonuç belirsiz", "Bağlantı/yanıt alınamadı. Yeniden girişten sonra aynı kaydı eşitleyin. " + error.Message, 0L); }
        if (response == null) return Update(id, "Sonuç belirsiz", "Sunucudan yanıt alınamadı; aynı kimlikle tekrar deneyin.", 0L);
        if (response.Ok) return Update(id, "Eşitlendi", null, response.Snapshot == null ? 0L : response.Snapshot.Revision);
        // Server-side failures may have been recorded, so they stay uncertain; other rejections
        // need manual review.
        return Update(id, response.Code == "SERVER" ? "Sonuç belirsiz" : "İnceleme gerekli", response.Error, 0L);
    }
}
public static class OfflineSaleText
{
    /// <summary>The queued basket as text: one line per item with its name from the given data, then the total.</summary>
    public static string LinesText(this OfflineSale sale, BusinessData data)
    {
        var b = new StringBuilder();
        foreach (CartLine line in sale.Lines)
        {
            ItemCard card = data.Items.FirstOrDefault(delegate(ItemCard x) { return x.Id == line.Item; });
            b.AppendLine((card == null ? line.Item : card.Name) + ": " + line.Qty.ToString("0.##") + " x " + line.Price.ToString("N2") + " TL, KDV %" + line.VatRate.ToString("0.##") + (line.TaxIncluded ? " dahil" : " hariç"));
        }
        if (sale.Discount != 0) b.AppendLine("Sepet indirimi: %" + sale.Discount.ToString("0.##"));
        b.AppendLine("Toplam: " + sale.Total.ToString("N2") + " TL · Nakit: " + sale.Cash.ToString("N2") + " TL" + (sale.AllowCredit ? " · Veresiye: " + (sale.Total - sale.Cash).ToString("N2") + " TL" : ""));
        return b.ToString();
    }
}
