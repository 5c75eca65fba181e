using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

// Cash, accounting, period lock, daily overview and year-end jobs, through BusinessData as the
// pages (ShiftPage, IncomeExpense, AccountingPage, FixedAssetsPage, PeriodPage, DailyOverviewPage,
// AnnualReviewPage) and the server call it. DataTests holds the basic paths.
public class CashTests
{
    static readonly ServerUser Cashier = new ServerUser { Id = "U-1", Name = "Kasiyer", Role = "İşlem görevlisi" };

    static void Sell(BusinessData d, decimal qty)
    {
        d.RetailSale(Guid.NewGuid().ToString("N"), "Örnek müşteri", new List<CartLine> { new CartLine { Item = "ST-001", Qty = qty, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 150 * qty, 0, 150 * qty, false);
    }

    // As IncomeEditor posts it: the chosen finance card is the debit of an income, the credit of an expense.
    static Entry Money(BusinessData d, string kind, decimal amount, string account)
    {
        var x = new Entry { Id = Guid.NewGuid().ToString("N"), Type = kind, Amount = amount, Note = kind + " açıklaması", Date = DateTime.Today };
        if (kind == "Gelir") x.Debit = account; else x.Credit = account;
        d.Post(x);
        return x;
    }

    static List<JournalLine> Lines(string debit, string credit, decimal amount)
    {
        return new List<JournalLine> { new JournalLine { Account = debit, Debit = amount }, new JournalLine { Account = credit, Credit = amount } };
    }

    [Fact]
    public void ShiftWithASaleAndAnExpenseClosesWithTheCountDifference()
    {
        var d = BusinessData.Seed();
        var before = WireJson.Clone(d);
        var shift = d.OpenShift("Kasiyer", "100 Kasa", 200);
        BusinessData.StampShifts(before, d, Cashier);
        Assert.Equal("U-1", shift.Owner);
        before = WireJson.Clone(d);
        Sell(d, 2);
        var expense = Money(d, "Gider", 50, "100 Kasa");
        BusinessData.StampShifts(before, d, Cashier);
        Assert.All(d.Entries.Where(x => x.Type == "Satış" || x.Type == "Gider"), x => Assert.Equal(shift.Id, x.CashShift));
        Assert.Equal(450m, d.ShiftExpected(shift.Id));
        d.CloseShift(shift.Id, 440);
        Assert.Equal(450m, shift.Expected);
        Assert.Equal(-10m, shift.Counted - shift.Expected);
        var cash = DailyOverview.Build(d, DateTime.Today, "Yönetici", DateTime.Today).CashAccounts.Single(x => x.Id == "100 Kasa");
        Assert.True(cash.ShiftClosed);
        Assert.Equal(450m, cash.ShiftExpected);
        Assert.Equal(-10m, cash.Difference);
        Assert.Contains("Kapanmış vardiya", Assert.Throws<ArgumentException>(() => d.Cancel(expense.Id)).Message);
        Assert.Throws<ArgumentException>(() => d.OpenShift("Kasiyer", "999 Yok", 0));
    }

    [Fact]
    public void IncomeAndExpenseAreRecordedAndCancelled()
    {
        var d = BusinessData.Seed();
        var income = Money(d, "Gelir", 400, "100 Kasa");
        var expense = Money(d, "Gider", 150, "100 Kasa");
        Assert.Equal("679 Diğer Gelir", income.Credit);
        Assert.Equal("770 Gider", expense.Debit);
        Assert.Equal(250m, d.CardBalance("100 Kasa"));
        Assert.Equal(150m, d.BookRows().Where(x => x.Account == "770 Gider").Sum(x => x.Debit - x.Credit));
        d.Cancel(expense.Id);
        Assert.Equal(400m, d.CardBalance("100 Kasa"));
        Assert.Throws<ArgumentException>(() => d.Cancel(expense.Id));
        Assert.Contains("Gider hesabı", Assert.Throws<ArgumentException>(() => Money(d, "Gider", 10, "999 Yok")).Message);
        Assert.Throws<ArgumentException>(() => Money(d, "Gelir", 0, "100 Kasa"));
    }

    [Fact]
    public void JournalWithANewAccountCentreAndPartyShowsInTheLedgerAndTrialBalance()
    {
        var d = BusinessData.Seed();
        d.AddLedgerAccount("780 Finansman", "Finansman giderleri", "Gider");
        Assert.Throws<ArgumentException>(() => d.AddLedgerAccount("780 Finansman", "Yine", "Gider"));
        d.AddCostCenter("Mağaza");
        Assert.Throws<ArgumentException>(() => d.AddCostCenter("Mağaza"));
        var lines = Lines("780 Finansman", "100 Kasa", 75); lines[0].Center = "Mağaza";
        d.PostJournal("MF-1", DateTime.Today, "Banka masrafı", lines);
        d.PostJournal("MF-2", DateTime.Today, "Müşteri borcu", new List<JournalLine> { new JournalLine { Account = "120 Cari", Party = "CR-001", Debit = 40 }, new JournalLine { Account = "679 Diğer Gelir", Credit = 40 } });
        Assert.Throws<ArgumentException>(() => d.PostJournal("MF-1", DateTime.Today, "Aynı numara", Lines("780 Finansman", "100 Kasa", 1)));
        Assert.ThrowsAny<Exception>(() => d.PostJournal("MF-3", DateTime.Today, "Cari yok", Lines("120 Cari", "679 Diğer Gelir", 5)));
        var unknown = Lines("780 Finansman", "100 Kasa", 5); unknown[0].Center = "Depo";
        Assert.ThrowsAny<Exception>(() => d.PostJournal("MF-4", DateTime.Today, "Merkez yok", unknown));
        Sell(d, 1);
        var rows = d.BookRows().ToList();
        Assert.Equal(rows.Sum(x => x.Debit), rows.Sum(x => x.Credit));
        var ledger = rows.Where(x => x.Account == "780 Finansman").ToList();
        Assert.Single(ledger);
        Assert.Equal("MF-1", ledger[0].Number);
        Assert.Equal(75m, ledger[0].Debit);
        Assert.Single(rows.Where(x => x.Center == "Mağaza"));
        Assert.Equal(40m, d.PartyBalance("CR-001"));
        Assert.Equal(d.CardBalance("100 Kasa"), rows.Where(x => x.Account == "100 Kasa").Sum(x => x.Debit - x.Credit));
        d.Validate();
    }

    [Fact]
    public void LockedPeriodRefusesJournalsAndCancellationsAndNeedsClosedShifts()
    {
        var d = BusinessData.Seed();
        var old = d.PostJournal("MF-1", DateTime.Today.AddDays(-3), "Eski", Lines("770 Gider", "100 Kasa", 20));
        var shift = d.OpenShift("Kasiyer", "100 Kasa", 0);
        Assert.Contains("vardiya", Assert.Throws<ArgumentException>(() => d.LockPeriod(DateTime.Today, "Gün sonu")).Message);
        d.CloseShift(shift.Id, 0);
        d.LockPeriod(DateTime.Today.AddDays(-1), "Ay sonu");
        Assert.Equal(DateTime.Today.AddDays(-1), d.LockedThrough());
        Assert.Contains("kilitli", Assert.Throws<ArgumentException>(() => d.PostJournal("MF-2", DateTime.Today.AddDays(-2), "Geriye", Lines("770 Gider", "100 Kasa", 5))).Message);
        Assert.Throws<ArgumentException>(() => d.CancelJournal(old.Id));
        Assert.Throws<ArgumentException>(() => d.LockPeriod(DateTime.Today.AddDays(-2), "Geriye kilit"));
        d.PostJournal("MF-3", DateTime.Today, "Bugün", Lines("770 Gider", "100 Kasa", 5));
        var next = WireJson.Clone(d);
        next.Journals.Add(new JournalVoucher { Id = Guid.NewGuid().ToString("N"), Number = "MF-4", Date = DateTime.Today.AddDays(-2), CreatedUtc = DateTime.UtcNow, Lines = Lines("770 Gider", "100 Kasa", 5) });
        Assert.Throws<ArgumentException>(() => BusinessData.ValidateJournalChanges(d, next, true, true));
        d.ReopenPeriod("Düzeltme");
        Assert.Null(d.LockedThrough());
        Assert.Throws<ArgumentException>(() => d.ReopenPeriod("Yine"));
        d.CancelJournal(old.Id);
        Assert.Equal(2, d.PeriodLocks.Count);
    }

    [Fact]
    public void DailyOverviewOfTodayShowsIncomeExpenseAndJournalCash()
    {
        var d = BusinessData.Seed();
        Money(d, "Gelir", 100, "100 Kasa");
        Money(d, "Gider", 30, "100 Kasa");
        d.PostJournal("MF-1", DateTime.Today, "Kira", Lines("770 Gider", "100 Kasa", 20));
        var r = DailyOverview.Build(d, DateTime.Today, "Muhasebe", DateTime.Today);
        Assert.Equal(100m, r.OtherIncome);
        Assert.Equal(30m, r.Expenses);
        Assert.Equal(100m, r.CashIn);
        Assert.Equal(50m, r.CashOut);
        Assert.Equal(50m, r.CashBalance);
        var cash = r.CashAccounts.Single(x => x.Id == "100 Kasa");
        Assert.Equal(0m, cash.Opening);
        Assert.Equal(50m, cash.Balance);
        Assert.Null(cash.ShiftExpected);
        Assert.Contains("Doğrudan diğer gelir: 100,00 TL", DailyOverview.Text(r));
        Assert.Throws<UnauthorizedAccessException>(() => DailyOverview.Build(d, DateTime.Today, "Kasiyer", DateTime.Today));
        Assert.Throws<ArgumentException>(() => DailyOverview.Build(d, DateTime.Today.AddDays(1), "Yönetici", DateTime.Today));
    }

    [Fact]
    public void YearEndSummaryWithGoldPriceAndRateGivesTheZakat()
    {
        var d = BusinessData.Seed();
        d.AddWarehouse("D-2", "Yan depo", "BR-MERKEZ");
        Sell(d, 2);
        var summary = AnnualReview.Build(d, DateTime.Today.Year, DateTime.Today, "Yönetici", DateTime.Today);
        Assert.Equal(300m, summary.Cash);
        Assert.Equal(new[] { "ST-001", "ST-002", "ST-003" }, summary.Stocks.Select(x => x.Item).ToArray());
        Assert.Equal(40m, summary.Stocks[0].Quantity);
        AnnualReview.CompleteCosts(summary, 100, true);
        Assert.Equal(summary.RecordedDifference - 100, summary.ProfitEstimate);
        // Stock 40×150 + 18×325 + 30×210 = 18,150; with cash 300 the base is 18,450.
        var options = new ZakatOptions { GoldGramPrice = 100, RatePercent = 2.5m, Reviewed = true, LunarYearCompleted = true, Stocks = WireJson.Clone(summary.Stocks) };
        var zakat = AnnualReview.Calculate(summary, options);
        Assert.Equal(18450m, zakat.Assets);
        Assert.Equal(8018m, zakat.Nisab);
        Assert.Equal(461.25m, zakat.Amount);
        Assert.Contains("Zekât tahmini: 461,25 TL", AnnualReview.Text(summary, zakat));
        options.GoldGramPrice = 3000;
        Assert.Equal(0m, AnnualReview.Calculate(summary, options).Amount);
        options.GoldGramPrice = 100; options.Reviewed = false;
        Assert.Null(AnnualReview.Calculate(summary, options).Amount);
        options.Reviewed = true; options.Stocks[0].Quantity = 1;
        Assert.Throws<ArgumentException>(() => AnnualReview.Calculate(summary, options));
        Assert.Throws<UnauthorizedAccessException>(() => AnnualReview.Build(d, DateTime.Today.Year, DateTime.Today, "İşlem görevlisi", DateTime.Today));
    }

    [Fact]
    public void FixedAssetIsAcquiredDepreciatedAndCancelledInOrder()
    {
        var d = BusinessData.Seed();
        DateTime start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-2);
        var asset = d.AcquireAsset("Kasa terazisi", 1200, start, start, 12, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", "100 Kasa", null, null);
        Assert.Equal(-1200m, d.CardBalance("100 Kasa"));
        var first = d.DepreciateAsset(asset.Id);
        Assert.Equal(start.AddMonths(1).AddDays(-1), first.Date);
        Assert.Equal(100m, d.AccumulatedDepreciation(asset.Id));
        d.Validate();
        Assert.Throws<ArgumentException>(() => d.CancelAsset(asset.Id));
        Assert.Throws<ArgumentException>(() => d.CancelJournal(asset.AcquisitionVoucher));
        DateTime next = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1);
        var later = d.AcquireAsset("Raf", 600, DateTime.Today, next, 6, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", "100 Kasa", null, null);
        Assert.Throws<ArgumentException>(() => d.DepreciateAsset(later.Id));
        d.CancelJournal(first.Id);
        d.CancelAsset(asset.Id);
        Assert.True(asset.Cancelled);
        Assert.Equal(-600m, d.CardBalance("100 Kasa"));
        Assert.ThrowsAny<Exception>(() => d.AcquireAsset("Hatalı", 0, DateTime.Today, next, 6, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", "100 Kasa", null, null));
        d.Validate();
    }
}
