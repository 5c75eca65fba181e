/*
 * Checks the consistency of service (repair) cases and works out document and payment balances for
 * a partial BusinessData. ValidateServiceOperations checks each case against its service card and
 * then calls ValidateServiceInvoiceGroups. It also checks service-linked sale entries and parent
 * links. ValidateServiceChanges and CheckNewServiceHistory compare an old and a next snapshot so
 * that recorded history can only grow. DocumentEntries, DocumentBalance and Unallocated give the
 * open amounts that Allocate checks before it adds a settlement, and ValidateSettlement checks
 * that settlement's links and dates. BusinessDay turns timestamps into local calendar days for
 * these date comparisons and lock checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

public partial class BusinessData
{
    public void ValidateServiceOperations()
    {
        if (ServiceCases == null) ServiceCases = new List<ServiceCase>();
        // The null check comes first and short-circuits, so x.Card is never read on a null case; a
        // repeated card id makes the distinct count smaller than the list count.
        if (ServiceCases.Any(x => x == null) || ServiceCases.Select(x => x.Card).Distinct().Count() != ServiceCases.Count) throw new InvalidDataException("Servis takip kayıtları geçersiz.");
        foreach (var item in ServiceCases)
        {
            // Each case must point at an existing service card; the card holds the current status
            // that the history must end on.
            var card = Services.FirstOrDefault(x => x.Id == item.Card);
            if (card == null || item.History == null || item.History.Count == 0 || item.Quotes == null || item.Photos == null || item.Photos.Count > 8) throw new InvalidDataException("Servis takip yapısı eksik.");
            string prev = null; var ids = new HashSet<string>();
            foreach (var e in item.History)
            {
                // Repeating the same state is allowed without calling ServiceTransition. For
                // example, "Kabul edildi", "Kabul edildi", "İşlemde" checks only the
                // second-to-third step; history ids must also be unique and non-blank.
                if (e == null || !ids.Add(e.Id) || string.IsNullOrWhiteSpace(e.Id) || !ServiceStates.Contains(e.State) || e.Utc == default(DateTime) || (prev != null && prev != e.State && !ServiceTransition(prev, e.State))) throw new InvalidDataException("Servis durum geçmişi tutarsız.");
                prev = e.State;
            }
            // prev cannot be null here, because the history is non-empty and every entry sets it.
            if (prev != card.Status) throw new InvalidDataException("Servis durumu geçmişin sonuyla aynı olmalı.");
            // Only delivered cards need a recipient, a delivery time and a warranty from 0 to 36
            // months.
            if (card.Status == "Teslim edildi" && (string.IsNullOrWhiteSpace(item.DeliveredTo) || item.DeliveredUtc == default(DateTime) || item.WarrantyMonths < 0 || item.WarrantyMonths > 36)) throw new InvalidDataException("Teslim alan/garanti kaydı eksik.");
            for (int i = 0; i < item.Quotes.Count; i++)
            {
                var q = item.Quotes[i];
                // Versions must run 1..n in list order, so the third quote must carry Version 3.
                // An approved quote also needs the customer name, channel, consent note and
                // approval time.
                if (q == null || q.Version != i + 1 || q.Lines == null || q.Lines.Count == 0 || q.Lines.Any(l => l == null || !Items.Any(x => x.Id == l.Item) || l.Qty <= 0 || l.Total <= 0) || (q.Approved && (string.IsNullOrWhiteSpace(q.CustomerName) || string.IsNullOrWhiteSpace(q.Channel) || string.IsNullOrWhiteSpace(q.ConsentNote) || q.ApprovedUtc == default(DateTime)))) throw new InvalidDataException("Servis teklif/onay kaydı geçersiz.");
            }
            foreach (var p in item.Photos)
            {
                // The catch wraps every failure as an InvalidDataException, so a null photo also
                // fails here through the null reference.
                byte[] bytes; try { bytes = Convert.FromBase64String(p.Base64); } catch { throw new InvalidDataException("Fotoğraf kodlaması geçersiz."); }
                // The hash is taken over the Base64 text, not the decoded bytes; Path.GetFileName
                // rejects names that carry any directory part.
                if (bytes.Length > 250000 || p.Name != Path.GetFileName(p.Name) || p.Sha256 != WireJson.Hash(p.Base64)) throw new InvalidDataException("Fotoğraf bütünlüğü geçersiz.");
            }
        }
        // The total quota counts Base64 characters across all cases, not decoded bytes.
        if (ServiceCases.SelectMany(x => x.Photos).Sum(x => x.Base64.Length) > 4000000) throw new InvalidDataException("Fotoğraf kotası aşıldı.");
        // Runs after the per-case loop, so every case already has non-null Photos and Quotes lists
        // when they are grouped and decoded there.
        ValidateServiceInvoiceGroups();
        foreach (var e in Entries.Where(x => !string.IsNullOrEmpty(x.ServiceId) || !string.IsNullOrEmpty(x.ServiceQuoteId)))
        {
            var card = Services.FirstOrDefault(x => x.Id == e.ServiceId);
            // The quote is found through the case keyed by the entry's service id, so a quote id
            // from a different card does not match.
            var q = ServiceCases.FirstOrDefault(x => x.Card == e.ServiceId)?.Quotes.FirstOrDefault(x => x.Id == e.ServiceQuoteId);
            // Each service-linked sale must match one line of its approved quote on every priced
            // field, must name the same party as the card, and must be of type "Satış".
            if (card == null || q == null || !q.Approved || e.Type != "Satış" || e.Party != card.Party || !q.Lines.Any(l => l.Item == e.Item && l.Qty == e.Qty && l.Price == e.Price && l.Discount == e.Discount && l.VatRate == e.VatRate && l.TaxIncluded == e.TaxIncluded && WireJson.TrackEquals(l.Tracking, e.Tracking))) throw new InvalidDataException("Servis belgesinin onaylı teklif bağlantısı geçersiz.");
        }
        // A follow-up card must point at another card that exists; a card cannot be its own
        // parent.
        foreach (var card in Services.Where(x => !string.IsNullOrEmpty(x.ParentService)))
            if (card.ParentService == card.Id || !Services.Any(x => x.Id == card.ParentService)) throw new InvalidDataException("Tekrar gelen servisin kaynak bağlantısı geçersiz.");
    }

    /// <summary>
    /// Non-admins cannot change ServiceCases at all, judged by comparing encodings. The rules that
    /// follow apply to admins too.
    /// </summary>
    public static void ValidateServiceChanges(BusinessData old, BusinessData next, bool admin)
    {
        if (!admin && WireJson.Encode(old.ServiceCases) != WireJson.Encode(next.ServiceCases)) throw new UnauthorizedAccessException("Servis operasyonu için yönetici gerekli.");
        foreach (var oldCase in old.ServiceCases)
        {
            var item = next.ServiceCases.FirstOrDefault(x => x.Card == oldCase.Card);
            // Cases cannot disappear, and their history, quote and photo lists can only grow.
            if (item == null || item.History.Count < oldCase.History.Count || item.Quotes.Count < oldCase.Quotes.Count || item.Photos.Count < oldCase.Photos.Count) throw new ArgumentException("Servis geçmişi silinemez.");
            // Existing entries are compared position by position, so new history can only be
            // appended at the end.
            for (int i = 0; i < oldCase.History.Count; i++) if (WireJson.Encode(oldCase.History[i]) != WireJson.Encode(item.History[i])) throw new ArgumentException("Servis durum geçmişi değiştirilemez.");
            for (int i = 0; i < oldCase.Photos.Count; i++) if (WireJson.Encode(oldCase.Photos[i]) != WireJson.Encode(item.Photos[i])) throw new ArgumentException("Servis fotoğrafı değiştirilemez.");
            for (int i = 0; i < oldCase.Quotes.Count; i++)
            {
                var oldQ = oldCase.Quotes[i];
                var newQ = item.Quotes[i];
                // An approved quote is frozen. An unapproved one may change fields such as its
                // approval, but not its lines.
                if (oldQ.Approved && WireJson.Encode(oldQ) != WireJson.Encode(newQ)) throw new ArgumentException("Onaylı servis teklifi değiştirilemez.");
                if (!oldQ.Approved && WireJson.Encode(oldQ.Lines) != WireJson.Encode(newQ.Lines)) throw new ArgumentException("Teklif satırları için yeni sürüm oluşturun.");
            }
            // First throws if the old snapshot lacks the card.
            var oldCard = old.Services.First(x => x.Id == oldCase.Card);
            var newCard = next.Services.FirstOrDefault(x => x.Id == oldCase.Card);
            if (newCard == null || oldCard.Party != newCard.Party || oldCard.Serial != newCard.Serial || oldCard.ParentService != newCard.ParentService) throw new ArgumentException("İzlenen servisin müşteri/seri/kaynak kimliği değiştirilemez.");
            // Once delivered, both the case and the card are frozen; a repeat visit must be a new
            // card.
            if (oldCard.Status == "Teslim edildi" && (WireJson.Encode(oldCase) != WireJson.Encode(item) || WireJson.Encode(oldCard) != WireJson.Encode(newCard))) throw new ArgumentException("Teslim edilmiş servis için yeni tekrar kabul kaydı açın.");
        }
    }

    void ValidateServiceInvoiceGroups()
    {
        foreach (var service in Entries.Where(x => !string.IsNullOrEmpty(x.ServiceId)).GroupBy(x => x.ServiceId))
        {
            // At most one distinct Group may be active per service; cancelled documents can remain
            // beside it.
            if (service.Where(x => !x.Cancelled).Select(x => x.Group).Distinct().Count() > 1) throw new InvalidDataException("Servis için birden fazla etkin belge oluşturulamaz.");
            foreach (var group in service.GroupBy(x => x.Group))
            {
                var item = ServiceCases.FirstOrDefault(x => x.Card == service.Key);
                // The document group key must equal the id of one of that case's quotes.
                var quote = item?.Quotes.FirstOrDefault(x => x.Id == group.Key);
                // Every entry in the group must carry that quote id, and its lines must be either
                // all cancelled or all active.
                if (quote == null || group.Any(x => x.ServiceQuoteId != quote.Id) || group.Select(x => x.Cancelled).Distinct().Count() != 1) throw new InvalidDataException("Servis belge grubu geçersiz.");
                string[] a = quote.Lines.Select(x => WireJson.Encode(x)).OrderBy(x => x).ToArray();
                // Both sides are encoded and sorted, so line order does not matter but duplicates
                // do; each quote line must appear exactly once.
                string[] b = group.Select(e => WireJson.Encode(new DocumentLine { Tracking = WireJson.Clone(e.Tracking), Item = e.Item, Qty = e.Qty, Price = e.Price, Discount = e.Discount, VatRate = e.VatRate, TaxIncluded = e.TaxIncluded })).OrderBy(x => x).ToArray();
                if (!a.SequenceEqual(b)) throw new InvalidDataException("Servis belgesi onaylı teklifin tamamını ve tek örneğini içermeli.");
            }
        }
        foreach (var item in ServiceCases)
        {
            // Photo ids must be present and unique, and quote ids must be unique within the case.
            if (item.Photos.Any(x => x == null || string.IsNullOrWhiteSpace(x.Id)) || item.Photos.Select(x => x.Id).Distinct().Count() != item.Photos.Count || item.Quotes.Select(x => x.Id).Distinct().Count() != item.Quotes.Count) throw new InvalidDataException("Servis fotoğraf/teklif kimliği yineleniyor.");
            foreach (var p in item.Photos)
            {
                // Any failure, including the size or format check, is rewrapped as "Fotoğraf
                // okunamadı." with the specific cause kept as the inner exception. Images may be
                // at most 1920 pixels on each side and must be JPEG.
                try
                {
                    using (var ms = new MemoryStream(Convert.FromBase64String(p.Base64)))
                    using (var img = Image.FromStream(ms))
                        if (img.Width > 1920 || img.Height > 1920 || img.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid) throw new InvalidDataException("Servis fotoğrafı geçersiz.");
                }
                catch (Exception x) { throw new InvalidDataException("Fotoğraf okunamadı.", x); }
            }
        }
    }
    public static void CheckNewServiceHistory(BusinessData old, BusinessData next)
    {
        foreach (var c in next.ServiceCases)
        {
            var prev = old.ServiceCases.FirstOrDefault(x => x.Card == c.Card);
            // A case with no old history counts as new, even if the old snapshot held an empty
            // case for the card.
            int count = prev == null ? 0 : prev.History.Count;
            // A new case must start from the card's old status, or from "Kabul edildi" when the
            // card itself is new.
            if (count == 0) { var card = old.Services.FirstOrDefault(x => x.Id == c.Card); string initial = card == null ? "Kabul edildi" : card.Status; if (c.History.Count == 0 || c.History[0].State != initial) throw new ArgumentException("Servis geçmişi kabul/kaynak durumundan başlamalı."); }
            // Skipping Math.Max(1, count) entries leaves only appended entries. With an old count
            // of 3, entries from index 3 on are checked; a new case skips its first entry.
            var added = c.History.Skip(Math.Max(1, count)).ToArray();
            // Moving into "İşlemde" needs an approved quote on the case.
            if (added.Any(x => x.State == "İşlemde") && !c.Quotes.Any(q => q.Approved)) throw new ArgumentException("Onarım öncesi müşteri onayı kaydedilmeli.");
        }
        // Only new top-level cards must open as "Kabul edildi"; follow-up cards may start
        // elsewhere.
        foreach (var card in next.Services.Where(x => x.ParentService == null)) { var existing = old.Services.FirstOrDefault(x => x.Id == card.Id); if (existing == null && card.Status != "Kabul edildi") throw new ArgumentException("Yeni servis kabul edildi durumunda açılmalı."); }
    }

    public static DateTime BusinessDay(DateTime date)
    {
        // UTC values are converted to local time; Local and Unspecified values are used as they
        // are. The time part is then dropped.
        return (date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date).Date;
    }
    public List<Entry> DocumentEntries(string key)
    {
        // The document key is the group when one is set, otherwise the entry id. Only sale and
        // purchase lines that are not cancelled count; payments of the same group are not lines.
        var result = Entries.Where(e => !e.Cancelled && (e.Type == "Satış" || e.Type == "Alış") && (string.IsNullOrEmpty(e.Group) ? e.Id : e.Group) == key).ToList();
        // The key must resolve to at least one active line, all with one type and one party.
        if (result.Count == 0 || result.Select(e => e.Type).Distinct().Count() != 1 || result.Select(e => e.Party).Distinct().Count() != 1) throw new ArgumentException("Etkin ve tek cari/tür içeren belge bulunamadı.");
        return result;
    }
    public string DocumentKey(Entry e)
    {
        return string.IsNullOrEmpty(e.Group) ? e.Id : e.Group;
    }

    public decimal Unallocated(string payment)
    {
        Entry e = Entries.FirstOrDefault(x => !x.Cancelled && x.Id == payment);
        if (e == null) throw new ArgumentException("Etkin ödeme bulunamadı.");
        // This is the payment amount minus its non-cancelled settlements.
        return e.Amount - Settlements.Where(s => !s.Cancelled && s.Payment == payment).Sum(s => s.Amount);
    }

    public decimal DocumentBalance(string key)
    {
        var rows = DocumentEntries(key);
        var ids = new HashSet<string>(rows.Select(x => x.Id));
        // Sale returns link through ReturnOf, but purchase returns link through Production.
        var returned = Entries.Where(x => !x.Cancelled && ((x.Type == "Satış iadesi" && ids.Contains(x.ReturnOf ?? "")) || (x.Type == "Alış iadesi" && ids.Contains(x.Production ?? "")))).ToList();
        var returnIds = new HashSet<string>(returned.Select(x => x.Id));
        // Refund payments against those returns are added back unless they were credited from a
        // "Kasa" card.
        decimal unpaidRefund = Entries.Where(x => !x.Cancelled && x.Type == "İade ödemesi" && returnIds.Contains(x.Production ?? "") && !FinanceCards.Any(c => c.Id == x.Credit && c.Kind == "Kasa")).Sum(x => x.Amount);
        return rows.Sum(x => x.Amount) - returned.Sum(x => x.Amount) - Settlements.Where(s => !s.Cancelled && (ids.Contains(s.Payment) || ids.Contains(s.Document) || s.Document == key)).Sum(s => s.Amount) + unpaidRefund;
    }

    void ValidateSettlement(Settlement s)
    {
        // The amount must be positive, at most 1,000,000,000 and have two decimals. The date's
        // business day cannot be after today.
        if (s == null || string.IsNullOrWhiteSpace(s.Id) || s.Amount <= 0 || s.Amount > 1000000000 || s.Amount != Math.Round(s.Amount, 2) || s.Date == default(DateTime) || BusinessDay(s.Date) > DateTime.Today) throw new InvalidDataException("Belge mahsup kaydı geçersiz.");
        Entry pay = Entries.FirstOrDefault(x => x.Id == s.Payment);
        if (pay == null) throw new InvalidDataException("Mahsubun ödeme kaydı bulunamadı.");
        // Cancelled lines are included here, unlike in DocumentEntries, so the document still
        // resolves when checking a settlement on it.
        List<Entry> doc = Entries.Where(x => (x.Type == "Satış" || x.Type == "Alış") && (string.IsNullOrEmpty(x.Group) ? x.Id : x.Group) == s.Document).ToList();
        // The settlement cannot be dated before the payment or before any document line.
        if (doc.Count == 0 || doc.Select(x => x.Type).Distinct().Count() != 1 || doc.Select(x => x.Party).Distinct().Count() != 1 || doc[0].Party != pay.Party || BusinessDay(s.Date) < BusinessDay(pay.Date) || doc.Any(x => BusinessDay(s.Date) < BusinessDay(x.Date))) throw new InvalidDataException("Ödeme, belge, cari veya tarih ilişkisi geçersiz.");
        // Sales accept collections and customer advance offsets; purchases accept payments and
        // supplier advance offsets.
        string[] allowed = doc[0].Type == "Satış" ? new[] { "Tahsilat", "Kart tahsilatı", "Müşteri avans mahsubu" } : new[] { "Ödeme", "Tedarikçi avans mahsubu" };
        if (!allowed.Contains(pay.Type)) throw new InvalidDataException("Ödeme yönü belgeyle eşleşmiyor.");
        if (pay.Type.EndsWith("avans mahsubu", StringComparison.Ordinal) && pay.SettlementDocument != s.Document) throw new InvalidDataException("Avans mahsubu başka belgeye taşınamaz.");
        // A cancelled settlement may point at cancelled items, but an active one may not.
        if (!s.Cancelled && (pay.Cancelled || doc.Any(x => x.Cancelled))) throw new InvalidDataException("İptal edilmiş ödeme/belgede etkin mahsup kalamaz.");
    }

    public Settlement Allocate(string payment, string document, decimal amount, DateTime date)
    {
        DateTime? locked = LockedThrough();
        // The lock check comes before validation, so a locked date is rejected even when the other
        // data is valid.
        if (locked.HasValue && BusinessDay(date) <= locked.Value) throw new ArgumentException("Belge ödeme eşleştirme tarihi kilitli döneme ait; önce gerekçeyle dönemi yeniden açın.");
        Settlement s = new Settlement { Id = Guid.NewGuid().ToString("N"), Payment = payment, Document = document, Amount = amount, Date = date, CreatedUtc = DateTime.UtcNow };
        ValidateSettlement(s);
        // Example: a 500 payment with 300 already allocated leaves 200. With a document balance of
        // 150, the most that can be allocated is 150. A negative balance caps the amount at 0.
        if (amount > Unallocated(payment) || amount > Math.Max(0, DocumentBalance(document))) throw new ArgumentException("Mahsup tutarı ödemenin boşta kalanını veya belgenin açık tutarını aşıyor.");
        Settlements.Add(s);
        return s;
    }

    public void CancelSettlement(string id)
    {
        // First throws when no settlement has this id.
        Settlement s = Settlements.First(x => x.Id == id);
        if (s.Cancelled) throw new ArgumentException("Mahsup zaten iptal.");
        DateTime? locked = LockedThrough();
        if (locked.HasValue && BusinessDay(s.Date) <= locked.Value) throw new ArgumentException("Bu ödeme eşleştirmesi kilitli döneme ait; önce gerekçeyle dönemi yeniden açın.");
        // Settlements made by advance offsets cannot be cancelled here; the advance offset entry
        // itself must be cancelled.
        if (Entries.Any(x => x.Id == s.Payment && x.Type.EndsWith("avans mahsubu", StringComparison.Ordinal))) throw new ArgumentException("Avans mahsup hareketini iptal edin; bağlı belge eşlemesi birlikte geri alınır.");
        s.Cancelled = true;
    }
}
