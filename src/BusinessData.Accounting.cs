using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

public partial class BusinessData
{
    public static string EDocumentPreview(EDocumentRecord doc)
    {
        EInvoiceDraft d = WireJson.Decode<EInvoiceDraft>(doc.Snapshot);
        List<string> issues = EDocumentIssues(doc);
        // The preview always states it is not an official document; it lists local issues, or says
        // the basic local checks passed.
        return "RESMÎ BELGE DEĞİLDİR — BAĞLANTI HAZIRLIĞI\n" + doc.Kind + " / " + doc.Id + "\nKaynak: " + doc.SourceType + " / " + doc.Source + "\n" + d.Customer + "\nMatrah: " + d.Net.ToString("N2") + " TL\nKDV: " + d.Vat.ToString("N2") + " TL\nToplam: " + d.Gross.ToString("N2") + " TL\nDurum: " + doc.State + "\n\n" + (issues.Count == 0 ? "Yerel temel kontroller tamam. Resmî şema/sağlayıcı kabulü henüz yapılmadı." : string.Join("\n", issues)) + "\n\nGİB gönderimi, mali mühür, resmî numara ve alıcı mükellef sorgusu bağlı değil.";
    }

    public static string EDocumentExport(EDocumentRecord doc)
    {
        // OfficialDocument is fixed to false; shipment time is written in round-trip "O" format.
        return new XDocument(new XElement("SysaNixPreparation",
          new XAttribute("OfficialDocument","false"),
          new XAttribute("FormatVersion","1"),
          new XElement("Id",doc.Id),new XElement("Kind",doc.Kind),
          new XElement("State",doc.State),new XElement("Source",doc.Source),
          new XElement("SourceType",doc.SourceType),
          new XElement("UblFields",WireJson.Encode(doc.Ubl)),
          new XElement("BuyerGivenName",doc.BuyerGivenName),
          new XElement("BuyerFamilyName",doc.BuyerFamilyName),
          new XElement("SaleSnapshot",doc.Snapshot),
          new XElement("SellerSnapshot",doc.SettingsSnapshot),
          new XElement("BuyerSnapshot",doc.PartySnapshot),
          new XElement("ShipmentAddress",doc.ShipmentAddress),
          new XElement("ShipmentUtc",doc.ShipmentUtc.ToString("O")),
          new XElement("ZeroTaxCode",doc.ZeroTaxCode),
          new XElement("ZeroTaxReason",doc.ZeroTaxReason),
          new XElement("Note",doc.Note),
          new XElement("Vehicle",doc.Vehicle),new XElement("Driver",doc.Driver)))
          .ToString();
    }

    public List<FixedAssetCard> Assets { get { return assets; } set { assets = value; } }
    public decimal DepreciationAmount(FixedAssetCard a, int period)
    {
        if (period < 0 || period >= a.Months) throw new ArgumentException("Amortisman dönemi geçersiz.");
        decimal m = Math.Round(a.Cost / a.Months, 2, MidpointRounding.AwayFromZero);
        // The last period absorbs the rounding remainder so the shares sum exactly to Cost; e.g.
        // 100.00 over 3 months gives 33.33, 33.33 and 34.34? No: 100.00 - 33.33*2 = 33.34 for the
        // last month.
        return period == a.Months - 1 ? a.Cost - m * (a.Months - 1) : m;
    }
    public FixedAssetCard AcquireAsset(string name, decimal cost, DateTime acquired, DateTime start, int months, string assetAccount, string accumulated, string expense, string offset, string party, string center)
    {
        FixedAssetCard a = new FixedAssetCard { Id = Guid.NewGuid().ToString("N"), Name = name, Cost = cost, Acquired = acquired, StartMonth = new DateTime(start.Year, start.Month, 1), Months = months, AssetAccount = assetAccount, AccumulatedAccount = accumulated, ExpenseAccount = expense, OffsetAccount = offset, Party = party, Center = center };
        CheckAsset(a);
        // CheckAsset runs before the lock test and the posting, so an invalid card throws before
        // any voucher is added.
        DateTime? lock0 = LockedThrough(); if (lock0.HasValue && BusinessDay(acquired) <= lock0.Value) throw new ArgumentException("Edinim tarihi kilitli dönemde.");
        JournalVoucher v = PostJournal("DK-" + a.Id.Substring(0, 12), acquired, name + " / demirbaş edinimi", new List<JournalLine> { new JournalLine { Account = assetAccount, Debit = cost, Center = center }, new JournalLine { Account = offset, Party = party, Credit = cost, Center = center } });
        // Period -1 marks the acquisition voucher; depreciation vouchers use 0 to Months-1.
        v.Asset = a.Id; v.AssetPeriod = -1; a.AcquisitionVoucher = v.Id; Assets.Add(a); return a;
    }
    public JournalVoucher DepreciateAsset(string id)
    {
        FixedAssetCard a = Assets.First(x => x.Id == id); if (a.Cancelled) throw new ArgumentException("İptal demirbaşa amortisman ayrılamaz.");
        // The next period is the count of live depreciation vouchers, so periods must be posted
        // and cancelled strictly in order from the latest back; CancelJournal enforces that
        // reverse order.
        int period = Journals.Count(x => x.Asset == id && !x.Cancelled && x.AssetPeriod >= 0);
        if (period >= a.Months) throw new ArgumentException("Demirbaş tamamen amorti edildi.");
        // The voucher is dated the last day of the period's month, e.g. start 1 March, period 0
        // gives 31 March; it cannot be posted until that day has arrived.
        DateTime d = BusinessDay(a.StartMonth).AddMonths(period + 1).AddDays(-1); if (d > DateTime.Today) throw new ArgumentException("Amortisman ayı henüz tamamlanmadı.");
        DateTime? lock0 = LockedThrough(); if (lock0.HasValue && d <= lock0.Value) throw new ArgumentException("Amortisman tarihi kilitli dönemde.");
        decimal amount = DepreciationAmount(a, period);
        JournalVoucher v = PostJournal("AM-" + Guid.NewGuid().ToString("N").Substring(0, 16), d, a.Name + " / " + d.ToString("yyyy-MM"), new List<JournalLine> { new JournalLine { Account = a.ExpenseAccount, Debit = amount, Center = a.Center }, new JournalLine { Account = a.AccumulatedAccount, Credit = amount, Center = a.Center } });
        v.Asset = id; v.AssetPeriod = period; return v;
    }
    public decimal AccumulatedDepreciation(string id)
    {
        // Only vouchers touching the accumulated-depreciation account are counted, and their whole
        // TL debit total is summed, which for a two-line voucher equals the month's amount.
        string account = Assets.Where(a => a.Id == id).Select(a => a.AccumulatedAccount).FirstOrDefault();
        return Journals.Where(x => x.Asset == id && x.AssetPeriod >= 0 && !x.Cancelled && x.Lines.Any(l => l.Account == account)).Sum(x => x.Lines.Sum(l => l.TryDebit));
    }
    public void CancelAsset(string id)
    {
        // The acquisition can be cancelled only once every depreciation voucher has been
        // cancelled.
        FixedAssetCard a = Assets.First(x => x.Id == id); if (a.Cancelled || Journals.Any(x => x.Asset == id && !x.Cancelled && x.AssetPeriod >= 0)) throw new ArgumentException("Önce amortisman fişlerini son aydan geriye iptal edin.");
        JournalVoucher v = Journals.First(x => x.Asset == id && x.AssetPeriod == -1);
        CheckJournalCancellation(v); v.Cancelled = true; a.Cancelled = true;
    }
    private void CheckJournalCancellation(JournalVoucher v)
    {
        if (v.Cancelled) throw new ArgumentException("Fiş zaten iptal.");
        if (CashShifts.Any(x => x.Source == v.Id)) throw new ArgumentException("Kapanmış vardiyanın fişi iptal edilemez.");
        DateTime? lock0 = LockedThrough(); if (lock0.HasValue && BusinessDay(v.Date) <= lock0.Value) throw new ArgumentException("Önce kilitli dönemi gerekçeyle açın.");
    }
    private void CheckAsset(FixedAssetCard a)
    {
        if (a == null || string.IsNullOrWhiteSpace(a.Id) || string.IsNullOrWhiteSpace(a.Name) || a.Name.Length > 200 || a.Cost <= 0 || a.Cost > 1000000000 || a.Cost != Math.Round(a.Cost, 2) || a.Months < 1 || a.Months > 600 || a.Acquired == default(DateTime) || BusinessDay(a.Acquired) > DateTime.Today || a.StartMonth == default(DateTime) || BusinessDay(a.StartMonth).Day != 1 || BusinessDay(a.StartMonth) < new DateTime(BusinessDay(a.Acquired).Year, BusinessDay(a.Acquired).Month, 1) || !Chart.Any(x => x.Id == a.AssetAccount) || !Chart.Any(x => x.Id == a.AccumulatedAccount) || a.AssetAccount == a.AccumulatedAccount || FinanceCards.Any(x => x.Id == a.AssetAccount) || a.AssetAccount == "120 Cari" || a.AccumulatedAccount == "120 Cari" || !Chart.Any(x => x.Id == a.ExpenseAccount) || (!LiquidAccount(a.OffsetAccount) && a.OffsetAccount != "320 Tedarikçi") || (a.OffsetAccount == "320 Tedarikçi" && !Parties.Any(x => x.Id == a.Party)) || (a.OffsetAccount != "320 Tedarikçi" && !string.IsNullOrEmpty(a.Party)) || !(string.IsNullOrEmpty(a.Center) || CostCenters.Contains(a.Center)))
            throw new InvalidDataException("Demirbaş tutar, tarih, ömür, hesap veya cari bilgisi geçersiz.");
        // The per-month share must be at least one kuruş and the final month, which takes the
        // remainder, must stay positive; e.g. cost 0.01 over 2 months rounds to 0.01 a month and
        // leaves 0.00 for the last.
        if (Math.Round(a.Cost / a.Months, 2, MidpointRounding.AwayFromZero) <= 0 || DepreciationAmount(a, a.Months - 1) <= 0) throw new InvalidDataException("Tutar/ömür için kuruş hassasiyetinde pozitif aylık dağılım oluşmuyor.");
    }
    public void ValidateAssets()
    {
        if (Assets == null || Assets.Any(x => x == null) || Assets.Select(x => x.Id).Distinct().Count() != Assets.Count) throw new InvalidDataException("Demirbaş kayıtları geçersiz.");
        foreach (FixedAssetCard a in Assets)
        {
            CheckAsset(a);
            JournalVoucher v = Journals.FirstOrDefault(x => x.Id == a.AcquisitionVoucher);
            if (v == null || v.Asset != a.Id || v.AssetPeriod != -1 || v.Cancelled != a.Cancelled) throw new InvalidDataException("Demirbaş edinim bağlantısı geçersiz.");
            List<JournalVoucher> n = Journals.Where(x => x.Asset == a.Id && !x.Cancelled && x.AssetPeriod >= 0).OrderBy(x => x.AssetPeriod).ToList();
            // Live depreciation vouchers, sorted by period, must number 0, 1, 2 and so on with no
            // gaps, and a cancelled asset may have none left.
            if (a.Cancelled && n.Count > 0 || n.Where((x, i) => x.AssetPeriod != i).Any()) throw new InvalidDataException("Amortisman ayları sıralı ve kesintisiz olmalı.");
        }
        foreach (JournalVoucher v in Journals)
        {
            // A voucher with no asset link must keep AssetPeriod at -1, so that -1 marks both
            // ordinary vouchers and acquisitions.
            if (string.IsNullOrEmpty(v.Asset)) { if (v.AssetPeriod != -1) throw new InvalidDataException("Amortisman kaynağı eksik."); continue; }
            FixedAssetCard a = Assets.FirstOrDefault(x => x.Id == v.Asset); if (a == null || v.AssetPeriod < -1 || v.AssetPeriod >= a.Months || v.Lines.Count != 2) throw new InvalidDataException("Demirbaş fiş kaynağı geçersiz.");
            bool acq = v.AssetPeriod == -1; decimal amount = acq ? a.Cost : DepreciationAmount(a, v.AssetPeriod);
            DateTime d = acq ? BusinessDay(a.Acquired) : BusinessDay(a.StartMonth).AddMonths(v.AssetPeriod + 1).AddDays(-1);
            var l0 = v.Lines[0]; var l1 = v.Lines[1];
            // Each asset voucher must match exactly what AcquireAsset or DepreciateAsset would
            // post from the card's frozen cost, dates and accounts: two TRY lines at rate 1, debit
            // first, the supplier party only on the acquisition credit line.
            if (acq && v.Id != a.AcquisitionVoucher || BusinessDay(v.Date) != d || l0.Account != (acq ? a.AssetAccount : a.ExpenseAccount) || l1.Account != (acq ? a.OffsetAccount : a.AccumulatedAccount) || l0.Debit != amount || l0.Credit != 0 || l1.Credit != amount || l1.Debit != 0 || l0.Rate != 1 || l1.Rate != 1 || l0.Currency != "TRY" || l1.Currency != "TRY" || l0.Center != a.Center || l1.Center != a.Center || !string.IsNullOrEmpty(l0.Party) || l1.Party != (acq ? a.Party : null)) throw new InvalidDataException("Demirbaş fişi donmuş maliyet/tarih/hesap planıyla uyuşmuyor.");
        }
    }
    public static void ValidateAssetChanges(BusinessData old, BusinessData next, bool admin)
    {
        // Without admin rights any difference in the serialised asset list, including a new card,
        // is refused.
        if (!admin && WireJson.Encode(old.Assets) != WireJson.Encode(next.Assets)) throw new UnauthorizedAccessException("Demirbaş için yönetici gerekli.");
        foreach (FixedAssetCard a in old.Assets) {
            FixedAssetCard b = next.Assets.FirstOrDefault(x => x.Id == a.Id); if (b == null) throw new ArgumentException("Demirbaş geçmişi silinemez.");
            // Copying the old Cancelled flag onto a clone lets cancellation be the only field
            // allowed to differ; any other change to cost, life or accounts fails the comparison.
            FixedAssetCard clone = WireJson.Clone(b); clone.Cancelled = a.Cancelled;
            // A cancelled asset cannot be reopened.
            if (WireJson.Encode(clone) != WireJson.Encode(a) || (a.Cancelled && !b.Cancelled)) throw new ArgumentException("Demirbaş maliyeti/ömrü değiştirilemez veya yeniden açılamaz.");
        }
        // Assets may be cancelled only after they exist in the old data, never created already
        // cancelled.
        if (next.Assets.Any(x => x.Cancelled && !old.Assets.Any(y => y.Id == x.Id))) throw new ArgumentException("Yeni demirbaş iptal durumunda olamaz.");
    }
    public List<LedgerAccount> Chart { get { return ledgerAccounts; } set { ledgerAccounts = value; } }
    public List<JournalVoucher> Journals { get { return vouchers; } set { vouchers = value; } }
    public List<string> CostCenters { get { return costCenters; } set { costCenters = value; } }
    private void InitLedger()
    {
        // Account class comes from the leading digit of the code: 3 liability, 5 equity, 6 income,
        // 7 expense, anything else asset.
        Chart = Accounts.Select(x => new LedgerAccount { Id = x, Name = x, Class = x.StartsWith("3") ? "Borç" : x.StartsWith("5") ? "Özkaynak" : x.StartsWith("6") ? "Gelir" : x.StartsWith("7") ? "Gider" : "Varlık" }).ToList(); Journals = new List<JournalVoucher>(); CostCenters = new List<string>(); Assets = new List<FixedAssetCard>(); Chart.Add(new LedgerAccount { Id = "253 Tesis makine", Name = "Tesis makine ve cihazlar", Class = "Varlık" }); Chart.Add(new LedgerAccount { Id = "257 Birikmiş amortisman", Name = "Birikmiş amortismanlar", Class = "Varlık" });
    }
    public IEnumerable<string> LedgerAccountIds() { return Chart.Select(x => x.Id).Concat(FinanceCards.Select(x => x.Id)).Distinct(); }
    /// <summary>
    /// Ids must be unique across chart and finance cards, and may not contain '|'.
    /// </summary>
    public void AddLedgerAccount(string id, string name, string classification)
    { if (string.IsNullOrWhiteSpace(id) || id.Length > 80 || id.Contains("|") || string.IsNullOrWhiteSpace(name) || name.Length > 200 || !AccountClasses.Contains(classification) || LedgerAccountIds().Contains(id)) throw new ArgumentException("Benzersiz hesap kodu, ad ve sınıf gerekli."); Chart.Add(new LedgerAccount { Id = id, Name = name, Class = classification }); }
    public void AddCostCenter(string name) { if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || CostCenters.Contains(name)) throw new ArgumentException("Benzersiz masraf merkezi adı gerekli."); CostCenters.Add(name); }
    public JournalVoucher PostJournal(string number, DateTime date, string note, List<JournalLine> lines)
    {
        // Lines are cloned so later edits to the caller's list do not alter the posted voucher.
        JournalVoucher v = new JournalVoucher { Id = Guid.NewGuid().ToString("N"), Number = number, Date = date, Note = note, CreatedUtc = DateTime.UtcNow, Lines = WireJson.Clone(lines) };
        DateTime? lock0 = LockedThrough(); if (lock0.HasValue && BusinessDay(date) <= lock0.Value) throw new ArgumentException("Fiş tarihi kilitli döneme ait.");
        // The number is checked against every voucher, cancelled ones included, so a cancelled
        // number cannot be reused.
        CheckJournal(v); if (Journals.Any(x => x.Number == number)) throw new ArgumentException("Fiş numarası zaten var."); Journals.Add(v); return v;
    }
    public void CancelJournal(string id)
    {
        JournalVoucher v = Journals.First(x => x.Id == id);
        if (!string.IsNullOrEmpty(v.OutsideBatch)) throw new ArgumentException("Fason bedeli için fason mamul dönüşünü birlikte iptal edin.");
        // Acquisition vouchers go through CancelAsset so the card and voucher are cancelled
        // together; depreciation vouchers must be cancelled latest month first.
        if (!string.IsNullOrEmpty(v.Asset)) { if (v.AssetPeriod < 0) throw new ArgumentException("Edinim fişi için demirbaş ekranından iptal kullanın."); if (Journals.Any(x => x.Asset == v.Asset && !x.Cancelled && x.AssetPeriod > v.AssetPeriod)) throw new ArgumentException("Önce sonraki amortisman aylarını iptal edin."); }
        if (v.Cancelled) throw new ArgumentException("Fiş zaten iptal.");
        if (CashShifts.Any(x => x.Source == v.Id)) throw new ArgumentException("Kapanmış vardiyanın fişi iptal edilemez.");
        DateTime? lock0 = LockedThrough(); if (lock0.HasValue && BusinessDay(v.Date) <= lock0.Value) throw new ArgumentException("Önce kilitli dönemi gerekçeyle açın.");
        // The cancellation is applied first so the refund-funding history check sees it, and is
        // rolled back if that check throws.
        v.Cancelled = true; try { CheckRefundFundingHistory(); } catch { v.Cancelled = false; throw; }
    }
    private void CheckJournal(JournalVoucher v)
    {
        if (v == null || string.IsNullOrWhiteSpace(v.Id) || string.IsNullOrWhiteSpace(v.Number) || v.Number.Length > 60 || v.Date == default(DateTime) || BusinessDay(v.Date) > DateTime.Today || (v.Note != null && v.Note.Length > 1000) || v.Lines == null || v.Lines.Count < 2 || v.Lines.Count > 200) throw new InvalidDataException("Muhasebe fişi başlığı veya satır sayısı geçersiz.");
        foreach (JournalLine l in v.Lines)
        {
            // Each line must carry exactly one positive side, at most 2 decimals, a three-letter
            // upper-case currency, and a rate of exactly 1 when the currency is TRY.
            if (l == null || !LedgerAccountIds().Contains(l.Account) || l.Debit < 0 || l.Credit < 0 || (l.Debit > 0) == (l.Credit > 0) || l.Debit != Math.Round(l.Debit, 2) || l.Credit != Math.Round(l.Credit, 2) || l.Debit > 1000000000 || l.Credit > 1000000000 || l.Rate <= 0 || l.Rate > 1000000 || l.Rate != Math.Round(l.Rate, 6) || l.Currency == null || l.Currency.Length != 3 || l.Currency.Any(c => c < 'A' || c > 'Z') || (l.Currency == "TRY" && l.Rate != 1) || l.TryDebit + l.TryCredit <= 0 || !(string.IsNullOrEmpty(l.Center) || CostCenters.Contains(l.Center))) throw new InvalidDataException("Fiş hesabı, tutarı, dövizi, kuru veya masraf merkezi geçersiz.");
            bool party = l.Account == "120 Cari" || l.Account == "320 Tedarikçi";
            if (party ? !Parties.Any(x => x.Id == l.Party) : !string.IsNullOrEmpty(l.Party)) throw new InvalidDataException("120/320 satırında cari gerekli; diğer hesap satırlarında cari seçilmez.");
            if (FinanceCards.Any(x => x.Id == l.Account) && l.Currency != "TRY") throw new InvalidDataException("Bu kasa TL sayılır; döviz için ayrı analitik hesap tanımlayın.");
        }
        // Balance is checked on TRY-converted amounts, so foreign-currency lines must still net to
        // zero in TL.
        if (v.Lines.Sum(x => x.TryDebit) != v.Lines.Sum(x => x.TryCredit) || v.Lines.Sum(x => x.TryDebit) <= 0) throw new InvalidDataException("Fişin TL borç ve alacak toplamı eşit ve pozitif olmalı.");
    }
    public IEnumerable<BookRow> BookRows()
    {
        decimal r = 0; foreach (string id in LedgerAccountIds())
        {
            // The whole listing stops if any collection is null; the check sits inside the loop,
            // so it runs for every account.
            if (Journals == null || Chart == null || FinanceCards == null) yield break;
            // The running balance restarts at zero for each account and is debit minus credit in
            // TL; accounts missing from the chart show their id as name.
            // Journal lines and the movements of live entries on the account, in date order, with
            // the running balance of debit minus credit in TL.
            r = 0; List<BookRow> rows =
                Journals.Where(j => !j.Cancelled).SelectMany(j => j.Lines.Where(l => l.Account == id).Select(l => new BookRow { Source = j.Id, Number = j.Number, Account = id, Party = l.Party, Center = l.Center, Currency = l.Currency, Rate = l.Rate, Note = j.Note, Date = j.Date, Debit = l.TryDebit, Credit = l.TryCredit, NativeDebit = l.Debit, NativeCredit = l.Credit }))
                .Concat(Entries.Where(e => !e.Cancelled).SelectMany(e => Movements(e).Where(m => m.Account == id).Select(m => new BookRow { Source = e.Id, Number = e.DocumentNo ?? e.Id, Account = id, Party = e.Party, Currency = "TRY", Rate = 1, Note = e.Type + " / " + e.Note, Date = e.Date, Debit = m.Debit, Credit = m.Credit, NativeDebit = m.Debit, NativeCredit = m.Credit })))
                .OrderBy(e => e.Date).ThenBy(e => e.Number).ToList();
            foreach (BookRow e in rows)
            {
                r += e.Debit - e.Credit;
                yield return e;
            }
        }
    }
    public IEnumerable<AccountMovement> AllMovements()
    {
        return BookRows().Select(x => new AccountMovement { Account = x.Account, Debit = x.Debit, Credit = x.Credit });
    }
    public IEnumerable<Entry> PartyActivity(string id)
    {
        // The party's live entries, then its journal lines as accounting links whose delta is the
        // TL debit minus credit. Entries name the party by name or id.
        PartyCard card = Parties.FirstOrDefault(x => x.Id == id || x.Name == id); if (card == null) yield break;
        foreach (Entry e in Entries.Where(x => !x.Cancelled && (x.Party == card.Name || x.Party == card.Id))) yield return e;
        foreach (JournalVoucher j in Journals.Where(x => !x.Cancelled).OrderBy(x => x.Date).ThenBy(x => x.Number))
            foreach (JournalLine l in j.Lines.Where(x => x.Party == card.Id))
                yield return new Entry { Id = j.Id, Type = "Muhasebe bağlantısı", Date = j.Date, DocumentNo = j.Number, Party = l.Party, Note = j.Note, JournalDelta = l.TryDebit - l.TryCredit };
    }
}
