using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The jobs of the data layer, through BusinessData as the pages and the server call it.
public class DataTests
{
    /// <summary>
    /// Dated now, so the entry falls after the locked period in the journal test unless its date is
    /// set back.
    /// </summary>
    static Entry New(string type) { return new Entry { Id = Guid.NewGuid().ToString("N"), Type = type, Date = DateTime.Now }; }

    /// <summary>
    /// One tax-included ST-001 line at 150 each, paid in full. It returns the id of the sale entry
    /// in the new group.
    /// </summary>
    static string Sell(BusinessData d, decimal qty)
    {
        string group = Guid.NewGuid().ToString("N");
        d.RetailSale(group, "Örnek müşteri", new List<CartLine> { new CartLine { Item = "ST-001", Qty = qty, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 150 * qty, 0, 150 * qty, false);
        return d.Entries.First(x => x.Group == group && x.Type == "Satış").Id;
    }

    [Fact]
    public void RetailSaleWithDiscountAndVatLowersStockAndIsPaidInFull()
    {
        var d = BusinessData.Seed();
        decimal before = d.Stock("ST-001", "Merkez");
        var lines = new List<CartLine> {
            new CartLine { Item = "ST-001", Qty = 2, Price = 150, VatRate = 20, TaxIncluded = true },
            new CartLine { Item = "ST-002", Qty = 1, Price = 100, VatRate = 10, TaxIncluded = false } };
        // Ten percent comes off each line. 2 × 150 = 300 becomes 270, with 45 VAT inside at 20%.
        // 100 becomes 90, plus 9 VAT at 10%, giving 99. The 200 and 169 cover the 369 total, so
        // the document balance is 0.
        d.RetailSale("G1", "Örnek müşteri", lines, 10, 200, 169, 250, false);
        var sales = d.Entries.Where(x => x.Group == "G1" && x.Type == "Satış").ToList();
        Assert.Equal(270m, sales[0].Amount);
        Assert.Equal(45m, sales[0].VatAmount);
        Assert.Equal(99m, sales[1].Amount);
        Assert.Equal(before - 2, d.Stock("ST-001", "Merkez"));
        Assert.Equal(0m, d.DocumentBalance("G1"));
        // A group that is already used is refused.
        Assert.Throws<ArgumentException>(() => d.RetailSale("G1", "Örnek müşteri", lines, 10, 200, 169, 250, false));
        // Payments of 100 against the 369 total are refused.
        Assert.Throws<ArgumentException>(() => d.RetailSale("G2", "Örnek müşteri", lines, 10, 100, 0, 100, false));
    }

    [Fact]
    public void SaleAboveStockIsRefused()
    {
        var d = BusinessData.Seed();
        // 19 are asked for against 18 at Merkez, and the refused post leaves the stock as it was.
        var e = New("Satış"); e.Party = "Örnek müşteri"; e.Item = "ST-002"; e.Qty = 19; e.Price = 325; e.From = "Merkez";
        var error = Assert.Throws<ArgumentException>(() => d.Post(e));
        Assert.Equal("Kaynak depoda yeterli stok yok.", error.Message);
        Assert.Equal(18m, d.Stock("ST-002", "Merkez"));
    }

    [Fact]
    public void PurchaseIntoAWarehouseThenTransfer()
    {
        var d = BusinessData.Seed();
        var buy = New("Alış"); buy.Party = "Örnek tedarikçi"; buy.Item = "ST-003"; buy.Qty = 5; buy.Price = 100; buy.VatRate = 20; buy.To = "Şube";
        d.Post(buy);
        Assert.Equal(5m, d.Stock("ST-003", "Şube"));
        // 5 × 100 = 500, plus 20% VAT, is 600, which shows as -600 on the supplier CR-002.
        Assert.Equal(600m, buy.Amount);
        Assert.Equal(-600m, d.PartyBalance("CR-002"));
        var move = New("Depo transferi"); move.Item = "ST-003"; move.Qty = 2; move.From = "Şube"; move.To = "Merkez";
        d.Post(move);
        Assert.Equal(3m, d.Stock("ST-003", "Şube"));
        // Merkez held 30 before the move.
        Assert.Equal(32m, d.Stock("ST-003", "Merkez"));
        var same = New("Depo transferi"); same.Item = "ST-003"; same.Qty = 1; same.From = "Şube"; same.To = "Şube";
        Assert.Throws<ArgumentException>(() => d.Post(same));
    }

    [Fact]
    public void SalesReturnBringsStockBackAndLowersTheDocument()
    {
        var d = BusinessData.Seed();
        string sale = Sell(d, 3);
        var back = New("Satış iadesi"); back.ReturnOf = sale; back.Qty = 1;
        d.Post(back);
        Assert.Equal(150m, back.Amount);
        // Seed stock 42, less 3 sold, plus 1 returned, gives 40.
        Assert.Equal(40m, d.Stock("ST-001", "Merkez"));
        var again = New("Satış iadesi"); again.ReturnOf = sale; again.Qty = 3;
        // Only 2 of the 3 sold are still returnable.
        Assert.Throws<ArgumentException>(() => d.Post(again));
    }

    [Fact]
    public void PurchaseReturnAndTheSupplierRefund()
    {
        var d = BusinessData.Seed();
        var buy = New("Alış"); buy.Party = "Örnek tedarikçi"; buy.Item = "ST-003"; buy.Qty = 3; buy.Price = 100; buy.VatRate = 20; buy.TaxIncluded = true; buy.To = "Merkez";
        d.Post(buy);
        // The purchase return names the purchase line through Production.
        var ret = New("Alış iadesi"); ret.Production = buy.Id; ret.Qty = 1; ret.Group = Guid.NewGuid().ToString("N");
        d.Post(ret);
        // The price is tax-included at 100 a unit, so one unit returns 100 and the 300 purchase
        // leaves 200 owed.
        Assert.Equal(100m, ret.Amount);
        // The purchase's history counts the return that names its line.
        Assert.Equal(100m, d.GetDocumentHistory(buy.Id).Returned);
        Assert.Equal(32m, d.Stock("ST-003", "Merkez"));
        Assert.Equal(2m, d.RemainingPurchaseReturn(buy.Id));
        var pay = New("Ödeme"); pay.Party = "Örnek tedarikçi"; pay.Amount = 300; pay.FinanceAccount = "100 Kasa";
        d.Post(pay);
        var refund = New("Tedarikçi iade tahsilatı"); refund.Production = ret.Id; refund.Amount = 100; refund.FinanceAccount = "100 Kasa";
        // Paying 300 against the 200 owed leaves 100 paid over. The 100 refund brings the balance
        // back to 0.
        d.Post(refund);
        Assert.Equal(0m, d.PartyBalance("CR-002"));
    }

    [Fact]
    public void CollectionAndPaymentGoThroughTheCashAccount()
    {
        var d = BusinessData.Seed();
        var get = New("Tahsilat"); get.Party = "Örnek müşteri"; get.Amount = 500; get.FinanceAccount = "100 Kasa";
        var pay = New("Ödeme"); pay.Party = "Örnek tedarikçi"; pay.Amount = 120; pay.FinanceAccount = "100 Kasa";
        d.Post(get); d.Post(pay);
        // 500 collected less 120 paid.
        Assert.Equal(380m, d.CardBalance("100 Kasa"));
        // A collection with no sale leaves the customer at -500.
        Assert.Equal(-500m, d.PartyBalance("CR-001"));
        var wrong = New("Tahsilat"); wrong.Party = "Örnek müşteri"; wrong.Amount = 10; wrong.FinanceAccount = "999 Yok";
        Assert.Throws<ArgumentException>(() => d.Post(wrong));
    }

    [Fact]
    public void CashShiftIsOpenedAndClosedWithACount()
    {
        var d = BusinessData.Seed();
        var shift = d.OpenShift("Kasiyer", "100 Kasa", 500);
        // A second shift for the same cashier and account is refused while the first is open.
        Assert.Throws<ArgumentException>(() => d.OpenShift("Kasiyer", "100 Kasa", 100));
        var get = New("Tahsilat"); get.Party = "Örnek müşteri"; get.Amount = 300; get.FinanceAccount = "100 Kasa"; get.CashShift = shift.Id;
        d.Post(get);
        d.CloseShift(shift.Id, 790);
        Assert.True(shift.Closed);
        // The opening 500 plus the 300 collected on the shift. The 10 short is recorded, not
        // refused.
        Assert.Equal(800m, shift.Expected);
        Assert.Equal(790m, shift.Counted);
        // A closed shift cannot be closed again.
        Assert.Throws<ArgumentException>(() => d.CloseShift(shift.Id, 800));
    }

    [Fact]
    public void JournalIsPostedCancelledAndLockedPeriodsAreRefused()
    {
        var d = BusinessData.Seed();
        var lines = new List<JournalLine> { new JournalLine { Account = "770 Gider", Debit = 250 }, new JournalLine { Account = "100 Kasa", Credit = 250 } };
        var v = d.PostJournal("F-1", DateTime.Today, "Kira", lines);
        Assert.Equal(-250m, d.CardBalance("100 Kasa"));
        // A debit of 10 against a credit of 9 does not balance.
        Assert.ThrowsAny<Exception>(() => d.PostJournal("F-2", DateTime.Today, "Dengesiz", new List<JournalLine> { new JournalLine { Account = "770 Gider", Debit = 10 }, new JournalLine { Account = "100 Kasa", Credit = 9 } }));
        Assert.ThrowsAny<Exception>(() => d.PostJournal("F-3", DateTime.Today, "Bilinmeyen", new List<JournalLine> { new JournalLine { Account = "999 Yok", Debit = 10 }, new JournalLine { Account = "100 Kasa", Credit = 10 } }));
        d.CancelJournal(v.Id);
        Assert.Equal(0m, d.CardBalance("100 Kasa"));
        // This locks up to yesterday, so an entry dated two days back is refused until the period
        // is reopened.
        d.LockPeriod(DateTime.Today.AddDays(-1), "Ay sonu");
        var old = New("Tahsilat"); old.Party = "Örnek müşteri"; old.Amount = 10; old.FinanceAccount = "100 Kasa"; old.Date = DateTime.Today.AddDays(-2);
        Assert.Contains("kilitli", Assert.Throws<ArgumentException>(() => d.Post(old)).Message);
        d.ReopenPeriod("Düzeltme");
        d.Post(old);
    }

    [Fact]
    public void DocumentHistoryOfASale()
    {
        var d = BusinessData.Seed();
        string sale = Sell(d, 1);
        var h = d.GetDocumentHistory(sale);
        Assert.Equal("Örnek müşteri", h.PartyName);
        Assert.Equal(150m, h.ActiveGross);
        // The 150 sale is paid in full at the till, so all of it is allocated.
        Assert.Equal(150m, h.Allocated);
        Assert.Equal(0m, h.Open);
        Assert.Contains(h.Events, x => x.Kind == "Belgeye ödeme mahsubu");
        // A cancelled settlement puts nothing on the document: the payment shows only the live 100.
        var s = d.Settlements.Single(); d.CancelSettlement(s.Id); d.Allocate(s.Payment, s.Document, 100, DateTime.Now);
        Assert.Equal(100m, d.GetDocumentHistory(sale).Events.Single(x => x.Source == s.Payment).AppliedToDocument);
        // An ungrouped sale's history keys hold only itself, not an unrelated ungrouped collection.
        var one = New("Satış"); one.Party = "Örnek müşteri"; one.Item = "ST-001"; one.Qty = 1; one.Price = 150; one.From = "Merkez"; d.Post(one);
        var get = New("Tahsilat"); get.Party = "Örnek müşteri"; get.Amount = 50; get.FinanceAccount = "100 Kasa"; d.Post(get);
        Assert.Equal(new[] { one.Id }, d.HistoryDocumentKeys(one.Id));
    }

    [Fact]
    public void DailyOverviewOfADayWithSales()
    {
        var d = BusinessData.Seed();
        Sell(d, 2);
        var r = DailyOverview.Build(d, DateTime.Today, "Yönetici", DateTime.Today);
        Assert.Equal(300m, r.Sales);
        Assert.Equal(300m, r.CashSales);
        Assert.Equal(300m, r.CashIn);
        Assert.Equal(300m, r.CashBalance);
        Assert.Contains("Net satış cirosu", DailyOverview.Text(r));
    }

    [Fact]
    public void DataIsSavedAndLoadedBack()
    {
        var d = BusinessData.Seed();
        Sell(d, 1);
        // The folder does not exist yet, so Save has to make it.
        string path = Path.Combine(Path.GetTempPath(), "sysanix-" + Guid.NewGuid().ToString("N"), "veri.json");
        d.Save(path);
        var back = BusinessData.Load(path);
        Assert.Equal(d.Entries.Count, back.Entries.Count);
        // Seed stock 42, less the one sold.
        Assert.Equal(41m, back.Stock("ST-001", "Merkez"));
        // A file with null Items has to fail on load.
        File.WriteAllText(path, "{\"Items\":null}");
        Assert.ThrowsAny<Exception>(() => BusinessData.Load(path));
        Directory.Delete(Path.GetDirectoryName(path), true);
    }
}
