using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;
using System.Security;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Security.Cryptography;
using System.Drawing;
using System.Collections.Generic;
public static class ArchiveCrypto {
    public const int Maximum = 12000000;
    private static byte[] Derive(string password, byte[] salt, int minimum) {
        if (password == null || password.Length < minimum || password.Length > 128) throw new ArgumentException("Yedek parolası " + minimum + "–128 karakter olmalı.");
        // The 64 derived bytes are split in two: the first 32 are the AES key and the last 32 are
        // the HMAC key, so one password yields two independent keys.
        using (var k = new Rfc2898DeriveBytes(password, salt, 210000, HashAlgorithmName.SHA256)) return k.GetBytes(64);
    }
    public static byte[] Seal(string kind, string json, string password, int minimum) {
        var tag = Encoding.ASCII.GetBytes(kind);
        if (tag.Length != 4) throw new ArgumentException("Arşiv türü geçersiz.");
        var data = new UTF8Encoding(false, true).GetBytes(json);
        // 200 bytes are kept free for the header, the HMAC and padding growth, so the sealed file
        // still fits under Maximum and Open accepts it.
        if (data.Length > Maximum - 200) throw new InvalidDataException("Yedek boyut sınırı aşıldı; dosya oluşturulmadı.");
        var salt = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(salt);
        var keys = Derive(password, salt, minimum);
        try {
            byte[] content;
            using (var aes = Aes.Create()) {
                aes.Key = keys.Take(32).ToArray(); aes.GenerateIV();
                // Layout written here: 4-byte kind tag, 32-byte salt, 16-byte IV, then the
                // ciphertext; Open reads the same offsets.
                using (var enc = aes.CreateEncryptor()) content = tag.Concat(salt).Concat(aes.IV).Concat(enc.TransformFinalBlock(data, 0, data.Length)).ToArray();
            }
            // The HMAC covers the tag, salt and IV as well as the ciphertext, so none of the
            // header can be swapped without detection.
            using (var hm = new HMACSHA256(keys.Skip(32).ToArray())) return content.Concat(hm.ComputeHash(content)).ToArray();
        } finally { Array.Clear(keys, 0, keys.Length); Array.Clear(data, 0, data.Length); }
    }
    public static string Open(byte[] bytes, string kind, string password, int minimum) {
        var tag = Encoding.ASCII.GetBytes(kind);
        // 116 bytes is the smallest valid archive: 52 header bytes, one 16-byte AES block and the
        // 32-byte HMAC.
        if (bytes == null || bytes.Length < 116 || bytes.Length > Maximum || tag.Length != 4 || !bytes.Take(4).SequenceEqual(tag)) throw new InvalidDataException("Yedek biçimi veya boyutu desteklenmiyor.");
        var salt = bytes.Skip(4).Take(32).ToArray();
        var keys = Derive(password, salt, minimum);
        try {
            // The last 32 bytes are the HMAC over everything before them, so tampering or a wrong
            // password is rejected here, before any decryption is attempted.
            byte[] expected; using (var hm = new HMACSHA256(keys.Skip(32).ToArray())) expected = hm.ComputeHash(bytes, 0, bytes.Length - 32);
            // The comparison ORs every byte difference instead of returning at the first mismatch,
            // so the time taken does not depend on where the tags differ.
            int diff = 0; for (int i = 0; i < 32; i++) diff |= expected[i] ^ bytes[bytes.Length - 32 + i]; if (diff != 0) throw new InvalidDataException("Yedek parolası yanlış veya dosya değiştirilmiş.");
            using (var aes = Aes.Create()) {
                aes.Key = keys.Take(32).ToArray(); aes.IV = bytes.Skip(36).Take(16).ToArray();
                // The ciphertext starts at offset 52 (4 tag + 32 salt + 16 IV) and ends 32 bytes
                // before the end, so its length is the total minus 84.
                using (var dec = aes.CreateDecryptor()) { var plain = dec.TransformFinalBlock(bytes, 52, bytes.Length - 84); try { return new UTF8Encoding(false, true).GetString(plain); } finally { Array.Clear(plain, 0, plain.Length); } }
            }
        } finally { Array.Clear(keys, 0, keys.Length); }
    }
    public static void AtomicWrite(string path, byte[] bytes) {
        string full = Path.GetFullPath(path); string tmp = Path.Combine(Path.GetDirectoryName(full), "~" + Guid.NewGuid().ToString("N") + ".tmp");
        // The temporary file is read back before it replaces the target, so a failed write leaves
        // the existing backup untouched; the final read-back confirms the renamed file.
        try { using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough)) { s.Write(bytes, 0, bytes.Length); s.Flush(true); } if (!File.ReadAllBytes(tmp).SequenceEqual(bytes)) throw new IOException("Yedek diske yazma doğrulaması başarısız; mevcut dosya değiştirilmedi."); if (File.Exists(full)) File.Replace(tmp, full, null); else File.Move(tmp, full); if (!File.ReadAllBytes(full).SequenceEqual(bytes)) throw new IOException("Kaydedilen yedek yeniden okunamadı; dosyayı sağlam kabul etmeyin."); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    public static byte[] ReadFile(string path) { if (new FileInfo(path).Length > Maximum) throw new InvalidDataException("Yedek boyut sınırı aşıldı."); return File.ReadAllBytes(path); }
}
public class AutomaticBackupPlan {
    public bool Enabled;
    public string ProtectedPassword, LastFile, LastError;
    public string ExternalRoot, LastMirrorFile, LastMirrorError;
    public int KeepCount;
    public DateTime LastUtc, LastMirrorUtc, LastMirrorAttemptUtc;
}
public class AutomaticBackupInfo {
    public bool Enabled; public string LastFile, LastError;
    public string ExternalRoot, LastMirrorFile, LastMirrorError;
    public int KeepCount;
    public bool SameVolume;
    public DateTime LastUtc, LastMirrorUtc;
}
// Yedek paketi eski sürümlerle geriye uyumludur: çözülmeden önce bilinmeyen
// alan, yapı türü uyuşmazlığı ve çok derin/büyük veri ayrı ayrı reddedilir.
public static class BackupCompatibility {
    public const int DataSchema = 9;
    public const string Producer = "0.42.0";
    public static T Decode<T>(string json) {
        var serializer = new JavaScriptSerializer { MaxJsonLength = ArchiveCrypto.Maximum, RecursionLimit = 100 };
        object parsed = serializer.DeserializeObject(json);
        int budget = 500000;
        // Every field name and shape is checked against the target type before WireJson decodes
        // it, so unknown fields stop the restore instead of being silently dropped.
        Check(typeof(T), parsed, 0, ref budget);
        return WireJson.Decode<T>(json);
    }
    private static void Check(Type type, object value, int depth, ref int budget) {
        // The budget counts every visited node across the whole tree, so wide documents are
        // limited as well as deep ones.
        if (--budget < 0 || depth > 90) throw new InvalidDataException("Yedek yapısı desteklenen sınırı aşıyor.");
        if (value == null) return;
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)) return;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
            var dictionary = value as System.Collections.IDictionary;
            if (dictionary == null) throw new InvalidDataException("Yedekte sözlük yapısı geçersiz.");
            foreach (System.Collections.DictionaryEntry e in dictionary) Check(type.GetGenericArguments()[1], e.Value, depth + 1, ref budget);
            return;
        }
        if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))) {
            var list = value as System.Collections.IEnumerable;
            // Strings and JSON objects are also enumerable, so they are excluded explicitly;
            // otherwise an object or string could pass where an array is expected.
            if (list == null || value is string || value is System.Collections.IDictionary) throw new InvalidDataException("Yedekte liste yapısı geçersiz.");
            Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
            foreach (var item in list) Check(element, item, depth + 1, ref budget);
            return;
        }
        var obj = value as System.Collections.Generic.IDictionary<string, object>;
        if (obj == null) throw new InvalidDataException("Yedekte kayıt yapısı geçersiz: " + type.Name);
        var members = new System.Collections.Generic.Dictionary<string, Type>();
        foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public)) members[f.Name] = f.FieldType;
        foreach (var p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(x => x.GetIndexParameters().Length == 0)) members[p.Name] = p.PropertyType;
        foreach (var pair in obj) {
            Type expected;
            // Rejecting unknown members means a backup made by a newer schema cannot lose data by
            // being opened with this version.
            if (!members.TryGetValue(pair.Key, out expected)) throw new InvalidDataException("Yedekte bu sürümün tanımadığı alan var: " + type.Name + "." + pair.Key + ". Daha yeni uyumlu programla açın; alan atlanmadı.");
            Check(expected, pair.Value, depth + 1, ref budget);
        }
    }
    public static BackupEnvelope Read(string json, bool legacy) {
        var e = Decode<BackupEnvelope>(json);
        if (e == null || string.IsNullOrWhiteSpace(e.Tenant) || e.Tenant.Length > 60 || e.Data == null || e.CreatedUtc == default(DateTime)) throw new InvalidDataException("Yedek başlığı/verisi geçersiz.");
        if (legacy) {
            // Legacy archives may carry version 0, meaning the field was absent; they are accepted
            // only with format 0 or 1 and schema 0 or 7 to DataSchema.
            if ((e.FormatVersion != 0 && e.FormatVersion != 1) || (e.DataSchemaVersion != 0 && (e.DataSchemaVersion < 7 || e.DataSchemaVersion > DataSchema))) throw new InvalidDataException("Eski yedeğin sürüm bilgisi desteklenmiyor.");
            e.FormatVersion = 1;
        } else if (e.FormatVersion != 2 || e.DataSchemaVersion < 7 || e.DataSchemaVersion > DataSchema || string.IsNullOrWhiteSpace(e.ProducerVersion)) throw new InvalidDataException("Yedek daha yeni veya desteklenmeyen veri sürümünde; mevcut kayıt değiştirilmedi.");
        e.Data.Validate();
        EDeliveryBackup.Validate(e.DeliveryArchives, e.Tenant);
        e.DeliveryNumbers.Validate();
        // The version is raised after validation succeeds, so the returned envelope always reports
        // the current schema.
        e.DataSchemaVersion = DataSchema;
        return e;
    }
}
public sealed class BackupStorageSettings {
    public string ExternalRoot; public int KeepCount;
}
// Harici diske doğrulanmış kopya: ağ paylaşımı/junction/reparse hedef kabul
// edilmez; kopya okunup karşılaştırılarak yazılır, rotasyon yalnız bu işletmenin
// doğrulanmış yedeklerini tek tek siler.
public static class BackupStorage {
    private static readonly Regex Name = new Regex(@"^yt-[0-9]{8}-[0-9]{6}-[0-9a-f]{8}\.ytbackup$", RegexOptions.CultureInvariant);
    public static bool OwnFile(string name) { return name != null && Name.IsMatch(name); }
    public static string ValidateRoot(string path, string serverRoot) {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (path.Length > 220 || !(Regex.IsMatch(path, @"^[A-Za-z]:[\\/]") || (Path.DirectorySeparatorChar == '/' && path.StartsWith("/"))) || path.StartsWith(@"\\")) throw new ArgumentException("Ana bilgisayara bağlı yerel/harici diskte tam klasör yolu girin. Ağ paylaşımı bu sürümde desteklenmez.");
        string full = Path.GetFullPath(path.Trim());
        string serverFull = Path.GetFullPath(serverRoot).TrimEnd(Path.DirectorySeparatorChar);
        string fullSlash = full.TrimEnd(Path.DirectorySeparatorChar);
        // The comparison appends a separator to the server root so that a sibling such as "Data2"
        // is not mistaken for a child of "Data".
        if (fullSlash.Equals(serverFull, StringComparison.OrdinalIgnoreCase) || fullSlash.StartsWith(serverFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("İkinci kopya ana veri klasörünün dışında olmalı.");
        // Three or fewer characters after trimming means a bare drive root such as "E:".
        if (fullSlash.Length <= 3) throw new ArgumentException("Disk kökü yerine bir yedek klasörü seçin (ör. E:\\ValvitorYedek).");
        var drive = new DriveInfo(Path.GetPathRoot(fullSlash));
        if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) throw new ArgumentException("Yerel veya harici disk seçin; ağ/sanal disk desteği yok.");
        NoLinks(fullSlash);
        return fullSlash;
    }
    public static void NoLinks(string path) {
        string full = Path.GetFullPath(path);
        // Every ancestor up to the root is checked, because a junction anywhere in the chain could
        // redirect writes elsewhere.
        for (var d = new DirectoryInfo(full); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Yedek yolunda bağlantı/junction klasörü kullanılamaz.");
    }
    /// <summary>
    /// 0 turns rotation off; any other value must be 3 to 365, so at least three copies always
    /// remain.
    /// </summary>
    public static void ValidateCount(int count) { if (count != 0 && (count < 3 || count > 365)) throw new ArgumentException("Saklama adedi 0 (silme yok) veya 3–365 olmalı."); }
    public static void Verify(string file, string tenant, string password, string exactData = null) {
        var e = BackupCrypto.Read(file, password);
        if (e.Tenant != tenant || (exactData != null && WireJson.Encode(e.Data) != exactData)) throw new InvalidDataException("Yedek işletme/içerik doğrulaması başarısız.");
        e.Data.Validate();
    }
    public static string CopyVerified(string source, string destinationRoot, string tenant, string password) {
        NoLinks(destinationRoot); string name = Path.GetFileName(source); if (!OwnFile(name)) throw new ArgumentException("Otomatik yedek adı geçersiz.");
        Verify(source, tenant, password, null);
        string folder = BusinessServer.BackupTenantFolder(destinationRoot, tenant);
        // The check is repeated after creation so that a link planted between the first check and
        // CreateDirectory is still caught.
        NoLinks(folder); Directory.CreateDirectory(folder); NoLinks(folder);
        string final = Path.Combine(folder, name), temp = Path.Combine(folder, ".copy-" + Guid.NewGuid().ToString("N") + ".part");
        bool ok = false;
        try {
            // An existing copy with the same name is never overwritten; it is accepted only if it
            // decrypts for this tenant and matches the source byte for byte.
            if (File.Exists(final)) { Verify(final, tenant, password, null); if (!File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(final))) throw new InvalidDataException("Aynı adlı dış kopyanın içeriği farklı; üzerine yazılmadı."); return final; }
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { ok = true; input.CopyTo(output); output.Flush(true); }
            // The copy must decrypt to exactly the same data as the source, not just be readable,
            // before it gets its final name.
            Verify(temp, tenant, password, WireJson.Encode(BackupCrypto.Read(source, password).Data));
            // ok is cleared after the move, so the file now at the final path is not deleted by
            // the finally block.
            NoLinks(folder); File.Move(temp, final); ok = false; return final;
        } finally { if (ok && File.Exists(temp)) File.Delete(temp); }
    }
    public static int Prune(string folder, string tenant, string password, int keep, string currentFile) {
        ValidateCount(keep); if (keep == 0) return 0;
        NoLinks(folder); if (!Directory.Exists(folder)) return 0;
        string[] files = Directory.GetFiles(folder, "*.ytbackup", SearchOption.TopDirectoryOnly);
        if (files.Length > 2000) throw new IOException("2000 üzerinde dosya var; otomatik silme yapılmadı. Saklama listesini inceleyin.");
        var all = new List<Tuple<string, DateTime>>();
        foreach (string f in files) {
            if (!OwnFile(Path.GetFileName(f)) || (File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0) continue;
            // Files that fail to decrypt, belong to another tenant or fail validation are left out
            // of the list, so rotation never deletes them.
            try { var e = BackupCrypto.Read(f, password); if (e.Tenant != tenant || e.CreatedUtc == default(DateTime)) continue; e.Data.Validate(); all.Add(Tuple.Create(f, e.CreatedUtc)); } catch { }
        }
        // The file name breaks ties between equal timestamps, so the same set is kept on every
        // run.
        var retain = all.OrderByDescending(x => x.Item2).ThenByDescending(x => x.Item1, StringComparer.Ordinal).Take(keep).Select(x => x.Item1).ToList();
        // The current file is always kept even when it falls outside the newest keep entries;
        // retain can then exceed keep by one.
        if (!string.IsNullOrEmpty(currentFile)) retain.Add(Path.Combine(folder, currentFile));
        int deleted = 0;
        foreach (var item in all.Where(x => !retain.Contains(x.Item1, StringComparer.OrdinalIgnoreCase))) {
            // Every path to be deleted must sit directly in the folder, not below it or elsewhere.
            string full = Path.GetFullPath(item.Item1); if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new IOException("Silme yolu yedek klasörü dışında.");
            NoLinks(folder); if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) continue;
            File.Delete(full); deleted++;
        }
        return deleted;
    }
}
public sealed class BarcodeInput : TextBox {
    public event EventHandler ScanCompleted;
    public void Submit() {
        // An empty or blank box never raises ScanCompleted.
        if (!string.IsNullOrWhiteSpace(Text) && ScanCompleted != null)
            ScanCompleted(this, EventArgs.Empty);
    }
    protected override bool IsInputKey(Keys keyData) {
        // Tab is claimed as an input key so that a scanner ending with Tab submits the scan
        // instead of moving focus.
        if ((keyData & Keys.Modifiers) == 0 && (keyData & Keys.KeyCode) == Keys.Tab) return true;
        return base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.Modifiers == 0 && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)) {
            // SuppressKeyPress stops the Enter or Tab character from reaching the text or causing
            // a beep.
            e.Handled = true; e.SuppressKeyPress = true;
            Submit();
            return;
        }
        base.OnKeyDown(e);
    }
}
public sealed class ProductLabelBatchEntry {
    public ProductLabelContent Item;
    public int Copies;
}

public sealed class ProductLabelBatchPlan {
    public const int MaximumProducts = 500;
    public const int MaximumCopies = 10000;
    private static ProductLabelContent Copy(ProductLabelContent p) {
        return new ProductLabelContent { Business = p.Business, Name = p.Name, Barcode = p.Barcode, Price = p.Price, Unit = p.Unit };
    }
    private readonly System.Collections.Generic.List<ProductLabelBatchEntry> entries = new System.Collections.Generic.List<ProductLabelBatchEntry>();
    public int ProductCount {
        get {
            return entries.Count;
        }
    }
    public int TotalCopies { get; private set; }
    public ProductLabelBatchPlan(System.Collections.Generic.IEnumerable<ProductLabelBatchEntry> rows) {
        if (rows == null) throw new ArgumentException("Baskı listesi boş.");
        foreach (var r in rows) {
            if (entries.Count >= MaximumProducts) throw new ArgumentException("Tek baskıda en çok 500 farklı ürün seçilebilir.");
            if (r == null || r.Item == null || string.IsNullOrWhiteSpace(r.Item.Name)) throw new ArgumentException("Baskı listesindeki ürün eksik.");
            if (r.Copies < 1 || r.Copies > 1000) throw new ArgumentException(r.Item.Name + ": etiket adedi 1–1000 arasında tam sayı olmalı.");
            // Each entry is at most 1000, so the running total stays far from int overflow; the
            // check is made before adding, so a rejected row changes nothing.
            if (TotalCopies + r.Copies > MaximumCopies) throw new ArgumentException("Tek baskıda toplam en çok 10.000 etiket basılabilir. Listeyi bölün.");
            // The product is copied, so later edits to the caller's object cannot change what gets
            // printed.
            entries.Add(new ProductLabelBatchEntry { Item = Copy(r.Item), Copies = r.Copies });
            TotalCopies += r.Copies;
        }
        if (entries.Count == 0) throw new ArgumentException("Önce en az bir ürün seçin.");
    }

    public ProductLabelContent PageAt(int page) {
        if (page < 0 || page >= TotalCopies) throw new ArgumentOutOfRangeException("page");
        foreach (var r in entries) {
            // Pages are laid out entry after entry: with copies 3 and 2, pages 0–2 print the first
            // product and pages 3–4 the second.
            if (page < r.Copies) return Copy(r.Item);
            page -= r.Copies;
        }
        throw new InvalidOperationException("Baskı sırası bulunamadı.");
    }
    public void ValidateRenderable(ProductLabelTemplate template, float dpiX = 300, float dpiY = 300) {
        if (template == null) throw new ArgumentException("Etiket şablonu seçin.");
        template.Validate();
        if (dpiX <= 0 || dpiY <= 0 || float.IsInfinity(dpiX) || float.IsInfinity(dpiY) || float.IsNaN(dpiX) || float.IsNaN(dpiY)) throw new ArgumentException("Yazıcı çözünürlüğü geçersiz.");
        // A 1×1 bitmap at the printer's dpi gives a Graphics for drawing every label in advance,
        // so rendering errors surface before printing starts, tagged with the product name and
        // barcode.
        using (var bmp = new Bitmap(1, 1)) {
            bmp.SetResolution(dpiX, dpiY);
            using (var measure = System.Drawing.Graphics.FromImage(bmp)) {
                foreach (var r in entries) {
                    try { ProductLabelRenderer.Draw(measure, template, r.Item); }
                    catch (Exception ex) { throw new ArgumentException(r.Item.Name + " [" + r.Item.Barcode + "]: " + ex.Message, ex); }
                }
            }
        }
    }
}
public sealed class ProductLabelBatchCursor {
    private readonly ProductLabelBatchPlan plan;
    private int index;
    public ProductLabelBatchCursor(ProductLabelBatchPlan plan) {
        if (plan == null) throw new ArgumentNullException("plan");
        this.plan = plan;
    }
    public int Printed { get { return index; } }
    public bool HasMore { get { return index < plan.TotalCopies; } }
    /// <summary>
    /// Current throws once HasMore is false, because PageAt rejects index equal to TotalCopies.
    /// </summary>
    public ProductLabelContent Current { get { return plan.PageAt(index); } }
    public void Reset() { index = 0; }
    public void Advance() {
        if (!HasMore) throw new InvalidOperationException("Baskı sırası bitti.");
        index++;
    }
}
