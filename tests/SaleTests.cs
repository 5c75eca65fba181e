using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The till: a sale reviewed and committed as the payment window does (TradeReview), returns,
// purchase returns with the supplier's refund, and a sale queued offline and sent later.
public class SaleTests
{
    const string Role = "Yönetici";
    static Entry New(string type) { return new Entry { Id = Guid.NewGuid().ToString("N"), Type = type, Date = DateTime.Now }; }

    // Two items with different VAT rates, as the basket turns them into cart lines.
    static BusinessData Till(out List<CartLine> lines)
    {
        var d = BusinessData.Seed();
        var cable = d.Items.First(x => x.Id == "ST-001"); cable.VatRate = 20; cable.TaxIncluded = true;
        var mouse = d.Items.First(x => x.Id == "ST-002"); mouse.VatRate = 10;
        lines = new[] { cable, mouse }.Select(x => new CartLine { Item = x.Id, Qty = x.Id == "ST-001" ? 2 : 1, Price = x.Price, VatRate = x.VatRate, TaxIncluded = x.TaxIncluded }).ToList();
        return d;
    }

    // The page's commit: the review is prepared on a copy and its candidate becomes the data.
    static BusinessData Commit(BusinessData d, string title, Action<BusinessData> action)
    {
        return TradeReview.Prepare(d, Role, title, action).Commit(d);
    }

    static string Sell(ref BusinessData d, List<CartLine> lines, decimal discount, decimal cash, decimal card, decimal tender)
    {
        string batch = Guid.NewGuid().ToString("N");
        d = TradeReview.Sale(d, Role, batch, "CR-001", lines, discount, cash, card, tender, false).Commit(d);
        return batch;
    }

    [Fact]
    public void TwoItemsWithADiscountPaidSplitCashAndCardLowerTheStock()
    {
        List<CartLine> lines; var d = Till(out lines);
        // 2 x 150 incl. 20% less 10% = 270; 325 excl. 10% less 10% = 292.50 + 29.25; total 591.75.
        string batch = Guid.NewGuid().ToString("N");
        var review = TradeReview.Sale(d, Role, batch, "CR-001", lines, 10, 300, 291.75m, 400, false);
        Assert.Equal(100m, review.Change);
        Assert.Contains(review.Stocks, x => x.Item == "ST-001" && x.Before == 42 && x.After == 40);
        Assert.Equal(42m, d.Stock("ST-001", "Merkez"));
        d = review.Commit(d);
        Assert.Equal(40m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(17m, d.Stock("ST-002", "Merkez"));
        Assert.Equal(591.75m, d.Entries.Where(x => x.Group == batch && x.Type == "Satış").Sum(x => x.Amount));
        Assert.Equal(0m, d.PartyBalance("CR-001"));
        Assert.Equal(300m, d.CardBalance("100 Kasa"));
        Assert.Equal(291.75m, d.CardBalance("108 POS Alacağı"));
        string receipt = d.SaleReceipt(batch);
        Assert.Contains("KDV %10: matrah 292,50 / KDV 29,25 TL", receipt.Replace('.', ','));
        Assert.Contains("KDV %20: matrah 225,00 / KDV 45,00 TL", receipt.Replace('.', ','));
        Assert.Contains("Kart kaydı", receipt);
        // A review prepared before another change can no longer be committed.
        var stale = TradeReview.Sale(d, Role, Guid.NewGuid().ToString("N"), "CR-001", lines, 0, 0, 0, 0, true);
        Sell(ref d, lines, 0, 657.5m, 0, 657.5m);
        Assert.Throws<InvalidOperationException>(() => stale.Commit(d));
    }

    [Fact]
    public void QuantityAboveStockIsRefusedAtTheTill()
    {
        List<CartLine> lines; var d = Till(out lines);
        lines[1].Qty = 19;
        decimal total = lines.Sum(x => TaxMath.Calculate(x.Price * x.Qty, 0, x.VatRate, x.TaxIncluded).Gross);
        var error = Assert.Throws<ArgumentException>(() => TradeReview.Sale(d, Role, Guid.NewGuid().ToString("N"), "CR-001", lines, 0, total, 0, total, false));
        Assert.Equal("Kaynak depoda yeterli stok yok.", error.Message);
        Assert.Equal(18m, d.Stock("ST-002", "Merkez"));
        Assert.Empty(d.Entries);
        var clerk = Assert.Throws<UnauthorizedAccessException>(() => TradeReview.Sale(d, "Salt okunur", Guid.NewGuid().ToString("N"), "CR-001", lines, 0, total, 0, total, false));
        Assert.Equal("Bu işlem için kayıt yetkisi yok.", clerk.Message);
    }

    [Fact]
    public void OneItemOfTheSaleIsReturnedAndPaidBackInCash()
    {
        List<CartLine> lines; var d = Till(out lines);
        string batch = Sell(ref d, lines, 0, 657.5m, 0, 657.5m);
        string sale = d.Entries.First(x => x.Group == batch && x.Item == "ST-001").Id;
        d = Commit(d, "Satış iadesi ve varsa nakit geri ödeme", next => next.AddReturn(sale, 1, null, "Kutusu açılmamış", true));
        var back = d.Entries.Single(x => x.Type == "Satış iadesi");
        Assert.Equal(150m, back.Amount);
        Assert.Equal(41m, d.Stock("ST-001", "Merkez"));
        Assert.Equal(1m, d.RemainingReturn(sale));
        var refund = d.Entries.Single(x => x.Type == "İade ödemesi");
        Assert.Equal(150m, refund.Amount);
        Assert.Equal(back.Id, refund.Production);
        Assert.Equal(0m, d.PartyBalance("CR-001"));
        Assert.Equal(507.5m, d.CardBalance("100 Kasa"));
        // On account only: the return lowers what the customer owes, no cash goes out.
        d = Commit(d, "Satış iadesi", next => next.AddReturn(sale, 1, null, "", false));
        Assert.Single(d.Entries.Where(x => x.Type == "İade ödemesi"));
        Assert.Equal(-150m, d.PartyBalance("CR-001"));
        var error = Assert.Throws<ArgumentException>(() => Commit(d, "Satış iadesi", next => next.AddReturn(sale, 1, null, "", false)));
        Assert.Equal("İade miktarı pozitif, en fazla iki ondalıklı ve kalan satış miktarı kadar olmalı.", error.Message);
    }

    [Fact]
    public void PurchaseReturnWithTheSupplierRefundAndItsCancellation()
    {
        var d = BusinessData.Seed();
        var buy = New("Alış"); buy.Party = "Örnek tedarikçi"; buy.Item = "ST-003"; buy.Qty = 4; buy.Price = 120; buy.VatRate = 20; buy.TaxIncluded = true; buy.To = "Merkez";
        var pay = New("Ödeme"); pay.Party = "Örnek tedarikçi"; pay.Amount = 480; pay.FinanceAccount = "100 Kasa";
        d = Commit(d, "Alış", next => { next.Post(buy); next.Post(pay); });
        string returnId = Guid.NewGuid().ToString("N");
        d = Commit(d, "Alış iadesi", next => next.Post(new Entry { Id = returnId, Group = Guid.NewGuid().ToString("N"), Date = DateTime.Now, Type = "Alış iadesi", Production = buy.Id, Qty = 1, Note = "Kusurlu" }));
        Assert.Equal(33m, d.Stock("ST-003", "Merkez"));
        Assert.Equal(3m, d.RemainingPurchaseReturn(buy.Id));
        Assert.Equal(120m, d.RemainingSupplierRefund(returnId));
        var tooMuch = Assert.Throws<ArgumentException>(() => Commit(d, "Tedarikçiden iade tahsilatı", next => next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tedarikçi iade tahsilatı", Date = DateTime.Now, Production = returnId, Amount = 150, FinanceAccount = "100 Kasa" })));
        Assert.Equal("Tutar iadenin tahsil edilmemiş kısmını ve tedarikçiden alacağı aşamaz.", tooMuch.Message);
        d = Commit(d, "Tedarikçiden iade tahsilatı", next => next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tedarikçi iade tahsilatı", Date = DateTime.Now, Production = returnId, Amount = 120, FinanceAccount = "102 Banka" }));
        Assert.Equal(0m, d.RemainingSupplierRefund(returnId));
        Assert.Equal(0m, d.PartyBalance("CR-002"));
        Assert.Equal(120m, d.CardBalance("102 Banka"));
        // Cancelling the return takes its refund (same group) with it.
        d = Commit(d, "İade iptali", next => next.Cancel(returnId));
        Assert.Equal(34m, d.Stock("ST-003", "Merkez"));
        Assert.True(d.Entries.Where(x => x.Type == "Tedarikçi iade tahsilatı").All(x => x.Cancelled));
        Assert.Equal(0m, d.CardBalance("102 Banka"));
    }

    [Fact]
    public void QueuedSaleIsKeptOfflineAndSentToTheServerLater()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sysanix-queue-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
        var server = new BusinessServer(Path.Combine(dir, "sunucu.db"));
        server.Bootstrap("deneme", "Deneme Market", "kasiyer", "parola123"); server.StartTrialLocal("deneme");
        var login = server.Handle(new ApiRequest { Op = "login", Tenant = "deneme", Name = "kasiyer", Password = "parola123", ProtocolVersion = 9 });
        Assert.True(login.Ok, login.Error);
        Func<ApiRequest, ApiResponse> call = q => { q.ProtocolVersion = 9; q.Token = login.Token; q.Tenant = "deneme"; return server.Handle(q); };
        // The shop's card and its stock, recorded on the server.
        var data = login.Snapshot.Data;
        data.Items.Add(new ItemCard { Id = "ST-001", Name = "Çay bardağı", Barcode = "8690000000011", Price = 20, VatRate = 20, TaxIncluded = true, TrackingMode = "Yok" });
        data.Parties.Add(new PartyCard { Id = "CR-001", Name = "Perakende müşteri", Type = "Müşteri" });
        var stock = New("Alış"); stock.Party = "CR-001"; stock.Item = "ST-001"; stock.Qty = 10; stock.Price = 10; stock.To = "Merkez"; data.Post(stock);
        var commit = call(new ApiRequest { Op = "commit", Data = data, RequestId = Guid.NewGuid().ToString("N"), Revision = login.Snapshot.Revision });
        Assert.True(commit.Ok, commit.Error);
        data = commit.Snapshot.Data;

        // Captured at the till while the server can't be reached: reviewed, then kept in the store.
        var store = new OfflineQueueStore(Path.Combine(dir, "OfflineQueue", "kuyruk.bin"), OfflineQueueStore.Identity(new string('a', 64), "deneme", "kasiyer"));
        var sale = new OfflineSale { Id = "OFF-" + Guid.NewGuid().ToString("N"), Party = "CR-001", CapturedUtc = DateTime.UtcNow, Cash = 60, Tender = 100, Lines = new List<CartLine> { new CartLine { Item = "ST-001", Qty = 3, Price = 20, VatRate = 20, TaxIncluded = true } } };
        var review = OfflineSaleReview.Prepare(data, Role, sale);
        Assert.True(review.Matches(data, Role));
        store.Enqueue(review.Sale);
        var dropped = new OfflineSale { Id = "OFF-" + Guid.NewGuid().ToString("N"), Party = "CR-001", CapturedUtc = DateTime.UtcNow, Cash = 20, Tender = 20, Lines = new List<CartLine> { new CartLine { Item = "ST-001", Qty = 1, Price = 20, VatRate = 20, TaxIncluded = true } } };
        store.Enqueue(dropped);
        Assert.Equal(new[] { "Bekliyor", "Bekliyor" }, store.List().Select(x => x.State).ToArray());
        Assert.Contains("Çay bardağı: 3 x 20", store.List().First(x => x.Sale.Id == sale.Id).Sale.LinesText(data).Replace('.', ','));
        // The first try fails on the network; the record stays, with an unknown result.
        var failed = store.Send(sale.Id, q => { throw new IOException("Sunucuya ulaşılamadı."); });
        Assert.Equal("Sonuç belirsiz", failed.State);
        Assert.Equal(10m, call(new ApiRequest { Op = "read" }).Snapshot.Data.Stock("ST-001", "Merkez"));

        // Later, with the server back: the same id is sent, the server books it once.
        var sent = store.Send(sale.Id, call);
        Assert.Equal("Eşitlendi", sent.State);
        var after = call(new ApiRequest { Op = "read" }).Snapshot.Data;
        Assert.Equal(7m, after.Stock("ST-001", "Merkez"));
        Assert.Equal(60m, after.Entries.Where(x => x.Group == sale.Id && x.Type == "Satış").Sum(x => x.Amount));
        Assert.Equal("Eşitlendi", store.Send(sale.Id, call).State);
        Assert.Equal(7m, call(new ApiRequest { Op = "read" }).Snapshot.Data.Stock("ST-001", "Merkez"));

        // A record never sent is dropped locally; a synced one can't be.
        Assert.Equal("Vazgeçildi", store.Abandon(dropped.Id, "kasiyer").State);
        Assert.Contains("kasiyer", store.List().First(x => x.Sale.Id == dropped.Id).Error);
        Assert.Throws<InvalidOperationException>(() => store.Abandon(sale.Id, "kasiyer"));
        Directory.Delete(dir, true);
    }
}
