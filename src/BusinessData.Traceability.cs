using System;
using System.Collections.Generic;
using System.Linq;

public partial class BusinessData
{
    public void CancelLinkedSettlements(IEnumerable<Entry> affected)
    {
        var ids = new HashSet<string>(affected.Select(x => x.Id));
        // Only sale and purchase entries open documents, so only their document keys cancel
        // settlements against documents. Any affected Id cancels settlements made by that payment.
        var keys = new HashSet<string>(affected.Where(x => x.Type == "Satış" || x.Type == "Alış").Select(x => DocumentKey(x)));
        foreach (var s in Settlements.Where(x => ids.Contains(x.Payment) || keys.Contains(x.Document))) s.Cancelled = true;
    }

    public void ValidateSettlements()
    {
        if (Settlements == null) Settlements = new List<Settlement>();
        // Null items or duplicate settlement Ids reject the whole list before any per-item check
        // runs.
        if (Settlements.Any(x => x == null) || Settlements.Select(x => x.Id).Distinct().Count() != Settlements.Count) throw new System.IO.InvalidDataException("Mahsup kimlikleri yineleniyor.");
        foreach (var s in Settlements) ValidateSettlement(s);
        // Only active settlements count toward the totals. Single throws if the payment entry is
        // missing or its Id appears more than once.
        foreach (var g in Settlements.Where(x => !x.Cancelled).GroupBy(x => x.Payment)) if (g.Sum(x => x.Amount) > Entries.Single(x => x.Id == g.Key).Amount) throw new System.IO.InvalidDataException("Ödeme birden fazla belgeye fazla mahsup edilmiş.");
        foreach (var g in Settlements.Where(x => !x.Cancelled).GroupBy(x => x.Document)) if (g.Sum(x => x.Amount) > DocumentEntries(g.Key).Sum(x => x.Amount)) throw new System.IO.InvalidDataException("Belgenin özgün toplamından fazla mahsup var.");
        // An advance offset entry must be fully covered by active settlements. An entry of 100
        // needs settlements that add up to exactly 100.
        foreach (var e in Entries.Where(x => !x.Cancelled && x.Type.EndsWith("avans mahsubu", StringComparison.Ordinal))) if (Settlements.Where(x => !x.Cancelled && x.Payment == e.Id).Sum(x => x.Amount) != e.Amount) throw new System.IO.InvalidDataException("Avans mahsup hareketinin belge bağlantısı eksik.");
    }

    public static void ValidateSettlementChanges(BusinessData old, BusinessData next, bool admin)
    {
        if (next.Settlements == null) throw new System.IO.InvalidDataException("Mahsup listesi eksik.");
        foreach (var s in old.Settlements)
        {
            var after = next.Settlements.FirstOrDefault(x => x.Id == s.Id);
            if (after == null) throw new ArgumentException("Mahsup geçmişi silinemez.");
            var copy = WireJson.Clone(after); copy.Cancelled = s.Cancelled; copy.CancelledBy = s.CancelledBy;
            // Only the cancel flags may differ from the stored settlement; every other field must
            // encode identically. A settlement that was cancelled can never become active again.
            if (WireJson.Encode(copy) != WireJson.Encode(s) || (s.Cancelled && !after.Cancelled)) throw new ArgumentException("Önceki mahsup değiştirilemez veya yeniden etkinleştirilemez.");
            if (after.Cancelled && !s.Cancelled && !admin) throw new UnauthorizedAccessException("Mahsup iptali için yönetici gerekli.");
        }
        var check = WireJson.Clone(next);
        var priorIds = new HashSet<string>(old.Settlements.Select(x => x.Id));
        // The working copy keeps only the earlier settlements. Each new one is then replayed
        // through Allocate, so its amounts are checked against what is still open on the payment
        // and the document.
        check.Settlements = next.Settlements.Where(x => priorIds.Contains(x.Id)).Select(x => WireJson.Clone(x)).ToList();
        foreach (var n in next.Settlements.Where(x => !priorIds.Contains(x.Id)))
        {
            if (n.Cancelled) throw new ArgumentException("Yeni mahsup iptal durumunda olamaz.");
            if (!admin) { var payment = next.Entries.FirstOrDefault(x => x.Id == n.Payment); if (payment == null || !new[] { "Tahsilat", "Kart tahsilatı" }.Contains(payment.Type)) throw new UnauthorizedAccessException("Bu mahsup için yönetici gerekli."); }
            var allocated = check.Allocate(n.Payment, n.Document, n.Amount, n.Date);
            allocated.Id = n.Id;
        }
    }

    public static void CheckClosingCashEdits(BusinessData old, BusinessData next)
    {
        // This applies only to shifts that become closed in this save. Shifts that were already
        // closed, or that are still open, are not checked.
        foreach (var shift in next.CashShifts.Where(x => x.Closed && !old.CashShifts.Any(y => y.Id == x.Id && y.Closed)))
        {
            foreach (var prior in old.Entries)
            {
                var after = next.Entries.FirstOrDefault(x => x.Id == prior.Id);
                // Old and new movements are both checked, so a change of account in the same save
                // is still caught. Cancelling or restoring any entry that touches the shift's cash
                // account blocks the closing.
                if (after != null && after.Cancelled != prior.Cancelled && old.Movements(prior).Concat(next.Movements(after)).Any(x => x.Account == shift.CashAccount)) throw new ArgumentException("Kasa hareketi iptali ile vardiya kapanışını ayrı işlemlerle kaydedin; önce iptali kontrol edip kaydedin, ardından güncel sayımla kapatın.");
            }
            foreach (var prior in old.Journals)
            {
                var after = next.Journals.FirstOrDefault(x => x.Id == prior.Id);
                if (after != null && after.Cancelled != prior.Cancelled && prior.Lines.Concat(after.Lines).Any(x => x.Account == shift.CashAccount)) throw new ArgumentException("Kasa fişi iptali ile vardiya kapanışı ayrı kaydedilmeli; kapanış öncesi kayıtları kontrol edin.");
            }
        }
    }

    public List<StockQualityEvent> QualityEvents { get { return stockQualityEvents; } set { stockQualityEvents = value; } }

    public string TrackingMode(string item) { return Items.First(x => x.Id == item).TrackingMode ?? "Yok"; }

    public void SetTracking(string item, string mode)
    {
        var card = Items.First(x => x.Id == item);
        // The mode is fixed before any stock exists. Service cards and cards with opening stock
        // may only be "Yok", and no card with entries can change.
        if (!TrackingModes.Contains(mode) || (card.ServiceOnly && mode != "Yok") || (card.Opening != 0 && mode != "Yok") || Entries.Any(x => x.Item == item)) throw new ArgumentException("Takip yalnız hareketi/açılış stoğu olmayan stok kartında belirlenir.");
        card.TrackingMode = mode;
    }

    private static bool EmptyTrace(TraceSelection selection) { return selection == null || (string.IsNullOrEmpty(selection.Lot) && (selection.Serials == null || selection.Serials.Count == 0)); }

    /// <summary>
    /// Keys are stored as-is: no surrounding whitespace, no "|" and no control characters, at most
    /// 100 characters.
    /// </summary>
    private static bool TraceKeyValid(string key) { return !string.IsNullOrWhiteSpace(key) && key.Length <= 100 && !key.Contains("|") && !key.Any(char.IsControl) && key == key.Trim(); }

    /// <summary>
    /// The latest event for the item and key decides the state. With no event the item is
    /// unblocked.
    /// </summary>
    public bool QualityBlocked(string item, string key) { var last = QualityEvents.LastOrDefault(x => x.Item == item && x.Key == key); return last != null && last.Blocked; }

    public void SetQuality(string item, string key, bool blocked, string reason)
    {
        if (TrackingMode(item) == "Yok" || !TraceKeyValid(key) || string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 5 || reason.Length > 500 || !TraceStocks().Any(x => x.Item == item && x.Key == key) || QualityBlocked(item, key) == blocked) throw new ArgumentException("Stoktaki seri/lot, değişen kalite durumu ve en az beş karakter açıklama gerekli.");
        QualityEvents.Add(new StockQualityEvent { Id = Guid.NewGuid().ToString("N"), Item = item, Key = key, Blocked = blocked, Reason = reason.Trim(), Utc = DateTime.UtcNow });
    }

    private void CheckTraceShape(string item, decimal qty, TraceSelection t)
    {
        string mode = TrackingMode(item);
        if (mode == "Yok") { if (!EmptyTrace(t)) throw new ArgumentException("Takipsiz üründe seri/lot alanı boş olmalı."); return; }
        if (t == null || qty <= 0) throw new ArgumentException("Takipli ürün için seri/lot seçin.");
        if (mode == "Lot") { if (!TraceKeyValid(t.Lot) || (t.Serials != null && t.Serials.Count > 0)) throw new ArgumentException("Lot numarası gerekli; seri listesi boş olmalı."); }
        else if (!(string.IsNullOrEmpty(t.Lot) && qty == decimal.Truncate(qty) && qty <= 1000 && t.Serials != null && t.Serials.Count == qty && !t.Serials.Any(x => !TraceKeyValid(x)) && t.Serials.Distinct(StringComparer.Ordinal).Count() == t.Serials.Count)) throw new ArgumentException("Her adet için benzersiz bir seri gerekli (satır başına en fazla 1000).");
    }

    public List<TraceStockRow> TraceStocks() { return TraceStocks(Entries); }

    public List<TraceStockRow> TraceStocks(IEnumerable<Entry> entries)
    {
        var lots = new Dictionary<Tuple<string, string, string>, decimal>(); var serials = new Dictionary<string, TraceStockRow>(StringComparer.Ordinal); var returned = new HashSet<Tuple<string, string>>();
        // Entries are replayed in date order so every issue is checked against the stock built up
        // before it. Cancelled entries are skipped, and entries sharing a date keep their input
        // order.
        foreach (var e in entries.Where(x => !x.Cancelled).OrderBy(x => x.Date))
        {
            bool received = e.Type == "Alış" || e.Type == "Satış iadesi" || e.Type == "Üretim" || e.Type == "Üretim girişi", issued = e.Type == "Satış" || e.Type == "Alış iadesi" || e.Type == "Üretim sarfı" || e.Type == "Üretim firesi", transfer = e.Type == "Depo transferi";
            // Entries that do not move stock must carry no tracking data.
            if (!(received || issued || transfer)) { if (!EmptyTrace(e.Tracking) || !EmptyTrace(e.MaterialTracking)) throw new ArgumentException("Mali harekete stok kimliği bağlanamaz."); continue; }
            ProcessTrace(e.Item, e.Qty, e.Tracking, (issued || transfer) ? e.From : null, (received || transfer) ? e.To : null, e, entries, lots, serials, returned);
            if (e.Type == "Üretim") ProcessTrace(e.Material, e.MaterialQty, e.MaterialTracking, e.From, null, e, entries, lots, serials, returned);
            else if (!EmptyTrace(e.MaterialTracking)) throw new ArgumentException("Hammadde kimliği yalnız eski üretim hareketine bağlanır.");
        }
        // Lots at zero are dropped. Serials whose Depot is null have left stock and are not shown.
        var rows = lots.Where(x => x.Value > 0).Select(x => new TraceStockRow { Item = x.Key.Item1, Mode = "Lot", Key = x.Key.Item2, Depot = x.Key.Item3, Qty = x.Value }).Concat(serials.Values.Where(x => x.Depot != null)).ToList();
        foreach (var row in rows) row.Blocked = QualityBlocked(row.Item, row.Key);
        return rows;
    }

    private void ProcessTrace(string item, decimal qty, TraceSelection trace, string from, string to, Entry e, IEnumerable<Entry> all, Dictionary<Tuple<string, string, string>, decimal> lots, Dictionary<string, TraceStockRow> serials, HashSet<Tuple<string, string>> returned)
    {
        CheckTraceShape(item, qty, trace); string mode = TrackingMode(item); if (mode == "Yok") return;
        // A return must name its source entry: a sales return through ReturnOf, a purchase return
        // through Production. Lots must match the source lot. Each serial must appear on the source
        // line, and the (source, serial) pair may be added to returned only once, so a serial
        // cannot be returned twice against the same source.
        if ((e.Type == "Satış iadesi" || e.Type == "Alış iadesi") && e.Item == item) { var of = e.Type == "Alış iadesi" ? e.Production : e.ReturnOf; var source = all.FirstOrDefault(x => x.Id == of); if (source == null || source.Tracking == null || (mode == "Lot" && source.Tracking.Lot != trace.Lot) || (mode == "Seri" && trace.Serials.Any(x => !source.Tracking.Serials.Contains(x) || !returned.Add(Tuple.Create(of, x))))) throw new ArgumentException("İade kimliği özgün kaynak satırına ait ve henüz iade edilmemiş olmalı."); }
        if (mode == "Lot")
        {
            if (from != null) { var k = Tuple.Create(item, trace.Lot, from); decimal q; lots.TryGetValue(k, out q); if (q < qty) throw new ArgumentException("Seçilen lot kaynak depoda yetersiz."); lots[k] = q - qty; }
            if (to != null) { var k = Tuple.Create(item, trace.Lot, to); decimal q; lots.TryGetValue(k, out q); lots[k] = q + qty; }
            return;
        }
        foreach (var serial in trace.Serials)
        {
            TraceStockRow row; bool found = serials.TryGetValue(serial, out row);
            if (found && row.Item != item) throw new ArgumentException("Bu seri daha önce başka stok kartında kullanılmış.");
            // An issue or transfer needs the serial to sit in the source depot. A receipt with no
            // source may reuse a serial only after it has left stock (Depot null), so one serial
            // is never in two places.
            if (from != null && (!found || row.Depot != from)) throw new ArgumentException("Seri numarası kaynak depoda değil."); if (from == null && found && row.Depot != null) throw new ArgumentException("Seri numarası zaten stokta.");
            if (!found) { row = new TraceStockRow { Item = item, Mode = "Seri", Key = serial, Qty = 1 }; serials.Add(serial, row); }
            // Issues set Depot to null. The row is kept so a later receipt of the same serial is
            // still tied to this item.
            row.Depot = to;
        }
    }

    public void CheckQualityFor(Entry e)
    {
        bool movesItem = e.Type == "Satış" || e.Type == "Depo transferi" || e.Type == "Alış iadesi" || e.Type == "Üretim sarfı" || e.Type == "Üretim firesi";
        if (movesItem) CheckQualitySelection(e.Item, e.Tracking);
        if (e.Type == "Üretim") CheckQualitySelection(e.Material, e.MaterialTracking);
    }

    private void CheckQualitySelection(string item, TraceSelection t)
    {
        if (t == null) return;
        if ((!string.IsNullOrEmpty(t.Lot) && QualityBlocked(item, t.Lot)) || (t.Serials != null && t.Serials.Any(x => QualityBlocked(item, x)))) throw new ArgumentException("Seçilen seri/lot kalite nedeniyle bloke. Önce yönetici gerekçeli serbest bırakmalı.");
    }

    public void ValidateTracking()
    {
        if (QualityEvents == null || QualityEvents.Any(x => x == null) || QualityEvents.Select(x => x.Id).Distinct().Count() != QualityEvents.Count) throw new System.IO.InvalidDataException("Kalite geçmişi geçersiz.");
        foreach (var card in Items) { if (!TrackingModes.Contains(card.TrackingMode ?? "Yok") || (TrackingMode(card.Id) != "Yok" && (card.Opening != 0 || card.ServiceOnly))) throw new System.IO.InvalidDataException("Takipli stok açılışsız ve fiziksel ürün olmalı."); }
        foreach (var e in QualityEvents) if (string.IsNullOrWhiteSpace(e.Id) || !Items.Any(x => x.Id == e.Item) || TrackingMode(e.Item) == "Yok" || !TraceKeyValid(e.Key) || e.Reason == null || e.Reason.Trim().Length < 5 || e.Reason.Length > 500 || e.Utc == default(DateTime)) throw new System.IO.InvalidDataException("Kalite olayının kimliği/açıklaması geçersiz.");
        // Replaying TraceStocks here validates the full stock history. Its result is not used;
        // only its exceptions matter.
        TraceStocks(); ValidateProductionTracking();
    }

    public static void ValidateTrackingChanges(BusinessData old, BusinessData next, bool admin)
    {
        // The mode of an existing card may change only for an admin, and only while the card has
        // no opening stock and no entries in the old data.
        foreach (var card in old.Items) { var after = next.Items.FirstOrDefault(x => x.Id == card.Id); if (after != null && (card.TrackingMode ?? "Yok") != (after.TrackingMode ?? "Yok") && !(admin && card.Opening == 0 && !old.Entries.Any(x => x.Item == card.Id))) throw new ArgumentException("Hareketi/açılışı olan kartın takip yöntemi değiştirilemez."); }
        // Quality history is append-only. Every earlier event must encode identically at the same
        // index in the new list.
        if (next.QualityEvents.Count < old.QualityEvents.Count || old.QualityEvents.Where((x, i) => WireJson.Encode(x) != WireJson.Encode(next.QualityEvents[i])).Any()) throw new ArgumentException("Kalite olayları değiştirilemez/silinemez.");
        if (!admin && WireJson.Encode(old.QualityEvents) != WireJson.Encode(next.QualityEvents)) throw new UnauthorizedAccessException("Kalite blokesini yalnız yönetici değiştirir.");
        // A new entry is checked against both the old and the new quality state. A block added or
        // lifted in the same save cannot let a blocked lot or serial move.
        foreach (var e in next.Entries.Where(x => !old.Entries.Any(y => y.Id == x.Id))) { old.CheckQualityFor(e); next.CheckQualityFor(e); }
        // The previous state is read only from events before this one, so each appended event must
        // flip the block state. With no earlier event the item counts as unblocked, so the first
        // event must set a block.
        foreach (var evt in next.QualityEvents.Skip(old.QualityEvents.Count)) { if (!next.TraceStocks().Any(x => x.Item == evt.Item && x.Key == evt.Key)) throw new ArgumentException("Kalite değişikliği için mevcut stok kimliği gerekli."); var last = next.QualityEvents.TakeWhile(x => x != evt).LastOrDefault(x => x.Item == evt.Item && x.Key == evt.Key); if ((last != null && last.Blocked) == evt.Blocked) throw new ArgumentException("Kalite olayında durum değişmeli."); }
    }

    public IEnumerable<AccountMovement> Movements(Entry e) {
        // An entry posts its amount to its debit account and the same amount to its credit
        // account; stock-only entries have no accounts and post nothing.
        if (!string.IsNullOrEmpty(e.Debit)) yield return new AccountMovement { Account = e.Debit, Debit = e.Amount };
        if (!string.IsNullOrEmpty(e.Credit)) yield return new AccountMovement { Account = e.Credit, Credit = e.Amount };
    }
    public decimal DebitTotal(string account) { return AllMovements().Where(x => x.Account.StartsWith(account + " ")).Sum(x => x.Debit); }
    public decimal CreditTotal(string account) { return AllMovements().Where(x => x.Account.StartsWith(account + " ")).Sum(x => x.Credit); }
}
