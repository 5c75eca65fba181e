using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
public static class BackupCrypto
{
    public static void Write(string path, BackupEnvelope value, string password)
    {
        if (value == null || value.Data == null || string.IsNullOrWhiteSpace(value.Tenant) || (value.FormatVersion != 0 && value.FormatVersion != 2) || (value.DataSchemaVersion != 0 && value.DataSchemaVersion != 9)) throw new InvalidDataException("Yedek verisi/sürümü geçersiz.");
        // Works on a clone so stamping versions and CreatedUtc never mutates the caller's
        // envelope.
        var clean = WireJson.Clone(value);
        if (clean.CreatedUtc == default(DateTime)) clean.CreatedUtc = DateTime.UtcNow;
        // Whatever versions the caller passed (0 or the current ones), the written envelope is
        // always stamped with format 2 and schema 9, so Read sees the "YTB2" tag.
        clean.FormatVersion = 2; clean.DataSchemaVersion = 9; clean.ProducerVersion = "0.42.0";
        clean.Data.Validate(); EDeliveryBackup.Validate(clean.DeliveryArchives, clean.Tenant);
        clean.DeliveryNumbers.Validate();
        var json = WireJson.Encode(clean);
        var bytes = ArchiveCrypto.Seal("YTB2", json, password, 12);
        // Round-trips the sealed bytes through the same open and parse path a restore uses, so a
        // payload that cannot be read back is rejected before anything touches the target file.
        var verified = BackupCompatibility.Read(ArchiveCrypto.Open(bytes, "YTB2", password, 12), false);
        // Compares the canonical JSON of data, delivery archives and delivery numbers separately;
        // any difference aborts, and the existing backup at path stays as it was.
        if (WireJson.Encode(verified.Data) != WireJson.Encode(clean.Data) || WireJson.Encode(verified.DeliveryArchives) != WireJson.Encode(clean.DeliveryArchives) || WireJson.Encode(verified.DeliveryNumbers) != WireJson.Encode(clean.DeliveryNumbers)) throw new InvalidDataException("Yedek içeriği doğrulanamadı; dosya yazılmadı.");
        ArchiveCrypto.AtomicWrite(path, bytes);
    }
    public static BackupEnvelope Read(string path, string password)
    {
        var bytes = ArchiveCrypto.ReadFile(path);
        // Accepts only the four-byte tags "YTB1" and "YTB2" (ASCII 89, 84, 66 then 49 or 50);
        // anything shorter or with another tag is refused before decryption.
        if (bytes.Length < 4 || bytes[0] != 89 || bytes[1] != 84 || bytes[2] != 66 || (bytes[3] != 49 && bytes[3] != 50)) throw new InvalidDataException("Yedek daha yeni veya desteklenmeyen biçimde.");
        // Version 1 files are opened with their own tag and handed to the compatibility reader
        // with the legacy flag set.
        bool v1 = bytes[3] == 49;
        return BackupCompatibility.Read(ArchiveCrypto.Open(bytes, v1 ? "YTB1" : "YTB2", password, 12), v1);
    }
}
#region all domain/data models
public static class ServiceDeliveryDocument
{
    private static string Clean(string value)
    {
        // Splitting on null separators breaks on any whitespace, so newlines and runs of spaces
        // collapse to single spaces; remaining control characters become spaces. Null input yields
        // an empty string.
        return string.Join(" ", (value ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => new string(x.Select(c => char.IsControl(c) ? ' ' : c).ToArray())));
    }
    public static string Build(BusinessData data, string id, string role, DateTime generatedUtc)
    {
        // Only these four roles may see the financial figures on the slip; every other role gets
        // an access error.
        if (!new[] { "Yönetici", "İşlem görevlisi", "Salt okunur", "Muhasebe" }.Contains(role)) throw new UnauthorizedAccessException("Teslim belgesindeki mali bilgileri görüntüleme yetkiniz yok.");
        if (data == null || string.IsNullOrWhiteSpace(id)) throw new ArgumentException("İşletme ve servis kaydı gerekli.");
        var card = data.Services.SingleOrDefault(x => x.Id == id);
        var service = data.ServiceCases.SingleOrDefault(x => x.Card == id);
        // A slip is produced only after delivery is fully recorded: status delivered, a delivery
        // time and a recipient name.
        if (card == null || service == null || card.Status != "Teslim edildi" || service.DeliveredUtc == default(DateTime) || string.IsNullOrWhiteSpace(service.DeliveredTo)) throw new ArgumentException("Teslim belgesi yalnız teslimi kaydedilmiş servis için hazırlanır.");
        var party = data.Parties.Single(x => x.Id == card.Party);
        // Only non-cancelled sales entries tied to this service count; grouping them by document
        // key gives one block per sales document.
        var serviceEntries = data.Entries.Where(e => e.ServiceId == id && e.Type == "Satış" && !e.Cancelled).ToList();
        // Ordinal ordering keeps the document order stable regardless of culture.
        var docGroups = serviceEntries.GroupBy(data.DocumentKey).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        if (docGroups.Count == 0) throw new ArgumentException("Teslim için etkin servis satış belgesi bulunamadı. Kayıtları yöneticiyle inceleyin.");
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var text = new StringBuilder();
        Action<string> ln = s => text.AppendLine(s);
        Func<decimal, string> m = n => n.ToString("N2", tr) + " TL";
        ln("SERVİS TESLİM BELGESİ"); ln(Clean(data.Business)); ln("Servis no: " + Clean(card.Id));
        ln("Kabul: " + BusinessData.BusinessDay(card.Date).ToString("dd.MM.yyyy", tr));
        ln("Kayıtlı teslim: " + service.DeliveredUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", tr));
        ln("Belge oluşturma: " + generatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", tr)); ln("");
        ln("MÜŞTERİ VE CİHAZ"); ln("Müşteri: " + Clean(party.Name)); ln("Telefon: " + Clean(party.Phone));
        ln("Cihaz: " + Clean(card.Device) + " / " + Clean(card.Brand) + " / " + Clean(card.Model)); ln("Seri / IMEI: " + Clean(card.Serial));
        ln("Kabul edilen aksesuar: " + Clean(card.Accessories)); ln("Kabuldeki fiziksel durum: " + Clean(card.BodyCondition));
        ln("Bildirilen arıza: " + Clean(card.Fault)); ln("");
        ln("KAYITLI PARÇA / İŞÇİLİK BELGELERİ");
        decimal grand = 0, open = 0;
        foreach (var g in docGroups)
        {
            var first = g.First(); ln("Belge: " + Clean(first.DocumentNo) + " / " + BusinessData.BusinessDay(first.Date).ToString("dd.MM.yyyy", tr));
            foreach (var e in g)
            {
                var i = data.Items.Single(x => x.Id == e.Item);
                ln("  " + Clean(i.Name) + " | " + e.Qty.ToString("0.##", tr) + " " + Clean(i.Unit ?? (i.ServiceOnly ? "Hizmet" : "Adet")) + " | Matrah " + m(e.NetAmount) + " | KDV " + m(e.VatAmount) + " | Toplam " + m(e.Amount));
            }
            // Total is what the document billed; balance is its current open amount from all
            // settlements, so the two can differ. Both are summed across documents.
            var total = g.Sum(x => x.Amount); var balance = data.DocumentBalance(g.Key); grand += total; open += balance;
            ln("  Belge toplamı: " + m(total) + " / Güncel açık (+borç, -alacak): " + m(balance));
        }
        ln("Servis belgeleri toplamı: " + m(grand));
        ln("Bu servis belgelerinin GÜNCEL açığı (+borç, -alacak): " + m(open));
        // The open balance is computed at print time, so a reprint after a payment shows a
        // different figure than at delivery.
        ln("Açık tutar belge oluşturma anına aittir; teslim anındaki ödeme durumu değildir. Bu belge yeni satış/tahsilat veya banka/POS işlemi oluşturmaz.");
        ln(""); ln("TESLİM VE İMZA");
        ln("Kayıtlı teslim alan: " + Clean(service.DeliveredTo)); ln("Kaydedilen garanti süresi: " + service.WarrantyMonths + " ay. Kapsam işletmeyle doğrulanır.");
        ln("Teslim alınan cihaz / aksesuar kontrol açıklaması: ____________________"); ln("________________________________________________________________");
        ln(""); ln("Teslim alan adı / tarih / ıslak imza:"); ln("________________________________________________________________");
        ln(""); ln("Teslim eden adı / tarih / ıslak imza:"); ln("________________________________________________________________");
        ln(""); ln("İmza alanları boştur; program müşteri adına imza veya elektronik imza üretmez. İmzalı nüshayı işletmenin belge düzenine göre saklayın.");
        ln("SysaNix ile hazırlanmıştır. Resmî e-Fatura/e-Arşiv veya ödeme makbuzu değildir. İç notlar, fotoğraflar ve diğer müşterilerin kayıtları bu belgeye eklenmez.");
        return text.ToString();
    }
}

public class ServiceEvent
{
    public string Id;
    public string Kind;
    public string State;
    public string Note;
    public string Actor;
    public DateTime Utc;
}

public class ServiceQuote
{
    public string Id;
    public string CustomerName;
    public string Channel;
    public string ConsentNote;
    public int Version;
    public bool Approved;
    public DateTime ApprovedUtc;
    public List<DocumentLine> Lines = new List<DocumentLine>();
}

public class ServicePhoto
{
    public string Id;
    public string Name;
    public string Base64;
    public string Sha256;
}

public class ServiceCase
{
    public string Card;
    public string DeliveredTo;
    public DateTime DeliveredUtc;
    public int WarrantyMonths;
    /// <summary>
    /// Initialised so callers can add entries without a null check.
    /// </summary>
    public List<ServiceEvent> History = new List<ServiceEvent>();
    public List<ServiceQuote> Quotes = new List<ServiceQuote>();
    public List<ServicePhoto> Photos = new List<ServicePhoto>();
}

public class SessionInfo { public string Id,UserId,Name,Role; public DateTime StartedUtc,ExpiresUtc; public bool Current; }

public class Settlement { public string Id, Payment, Document, CreatedBy, CancelledBy; public DateTime Date,CreatedUtc; public decimal Amount; public bool Cancelled; }
#endregion
