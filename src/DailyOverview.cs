using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

public static class DailyOverview
{
    public static bool Allowed(string role)
    {
        return new[] { "Yönetici", "İşlem görevlisi", "Muhasebe", "Salt okunur" }.Contains(role);
    }

    public static DailyOverviewReport Build(BusinessData d, DateTime day, string role, DateTime today)
    {
        if (!Allowed(role)) throw new UnauthorizedAccessException("Günlük işletme özetine erişim yetkiniz yok.");
        // Rejects a null data set, future days, and years before 2000.
        if (d == null || day.Date > today.Date || day.Year < 2000)
            throw new ArgumentException("Bugün veya geçmişten geçerli rapor günü seçin.");
        day = day.Date;
        var r = new DailyOverviewReport { Business = d.Business, Day = day, CalculatedUtc = DateTime.UtcNow };
        // Cancelled entries are filtered by their current state, so cancelling a record later
        // changes past reports.
        var entries = d.Entries.Where(e => !e.Cancelled && BusinessData.BusinessDay(e.Date) <= day).ToList();
        var today_entries = entries.Where(e => BusinessData.BusinessDay(e.Date) == day).ToList();
        var rows = d.BookRows().Where(x => BusinessData.BusinessDay(x.Date) <= day).ToList();
        var sales = today_entries.Where(e => e.Type == "Satış").ToList();
        r.Sales = sales.Sum(e => e.Amount);
        r.Returns = today_entries.Where(e => e.Type == "Satış iadesi").Sum(e => e.Amount);
        r.NetSales = r.Sales - r.Returns;
        r.OtherIncome = today_entries.Where(e => e.Type == "Gelir").Sum(e => e.Amount);
        r.Expenses = today_entries.Where(e => e.Type == "Gider").Sum(e => e.Amount);
        // ToDictionary throws on duplicate Ids, so entry Ids must be unique among the uncancelled
        // entries up to the day.
        var payments = entries.ToDictionary(e => e.Id);
        // Settlements pointing to a cancelled or later payment are dropped here, so the payments
        // lookup below always finds its key.
        var settlements = d.Settlements.Where(s => !s.Cancelled && BusinessData.BusinessDay(s.Date) <= day && payments.ContainsKey(s.Payment)).ToList();
        var todayKeys = new HashSet<string>();
        foreach (var group in sales.GroupBy(d.DocumentKey))
        {
            var same = entries.Where(e => e.Type == "Satış" && d.DocumentKey(e) == group.Key).ToList();
            // If a document key also has sale rows on other days, it is skipped entirely and only
            // a note is added. Its credit and cash/card shares are then left out of today's
            // figures.
            if (same.Any(e => BusinessData.BusinessDay(e.Date) != day)) { r.Notes.Add("Farklı günlere ait satış satırları aynı belge grubunda: " + group.Key + ". Ödeme dağılımını belge geçmişinden doğrulayın."); continue; }
            todayKeys.Add(group.Key);
            var ids = new HashSet<string>(same.Select(e => e.Id));
            var returned = entries.Where(e => e.Type == "Satış iadesi" && ids.Contains(e.ReturnOf)).ToList();
            var returnIds = new HashSet<string>(returned.Select(e => e.Id));
            var refund = entries.Where(e => e.Type == "İade ödemesi" && returnIds.Contains(e.Production)).Sum(e => e.Amount);
            var links = settlements.Where(s => s.Document == group.Key).ToList();
            // Open credit for one document is its sales minus its returns minus settlements, plus
            // refunds paid out against those returns. It is floored at zero. Example: sale 100,
            // return 20, settled 90, refund 10 gives 0; sale 100, settled 30 gives 70.
            r.Credit += Math.Max(0, same.Sum(e => e.Amount) - returned.Sum(e => e.Amount) - links.Sum(s => s.Amount) + refund);
            // Each settlement lands in exactly one bucket, checked in order. Advance offsets come
            // first, then funds paid before the day, then today's cash or card payments. A
            // settlement whose payment has any other type is counted nowhere.
            foreach (var s in links)
            {
                var p = payments[s.Payment];
                if (p.Type == "Müşteri avans mahsubu") r.AdvanceApplied += s.Amount;
                else if (BusinessData.BusinessDay(p.Date) < day) r.EarlierFunds += s.Amount;
                else if (p.Type == "Tahsilat") r.CashSales += s.Amount;
                else if (p.Type == "Kart tahsilatı") r.CardSales += s.Amount;
            }
        }
        foreach (var payment in today_entries.Where(e => e.Type == "Tahsilat" || e.Type == "Kart tahsilatı"))
        {
            var allocations = settlements.Where(s => s.Payment == payment.Id).ToList();
            // Any part of today's receipt not allocated to a document counts as unlinked.
            // Over-allocation is floored at zero rather than reducing the total.
            r.UnlinkedReceipts += Math.Max(0, payment.Amount - allocations.Sum(s => s.Amount));
            // Allocations to today's own documents are already inside the cash/card shares, so
            // they are skipped here. This keeps a receipt from being counted twice.
            foreach (var allocation in allocations.Where(s => !todayKeys.Contains(s.Document)))
            {
                var documents = entries.Where(e => e.Type == "Satış" && d.DocumentKey(e) == allocation.Document).ToList();
                // A receipt counts against older debt only when every sale row of the target
                // document falls before the day. Documents with no sale rows are ignored.
                if (documents.Count > 0 && documents.All(e => BusinessData.BusinessDay(e.Date) < day)) r.OlderDebtReceipts += allocation.Amount;
            }
        }
        var cashIds = new HashSet<string>(d.FinanceCards.Where(c => c.Kind == "Kasa").Select(c => c.Id));
        var cash_moves = today_entries.Select(e => d.Movements(e).Where(m => cashIds.Contains(m.Account)).Sum(m => m.Debit - m.Credit))
            .Concat(d.Journals.Where(v => !v.Cancelled && BusinessData.BusinessDay(v.Date) == day).Select(v => v.Lines.Where(l => cashIds.Contains(l.Account)).Sum(l => l.TryDebit - l.TryCredit)));
        // Each entry's or journal's net cash effect is split by its sign. A voucher that both
        // takes in and pays out cash adds only its net amount to one side.
        foreach (decimal x in cash_moves) if (x > 0) r.CashIn += x; else r.CashOut -= x;
        foreach (var card in d.FinanceCards)
        {
            var card_rows = rows.Where(x => x.Account == card.Id).ToList();
            var balance = card_rows.Sum(x => x.Debit - x.Credit);
            if (card.Kind == "Banka") r.BankBalance += balance;
            if (card.Kind == "POS") r.PosBalance += balance;
            if (card.Kind != "Kasa") continue;
            var account = new DailyCashAccount { Id = card.Id, Name = card.Name };
            // Opening is the ledger balance before the day. Opening plus In minus Out equals
            // Balance, because rows never go past the day.
            account.Opening = card_rows.Where(x => BusinessData.BusinessDay(x.Date) < day).Sum(x => x.Debit - x.Credit);
            account.In = card_rows.Where(x => BusinessData.BusinessDay(x.Date) == day).Sum(x => x.Debit);
            account.Out = card_rows.Where(x => BusinessData.BusinessDay(x.Date) == day).Sum(x => x.Credit);
            account.Balance = balance;
            // Takes the most recently opened shift of this drawer that opened on or before the
            // day, even if it was opened on an earlier day.
            var shift = d.CashShifts.Where(s => s.CashAccount == card.Id && BusinessData.BusinessDay(s.OpenUtc) <= day).OrderByDescending(s => s.OpenUtc).FirstOrDefault();
            if (shift != null)
            {
                account.ShiftName = shift.Name;
                // A shift closed after the report day is shown as still open, so the historical
                // report does not use a later count.
                account.ShiftClosed = shift.Closed && BusinessData.BusinessDay(shift.CloseUtc) <= day;
                // Expected drawer cash is the shift's opening count plus every cash movement
                // tagged to this shift up to the report day, from entries and journals alike. A
                // shift left open over several days keeps accumulating.
                decimal expected = shift.Opening + entries.Where(e => e.CashShift == shift.Id).SelectMany(d.Movements).Where(m => m.Account == card.Id).Sum(m => m.Debit - m.Credit)
                    + d.Journals.Where(v => !v.Cancelled && v.CashShift == shift.Id && BusinessData.BusinessDay(v.Date) <= day)
                        .SelectMany(v => v.Lines).Where(l => l.Account == card.Id).Sum(l => l.TryDebit - l.TryCredit);
                account.ShiftExpected = expected;
                // Counted and Difference are set only for closed shifts. The text output relies on
                // Counted having a value before it reads Difference.
                if (account.ShiftClosed) { account.Counted = shift.Counted; account.Difference = shift.Counted - expected; }
            }
            r.CashAccounts.Add(account);
            r.CashOpening += account.Opening;
            r.CashBalance += account.Balance;
        }
        // A refund is measured as the net credit it posts to cash accounts. This amount is already
        // inside CashOut and is only shown separately.
        r.RefundCash = entries.Where(e => e.Type == "İade ödemesi" && BusinessData.BusinessDay(e.Date) == day)
            .Sum(e => d.Movements(e).Where(m => cashIds.Contains(m.Account)).Sum(m => m.Credit - m.Debit));
        r.Notes.Add("Satış ve iade KDV dahil cirodur; net kâr değildir. Satılan mal maliyeti ve tüm gider/vergi bilgileri olmadan kesin kazanç hesaplanmaz.");
        r.Notes.Add("Nakit/kart satış payları iade öncesi brüttür; ürün ve nakit iadeleri ayrıca gösterilir. Nakit/kart satış payları bugünkü satışlara belgeyle eşleştirilmiş tahsilatlardır. Eşleştirilmemiş tahsilat ayrı gösterilir; eski borç tahsilatı yeniden satış sayılmaz. Veresiye bugünkü satışların seçilen gün itibarıyla açık belge tutarıdır.");
        r.Notes.Add("Kayıtlı kasa bakiyesi defter hareketidir. Vardiya açılış sayımı ayrıca gösterilir ve ikinci kez gelir yazılmaz. Beklenen/sayılan nakit ile defter bakiyesi aynı kavram değildir; vardiya dışı hareketleri hesap tablosundan kontrol edin.");
        r.Notes.Add("Rapor mevcut iptal durumuyla hesaplanır; sonradan iptal edilen kayıtlar geçmiş raporu değiştirebilir. Günü kapatırken raporu ayrıca kaydedin. Kart kaydı POS cihazından para çekmez.");
        return r;
    }

    public static string Text(DailyOverviewReport r)
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        Func<decimal, string> m = x => x.ToString("N2", tr) + " TL";
        var b = new StringBuilder();
        b.AppendLine("ORNEKSOFT — GÜNLÜK İŞLETME ÖZETİ");
        b.AppendLine(r.Business + " / " + r.Day.ToString("dd.MM.yyyy"));
        b.AppendLine("Hesaplama: " + r.CalculatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
        b.AppendLine("Satış (KDV dahil): " + m(r.Sales) + " / Ürün iadesi: " + m(r.Returns));
        b.AppendLine("Net satış cirosu (kâr değil): " + m(r.NetSales));
        b.AppendLine("Bugünkü satışlara nakit payı: " + m(r.CashSales) + " / Kart payı: " + m(r.CardSales) + " / Açık veresiye: " + m(r.Credit));
        b.AppendLine("Önceki tahsilattan karşılanan: " + m(r.EarlierFunds) + " / Avans mahsubu: " + m(r.AdvanceApplied));
        b.AppendLine("Eski belge borcuna tahsilat (nakit/kart): " + m(r.OlderDebtReceipts) + " / Eşleştirilmemiş tahsilat: " + m(r.UnlinkedReceipts));
        b.AppendLine("Kasa devir bakiyesi: " + m(r.CashOpening) + " + günün nakit girişi " + m(r.CashIn) + " - nakit çıkışı " + m(r.CashOut) + " = kayıtlı kasa " + m(r.CashBalance));
        b.AppendLine("Nakit müşteri iadesi (çıkışa zaten dahil): " + m(r.RefundCash));
        b.AppendLine("Doğrudan diğer gelir: " + m(r.OtherIncome) + " / Doğrudan gider: " + m(r.Expenses));
        b.AppendLine("Kayıtlı banka bakiyesi: " + m(r.BankBalance) + " / POS-kart hesabı bakiyesi: " + m(r.PosBalance));
        foreach (var c in r.CashAccounts)
        {
            b.AppendLine(c.Name + " [" + c.Id + "] / kayıtlı: " + m(c.Balance));
            if (c.ShiftExpected.HasValue)
                b.AppendLine("  " + (c.ShiftClosed ? "Son kapanan" : "Açık") + " vardiya: " + c.ShiftName + " / beklenen nakit: " + m(c.ShiftExpected.Value)
                    + (c.Counted.HasValue ? " / sayılan: " + m(c.Counted.Value) + " / fark: " + m(c.Difference.Value) : " / fiziksel sayım henüz yok"));
        }
        foreach (var n in r.Notes) b.AppendLine("Açıklama: " + n);
        return b.ToString();
    }
}
