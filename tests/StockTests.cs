using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Stock and item cards, parties, documents, plans and definitions, through BusinessData as the
// stock, party, document, plan and definition pages call it.
public class StockTests
{
    /// <summary>
    /// VAT defaults to 0, so a line without it has gross equal to quantity times price.
    /// </summary>
    static DocumentLine Line(string item, decimal qty, decimal price, decimal vat = 0) { return new DocumentLine { Item = item, Qty = qty, Price = price, VatRate = vat }; }

    /// <summary>
    /// Posts a one-line sale of ST-001 at 150 to CR-001 from Merkez and returns the document's key.
    /// A quantity of 2 gives 300.
    /// </summary>
    static string Sale(BusinessData d, string number, decimal qty)
    {
        return d.DocumentKey(d.PostDocument("Satış", number, "CR-001", DateTime.Now, "Merkez", "", new List<DocumentLine> { Line("ST-001", qty, 150) })[0]);
    }

    /// <summary>
    /// A cash collection from CR-001 into "100 Kasa". The entry is returned so it can be allocated.
    /// </summary>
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
        // The opening quantity is checked before it is set, the way the item editor does it. An
        // opening of 12 then shows as Merkez stock.
        d.ValidateStockOpening(item, 12); item.Opening = 12; d.Items.Add(item);
        var party = new PartyCard { Id = "CR-" + Guid.NewGuid().ToString("N").Substring(0, 8), Name = "Yeni müşteri", Type = "Müşteri", Phone = "5551112233" };
        d.Parties.Add(party);
        d.Validate();
        Assert.Equal("SKU000004", item.Barcode);
        Assert.Equal(12m, d.Stock(item.Id, "Merkez"));
        Assert.Equal(0m, d.PartyBalance(party.Id));
        // The opening must be from 0 to 1,000,000 with at most two decimals, so -1 is refused with
        // an ArgumentException.
        Assert.Equal("Açılış stoğu 0 ile 1.000.000 arasında ve en çok iki ondalıklı olmalı; hizmet kartında açılış stoğu olmaz.", Assert.Throws<ArgumentException>(() => d.ValidateStockOpening(item, -1)).Message);

        var noName = BusinessData.Seed(); noName.Items.Add(new ItemCard { Id = "ST-X", Name = "", Barcode = "123" });
        // Bad cards already in the data fail Validate with an InvalidDataException, not the
        // ArgumentException used for input checks.
        Assert.Equal("Ürün kartları geçersiz veya yinelenmiş.", Assert.Throws<InvalidDataException>(() => noName.Validate()).Message);
        // A name of only a space counts as empty.
        var noParty = BusinessData.Seed(); noParty.Parties.Add(new PartyCard { Id = "CR-X", Name = " " });
        Assert.Equal("Cari kartları geçersiz.", Assert.Throws<InvalidDataException>(() => noParty.Validate()).Message);
    }

    [Fact]
    public void PurchaseDocumentOfTwoLinesRaisesStockAndTheSupplierDebt()
    {
        var d = BusinessData.Seed();
        // ST-001 is 10 × 100 plus 20% VAT, which is 1200. ST-002 is 4 × 250 with no VAT, which is
        // 1000. The document is 2200.
        var lines = new List<DocumentLine> { Line("ST-001", 10, 100, 20), Line("ST-002", 4, 250) };
        var entries = d.PostDocument("Alış", "ALI-1", "CR-002", DateTime.Now, "Merkez", "İki kalem", lines);
        Assert.Equal(2, entries.Count);
        // All lines of one document share a single Group.
        Assert.Single(entries.Select(x => x.Group).Distinct());
        // The seed holds 42 of ST-001 and 18 of ST-002 in Merkez, so the purchase brings them to
        // 52 and 22.
        Assert.Equal(52m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(22m, d.Stock("ST-002", "Merkez"));
        Assert.Equal(1200m + 1000m, d.DocumentBalance(d.DocumentKey(entries[0])));
        // A purchase leaves the supplier's balance negative by the gross amount, here -2200.
        Assert.Equal(-2200m, d.PartyBalance("CR-002"));
        d.Validate();
        // A number already used is refused. An empty line list is refused before anything is
        // posted.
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
        // The seed holds 30 of ST-003 in Merkez. Buying 7 into Şube and moving 5 over gives Merkez
        // 25, Şube 12, and 37 in total.
        d.PostDocument("Alış", "ALI-1", "CR-002", DateTime.Now, "Şube", "", new List<DocumentLine> { Line("ST-003", 7, 100) });
        d.AddTransfer("ST-003", 5, "Merkez", "Şube", "Depo transferi", "Şubeye sevk");
        Assert.Equal(25m, d.Stock("ST-003", "Merkez"));
        Assert.Equal(12m, d.Stock("ST-003", "Şube"));
        Assert.Equal(37m, d.Warehouses.Sum(w => d.Stock("ST-003", w.Id)));
        // Only 25 are in Merkez, so moving 100 is refused.
        Assert.Equal("Kaynak depoda yeterli stok yok.", Assert.Throws<ArgumentException>(() => d.AddTransfer("ST-003", 100, "Merkez", "Şube", "Depo transferi", "")).Message);
        // The price list shows the unit price net and with VAT from the card's rate and tax flag.
        var card = d.Items.First(x => x.Id == "ST-001"); card.Price = 120; card.VatRate = 20; card.TaxIncluded = true;
        // With VAT included, 120 at 20% is net 100 and gross 120. With it excluded, 120 is the net
        // and the gross is 144.
        var unit = TaxMath.Calculate(card.Price, 0, card.VatRate, card.TaxIncluded);
        Assert.Equal(100m, unit.Net); Assert.Equal(120m, unit.Gross);
        card.TaxIncluded = false; Assert.Equal(144m, TaxMath.Calculate(card.Price, 0, card.VatRate, card.TaxIncluded).Gross);
        // ST-001 holds 42. A minimum of 50 makes it low stock, and a minimum of 10 does not.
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
            // The file is semicolon separated, with a BOM and decimal commas. The second card
            // leaves its opening, VAT, unit and group empty.
            File.WriteAllText(path, ImportTemplates.Csv(true) + "Kalem;8690000000998;12,50;10;20;Evet;Adet;Kırtasiye\r\nSilgi;8690000000999;5;;;Hayır;;\r\n", new System.Text.UTF8Encoding(true));
            var table = ImportReader.Read(path, ';');
            Assert.Equal(3, table.Rows.Count);
            // Array.IndexOf gives -1 for a field the file has no header for.
            var map = ProductImportFields.Standard.ToDictionary(f => f, f => Array.IndexOf(table.Headers, f));
            // Read under tr-TR, "12,50" is 12.5. The role is checked, and at 317 "İşlem görevlisi"
            // is refused with UnauthorizedAccessException.
            var review = ImportReview.Prepare(d, table, map, true, CultureInfo.GetCultureInfo("tr-TR"), "Yönetici");
            Assert.Equal(2, review.Count);
            Assert.True(review.Matches(d, "Yönetici"));
            var pen = review.Candidate.Items.Single(x => x.Barcode == "8690000000998");
            Assert.Equal(12.5m, pen.Price); Assert.Equal(10m, pen.Opening); Assert.Equal(20m, pen.VatRate); Assert.True(pen.TaxIncluded);
            // An empty unit becomes "Adet".
            Assert.Equal("Adet", review.Candidate.Items.Single(x => x.Name == "Silgi").Unit);
            // The cards exist only in the review's candidate, so the data itself still holds its
            // three seeded items.
            Assert.Equal(3, d.Items.Count);
            review.Candidate.Validate();
            // The opening of 10 is Merkez stock in the candidate.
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
        // The sale of 2 × 150 is 300 debit and the collection is 120 credit, so the closing
        // balance is 180.
        var r = d.PartyLedger("CR-001", DateTime.Today.AddDays(-1), DateTime.Today);
        Assert.Equal(0m, r.Opening);
        Assert.Equal(2, r.Rows.Count);
        Assert.Equal(300m, r.Debit); Assert.Equal(120m, r.Credit); Assert.Equal(180m, r.Closing);
        Assert.Equal(180m, d.PartyBalance("CR-001"));
        // A period starting tomorrow carries the 180 in as its opening.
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
        // A draft can still be rewritten by the editor, even to a cancelled quote's number.
        d.CancelPlan(d.CreatePlan("TEK-7", "Satış", "Teklif", "CR-001", DateTime.Today, "", quote.Lines).Id);
        // The clone is edited and applied with UpdatePlan, so the stored plan changes only through
        // that call. The quantity drops from 5 to 4.
        var edit = WireJson.Clone(quote); edit.Lines[0].Qty = 4; edit.Number = "TEK-7"; d.UpdatePlan(edit); d.ValidatePlans();
        Assert.Equal(4m, d.Plans.Single(x => x.Id == quote.Id).Lines[0].Qty);
        // A quote must be approved before it can be converted.
        Assert.Equal("Dönüşüm için onaylı talep veya teklif seçin.", Assert.Throws<ArgumentException>(() => d.ConvertPlan(quote.Id, "SIP-1")).Message);
        d.ApprovePlan(quote.Id);
        // Once approved, the plan is no longer a draft and cannot be edited.
        Assert.Equal("Yalnız etkin taslak düzenlenebilir.", Assert.Throws<ArgumentException>(() => d.UpdatePlan(edit)).Message);
        var order = d.ConvertPlan(quote.Id, "SIP-1");
        Assert.Equal("Sipariş", order.Stage);
        d.ApprovePlan(order.Id);
        string line = order.Lines[0].Id;
        // The order carries the edited 4, so delivering 5 is refused.
        Assert.Equal("Teslim miktarı siparişte kalanı aşıyor.", Assert.Throws<ArgumentException>(() => d.FulfillOrder(order.Id, "SAT-9", DateTime.Now, "Merkez", new Dictionary<string, decimal> { { line, 5 } })).Message);
        // Delivering 3 of 4 leaves 1. Stock goes 42 - 3 = 39. The balance is 3 × 150 + 20% = 540.
        var entries = d.FulfillOrder(order.Id, "SAT-9", DateTime.Now, "Merkez", new Dictionary<string, decimal> { { line, 3 } });
        Assert.Equal(1m, d.RemainingOrder(order.Id, line));
        Assert.Equal("Kısmi teslim", d.PlanStatus(order));
        Assert.Equal(39m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(540m, d.PartyBalance("CR-001"));
        d.FulfillOrder(order.Id, "SAT-10", DateTime.Now, "Merkez", new Dictionary<string, decimal> { { line, 1 } });
        Assert.Equal("Tamamlandı", d.PlanStatus(order));
        d.Validate();
        // An order with deliveries cannot be cancelled until they are cancelled.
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
        // Stock goes into the new warehouse only. Merkez keeps its 18 of ST-002.
        d.PostDocument("Alış", "ALI-7", "CR-002", DateTime.Now, "DP-1", "", new List<DocumentLine> { Line("ST-002", 6, 200) });
        Assert.Equal(6m, d.Stock("ST-002", "DP-1"));
        Assert.Equal(18m, d.Stock("ST-002", "Merkez"));
        d.Validate();
        Assert.Equal("Benzersiz şube kodu ve ad gerekli.", Assert.Throws<ArgumentException>(() => d.AddBranch("BR-3", "Tekrar")).Message);
        Assert.Equal("Benzersiz depo kodu, ad ve geçerli şube gerekli.", Assert.Throws<ArgumentException>(() => d.AddWarehouse("DP-2", "Depo", "BR-YOK")).Message);
        // Code, name and type are all given here, so "102 Banka" is refused as a code the data
        // already holds.
        Assert.Equal("Benzersiz hesap kodu, ad ve tür gerekli.", Assert.Throws<ArgumentException>(() => d.AddFinance("102 Banka", "Tekrar", "Banka", "")).Message);
    }

    [Fact]
    public void ALotItemIsReturnedToItsSupplierWithItsLot()
    {
        var d = BusinessData.Seed();
        // The tracking method is set after the card is in the items.
        d.Items.Add(new ItemCard { Id = "ST-020", Name = "Vida", Barcode = "8690000000202", Unit = "Adet" }); d.SetTracking("ST-020", "Lot");
        var buy = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Alış", Date = DateTime.Now, Party = "Örnek tedarikçi", Item = "ST-020", Qty = 10, Price = 5, TaxIncluded = true, To = "Merkez", Tracking = new TraceSelection { Lot = "L1" } };
        d.Post(buy);
        // The return points to its purchase through Production and names the same lot. 10 - 1
        // leaves 9.
        d.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = Guid.NewGuid().ToString("N"), Type = "Alış iadesi", Date = DateTime.Now, Production = buy.Id, Qty = 1, Tracking = new TraceSelection { Lot = "L1" } });
        Assert.Equal(9m, d.Stock("ST-020", "Merkez"));
    }

    [Fact]
    public void AdvanceIsTakenAndAppliedToADocument()
    {
        var d = BusinessData.Seed();
        var advance = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Müşteri avansı", Party = "CR-001", FinanceAccount = "100 Kasa", Amount = 500, Date = DateTime.Now, Note = "Sipariş avansı" };
        d.Post(advance);
        Assert.Equal(500m, d.AdvanceRemaining(advance.Id));
        string doc = Sale(d, "SAT-1", 2);
        // Applying 300 of the 500 advance leaves 200. It closes the 300 sale and brings the party
        // back to 0.
        d.ApplyAdvance(advance.Id, doc, 300, DateTime.Now);
        Assert.Equal(200m, d.AdvanceRemaining(advance.Id));
        Assert.Equal(0m, d.DocumentBalance(doc));
        Assert.Equal(0m, d.PartyBalance("CR-001"));
        d.Validate();
        // The document has nothing left open, so even 50 is refused.
        Assert.Equal("Avans mahsubu belgenin açık tutarını aşamaz.", Assert.Throws<ArgumentException>(() => d.ApplyAdvance(advance.Id, doc, 50, DateTime.Now)).Message);
        // The offset's own settlement is undone by cancelling the offset entry, not by itself.
        Assert.Equal("Avans mahsup hareketini iptal edin; bağlı belge eşlemesi birlikte geri alınır.", Assert.Throws<ArgumentException>(() => d.CancelSettlement(d.Settlements.Single(x => x.Document == doc).Id)).Message);
        var refund = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Müşteri avans iadesi", AdvanceOf = advance.Id, FinanceAccount = "100 Kasa", Amount = 250, Date = DateTime.Now };
        // Only 200 of the advance remains, so a refund of 250 is refused.
        Assert.Equal("Avans kaynağı, tarih veya kalan tutar geçersiz.", Assert.Throws<ArgumentException>(() => d.Post(refund)).Message);
        // The advance is refused while its use is live, and cancels once the use is cancelled.
        Assert.Throws<ArgumentException>(() => d.Cancel(advance.Id));
        // The offset entry is cancelled first, then the advance. In the other order the advance is
        // refused.
        d.Cancel(d.Entries.Single(x => x.AdvanceOf == advance.Id).Id);
        d.Cancel(advance.Id);
        d.Validate();
        Assert.True(advance.Cancelled);
    }

    [Fact]
    public void PaymentIsMatchedToADocument()
    {
        var d = BusinessData.Seed();
        string doc = Sale(d, "SAT-1", 2);
        var pay = Collect(d, 200);
        // 200 of the 300 sale is matched, leaving 100 open on the document and nothing unallocated
        // on the payment.
        var s = d.Allocate(pay.Id, doc, 200, DateTime.Now);
        Assert.Equal(100m, d.DocumentBalance(doc));
        Assert.Equal(0m, d.Unallocated(pay.Id));
        d.Validate();
        var more = Collect(d, 500);
        // The 500 payment is free, but the document has only 100 open, so 150 is refused.
        Assert.Equal("Mahsup tutarı ödemenin boşta kalanını veya belgenin açık tutarını aşıyor.", Assert.Throws<ArgumentException>(() => d.Allocate(more.Id, doc, 150, DateTime.Now)).Message);
        d.CancelSettlement(s.Id);
        // Cancelling the match reopens the full 300. A second cancel is refused.
        Assert.Equal(300m, d.DocumentBalance(doc));
        Assert.Equal("Mahsup zaten iptal.", Assert.Throws<ArgumentException>(() => d.CancelSettlement(s.Id)).Message);
    }

    [Fact]
    public void RegisterEntriesAreRecordedAndInspected()
    {
        var d = BusinessData.Seed();
        var e = d.AddEntry("Tahsilat", "CR-001", "", 75, 0, "Elden", 0, DateTime.Today, "100 Kasa", "");
        // A collection debits the cash account it came into.
        Assert.Equal("100 Kasa", e.Debit);
        Assert.Contains("Cari: CR-001 / Örnek müşteri", d.AuditText(e.Id));
        d.Cancel(e.Id);
        // A cancelled entry stays in the data and its audit text shows "İptal".
        Assert.Contains("Durum: İptal", d.AuditText(e.Id));
        Assert.Equal("Cari hesap seçin.", Assert.Throws<ArgumentException>(() => d.AddEntry("Tahsilat", "", "", 75, 0, "", 0, DateTime.Today, "100 Kasa", "")).Message);
        Assert.Equal("Kayıt bulunamadı.", Assert.Throws<ArgumentException>(() => d.AuditText("yok")).Message);
    }
}

// Through the client's own pages in --demo: the stock, party, document, import, plan and
// definition pages, filled and clicked as a user would, with the dialogs they open answered.
[Collection("client")]
public class StockPageTests
{
    /// <summary>The input of a card cell (CardText, CardNumber, CardChoice put the input before its label).</summary>
    static Control Card(Control root, string label)
    {
        // The input is the first control other than the label in the label's own parent.
        var l = Client.All(root).OfType<Label>().First(x => x.Text == label);
        return l.Parent.Controls.Cast<Control>().First(x => x != l);
    }
    static DataGridView Grid(Control root, int index = 0) { return Client.All(root).OfType<DataGridView>().ElementAt(index); }
    /// <summary>
    /// The new row is skipped, and cells are read as they are displayed.
    /// </summary>
    static List<string> Column(DataGridView g, int column) { return g.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[column].FormattedValue)).ToList(); }
    /// <summary>Selects the grid row whose cell in column has this text, as a click on it would.</summary>
    static void Pick(DataGridView g, int column, string text)
    {
        var row = g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[column].Value) == text);
        // The current cell must be a visible one, because DataGridView refuses a hidden cell as
        // current.
        g.CurrentCell = row.Cells.Cast<DataGridViewCell>().First(c => c.Visible);
        g.ClearSelection(); row.Selected = true;
    }

    /// <summary>A document line by its item (the editor re-sorts its lines after each edit).</summary>
    static DataGridViewRow Line(DataGridView g, string item) { return g.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == item); }
    /// <summary>Types text into a document line's cell as a user does.</summary>
    static void Edit(DataGridView g, string item, int column, string text)
    {
        g.CurrentCell = Line(g, item).Cells[column];
        // The text goes through the editing control and EndEdit, so the grid parses and commits it
        // as typed input.
        g.BeginEdit(true); g.EditingControl.Text = text; g.EndEdit();
    }

    [Fact]
    public void ItemAndCustomerAreAddedThroughTheirCards()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            // Stock card: an empty name is refused with the card's message, then the filled card is saved.
            c.Answer(d =>
            {
                Client.Click(d, "Kaydet");
                Card(d, "Ürün adı *").Text = "Defter"; ((NumericUpDown)Card(d, "Satış fiyatı (₺)")).Value = 45;
                ((NumericUpDown)Card(d, "KDV oranı (%) — uygun oranı girin")).Value = 20;
                ((NumericUpDown)Card(d, "Merkez açılış miktarı")).Value = 12;
                Client.Click(d, "Kaydet");
            }).Answer(DialogResult.OK);
            // Windows opened inside this step take the answers queued above, in order.
            c.Do(() => { c.Invoke("LiveNavigate", "Stok ve ürünler"); Client.Click(c.Page, "Yeni ürün"); });
            // Dialog 0 is the card window and dialog 1 is its refusal.
            Assert.Equal("İşlem yapılmadı: Ürün adı zorunludur.", c.Dialogs[1]);
            var item = c.Data.Items.Single(x => x.Name == "Defter");
            Assert.Equal(45m, item.Price); Assert.Equal(20m, item.VatRate); Assert.Equal("SKU000004", item.Barcode);
            Assert.Equal(12m, c.Data.Stock(item.Id, "Merkez"));
            c.Do(() => Assert.Contains("Defter", Column(Grid(c.Page), 2)));
            // Loading the data file shows the card was also written to disk.
            Assert.Contains(BusinessData.Load(c.DataFile).Items, x => x.Name == "Defter");

            c.Answer(d =>
            {
                Client.Click(d, "Kaydet");
                Card(d, "Unvan / ad soyad *").Text = "Yeni müşteri"; Card(d, "Telefon").Text = "0555 111 22 33";
                Client.Click(d, "Kaydet");
            }).Answer(DialogResult.OK);
            c.Do(() => { c.Invoke("LiveNavigate", "Cari hesaplar"); Client.Click(c.Page, "Yeni cari"); });
            Assert.Equal("İşlem yapılmadı: Cari unvanı veya ad soyad zorunludur.", c.Dialogs[3]);
            var party = c.Data.Parties.Single(x => x.Name == "Yeni müşteri");
            // The phone number is stored without its spaces.
            Assert.Equal("Müşteri", party.Type); Assert.Equal("05551112233", party.Phone);
            c.Do(() => Assert.Contains("Yeni müşteri", Column(Grid(c.Page), 1)));
            // Four dialogs: two card windows and two refusals. A successful save shows no message.
            Assert.Equal(4, c.Dialogs.Count);
        }
    }

    [Fact]
    public void PurchaseDocumentOfTwoLinesIsEnteredReviewedAndSaved()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            string problem = null, reviewed = null;
            c.Answer(d =>
            {
                var combos = Client.All(d).OfType<ComboBox>().ToList();
                combos.First(x => x.Items.Contains("CR-002 | Örnek tedarikçi")).SelectedItem = "CR-002 | Örnek tedarikçi";
                // The warehouse choice starts on Merkez.
                Assert.Equal("Merkez | Merkez", combos.First(x => x.Items.Contains("Şube | Şube")).Text);
                // No line yet: the trade check shows the data's own message.
                Client.Click(d, "Belgeyi kaydet");
                var selector = combos.First(x => x.Items.Contains("ST-001 | USB-C kablo (örnek)"));
                selector.SelectedItem = "ST-001 | USB-C kablo (örnek)"; Client.Click(d, "＋ Ürün satırı");
                selector.SelectedItem = "ST-002 | Kablosuz mouse (örnek)"; Client.Click(d, "＋ Ürün satırı");
                var g = Grid(d);
                Assert.Equal(2, g.Rows.Count);
                // Each changed figure asks before it updates the line.
                Edit(g, "ST-001", 3, "10"); Edit(g, "ST-001", 4, "100"); Edit(g, "ST-001", 6, "20");
                Edit(g, "ST-002", 3, "4"); Edit(g, "ST-002", 4, "250");
                // Cell 10 is the line's gross: 10 × 100 + 20% = 1200.
                Assert.Equal(1200m, Convert.ToDecimal(Line(g, "ST-001").Cells[10].Value));
                Assert.Contains("Genel toplam: 2.200,00 ₺", Client.All(d).OfType<Label>().Select(x => x.Text).First(x => x.StartsWith("Matrah:")));
                Client.Click(d, "Belgeyi kaydet");
            }).Answer(f => { problem = ((TextBox)Client.All(f).First(x => x.Name == "originalError")).Text; Client.Close(f, DialogResult.OK); });
            for (int i = 0; i < 5; i++) c.Answer(DialogResult.Yes);
            c.Answer(f =>
            {
                var stocks = (DataGridView)Client.All(f).First(x => x.Name == "tradeReviewStocks");
                // Each review row shows the item and its stock before and after, as "42→52".
                reviewed = string.Join(" / ", stocks.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[4].Value + "→" + r.Cells[5].Value));
                Client.Click(f, "Onayla ve kaydet");
            }).Answer(DialogResult.OK);
            c.Do(() => { c.Invoke("LiveNavigate", "Satın alma belgeleri"); Client.Click(c.Page, "Yeni işlem"); });
            Assert.Equal("En az bir ürün satırı ekleyin.", problem);
            Assert.Equal("ST-001 42→52 / ST-002 18→22", reviewed);
            Assert.EndsWith(": Belge ve ilgili hareketler kaydedildi.", c.Dialogs.Last());
            var d2 = c.Data;
            var lines = d2.Entries.Where(x => x.Type == "Alış").ToList();
            Assert.Equal(2, lines.Count); Assert.Single(lines.Select(x => x.Group).Distinct());
            Assert.Equal(52m, d2.Stock("ST-001", "Merkez")); Assert.Equal(22m, d2.Stock("ST-002", "Merkez"));
            Assert.Equal(-2200m, d2.PartyBalance("CR-002"));
            c.Do(() => { Assert.Equal("Satın alma belgeleri", c.Page.Text); Assert.Equal(2, Grid(c.Page).Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow)); });
        }
    }

    [Fact]
    public void ALineKeepsItsQuantityWhenTheChangeIsRefusedAndTheScannerDoesNotAsk()
    {
        // "No" puts the typed quantity back; the scanner's own write of the quantity asks nothing.
        using (var c = new Client(BusinessData.Seed()))
        {
            string total = null;
            c.Answer(d =>
            {
                Client.Click(d, "＋ Ürün satırı");
                var g = Grid(d);
                // The No is queued before the edit, so the quantity goes back to 1.
                c.Answer(DialogResult.No); Edit(g, "ST-001", 3, "5");
                Assert.Equal(1m, Convert.ToDecimal(g.Rows[0].Cells[3].Value));
                var scanner = Client.All(d).OfType<BarcodeInput>().Single();
                scanner.Text = "8690000000011"; Client.Click(d, "Okut ve satıra ekle");
                // Each scan adds one to the line without asking, bringing it from 1 to 3.
                scanner.Text = "8690000000011"; Client.Click(d, "Okut ve satıra ekle");
                Assert.Equal(3m, Convert.ToDecimal(g.Rows[0].Cells[3].Value));
                total = Client.All(d).OfType<Label>().Select(x => x.Text).First(x => x.StartsWith("Matrah:"));
                Client.Close(d, DialogResult.Cancel);
            });
            c.Do(() => { c.Invoke("LiveNavigate", "Satış belgeleri"); Client.Click(c.Page, "Yeni işlem"); });
            // 3 × 150 gives 450.
            Assert.EndsWith("Genel toplam: 450,00 ₺", total);
            // Only the refused edit asked a question.
            Assert.Single(c.Dialogs, x => x.Contains("Parametreyi değiştirmek"));
        }
    }

    [Fact]
    public void AFractionalQuantityOfALotItemTakesItsLot()
    {
        var data = BusinessData.Seed();
        data.Items.Add(new ItemCard { Id = "ST-030", Name = "Un", Barcode = "8690000000301", Price = 40, Unit = "Kg" });
        data.SetTracking("ST-030", "Lot");
        using (var c = new Client(data))
        {
            TraceSelection lot = null; object qty = null;
            c.Answer(d =>
            {
                Client.All(d).OfType<ComboBox>().First(x => x.Items.Contains("ST-030 | Un")).SelectedItem = "ST-030 | Un"; Client.Click(d, "＋ Ürün satırı");
                // Under tr-TR, "2,5" is two and a half, and the fractional quantity is kept on the
                // lot item.
                var g = Grid(d); c.Answer(DialogResult.Yes); Edit(g, "ST-030", 3, "2,5"); qty = Line(g, "ST-030").Cells[3].Value;
                c.Answer(t => { Client.Fill(t, "Lot numarası (Seri yönteminde boş bırakın)", "L-1"); Client.Click(t, "Seçimi uygula"); });
                // The tracking window takes the answer queued just above. The chosen lot is kept
                // in the row's Tag.
                Client.Click(d, "Seri / lot seç"); lot = (TraceSelection)Line(g, "ST-030").Tag;
                Client.Close(d, DialogResult.Cancel);
            });
            c.Do(() => { c.Invoke("LiveNavigate", "Satın alma belgeleri"); Client.Click(c.Page, "Yeni işlem"); });
            Assert.Equal(2.5m, qty); Assert.Equal("L-1", lot.Lot);
        }
    }

    [Fact]
    public void TheLabelPageOpensOnTheChosenItemBeyondTheFirstHundred()
    {
        var data = BusinessData.Seed();
        // 117 more cards make 120 in total, so EK-115 lies past the first hundred.
        for (int i = 4; i <= 120; i++) data.Items.Add(new ItemCard { Id = "EK-" + i, Name = "Ek ürün " + i, Barcode = "EK" + i, Price = 10, Unit = "Adet" });
        using (var c = new Client(data))
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Stok ve ürünler"); Pick(Grid(c.Page), 0, "EK-115"); Client.Click(c.Page, "Seçili ürün etiketi");
                Assert.StartsWith("Ek ürün 115 | Kod EK-115 | ", Client.Input(c.Page, "Etiketi basılacak ürün").Text);
            });
    }

    [Fact]
    public void TheHistoryOfASerialListsOnlyItsOwnMovements()
    {
        // The history of IMEI-A2 showed the sale of IMEI-A1 too.
        var data = BusinessData.Seed();
        data.Items.Add(new ItemCard { Id = "ST-020", Name = "Telefon", Barcode = "8690000000202", Price = 200, Unit = "Adet" });
        data.SetTracking("ST-020", "Seri");
        data.PostDocument("Alış", "ALI-1", "CR-002", DateTime.Now, "Merkez", "", new List<DocumentLine> { new DocumentLine { Item = "ST-020", Qty = 2, Price = 100, Tracking = new TraceSelection { Serials = new List<string> { "IMEI-A1", "IMEI-A2" } } } });
        data.PostDocument("Satış", "SAT-1", "CR-001", DateTime.Now, "Merkez", "", new List<DocumentLine> { new DocumentLine { Item = "ST-020", Qty = 1, Price = 200, Tracking = new TraceSelection { Serials = new List<string> { "IMEI-A1" } } } });
        using (var c = new Client(data))
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Seri / lot ve kalite");
                // Two serials were bought and only A1 was sold, so A2's history has only the
                // purchase.
                Pick(Grid(c.Page), 3, "IMEI-A2"); Client.Click(c.Page, "Seçili kimliğin geçmişi");
                Assert.Equal("Kimlik geçmişi / IMEI-A2", c.Page.Text);
                Assert.Equal(new[] { "Alış" }, Column(Grid(c.Page), 2));
                c.Invoke("TraceHistory", "ST-020", "IMEI-A1");
                Assert.Equal(new[] { "Alış", "Satış" }, Column(Grid(c.Page), 2));
            });
    }

    [Fact]
    public void AHiddenColumnStaysHiddenAfterARestart()
    {
        // Restoring inside Controls.Add threw in Mono's fill layout, and Mono's
        // GetColumnCount (always 0) showed every column again at the first paint.
        string folder = Path.Combine(Path.GetTempPath(), "sysanix-restart-" + Guid.NewGuid().ToString("N"));
        Func<Client, DataGridView> parties = c => { c.Invoke("LiveNavigate", "Cari hesaplar"); return Grid(c.Page); };
        try
        {
            // The first client hides the "Tür" column through the grid's menu. The second client,
            // started on the same folder, must restore it.
            using (var c = new Client(BusinessData.Seed(), folder: folder))
                c.Do(() =>
                {
                    var g = parties(c); g.ContextMenuStrip.Show(g, 10, 10);
                    g.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(x => x.Text == "Tür").PerformClick(); g.ContextMenuStrip.Close();
                });
            using (var c = new Client(folder: folder))
            {
                var g = c.Do(() => parties(c));
                // The refresh runs in its own step, so the first paint happens before the columns
                // are checked.
                c.Do(() => g.Refresh());
                c.Do(() =>
                {
                    Assert.Equal(new[] { "Tür" }, g.Columns.Cast<DataGridViewColumn>().Where(x => !x.Visible).Select(x => x.HeaderText));
                    // The page's buttons are still built after the restore.
                    Client.All(c.Page).OfType<Button>().Single(x => x.Text == "Hesap ekstresi");
                });
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void StockByWarehouseAndThePriceListShowTheCards()
    {
        var data = BusinessData.Seed();
        data.PostDocument("Alış", "ALI-1", "CR-002", DateTime.Now, "Şube", "", new List<DocumentLine> { new DocumentLine { Item = "ST-003", Qty = 7, Price = 100 } });
        var card = data.Items.First(x => x.Id == "ST-001"); card.Price = 120; card.VatRate = 20; card.TaxIncluded = true;
        using (var c = new Client(data))
        {
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Depolara göre stok");
                // Column 3 is the quantity shown for the chosen warehouse: 30 in Merkez plus 7 in
                // Şube makes 37.
                var g = Grid(c.Page); Func<string> paper = () => Convert.ToDecimal(g.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "ST-003").Cells[3].Value).ToString("0.##");
                Assert.Equal("Tüm depolar", Client.Input(c.Page, "Depo").Text); Assert.Equal("37", paper());
                Client.Fill(c.Page, "Depo", "Şube | Şube"); Assert.Equal("7", paper());
                Client.Fill(c.Page, "Depo", "Merkez | Merkez"); Assert.Equal("30", paper());
                // One row per seeded item card.
                Assert.Equal(3, g.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));

                c.Invoke("LiveNavigate", "Stok fiyat listesi");
                var list = Grid(c.Page); var row = list.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "ST-001");
                // With VAT included, the 120 card shows 100,00 net, rate 20, and 120,00 with VAT.
                Assert.Equal(new[] { "100,00", "20", "Dahil", "120,00", "42,00" }, new[] { 3, 4, 5, 6, 7 }.Select(i => Convert.ToString(row.Cells[i].Value)));
                var search = Client.All(c.Page).OfType<TextBox>().First();
                // The search ignores case, since "usb" finds "USB-C".
                search.Text = "kablo"; Assert.Equal(new[] { "ST-001", "ST-002" }, Column(list, 0));
                search.Text = "usb"; Assert.Equal(new[] { "ST-001" }, Column(list, 0));
                // The list's own button edits the selected card's price; the list shows the new one.
                Pick(list, 0, "ST-001");
                // The answer is queued before the button opens the card.
                c.Answer(d => { ((NumericUpDown)Card(d, "Satış fiyatı (₺)")).Value = 150; Client.Click(d, "Kaydet"); });
                Client.Click(c.Page, "Seçili ürünün fiyatlarını düzenle");
                Assert.Equal(150m, c.Data.Items.First(x => x.Id == "ST-001").Price);
                // With VAT included, the list's gross column shows the new 150 price as it is.
                Assert.Equal("150,00", Convert.ToString(list.Rows[0].Cells[6].Value));
            });
        }
    }

    /// <summary>Answers Mono's open-file window as a user would: types the path into "File name:" and clicks Open.</summary>
    static void OpenFile(Form f, string path)
    {
        // The exact ComboBox type that can be typed into is Mono's file name box. GetType() leaves
        // out derived combo types.
        Client.All(f).OfType<ComboBox>().First(x => x.GetType() == typeof(ComboBox) && x.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
        Client.Click(f, "Open");
    }

    [Fact]
    public void SmallCsvOfTwoItemsIsImportedThroughItsReview()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            string path = Path.Combine(c.Folder, "urunler.csv");
            File.WriteAllText(path, ImportTemplates.Csv(true) + "Kalem;8690000000998;12,50;10;20;Evet;Adet;Kırtasiye\r\nSilgi;8690000000999;5;;;Hayır;;\r\n", new System.Text.UTF8Encoding(true));
            List<string> reviewed = null;
            // The queue holds the warning for saving with no file, then the open-file window, then
            // the review.
            c.Answer(DialogResult.OK).Answer(f => OpenFile(f, path))
             .Answer(f => { reviewed = Column(Grid(f), 0).Zip(Column(Grid(f), 2), (a, b) => a + " " + b).ToList(); Client.Click(f, "Onayla ve kartları ekle"); });
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Excel / CSV aktarım"); var page = c.Page;
                Client.Click(page, "Doğrula ve kartları ekle");
                Assert.EndsWith(": Önce Excel / CSV dosyası seçin.", c.Dialogs[0]);
                Client.Click(page, "Excel / CSV dosyası seç");
                Assert.Equal(new[] { "Kalem", "Silgi" }, Column(Grid(page), 1));
                Assert.Contains(Client.All(page).OfType<Label>(), l => l.Text.StartsWith("2 kart satırı bulundu"));
                Assert.Equal("Açılış stok", Client.All(page).OfType<Label>().First(l => l.Text == "Açılış stok").Parent.Controls.OfType<ComboBox>().Single().Text);
                // Reading the file adds no cards. They are added only on confirmation, which
                // brings the count from 3 to 5.
                Assert.Equal(3, c.Data.Items.Count);
                Client.Click(page, "Doğrula ve kartları ekle");
                Assert.Contains(Client.All(page).OfType<Label>(), l => l.Text == "Aktarım kaydedildi. Kaynak dosya değiştirilmedi.");
            });
            Assert.Equal(new[] { "Kalem 12,50", "Silgi 5,00" }, reviewed);
            var d = c.Data; Assert.Equal(5, d.Items.Count);
            var pen = d.Items.Single(x => x.Barcode == "8690000000998");
            Assert.Equal("Kalem", pen.Name); Assert.Equal(12.5m, pen.Price); Assert.Equal(20m, pen.VatRate); Assert.True(pen.TaxIncluded);
            Assert.Equal(10m, d.Stock(pen.Id, "Merkez"));
            Assert.Equal(5, BusinessData.Load(c.DataFile).Items.Count);
        }
    }

    [Fact]
    public void CustomerStatementOpensFromTheCustomerList()
    {
        var data = BusinessData.Seed();
        data.PostDocument("Satış", "SAT-1", "CR-001", DateTime.Now, "Merkez", "", new List<DocumentLine> { new DocumentLine { Item = "ST-001", Qty = 2, Price = 150 } });
        data.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tahsilat", Party = "CR-001", Amount = 120, FinanceAccount = "100 Kasa", Date = DateTime.Now });
        using (var c = new Client(data))
        {
            c.Answer(DialogResult.OK);
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Cari hesaplar");
                // Column 4 is the balance: the 300 sale less the 120 collection.
                var list = Grid(c.Page); Assert.Equal("180,00", Convert.ToString(list.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "CR-001").Cells[4].Value));
                Pick(list, 0, "CR-001"); Client.Click(c.Page, "Hesap ekstresi");
                var page = c.Page; Assert.Equal("Ekstre / CR-001", page.Text);
                Assert.Contains(Client.All(page).OfType<Label>(), l => l.Text == "Örnek müşteri / Müşteri");
                Assert.Contains(Client.All(page).OfType<Label>(), l => l.Text == "Devreden: 0,00 ₺ • Borç: 300,00 ₺ • Alacak: 120,00 ₺ • Net bakiye: 180,00 ₺");
                var g = Grid(page);
                // Column 5 is the running balance: 300 after the sale, 180 after the collection.
                Assert.Equal(new[] { "Satış", "Tahsilat" }, Column(g, 2)); Assert.Equal(new[] { "300,00", "180,00" }, Column(g, 5));
                Assert.Equal("SAT-1", Column(g, 1)[0]);
                // A start after the end is refused with the ledger's message; the rows stay cleared.
                Client.All(page).OfType<DateTimePicker>().First(x => x.Name == "EkstreBaslangic").Value = DateTime.Today.AddDays(1);
                Client.Click(page, "Listele");
                Assert.Equal("Cari ekstresi: Başlangıç tarihi bitişten sonra olamaz.", c.Dialogs.Last());
                // After the refusal the statement grid is left empty.
                Assert.Empty(Column(g, 0));
            });
        }
    }

    [Fact]
    public void QuoteIsConvertedToAnOrderAndDeliveredThroughThePlanPages()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            Func<DataGridView> plans = () => { Assert.Equal("Talep, teklif ve sipariş", c.Page.Text); return Grid(c.Page); };
            // The draft editor: saving without a line is refused, then a quote of five cables is saved.
            c.Answer(d =>
            {
                Client.Fill(d, "Belge no", "TEK-1"); Assert.Equal("Teklif", Client.Input(d, "Aşama").Text);
                Client.Fill(d, "Cari", "CR-001 | Örnek müşteri"); Client.Fill(d, "Ürün", "ST-001 | USB-C kablo (örnek)");
                Client.Click(d, "Taslağı kaydet");
                Client.Click(d, "Ürün satırı ekle");
                // The cells are set directly. 5 × 150 with no VAT gives a line of 750.
                var g = Grid(d); g.Rows[0].Cells[3].Value = 5m; g.Rows[0].Cells[4].Value = 150m;
                Assert.Equal("750,00", g.Rows[0].Cells[10].Value);
                Client.Click(d, "Taslağı kaydet");
            }).Answer(DialogResult.OK);
            c.Do(() => { c.Invoke("LiveNavigate", "Talep, teklif ve sipariş"); Client.Click(c.Page, "Yeni taslak"); });
            // Dialog 0 is the editor and dialog 1 is its refusal.
            Assert.EndsWith(": Belge en az bir ürün içermelidir.", c.Dialogs[1]);
            c.Do(() =>
            {
                Assert.Equal(new[] { "TEK-1" }, Column(plans(), 1)); Assert.Equal("750,00", Column(plans(), 7)[0]);
                // A quote not yet approved cannot be carried on.
                c.Answer(DialogResult.OK); Pick(plans(), 1, "TEK-1"); Client.Click(c.Page, "Devam belgesi oluştur");
                Assert.EndsWith(": Onaylı talep veya teklif seçin.", c.Dialogs.Last());
                Pick(plans(), 1, "TEK-1"); Client.Click(c.Page, "Onayla");
                // The answer for the carry-on window is queued before the click that opens it.
                c.Answer(d => { Client.Fill(d, "Yeni belge no", "SIP-1"); Client.Click(d, "Taslak oluştur"); });
                Pick(plans(), 1, "TEK-1"); Client.Click(c.Page, "Devam belgesi oluştur");
                Assert.Equal(new[] { "Sipariş" }, Column(plans(), 1).Zip(Column(plans(), 3), (n, s) => n == "SIP-1" ? s : null).Where(x => x != null));
                Pick(plans(), 1, "SIP-1"); Client.Click(c.Page, "Onayla");
                c.Answer(d =>
                {
                    // The delivery window offers the order's whole remaining 5.
                    Client.Fill(d, "Teslim / belge no", "SAT-9"); Assert.Equal(5m, ((NumericUpDown)Client.Input(d, "USB-C kablo (örnek) / kalan 5,00")).Value);
                    Client.Click(d, "Teslimatı ve belgeyi kaydet");
                }).Answer(f => Client.Click(f, "Onayla ve kaydet"));
                Pick(plans(), 1, "SIP-1"); Client.Click(c.Page, "Teslim / mal kabul");
                Assert.Equal("Plan / SIP-1", c.Page.Text);
                Assert.Contains(Client.All(c.Page).OfType<Label>(), l => l.Text == "Satış / Sipariş / Tamamlandı");
            });
            var data = c.Data; var order = data.Plans.Single(x => x.Number == "SIP-1");
            Assert.Equal("Tamamlandı", data.PlanStatus(order)); Assert.True(data.Plans.Single(x => x.Number == "TEK-1").Approved);
            // Stock goes 42 - 5 = 37, and the customer owes 750.
            Assert.Equal(37m, data.Stock("ST-001", "Merkez")); Assert.Equal(750m, data.PartyBalance("CR-001"));
            Assert.Equal("SAT-9", data.Entries.Single(x => x.OrderId == order.Id).DocumentNo);
        }
    }

    [Fact]
    public void BranchAndWarehouseAreAddedOnTheDefinitionsPage()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            string problem = null, branch = null, depot = null;
            // Selects the named tab on the page and returns it, so its own "Yeni tanım" button is
            // clicked.
            Func<string, TabPage> tab = name => { var t = Client.All(c.Page).OfType<TabPage>().Single(x => x.Text == name); ((TabControl)t.Parent).SelectedTab = t; return t; };
            c.Answer(d =>
            {
                // The code is proposed by the form, and the test reads it rather than typing one.
                branch = Client.Input(d, "Şube kodu").Text;
                Client.Click(d, "Kaydet");
                Client.Fill(d, "Şube adı *", "Üçüncü şube"); Client.Click(d, "Kaydet");
            }).Answer(f => { problem = f.Text + ": " + ((TextBox)Client.All(f).First(x => x.Name == "originalError")).Text; Client.Close(f, DialogResult.OK); });
            c.Do(() => { c.Invoke("LiveNavigate", "İşletme ve hesap tanımları"); Client.Click(tab("Şubeler"), "Yeni tanım"); });
            Assert.Equal("İşlem kaydedilmedi: Benzersiz şube kodu ve ad gerekli.", problem);
            Assert.Equal("Üçüncü şube", c.Data.Branches.Single(x => x.Id == branch).Name);
            c.Answer(d =>
            {
                depot = Client.Input(d, "Depo kodu").Text;
                Client.Fill(d, "Depo adı *", "Arka depo"); Client.Fill(d, "Şube", branch + " | Üçüncü şube"); Client.Click(d, "Kaydet");
            });
            c.Do(() =>
            {
                Assert.Contains(branch, Column(Grid(tab("Şubeler")), 0));
                Client.Click(tab("Depolar"), "Yeni tanım");
                var row = Grid(tab("Depolar")).Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == depot);
                Assert.Equal(new[] { "Arka depo", "Üçüncü şube" }, new[] { row.Cells[1].Value, row.Cells[2].Value });
                // The new warehouse is a choice of the stock pages.
                c.Invoke("LiveNavigate", "Depolara göre stok"); Client.Fill(c.Page, "Depo", depot + " | Arka depo");
                // Every item shows 0 in the new warehouse.
                Assert.Equal(new[] { "0" }, Grid(c.Page).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToDecimal(r.Cells[3].Value).ToString("0")).Distinct());
            });
            Assert.Equal(branch, c.Data.Warehouses.Single(x => x.Id == depot).Branch);
            Assert.Contains(BusinessData.Load(c.DataFile).Warehouses, x => x.Id == depot && x.Name == "Arka depo");
        }
    }

    [Fact]
    public void ADepotTransferKeepsItsLotDateAndOwnSearch()
    {
        var data = BusinessData.Seed();
        data.Items.Add(new ItemCard { Id = "ST-020", Name = "Zeytinyağı", Barcode = "8690000000202", Price = 200, Unit = "Adet" });
        data.SetTracking("ST-020", "Lot");
        data.PostDocument("Alış", "ALI-1", "CR-002", DateTime.Today.AddDays(-5), "Merkez", "", new List<DocumentLine> { new DocumentLine { Item = "ST-020", Qty = 5, Price = 100, Tracking = new TraceSelection { Lot = "L-1" } } });
        using (var c = new Client(data))
        {
            // The customer list's remembered search does not filter the movement list.
            c.Do(() => { c.Invoke("LiveNavigate", "Cari hesaplar"); Client.All(c.Page).OfType<TextBox>().First().Text = "Örnek müşteri"; });
            System.Threading.Thread.Sleep(1000);
            c.Do(() => { c.Invoke("LiveNavigate", "Depo hareketleri"); Assert.Equal("", Client.All(c.Page).OfType<TextBox>().First().Text); });
            // The form's lot and date reach the transfer.
            c.Answer(d =>
            {
                Client.Fill(d, "Ürün", "ST-020 | Zeytinyağı"); Client.Fill(d, "Lot numarası (Seri yönteminde boş bırakın)", "L-1");
                Client.All(d).OfType<DateTimePicker>().First().Value = DateTime.Today.AddDays(-3); Client.Click(d, "İşlemi kaydet");
            });
            c.Do(() => Client.Click(c.Page, "Yeni işlem"));
            var e = c.Data.Entries.Single(x => x.Type == "Depo transferi");
            // The lot and the date three days back reach the transfer entry.
            Assert.Equal("L-1", e.Tracking.Lot); Assert.Equal(DateTime.Today.AddDays(-3), e.Date);
        }
    }
}
