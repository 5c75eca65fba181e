using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Counters are keyed by a 3-character series plus a 4-digit year. Reservations map a document to
/// its 16-character number, which is that prefix plus a 9-digit sequence.
/// </summary>
public sealed class EDocumentNumberState
{
    public Dictionary<string, long> Counters = new Dictionary<string, long>();
    public Dictionary<string, string> Reservations = new Dictionary<string, string>();
    public void Validate()
    {
        if (Counters == null || Reservations == null ||
            Counters.Any(x => !Regex.IsMatch(x.Key, @"^[A-Z0-9]{3}[0-9]{4}$") || x.Value < 0 || x.Value > 999999999) ||
            Reservations.Any(x => string.IsNullOrWhiteSpace(x.Key) || x.Value == null || !Regex.IsMatch(x.Value, @"^[A-Z0-9]{3}[0-9]{13}$")) ||
            Reservations.Values.Distinct().Count() != Reservations.Count)
            throw new InvalidDataException("Belge seri/sıra kayıtları geçersiz.");
        // A reserved sequence may never exceed its prefix's counter. For example,
        // "ABC2024000000005" needs Counters["ABC2024"] to be at least 5. A reservation whose
        // prefix has no counter is rejected.
        foreach (var reserved in Reservations.Values)
        {
            long count;
            var prefix = reserved.Substring(0, 7);
            if (!Counters.TryGetValue(prefix, out count) || count < long.Parse(reserved.Substring(7))) throw new InvalidDataException("Belge sıra sayacı geriye alınamaz.");
        }
    }
    public string Reserve(string document, string series, int year)
    {
        // The year range keeps the year to four digits, so the prefix matches the counter key
        // pattern.
        if (string.IsNullOrWhiteSpace(document) || series == null || !Regex.IsMatch(series, "^[A-Z0-9]{3}$") || year < 2010 || year > 2100) throw new ArgumentException("Belge kimliği, üç karakter seri ve yıl gerekli.");
        Validate();
        var prefix = series + year;
        string existing;
        // Reserving again for the same document returns its existing number, but only if it is for
        // the same series and year.
        if (Reservations.TryGetValue(document, out existing))
        {
            if (!existing.StartsWith(prefix, StringComparison.Ordinal)) throw new ArgumentException("Bu belgenin farklı seri/yıl rezervasyonu zaten var.");
            return existing;
        }
        // A missing counter reads as 0, so the first number ends in 000000001.
        long count; Counters.TryGetValue(prefix, out count);
        if (count >= 999999999) throw new ArgumentException("Seri numarası kapasitesi doldu.");
        // For example, series "ABC", year 2024 and count 41 give "ABC2024000000042".
        var value = prefix + (count + 1).ToString("D9");
        Counters[prefix] = count + 1;
        Reservations.Add(document, value);
        return value;
    }
    /// <summary>
    /// Starts from the backup, and counters take the larger value, so no counter moves backwards. A
    /// document reserved in both with different numbers throws. The final Validate rejects two
    /// documents that end up with the same number.
    /// </summary>
    public static EDocumentNumberState Merge(EDocumentNumberState current, EDocumentNumberState backup)
    {
        current.Validate(); backup.Validate();
        var result = WireJson.Clone(backup);
        foreach (var counter in current.Counters)
        {
            long old; result.Counters.TryGetValue(counter.Key, out old);
            result.Counters[counter.Key] = Math.Max(old, counter.Value);
        }
        foreach (var reservation in current.Reservations)
        {
            string old;
            if (result.Reservations.TryGetValue(reservation.Key, out old) && old != reservation.Value)
                throw new InvalidDataException("Aynı belge için farklı numara rezervasyonu var.");
            result.Reservations[reservation.Key] = reservation.Value;
        }
        result.Validate(); return result;
    }
}

public sealed class EInvoiceDraft
{
    public string TransactionType = "Satış";
    public string Business;
    public string SourceDocument;
    public string Customer;
    public DateTime SourceDate;
    public string[] ReferenceSources = new string[0];
    public decimal Net;
    public decimal Vat;
    public decimal Gross;
    public string Currency = "TRY";
    public List<EInvoiceLine> Lines = new List<EInvoiceLine>();
    public static EInvoiceDraft FromSale(BusinessData data, string document)
    {
        return FromRecorded(data, document, "Satış");
    }
    /// <summary>
    /// Only sales and purchase returns are accepted.
    /// </summary>
    public static EInvoiceDraft FromRecorded(BusinessData data, string document, string transactionType)
    {
        if (!new[] { "Satış", "Alış iadesi" }.Contains(transactionType)) throw new ArgumentException("Desteklenmeyen kaynak işlem.");
        if (data == null || string.IsNullOrWhiteSpace(document)) throw new ArgumentException("Satış belgesi gerekli.");
        // Rows belong to the document either by their Group or, when ungrouped, by their own Id.
        // Ordinal ordering by Id fixes the line order, so the same source always serializes to the
        // same payload, which Enqueue compares by hash.
        var rows = data.Entries.Where(e => !e.Cancelled && e.Type == transactionType && (e.Group == document || (string.IsNullOrEmpty(e.Group) && e.Id == document))).OrderBy(e => e.Id, StringComparer.Ordinal).ToList();
        if (rows.Count == 0 || rows.Select(e => e.Party).Distinct().Count() != 1) throw new ArgumentException("Etkin, tek müşterili satış gerekli.");
        var customer = data.Parties.SingleOrDefault(p => p.Id == rows[0].Party);
        if (customer == null) throw new ArgumentException("Müşteri kaydı eksik.");
        var draft = new EInvoiceDraft
        {
            TransactionType = transactionType,
            ReferenceSources = rows.Where(x => !string.IsNullOrEmpty(x.ReturnOf)).Select(x => { var original = data.Entries.Single(e => e.Id == x.ReturnOf); return string.IsNullOrEmpty(original.Group) ? original.Id : original.Group; }).Distinct().ToArray(),
            Business = data.Business,
            SourceDocument = document,
            Customer = customer.Name,
            SourceDate = rows.Min(e => e.Date)
        };
        foreach (var e in rows)
        {
            var item = data.Items.SingleOrDefault(i => i.Id == e.Item);
            // Amount must equal net plus VAT exactly, for example 100 + 20 = 120. No rounding
            // tolerance is allowed.
            if (item == null || e.Qty <= 0 || e.NetAmount < 0 || e.VatAmount < 0 || e.Amount != e.NetAmount + e.VatAmount) throw new ArgumentException("Satış tutarları veya ürün geçersiz.");
            draft.Lines.Add(new EInvoiceLine { EntryId = e.Id, Item = e.Item, Name = item.Name, Unit = item.Unit, Quantity = e.Qty, UnitPrice = e.Price, Discount = e.Discount, TaxIncluded = e.TaxIncluded, Rate = e.VatRate, Net = e.NetAmount, Vat = e.VatAmount, Gross = e.Amount });
        }
        // Totals are summed from the lines, never recomputed from prices.
        draft.Net = draft.Lines.Sum(x => x.Net);
        draft.Vat = draft.Lines.Sum(x => x.Vat);
        draft.Gross = draft.Lines.Sum(x => x.Gross);
        return draft;
    }
}
public sealed class EInvoiceLine
{
    public string EntryId;
    public string Item;
    public string Name;
    public string Unit;
    public bool TaxIncluded;
    public decimal Quantity;
    public decimal UnitPrice;
    public decimal Discount;
    public decimal Rate;
    public decimal Net;
    public decimal Vat;
    public decimal Gross;
}

public sealed class EInvoiceJob
{
    public string Key;
    public string Payload;
    public string Hash;
    public string State;
    public string RemoteId;
    public DateTime CreatedUtc;
    public DateTime UpdatedUtc;
}
public sealed class EInvoiceReceipt
{
    public string RemoteId;
    public bool Accepted;
}

public sealed class EInvoiceTestQueue
{
    private readonly string path;
    private readonly IEInvoiceTestProvider provider;
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 10000000 };
    public EInvoiceTestQueue(string file, IEInvoiceTestProvider testProvider)
    {
        path = Path.GetFullPath(file); provider = testProvider;
        // Construction is refused unless the provider reports itself as a test provider.
        if (provider == null || !provider.IsTest) throw new InvalidOperationException("Bu geliştirme yalnız test sağlayıcısı içindir.");
    }
    private static string Hash(string text)
    {
        using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", ""); }
    }
    private List<EInvoiceJob> Read()
    {
        if (!File.Exists(path)) return new List<EInvoiceJob>();
        var jobs = json.Deserialize<List<EInvoiceJob>>(File.ReadAllText(path));
        // The whole file is rejected if any job's hash does not match its payload, if a state is
        // outside the five known states, or if a key repeats. A missing file reads as an empty
        // queue.
        if (jobs != null && !jobs.Any(j => j == null || j.Hash != Hash(j.Payload) || !new[] { "Draft", "Sending", "Unknown", "Accepted", "Rejected" }.Contains(j.State)) && jobs.Select(j => j.Key).Distinct().Count() == jobs.Count) return jobs;
        throw new InvalidDataException("Test kuyruk kaydı doğrulanamadı.");
    }
    private void Save(List<EInvoiceJob> jobs)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(jobs));
            // The data is flushed to disk before replacing the file. The previous file is kept as
            // .bak. If the replace fails, the temp file is removed in finally.
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private T Locked<T>(Func<List<EInvoiceJob>, T> action)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The lock file is held with no sharing for the whole read, change and save, so a second
        // caller fails to open it instead of interleaving.
        using (new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) return action(Read());
    }
    public EInvoiceJob Enqueue(BusinessData data, string source, string role)
    {
        Authorize(role);
        // The payload is built outside the lock.
        var payload = json.Serialize(EInvoiceDraft.FromSale(data, source));
        // The key depends only on the business and source, so one sale always maps to one job.
        var key = Hash(data.Business + "\n" + source);
        return Locked(jobs =>
        {
            var existing = jobs.SingleOrDefault(j => j.Key == key);
            if (existing != null)
            {
                // Enqueuing the same sale again returns the job only if its payload hash is
                // unchanged.
                if (existing.Hash != Hash(payload)) throw new InvalidOperationException("Taslak değişmiş; aynı anahtarla farklı belge gönderilemez.");
                return existing;
            }
            var job = new EInvoiceJob { Key = key, Payload = payload, Hash = Hash(payload), State = "Draft", CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow };
            jobs.Add(job); Save(jobs); return job;
        });
    }
    private static void Authorize(string role)
    {
        if (role != "Yönetici" && role != "Muhasebe") throw new UnauthorizedAccessException("Yönetici veya muhasebe yetkisi gerekli.");
    }
    public EInvoiceJob Send(string key, string role)
    {
        Authorize(role);
        return Locked(jobs =>
        {
            var job = jobs.Single(j => j.Key == key);
            if (job.State == "Accepted" || job.State == "Rejected") return job;
            if (job.State != "Draft") throw new InvalidOperationException("Gönderim sonucu belirsiz; tekrar göndermek yerine durum sorgulayın.");
            // "Sending" is saved before Submit. A crash mid-submit therefore leaves a state that
            // blocks resending and is resolved through Reconcile.
            job.State = "Sending"; job.UpdatedUtc = DateTime.UtcNow; Save(jobs);
            try { var receipt = provider.Submit(job.Key, job.Payload); Apply(job, receipt); }
            catch { job.State = "Unknown"; }
            job.UpdatedUtc = DateTime.UtcNow; Save(jobs); return job;
        });
    }
    public EInvoiceJob Reconcile(string key, string role)
    {
        Authorize(role);
        return Locked(jobs =>
        {
            // Only "Sending" and "Unknown" are queried. Single throws for an unknown key.
            var job = jobs.Single(j => j.Key == key); if (job.State != "Sending" && job.State != "Unknown") return job;
            // A null receipt leaves the job unchanged and nothing is saved.
            var receipt = provider.Find(key); if (receipt != null)
            {
                Apply(job, receipt); job.UpdatedUtc = DateTime.UtcNow; Save(jobs);
            }
            return job;
        });
    }
    private static void Apply(EInvoiceJob job, EInvoiceReceipt receipt)
    {
        // A receipt without a remote id is refused before any field is changed.
        if (receipt == null || string.IsNullOrWhiteSpace(receipt.RemoteId)) throw new InvalidDataException("Sağlayıcı sonucu geçersiz.");
        job.RemoteId = receipt.RemoteId; job.State = receipt.Accepted ? "Accepted" : "Rejected";
    }
    public EInvoiceJob[] List(string role) { Authorize(role); return Locked(jobs => jobs.ToArray()); }
}

public sealed class EDocumentSettings { public string GivenName = "", FamilyName = "", LegalName = "", TaxNumber = "", TaxOffice = "", Address = "", City = "", District = "", ProviderName = ""; }
public sealed class EDocumentParty { public string Name, TaxNumber, TaxOffice, Address, City, District; }
public sealed class EDocumentRecord { public string Id, Kind, State = "Taslak", Source, SourceType = "Satış", BuyerGivenName = "", BuyerFamilyName = "", Snapshot, PartySnapshot, SettingsSnapshot, Note = "", ShipmentAddress = "", Vehicle = "", Driver = "", ZeroTaxCode = "", ZeroTaxReason = ""; public UblDraftMetadata Ubl = new UblDraftMetadata(); public DateTime CreatedUtc, ShipmentUtc; }
public sealed class EDocumentEvent { public string Id, Document, Action, Actor; public DateTime Utc; }
