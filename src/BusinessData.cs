using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
public partial class BusinessData
{
    public void CheckAdvanceCancellation(List<Entry> affected)
    {
        var ids = new HashSet<string>(affected.Select(x => x.Id));
        var docs = new HashSet<string>(affected.Where(x => x.Type == "Satış" || x.Type == "Alış").Select(DocumentKey));
        // A live entry outside the cancelled set that still depends on it blocks cancellation. This
        // covers an advance use pointing at a cancelled id, or a settlement pointing at a
        // cancelled sale or purchase document.
        if (Entries.Any(x => !x.Cancelled && !ids.Contains(x.Id) && ((!string.IsNullOrEmpty(x.AdvanceOf) && ids.Contains(x.AdvanceOf)) || ((x.Type == "Müşteri avans mahsubu" || x.Type == "Tedarikçi avans mahsubu") && docs.Contains(x.SettlementDocument))))) throw new ArgumentException("Önce bağlı avans mahsubunu veya avans iadesini iptal edin.");
    }
    public void ValidateAdvances()
    {
        foreach (Entry e in Entries)
        {
            bool advance = AdvanceTypes.Contains(e.Type), applied = e.Type.EndsWith("mahsubu", StringComparison.Ordinal), refund = e.Type.EndsWith("iadesi", StringComparison.Ordinal);
            if (!advance && (!string.IsNullOrEmpty(e.AdvanceOf) || !string.IsNullOrEmpty(e.SettlementDocument))) throw new InvalidDataException("Avans bağlantısı başka hareket türüne eklenemez.");
            if (!advance) continue; if (!applied && !refund) { if (!string.IsNullOrEmpty(e.AdvanceOf) || !string.IsNullOrEmpty(e.SettlementDocument)) throw new InvalidDataException("İlk avans kaydında mahsup kaynağı olamaz."); continue; }
            var source = Entries.FirstOrDefault(x => x.Id == e.AdvanceOf);
            // A live application or refund cannot point at a cancelled advance, and it cannot be
            // dated before its source.
            if (source == null || source.Party != e.Party || BusinessDay(e.Date) < BusinessDay(source.Date) || (!e.Cancelled && source.Cancelled)) throw new InvalidDataException("Avansın kaynak bağlantısı geçersiz.");
        }
        // Only live initial advances are checked. Remaining equals the amount minus non-cancelled
        // applications and refunds, so 1000 with 600 and 500 used gives -100, which is rejected.
        foreach (Entry e in Entries.Where(x => !x.Cancelled && (x.Type == "Müşteri avansı" || x.Type == "Tedarikçi avansı"))) if (AdvanceRemaining(e.Id) < 0) throw new InvalidDataException("Avansın kalanından fazla kullanım var.");
    }
    public decimal AdvanceRemaining(string id)
    {
        var source = Entries.FirstOrDefault(x => x.Id == id && !x.Cancelled) ?? throw new ArgumentException("Etkin avans kaydı bulunamadı.");
        // Cancelled uses are excluded, so cancelling an application restores the remaining
        // balance.
        return source.Amount - Entries.Where(x => x.AdvanceOf == id && !x.Cancelled).Sum(x => x.Amount);
    }
    private void PrepareAdvance(Entry e)
    {
        bool customer = e.Type.StartsWith("Müşteri", StringComparison.Ordinal), applied = e.Type.EndsWith("mahsubu", StringComparison.Ordinal), refund = e.Type.EndsWith("iadesi", StringComparison.Ordinal);
        // Applied and refunded advances inherit the party from their source, and their date is
        // raised to the source date if earlier. The amount must be positive and within what the
        // source still has unused.
        if (applied || refund) { var source = Entries.FirstOrDefault(x => x.Id == e.AdvanceOf); if (source == null || BusinessDay(e.Date) < BusinessDay(source.Date) || e.Amount <= 0 || e.Amount > AdvanceRemaining(source.Id)) throw new ArgumentException("Avans kaynağı, tarih veya kalan tutar geçersiz."); e.Party = source.Party; if (e.Date < source.Date) e.Date = source.Date; }
        if (!Parties.Any(x => x.Id == e.Party || x.Name == e.Party)) throw new ArgumentException("Avans için cari seçin.");
        if (!applied && !LiquidAccount(e.FinanceAccount)) throw new ArgumentException("Avans için kasa veya banka hesabı seçin.");
        // A settlement must match a non-cancelled sale (customer) or purchase (supplier) of the
        // same party. Its date is moved to the latest document date so it never precedes the
        // document it settles.
        if (applied) { var docs = DocumentEntries(e.SettlementDocument); if (docs[0].Party != e.Party || docs[0].Type != (customer ? "Satış" : "Alış") || docs.Any(x => x.Cancelled)) throw new ArgumentException("Avans mahsubu belge/cari/tarih ile eşleşmiyor."); if (e.Date < docs.Max(x => x.Date)) e.Date = docs.Max(x => x.Date); e.Debit = customer ? ReceivedAdvanceAccount : "320 Tedarikçi"; e.Credit = customer ? "120 Cari" : GivenAdvanceAccount; }
        else if (customer) { e.Debit = refund ? ReceivedAdvanceAccount : e.FinanceAccount; e.Credit = refund ? e.FinanceAccount : ReceivedAdvanceAccount; }
        else { e.Debit = refund ? e.FinanceAccount : GivenAdvanceAccount; e.Credit = refund ? GivenAdvanceAccount : e.FinanceAccount; }
        // Advances carry no VAT; these fields are cleared regardless of input.
        e.VatRate = 0; e.NetAmount = 0; e.VatAmount = 0; e.TaxIncluded = false;
    }
    public Entry ApplyAdvance(string advance, string document, decimal amount, DateTime date)
    {
        // A negative document balance is treated as zero, so no settlement is allowed once the
        // document is fully paid.
        if (amount > Math.Max(0, DocumentBalance(document))) throw new ArgumentException("Avans mahsubu belgenin açık tutarını aşamaz.");
        // The settlement is posted and allocated on a serialized clone first; only if both succeed
        // are the entry and allocation record added to this instance, so a failure leaves the live
        // data unchanged.
        var source = Entries.First(x => x.Id == advance); var test = WireJson.Clone(this);
        var settlement = new Entry { Id = Guid.NewGuid().ToString("N"), Group = Guid.NewGuid().ToString("N"), Type = source.Type == "Müşteri avansı" ? "Müşteri avans mahsubu" : "Tedarikçi avans mahsubu", AdvanceOf = advance, SettlementDocument = document, Date = date, Amount = amount, Note = "Avansın belgeye mahsubu" };
        test.Post(settlement);
        var record = test.Allocate(settlement.Id, document, amount, date);
        // The settlement is added directly rather than through Post here, so it is never validated
        // twice against the live data.
        Entries.Add(settlement); Settlements.Add(record); return settlement;
    }
    public List<PartyCard> Parties { get => parties; set => parties = value; }
    public string Business { get => profileName; set => profileName = value; }
    public EDocumentSettings EDocumentSettings = new EDocumentSettings();
    public List<EDocumentRecord> EDocuments = new List<EDocumentRecord>();
    public List<EDocumentEvent> EDocumentHistory = new List<EDocumentEvent>();
    public BusinessData()
    {
        VatCategoryDefaults = new List<VatCategoryDefault>(); VatChanges = new List<VatChangeEvent>();
        Items = new List<ItemCard>();
        Parties = new List<PartyCard>();
        Entries = new List<Entry>();
        Services = new List<ServiceCard>();
        Business = "Deneme işletmesi"; Drafts = new List<CartDraft>(); Plans = new List<TradePlan>(); Settlements = new List<Settlement>(); ServiceCases = new List<ServiceCase>(); PeriodLocks = new List<PeriodLockEvent>();
        CashShifts = new List<CashShift>(); Recipes = new List<ProductRecipe>(); ProductionJobs = new List<ProductionJob>();
        InitDefinitions(); InitLedger();
        ScaleRules = new List<ScaleBarcodeRule>(); QualityEvents = new List<StockQualityEvent>(); OutsideOrders = new List<OutsideOrder>();
    }
    public static BusinessData Seed()
    {
        BusinessData b = new BusinessData();
        b.Items.Add(new ItemCard { Id = "ST-001", Name = "USB-C kablo (örnek)", Barcode = "8690000000011", Price = 150, Opening = 42 });
        b.Items.Add(new ItemCard { Id = "ST-002", Name = "Kablosuz mouse (örnek)", Barcode = "8690000000028", Price = 325, Opening = 18 });
        b.Items.Add(new ItemCard { Id = "ST-003", Name = "A4 kağıt (örnek)", Barcode = "8690000000035", Price = 210, Opening = 30 });
        b.Parties.Add(new PartyCard { Id = "CR-001", Name = "Örnek müşteri", Type = "Müşteri", Phone = "" });
        b.Parties.Add(new PartyCard { Id = "CR-002", Name = "Örnek tedarikçi", Type = "Tedarikçi", Phone = "" });
        foreach (Entry e in b.Entries) if ((e.Type == "Satış" || e.Type == "Alış") && e.VatRate == 0 && e.NetAmount == 0 && e.VatAmount == 0) e.NetAmount = e.Amount;
        b.Validate();
        return b;
    }
    public decimal Stock(string item, string depot)
    {
        if (!Warehouses.Any(x => x.Id == depot)) throw new ArgumentException("Depo bulunamadı.");
        ItemCard ic = null; decimal value = 0;
        // Opening quantities count only in the "Merkez" depot.
        if (depot == "Merkez") { ic = Items.First(x => x.Id == item); value = ic.Opening; }
        foreach (Entry e in Entries.Where(x => !x.Cancelled)) {
            if (e.Item == item && ProductionTypes.Contains(e.Type)) { if (e.Type == "Üretim girişi" && e.To == depot) value += e.Qty; if (e.Type != "Üretim girişi" && e.From == depot) value -= e.Qty; }
            if (ic == null) ic = Items.First(x => x.Id == item);
            // Service-only items always report zero, but only once an entry exists; with no
            // entries the Merkez opening is still returned.
            if (ic.ServiceOnly) return 0;
            if (e.Item == item) { if ((e.Type == "Satış" || e.Type == "Depo transferi" || e.Type == "Alış iadesi") && e.From == depot) value -= e.Qty; if ((e.Type == "Alış" || e.Type == "Üretim" || e.Type == "Depo transferi" || e.Type == "Satış iadesi") && e.To == depot) value += e.Qty; }
            // Production consumes raw material from the source depot in addition to adding the
            // product.
            if (e.Type == "Üretim" && e.Material == item && e.From == depot) value -= e.MaterialQty;
        }
        return value;
    }
    public decimal PartyBalance(string id) { return PartyActivity(id).Sum(e => PartyDelta(e)); }
    public decimal Account(string id) { return DebitTotal(id) - CreditTotal(id); }
    public void Post(Entry e)
    {
        // JournalDelta must arrive as zero; a caller-supplied value is rejected rather than
        // trusted.
        if (e != null && e.JournalDelta != 0) throw new ArgumentException("Muhasebe bağlantısı yalnız defterden hesaplanır.");
        if (e == null || string.IsNullOrWhiteSpace(e.Id) || Entries.Any(x => x.Id == e.Id)) throw new ArgumentException("Tekrarlanan / boş işlem kimliği.");
        // The upper bound is the last tick of tomorrow, so entries up to one day ahead are
        // accepted.
        if (e.Date == default(DateTime) || e.Date > DateTime.Today.AddDays(1).AddTicks(-1)) throw new ArgumentException("İşlem tarihi geçersiz.");
        if (!string.IsNullOrEmpty(e.CashShift) && CashShifts.Any(x => x.Id == e.CashShift && x.Closed)) throw new ArgumentException("Kapanmış vardiyaya yeni hareket bağlanamaz; açık vardiyayı kontrol edin.");
        // Comparison is on the business day, so any entry whose day falls on or before the lock
        // cutoff is refused, whatever its time of day.
        var cutoff = LockedThrough(); if (cutoff.HasValue && BusinessDay(e.Date) <= cutoff.Value) throw new ArgumentException("Bu işlem kilitli döneme ait; önce gerekçeyle dönemi yeniden açın.");
        if (e.Note != null && e.Note.Length > 1000) throw new ArgumentException("Açıklama çok uzun.");
        // The type whitelist runs before any Prepare step, so unknown types never reach account
        // assignment.
        if (!(new[] { "Satış", "Alış", "Tahsilat", "Ödeme", "Depo transferi", "Banka yatırma", "Banka çekme", "Üretim", "Muhasebe fişi", "Gelir", "Gider", "Satış iadesi", "İade ödemesi", "Kart tahsilatı", "Alış iadesi", "Tedarikçi iade tahsilatı" }.Contains(e.Type) || ProductionTypes.Contains(e.Type) || AdvanceTypes.Contains(e.Type))) throw new ArgumentException("İşlem türü geçersiz.");
        if (ProductionTypes.Contains(e.Type)) PrepareProductionEntry(e);
        if (AdvanceTypes.Contains(e.Type)) PrepareAdvance(e);
        if (e.Type == "Tedarikçi iade tahsilatı") PrepareSupplierRefund(e);
        if (e.Type == "Alış iadesi") PreparePurchaseReturn(e);
        if (e.Type == "Satış iadesi") PrepareReturn(e);
        if (e.Type == "İade ödemesi") PrepareRefund(e);
        if (e.Type == "Satış" || e.Type == "Alış" || e.Type == "Depo transferi" || e.Type == "Üretim") {
            if (Items.Any(x => x.Id == e.Item && x.ServiceOnly) && e.Type != "Satış") throw new ArgumentException("Hizmet kartı yalnız satış/işçilik satırı olabilir.");
            if (!Items.Any(x => x.Id == e.Item) || e.Qty <= 0 || e.Qty != Math.Round(e.Qty, 2) || e.Qty > 1000000m || e.Price < 0 || e.Price > 100000000) throw new ArgumentException("Ürün, miktar veya fiyat geçersiz.");
            // For sales and purchases the caller's Amount is overwritten by the tax calculation;
            // only Price, Qty, Discount, VatRate and TaxIncluded matter. Example: 2 × 150 with no
            // discount gives a gross of 300 before VAT handling.
            if (e.Type == "Satış" || e.Type == "Alış") { var t = TaxMath.Calculate(e.Price * e.Qty, e.Discount, e.VatRate, e.TaxIncluded); e.Amount = t.Gross; e.NetAmount = t.Net; e.VatAmount = t.Vat; }
        }
        if (new[] { "Satış", "Alış", "Tahsilat", "Ödeme", "İade ödemesi", "Kart tahsilatı" }.Contains(e.Type) && !Parties.Any(x => x.Id == e.Party || x.Name == e.Party)) throw new ArgumentException("Cari hesap seçin.");
        if (e.Type == "Satış" || e.Type == "Depo transferi" || e.Type == "Üretim") { if (!Warehouses.Any(x => x.Id == e.From)) throw new ArgumentException("Kaynak depo geçersiz."); }
        if (e.Type == "Alış" || e.Type == "Depo transferi" || e.Type == "Üretim") { if (!Warehouses.Any(x => x.Id == e.To)) throw new ArgumentException("Hedef depo geçersiz."); }
        // Service-only items skip the stock check because Stock always reports zero for them.
        if ((e.Type == "Satış" || e.Type == "Depo transferi" || e.Type == "Alış iadesi") && !Items.Any(x => x.Id == e.Item && x.ServiceOnly) && Stock(e.Item, e.From) < e.Qty) throw new ArgumentException("Kaynak depoda yeterli stok yok.");
        if (e.Type == "Depo transferi" && e.From == e.To) throw new ArgumentException("Kaynak ve hedef farklı olmalı.");
        if (e.Type == "Üretim" && (!Items.Any(x => x.Id == e.Material) || e.Material == e.Item || e.MaterialQty <= 0 || e.MaterialQty > 1000000 || Stock(e.Material, e.From) < e.MaterialQty)) throw new ArgumentException("Üretim için farklı ve yeterli hammadde seçin.");
        switch (e.Type) {
            case "Kart tahsilatı": e.FinanceAccount = CaptureFinance(e.FinanceAccount, e.Debit, "POS"); e.Debit = e.FinanceAccount; e.Credit = "120 Cari"; break;
            case "İade ödemesi": e.FinanceAccount = CaptureFinance(e.FinanceAccount, e.Credit, "Kasa"); e.Debit = "120 Cari"; e.Credit = e.FinanceAccount; break;
            case "Gelir": if (!LiquidAccount(e.Debit)) throw new ArgumentException("Gelir hesabı geçersiz."); e.Credit = "679 Diğer Gelir"; break;
            case "Gider": if (!LiquidAccount(e.Credit)) throw new ArgumentException("Gider hesabı geçersiz."); e.Debit = "770 Gider"; break;
            case "Satış": e.Debit = "120 Cari"; e.Credit = "600 Satış"; break;
            case "Alış": e.Debit = "153 Stok"; e.Credit = "320 Tedarikçi"; break;
            case "Tahsilat": e.FinanceAccount = CaptureFinance(e.FinanceAccount, e.Debit, "Kasa"); e.Debit = e.FinanceAccount; e.Credit = "120 Cari"; break;
            case "Ödeme": e.FinanceAccount = CaptureFinance(e.FinanceAccount, e.Credit, "Kasa"); e.Debit = "320 Tedarikçi"; e.Credit = e.FinanceAccount; break;
            case "Banka yatırma": e.CashAccount = CaptureFinance(e.CashAccount, e.Credit, "Kasa"); e.BankAccount = CaptureFinance(e.BankAccount, e.Debit, "Banka"); e.Debit = e.BankAccount; e.Credit = e.CashAccount; break;
            case "Banka çekme": e.CashAccount = CaptureFinance(e.CashAccount, e.Debit, "Kasa"); e.BankAccount = CaptureFinance(e.BankAccount, e.Credit, "Banka"); e.Debit = e.CashAccount; e.Credit = e.BankAccount; break;
        }
        // Stock movements and production carry no money: amount is zeroed and accounts cleared, so
        // they never reach the amount and account checks in the else branch.
        if (ProductionTypes.Contains(e.Type) || e.Type == "Depo transferi" || e.Type == "Üretim") { e.Amount = 0; e.Debit = e.Credit = ""; }
        else { if (e.Amount <= 0 || e.Amount > 1000000000 || e.Amount != Math.Round(e.Amount, 2)) throw new ArgumentException("Pozitif işlem tutarı girin."); if (e.Type == "Muhasebe fişi" && (!ManualAccount(e.Debit) || !ManualAccount(e.Credit) || e.Debit == e.Credit)) throw new ArgumentException("Farklı borç ve alacak hesapları seçin."); }
        // Cancelled is forced false so an incoming entry cannot arrive already cancelled.
        e.Cancelled = false;
        // Stock history and traces are checked against the ledger as it would be with this entry
        // appended, so a backdated entry that drives an earlier balance negative is rejected
        // before it is added.
        CheckStockHistory(Entries.Concat(new[] { e })); CheckQualityFor(e); TraceStocks(Entries.Concat(new[] { e }));
        Entries.Add(e);
    }
    public void Cancel(string id)
    {
        Entry e = Entries.First(x => x.Id == id);
        if (e.Cancelled) throw new ArgumentException("İşlem zaten iptal.");
        var affected = Entries.Where(x => x.Id == id || (!string.IsNullOrEmpty(e.Group) && x.Group == e.Group)).ToList();
        if (affected.Any(x => CashShifts.Any(y => y.Id == x.CashShift && y.Closed))) throw new ArgumentException("Kapanmış vardiyanın hareketi veya bağlı işlem grubu iptal edilemez; kapanış geçmişini ve düzeltme yöntemini yöneticinizle kontrol edin.");
        DateTime? cutoff = LockedThrough();
        // An entry that is already cancelled, anywhere in the group, also blocks cancellation once
        // a lock exists.
        if (cutoff.HasValue && affected.Any(x => x.Cancelled || BusinessDay(x.Date) <= cutoff.Value)) throw new ArgumentException("İptal edilen kayıt veya bağlı grubu kilitli döneme ait; önce gerekçeyle dönemi yeniden açın.");
        // Linked entries outside the cancelled group must be cancelled first: group members,
        // advance uses or refunds of this id, and supplier or customer refunds tied to an affected
        // document.
        if (Entries.Any(x => !x.Cancelled && !affected.Contains(x) && ((!string.IsNullOrEmpty(x.Group) && affected.Any(y => x.Group == y.Group)) || (x.AdvanceOf == id && x.Type.EndsWith("iadesi", StringComparison.Ordinal)) || ((!string.IsNullOrEmpty(x.AdvanceOf) && affected.Any(y => x.AdvanceOf == y.Id))) || ((x.Type == "Tedarikçi iade tahsilatı" || x.Type == "Müşteri iade ödemesi") && affected.Any(y => x.Document == y.Id))))) throw new ArgumentException("Önce bu belgenin bağlı iadesini iptal edin.");
        CheckAdvanceCancellation(affected); foreach (Entry x in affected) x.Cancelled = true;
        // Flags are set before the history checks so those checks see the post-cancel ledger; on
        // any failure every affected entry is restored before rethrowing, leaving no partial
        // cancellation.
        try { CheckStockHistory(Entries); TraceStocks(); CheckRefundFundingHistory(); } catch { foreach (Entry x in affected) x.Cancelled = false; throw; }
        // Linked settlements are cancelled only after the stock and refund history checks pass.
        CancelLinkedSettlements(affected);
    }
    public void Save(string path)
    {
        // Data that fails validation is never written.
        Validate();
        string json = WireJson.UnsetDates(new JavaScriptSerializer { MaxJsonLength = 10000000 }.Serialize(this));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Data is written to a temp file and then swapped in, keeping the previous file as .outsideOrders,
        // so an interrupted write never truncates the live file.
        string tmp = path + ".tmp"; File.WriteAllText(tmp, json);
        if (File.Exists(path)) File.Replace(tmp, path, path + ".outsideOrders"); else File.Move(tmp, path);
    }
    public static BusinessData Load(string path)
    {
        // A missing file starts from sample data rather than an empty store.
        if (!File.Exists(path)) return Seed();
        BusinessData d = new JavaScriptSerializer { MaxJsonLength = 10000000 }.Deserialize<BusinessData>(WireJson.UnsetDates(File.ReadAllText(path)));
        if (d == null || d.Items == null || d.Parties == null || d.Entries == null || d.Services == null) throw new InvalidDataException("Veri dosyası geçersiz.");
        // Older sales and purchases with no tax split are read as fully net, so that validation
        // accepts them; Seed applies the same step.
        foreach (Entry e in d.Entries)
            if ((e.Type == "Satış" || e.Type == "Alış") && e.VatRate == 0 && e.NetAmount == 0 && e.VatAmount == 0) e.NetAmount = e.Amount;
        d.Validate(); return d;
    }
    public List<CashShift> CashShifts { get => cashShifts; set => cashShifts = value; }
}
