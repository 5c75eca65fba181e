using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public partial class BusinessData
{
    public List<TradePlan> Plans { get { return tradePlans; } set { tradePlans = value; } }
    public TradePlan CreatePlan(string number, string kind, string stage, string party, DateTime date, string note, List<TradePlanLine> lines)
    {
        var p = new TradePlan { Id = Guid.NewGuid().ToString("N"), Number = number, Kind = kind, Stage = stage, Party = party, Date = date, Note = note, CreatedUtc = DateTime.UtcNow, Lines = WireJson.Clone(lines) };
        foreach (var l in p.Lines) { l.Id = Guid.NewGuid().ToString("N"); l.SourceLine = null; }
        ValidatePlan(p); if (Plans.Any(x => x.Kind == kind && x.Stage == stage && x.Number == number)) throw new ArgumentException("Bu türde belge numarası zaten var."); Plans.Add(p); return p;
    }
    TradePlan FindPlan(string id)
    {
        var p = Plans.FirstOrDefault(x => x.Id == id); if (p == null) throw new ArgumentException("Plan belgesi bulunamadı."); return p;
    }
    public void ApprovePlan(string id)
    {
        var p = FindPlan(id); if (p.Approved || p.Cancelled) throw new ArgumentException("Yalnız etkin taslak onaylanabilir.");
        ValidatePlan(p);
        if (p.Stage != "Talep" && p.Lines.Any(x => x.Document(x.Qty).Total <= 0)) throw new ArgumentException("Onay öncesi teklif/sipariş satırlarının tutarı pozitif olmalı."); p.Approved = true; p.ApprovedUtc = DateTime.UtcNow;
    }
    public TradePlan ConvertPlan(string id, string number)
    {
        var p = FindPlan(id); if (!p.Approved || p.Cancelled || p.Stage == "Sipariş") throw new ArgumentException("Dönüşüm için onaylı talep veya teklif seçin.");
        // At most one active follow-up per plan; ValidatePlans enforces the same rule on load.
        if (Plans.Any(x => x.Parent == p.Id && !x.Cancelled)) throw new ArgumentException("Bu belgenin etkin devam belgesi var. Önce onu inceleyin/iptal edin.");
        // Stages only move forward. A request becomes a quote and a quote becomes an order, and an
        // order is rejected above, so it never reaches this point.
        string stage = p.Stage == "Talep" ? "Teklif" : "Sipariş"; var c = CreatePlan(number, p.Kind, stage, p.Party, DateTime.Today, p.Note, p.Lines); c.Parent = p.Id;
        // CreatePlan clones the lines in order and clears SourceLine, so index i of the copy
        // matches index i of the source; the link is set only after the new ids exist.
        for (int i = 0; i < c.Lines.Count; i++) c.Lines[i].SourceLine = p.Lines[i].Id; return c;
    }
    public void CancelPlan(string id)
    {
        var p = FindPlan(id); if (p.Cancelled) throw new ArgumentException("Belge zaten iptal.");
        // Deliveries are matched both by OrderId and by a "PLAN:" reference, and any entry blocks
        // cancellation, even a cancelled one.
        if (Plans.Any(x => x.Parent == p.Id && !x.Cancelled) || Entries.Any(x => x.OrderId == p.Id || x.Reference == "PLAN:" + p.Id)) throw new ArgumentException("Önce bağlı devam belgesini veya teslimatın kayıtlarını iptal edin.");
        p.Cancelled = true;
    }
    public decimal RemainingOrder(string order, string line)
    {
        var p = FindPlan(order); var l = p.Lines.FirstOrDefault(x => x.Id == line); if (l == null || p.Stage != "Sipariş") throw new ArgumentException("Sipariş satırı bulunamadı.");
        // Only non-cancelled deliveries reduce the remainder. For example, 10 ordered minus
        // deliveries of 4 and 3 leaves 3.
        return l.Qty - Entries.Where(x => x.OrderId == order && x.OrderLineId == line && !x.Cancelled).Sum(x => x.Qty);
    }
    public string PlanStatus(TradePlan p)
    {
        if (p.Cancelled) return "İptal"; if (!p.Approved) return "Taslak";
        if (p.Stage == "Sipariş")
        {
            // A line counts as complete only at exactly zero. An over-delivery would give a
            // negative remainder, and ValidatePlans rejects that.
            if (p.Lines.All(l => RemainingOrder(p.Id, l.Id) == 0)) return "Tamamlandı";
            if (p.Lines.Any(l => RemainingOrder(p.Id, l.Id) < l.Qty)) return "Kısmi teslim";
        }
        if (Plans.Any(x => x.Parent == p.Id && !x.Cancelled)) return "Devam belgesi var"; return "Onaylı";
    }
    public List<Entry> FulfillOrder(string id, string document, DateTime date, string depot, Dictionary<string, decimal> quantities, Dictionary<string, TraceSelection> tracking = null)
    {
        // Every key must name a line of this order; unknown line ids are rejected before any
        // quantity is examined.
        var p = FindPlan(id); if (p.Cancelled || !p.Approved || p.Stage != "Sipariş") throw new ArgumentException("Etkin ve onaylı sipariş seçin."); if (BusinessDay(date) < BusinessDay(p.Date)) throw new ArgumentException("Teslimat siparişten önce olamaz."); if (quantities == null || quantities.Count == 0 || quantities.Keys.Any(k => !p.Lines.Any(l => l.Id == k))) throw new ArgumentException("Teslimat satırları geçersiz.");
        // Zero quantities pass this check, so the message's "positive" is not enforced here; only
        // negative values or values with more than two decimals fail.
        var lines = p.Lines.Where(l => quantities.ContainsKey(l.Id)).ToList(); if (lines.Count == 0 || quantities.Values.Any(x => x < 0 || x != Math.Round(x, 2))) throw new ArgumentException("En az bir pozitif, en fazla iki ondalıklı teslim miktarı seçin.");
        foreach (var l in lines) if (quantities[l.Id] > RemainingOrder(id, l.Id)) throw new ArgumentException("Teslim miktarı siparişte kalanı aşıyor.");
        // The note is cut to 1000 characters to stay within the note length limit that
        // ValidatePlan also applies.
        var note = "Sipariş " + p.Number + " / " + p.Note; if (note.Length > 1000) note = note.Substring(0, 1000);
        var r = PostDocument(p.Kind, document, p.Party, date, depot, note, lines.Select(l => { var x = l.Document(quantities[l.Id]); TraceSelection t; if (tracking != null && tracking.TryGetValue(l.Id, out t)) x.Tracking = t; return x; }).ToList());
        // PostDocument's results are assumed to come back in the same order and count as the lines
        // passed, so entry i is tied to lines[i].
        for (int i = 0; i < r.Count; i++) { r[i].OrderId = id; r[i].OrderLineId = lines[i].Id; }
        return r;
    }
    void ValidatePlan(TradePlan p)
    {
        // Plan dates in the future are rejected through BusinessDay, so a plan dated after today
        // fails both on create and on reload.
        if (p == null || string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Number) || p.Number.Length > 50 || new[] { "Satış", "Alış" }.Contains(p.Kind) == false || !new[] { "Talep", "Teklif", "Sipariş" }.Contains(p.Stage) || !Parties.Any(x => x.Id == p.Party) || p.Date == default(DateTime) || BusinessDay(p.Date) > DateTime.Today || (p.Note ?? "").Length > 1000 || p.Lines == null || p.Lines.Count == 0 || p.Lines.Count > 1000 || p.Lines.Any(x => x == null) || p.Lines.Select(x => x.Id).Distinct().Count() != p.Lines.Count) throw new InvalidDataException("Talep/teklif/sipariş başlığı veya satırları geçersiz.");
        foreach (var l in p.Lines)
        {
            if (string.IsNullOrWhiteSpace(l.Id) || !Items.Any(x => x.Id == l.Item) || l.Qty <= 0 || l.Qty > 1000000 || l.Qty != Math.Round(l.Qty, 2) || l.Price < 0 || l.Price > 100000000) throw new InvalidDataException("Plan satırında ürün, miktar veya fiyat geçersiz.");
            // Lines must total at most one billion. Approved quotes and orders also need a
            // positive total, which allows zero-value lines only in requests or drafts.
            decimal total = l.Document(l.Qty).Total; if (total > 1000000000 || (p.Approved && p.Stage != "Talep" && total <= 0)) throw new InvalidDataException("Plan satır tutarı geçersiz veya sınırı aşıyor.");
        }
    }
    public void ValidatePlans()
    {
        if (Plans == null) Plans = new List<TradePlan>(); if (Plans.Any(x => x == null) || Plans.Select(x => x.Id).Distinct().Count() != Plans.Count) throw new InvalidDataException("Plan belge kimlikleri yineleniyor.");
        foreach (var p in Plans)
        {
            ValidatePlan(p);
            // A duplicate number is allowed only when the other copies are cancelled; an active
            // plan must be the sole holder of its kind, stage and number.
            if (!p.Cancelled && Plans.Count(x => !x.Cancelled && x.Kind == p.Kind && x.Stage == p.Stage && x.Number == p.Number) != 1) throw new InvalidDataException("Etkin plan belge numarası yineleniyor.");
            if (p.Parent != null)
            {
                var s = Plans.FirstOrDefault(x => x.Id == p.Parent);
                // The parent must be approved, have the same kind and party, be dated no later
                // than the child, and be exactly one stage behind. A cancelled parent may keep
                // only cancelled children.
                if (s == null || !s.Approved || s.Kind != p.Kind || s.Party != p.Party || BusinessDay(p.Date) < BusinessDay(s.Date) || ((s.Stage != "Talep" || p.Stage != "Teklif") && (s.Stage != "Teklif" || p.Stage != "Sipariş")) || (!p.Cancelled && s.Cancelled)) throw new InvalidDataException("Planın kaynak belge bağlantısı geçersiz.");
                if (p.Lines.Select(x => x.SourceLine).Distinct().Count() != p.Lines.Count) throw new InvalidDataException("Kaynak satır yinelenemez.");
                foreach (var l in p.Lines)
                {
                    var sl = s.Lines.FirstOrDefault(x => x.Id == l.SourceLine);
                    // Quantity may shrink along the chain. Price, discount and VAT terms are fixed
                    // only when the source is a quote.
                    if (sl == null || l.Item != sl.Item || l.Qty > sl.Qty || (s.Stage == "Teklif" && (l.Price != sl.Price || l.Discount != sl.Discount || l.VatRate != sl.VatRate || l.TaxIncluded != sl.TaxIncluded))) throw new InvalidDataException("Kaynak teklifin ürün, fiyat, vergi veya miktar sınırı korunmalı.");
                }
            }
            if (!p.Cancelled && Plans.Count(x => x.Parent == p.Id && !x.Cancelled) > 1) throw new InvalidDataException("Bir plan için birden fazla etkin devam belgesi var.");
            if (p.Cancelled && (Plans.Any(x => x.Parent == p.Id && !x.Cancelled) || Entries.Any(x => x.OrderId == p.Id || x.Reference == "PLAN:" + p.Id))) throw new InvalidDataException("Bağlı etkin kayıt varken plan iptal edilemez.");
        }
        foreach (var e in Entries.Where(x => !string.IsNullOrEmpty(x.OrderId) || !string.IsNullOrEmpty(x.OrderLineId)))
        {
            var p = Plans.FirstOrDefault(x => x.Id == e.OrderId); var l = p == null ? null : p.Lines.FirstOrDefault(x => x.Id == e.OrderLineId);
            // A delivery must copy the order line's item, price, discount and VAT terms exactly,
            // and must not predate the order.
            if (p == null || l == null || string.IsNullOrWhiteSpace(e.DocumentNo) || string.IsNullOrWhiteSpace(e.Group) || p.Stage != "Sipariş" || !p.Approved || (!e.Cancelled && p.Cancelled) || e.Type != p.Kind || e.Party != p.Party || e.Item != l.Item || BusinessDay(e.Date) < BusinessDay(p.Date) || e.Price != l.Price || e.Discount != l.Discount || e.VatRate != l.VatRate || e.TaxIncluded != l.TaxIncluded) throw new InvalidDataException("Teslimatın onaylı sipariş bağlantısı tutarsız.");
        }
        foreach (var p in Plans.Where(x => x.Stage == "Sipariş")) foreach (var l in p.Lines) if (RemainingOrder(p.Id, l.Id) < 0) throw new InvalidDataException("Sipariş miktarından fazla teslimat var.");
    }
    public static void ValidatePlanChanges(BusinessData old, BusinessData next, bool admin)
    {
        // A non-admin must send the plan list byte-for-byte identical in JSON, so any plan create,
        // approve, convert or cancel needs an admin.
        if (next.Plans == null) throw new InvalidDataException("Plan listesi eksik."); if (!admin && WireJson.Encode(old.Plans) != WireJson.Encode(next.Plans)) throw new UnauthorizedAccessException("Plan belgesi oluşturma/onaylama için yönetici gerekli.");
        foreach (var p in old.Plans)
        {
            var n = next.Plans.FirstOrDefault(x => x.Id == p.Id); if (n == null) throw new ArgumentException("Plan geçmişi silinemez.");
            // An approved or cancelled plan may only change its Cancelled flag. The clone copies
            // the old flag so the JSON comparison ignores it, and the extra test forbids clearing
            // a cancellation.
            if (p.Cancelled || p.Approved) { var c = WireJson.Clone(n); c.Cancelled = p.Cancelled; if (WireJson.Encode(c) != WireJson.Encode(p) || (p.Cancelled && !n.Cancelled)) throw new ArgumentException("Onaylı veya iptal edilmiş plan değiştirilemez."); }
        }
    }
    public List<VatCategoryDefault> VatCategoryDefaults { get { return vatDefaults; } set { vatDefaults = value; } }
    public List<VatChangeEvent> VatChanges { get { return vatChangeEvents; } set { vatChangeEvents = value; } }
    /// <summary>
    /// Turkish culture upper-casing maps "i" to "İ", so "kitap" and "KİTAP" share a key while
    /// "KITAP" does not.
    /// </summary>
    public static string VatCategoryKey(string value) { return (value ?? "").Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR")); }
    public decimal? SuggestedVat(string category)
    {
        // A null list is treated as empty, so lookups return null rather than throw before
        // settings are validated.
        var x = (VatCategoryDefaults ?? new List<VatCategoryDefault>()).FirstOrDefault(y => VatCategoryKey(y.Category) == VatCategoryKey(category));
        return x == null ? (decimal?)null : x.Rate;
    }
    public void SetCategoryVat(string category, decimal rate)
    {
        category = (category ?? "").Trim(); if (category.Length == 0 || category.Length > 120 || rate < 0 || rate > 100 || rate != Math.Round(rate, 2)) throw new ArgumentException("Kategori ve 0–100 arasında geçerli KDV oranı girin.");
        if (VatCategoryDefaults == null) VatCategoryDefaults = new List<VatCategoryDefault>();
        var x = VatCategoryDefaults.FirstOrDefault(y => VatCategoryKey(y.Category) == VatCategoryKey(category));
        if (x == null) VatCategoryDefaults.Add(new VatCategoryDefault { Category = category, Rate = rate }); else x.Rate = rate;
    }
    public void ValidateVatSettings()
    {
        if (VatCategoryDefaults == null) VatCategoryDefaults = new List<VatCategoryDefault>();
        if (VatChanges == null) VatChanges = new List<VatChangeEvent>();
        if (VatCategoryDefaults.Any(x => x == null || string.IsNullOrWhiteSpace(x.Category) || x.Category.Length > 120 || x.Category != x.Category.Trim() || x.Rate < 0 || x.Rate > 100 || x.Rate != Math.Round(x.Rate, 2)) || VatCategoryDefaults.Select(x => VatCategoryKey(x.Category)).Distinct().Count() != VatCategoryDefaults.Count) throw new InvalidDataException("Kategori KDV tanımları geçersiz veya yinelenmiş.");
        if (VatChanges.Any(x => x == null || string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Actor) || x.Utc == default(DateTime) || string.IsNullOrWhiteSpace(x.Target) || x.Before == null || x.After == null) || VatChanges.Select(x => x.Id).Distinct().Count() != VatChanges.Count) throw new InvalidDataException("KDV geçmişi geçersiz.");
    }
    public static void ValidateVatChanges(BusinessData old, BusinessData next, string role)
    {
        old.ValidateVatSettings(); next.ValidateVatSettings();
        // The VAT history is compared as JSON for every role, so it can only grow server-side
        // through StampVatChanges after this check.
        if (WireJson.Encode(old.VatChanges) != WireJson.Encode(next.VatChanges)) throw new UnauthorizedAccessException("KDV geçmişi istemciden eklenemez, silinemez veya değiştirilemez.");
        if (role != "Yönetici" && WireJson.Encode(old.VatCategoryDefaults) != WireJson.Encode(next.VatCategoryDefaults)) throw new UnauthorizedAccessException("Kategori KDV ayarları için yönetici gerekli.");
    }
    static string VatItemState(ItemCard item) { return item == null ? "(Yeni ürün)" : "Kategori: " + (item.Category ?? "") + "; KDV %" + item.VatRate.ToString("0.##", CultureInfo.InvariantCulture) + "; " + (item.TaxIncluded ? "Dahil" : "Hariç"); }
    public static void StampVatChanges(BusinessData old, BusinessData next, string actor)
    {
        // Called with next already carrying the client's state, so every item whose category, VAT
        // rate or tax-included flag differs from old gets one event; a new item is logged against
        // "(Yeni ürün)" as its before state.
        next.ValidateVatSettings(); Action<string, string, string, string> add = (t, target, before, after) => next.VatChanges.Add(new VatChangeEvent { Id = Guid.NewGuid().ToString("N"), Utc = DateTime.UtcNow, Actor = actor, Target = target, Before = before, After = after, Kind = t });
        foreach (var item in next.Items)
        {
            var o = old.Items.FirstOrDefault(x => x.Id == item.Id); if (VatItemState(o) != VatItemState(item)) add("Ürün KDV", item.Id + " / " + item.Name, VatItemState(o), VatItemState(item));
        }
        var oldDefaults = old.VatCategoryDefaults ?? new List<VatCategoryDefault>();
        // The union runs over normalised keys, so a category renamed only in case or spacing
        // counts as the same key and is logged only if its rate changed.
        foreach (var key in oldDefaults.Select(x => VatCategoryKey(x.Category)).Union(next.VatCategoryDefaults.Select(x => VatCategoryKey(x.Category))))
        {
            var o = oldDefaults.FirstOrDefault(x => VatCategoryKey(x.Category) == key); var n = next.VatCategoryDefaults.FirstOrDefault(x => VatCategoryKey(x.Category) == key);
            // Rates are written with the invariant culture, so "18" and "18.00" compare as
            // different strings only if the stored decimals differ in scale.
            string before = o == null ? "(Tanımsız)" : o.Rate.ToString(CultureInfo.InvariantCulture), after = n == null ? "(Kaldırıldı)" : n.Rate.ToString(CultureInfo.InvariantCulture);
            // When a default is removed, n is null and the old category name is used as the
            // target; o and n are never both null because the key came from one of the two lists.
            if (before != after) add("Kategori varsayılanı", n == null ? o.Category : n.Category, before, after);
        }
    }
}
