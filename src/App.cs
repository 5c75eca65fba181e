/*
 * Builds two pieces of the main form: a pair of temporary-access expiry inputs that hand back a
 * reader delegate, and the year-end and zakat review page. AnnualReviewPage first authorizes the
 * current trade role through AnnualReview.Authorize and, when a remote client exists, reloads
 * data; any failure leaves the page showing only the error text. The page keeps its state in
 * captured locals: a load step fills the stock grid and the summary from AnnualReview.Build, and
 * the calculate button turns the grid and inputs into report text through AnnualReview.Calculate
 * and AnnualReview.Text. Changing a number or a checkbox clears the report, and changing the year
 * or the date rebuilds the summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class App : Form
{
    private Control cashierShortcutPage;
    private bool dailySummaryVisible;
    private Action pendingAction;
    private Timer licenseTimer;
    /// <summary>
    /// Passed to AnnualReview.Build each time the annual review grid is loaded.
    /// </summary>
    private BusinessData data;
    private Timer navAnimation;
    private TableLayoutPanel frame;
    private Panel navPanel;
    private FlowLayoutPanel rail;
    private Button toggle;
    private TreeView moduleTree;
    private TabControl tabs;
    private TreeView tree;
    private ToolStrip tools;
    private DataGridView grid;
    private NumericUpDown discount;
    private Label sum;
    private decimal retainedDiscount;
    private Label saleTaxBreakdown;
    /// <summary>
    /// When set, AnnualReviewPage calls LoadRemote before building the page, so the review uses
    /// freshly loaded data.
    /// </summary>
    private BusinessClient remote;
    private bool networkBusy;
    private PreferenceStore preferenceStore;
    private string preferenceScope;

    /// <summary>
    /// Adds a checkbox and a date-time picker to the panel and returns a delegate that reads them
    /// later. The picker starts at the target's stored expiry converted to local time, or two hours
    /// from now when there is no target or no expiry. The delegate yields the picker's local value
    /// while the box is checked, otherwise null.
    /// </summary>
    private Func<DateTime?> AccessExpiryFields(FlowLayoutPanel panel, UserInfo target)
    {
        CheckBox enabled = new CheckBox
        {
            Text = "Geçici erişim: seçilen tarihte ve saatte kapansın",
            AutoSize = true,
            Checked = target != null && target.AccessUntilUtc.HasValue
        };
        panel.Controls.Add(enabled);
        TurkishDateTimePicker date = new TurkishDateTimePicker
        {
            Width = 280,
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "dd.MM.yyyy HH:mm",
            ShowUpDown = true,
            Value = target != null && target.AccessUntilUtc.HasValue ? target.AccessUntilUtc.Value.ToLocalTime() : DateTime.Now.AddHours(2),
            Enabled = enabled.Checked
        };
        panel.Controls.Add(date);
        // Unchecking keeps the chosen value but the reader then returns null. Re-checking with a
        // value already in the past moves it to two hours from now.
        enabled.CheckedChanged += delegate
        {
            date.Enabled = enabled.Checked;
            if (enabled.Checked && date.Value < DateTime.Now)
                date.Value = DateTime.Now.AddHours(2);
        };
        panel.Controls.Add(L("", 10));
        // The delegate reads the controls when it is invoked, not when it is created, so callers
        // get whatever the user last set.
        return delegate { return enabled.Checked ? new DateTime?(date.Value) : null; };
    }

    private void AnnualReviewPage()
    {
        // Authorization and the remote reload share this try. If either throws, only the message
        // is shown and no inputs are built.
        try
        {
            AnnualReview.Authorize(CurrentTradeRole);
            if (remote != null)
                LoadRemote();
        }
        catch (Exception ex)
        {
            FlowLayoutPanel initialPage = Page("Yıl sonu ve zekât");
            initialPage.Controls.Add(L(ex.Message, 13));
            return;
        }

        // Each call builds a new page. The refresh button calls this method again, which is why
        // every typed value is reset.
        FlowLayoutPanel p = Page("Yıl sonu ve zekât");
        p.Controls.Add(L("Masaüstü hesap özeti yaklaşık ÖTV/KDV dahil ve komisyon/taksit hariç işlem değeriyle varlık bilgisi gösterir; ticari kârı veya net işleme bedelini göstermez, onaylamaz ve ödeme yapmaz.", 17));
        p.Controls.Add(L("Satış özeti bitiş zamanı olan son 12 ayı değil, içinde bulunulan takvim yılını gösterir; örneğin 2027 özeti 01/01/2027-bugün aralığındadır. Geçmiş yıllar başlangıcı 1 Ocak olan ayrı 12 aylık dönemlerdir. Aktarım yıl başına bir kez ve 2000-2100 aralığında önerilir. Şimdiki stok tarihsel özeti zekât gününde değiştirmesin diye dahil edilmez; bunu bir kez manuel girin.", 10));
        // The year is limited to 2000 through the current year.
        NumericUpDown year = Number(p, "Özet yılı (içinde bulunulan yıl bugüne kadardır)", DateTime.Today.Year, 2000, DateTime.Today.Year);
        year.DecimalPlaces = 0;
        year.Name = "annualYear";
        p.Controls.Add(L("Zorunlu zekât değerleme günü", 10));
        // MaxDate of today keeps the valuation day from being set in the future.
        TurkishDateTimePicker date = new TurkishDateTimePicker { Width = 230, Value = DateTime.Today, MaxDate = DateTime.Today };
        date.Name = "zakatDate";
        p.Controls.Add(date);
        NumericUpDown extraCost = Number(p, "Deftere girmemiş satılan mal maliyeti / diğer gider TL (kayıtlı gideri tekrar eklemeyin)", 0, 0, 1000000000000);
        extraCost.Name = "annualExtraCost";
        CheckBox costsReviewed = new CheckBox { Text = "Satılan mal maliyeti, gider, amortisman ve vergileri kontrol ettim; ek maliyet yalnız deftere girmeyen tutardır.", Width = 980, Height = 45 };
        costsReviewed.Name = "annualCostsReviewed";
        p.Controls.Add(costsReviewed);
        // Table creates a text column for "Dahil", which is swapped for a checkbox column. Only
        // column 0 (include) and column 4 (unit price) stay editable.
        DataGridView stock = Table(new[] { "Dahil", "Ürün kimliği", "Ürün", "Miktar", "Birim satış değeri TL" }, 240);
        stock.Name = "annualStocks";
        stock.ReadOnly = false;
        stock.Columns.RemoveAt(0);
        stock.Columns.Insert(0, new DataGridViewCheckBoxColumn { HeaderText = "Dahil", Name = "includeStock" });
        foreach (DataGridViewColumn column in stock.Columns)
            column.ReadOnly = column.Index != 0 && column.Index != 4;
        p.Controls.Add(stock);
        Label recorded = L("", 11);
        p.Controls.Add(recorded);
        NumericUpDown gold = Number(p, "Değerleme tarihindeki 24 ayar gram altın fiyatı TL (kendiniz girin; internetten otomatik alınmaz)", 0, 0, 1000000000000);
        gold.Name = "zakatGold";
        NumericUpDown rate = Number(p, "Zekât oranı % (başlangıç 2,5; danıştığınız esasa göre değiştirebilirsiniz)", 2.5m, 0.0001m, 100);
        rate.DecimalPlaces = 4;
        rate.Increment = 0.1m;
        rate.Name = "zakatRate";
        NumericUpDown ownership = Number(p, "İşletme net varlıklarındaki kişisel ortaklık payınız % (zekât oranından farklıdır)", 100, 0.01m, 100);
        ownership.Name = "zakatOwnership";
        NumericUpDown excluded = Number(p, "Kayıtlı alacaklardan bu hesaba katmayacağınız tutar TL (POS hariç)", 0, 0, 1000000000000);
        excluded.Name = "zakatExcluded";
        NumericUpDown debt = Number(p, "Düşülmesi uygun olan İŞLETME borcu TL (bilgi tutarının tümü otomatik düşülmez)", 0, 0, 1000000000000);
        debt.Name = "zakatBusinessDebt";
        NumericUpDown personal = Number(p, "İşletme dışında size ait zekâta tabi varlık TL (işletmede sayılanı tekrar girmeyin)", 0, 0, 1000000000000);
        personal.Name = "zakatPersonal";
        NumericUpDown personalDebt = Number(p, "İşletmede sayılmayan, size ait düşülecek kişisel borç TL", 0, 0, 1000000000000);
        personalDebt.Name = "zakatPersonalDebt";
        CheckBox lunar = new CheckBox { Text = "Kamerî yıl şartını kendi durumum için kontrol ettim ve tamamlandı.", Width = 980, Height = 35 };
        lunar.Name = "zakatLunar";
        p.Controls.Add(lunar);
        CheckBox reviewed = new CheckBox { Text = "Stok fiyatı/kapsamı, alacak niteliği, borç vadeleri, oran, ortaklık ve kişisel varlık bilgilerimi doğruladım.", Width = 980, Height = 45 };
        reviewed.Name = "zakatReviewed";
        p.Controls.Add(reviewed);
        TextBox output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Width = 980, Height = 400 };
        output.Name = "annualResult";
        // The save action writes UTF-8 with a byte-order mark and uses the selected year in the
        // default file name, for example Yil-Sonu-2026.txt.
        Button print = Btn("Raporu yazdır / PDF", () => DocumentWindow(output.Text, null), false), save = Btn("Metin olarak kaydet", () => { using (SaveFileDialog f = new SaveFileDialog { Filter = "Metin|*.txt", FileName = "Yil-Sonu-" + (int)year.Value + ".txt" }) if (f.ShowDialog(this) == DialogResult.OK) System.IO.File.WriteAllText(f.FileName, output.Text, new System.Text.UTF8Encoding(true)); }, false);
        // Stays null until Build succeeds. The calculate button reports the stored load error when
        // it is still null.
        AnnualSummary summary = null;
        print.Enabled = save.Enabled = false;
        // Clears the report and disables print and save, so a report built from older inputs
        // cannot be printed or saved.
        Action invalidate = delegate { output.Text = ""; print.Enabled = save.Enabled = false; };
        Action load = delegate
        {
            try
            {
                // Reset first so that a Build that throws leaves summary null instead of the
                // previous year's result.
                summary = null;
                AnnualSummary review = AnnualReview.Build(data, (int)year.Value, date.Value, CurrentTradeRole, DateTime.Today);
                stock.SuspendLayout();
                stock.DataSource = null;
                // The columns are rebuilt on every load. Each row is added in the order include,
                // id, name, quantity, unit price, matching the cell indexes read by the calculate
                // button.
                stock.Rows.Clear(); stock.Columns.Clear();
                stock.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Dahil", Name = "includeStock" });
                foreach (string header in new[] { "Ürün kimliği", "Ürün", "Miktar", "Birim satış değeri TL" }) stock.Columns.Add(header, header);
                foreach (AnnualStock s in review.Stocks) stock.Rows.Add(s.Include, s.Item, s.Name, s.Quantity, s.UnitPrice);
                stock.ReadOnly = false;
                foreach (DataGridViewColumn column in stock.Columns) column.ReadOnly = column.Index != 0 && column.Index != 4;
                stock.ResumeLayout(false);
                summary = review;
                // Build warnings are shown on one line, separated by spaces.
                recorded.Text = string.Join(" ", review.Warnings);
            }
            catch (Exception ex)
            {
                // On failure the grid keeps its headers but has no rows, and the error text is
                // stored in the label that the calculate button rethrows.
                stock.DataSource = null;
                stock.Rows.Clear(); stock.Columns.Clear();
                stock.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Dahil", Name = "includeStock" });
                foreach (string header in new[] { "Ürün kimliği", "Ürün", "Miktar", "Birim satış değeri TL" }) stock.Columns.Add(header, header);
                stock.ReadOnly = false;
                foreach (DataGridViewColumn column in stock.Columns) column.ReadOnly = column.Index != 0 && column.Index != 4;
                recorded.Text = ex.Message;
            }
            // Runs on both success and failure, so a reload always discards the previous report.
            invalidate();
        };
        p.Controls.Add(Btn("Tek dokunuşla hesapla", delegate
        {
            try
            {
                if (summary == null) throw new InvalidOperationException(recorded.Text);
                List<AnnualStock> rows = new List<AnnualStock>();
                // A null include cell counts as false. Convert turns a null text cell into an
                // empty string and a null number cell into 0. Text that cannot be parsed throws,
                // and the catch below shows it in a message box.
                foreach (DataGridViewRow r in stock.Rows)
                    if (!r.IsNewRow) rows.Add(new AnnualStock { Include = (bool)(r.Cells[0].Value ?? false), Item = Convert.ToString(r.Cells[1].Value).Trim(), Name = Convert.ToString(r.Cells[2].Value).Trim(), Quantity = Convert.ToDecimal(r.Cells[3].Value), UnitPrice = Convert.ToDecimal(r.Cells[4].Value) });
                // Receives the extra cost and the review checkbox on the same summary just before
                // Calculate runs.
                AnnualReview.CompleteCosts(summary, extraCost.Value, costsReviewed.Checked);
                output.Text = AnnualReview.Text(summary, AnnualReview.Calculate(summary, new ZakatOptions { GoldGramPrice = gold.Value, RatePercent = rate.Value, OwnershipPercent = ownership.Value, ExcludedReceivables = excluded.Value, EligibleDebts = debt.Value, PersonalAssets = personal.Value, PersonalDebts = personalDebt.Value, LunarYearCompleted = lunar.Checked, Reviewed = reviewed.Checked, Stocks = rows }));
            }
            catch (Exception ex) { output.Text = ""; MessageBox.Show(ex.Message); }
            // Print and save become available only when a report was produced. A failed
            // calculation leaves them disabled.
            print.Enabled = save.Enabled = output.Text.Length > 0;
        }, true));
        p.Controls.Add(Btn("Kayıtları ve stokları yenile (girilmiş değerler sıfırlanır)", AnnualReviewPage, false));
        p.Controls.Add(output);
        p.Controls.Add(print); p.Controls.Add(save);
        p.Controls.Add(Btn("Yıl sonu / zekât kullanım rehberi", delegate { GuidedHelpFor("YILSONU-01"); }, false));
        p.Controls.Add(L("Stok değeri kayıtla şimdi değer girdiğinizde; satış kâr toplamı ise seçtiğiniz dahil satırların ham satış kârıdır. Çift sayımdan kaçınmak için deftere girilmiş giderlere ek maliyet eklemeyin. PDF için yazdırın; basit PDF üretmek için üçüncü taraf betik veya şifre/kod göndermek yoktur.", 10));

        NumericUpDown[] nums = { gold, rate, ownership, excluded, debt, personal, personalDebt };
        foreach (NumericUpDown n in nums) n.ValueChanged += delegate { invalidate(); };
        extraCost.ValueChanged += delegate { invalidate(); };
        // Year has two ValueChanged handlers, and they run in subscription order. This one reloads
        // with the old date first. The later handler may then move the date, which triggers a
        // second load through the date handler.
        year.ValueChanged += delegate { load(); };
        foreach (CheckBox box in new[] { costsReviewed, lunar, reviewed })
            box.CheckedChanged += delegate { invalidate(); };
        stock.CellValueChanged += delegate { invalidate(); };
        // Checkbox edits are committed at once, so CellValueChanged, and with it invalidate, fires
        // on the click instead of when the cell loses focus.
        stock.CurrentCellDirtyStateChanged += delegate
        {
            if (stock.IsCurrentCellDirty && stock.CurrentCell != null && stock.CurrentCell.ColumnIndex == 0)
                stock.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        date.ValueChanged += delegate { load(); };
        year.ValueChanged += delegate
        {
            // The year has no decimal places, so the checked cast only drops a zero fraction.
            int selectedYear = checked((int)year.Value);
            if (date.Value.Year != selectedYear)
            {
                // A past year anchors to 31 December of that year, and the current year anchors to
                // today. MaxDate is set before Value so the anchor is always within range.
                DateTime anchor = selectedYear == DateTime.Today.Year ? DateTime.Today : new DateTime(selectedYear, 12, 31);
                date.MaxDate = anchor;
                date.Value = anchor;
            }
            // This text replaces any warnings the load step just wrote into the same label.
            recorded.Text = "Zekât değerleme günü özet yılından farklı olabilir; ödeme/banka değeri kendi defterinize göre seçin.";
        };
        // Fills the grid and the summary once for the initial year and date.
        load();
    }
}
