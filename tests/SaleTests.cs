/*
 * Tests the till's sale flow at two levels. SaleTests works on BusinessData directly: TradeReview
 * builds a review from a sale, a return or any posting, the test checks its preview, and
 * committing the review against the current data yields the new data. SalePageTests drives the
 * client's pages instead. Each window the page will open gets an answer queued with Answer before
 * Do runs the clicks, and Dialogs records the opened windows in order. Results are checked both in
 * memory (c.Data) and in the file reloaded with BusinessData.Load. The offline tests run a server
 * in this process, kept in a temporary folder that each test creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The till: a sale reviewed and committed as the payment window does (TradeReview), returns,
// purchase returns with the supplier's refund, and a sale queued offline and sent later.
public class SaleTests
{
    /// <summary>
    /// Every review in these tests is made with this role; the refused-quantity test shows that
    /// "Salt okunur" is turned away with UnauthorizedAccessException, so this role must have the
    /// right to record.
    /// </summary>
    const string Role = "Yönetici";
    /// <summary>
    /// Gives a fresh 32-character hex id, the type and the current time; the caller fills in the
    /// rest.
    /// </summary>
    static Entry New(string type) { return new Entry { Id = Guid.NewGuid().ToString("N"), Type = type, Date = DateTime.Now }; }

    // Two items with different VAT rates, as the basket turns them into cart lines.
    static BusinessData Till(out List<CartLine> lines)
    {
        // The asserts below rely on the sample data: ST-001 at 150 with 42 in stock at Merkez,
        // ST-002 at 325 with 18.
        var d = BusinessData.Seed();
        // The cable's 150 includes 20% VAT; the mouse's 325 is net and gets 10% on top.
        var cable = d.Items.First(x => x.Id == "ST-001"); cable.VatRate = 20; cable.TaxIncluded = true;
        var mouse = d.Items.First(x => x.Id == "ST-002"); mouse.VatRate = 10;
        // Each cart line copies price, rate and flag from the card, with a quantity of 2 for the
        // cable and 1 for the mouse. At full price this is 2 × 150 + 325 × 1.10 = 300 + 357.50 =
        // 657.50, the amount Sell pays in later tests.
        lines = new[] { cable, mouse }.Select(x => new CartLine { Item = x.Id, Qty = x.Id == "ST-001" ? 2 : 1, Price = x.Price, VatRate = x.VatRate, TaxIncluded = x.TaxIncluded }).ToList();
        return d;
    }

    // The page's commit: the review is prepared on a copy and its candidate becomes the data.
    static BusinessData Commit(BusinessData d, string title, Action<BusinessData> action)
    {
        // Commit takes the data as it is now; the stale-review check below shows that it throws
        // InvalidOperationException if that data changed after Prepare.
        return TradeReview.Prepare(d, Role, title, action).Commit(d);
    }

    /// <summary>
    /// The arguments after the lines are the discount percent, the cash share, the card share and
    /// the cash handed over. When both shares are 0 and the last flag is true, the sale stays on
    /// the customer's account, as the cancelled-return test shows with its closing balance of 0.
    /// </summary>
    static string Sell(ref BusinessData d, List<CartLine> lines, decimal discount, decimal cash, decimal card, decimal tender)
    {
        // The batch id becomes the Group of every entry the sale posts, so the caller can find
        // them with it.
        string batch = Guid.NewGuid().ToString("N");
        // Through ref, the caller's variable moves on to the committed data.
        d = TradeReview.Sale(d, Role, batch, "CR-001", lines, discount, cash, card, tender, false).Commit(d);
        return batch;
    }

    [Fact]
    public void TwoItemsWithADiscountPaidSplitCashAndCardLowerTheStock()
    {
        List<CartLine> lines; var d = Till(out lines);
        // 2 x 150 incl. 20% less 10% = 270; 325 excl. 10% less 10% = 292.50 + 29.25; total 591.75.
        string batch = Guid.NewGuid().ToString("N");
        // Cash 300 plus card 291.75 covers 591.75 exactly; 400 is the cash handed over.
        var review = TradeReview.Sale(d, Role, batch, "CR-001", lines, 10, 300, 291.75m, 400, false);
        // The change counts only cash: 400 handed over − 300 cash share = 100. The card share
        // plays no part in it.
        Assert.Equal(100m, review.Change);
        // The preview lists stock before and after (42 − 2 = 40), while the next assert shows d
        // itself is untouched until Commit.
        Assert.Contains(review.Stocks, x => x.Item == "ST-001" && x.Before == 42 && x.After == 40);
        Assert.Equal(42m, d.Stock("ST-001", "Merkez"));
        d = review.Commit(d);
        Assert.Equal(40m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(17m, d.Stock("ST-002", "Merkez"));
        // The sale entries of the batch add up to the discounted total: 270 + 321.75.
        Assert.Equal(591.75m, d.Entries.Where(x => x.Group == batch && x.Type == "Satış").Sum(x => x.Amount));
        Assert.Equal(0m, d.PartyBalance("CR-001"));
        // Cash goes to 100 Kasa and the card share to 108 POS Alacağı; with both paid, the
        // customer's balance above stays at 0.
        Assert.Equal(300m, d.CardBalance("100 Kasa"));
        Assert.Equal(291.75m, d.CardBalance("108 POS Alacağı"));
        string receipt = d.SaleReceipt(batch);
        // Replace makes the check independent of the decimal separator the receipt uses. The 20%
        // line is 270 incl. VAT split into 225 + 45.
        Assert.Contains("KDV %10: matrah 292,50 / KDV 29,25 TL", receipt.Replace('.', ','));
        Assert.Contains("KDV %20: matrah 225,00 / KDV 45,00 TL", receipt.Replace('.', ','));
        Assert.Contains("Kart kaydı", receipt);
        // A review prepared before another change can no longer be committed.
        var stale = TradeReview.Sale(d, Role, Guid.NewGuid().ToString("N"), "CR-001", lines, 0, 0, 0, 0, true);
        // This full-price cash sale of 657.50 changes d, so the review prepared before it is based
        // on old data.
        Sell(ref d, lines, 0, 657.5m, 0, 657.5m);
        Assert.Throws<InvalidOperationException>(() => stale.Commit(d));
    }

    [Fact]
    public void QuantityAboveStockIsRefusedAtTheTill()
    {
        List<CartLine> lines; var d = Till(out lines);
        // 19 mice against a stock of 18.
        lines[1].Qty = 19;
        // The payment matches the undiscounted total exactly (TaxMath with discount 0), so the
        // stock check is the only thing that can fail.
        decimal total = lines.Sum(x => TaxMath.Calculate(x.Price * x.Qty, 0, x.VatRate, x.TaxIncluded).Gross);
        // Sale refuses the basket before any review exists; the next asserts show stock and
        // entries unchanged.
        var error = Assert.Throws<ArgumentException>(() => TradeReview.Sale(d, Role, Guid.NewGuid().ToString("N"), "CR-001", lines, 0, total, 0, total, false));
        Assert.Equal("Kaynak depoda yeterli stok yok.", error.Message);
        Assert.Equal(18m, d.Stock("ST-002", "Merkez"));
        Assert.Empty(d.Entries);
        // The same basket is refused for a read-only role with a separate exception type and
        // message.
        var clerk = Assert.Throws<UnauthorizedAccessException>(() => TradeReview.Sale(d, "Salt okunur", Guid.NewGuid().ToString("N"), "CR-001", lines, 0, total, 0, total, false));
        Assert.Equal("Bu işlem için kayıt yetkisi yok.", clerk.Message);
    }

    [Fact]
    public void OneItemOfTheSaleIsReturnedAndPaidBackInCash()
    {
        List<CartLine> lines; var d = Till(out lines);
        // Paid 657.50 in cash with no change, so the till account starts at 657.50.
        string batch = Sell(ref d, lines, 0, 657.5m, 0, 657.5m);
        // The return refers to the sale's own entry for the cable line, not to the batch.
        string sale = d.Entries.First(x => x.Group == batch && x.Item == "ST-001").Id;
        // The last flag true pays the return back in cash, which adds an "İade ödemesi" entry
        // besides the return.
        d = Commit(d, "Satış iadesi ve varsa nakit geri ödeme", next => next.AddReturn(sale, 1, null, "Kutusu açılmamış", true));
        var back = d.Entries.Single(x => x.Type == "Satış iadesi");
        Assert.Equal(150m, back.Amount);
        Assert.Equal(41m, d.Stock("ST-001", "Merkez"));
        // Of the 2 cables sold, 1 is still returnable.
        Assert.Equal(1m, d.RemainingReturn(sale));
        var refund = d.Entries.Single(x => x.Type == "İade ödemesi");
        Assert.Equal(150m, refund.Amount);
        // The refund's Production holds the id of the return it pays out.
        Assert.Equal(back.Id, refund.Production);
        Assert.Equal(0m, d.PartyBalance("CR-001"));
        // 657.50 − 150 cash paid back = 507.50.
        Assert.Equal(507.5m, d.CardBalance("100 Kasa"));
        // On account only: the return lowers what the customer owes, no cash goes out.
        d = Commit(d, "Satış iadesi", next => next.AddReturn(sale, 1, null, "", false));
        // With the flag false, no second refund entry is added.
        Assert.Single(d.Entries.Where(x => x.Type == "İade ödemesi"));
        // An on-account return of 150 with nothing owed leaves the customer in credit by 150,
        // shown as −150.
        Assert.Equal(-150m, d.PartyBalance("CR-001"));
        // Both cables are now returned, so a third return exceeds the remaining 0 and is refused
        // with the message below.
        var error = Assert.Throws<ArgumentException>(() => Commit(d, "Satış iadesi", next => next.AddReturn(sale, 1, null, "", false)));
        Assert.Equal("İade miktarı pozitif, en fazla iki ondalıklı ve kalan satış miktarı kadar olmalı.", error.Message);
    }

    [Fact]
    public void AfterACancelledReturnTheLastReturnTakesTheWholeRemainingAmount()
    {
        var d = BusinessData.Seed();
        // One line of 3 × 3.34 = 10.02 with no VAT rate set, left unpaid on the customer's
        // account.
        d = TradeReview.Sale(d, Role, Guid.NewGuid().ToString("N"), "CR-001", new List<CartLine> { new CartLine { Item = "ST-001", Qty = 3, Price = 3.34m } }, 0, 0, 0, 0, true).Commit(d);
        string sale = d.Entries.Single(x => x.Type == "Satış").Id;
        d = Commit(d, "Satış iadesi", next => next.AddReturn(sale, 1, null, "", false));
        // The cancelled return stays among the entries but is marked Cancelled, and its quantity
        // becomes returnable again.
        d = Commit(d, "İade iptali", next => next.Cancel(d.Entries.Single(x => x.Type == "Satış iadesi").Id));
        // All 3 units are returned this time; the assert expects 10.02 = 3 × 3.34 exactly, the
        // whole sale amount.
        d = Commit(d, "Satış iadesi", next => next.AddReturn(sale, 3, null, "", false));
        // Only the return that is not cancelled counts; after it, the customer's balance of 10.02
        // drops to 0.
        Assert.Equal(10.02m, d.Entries.Single(x => x.Type == "Satış iadesi" && !x.Cancelled).Amount);
        Assert.Equal(0m, d.PartyBalance("CR-001"));
    }

    [Fact]
    public void PurchaseReturnWithTheSupplierRefundAndItsCancellation()
    {
        var d = BusinessData.Seed();
        // 4 × 120 incl. 20% VAT is 480, booked into Merkez.
        var buy = New("Alış"); buy.Party = "Örnek tedarikçi"; buy.Item = "ST-003"; buy.Qty = 4; buy.Price = 120; buy.VatRate = 20; buy.TaxIncluded = true; buy.To = "Merkez";
        // Paid in full from the till, so the return's value is owed back by the supplier.
        var pay = New("Ödeme"); pay.Party = "Örnek tedarikçi"; pay.Amount = 480; pay.FinanceAccount = "100 Kasa";
        d = Commit(d, "Alış", next => { next.Post(buy); next.Post(pay); });
        string returnId = Guid.NewGuid().ToString("N");
        // The purchase return names the purchase entry in Production and takes one unit.
        d = Commit(d, "Alış iadesi", next => next.Post(new Entry { Id = returnId, Group = Guid.NewGuid().ToString("N"), Date = DateTime.Now, Type = "Alış iadesi", Production = buy.Id, Qty = 1, Note = "Kusurlu" }));
        // ST-003 goes from 34 after the purchase down to 33.
        Assert.Equal(33m, d.Stock("ST-003", "Merkez"));
        Assert.Equal(3m, d.RemainingPurchaseReturn(buy.Id));
        // One returned unit at 120 incl. VAT is what can still be collected from the supplier.
        Assert.Equal(120m, d.RemainingSupplierRefund(returnId));
        // 150 is more than the 120 left to collect and is refused with the message below.
        var tooMuch = Assert.Throws<ArgumentException>(() => Commit(d, "Tedarikçiden iade tahsilatı", next => next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tedarikçi iade tahsilatı", Date = DateTime.Now, Production = returnId, Amount = 150, FinanceAccount = "100 Kasa" })));
        Assert.Equal("Tutar iadenin tahsil edilmemiş kısmını ve tedarikçiden alacağı aşamaz.", tooMuch.Message);
        // Collecting the exact 120 into the bank leaves nothing owed on this return.
        d = Commit(d, "Tedarikçiden iade tahsilatı", next => next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tedarikçi iade tahsilatı", Date = DateTime.Now, Production = returnId, Amount = 120, FinanceAccount = "102 Banka" }));
        Assert.Equal(0m, d.RemainingSupplierRefund(returnId));
        Assert.Equal(0m, d.PartyBalance("CR-002"));
        Assert.Equal(120m, d.CardBalance("102 Banka"));
        // Cancelling the return takes its refund (same group) with it.
        d = Commit(d, "İade iptali", next => next.Cancel(returnId));
        // Cancelling the return puts the unit back into stock, 33 + 1 = 34, and the refund's bank
        // money is gone again.
        Assert.Equal(34m, d.Stock("ST-003", "Merkez"));
        Assert.True(d.Entries.Where(x => x.Type == "Tedarikçi iade tahsilatı").All(x => x.Cancelled));
        Assert.Equal(0m, d.CardBalance("102 Banka"));
    }

    [Fact]
    public void QueuedSaleIsKeptOfflineAndSentToTheServerLater()
    {
        // Each run works in its own temporary folder for the server database and the queue file.
        string dir = Path.Combine(Path.GetTempPath(), "sysanix-queue-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        var server = new BusinessServer(Path.Combine(dir, "sunucu.db"));
        // Creates the tenant with a user and password and starts its trial locally, so that login
        // below can succeed.
        server.Bootstrap("deneme", "Deneme Market", "kasiyer", "parola123"); server.StartTrialLocal("deneme");
        // The login answer carries a session token and a snapshot of the data with its revision.
        var login = server.Handle(new ApiRequest { Op = "login", Tenant = "deneme", Name = "kasiyer", Password = "parola123", ProtocolVersion = 9 });
        Assert.True(login.Ok, login.Error);
        // Every later request reuses the login's token, the tenant and protocol version 9.
        Func<ApiRequest, ApiResponse> call = q => { q.ProtocolVersion = 9; q.Token = login.Token; q.Tenant = "deneme"; return server.Handle(q); };
        // The shop's card and its stock, recorded on the server.
        var data = login.Snapshot.Data;
        // The item is 20 with VAT included, and its stock comes only from the purchase below.
        data.Items.Add(new ItemCard { Id = "ST-001", Name = "Çay bardağı", Barcode = "8690000000011", Price = 20, VatRate = 20, TaxIncluded = true, TrackingMode = "Yok" });
        data.Parties.Add(new PartyCard { Id = "CR-001", Name = "Perakende müşteri", Type = "Müşteri" });
        // A purchase of 10 glasses into Merkez is posted straight into the snapshot before the
        // commit.
        var stock = New("Alış"); stock.Party = "CR-001"; stock.Item = "ST-001"; stock.Qty = 10; stock.Price = 10; stock.To = "Merkez"; data.Post(stock);
        // The commit names the revision it was based on and a fresh request id.
        var commit = call(new ApiRequest { Op = "commit", Data = data, RequestId = Guid.NewGuid().ToString("N"), Revision = login.Snapshot.Revision });
        Assert.True(commit.Ok, commit.Error);
        // From here on the test works on the server's committed snapshot.
        data = commit.Snapshot.Data;

        // Captured at the till while the server can't be reached: reviewed, then kept in the store.
        var store = new OfflineQueueStore(Path.Combine(dir, "OfflineQueue", "kuyruk.bin"), OfflineQueueStore.Identity(new string('a', 64), "deneme", "kasiyer"));
        // 3 × 20 incl. VAT = 60 paid in cash, with 100 handed over.
        var sale = new OfflineSale { Id = "OFF-" + Guid.NewGuid().ToString("N"), Party = "CR-001", CapturedUtc = DateTime.UtcNow, Cash = 60, Tender = 100, Lines = new List<CartLine> { new CartLine { Item = "ST-001", Qty = 3, Price = 20, VatRate = 20, TaxIncluded = true } } };
        // The review is prepared against the current data, and Matches confirms it still applies
        // before the sale is queued.
        var review = OfflineSaleReview.Prepare(data, Role, sale);
        Assert.True(review.Matches(data, Role));
        store.Enqueue(review.Sale);
        // A second one-glass sale is queued without a review; it is only used for the abandon
        // check.
        var dropped = new OfflineSale { Id = "OFF-" + Guid.NewGuid().ToString("N"), Party = "CR-001", CapturedUtc = DateTime.UtcNow, Cash = 20, Tender = 20, Lines = new List<CartLine> { new CartLine { Item = "ST-001", Qty = 1, Price = 20, VatRate = 20, TaxIncluded = true } } };
        store.Enqueue(dropped);
        Assert.Equal(new[] { "Bekliyor", "Bekliyor" }, store.List().Select(x => x.State).ToArray());
        // LinesText needs the data to turn the item id into its name.
        Assert.Contains("Çay bardağı: 3 x 20", store.List().First(x => x.Sale.Id == sale.Id).Sale.LinesText(data).Replace('.', ','));
        // The first try fails on the network; the record stays, with an unknown result.
        var failed = store.Send(sale.Id, q => { throw new IOException("Sunucuya ulaşılamadı."); });
        // A send that throws gives the state "Sonuç belirsiz", and the server's stock confirms
        // nothing was booked.
        Assert.Equal("Sonuç belirsiz", failed.State);
        Assert.Equal(10m, call(new ApiRequest { Op = "read" }).Snapshot.Data.Stock("ST-001", "Merkez"));

        // Later, with the server back: the same id is sent, the server books it once.
        var sent = store.Send(sale.Id, call);
        // The send is repeated with the same sale id; the server books it and the state becomes
        // "Eşitlendi".
        Assert.Equal("Eşitlendi", sent.State);
        var after = call(new ApiRequest { Op = "read" }).Snapshot.Data;
        // 10 − 3 glasses = 7.
        Assert.Equal(7m, after.Stock("ST-001", "Merkez"));
        // The server groups the sale's entries under the offline sale's id, 3 × 20 = 60.
        Assert.Equal(60m, after.Entries.Where(x => x.Group == sale.Id && x.Type == "Satış").Sum(x => x.Amount));
        // A third send of the same id stays "Eşitlendi" and leaves the stock at 7, so the server
        // does not book the sale twice.
        Assert.Equal("Eşitlendi", store.Send(sale.Id, call).State);
        Assert.Equal(7m, call(new ApiRequest { Op = "read" }).Snapshot.Data.Stock("ST-001", "Merkez"));

        // A record never sent is dropped locally; a synced one can't be.
        Assert.Equal("Vazgeçildi", store.Abandon(dropped.Id, "kasiyer").State);
        Assert.Contains("kasiyer", store.List().First(x => x.Sale.Id == dropped.Id).Error);
        // A synced record can't be abandoned; this throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => store.Abandon(sale.Id, "kasiyer"));
        Directory.Delete(dir, true);
    }
}

// Through the client's own pages, with the windows they open answered: in --demo the till
// ("Barkodlu satış"), returns ("Satış iadeleri"), purchase returns ("Alış iadeleri") and parked carts;
// signed in to a server in this process, the offline sale queue ("Çevrimdışı satış kuyruğu").
[Collection("client")]
public class SalePageTests
{
    /// <summary>
    /// The same role as the till tests, used for reviews prepared before a Client starts.
    /// </summary>
    const string Role = "Yönetici";

    // The sample data with the two items of the till test's VAT rates.
    static BusinessData Shop()
    {
        // Same item setup as SaleTests.Till, without cart lines; the client builds those itself
        // from the scans.
        var d = BusinessData.Seed();
        var cable = d.Items.First(x => x.Id == "ST-001"); cable.VatRate = 20; cable.TaxIncluded = true;
        d.Items.First(x => x.Id == "ST-002").VatRate = 10;
        return d;
    }

    /// <summary>
    /// Sets the text of the page's only BarcodeInput and clicks the add button, as Enter or Tab
    /// would.
    /// </summary>
    static void Scan(Control page, string code)
    {
        Client.All(page).OfType<BarcodeInput>().Single().Text = code;
        Client.Click(page, "Barkodu ekle (Enter / Tab)");
    }

    /// <summary>
    /// Single throws unless exactly one grid on the control has a column with this name.
    /// </summary>
    static DataGridView Grid(Control root, string column)
    {
        // The column name picks which of a page's grids is meant, such as the sales list or the
        // returns list.
        return Client.All(root).OfType<DataGridView>().Single(g => g.Columns.Contains(column));
    }

    /// <summary>
    /// Makes the chosen row both the current cell's row and the only selected row; Single throws
    /// unless exactly one row matches.
    /// </summary>
    static void Pick(DataGridView g, Func<DataGridViewRow, bool> row)
    {
        // The predicate must match exactly one row of the grid.
        var r = g.Rows.Cast<DataGridViewRow>().Single(row);
        g.ClearSelection(); g.CurrentCell = r.Cells[0]; r.Selected = true;
    }

    /// <summary>
    /// Picks the combo item whose text starts with prefix; exactly one item must match.
    /// </summary>
    static void Choose(Control root, string label, string prefix)
    {
        var box = (ComboBox)Client.Input(root, label);
        box.SelectedItem = box.Items.Cast<object>().Single(x => Convert.ToString(x).StartsWith(prefix));
    }

    // A till button, whose text the cashier shortcuts end with " · F<n>" or a line "F<n>".
    static void Press(Control page, string text)
    {
        // Exact text, or text followed by " · " or a line break, so the button is found with or
        // without its shortcut; exactly one button must match.
        Client.All(page).OfType<Button>().Single(b => b.Text.Trim() == text || b.Text.StartsWith(text + " · ") || b.Text.StartsWith(text + "\n")).PerformClick();
    }

    /// <summary>
    /// Answers a review window by confirming and saving it.
    /// </summary>
    static readonly Action<Form> Confirm = f => Client.Click(f, "Onayla ve kaydet");

    [Fact]
    public void TwoItemsSoldByBarcodeWithADiscountPaidSplitShowTheReceiptAndLowerTheStock()
    {
        // Each Client starts from the given data. Answers are taken in order, one for each window
        // the page opens.
        using (var c = new Client(Shop()))
        {
            string receipt = null;
            // Payment window: a split payment with 300 in cash, so the card gets the rest, 291.75.
            c.Answer(f => { Client.Fill(f, "Ödeme şekli", "Parçalı ödeme"); Client.Fill(f, "Nakit ödeme payı", 300); Client.Click(f, "Satışı kaydet"); })
             .Answer(Confirm)
             .Answer(f => { receipt = Client.All(f).OfType<TextBox>().First().Text; Client.Close(f, DialogResult.OK); });
            // The steps run inside Do; the queued answers are used as the windows open.
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Barkodlu satış");
                var page = c.Page;
                // Two scans of the same barcode give one line with quantity 2, as the 40 left in
                // stock confirms.
                Scan(page, "8690000000011"); Scan(page, "8690000000011"); Scan(page, "8690000000028");
                // The discount is a percentage, as the total of 591.75 shows.
                c.Get<NumericUpDown>("discount").Value = 10;
                // 2 x 150 incl. 20% less 10% = 270; 325 excl. 10% less 10% = 292.50 + 29.25.
                Assert.Equal("Ödenecek toplam   591,75 ₺", c.Get<Label>("sum").Text);
                // The page shows VAT by rate: 45 on the cable's 270 incl. 20%, and 29.25 on the
                // mouse's 292.50.
                var vat = c.Get<Label>("saleTaxBreakdown").Text;
                Assert.Contains("KDV %10: 29,25 ₺", vat); Assert.Contains("KDV %20: 45,00 ₺", vat);
                // This opens the payment window; after the answered windows the basket is empty.
                Press(page, "Diğer ödeme / veresiye");
                Assert.Equal(0, c.Get<DataGridView>("grid").Rows.Count);
            });
            // Payment, review and receipt: three windows, in this order.
            Assert.Equal(3, c.Dialogs.Count);
            Assert.StartsWith("Satışı tamamla / ödeme dağılımı: ", c.Dialogs[0]);
            Assert.StartsWith("Ticari işlemi kontrol edin: ", c.Dialogs[1]);
            // A split payment with the cash share paid exactly gives no change.
            Assert.StartsWith("Satış kaydedildi. Para üstü: 0,00 ₺", receipt);
            Assert.Contains("KDV %10: matrah 292,50 / KDV 29,25 TL", receipt);
            Assert.Contains("KDV %20: matrah 225,00 / KDV 45,00 TL", receipt);
            Assert.Contains("Nakit: 300,00 TL", receipt); Assert.Contains("Kart kaydı (POS çekimi değildir): 291,75 TL", receipt);
            // The file reloaded from disk must match the data in memory, so the commit was saved.
            foreach (var d in new[] { c.Data, BusinessData.Load(c.DataFile) })
            {
                Assert.Equal(40m, d.Stock("ST-001", "Merkez")); Assert.Equal(17m, d.Stock("ST-002", "Merkez"));
                Assert.Equal(591.75m, d.Entries.Where(x => x.Type == "Satış").Sum(x => x.Amount));
                Assert.Equal(300m, d.CardBalance("100 Kasa")); Assert.Equal(291.75m, d.CardBalance("108 POS Alacağı"));
                Assert.Equal(0m, d.PartyBalance("CR-001"));
            }
        }
    }

    [Fact]
    public void AQuantityAboveStockIsRefusedAtTheTill()
    {
        // With an opening stock of 1, the second scan and the plus button both run into the limit.
        var data = Shop(); data.Items.First(x => x.Id == "ST-002").Opening = 1;
        using (var c = new Client(data))
        {
            // One OK for each of the two refusal messages.
            c.Answer(DialogResult.OK).Answer(DialogResult.OK);
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Barkodlu satış");
                var page = c.Page;
                Scan(page, "8690000000028"); Scan(page, "8690000000028");
                // The quantity button acts on the current line, so the single line is made current
                // first.
                var grid = c.Get<DataGridView>("grid"); grid.CurrentCell = grid.Rows[0].Cells[0];
                Press(page, "Adet +");
                // The basket keeps one line at quantity 1; neither refusal changed it.
                Assert.Equal(1, grid.Rows.Count); Assert.Equal(1m, Convert.ToDecimal(grid.Rows[0].Cells[1].Value));
            });
            // Each recorded dialog starts with the window title; the comparison keeps only the
            // text from the first ": " on.
            Assert.Equal(new[] { ": Yeterli stok yok.", ": Stok sınırı aşılamaz." }, c.Dialogs.Select(x => x.Substring(x.IndexOf(": "))).ToArray());
            Assert.Empty(c.Data.Entries);
        }
    }

    [Fact]
    public void OneItemOfTheSaleIsReturnedWithACashRefund()
    {
        var d = Shop(); string batch = Guid.NewGuid().ToString("N");
        // Every sample item except ST-003, at the card price; paid 657.50 in cash.
        var lines = d.Items.Where(x => x.Id != "ST-003").Select(x => new CartLine { Item = x.Id, Qty = x.Id == "ST-001" ? 2 : 1, Price = x.Price, VatRate = x.VatRate, TaxIncluded = x.TaxIncluded }).ToList();
        d = TradeReview.Sale(d, Role, batch, "CR-001", lines, 0, 657.5m, 0, 657.5m, false).Commit(d);
        // Each line's sale entry, found by batch and item, is what the returns page lists and
        // refers to.
        string cable = d.Entries.Single(x => x.Group == batch && x.Item == "ST-001").Id, mouse = d.Entries.Single(x => x.Group == batch && x.Item == "ST-002").Id;
        // The mouse came back in full before.
        d = TradeReview.Prepare(d, Role, "Satış iadesi", next => next.AddReturn(mouse, 1, null, "", false)).Commit(d);
        using (var c = new Client(d))
        {
            // Return form: one unit with cash paid back, then the review, then OK on the two
            // messages.
            c.Answer(f =>
            {
                Client.Fill(f, "İade miktarı", 1); Client.Fill(f, "İade şekli", "Cari alacağı kadar nakit geri ödeme yapıldı");
                Client.Fill(f, "İade açıklaması", "Kutusu açılmamış"); Client.Click(f, "İadeyi kaydet");
            }).Answer(Confirm).Answer(DialogResult.OK).Answer(DialogResult.OK);
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Satış iadeleri");
                // Column 0 holds the sale entry id and column 4 the returnable quantity, 2 cables
                // before the return.
                var g = Grid(c.Page, "İade edilebilir");
                Assert.Equal(2m, Convert.ToDecimal(g.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == cable).Cells[4].Value));
                Pick(g, r => (string)r.Cells[0].Value == cable);
                // Opens the return form for the selected sale line and then shows the page again.
                Client.Click(c.Page, "Seçili satıştan iade oluştur");
                // The page is shown anew: one cable left to return; the mouse has none left.
                g = Grid(c.Page, "İade edilebilir");
                // After the return, the grid has to be looked up again; the cable now shows 1
                // returnable.
                Assert.Equal(1m, Convert.ToDecimal(g.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == cable).Cells[4].Value));
                // The mouse was returned in full before the client started, so this only gives the
                // "tamamı iade edilmiş" message.
                Pick(g, r => (string)r.Cells[0].Value == mouse);
                Client.Click(c.Page, "Seçili satıştan iade oluştur");
            });
            // Form, review, "İade kaydedildi" and "tamamı iade edilmiş": four windows in all.
            Assert.Equal(4, c.Dialogs.Count);
            Assert.StartsWith("Satış iadesi: ", c.Dialogs[0]); Assert.StartsWith("Ticari işlemi kontrol edin: ", c.Dialogs[1]);
            Assert.EndsWith(": İade kaydedildi.", c.Dialogs[2]); Assert.EndsWith(": Bu satışın tamamı iade edilmiş.", c.Dialogs[3]);
            var after = BusinessData.Load(c.DataFile);
            // The return entry refers to the cable's sale entry through ReturnOf and keeps the
            // note entered in the form.
            var back = after.Entries.Single(x => x.Type == "Satış iadesi" && x.ReturnOf == cable);
            Assert.Equal(150m, back.Amount); Assert.Equal("Kutusu açılmamış", back.Note);
            Assert.Equal(41m, after.Stock("ST-001", "Merkez")); Assert.Equal(1m, after.RemainingReturn(cable));
            Assert.Equal(150m, after.Entries.Single(x => x.Type == "İade ödemesi").Amount);
            // 657.50 − 150 paid back in cash.
            Assert.Equal(507.5m, after.CardBalance("100 Kasa"));
        }
    }

    [Fact]
    public void APurchaseReturnAndTheSupplierRefundAreRecordedFromTheirPage()
    {
        var d = Shop();
        // Bought and paid in full before the client starts, as in the till test: 4 × 120 incl.
        // 20%.
        var buy = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Alış", Date = DateTime.Now, Party = "Örnek tedarikçi", Item = "ST-003", Qty = 4, Price = 120, VatRate = 20, TaxIncluded = true, To = "Merkez" };
        var pay = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Ödeme", Date = DateTime.Now, Party = "Örnek tedarikçi", Amount = 480, FinanceAccount = "100 Kasa" };
        // The return and the refund below are then both made on the purchase returns page.
        d = TradeReview.Prepare(d, Role, "Alış", next => { next.Post(buy); next.Post(pay); }).Commit(d);
        using (var c = new Client(d))
        {
            // Seven answers in order: return form, review, OK, refund form paid into 102 Banka,
            // review, OK, and the OK for "nothing left to collect".
            c.Answer(f => { Client.Fill(f, "İade miktarı", 1); Client.Fill(f, "İade açıklaması", "Kusurlu"); Client.Click(f, "İadeyi kaydet"); })
             .Answer(Confirm).Answer(DialogResult.OK)
             .Answer(f => { Choose(f, "Tahsilat hesabı", "102 Banka"); Client.Fill(f, "Alınan tutar", 120); Client.Click(f, "Tahsilatı kaydet"); })
             .Answer(Confirm).Answer(DialogResult.OK).Answer(DialogResult.OK);
            // Set inside Do from the returns grid, then used in the dialog asserts.
            string returnId = null;
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Alış iadeleri");
                // The purchases grid is the one with a "Tedarikçi" column; its column 0 holds the
                // entry id.
                var purchases = Grid(c.Page, "Tedarikçi");
                Pick(purchases, r => (string)r.Cells[0].Value == buy.Id);
                Client.Click(c.Page, "İade oluştur");
                var returns = Grid(c.Page, "İade kimliği");
                // Column 6 of the purchase row shows 3 units still returnable after returning 1.
                Assert.Equal(3m, Convert.ToDecimal(Grid(c.Page, "Tedarikçi").Rows[0].Cells[6].Value));
                returnId = (string)returns.Rows.Cast<DataGridViewRow>().Single().Cells[0].Value;
                // Column 5 gives the return's state.
                Assert.Equal("Kayıtlı", returns.Rows[0].Cells[5].Value);
                Pick(returns, r => true);
                Client.Click(c.Page, "Tedarikçiden para tahsil et");
                // Nothing is left to collect.
                Pick(Grid(c.Page, "İade kimliği"), r => true);
                // The page was shown anew after the refund, so the return row is picked again from
                // a new grid.
                Client.Click(c.Page, "Tedarikçiden para tahsil et");
            });
            // Index 3 is the refund form, whose text shows the 120 that can be collected; index 6
            // is the message that nothing is left.
            Assert.Equal(7, c.Dialogs.Count);
            Assert.StartsWith("Alış iadesi: ", c.Dialogs[0]); Assert.Contains(": Alış iadesi kaydedildi: " + returnId, c.Dialogs[2]);
            Assert.StartsWith("Tedarikçiden iade tahsilatı: ", c.Dialogs[3]); Assert.Contains("Tahsil edilebilir: 120,00 ₺", c.Dialogs[3]);
            Assert.Contains(": Tedarikçiden iade tahsilatı kaydedildi: ", c.Dialogs[5]);
            Assert.EndsWith(": Bu iade için tahsil edilebilir tedarikçi alacağı yok.", c.Dialogs[6]);
            var after = BusinessData.Load(c.DataFile);
            // 34 − 1 returned = 33, the same stock as in the till test.
            Assert.Equal(33m, after.Stock("ST-003", "Merkez"));
            Assert.Equal(3m, after.RemainingPurchaseReturn(buy.Id)); Assert.Equal(0m, after.RemainingSupplierRefund(returnId));
            Assert.Equal("Kusurlu", after.Entries.Single(x => x.Id == returnId).Note);
            Assert.Equal(120m, after.CardBalance("102 Banka")); Assert.Equal(0m, after.PartyBalance("CR-002"));
        }
    }

    [Fact]
    public void TheQuantityButtonsChangeTheSelectedLine()
    {
        // The basket's refresh made the first line current, so a second press raised it.
        using (var c = new Client(Shop()))
            c.Do(() =>
            {
                // Cable scanned first, mouse second, both at quantity 1.
                c.Invoke("LiveNavigate", "Barkodlu satış");
                Scan(c.Page, "8690000000011"); Scan(c.Page, "8690000000028");
                // The mouse row is made current; both presses must land on it: 1 → 2 → 3, while
                // the cable stays at 1.
                var grid = c.Get<DataGridView>("grid"); grid.CurrentCell = grid.Rows[1].Cells[0];
                Press(c.Page, "Adet +"); Press(c.Page, "Adet +");
                Assert.Equal(new[] { 1m, 3m }, grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToDecimal(r.Cells[1].Value)));
            });
    }

    [Fact]
    public void F4GoesToTheProductSearch()
    {
        using (var c = new Client(Shop()))
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Barkodlu satış");
                var search = (TextBox)c.Page.Controls.Find("touchSearch", true).Single(); search.Text = "usb";
                // The key's own action (the window is not active under Xvfb, so ProcessCmdKey passes keys on).
                c.Get<Dictionary<Keys, Action>>("cashierShortcuts")[Keys.F4]();
                // F4 focuses the search box and selects all of its 3 characters, "usb".
                Assert.True(search.Focused); Assert.Equal(3, search.SelectionLength);
            });
    }

    [Fact]
    public void ACartIsParkedAndResumed()
    {
        using (var c = new Client(Shop()))
        {
            // One OK for the "nothing to park" message from parking an empty basket.
            c.Answer(DialogResult.OK);
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "Barkodlu satış");
                // With an empty basket, parking only shows a message and saves no draft.
                Press(c.Page, "Beklet");
                // Two cables with a 5% discount is the basket to park.
                Scan(c.Page, "8690000000011"); Scan(c.Page, "8690000000011"); c.Get<NumericUpDown>("discount").Value = 5;
                Press(c.Page, "Beklet");
                // Parking clears both the basket and the discount.
                Assert.Equal(0, c.Get<DataGridView>("grid").Rows.Count); Assert.Equal(0m, c.Get<NumericUpDown>("discount").Value);
            });
            Assert.EndsWith(": Bekletecek ürün yok.", c.Dialogs.Single());
            // The parked basket is saved to the data file as a draft with its discount and lines.
            var parked = BusinessData.Load(c.DataFile).Drafts.Single();
            Assert.Equal(5m, parked.Discount); Assert.Equal(2m, parked.Lines.Single(x => x.Item == "ST-001").Qty);
            // The list of parked baskets: the draft's id is in column 0, and the row is picked and
            // resumed.
            c.Answer(f =>
            {
                var g = Client.All(f).OfType<DataGridView>().Single();
                Assert.Equal(parked.Id, g.Rows[0].Cells[0].Value);
                Pick(g, r => true); Client.Click(f, "Seçili sepete devam et");
            });
            c.Do(() =>
            {
                // "Bekleyenler" opens the list answered above.
                Press(c.Page, "Bekleyenler");
                var grid = c.Get<DataGridView>("grid");
                Assert.Equal(1, grid.Rows.Count); Assert.Equal(2m, Convert.ToDecimal(grid.Rows[0].Cells[1].Value));
                Assert.Equal(5m, c.Get<NumericUpDown>("discount").Value);
                // 2 × 150 = 300, less 5% = 285.
                Assert.Equal("Ödenecek toplam   285,00 ₺", c.Get<Label>("sum").Text);
            });
            Assert.StartsWith("Bekleyen satışlar: ", c.Dialogs.Last());
            // A resumed draft is removed from the file.
            Assert.Empty(BusinessData.Load(c.DataFile).Drafts);
        }
    }


    [Fact]
    public void ASaleQueuedWhileTheServerIsStoppedIsSyncedFromTheQueuePageLater()
    {
        // The password of the service's first user, created below.
        const string Password = "Yonetici.2026";
        string root = Path.Combine(Path.GetTempPath(), "sysanix-kuyruk-" + Guid.NewGuid().ToString("N"));
        // Port 0 lets the system pick a free port; the listener is stopped at once and the number
        // is reused for the server.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        // Creates the service folder for the tenant and its first user on that port; the profile
        // carries the server fingerprint used at sign-in.
        var profile = ServiceProvision.Create(root, "isletme", "Deneme İşletmesi", "yonetici", Password, port, false);
        // Starts the tenant's trial through a short-lived server on the same database, disposed
        // before the host starts.
        using (var setup = new BusinessServer(Path.Combine(root, "server.db"), true)) setup.StartTrialLocal("isletme");
        // The host serves the folder over the network on the chosen port.
        var host = new SecureServerHost(root, false); host.Start();
        try
        {
            // The shop's card and customer, recorded on the server.
            var admin = new BusinessClient(profile); admin.Login("yonetici", Password);
            // The shop's card and customer are committed by an admin client, with an opening stock
            // of 10.
            var d = admin.Current.Data;
            d.Items.Add(new ItemCard { Id = "ST-001", Name = "Çay bardağı", Barcode = "8690000000011", Price = 20, VatRate = 20, TaxIncluded = true, Opening = 10 });
            d.Parties.Add(new PartyCard { Id = "CR-001", Name = "Perakende müşteri", Type = "Müşteri", Phone = "" });
            var saved = admin.Commit(d, Guid.NewGuid().ToString("N"), admin.Current.Revision); Assert.True(saved.Ok, saved.Error);
            // demo: false starts at the sign-in page rather than the sample data.
            using (var c = new Client(demo: false))
            {
                // Fills in the sign-in page and waits for the tab control to appear.
                Action signIn = () =>
                {
                    // Keeps the controls that sign-in takes off the window, so they can be
                    // disposed afterwards.
                    var before = c.Do(() => c.App.Controls.Cast<Control>().ToList());
                    c.Do(() =>
                    {
                        Client.Fill(c.App, "Ana bilgisayar adı / IP", "127.0.0.1"); Client.Fill(c.App, "Bağlantı noktası", port);
                        Client.Fill(c.App, "İşletme kodu", "isletme"); Client.Fill(c.App, "Sunucu kimliği (bağlantı profilinden)", profile.Fingerprint);
                        Client.Fill(c.App, "Kullanıcı adı", "yonetici"); Client.Fill(c.App, "Parola", Password);
                        Client.Click(c.App, "Giriş yap");
                    });
                    // Until waits for the tabs control; "Giriş" labels the wait.
                    c.Until(() => c.Get("tabs") != null, "Giriş");
                    // The shell (ProShell) and the sign-in page (SecureLogin) take the screen before
                    // them off the window with Controls.Clear() and leave it undisposed; under Mono
                    // the finalizers of those controls fail when the test process unloads.
                    c.Do(() => { foreach (var x in before) if (x.Parent == null && !x.IsDisposed) x.Dispose(); });
                };
                // First sign-in, while the host is running.
                signIn();
                // The server stops; the cashier queues a one-glass basket, then the basket on this computer.
                host.Dispose(); host = null;
                // For each of the two sales: queue locally, confirm the queue review, then OK.
                // Setting host to null above keeps the final cleanup from disposing the stopped
                // host again.
                for (int i = 0; i < 2; i++) c.Answer(f => Client.Click(f, "Bağlantı yok: yerel kuyruğa al")).Answer(f => Client.Click(f, "Onayla ve yerel kuyruğa al")).Answer(DialogResult.OK);
                c.Do(() =>
                {
                    c.Invoke("LiveNavigate", "Barkodlu satış");
                    // A one-glass basket is sold in cash and queued first; then a three-glass
                    // basket.
                    Scan(c.Page, "8690000000011"); Press(c.Page, "Peşin sat");
                    Scan(c.Page, "8690000000011"); Scan(c.Page, "8690000000011"); Scan(c.Page, "8690000000011");
                    Press(c.Page, "Peşin sat");
                    Assert.Equal(0, c.Get<DataGridView>("grid").Rows.Count);
                });
                // Dialogs 0–2 belong to the first sale: the no-connection choice, the review and
                // the "queued" message.
                Assert.StartsWith("Yerel kuyruk işlemini kontrol edin: ", c.Dialogs[1]);
                Assert.StartsWith("Bekleyen yerel kayıt: Sepet bu bilgisayardaki şifreli kuyruğa alındı.", c.Dialogs[2]);
                // Queuing books nothing, so the local stock is still 10.
                Assert.Equal(10m, c.Data.Stock("ST-001", "Merkez"));
                // Sent while the server is still stopped: the record stays, its result unknown.
                Action sync = () => c.Do(() =>
                {
                    // The sync reads the queue grid's first row and sends it.
                    c.Invoke("LiveNavigate", "Çevrimdışı satış kuyruğu");
                    var g = Grid(c.Page, "Durum"); Pick(g, r => r.Index == 0);
                    Client.Click(c.App, "Seçili kaydı eşitle / sonucu doğrula");
                });
                // One OK for the sync result message; Until waits for the seventh dialog, since
                // the send runs while the test is waiting.
                c.Answer(DialogResult.OK); sync();
                c.Until(() => c.Dialogs.Count == 7, "İlk eşitleme");
                Assert.StartsWith("Kuyruk sonucu: 0 kayıt eşitlendi. Sonuç belirsiz: ", c.Dialogs[6]);
                // Column 6 of the queue grid holds the record's state.
                c.Do(() => Assert.Equal("Sonuç belirsiz", Grid(c.Page, "Durum").Rows[0].Cells[6].Value));
                // The server is back (its sessions are not): the cashier signs in again and the same
                // record is sent once; the page shows it synced.
                host = new SecureServerHost(root, false); host.Start();
                // The current shell's controls are kept so they can be disposed once the client
                // has logged out.
                var shell = c.Do(() => c.App.Controls.Cast<Control>().ToList());
                // After logging out, the old shell is disposed and the sign-in page is shown
                // again.
                c.Invoke("LogoutRemote"); c.Do(() => shell.ForEach(x => x.Dispose()));
                signIn();
                // The same first row is sent again, now to the running server.
                c.Answer(DialogResult.OK); sync();
                c.Until(() => c.Dialogs.Count == 8, "Eşitleme");
                Assert.Equal("Kuyruk sonucu: 1 kayıt eşitlendi; tekrar gönderim ikinci satış oluşturmaz.", c.Dialogs[7]);
                c.Do(() => Assert.Equal("Eşitlendi", Grid(c.Page, "Durum").Rows[0].Cells[6].Value));
                // The page reloaded the server's data after the sync.
                Assert.Equal(7m, c.Data.Stock("ST-001", "Merkez"));
                // The synced record was the three-glass basket: 10 − 3 = 7 in stock and 3 × 20 =
                // 60 sold.
                Assert.Equal(60m, c.Data.Entries.Where(x => x.Type == "Satış").Sum(x => x.Amount));
                // Sorted by total as a header click does, the first row's details are the one-glass basket's.
                c.Answer(DialogResult.OK).Do(() =>
                {
                    // Sorting by total ascending puts the one-glass basket of 20 first; column 3
                    // shows that total.
                    var g = Grid(c.Page, "Durum"); g.Sort(g.Columns["Toplam TL"], System.ComponentModel.ListSortDirection.Ascending);
                    Pick(g, r => r.Index == 0); Assert.Equal(20m, Convert.ToDecimal(g.Rows[0].Cells[3].Value));
                    Client.Click(c.App, "Seçili sepet ayrıntısı");
                });
                // The details window is the ninth dialog and lists the single glass at 20.
                Assert.Contains("Çay bardağı: 1 x 20,00 TL", c.Dialogs[8]);
            }
        }
        finally { if (host != null) host.Dispose(); try { Directory.Delete(root, true); } catch { } }
    }
}
