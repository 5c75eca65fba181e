using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Cash, accounting, period lock, daily overview and year-end jobs, through BusinessData as the
// pages (ShiftPage, IncomeExpense, AccountingPage, FixedAssetsPage, PeriodPage, DailyOverviewPage,
// AnnualReviewPage) and the server call it. DataTests holds the basic paths.
public class CashTests
{
    /// <summary>
    /// StampShifts writes this user's Id, not its name, into the shift's Owner, so the tests check
    /// for "U-1".
    /// </summary>
    static readonly ServerUser Cashier = new ServerUser { Id = "U-1", Name = "Kasiyer", Role = "İşlem görevlisi" };

    /// <summary>
    /// A tax-included sale of qty units at 150 each; the full 150 × qty is passed into the payment
    /// arguments, so two units bring 300 into the till.
    /// </summary>
    static void Sell(BusinessData d, decimal qty)
    {
        d.RetailSale(Guid.NewGuid().ToString("N"), "Örnek müşteri", new List<CartLine> { new CartLine { Item = "ST-001", Qty = qty, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 150 * qty, 0, 150 * qty, false);
    }

    // As IncomeEditor posts it: the chosen finance card is the debit of an income, the credit of an expense.
    static Entry Money(BusinessData d, string kind, decimal amount, string account)
    {
        var x = new Entry { Id = Guid.NewGuid().ToString("N"), Type = kind, Amount = amount, Note = kind + " açıklaması", Date = DateTime.Today };
        // Any kind other than "Gelir" is posted as an expense, with the chosen card on the credit
        // side.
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
        // StampShifts compares the state before the change with the state after it, so each
        // snapshot has to be taken before the change it covers.
        var before = WireJson.Clone(d);
        var shift = d.OpenShift("Kasiyer", "100 Kasa", 200);
        BusinessData.StampShifts(before, d, Cashier);
        Assert.Equal("U-1", shift.Owner);
        before = WireJson.Clone(d);
        Sell(d, 2);
        var expense = Money(d, "Gider", 50, "100 Kasa");
        BusinessData.StampShifts(before, d, Cashier);
        Assert.All(d.Entries.Where(x => x.Type == "Satış" || x.Type == "Gider"), x => Assert.Equal(shift.Id, x.CashShift));
        // A cancelled collection and a cancelled journal of the shift leave its expected cash.
        var get = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tahsilat", Party = "Örnek müşteri", Amount = 300, FinanceAccount = "100 Kasa", Date = DateTime.Today, CashShift = shift.Id };
        d.Post(get); d.Cancel(get.Id);
        var voucher = d.PostJournal("MF-1", DateTime.Today, "Kira", Lines("770 Gider", "100 Kasa", 100)); voucher.CashShift = shift.Id; d.CancelJournal(voucher.Id);
        // 450 = opening 200 + sale 300 − expense 50; the cancelled 300 collection and the
        // cancelled 100 journal add nothing.
        Assert.Equal(450m, d.ShiftExpected(shift.Id));
        // This snapshot comes before the close, so MF-2 below counts as part of the same save as
        // the close.
        before = WireJson.Clone(d);
        d.CloseShift(shift.Id, 440);
        Assert.Equal(450m, shift.Expected);
        // A cash journal is refused in the save that closes the shift, and goes through in a later save.
        var closed = WireJson.Clone(d);
        d.PostJournal("MF-2", DateTime.Today, "Kira", Lines("770 Gider", "100 Kasa", 10));
        Assert.Contains("ayrı kaydedilmeli", Assert.Throws<ArgumentException>(() => BusinessData.StampJournalShifts(before, d, Cashier)).Message);
        BusinessData.StampJournalShifts(closed, d, Cashier);
        // Counted 440 − expected 450 = −10; the later 10 journal leaves the closed shift's
        // expected cash unchanged.
        Assert.Equal(-10m, shift.Counted - shift.Expected);
        var cash = DailyOverview.Build(d, DateTime.Today, "Yönetici", DateTime.Today).CashAccounts.Single(x => x.Id == "100 Kasa");
        Assert.True(cash.ShiftClosed);
        Assert.Equal(450m, cash.ShiftExpected);
        Assert.Equal(-10m, cash.Difference);
        // An entry that belongs to a closed shift can no longer be cancelled.
        Assert.Contains("Kapanmış vardiya", Assert.Throws<ArgumentException>(() => d.Cancel(expense.Id)).Message);
        // A shift cannot be opened on a cash account that does not exist.
        Assert.Throws<ArgumentException>(() => d.OpenShift("Kasiyer", "999 Yok", 0));
    }

    [Fact]
    public void IncomeAndExpenseAreRecordedAndCancelled()
    {
        var d = BusinessData.Seed();
        var income = Money(d, "Gelir", 400, "100 Kasa");
        var expense = Money(d, "Gider", 150, "100 Kasa");
        // With no counter account given, an income is credited to "679 Diğer Gelir" and an expense
        // is debited to "770 Gider".
        Assert.Equal("679 Diğer Gelir", income.Credit);
        Assert.Equal("770 Gider", expense.Debit);
        // 400 − 150 = 250.
        Assert.Equal(250m, d.CardBalance("100 Kasa"));
        Assert.Equal(150m, d.BookRows().Where(x => x.Account == "770 Gider").Sum(x => x.Debit - x.Credit));
        d.Cancel(expense.Id);
        Assert.Equal(400m, d.CardBalance("100 Kasa"));
        // An entry that is already cancelled cannot be cancelled again.
        Assert.Throws<ArgumentException>(() => d.Cancel(expense.Id));
        Assert.Contains("Gider hesabı", Assert.Throws<ArgumentException>(() => Money(d, "Gider", 10, "999 Yok")).Message);
        // A zero amount is refused.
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
        // A line on "120 Cari" that has no party is refused.
        Assert.ThrowsAny<Exception>(() => d.PostJournal("MF-3", DateTime.Today, "Cari yok", Lines("120 Cari", "679 Diğer Gelir", 5)));
        var unknown = Lines("780 Finansman", "100 Kasa", 5); unknown[0].Center = "Depo";
        // A cost centre that was never added is refused.
        Assert.ThrowsAny<Exception>(() => d.PostJournal("MF-4", DateTime.Today, "Merkez yok", unknown));
        Sell(d, 1);
        var rows = d.BookRows().ToList();
        // Across all book rows, including those of the sale, total debit equals total credit.
        Assert.Equal(rows.Sum(x => x.Debit), rows.Sum(x => x.Credit));
        var ledger = rows.Where(x => x.Account == "780 Finansman").ToList();
        Assert.Single(ledger);
        Assert.Equal("MF-1", ledger[0].Number);
        Assert.Equal(75m, ledger[0].Debit);
        Assert.Single(rows.Where(x => x.Center == "Mağaza"));
        Assert.Equal(40m, d.PartyBalance("CR-001"));
        // The finance card balance and the book rows of the same account have to agree.
        Assert.Equal(d.CardBalance("100 Kasa"), rows.Where(x => x.Account == "100 Kasa").Sum(x => x.Debit - x.Credit));
        d.Validate();
    }

    [Fact]
    public void LockedPeriodRefusesJournalsAndCancellationsAndNeedsClosedShifts()
    {
        var d = BusinessData.Seed();
        var old = d.PostJournal("MF-1", DateTime.Today.AddDays(-3), "Eski", Lines("770 Gider", "100 Kasa", 20));
        var shift = d.OpenShift("Kasiyer", "100 Kasa", 0);
        // A period cannot be locked while a shift is still open.
        Assert.Contains("vardiya", Assert.Throws<ArgumentException>(() => d.LockPeriod(DateTime.Today, "Gün sonu")).Message);
        d.CloseShift(shift.Id, 0);
        d.LockPeriod(DateTime.Today.AddDays(-1), "Ay sonu");
        Assert.Equal(DateTime.Today.AddDays(-1), d.LockedThrough());
        // A journal dated inside the locked range is refused, and so is cancelling the one from
        // three days back.
        Assert.Contains("kilitli", Assert.Throws<ArgumentException>(() => d.PostJournal("MF-2", DateTime.Today.AddDays(-2), "Geriye", Lines("770 Gider", "100 Kasa", 5))).Message);
        Assert.Throws<ArgumentException>(() => d.CancelJournal(old.Id));
        // A new lock cannot end earlier than the current one.
        Assert.Throws<ArgumentException>(() => d.LockPeriod(DateTime.Today.AddDays(-2), "Geriye kilit"));
        // After the lock an unchanged save passes the server; only a new item card with an opening stock is refused.
        BusinessServer.ValidateChange(d, WireJson.Clone(d), "Yönetici");
        var item = WireJson.Clone(d); item.Items.Add(new ItemCard { Id = "ST-099", Name = "Yeni ürün", Price = 10, Opening = 5 });
        Assert.Contains("yeni açılış stoğu", Assert.Throws<ArgumentException>(() => BusinessServer.ValidateChange(d, item, "Yönetici")).Message);
        d.PostJournal("MF-3", DateTime.Today, "Bugün", Lines("770 Gider", "100 Kasa", 5));
        var next = WireJson.Clone(d);
        // This journal is added straight to the copy and skips PostJournal, so
        // ValidateJournalChanges has to catch the locked date on its own.
        next.Journals.Add(new JournalVoucher { Id = Guid.NewGuid().ToString("N"), Number = "MF-4", Date = DateTime.Today.AddDays(-2), CreatedUtc = DateTime.UtcNow, Lines = Lines("770 Gider", "100 Kasa", 5) });
        Assert.Throws<ArgumentException>(() => BusinessData.ValidateJournalChanges(d, next, true, true));
        d.ReopenPeriod("Düzeltme");
        Assert.Null(d.LockedThrough());
        Assert.Throws<ArgumentException>(() => d.ReopenPeriod("Yine"));
        d.CancelJournal(old.Id);
        // Both the lock and the reopen stay in the history, which gives 2.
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
        // CashOut 50 = expense 30 + journal 20; CashBalance = 100 − 50 = 50.
        Assert.Equal(100m, r.CashIn);
        Assert.Equal(50m, r.CashOut);
        Assert.Equal(50m, r.CashBalance);
        var cash = r.CashAccounts.Single(x => x.Id == "100 Kasa");
        Assert.Equal(0m, cash.Opening);
        Assert.Equal(50m, cash.Balance);
        // With no shift on the account, ShiftExpected stays null.
        Assert.Null(cash.ShiftExpected);
        Assert.Contains("Doğrudan diğer gelir: 100,00 TL", DailyOverview.Text(r));
        // The "Kasiyer" role is refused, and so is a day after today.
        Assert.Throws<UnauthorizedAccessException>(() => DailyOverview.Build(d, DateTime.Today, "Kasiyer", DateTime.Today));
        Assert.Throws<ArgumentException>(() => DailyOverview.Build(d, DateTime.Today.AddDays(1), "Yönetici", DateTime.Today));
    }

    [Fact]
    public void OpenCreditAddsBackTheCashRefundOfAReturnAndACancelledAdvanceHasNoRemaining()
    {
        var d = BusinessData.Seed();
        d.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tahsilat", Party = "Örnek müşteri", Amount = 500, FinanceAccount = "100 Kasa", Date = DateTime.Today.AddDays(-1) });
        // The sale of 2 × 150 = 300 is made with zero payments.
        d.RetailSale(Guid.NewGuid().ToString("N"), "Örnek müşteri", new List<CartLine> { new CartLine { Item = "ST-001", Qty = 2, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 0, 0, 0, true);
        d.AddReturn(d.Entries.Single(x => x.Type == "Satış").Id, 1, null, "İade", true);
        Assert.Equal(150m, d.Entries.Single(x => x.Type == "İade ödemesi").Amount);
        // Open credit is 300: the 150 still owed on the sale after the return, plus the 150 paid
        // back in cash.
        Assert.Equal(300m, DailyOverview.Build(d, DateTime.Today, "Yönetici", DateTime.Today).Credit);
        var advance = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Müşteri avansı", Party = "CR-001", FinanceAccount = "100 Kasa", Amount = 1000, Date = DateTime.Now, Note = "Avans" };
        d.Post(advance); d.Cancel(advance.Id);
        // Once an advance is cancelled it has no remaining amount to ask for; the call throws
        // instead.
        Assert.Equal("Etkin avans kaydı bulunamadı.", Assert.Throws<ArgumentException>(() => d.AdvanceRemaining(advance.Id)).Message);
    }

    [Fact]
    public void YearEndSummaryWithGoldPriceAndRateGivesTheZakat()
    {
        var d = BusinessData.Seed();
        d.AddWarehouse("D-2", "Yan depo", "BR-MERKEZ");
        Sell(d, 2);
        var summary = AnnualReview.Build(d, DateTime.Today.Year, DateTime.Today, "Yönetici", DateTime.Today);
        // The cash comes only from the sale of 2 units: 300.
        Assert.Equal(300m, summary.Cash);
        Assert.Equal(new[] { "ST-001", "ST-002", "ST-003" }, summary.Stocks.Select(x => x.Item).ToArray());
        Assert.Equal(40m, summary.Stocks[0].Quantity);
        AnnualReview.CompleteCosts(summary, 100, true);
        // ProfitEstimate = RecordedDifference minus the 100 cost given to CompleteCosts.
        Assert.Equal(summary.RecordedDifference - 100, summary.ProfitEstimate);
        // Stock 40×150 + 18×325 + 30×210 = 18,150; with cash 300 the base is 18,450.
        var options = new ZakatOptions { GoldGramPrice = 100, RatePercent = 2.5m, Reviewed = true, LunarYearCompleted = true, Stocks = WireJson.Clone(summary.Stocks) };
        var zakat = AnnualReview.Calculate(summary, options);
        Assert.Equal(18450m, zakat.Assets);
        // 8018 at 100 per gram means a nisab of 80.18 grams.
        Assert.Equal(8018m, zakat.Nisab);
        // 18,450 × 2.5% = 461.25.
        Assert.Equal(461.25m, zakat.Amount);
        Assert.Contains("Zekât tahmini: 461,25 TL", AnnualReview.Text(summary, zakat));
        options.GoldGramPrice = 3000;
        // At 3000 per gram the nisab is 240,540, above the assets of 18,450, so nothing is due.
        Assert.Equal(0m, AnnualReview.Calculate(summary, options).Amount);
        options.GoldGramPrice = 100; options.Reviewed = false;
        // When Reviewed is false, no amount is given at all (null rather than zero).
        Assert.Null(AnnualReview.Calculate(summary, options).Amount);
        options.Reviewed = true; options.Stocks[0].Quantity = 1;
        // A stock quantity that no longer matches the summary (1 instead of 40) is refused.
        Assert.Throws<ArgumentException>(() => AnnualReview.Calculate(summary, options));
        Assert.Throws<UnauthorizedAccessException>(() => AnnualReview.Build(d, DateTime.Today.Year, DateTime.Today, "İşlem görevlisi", DateTime.Today));
    }

    [Fact]
    public void FixedAssetIsAcquiredDepreciatedAndCancelledInOrder()
    {
        var d = BusinessData.Seed();
        DateTime start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-2);
        // 1200 over 12 months is 100 a month; paying it from "100 Kasa" leaves that card at −1200.
        var asset = d.AcquireAsset("Kasa terazisi", 1200, start, start, 12, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", "100 Kasa", null, null);
        Assert.Equal(-1200m, d.CardBalance("100 Kasa"));
        var first = d.DepreciateAsset(asset.Id);
        // The first depreciation is dated on the last day of the start month.
        Assert.Equal(start.AddMonths(1).AddDays(-1), first.Date);
        Assert.Equal(100m, d.AccumulatedDepreciation(asset.Id));
        d.Validate();
        // After depreciation has been posted, neither the asset nor its acquisition voucher can be
        // cancelled.
        Assert.Throws<ArgumentException>(() => d.CancelAsset(asset.Id));
        Assert.Throws<ArgumentException>(() => d.CancelJournal(asset.AcquisitionVoucher));
        DateTime next = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1);
        var later = d.AcquireAsset("Raf", 600, DateTime.Today, next, 6, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", "100 Kasa", null, null);
        // Depreciation cannot be posted before the start month, which here is next month.
        Assert.Throws<ArgumentException>(() => d.DepreciateAsset(later.Id));
        // The depreciation journal has to be cancelled before the asset can be.
        d.CancelJournal(first.Id);
        d.CancelAsset(asset.Id);
        Assert.True(asset.Cancelled);
        // The −600 left is the cash paid for the later asset.
        Assert.Equal(-600m, d.CardBalance("100 Kasa"));
        Assert.ThrowsAny<Exception>(() => d.AcquireAsset("Hatalı", 0, DateTime.Today, next, 6, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", "100 Kasa", null, null));
        d.Validate();
        // An accumulated-depreciation account of the user's own counts as well.
        d.AddLedgerAccount("258 Taşıt amortismanı", "Taşıt birikmiş amortismanı", "Varlık");
        // Depreciation also runs against an accumulated account that the user added.
        var van = d.AcquireAsset("Kamyonet", 1200, start, start, 12, "253 Tesis makine", "258 Taşıt amortismanı", "770 Gider", "100 Kasa", null, null);
        d.DepreciateAsset(van.Id);
        Assert.Equal(100m, d.AccumulatedDepreciation(van.Id));
    }
}

// Through the client's own pages in --demo: the shift page, the income/expense editor, the
// journal editor, the ledger and trial balance pages, the period lock, the daily overview and the
// year-end summary, as the module tree opens them.
[Collection("client")]
public class CashPageTests
{
    static DataGridView Grid(Control page, int index = 0) { return Client.All(page).OfType<DataGridView>().ElementAt(index); }
    /// <summary>
    /// Finds the column by its header text, so the test does not depend on the column order.
    /// </summary>
    static object Cell(DataGridViewRow row, string column) { return row.Cells[row.DataGridView.Columns.Cast<DataGridViewColumn>().Single(x => x.HeaderText == column).Index].Value; }
    // The text a user reads in the window: the error box of the "İşlem kaydedilmedi" window, else the message.
    static string Shown(Form f) { var box = Client.All(f).OfType<TextBox>().FirstOrDefault(x => x.Name == "originalError"); return box != null ? box.Text : Client.TextOf(f); }
    /// <summary>
    /// Records "title: text" and closes the window with OK.
    /// </summary>
    static Action<Form> Read(List<string> into) { return f => { into.Add(f.Text + ": " + Shown(f)); Client.Close(f, DialogResult.OK); }; }
    static void Nav(Client c, string page) { c.Invoke("LiveNavigate", page); }
    /// <summary>
    /// On failure, the error also lists the titles of the windows still open.
    /// </summary>
    static void Step(Client c, Action body) { try { c.Do(body); } catch (Exception ex) { throw new Exception(ex.Message + " | pencereler: " + string.Join(" / ", c.Dialogs), ex); } }

    [Fact]
    public void AShiftWithASaleAndAnExpenseClosesWithTheCountDifferenceShown()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            // Answers are queued before the Do that opens their windows and are used in order.
            c.Answer(d => { Assert.Equal("100 Kasa | Ana kasa", ((ComboBox)Client.Input(d, "Kasa")).Text); Client.Fill(d, "Kasadaki açılış nakdi", 200); Client.Click(d, "Vardiyayı aç"); });
            c.Do(() => { Nav(c, "Kasa vardiyası ve sayım"); Client.Click(c.Page, "Vardiya aç"); });
            var shift = c.Data.CashShifts.Single();
            Assert.Equal("100 Kasa", shift.CashAccount); Assert.Equal(200m, shift.Opening); Assert.False(shift.Closed);
            // A cash sale at the till and an expense paid from the till.
            c.Answer(d => Client.Click(d, "Satışı kaydet")).Answer(DialogResult.OK).Answer(DialogResult.OK);
            Step(c, () =>
            {
                Nav(c, "Barkodlu satış");
                Client.All(c.Page).OfType<BarcodeInput>().Single().Text = "8690000000011";
                Client.Click(c.Page, "Barkodu ekle (Enter / Tab)"); Client.All(c.Page).OfType<Button>().Single(x => x.Name == "cashSaleButton").PerformClick();
            });
            c.Answer(d => { Client.Fill(d, "Tutar (₺)", 50); Client.Fill(d, "Açıklama *", "Temizlik malzemesi"); Client.Click(d, "Kaydet"); });
            c.Do(() => { Nav(c, "Gelir / gider"); Client.Click(c.Page, "Gider ekle"); });
            var data = c.Data;
            Assert.Equal(150m, data.Entries.Single(x => x.Type == "Satış" && !x.Cancelled).Amount);
            var expense = data.Entries.Single(x => x.Type == "Gider");
            Assert.Equal(50m, expense.Amount); Assert.Equal("100 Kasa", expense.Credit); Assert.Equal("Temizlik malzemesi", expense.Note);
            Assert.Contains("Gider: 50,00", c.Do(() => Client.All(c.Page).OfType<Label>().Select(x => x.Text).Single(x => x.StartsWith("Gelir: "))));
            // The count differs from the expected cash by 10 less; the count window shows the expected cash and the list the difference.
            decimal expected = data.ShiftExpected(shift.Id); string countText = null;
            c.Answer(d => { countText = Client.TextOf(d); Client.Fill(d, "Fiziksel sayılan nakit", expected - 10); Client.Click(d, "Sayımı kaydet ve vardiyayı kapat"); });
            // The first row has to be selected before "Sayım ve kapanış" acts on it.
            var row = c.Do(() => { Nav(c, "Kasa vardiyası ve sayım"); var g = Grid(c.Page); g.CurrentCell = g.Rows[0].Cells[0]; Client.Click(c.Page, "Sayım ve kapanış"); return Grid(c.Page).Rows[0]; });
            Assert.Contains("Beklenen nakit: " + expected.ToString("N2", new System.Globalization.CultureInfo("tr-TR")) + " ₺", countText);
            c.Do(() => { Assert.Equal("Kapandı", Cell(row, "Durum")); Assert.Equal(-10m, Convert.ToDecimal(Cell(row, "Fark"))); Assert.Equal(expected, Convert.ToDecimal(Cell(row, "Beklenen"))); });
            shift = c.Data.CashShifts.Single();
            Assert.True(shift.Closed); Assert.Equal(expected - 10, shift.Counted); Assert.Equal(-10m, shift.Counted - shift.Expected);
            // The close has also been written to the data file.
            Assert.True(BusinessData.Load(c.DataFile).CashShifts.Single().Closed);
        }
    }

    [Fact]
    public void AnExpenseWithoutADescriptionIsRefusedByTheEditor()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            var shown = new List<string>();
            // The editor is saved with an amount but no description; the message is read, and
            // Cancel then closes the editor.
            c.Answer(d => { Client.Fill(d, "Tutar (₺)", 50); Client.Click(d, "Kaydet"); }).Answer(Read(shown)).Answer(DialogResult.Cancel);
            c.Do(() => { Nav(c, "Gelir / gider"); Client.Click(c.Page, "Gider ekle"); });
            Assert.Equal(new[] { "İşlem yapılmadı: Gider açıklaması zorunludur." }, shown);
            Assert.DoesNotContain(c.Data.Entries, x => x.Type == "Gider");
        }
    }
    // Adds a row for the account in the open journal editor and writes its debit or credit.
    static void Line(Form d, string account, decimal debit, decimal credit)
    {
        Client.Fill(d, "Hesap", account); Client.Click(d, "Hesap satırı ekle");
        // Columns 5 and 6 hold the debit and the credit.
        var g = Grid(d); var row = g.Rows[g.Rows.Count - 1]; row.Cells[5].Value = debit; row.Cells[6].Value = credit;
    }

    [Fact]
    public void AJournalOfTwoLinesIsPostedAfterTheUnbalancedOneIsRefusedAndShowsInTheLedgerAndTrialBalance()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            var shown = new List<string>(); string number = null, total = null;
            c.Answer(d =>
            {
                number = ((TextBox)Client.Input(d, "Fiş numarası")).Text;
                // 100 against 90 is unbalanced, so the first save gives shown[0].
                Line(d, "770 Gider", 100, 0); Line(d, "100 Kasa", 0, 90); Client.Fill(d, "Fiş açıklaması", "Kira");
                Client.Click(d, "Fişi kaydet");
                // Raising the credit to 100 balances the journal for the second save.
                Grid(d).Rows[1].Cells[6].Value = 100m;
                // Removing a line refreshes the total line.
                Line(d, "100 Kasa", 0, 50); Grid(d).ClearSelection(); Grid(d).Rows[2].Selected = true; Client.Click(d, "Satırı kaldır");
                total = Client.All(d).OfType<Label>().Single(x => x.Text.StartsWith("TL borç: ")).Text;
                Client.Click(d, "Fişi kaydet");
            }).Answer(Read(shown)).Answer(Read(shown));
            c.Do(() => { Nav(c, "Hesap planı ve muhasebe fişleri"); Client.Click(c.Page, "Yeni muhasebe fişi"); });
            Assert.Equal(2, shown.Count); Assert.Equal("TL borç: 100    TL alacak: 100    Fark: 0", total);
            Assert.Equal("İşlem kaydedilmedi: Fişin TL borç ve alacak toplamı eşit ve pozitif olmalı.", shown[0]);
            Assert.StartsWith("Fiş kaydedildi: ", shown[1]);
            var v = c.Data.Journals.Single();
            Assert.Equal(number, v.Number); Assert.Equal("Kira", v.Note); Assert.Equal(DateTime.Today, v.Date.Date);
            // Only the two balanced lines are kept; the removed line of 50 is gone.
            Assert.Equal(new[] { "770 Gider:100:0", "100 Kasa:0:100" }, v.Lines.Select(x => x.Account + ":" + x.TryDebit.ToString("0") + ":" + x.TryCredit.ToString("0")).ToArray());
            Assert.Single(BusinessData.Load(c.DataFile).Journals);
            c.Do(() =>
            {
                var list = Grid(c.Page, 1).Rows[0]; Assert.Equal(number, Cell(list, "Fiş no")); Assert.Equal("Kayıtlı", Cell(list, "Durum"));
                // The trial balance (Mizan) and the ledger (muavin) of the expense account.
                Client.Click(c.Page, "Mizan");
                // The rows are keyed by the account in the first cell.
                var trial = Grid(c.Page).Rows.Cast<DataGridViewRow>().ToDictionary(r => Convert.ToString(r.Cells[0].Value), r => Convert.ToString(Cell(r, "Net")));
                Assert.Equal("100,00", trial["770 Gider"]); Assert.Equal("-100,00", trial["100 Kasa"]);
                Nav(c, "Muavin / defter hareketleri"); Client.Fill(c.Page, "Hesap", "770 Gider");
                var ledger = Grid(c.Page).Rows.Cast<DataGridViewRow>().Single();
                Assert.Equal(number, Cell(ledger, "Belge / fiş")); Assert.Equal(100m, Convert.ToDecimal(Cell(ledger, "TL borç")));
                Assert.Contains("TL borç 100", Client.All(c.Page).OfType<Label>().Single(x => x.Text.StartsWith("Seçili hareket toplamı")).Text);
            });
        }
    }

    [Fact]
    public void AnOverpaidDocumentShowsNothingLeftToMatch()
    {
        var data = BusinessData.Seed();
        var sale = data.PostDocument("Satış", "SAT-1", "CR-001", DateTime.Now, "Merkez", "", new List<DocumentLine> { new DocumentLine { Item = "ST-001", Qty = 2, Price = 150 } })[0];
        var paid = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tahsilat", Party = "CR-001", Amount = 300, FinanceAccount = "100 Kasa", Date = DateTime.Now };
        // The sale of 2 × 150 = 300 is paid in full; after the return of one unit the payment is
        // 150 more than the document, and the new 100 collection then has nothing to match.
        data.Post(paid); data.Allocate(paid.Id, data.DocumentKey(sale), 300, DateTime.Now); data.AddReturn(sale.Id, 1, null, "", false);
        data.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tahsilat", Party = "CR-001", Amount = 100, FinanceAccount = "100 Kasa", Date = DateTime.Now });
        using (var c = new Client(data))
        {
            string info = null; decimal most = -1;
            // Both the window text and the upper limit of the amount box show what is left to
            // match.
            c.Answer(d => { info = Client.TextOf(d); most = Client.All(d).OfType<NumericUpDown>().Single().Maximum; Client.Close(d, DialogResult.Cancel); });
            c.Do(() => { Nav(c, "Belge ödeme eşleştirme"); Client.Click(c.Page, "Ödemeyi belgeye eşleştir"); });
            Assert.Contains("Kalan: 0,00 ₺", info); Assert.Equal(0m, most);
        }
    }

    [Fact]
    public void TheFixedAssetEditorOpens()
    {
        // The cost box started below its minimum, so the editor threw before it opened.
        using (var c = new Client(BusinessData.Seed()))
        {
            decimal cost = 0;
            c.Answer(d => { cost = ((NumericUpDown)Client.Input(d, "Aktifleştirilen bedel / TL")).Value; Client.Close(d, DialogResult.Cancel); });
            c.Do(() => { Nav(c, "Demirbaş ve aylık amortisman"); Client.Click(c.Page, "Demirbaş edinimi kaydet"); });
            // The cost box starts at its minimum of 0.01.
            Assert.Equal(.01m, cost);
        }
    }

    [Fact]
    public void ALockedPeriodRefusesAJournalDatedBeforeTheLock()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            var shown = new List<string>();
            c.Answer(Read(shown));
            c.Answer(Read(shown));
            c.Do(() =>
            {
                Nav(c, "Dönem kilidi");
                Client.All(c.Page).OfType<DateTimePicker>().Single().Value = DateTime.Today.AddDays(-1);
                // An empty reason is refused, not saved as the time stamp alone.
                Client.Fill(c.Page, "Kapatma / yeniden açma gerekçesi", " "); Client.Click(c.Page, "Dönemi kilitle");
                // A reason of only blanks is refused and no lock is made.
                Assert.Null(c.Data.LockedThrough());
                Client.Fill(c.Page, "Kapatma / yeniden açma gerekçesi", "Ay sonu"); Client.Click(c.Page, "Dönemi kilitle");
            });
            Assert.Equal(DateTime.Today.AddDays(-1), c.Data.LockedThrough());
            // The label shows the lock day in dd.MM.yyyy form.
            c.Do(() => Assert.Contains(Client.All(c.Page).OfType<Label>(), x => x.Text == "Kilitli tarih: " + DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy") + " ve öncesi"));
            c.Answer(d =>
            {
                // Two days back falls inside the lock that runs through yesterday.
                Client.All(d).OfType<DateTimePicker>().Single().Value = DateTime.Today.AddDays(-2);
                Line(d, "770 Gider", 20, 0); Line(d, "100 Kasa", 0, 20); Client.Click(d, "Fişi kaydet");
                // After the refusal the editor stays open, so the test closes it.
                Client.Close(d, DialogResult.Cancel);
            }).Answer(Read(shown));
            c.Do(() => { Nav(c, "Hesap planı ve muhasebe fişleri"); Client.Click(c.Page, "Yeni muhasebe fişi"); });
            // The three messages are the refused blank reason, the lock, and the refused journal.
            Assert.Equal(3, shown.Count); Assert.EndsWith("Geçerli kapanış tarihi ve gerekçe gerekli.", shown[0]); Assert.EndsWith(": Dönem kilitlendi.", shown[1]);
            Assert.Equal("İşlem kaydedilmedi: Fiş tarihi kilitli döneme ait.", shown[2]);
            Assert.Empty(c.Data.Journals);
            Assert.Equal(DateTime.Today.AddDays(-1), BusinessData.Load(c.DataFile).LockedThrough());
        }
    }

    [Fact]
    public void TheDailyOverviewOfTodayShowsTheIncomeAndTheTill()
    {
        using (var c = new Client(BusinessData.Seed()))
        {
            c.Answer(d => { Client.Fill(d, "Tutar (₺)", 100); Client.Fill(d, "Açıklama *", "Hurda satışı"); Client.Click(d, "Kaydet"); });
            c.Do(() => { Nav(c, "Gelir / gider"); Client.Click(c.Page, "Gelir ekle"); });
            c.Do(() =>
            {
                Nav(c, "Raporlar"); Client.Click(c.Page, "Günlük nakit / kart / veresiye");
                Assert.Equal(DateTime.Today, ((DateTimePicker)Client.All(c.Page).Single(x => x.Name == "dailyReportDay")).Value.Date);
                var text = Client.All(c.Page).Single(x => x.Name == "dailyReportText").Text;
                Assert.Contains("Doğrudan diğer gelir: 100,00 TL", text);
                var till = ((DataGridView)Client.All(c.Page).Single(x => x.Name == "dailyCashAccounts")).Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == "Ana kasa");
                Assert.Equal(100m, Convert.ToDecimal(Cell(till, "Giriş"))); Assert.Equal(100m, Convert.ToDecimal(Cell(till, "Kayıtlı bakiye"))); Assert.Equal("Vardiya yok", Cell(till, "Vardiya"));
                Assert.Contains(Client.All(c.Page).OfType<Button>(), x => x.Text == "Günlük raporu kaydet" && x.Enabled);
            });
        }
    }

    [Fact]
    public void IncomeAndExpenseAreListedOnTheirLocalDayWhenReadBackAsUtc()
    {
        // In UTC+3 the file gives the days' midnights back as 21:00 UTC of the day before.
        var zone = Environment.GetEnvironmentVariable("TZ");
        // The time zone cache is cleared so the new TZ takes effect; the finally block restores
        // both.
        Environment.SetEnvironmentVariable("TZ", "Europe/Istanbul"); TimeZoneInfo.ClearCachedData();
        try
        {
            var data = BusinessData.Seed(); var day = new DateTime(2025, 12, 9);
            data.Post(new Entry { Id = "E-1", Type = "Gider", Amount = 50, Note = "Gider", Credit = "100 Kasa", Date = day });
            data.Post(new Entry { Id = "E-2", Type = "Gelir", Amount = 80, Note = "Gelir", Debit = "100 Kasa", Date = day.AddDays(1) });
            using (var c = new Client(data))
                c.Do(() =>
                {
                    Nav(c, "Gelir / gider"); var range = Client.All(c.Page).OfType<DateTimePicker>().ToArray();
                    // With both ends of the range set to the same day, only the expense of that
                    // day is listed and the next day's income is left out.
                    range[0].Value = range[1].Value = day;
                    Assert.Equal(new[] { "E-1" }, Grid(c.Page).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[0].Value)).ToArray());
                });
        }
        finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }
    }

    [Fact]
    public void TheYearEndSummaryWithAGoldPriceAndRateGivesTheZakatAndRefusesAnUnpricedStock()
    {
        var data = BusinessData.Seed();
        data.RetailSale(Guid.NewGuid().ToString("N"), "Örnek müşteri", new List<CartLine> { new CartLine { Item = "ST-001", Qty = 2, Price = 150, VatRate = 20, TaxIncluded = true } }, 0, 300, 0, 300, false);
        using (var c = new Client(data))
        {
            var shown = new List<string>();
            c.Answer(Read(shown));
            c.Do(() =>
            {
                Nav(c, "Yıl sonu ve zekât"); var p = c.Page;
                Func<string, Control> named = n => Client.All(p).Single(x => x.Name == n);
                ((NumericUpDown)named("zakatGold")).Value = 100; Assert.Equal(2.5m, ((NumericUpDown)named("zakatRate")).Value);
                foreach (var n in new[] { "annualCostsReviewed", "zakatLunar", "zakatReviewed" }) ((CheckBox)named(n)).Checked = true;
                var stocks = (DataGridView)named("annualStocks");
                // The empty new row at the bottom of the grid is skipped.
                Assert.Equal(new[] { "ST-001", "ST-002", "ST-003" }, stocks.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[1].Value)).ToArray());
                Client.Click(p, "Tek dokunuşla hesapla");
                Assert.Contains("Zekât tahmini: 461,25 TL", named("annualResult").Text);
                Assert.True(Client.All(p).OfType<Button>().Single(x => x.Text == "Metin olarak kaydet").Enabled);
                // An included stock row without a unit value is refused and the result is cleared.
                stocks.Rows[0].Cells[4].Value = 0m; Client.Click(p, "Tek dokunuşla hesapla");
                Assert.Equal("", named("annualResult").Text);
                // Going to last year and back to this one puts the valuation day back on today.
                var year = (NumericUpDown)named("annualYear"); year.Value--; year.Value++;
                Assert.Equal(DateTime.Today, ((DateTimePicker)named("zakatDate")).Value);
            });
            // Only the stock refusal shows a message; the first calculation shows none.
            Assert.Equal(new[] { ": Dahil edilen stok için pozitif güncel satış birim değeri girin." }, shown);
        }
    }
}
