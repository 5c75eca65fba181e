using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

public static class AnnualReview
{
    public static void Authorize(string role)
    {
        if (role != "Yönetici" && role != "Muhasebe") throw new UnauthorizedAccessException("Yıl sonu ve zekât özeti için yönetici veya muhasebe yetkisi gerekli.");
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Money(decimal n) { return Math.Round(n, 2, MidpointRounding.AwayFromZero); }
    private static void ValidMoney(decimal n, string name)
    {
        // Accepted amounts run from 0 to one trillion with at most two decimals. For example,
        // 10.005 is rejected because it rounds to 10.01.
        if (n < 0 || n > 1000000000000 || n != Money(n)) throw new ArgumentException(name + " 0–1 trilyon TL ve iki ondalıklı olmalı.");
    }

    public static AnnualSummary Build(BusinessData data, int year, DateTime valuationDay, string role, DateTime today)
    {
        Authorize(role);
        if (data == null) throw new ArgumentException("İşletme verisi alınamadı.");
        // Time parts are dropped so every comparison below is by whole day.
        today = today.Date; valuationDay = valuationDay.Date;
        // The valuation day may fall in a different year than the summary year, but not in the
        // future or before 2000.
        if (year < 2000 || year > today.Year || valuationDay.Year < 2000 || valuationDay > today) throw new ArgumentException("Tamamlanmış veya içinde bulunulan yılı ve gelecekte olmayan değerleme tarihini seçin.");
        // For the current year the period ends today and is marked partial unless today is 31
        // December. Past years always end on 31 December.
        var r = new AnnualSummary { Business = data.Business, GeneratedUtc = DateTime.UtcNow, Year = year, Through = year == today.Year ? today : new DateTime(year, 12, 31), ValuationDay = valuationDay, Partial = year == today.Year && today < new DateTime(year, 12, 31) };
        var from = new DateTime(year, 1, 1);
        // Both bounds are inclusive and compared on BusinessDay. Cancelled entries are left out of
        // every total that uses this list.
        var entries = data.Entries.Where(x => !x.Cancelled && BusinessData.BusinessDay(x.Date) >= from && BusinessData.BusinessDay(x.Date) <= r.Through).ToList();
        r.Sales = entries.Where(x => x.Type == "Satış").Sum(x => x.NetAmount);
        r.Returns = entries.Where(x => x.Type == "Satış iadesi").Sum(x => x.NetAmount);
        r.Purchases = entries.Where(x => x.Type == "Alış").Sum(x => x.NetAmount);
        r.PurchaseReturns = entries.Where(x => x.Type == "Alış iadesi").Sum(x => x.NetAmount);
        var book = data.BookRows().ToList();
        var period = book.Where(x => BusinessData.BusinessDay(x.Date) >= from && BusinessData.BusinessDay(x.Date) <= r.Through).ToList();
        var incomeIds = new HashSet<string>(data.Chart.Where(x => x.Class == "Gelir").Select(x => x.Id));
        var expenseIds = new HashSet<string>(data.Chart.Where(x => x.Class == "Gider").Select(x => x.Id));
        // Income is credit minus debit and expense is debit minus credit, so both are normally
        // positive. RecordedDifference is then their plain difference.
        r.Income = period.Where(x => incomeIds.Contains(x.Account)).Sum(x => x.Credit - x.Debit);
        r.Expense = period.Where(x => expenseIds.Contains(x.Account)).Sum(x => x.Debit - x.Credit);
        r.RecordedDifference = r.Income - r.Expense;

        var finance = new HashSet<string>(data.FinanceCards.Select(x => x.Id));
        var moneyMovements = entries
            .Select(e => data.Movements(e).Where(x => finance.Contains(x.Account)).Sum(x => x.Debit - x.Credit))
            .Concat(data.Journals.Where(v => !v.Cancelled && BusinessData.BusinessDay(v.Date) >= from && BusinessData.BusinessDay(v.Date) <= r.Through)
                .Select(v => v.Lines.Where(x => finance.Contains(x.Account)).Sum(x => x.TryDebit - x.TryCredit)));
        // Each entry or journal contributes one net amount across all finance accounts. A transfer
        // between two finance cards therefore nets to zero and counts as neither in nor out. For
        // example, 500 moved from Kasa to Banka gives +500 - 500 = 0. A positive net adds to
        // MoneyIn; a negative net is negated into MoneyOut, so both totals stay non-negative.
        foreach (var amount in moneyMovements)
            if (amount > 0) r.MoneyIn += amount; else r.MoneyOut -= amount;
        var asOf = book.Where(x => BusinessData.BusinessDay(x.Date) <= valuationDay).ToList();
        foreach (var card in data.FinanceCards)
        {
            // Finance balances are taken as debit minus credit up to the valuation day. A negative
            // balance only raises a warning and is added as 0, never subtracted from assets.
            var balance = asOf.Where(x => x.Account == card.Id).Sum(x => x.Debit - x.Credit);
            if (balance < 0) r.Warnings.Add(card.Name + ": negatif bakiye; varlık toplamına katılmadı. Borçları ayrıca inceleyin.");
            if (card.Kind == "Kasa") r.Cash += Math.Max(0, balance);
            if (card.Kind == "Banka") r.Bank += Math.Max(0, balance);
            if (card.Kind == "POS") r.Pos += Math.Max(0, balance);
        }
        // Balances are netted per account and party, so one party's credit never offsets another
        // party's debit. A positive net counts as a receivable and a negative net as a trade debt.
        // For example, party A at +300 and party B at -200 give Receivables 300 and TradeDebts
        // 200, not 100.
        foreach (var g in asOf.Where(x => x.Account == "120 Cari" || x.Account == "320 Tedarikçi").GroupBy(x => new { x.Account, x.Party }))
        {
            var n = g.Sum(x => x.Debit - x.Credit); r.Receivables += Math.Max(0, n); r.TradeDebts += Math.Max(0, -n);
        }
        // The data is cloned so that dropping entries after the valuation day changes only the
        // copy. Stock is then counted from the trimmed copy, so quantities reflect entries up to
        // and including the valuation day.
        var historical = WireJson.Clone(data);
        historical.Entries = historical.Entries.Where(x => BusinessData.BusinessDay(x.Date) <= valuationDay).ToList();
        foreach (var item in data.Items.Where(x => !x.ServiceOnly))
        {
            var q = historical.Warehouses.Sum(w => historical.Stock(item.Id, w.Id));
            // Any item with negative stock on the valuation day stops the whole summary. Items
            // with zero stock are simply not listed.
            if (q < 0) throw new ArgumentException("Değerleme tarihinde negatif stok var; stok geçmişini kontrol edin.");
            // The unit price is the item's current card price, given only as a starting value for
            // the user to change.
            if (q > 0) r.Stocks.Add(new AnnualStock { Item = item.Id, Name = item.Name, Quantity = q, UnitPrice = item.Price });
        }
        r.Warnings.Add("Defter gelir-gider farkı kesin net kâr değildir. Otomatik satılan mal maliyeti ve eksik amortisman/vergi/kayıtlar bu farkı değiştirebilir; alış toplamı doğrudan gider sayılmaz.");
        r.Warnings.Add("Değerleme tarihi ayrı seçilir; stok miktarı mevcut açılışlar ve halen iptal edilmemiş kayıtlarla hesaplanır. Açılış stoklarının tarih bilgisi ve geçmiş iptal anları tutulmadığından tarihî sonuçları doğrulayın. Eski tarih için bugünkü kart fiyatı başlangıç önerisidir; o tarihteki uygun satış değerini girin.");
        r.Warnings.Add("Kasa/banka/POS ve alacaklar kayıtlı TL karşılıklarıdır; eksik açılış, kişisel varlıklar, döviz değerlemesi ve ortaklık kapsamı kullanıcı tarafından doğrulanır. Demirbaşlar ticari stok listesine katılmaz.");
        return r;
    }

    public static ZakatEstimate Calculate(AnnualSummary report, ZakatOptions q)
    {
        if (report == null || q == null || q.Stocks == null) throw new ArgumentException("Özet ve zekât değerlendirme bilgileri gerekli.");
        foreach (var m in new[] { Tuple.Create(q.GoldGramPrice, "Altın gram fiyatı"), Tuple.Create(q.PersonalAssets, "Ek kişisel varlık"), Tuple.Create(q.PersonalDebts, "Kişisel düşülecek borç"), Tuple.Create(q.EligibleDebts, "Düşülecek borç"), Tuple.Create(q.ExcludedReceivables, "Hariç alacak") }) ValidMoney(m.Item1, m.Item2);
        // The rate allows four decimals, such as 2.5000. Ownership below allows only two.
        if (q.RatePercent <= 0 || q.RatePercent > 100 || q.RatePercent != Math.Round(q.RatePercent, 4)) throw new ArgumentException("Zekât oranı %0’dan büyük, en çok %100 ve dört ondalıklı olmalı.");
        // Excluded receivables may not exceed the recorded receivables, so Assets never loses more
        // than that line added.
        if (q.OwnershipPercent <= 0 || q.OwnershipPercent > 100 || q.OwnershipPercent != Math.Round(q.OwnershipPercent, 2) || q.ExcludedReceivables > report.Receivables) throw new ArgumentException("Ortaklık payı %0’dan büyük, en çok %100 ve iki ondalıklı; hariç alacak kayıtlı alacağı aşmamalı.");
        // The edited list must be the same rows the summary produced. It must have the same count,
        // no null rows and no repeated item ids. Together with the per-row check below, only
        // UnitPrice and Include may differ from the report.
        if (q.Stocks.Count != report.Stocks.Count || q.Stocks.Any(x => x == null) || q.Stocks.Select(x => x.Item).Distinct().Count() != q.Stocks.Count) throw new ArgumentException("Stok listesi eksik veya tekrarlı; yeniden hesaplayın.");
        decimal stockTotal = 0;
        foreach (var row in q.Stocks)
        {
            // SingleOrDefault also throws if the report itself holds the item twice. Quantity must
            // equal the computed stock exactly.
            var source = report.Stocks.SingleOrDefault(x => x.Item == row.Item); if (source == null || row.Quantity != source.Quantity) throw new ArgumentException("Stok kimliği ve miktarı değiştirilemez; yeniden hesaplayın.");
            ValidMoney(row.UnitPrice, "Stok birim değeri");
            // Each included line is rounded before it is added, so the total is a sum of
            // two-decimal amounts. For example, 3 × 1.335 = 4.005 becomes 4.01. Excluded rows skip
            // the positive-price check, so their price may be 0.
            if (row.Include) { if (row.UnitPrice <= 0) throw new ArgumentException("Dahil edilen stok için pozitif güncel satış birim değeri girin."); stockTotal += Money(row.Quantity * row.UnitPrice); }
        }
        // Nisab is 80.18 times the gram price, rounded. For example, a price of 2,000.00 gives
        // 160,360.00.
        var result = new ZakatEstimate { StockValue = stockTotal, Nisab = Money(80.18M * q.GoldGramPrice), Stocks = WireJson.Clone(q.Stocks), Debts = q.EligibleDebts, RatePercent = q.RatePercent, OwnershipPercent = q.OwnershipPercent, PersonalAssets = q.PersonalAssets, PersonalDebts = q.PersonalDebts, ExcludedReceivables = q.ExcludedReceivables, GoldGramPrice = q.GoldGramPrice };
        result.Assets = report.Cash + report.Bank + report.Pos + report.Receivables - q.ExcludedReceivables + stockTotal;
        result.Base = Math.Max(0, result.Assets - result.Debts);
        // Unlike Base, this uses Assets - Debts without clamping, so business debts above assets
        // reduce the personal part before the final floor at 0. Example: assets 100,000, debts
        // 20,000, ownership 50, personal assets 5,000, personal debts 1,000 gives 80,000 × 50 /
        // 100 + 5,000 - 1,000 = 44,000.00.
        result.OwnedBase = Math.Max(0, Money((result.Assets - result.Debts) * q.OwnershipPercent / 100 + q.PersonalAssets - q.PersonalDebts));
        // While any check is incomplete, Amount stays null, and the report prints that the
        // calculation is unfinished. Below nisab, Amount is 0 rather than null, so the two cases
        // stay distinct.
        if (!q.Reviewed || q.GoldGramPrice == 0 || !q.LunarYearCompleted) result.Status = "Eksik değerlendirme: altın fiyatı, kayıt/borç/ortaklık doğrulaması ve kamerî yıl kontrolü tamamlanmalı. Zekât tutarı üretilmedi.";
        else if (result.OwnedBase < result.Nisab) { result.Amount = 0; result.Status = "Girilen bilgilerle nisap altında. Sonuç yalnız bu kapsam ve tarihe aittir."; }
        else { result.Amount = Money(result.OwnedBase * q.RatePercent / 100); result.Status = "Girilen ve doğrulanan bilgiler için seçilen oranla zekât tahmini; oran kullanıcı tarafından belirlenmiştir."; }
        return result;
    }

    public static void CompleteCosts(AnnualSummary r, decimal extraCost, bool reviewed)
    {
        ValidMoney(extraCost, "Deftere girmemiş maliyet/gider");
        // The profit estimate exists only after the user confirms costs; otherwise it is null and
        // the report says so. extraCost is subtracted once from the recorded difference.
        r.AdditionalCost = extraCost; r.CostsReviewed = reviewed; r.ProfitEstimate = reviewed ? r.RecordedDifference - extraCost : (decimal?)null;
    }

    public static string Text(AnnualSummary a, ZakatEstimate z)
    {
        // Amounts use Turkish grouping, so 1234.5 prints as "1.234,50 TL".
        var tr = CultureInfo.GetCultureInfo("tr-TR"); Func<decimal, string> money = x => x.ToString("N2", tr) + " TL";
        var s = new StringBuilder();
        s.AppendLine("RALVOTO — YIL SONU ÖZETİ / ZEKÂT YARDIMCISI");
        // GeneratedUtc is stored in UTC and shown in local time.
        s.AppendLine("İşletme: " + a.Business + " / Oluşturma: " + a.GeneratedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
        s.AppendLine(a.Year + " / 01.01 – " + a.Through.ToString("dd.MM.yyyy") + (a.Partial ? " (yıl henüz tamamlanmadı)" : ""));
        s.AppendLine("YIL ÖZETİ: Bu bölüm seçilen yılın kayıtlı faaliyetlerini gösterir. Tahsilat satıştan, ödeme alıştan farklıdır.");
        s.AppendLine("Satış (KDV hariç): " + money(a.Sales) + " / Satış iadesi: " + money(a.Returns));
        s.AppendLine("Alış (KDV hariç): " + money(a.Purchases) + " / Alış iadesi: " + money(a.PurchaseReturns));
        s.AppendLine("Net ürün/hizmet satışı = satış - satış iadesi: " + money(a.Sales - a.Returns));
        s.AppendLine("Net alış = alış - alış iadesi: " + money(a.Purchases - a.PurchaseReturns) + ". Stok alışı, tümü satılmadıkça doğrudan gider değildir.");
        s.AppendLine("Deftere kayıtlı gelir: " + money(a.Income) + " / gider: " + money(a.Expense));
        s.AppendLine("Defter gelir-gider farkı (kesin net kâr değil): " + money(a.RecordedDifference));
        s.AppendLine("Deftere girmemiş ek maliyet / gider: " + money(a.AdditionalCost));
        s.AppendLine("Hesap: defter gelir-gider farkı - yalnız deftere girmemiş ek maliyet/gider. Kayıtlı gideri ikinci kez eklemeyin.");
        s.AppendLine("Kullanıcının maliyet kontrolüne göre tahmini kâr / zarar: " + (a.ProfitEstimate.HasValue ? money(a.ProfitEstimate.Value) : "MALİYET KONTROLÜ TAMAMLANMADI"));
        s.AppendLine("Finans hesaplarına dış giriş: " + money(a.MoneyIn) + " / dış çıkış: " + money(a.MoneyOut) + " (iç kasa/banka/POS transferleri hariç)");
        s.AppendLine("Yıllık finans giriş/çıkışı para hareketidir; sermaye ve borç hareketi içerebilir, kâr anlamına gelmez.");
        s.AppendLine("ZEKÂT DEĞERLEME TARİHİ: " + a.ValuationDay.ToString("dd.MM.yyyy"));
        s.AppendLine("Kasa: " + money(a.Cash) + " / Banka: " + money(a.Bank) + " / POS: " + money(a.Pos));
        s.AppendLine("Kayıtlı alacak: " + money(a.Receivables) + " / Ticari borç bilgi tutarı: " + money(a.TradeDebts));
        // Without an estimate, only the summary and warnings are printed.
        if (z != null)
        {
            foreach (var row in z.Stocks) s.AppendLine("Stok: " + row.Item + " / " + row.Name + " / miktar " + row.Quantity.ToString(tr) + " / birim " + money(row.UnitPrice) + " / " + (row.Include ? "Dahil" : "Hariç"));
            s.AppendLine("STOK: Dahil satırların miktarı × onayladığınız birim satış değeri toplanır. Hariç satırlar hesaba girmez. Demirbaşlar bu listeye alınmaz.");
            s.AppendLine("Dahil stok değeri: " + money(z.StockValue) + " / işletme varlıkları: " + money(z.Assets));
            s.AppendLine("İşletme varlıkları = kasa + banka + POS + kayıtlı alacak - hariç alacak + dahil stok. POS alacağını ikinci kez kişisel varlık olarak eklemeyin.");
            s.AppendLine("Seçilen işletme borcu: " + money(z.Debts) + " / kişiye ait matrah: " + money(z.OwnedBase));
            s.AppendLine("Ortaklık payı: %" + z.OwnershipPercent.ToString(tr) + " / Zekât oranı: %" + z.RatePercent.ToString(tr));
            s.AppendLine("Ek kişisel varlık: " + money(z.PersonalAssets) + " / Kişisel borç: " + money(z.PersonalDebts) + " / Hariç alacak: " + money(z.ExcludedReceivables));
            s.AppendLine("Girilen 24 ayar gram altın fiyatı: " + money(z.GoldGramPrice));
            s.AppendLine("Nisap (80,18 g 24 ayar altın): " + money(z.Nisab));
            s.AppendLine("Kişisel matrah = en az 0 olmak üzere [(işletme varlığı - uygun işletme borcu) × ortaklık payı / 100] + ek kişisel varlık - kişisel borç.");
            s.AppendLine("Nisap = girilen 24 ayar gram altın fiyatı × 80,18. Nisap ve kamerî yıl şartı doğrulanırsa tahmin = kişisel matrah × seçilen zekât oranı / 100.");
            s.AppendLine("Zekât tahmini: " + (z.Amount.HasValue ? money(z.Amount.Value) : "HESAP TAMAMLANMADI"));
            s.AppendLine(z.Status);
        }
        foreach (var w in a.Warnings) s.AppendLine("BİLGİ: " + w);
        s.AppendLine("Bu rapor hesap yardımcısıdır; resmî mali tablo veya kişiye özel dinî hüküm değildir. Miladî yıl sonu kamerî yılın dolduğunu kendiliğinden göstermez. Borç vadelerini ve alacak niteliğini inceleyin.");
        s.AppendLine("Borç vadeleri: https://kurul.diyanet.gov.tr/tr/fetva/zekat-hesaplanirken-hangi-borclar-dusulur/0193c42d-6560-7a76-12d1-592d1e121565");
        s.AppendLine("Esaslar: https://kurul.diyanet.gov.tr/tr/fetva/ticaret-malinin-zekati-nasil-hesaplanir/0193c42d-65f7-72b4-634c-35750c38a3a9");
        return s.ToString();
    }
}
