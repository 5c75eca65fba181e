using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// Stock and item cards, parties, documents, plans and definitions, through BusinessData as the
// stock, party, document, plan and definition pages call it.
public class StockTests
{
    static DocumentLine Line(string item, decimal qty, decimal price, decimal vat = 0) { return new DocumentLine { Item = item, Qty = qty, Price = price, VatRate = vat }; }

    static string Sale(BusinessData d, string number, decimal qty)
    {
        return d.DocumentKey(d.PostDocument("Satış", number, "CR-001", DateTime.Now, "Merkez", "", new List<DocumentLine> { Line("ST-001", qty, 150) })[0]);
    }

    static Entry Collect(BusinessData d, decimal amount)
    {
        var e = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tahsilat", Party = "CR-001", Amount = amount, FinanceAccount = "100 Kasa", Date = DateTime.Now };
        d.Post(e); return e;
    }

    [Fact]
    public void ItemAndCustomerAreAddedAndAnEmptyNameIsRefused()
    {
        var d = BusinessData.Seed();
        // As the item editor saves: the opening is checked, the card is added and the data validated.
        var item = new ItemCard { Id = "ST-" + Guid.NewGuid().ToString("N").Substring(0, 8), Name = "Defter", Barcode = d.NextBarcode("SKU"), Price = 45, VatRate = 20, TaxIncluded = true, Unit = "Adet" };
        d.ValidateStockOpening(item, 12); item.Opening = 12; d.Items.Add(item);
        var party = new PartyCard { Id = "CR-" + Guid.NewGuid().ToString("N").Substring(0, 8), Name = "Yeni müşteri", Type = "Müşteri", Phone = "5551112233" };
        d.Parties.Add(party);
        d.Validate();
        Assert.Equal("SKU000004", item.Barcode);
        Assert.Equal(12m, d.Stock(item.Id, "Merkez"));
        Assert.Equal(0m, d.PartyBalance(party.Id));
        Assert.Equal("Açılış stoğu 0 ile 1.000.000 arasında ve en çok iki ondalıklı olmalı; hizmet kartında açılış stoğu olmaz.", Assert.Throws<ArgumentException>(() => d.ValidateStockOpening(item, -1)).Message);

        var noName = BusinessData.Seed(); noName.Items.Add(new ItemCard { Id = "ST-X", Name = "", Barcode = "123" });
        Assert.Equal("Ürün kartları geçersiz veya yinelenmiş.", Assert.Throws<InvalidDataException>(() => noName.Validate()).Message);
        var noParty = BusinessData.Seed(); noParty.Parties.Add(new PartyCard { Id = "CR-X", Name = " " });
        Assert.Equal("Cari kartları geçersiz.", Assert.Throws<InvalidDataException>(() => noParty.Validate()).Message);
    }

    [Fact]
    public void PurchaseDocumentOfTwoLinesRaisesStockAndTheSupplierDebt()
    {
        var d = BusinessData.Seed();
        var lines = new List<DocumentLine> { Line("ST-001", 10, 100, 20), Line("ST-002", 4, 250) };
        var entries = d.PostDocument("Alış", "ALI-1", "CR-002", DateTime.Now, "Merkez", "İki kalem", lines);
        Assert.Equal(2, entries.Count);
        Assert.Single(entries.Select(x => x.Group).Distinct());
        Assert.Equal(52m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(22m, d.Stock("ST-002", "Merkez"));
        Assert.Equal(1200m + 1000m, d.DocumentBalance(d.DocumentKey(entries[0])));
        Assert.Equal(-2200m, d.PartyBalance("CR-002"));
        d.Validate();
        Assert.Equal("Bu belge numarası zaten kullanılmış.", Assert.Throws<ArgumentException>(() => d.PostDocument("Alış", "ALI-1", "CR-002", DateTime.Now, "Merkez", "", lines)).Message);
        Assert.Equal("En az bir ürün satırı ekleyin.", Assert.Throws<ArgumentException>(() => d.PostDocument("Alış", "ALI-2", "CR-002", DateTime.Now, "Merkez", "", new List<DocumentLine>())).Message);
        var h = d.GetDocumentHistory(d.DocumentKey(entries[0]));
        Assert.Equal("ALI-1", h.Number);
        Assert.Equal(2200m, h.ActiveGross);
        Assert.Equal("Örnek tedarikçi", h.PartyName);
    }

    [Fact]
    public void StockByWarehouseAndPriceListValues()
    {
        var d = BusinessData.Seed();
        d.PostDocument("Alış", "ALI-1", "CR-002", DateTime.Now, "Şube", "", new List<DocumentLine> { Line("ST-003", 7, 100) });
        d.AddTransfer("ST-003", 5, "Merkez", "Şube", "Depo transferi", "Şubeye sevk");
        Assert.Equal(25m, d.Stock("ST-003", "Merkez"));
        Assert.Equal(12m, d.Stock("ST-003", "Şube"));
        Assert.Equal(37m, d.Warehouses.Sum(w => d.Stock("ST-003", w.Id)));
        Assert.Equal("Kaynak depoda yeterli stok yok.", Assert.Throws<ArgumentException>(() => d.AddTransfer("ST-003", 100, "Merkez", "Şube", "Depo transferi", "")).Message);
        // The price list shows the unit price net and with VAT from the card's rate and tax flag.
        var card = d.Items.First(x => x.Id == "ST-001"); card.Price = 120; card.VatRate = 20; card.TaxIncluded = true;
        var unit = TaxMath.Calculate(card.Price, 0, card.VatRate, card.TaxIncluded);
        Assert.Equal(100m, unit.Net); Assert.Equal(120m, unit.Gross);
        card.TaxIncluded = false; Assert.Equal(144m, TaxMath.Calculate(card.Price, 0, card.VatRate, card.TaxIncluded).Gross);
        card.MinimumStock = 50; Assert.True(d.LowStock("ST-001")); card.MinimumStock = 10; Assert.False(d.LowStock("ST-001"));
    }

    [Fact]
    public void SmallCsvOfTwoItemsIsImported()
    {
        var d = BusinessData.Seed();
        string folder = Path.Combine(Path.GetTempPath(), "sysanix-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        try
        {
            string path = Path.Combine(folder, "urunler.csv");
            File.WriteAllText(path, ImportTemplates.Csv(true) + "Kalem;8690000000998;12,50;10;20;Evet;Adet;Kırtasiye\r\nSilgi;8690000000999;5;;;Hayır;;\r\n", new System.Text.UTF8Encoding(true));
            var table = ImportReader.Read(path, ';');
            Assert.Equal(3, table.Rows.Count);
            var map = ProductImportFields.Standard.ToDictionary(f => f, f => Array.IndexOf(table.Headers, f));
            var review = ImportReview.Prepare(d, table, map, true, CultureInfo.GetCultureInfo("tr-TR"), "Yönetici");
            Assert.Equal(2, review.Count);
            Assert.True(review.Matches(d, "Yönetici"));
            var pen = review.Candidate.Items.Single(x => x.Barcode == "8690000000998");
            Assert.Equal(12.5m, pen.Price); Assert.Equal(10m, pen.Opening); Assert.Equal(20m, pen.VatRate); Assert.True(pen.TaxIncluded);
            Assert.Equal("Adet", review.Candidate.Items.Single(x => x.Name == "Silgi").Unit);
            Assert.Equal(3, d.Items.Count);
            review.Candidate.Validate();
            Assert.Equal(10m, review.Candidate.Stock(pen.Id, "Merkez"));

            File.WriteAllText(path, ImportTemplates.Csv(true) + "Kalem;8690000000998;12,50\r\n;8690000000997;5\r\n");
            table = ImportReader.Read(path, ';');
            Assert.Equal("Satır 3: Ad boş olamaz.", Assert.Throws<ArgumentException>(() => ImportReview.Prepare(d, table, map, true, CultureInfo.GetCultureInfo("tr-TR"), "Yönetici")).Message);
            Assert.Throws<UnauthorizedAccessException>(() => ImportReview.Prepare(d, table, map, true, CultureInfo.GetCultureInfo("tr-TR"), "İşlem görevlisi"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void CustomerStatementShowsDebitCreditAndBalance()
    {
        var d = BusinessData.Seed();
        Sale(d, "SAT-1", 2);
        Collect(d, 120);
        var r = d.PartyLedger("CR-001", DateTime.Today.AddDays(-1), DateTime.Today);
        Assert.Equal(0m, r.Opening);
        Assert.Equal(2, r.Rows.Count);
        Assert.Equal(300m, r.Debit); Assert.Equal(120m, r.Credit); Assert.Equal(180m, r.Closing);
        Assert.Equal(180m, d.PartyBalance("CR-001"));
        Assert.Equal(180m, d.PartyLedger("CR-001", DateTime.Today.AddDays(1), DateTime.Today.AddDays(1)).Opening);
        Assert.Equal("Başlangıç tarihi bitişten sonra olamaz.", Assert.Throws<ArgumentException>(() => d.PartyLedger("CR-001", DateTime.Today, DateTime.Today.AddDays(-1))).Message);
        Assert.Equal("Cari hesap bulunamadı.", Assert.Throws<ArgumentException>(() => d.PartyLedger("CR-404", DateTime.Today, DateTime.Today)).Message);
    }

    [Fact]
    public void QuoteIsConvertedToAnOrderAndDelivered()
    {
        var d = BusinessData.Seed();
        var quote = d.CreatePlan("TEK-1", "Satış", "Teklif", "CR-001", DateTime.Today, "Kablo teklifi", new List<TradePlanLine> { new TradePlanLine { Item = "ST-001", Qty = 5, Price = 150, VatRate = 20 } });
        Assert.True(d.Match(quote, "kablo")); Assert.False(d.Match(quote, "yok-böyle"));
        // A draft can still be rewritten by the editor.
        var edit = WireJson.Clone(quote); edit.Lines[0].Qty = 4; d.UpdatePlan(edit);
        Assert.Equal(4m, d.Plans.Single(x => x.Id == quote.Id).Lines[0].Qty);
        Assert.Equal("Dönüşüm için onaylı talep veya teklif seçin.", Assert.Throws<ArgumentException>(() => d.ConvertPlan(quote.Id, "SIP-1")).Message);
        d.ApprovePlan(quote.Id);
        Assert.Equal("Yalnız etkin taslak düzenlenebilir.", Assert.Throws<ArgumentException>(() => d.UpdatePlan(edit)).Message);
        var order = d.ConvertPlan(quote.Id, "SIP-1");
        Assert.Equal("Sipariş", order.Stage);
        d.ApprovePlan(order.Id);
        string line = order.Lines[0].Id;
        Assert.Equal("Teslim miktarı siparişte kalanı aşıyor.", Assert.Throws<ArgumentException>(() => d.FulfillOrder(order.Id, "SAT-9", DateTime.Now, "Merkez", new Dictionary<string, decimal> { { line, 5 } })).Message);
        var entries = d.FulfillOrder(order.Id, "SAT-9", DateTime.Now, "Merkez", new Dictionary<string, decimal> { { line, 3 } });
        Assert.Equal(1m, d.RemainingOrder(order.Id, line));
        Assert.Equal("Kısmi teslim", d.PlanStatus(order));
        Assert.Equal(39m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(540m, d.PartyBalance("CR-001"));
        d.FulfillOrder(order.Id, "SAT-10", DateTime.Now, "Merkez", new Dictionary<string, decimal> { { line, 1 } });
        Assert.Equal("Tamamlandı", d.PlanStatus(order));
        d.Validate();
        Assert.Equal("Önce bağlı devam belgesini veya teslimatın kayıtlarını iptal edin.", Assert.Throws<ArgumentException>(() => d.CancelPlan(order.Id)).Message);
        Assert.Contains(d.GetDocumentHistory(d.DocumentKey(entries[0])).Events, x => x.Kind == "Sipariş / Satış");
    }

    [Fact]
    public void BranchAndWarehouseAreAddedAndTakeStock()
    {
        var d = BusinessData.Seed();
        d.AddBranch("BR-3", "Üçüncü şube");
        d.AddWarehouse("DP-1", "Arka depo", "BR-3");
        d.AddFinance("101 Kasa 2", "Şube kasası", "Kasa", "");
        d.Validate();
        d.PostDocument("Alış", "ALI-7", "CR-002", DateTime.Now, "DP-1", "", new List<DocumentLine> { Line("ST-002", 6, 200) });
        Assert.Equal(6m, d.Stock("ST-002", "DP-1"));
        Assert.Equal(18m, d.Stock("ST-002", "Merkez"));
        d.Validate();
        Assert.Equal("Benzersiz şube kodu ve ad gerekli.", Assert.Throws<ArgumentException>(() => d.AddBranch("BR-3", "Tekrar")).Message);
        Assert.Equal("Benzersiz depo kodu, ad ve geçerli şube gerekli.", Assert.Throws<ArgumentException>(() => d.AddWarehouse("DP-2", "Depo", "BR-YOK")).Message);
        Assert.Equal("Benzersiz hesap kodu, ad ve tür gerekli.", Assert.Throws<ArgumentException>(() => d.AddFinance("102 Banka", "Tekrar", "Banka", "")).Message);
    }

    [Fact]
    public void AdvanceIsTakenAndAppliedToADocument()
    {
        var d = BusinessData.Seed();
        var advance = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Müşteri avansı", Party = "CR-001", FinanceAccount = "100 Kasa", Amount = 500, Date = DateTime.Now, Note = "Sipariş avansı" };
        d.Post(advance);
        Assert.Equal(500m, d.AdvanceRemaining(advance.Id));
        string doc = Sale(d, "SAT-1", 2);
        d.ApplyAdvance(advance.Id, doc, 300, DateTime.Now);
        Assert.Equal(200m, d.AdvanceRemaining(advance.Id));
        Assert.Equal(0m, d.DocumentBalance(doc));
        Assert.Equal(0m, d.PartyBalance("CR-001"));
        d.Validate();
        Assert.Equal("Avans mahsubu belgenin açık tutarını aşamaz.", Assert.Throws<ArgumentException>(() => d.ApplyAdvance(advance.Id, doc, 50, DateTime.Now)).Message);
        var refund = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Müşteri avans iadesi", AdvanceOf = advance.Id, FinanceAccount = "100 Kasa", Amount = 250, Date = DateTime.Now };
        Assert.Equal("Avans kaynağı, tarih veya kalan tutar geçersiz.", Assert.Throws<ArgumentException>(() => d.Post(refund)).Message);
    }

    [Fact]
    public void PaymentIsMatchedToADocument()
    {
        var d = BusinessData.Seed();
        string doc = Sale(d, "SAT-1", 2);
        var pay = Collect(d, 200);
        var s = d.Allocate(pay.Id, doc, 200, DateTime.Now);
        Assert.Equal(100m, d.DocumentBalance(doc));
        Assert.Equal(0m, d.Unallocated(pay.Id));
        d.Validate();
        var more = Collect(d, 500);
        Assert.Equal("Mahsup tutarı ödemenin boşta kalanını veya belgenin açık tutarını aşıyor.", Assert.Throws<ArgumentException>(() => d.Allocate(more.Id, doc, 150, DateTime.Now)).Message);
        d.CancelSettlement(s.Id);
        Assert.Equal(300m, d.DocumentBalance(doc));
        Assert.Equal("Mahsup zaten iptal.", Assert.Throws<ArgumentException>(() => d.CancelSettlement(s.Id)).Message);
    }

    [Fact]
    public void RegisterEntriesAreRecordedAndInspected()
    {
        var d = BusinessData.Seed();
        var e = d.AddEntry("Tahsilat", "CR-001", "", 75, 0, "Elden", 0, DateTime.Today, "100 Kasa", "");
        Assert.Equal("100 Kasa", e.Debit);
        Assert.Contains("Cari: CR-001 / Örnek müşteri", d.AuditText(e.Id));
        d.Cancel(e.Id);
        Assert.Contains("Durum: İptal", d.AuditText(e.Id));
        Assert.Equal("Cari hesap seçin.", Assert.Throws<ArgumentException>(() => d.AddEntry("Tahsilat", "", "", 75, 0, "", 0, DateTime.Today, "100 Kasa", "")).Message);
        Assert.Equal("Kayıt bulunamadı.", Assert.Throws<ArgumentException>(() => d.AuditText("yok")).Message);
    }
}
