/*
 * Checks subcontracting orders and the stock entries, production jobs and journal vouchers linked
 * to them, then compares an old and a next snapshot so that order and period-lock history can only
 * be appended to or, for orders, cancelled. It also turns entries into signed party movements and
 * builds a dated ledger with opening, running and closing balances. Period locks are an event list
 * of closes and reopens. LockedThrough replays that list as a stack, and locking, reopening and
 * both period validations depend on that replay, so the order of events matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

public partial class BusinessData
{
    /// <summary>
    /// Runs five passes in turn: order headers, linked entries, entry groups, production jobs with
    /// their fee vouchers, and any voucher with outside fields. The first broken rule throws
    /// InvalidDataException.
    /// </summary>
    public void ValidateOutside()
    {
        // The null checks come first because the Select and Any calls would throw on a null list
        // or item. Each Id and each WorkDepot must be unique. Example: orders A and B that share
        // work depot W give 1 distinct depot for 2 orders and throw.
        if (OutsideOrders == null || OutsideOrders.Any(x => x == null) ||
            OutsideOrders.Select(x => x.Id).Distinct().Count() != OutsideOrders.Count ||
            OutsideOrders.Select(x => x.WorkDepot).Distinct().Count() != OutsideOrders.Count)
            throw new InvalidDataException("Fason kimlik/depo kayıtları geçersiz.");
        foreach (var o in OutsideOrders)
        {
            // A missing recipe fails in the check below, and that guarantee is what lets the entry
            // pass call First on the recipe later.
            var r = Recipes.FirstOrDefault(x => x.Id == o.Recipe);
            // Number uniqueness is tested only for live orders, but the count includes cancelled
            // ones. A live order's number may not appear on any other order, while two cancelled
            // orders may share one. Source and target must be trade-enabled Normal depots and the
            // work depot a trade-enabled Fason depot. A linked sales order must be approved,
            // uncancelled and belong to the supplier.
            if (string.IsNullOrWhiteSpace(o.Id) || string.IsNullOrWhiteSpace(o.Number) || o.Number.Length > 60 ||
                ((!o.Cancelled && OutsideOrders.Count(x => x.Number == o.Number) != 1) || r == null || !Parties.Any(x => x.Id == o.Supplier) || o.Qty <= 0 ||
                  o.Qty > 1000000 || o.Qty != Units(o.Qty) || o.AgreedFee < 0 || o.AgreedFee > 1000000000 || o.AgreedFee != Units(o.AgreedFee) || o.CreatedUtc == default ||
                  !Warehouses.Any(x => x.Id == o.SourceDepot && x.Kind == "Normal" && x.TradeEnabled) ||
                  !Warehouses.Any(x => x.Id == o.WorkDepot && x.Kind == "Fason" && x.TradeEnabled) ||
                  !Warehouses.Any(x => x.Id == o.TargetDepot && x.Kind == "Normal" && x.TradeEnabled) ||
                  OutsideOrders.Any(x => x != o && x.WorkDepot == o.WorkDepot) ||
                  !Chart.Any(x => x.Id == o.ExpenseAccount) ||
                  (!string.IsNullOrEmpty(o.Center) && !CostCenters.Contains(o.Center)) ||
                  (o.Note != null && o.Note.Length > 1000) ||
                  (!string.IsNullOrEmpty(o.SalesOrder) && !Plans.Any(x => x.Id == o.SalesOrder && x.Kind == "Satış" && x.Stage == "Sipariş" && x.Approved && !x.Cancelled && x.Party == o.Supplier))))
                throw new InvalidDataException("Fason sözleşmesi başlık/hesap/reçete ilişkisi geçersiz.");
            // The fee cap applies only when AgreedFee is positive, so an agreed fee of zero leaves
            // the entered fees unchecked here.
            if (OutsideReceived(o.Id) > o.Qty || (o.AgreedFee > 0 && OutsideFees(o.Id) > o.AgreedFee))
                throw new InvalidDataException("Fason miktarı veya girilmiş bedel sınırı aşıldı.");
            // An order can be cancelled only when no live entry, job or voucher refers to it.
            if (o.Cancelled && (Entries.Any(x => x.OutsideOrder == o.Id && !x.Cancelled) || ProductionJobs.Any(x => x.OutsideOrder == o.Id && !x.Cancelled) || Journals.Any(x => x.OutsideOrder == o.Id && !x.Cancelled)))
                throw new InvalidDataException("Etkin bağlı hareket varken fason iptal edilemez.");
        }
        foreach (var e in Entries)
        {
            // Ids are unique after the first check, so siblings holds at most the same order as o.
            // A live entry fails when that order is cancelled.
            var o = OutsideOrders.FirstOrDefault(x => x.Id == e.OutsideOrder);
            var siblings = OutsideOrders.Where(x => x.Id == e.OutsideOrder).ToList();
            // Unlinked entries may not move stock into or out of any order's work depot. This
            // keeps work depots reserved for linked movements.
            if (string.IsNullOrEmpty(e.OutsideOrder))
            {
                // Unlinked entries may carry no outside kind and touch no work depot.
                if (!string.IsNullOrEmpty(e.OutsideKind) || OutsideOrders.Any(x => x.WorkDepot == e.From || x.WorkDepot == e.To)) throw new InvalidDataException("Fason deposu yalnız bağlı fason hareketinde kullanılır.");
                continue;
            }
            if (o == null || string.IsNullOrEmpty(e.Group) || (!e.Cancelled && siblings.Any(x => x.Cancelled))) throw new InvalidDataException("Fason hareket kaynağı/grubu geçersiz.");
            // Production-kind entries skip the recipe and depot checks below. They need only a
            // production type and an existing job.
            if (e.OutsideKind == "Üretim")
            {
                if (!ProductionTypes.Contains(e.Type) || !ProductionJobs.Any(j => j.Id == e.ProductionJob)) throw new InvalidDataException("Fason üretimi iş emrine bağlı olmalı.");
                continue;
            }
            // Other linked entries must be depot transfers of an item from the recipe lines,
            // either shipped from source to work depot or returned from work depot to source.
            var lines = Recipes.First(x => x.Id == o.Recipe).Lines;
            if (e.Type != "Depo transferi" || !lines.Any(x => x.Item == e.Item) ||
                !((e.OutsideKind == "Sevk" && e.From == o.SourceDepot && e.To == o.WorkDepot) ||
                  (e.OutsideKind == "Malzeme dönüşü" && e.From == o.WorkDepot && e.To == o.SourceDepot)))
                throw new InvalidDataException("Fason sevk/dönüş ürünü ve depoları sözleşmeyle uyuşmuyor.");
        }
        // Groups are built only from linked entries. Each group must point to exactly one order,
        // and no unlinked entry may use the same group key. Example: group G holding entries for
        // orders A and B has two distinct orders and throws.
        foreach (var group in Entries.Where(x => !string.IsNullOrEmpty(x.OutsideOrder)).GroupBy(x => x.Group))
        {
            if (group.Select(x => x.OutsideOrder).Distinct().Count() != 1 || Entries.Any(x => x != null && string.IsNullOrEmpty(x.OutsideOrder) && x.Group == group.Key)) throw new InvalidDataException("Fason hareket grubu başka kaynakla karıştırılamaz.");
        }
        // A job without an order link may not target any order's work depot.
        foreach (var job in ProductionJobs)
            if (string.IsNullOrEmpty(job.OutsideOrder)) { if (OutsideOrders.Any(o => o.WorkDepot == job.To)) throw new InvalidDataException("Fason deposunda bağımsız üretim planlanamaz."); }
            else
            {
                var o = OutsideOrders.FirstOrDefault(x => x.Id == job.OutsideOrder);
                // A linked job must mirror its order's recipe, depots and sales order and carry no
                // overhead. It must also be cancelled exactly when every entry in its group is
                // cancelled. All returns true on an empty group, so a job whose group has no
                // entries must be cancelled.
                if (o == null || job.Recipe != o.Recipe || job.From != o.WorkDepot || job.To != o.TargetDepot ||
                    job.Order != o.SalesOrder || string.IsNullOrEmpty(job.Group) || job.OverheadCost != 0 || !(job.Cancelled == Entries.Where(x => x.Group == job.Group).All(x => x.Cancelled)))
                    throw new InvalidDataException("Fason mamul dönüşünün iş emri tutarsız.");
                // Vouchers attach to a job through OutsideBatch. Zero labour cost allows none, and
                // a positive cost needs exactly one.
                var vouchers = Journals.Where(j => j.OutsideBatch == job.Id).ToList();
                if ((job.LaborCost == 0 && vouchers.Count != 0) || (job.LaborCost > 0 && vouchers.Count != 1)) throw new InvalidDataException("Fason dış işçilik bedeli tek bağlı fişle kaydedilmeli.");
                foreach (var v in vouchers)
                {
                    var l = v.Lines;
                    // The voucher needs exactly two lines. The first debits the labour cost to the
                    // order's expense account with no party. The second credits the same amount to
                    // the supplier account for the order's supplier. It must fall on the same
                    // business day as the first entry of the job's group. Example: LaborCost 500
                    // needs lines of 500 debit and 500 credit.
                    if (v.OutsideOrder != o.Id || v.Cancelled != job.Cancelled || v.Asset != null || (v.SupplierReference != null && v.SupplierReference.Length > 100) ||
                        l.Count != 2 || l[0].Account != o.ExpenseAccount || l[0].Debit != job.LaborCost || l[0].Credit != 0 || !string.IsNullOrEmpty(l[0].Party) ||
                        l[1].Account != "320 Tedarikçi" || l[1].Party != o.Supplier || l[1].Credit != job.LaborCost || l[1].Debit != 0 || l.Any(x => x == null) ||
                        BusinessDay(v.Date) != BusinessDay(Entries.First(x => x.Group == job.Group).Date))
                        throw new InvalidDataException("Fason bedeli, tedarikçi, tarih veya fiş hesabı uyuşmuyor.");
                }
            }
        // Any voucher with an order, batch or supplier reference must name an existing job in
        // OutsideBatch.
        foreach (var v in Journals)
            if ((!string.IsNullOrEmpty(v.OutsideOrder) || !string.IsNullOrEmpty(v.OutsideBatch) || !string.IsNullOrEmpty(v.SupplierReference)) &&
                !ProductionJobs.Any(j => j.Id == v.OutsideBatch))
                throw new InvalidDataException("Fason bedel fişinin kaynağı eksik.");
    }

    public static void ValidateOutsideChanges(BusinessData old, BusinessData next, bool admin)
    {
        // The comparison uses serialized lists, so any difference at all in the order list,
        // reordering included, requires admin.
        if (!admin && WireJson.Encode(old.OutsideOrders) != WireJson.Encode(next.OutsideOrders))
            throw new UnauthorizedAccessException("Fason işlemleri yönetici gerektirir.");
        // A newly added order's WorkDepot value must not equal the Name of any warehouse in the
        // old data.
        foreach (var created in next.OutsideOrders.Where(n => !old.OutsideOrders.Any(o => o.Id == n.Id)))
            if (old.Warehouses.Any(r => r.Name == created.WorkDepot))
                throw new ArgumentException("Yeni fason ayrı ve yeni takip deposu gerektirir.");
        foreach (var o in old.OutsideOrders)
        {
            var n = next.OutsideOrders.FirstOrDefault(x => x.Id == o.Id);
            if (n == null) throw new ArgumentException("Fason geçmişi silinemez.");
            var changed = WireJson.Clone(n);
            // Setting the old Cancelled value on the clone makes the comparison ignore only that
            // flag, and reopening is refused separately. Example: old live and new cancelled
            // passes; old cancelled and new live throws.
            changed.Cancelled = o.Cancelled;
            if (WireJson.Encode(changed) != WireJson.Encode(o) || (o.Cancelled && !n.Cancelled)) throw new ArgumentException("Fason sözleşmesi değiştirilemez veya yeniden açılamaz.");
        }
        // Orders that did not exist in the old data must start live.
        if (next.OutsideOrders.Any(n => n.Cancelled && !old.OutsideOrders.Any(o => o.Id == n.Id))) throw new ArgumentException("Yeni fason iptal durumunda olamaz.");
    }
    /// <summary>
    /// Accounting-link entries return their own journal delta. Types in the first list add Amount,
    /// types in the second subtract it, and any other type yields zero. Example: an entry of 100 of
    /// a first-list type gives +100, and 40 of a second-list type gives -40.
    /// </summary>
    public static decimal PartyDelta(Entry e)
    {
        if (e.Type == "Muhasebe bağlantısı")
            return e.JournalDelta;
        if (e.Type == "Satış" || e.Type == "Ödeme" || e.Type == "İade ödemesi" || e.Type == "Alış iadesi" || e.Type == "Tedarikçi avans mahsubu")
            return e.Amount;
        if (e.Type == "Alış" || e.Type == "Tahsilat" || e.Type == "Kart tahsilatı" || e.Type == "Satış iadesi" || e.Type == "Tedarikçi iade tahsilatı" || e.Type == "Müşteri avans mahsubu")
            return -e.Amount;
        return 0;
    }
    public PartyLedgerResult PartyLedger(string id, DateTime from, DateTime to)
    {
        if (!Parties.Any(p => p.Id == id)) throw new ArgumentException("Cari hesap bulunamadı.");
        // Both bounds are cut to midnight before comparison, and a reversed range throws.
        from = from.Date; to = to.Date; if (from > to) throw new ArgumentException("Başlangıç tarihi bitişten sonra olamaz.");
        var result = new PartyLedgerResult();
        var rows = PartyActivity(id).OrderBy(x => x.Date).ToList();
        // Everything dated before the start day forms the opening balance. Each row in range then
        // adds its delta to the running balance, showing a positive delta as debit and a negative
        // one as credit. Example: opening 100 with rows of +50 and -30 gives balances of 150 and
        // 120, debits 50, credits 30 and closing 120.
        result.Opening = rows.Where(x => BusinessDay(x.Date) < from).Sum(x => PartyDelta(x));
        var running = result.Opening;
        foreach (var e in rows.Where(x => BusinessDay(x.Date) >= from && BusinessDay(x.Date) <= to))
        {
            var d = PartyDelta(e); running += d;
            var row = new PartyLedgerRow { Entry = e, Debit = Math.Max(0, d), Credit = Math.Max(0, -d), Balance = running };
            result.Rows.Add(row); result.Debit += row.Debit; result.Credit += row.Credit;
        }
        result.Closing = running; return result;
    }
    public List<PeriodLockEvent> PeriodLocks
    {
        get { return periodLockEvents; }
        set { periodLockEvents = value; }
    }

    public DateTime? LockedThrough()
    {
        // Closes push onto the stack and must be later than the current top. A reopen must pop a
        // top equal to its own day. Example: close day 10, close day 20, reopen day 20 leaves day
        // 10, while reopening day 10 before day 20 throws.
        var active = new Stack<DateTime>();
        foreach (var item in PeriodLocks)
            if (item.Action == "Kapat")
            {
                if (active.Count > 0 && BusinessDay(item.Through) <= active.Peek()) throw new InvalidDataException("Dönem kapanışı önceki kilitten ileri olmalı.");
                active.Push(BusinessDay(item.Through));
            }
            else if (item.Action == "Yeniden aç")
            {
                if (active.Count == 0 || active.Pop() != BusinessDay(item.Through)) throw new InvalidDataException("Yalnız son kapanan dönem yeniden açılabilir.");
            }
            else throw new InvalidDataException("Dönem işlemi geçersiz.");
        return active.Count > 0 ? active.Peek() : (DateTime?)null;
    }

    public void LockPeriod(DateTime through, string reason)
    {
        through = BusinessDay(through);
        // LockedThrough replays the whole history, so a broken history throws here as well. A new
        // lock may not be later than today, must follow the current lock, and must not leave an
        // open cash shift that started on or before it.
        if (through > DateTime.Today || string.IsNullOrWhiteSpace(reason) || reason.Length > 1000 || (LockedThrough().HasValue && through <= LockedThrough().Value))
            throw new ArgumentException("Geçerli kapanış tarihi ve gerekçe gerekli.");
        if (CashShifts.Any(s => !s.Closed && BusinessDay(s.OpenUtc) <= through))
            throw new ArgumentException("Önce kapanış tarihine dahil açık kasa vardiyalarını kapatın.");
        PeriodLocks.Add(new PeriodLockEvent { Id = Guid.NewGuid().ToString("N"), Action = "Kapat", Through = through, Reason = reason, Utc = DateTime.UtcNow });
    }

    public void ReopenPeriod(string reason)
    {
        // Only the latest lock can be reopened. Its exact day is recorded so a later replay pops
        // it cleanly.
        var current = LockedThrough();
        if (!current.HasValue || string.IsNullOrWhiteSpace(reason) || reason.Length > 1000) throw new ArgumentException("Kilitli dönem ve açılış gerekçesi gerekli.");
        PeriodLocks.Add(new PeriodLockEvent { Id = Guid.NewGuid().ToString("N"), Action = "Yeniden aç", Through = current.Value, Reason = reason, Utc = DateTime.UtcNow });
    }

    public void ValidatePeriods()
    {
        // A null list becomes empty. LockedThrough is then called only for its replay, which
        // throws on an out-of-order history.
        if (PeriodLocks == null) PeriodLocks = new List<PeriodLockEvent>();
        if (PeriodLocks.Any(x => x == null || string.IsNullOrWhiteSpace(x.Id) || string.IsNullOrWhiteSpace(x.Reason) || x.Reason.Length > 1000 || x.Utc == default || BusinessDay(x.Through) > DateTime.Today)
            || PeriodLocks.Select(x => x.Id).Distinct().Count() != PeriodLocks.Count) throw new InvalidDataException("Dönem kilidi geçmişi geçersiz.");
        LockedThrough();
    }

    public static void ValidatePeriodChanges(BusinessData old, BusinessData next, bool admin)
    {
        // The old events must stay as an unchanged prefix of the new list, so history can only be
        // appended, and appending needs admin.
        if (next.PeriodLocks.Count < old.PeriodLocks.Count) throw new ArgumentException("Dönem kilidi geçmişi silinemez.");
        for (int i = 0; i < old.PeriodLocks.Count; i++) if (WireJson.Encode(old.PeriodLocks[i]) != WireJson.Encode(next.PeriodLocks[i])) throw new ArgumentException("Dönem geçmişi değiştirilemez.");
        if (!admin && WireJson.Encode(old.PeriodLocks) != WireJson.Encode(next.PeriodLocks)) throw new UnauthorizedAccessException("Dönem kapatma/açma yönetici gerektirir.");
        // The lock comes from the old snapshot, so a reopen appended in the same change does not
        // yet free the locked days.
        var through = old.LockedThrough();
        if (!through.HasValue) return;
        foreach (var e in next.Entries)
        {
            var before = old.Entries.FirstOrDefault(x => x.Id == e.Id);
            // An entry dated on or before the lock that is new, or that serializes differently
            // from its old form, is refused. Settlements below follow the same rule.
            if (BusinessDay(e.Date) <= through.Value && (before == null || WireJson.Encode(before) != WireJson.Encode(e)))
                throw new ArgumentException("Bu işlem kilitli döneme ait. Önce gerekçeyle dönemi yeniden açın; sonra ayrı işlem yapın.");
        }
        foreach (var s in next.Settlements)
        {
            var before = old.Settlements.FirstOrDefault(x => x.Id == s.Id);
            if (BusinessDay(s.Date) <= through.Value && (before == null || WireJson.Encode(before) != WireJson.Encode(s)))
                throw new ArgumentException("Ödeme eşleştirme kaydı kilitli döneme ait; önce gerekçeyle dönemi yeniden açın, sonra ayrı işlem yapın.");
        }
        // While any lock exists, a new item with a positive opening stock is rejected; stock must
        // come from dated entries.
        if (next.Items.Any(x => x.Opening > 0 && !old.Items.Any(o => o.Id == x.Id))) throw new ArgumentException("Kilitli dönemden sonra yeni açılış stoğu eklenemez; tarihli alış/giriş kullanın.");
        // While a lock exists, every old finance card must still be present and keep its Kind.
        foreach (var card in old.FinanceCards)
        {
            var current = next.FinanceCards.FirstOrDefault(x => x.Id == card.Id); if (current == null || current.Kind != card.Kind) throw new ArgumentException("Kilitli dönem varken geçmiş hesabın türü değiştirilemez.");
        }
    }
}
