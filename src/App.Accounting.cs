using System;
using System.Security.Cryptography;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;
partial class App : Form
{
    void FixedAssetEditor()
    {
        // Builds a modal fixed-asset acquisition dialog and disposes it in finally, because a form
        // shown with ShowDialog is not disposed when it closes. Asset and accumulated-depreciation
        // choices are chart accounts of class "Varlık", minus finance cards and "120 Cari". The
        // offset list is cash and bank cards plus "320 Tedarikçi". The acquisition date cannot be
        // later than today, and the depreciation start defaults to the first of the current month.
        // FixedAssetAcquireSave is called while the dialog is built, receives the controls
        // themselves, and its result becomes the save button's action.
        Form d = Editor("Demirbaş edinimi"); try { FlowLayoutPanel p = Flow(d, true); TextBox name = Field(p, "Demirbaş adı", ""); NumericUpDown cost = Number(p, "Aktifleştirilen bedel / TL", .01M, .01M, 1000000000M); p.Controls.Add(L("", 10)); TurkishDateTimePicker acquired = new TurkishDateTimePicker { Width = 250, Value = DateTime.Today, MaxDate = DateTime.Today }; p.Controls.Add(acquired); p.Controls.Add(L("", 10)); TurkishDateTimePicker start = new TurkishDateTimePicker { Width = 250, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) }; p.Controls.Add(start); NumericUpDown months = Number(p, "Faydalı ömür / ay (uzmanınızın belirlediği)", 60, 1, 600); string[] assets = data.Chart.Where(x => x.Class == "Varlık" && !data.FinanceCards.Any(f => f.Id == x.Id) && x.Id != "120 Cari").Select(x => x.Id).ToArray(); ComboBox asset = Select(p, "Demirbaş hesabı", assets); asset.SelectedItem = "253 Tesis makine"; ComboBox accumulated = Select(p, "Birikmiş amortisman hesabı", assets); accumulated.SelectedItem = "257 Birikmiş amortisman"; ComboBox expense = Select(p, "Amortisman gider hesabı", data.Chart.Where(x => x.Class == "Gider").Select(x => x.Id).ToArray()); ComboBox offset = Select(p, "Ödeme veya tedarikçi hesabı", data.FinanceCards.Where(x => x.Kind == "Kasa" || x.Kind == "Banka").Select(x => x.Id).Concat(new[] { "320 Tedarikçi" }).ToArray()); ComboBox party = Select(p, "320 seçildiyse tedarikçi", new[] { " | Yok" }.Concat(data.Parties.Select(x => x.Id + " | " + x.Name)).ToArray()); ComboBox center = Select(p, "Masraf merkezi", new[] { " | Yok" }.Concat(data.CostCenters.Select(x => x + " | " + x)).ToArray()); p.Controls.Add(L("", 10)); p.Controls.Add(Btn("Edinimi ve dengeli fişi kaydet", FixedAssetAcquireSave(d, name, cost, acquired, start, months, asset, accumulated, expense, offset, party, center), true)); d.ShowDialog(this); } finally { d.Dispose(); } }

    void AccountingPage()
    {
        // Rebuilds the whole accounting page; the save and cancel actions call AccountingPage
        // again after a successful commit so both grids show the new data.
        FlowLayoutPanel p = Page("Hesap plan\u0131 ve muhasebe fi\u015fleri");
        p.Controls.Add(L("", 13));
        DataGridView g = Table(new[] { "Kod", "Hesap ad\u0131", "S\u0131n\u0131f" }, 190);
        // Chart rows appear in the order the data holds them, with no sorting.
        foreach (var a in data.Chart) g.Rows.Add(a.Id, a.Name, a.Class);
        p.Controls.Add(g);
        FlowLayoutPanel st = new FlowLayoutPanel { Width = 1020, Height = 110 };
        st.Controls.Add(Btn("Hesap ekle", LedgerAccountEditor));
        st.Controls.Add(Btn("Masraf merkezi ekle", () => {
            // A cost center name is required and is checked for an exact duplicate after trimming;
            // validation problems surface as ArgumentException before anything is committed.
            Form d = Editor("Masraf merkezi"); try { FlowLayoutPanel f = Flow(d, true); TextBox t = Field(f, "Masraf merkezi ad\u0131", "");
                // If Commit reports failure the dialog stays open with the typed name; only
                // success closes it, rebuilds the page and shows the confirmation.
                f.Controls.Add(Btn("Kaydet", () => { string n = t.Text.Trim(); if (n.Length == 0) throw new ArgumentException("Masraf merkezi ad\u0131 gerekli."); if (data.CostCenters.Contains(n)) throw new ArgumentException("Bu masraf merkezi kay\u0131tl\u0131."); if (!Commit(() => data.AddCostCenter(n))) return; d.Close(); AccountingPage(); GuidedMessage("Masraf merkezi eklendi", "Merkez tavsiye, giri\u015f fi\u015fi ve mizan raporlar\u0131nda se\u00e7ilebilir."); }, true)); d.ShowDialog(this);} finally { d.Dispose(); }
        }));
        st.Controls.Add(Btn("Yeni muhasebe fişi", JournalEditor, true));
        st.Controls.Add(Btn("Muavin / defter hareketleri", BookView));
        st.Controls.Add(Btn("Mizan", LedgerView));
        st.Controls.Add(Btn("Hesap sınıfı özeti", FinancialClassView));
        st.Controls.Add(Btn("Demirbaş / amortisman", FixedAssetsPage));
        p.Controls.Add(st);
        // The grid variable is reused for the journal list, and the inspect and cancel lambdas
        // below capture the variable rather than its value. They therefore act on this journal
        // grid; reassigning g again after this point would redirect them.
        g = Table(new[] { "Kimlik", "Fiş no", "Tarih", "Borç TL", "Alacak TL", "Satır", "Durum", "Açıklama" }, 270);
        // Newest vouchers come first; totals sum the TL amounts (TryDebit/TryCredit) of every
        // line, and cancelled vouchers stay listed with the "İptal" status.
        foreach (var v in data.Journals.OrderByDescending(x => x.Date)) g.Rows.Add(v.Id, v.Number, BusinessData.BusinessDay(v.Date).ToString("dd.MM.yyyy"), v.Lines.Sum(x => x.TryDebit), v.Lines.Sum(x => x.TryCredit), v.Lines.Count, v.Cancelled ? "İptal" : "Kayıtlı", v.Note);
        p.Controls.Add(g);
        p.Controls.Add(Btn("Fişi incele", () => {
            // Column 0 holds the voucher Id, which is distinct from the voucher number; First
            // throws if no journal has that Id.
            if (g.SelectedRows.Count == 0) throw new ArgumentException("Önce incelenecek muhasebe fişini seçin."); JournalVoucher v = data.Journals.First(x => Value(g.SelectedRows[0], 0) == x.Id);
            GuidedMessage("Fiş " + v.Number, string.Join(Environment.NewLine, v.Lines.Select(x => x.Account + " | " + x.Party + " | borç " + Money(x.TryDebit) + " | alacak " + Money(x.TryCredit))));
        }));
        // A voucher that is already cancelled is rejected before Commit, so CancelJournal runs at
        // most once per voucher from this button.
        p.Controls.Add(Btn("Seçili fişi iptal et", () => { if (g.SelectedRows.Count == 0) throw new ArgumentException("Önce iptal edilecek muhasebe fişini seçin."); JournalVoucher v = data.Journals.First(x => Value(g.SelectedRows[0], 0) == x.Id); if (v.Cancelled) throw new ArgumentException("İptal edilmiş kayıt değiştirilemez."); if (!Commit(() => data.CancelJournal(v.Id))) return; AccountingPage(); GuidedMessage("Fiş iptal edildi", "Seçili fişin defter, cari ve kasa etkisi geri alındı; geçmişi korunur."); }));
        p.Controls.Add(L("Fiş no ve fiş kimliği ayrıdır. Fiş seçili iken düzenlenirse proof،lu iptal ters kaydı düzenlenmiş aktif kayıttan üretilir. Ödeme/tahsilatla direkt dengelenen hesaplar değişiklik yerine ters kayıt ister.", 10));
    }

    void LedgerAccountEditor()
    {
        // The checks run in order: class selected, then code and name non-empty, then the trimmed
        // code must not already be among LedgerAccountIds. The first failing check decides the
        // message.
        Form d = Editor("Hesap planına hesap ekle"); try { FlowLayoutPanel p = Flow(d, true); TextBox code = Field(p, "Benzersiz hesap kodu", ""); TextBox name = Field(p, "Hesap adı", ""); ComboBox kind = Select(p, "Hesap sınıfı", BusinessData.AccountClasses);
            p.Controls.Add(Btn("Hesabı kaydet", () => { string c = code.Text.Trim(), n = name.Text.Trim(); if (kind.Text.Trim().Length == 0) throw new ArgumentException("Hesap sınıfı seçin."); if (c.Length == 0 || n.Length == 0) throw new ArgumentException("Hesap kodu ve adı gerekli."); if (data.LedgerAccountIds().Contains(c)) throw new ArgumentException("Bu hesap kodu kullanımda."); if (!Commit(() => data.AddLedgerAccount(c, n, kind.Text))) return; d.Close(); AccountingPage(); GuidedMessage("Hesap eklendi", "Yeni hesap fiş, muavin, mizan ve ticari akışlarda kullanılabilir."); }, true)); d.ShowDialog(this);} finally { d.Dispose(); }
    }

    void JournalEditor()
    {
        // Built directly instead of through Editor so the dialog can be larger, to fit the
        // nine-column line grid.
        Form d = new Form { Text = "Çok satırlı muhasebe fişi", Size = new Size(1220, 880), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg };
        try
        { FlowLayoutPanel p = Flow(d, true);
            // PlanNumber supplies a suggested "MF" number, and the user may overwrite it; it is
            // trimmed when posting.
            TextBox number = Field(p, "Fiş numarası", PlanNumber("MF"));
            TurkishDateTimePicker date = new TurkishDateTimePicker { Width = 250, Value = DateTime.Today, MaxDate = DateTime.Today };
            p.Controls.Add(date);
            // The account and party pickers only feed new rows; editing them later does not change
            // lines already added.
            ComboBox account = Select(p, "Hesap", data.LedgerAccountIds().ToArray());
            ComboBox party = Select(p, "120/320 satırı için cari", new[] { " | Cari yok" }.Concat(data.Parties.Select(x => x.Id + " | " + x.Name)).ToArray());
            ComboBox center = Select(p, "Masraf merkezi", new[] { " | Merkez yok" }.Concat(data.CostCenters.Select(x => x + " | " + x)).ToArray());
            DataGridView g = Table(new[] { "Hesap", "Cari", "Merkez", "Döviz", "Kur", "Borç", "Alacak", "TL borç", "TL alacak" }, 260);
            // Account, party and center are fixed once a row is added, and the TL columns 7–8 are
            // computed. Only currency, rate, debit and credit (columns 3–6) are user-editable.
            g.Width = 1110; g.ReadOnly = false; g.Columns[0].ReadOnly = g.Columns[1].ReadOnly = g.Columns[2].ReadOnly = g.Columns[7].ReadOnly = g.Columns[8].ReadOnly = true;
            Label total = L("", 14);
            // The label turns green only when TL debit equals TL credit and both are above zero;
            // for example, 100/100 is green, while 0/0 or 100/90 (difference 10) is red. A parse
            // error from any row replaces the totals with its message.
            Action update = () => { try { List<JournalLine> rows = ReadJournalRows(g); decimal borç = rows.Sum(x => x.TryDebit), alacak = rows.Sum(x => x.TryCredit); total.Text = "TL borç: " + Money(borç) + "    TL alacak: " + Money(alacak) + "    Fark: " + Money(Math.Abs(borç - alacak)); total.ForeColor = borç == alacak && borç > 0 ? Color.DarkGreen : Color.DarkRed; } catch (Exception ex) { total.Text = ex.Message; total.ForeColor = Color.DarkRed; } };
            // ReadJournalRows writes into cells 7 and 8, which raises CellValueChanged again. The
            // column range check and this flag keep update from re-entering itself.
            bool updating = false;
            g.CellValueChanged += (_, e) => {
                if (updating || e.ColumnIndex < 3 || e.ColumnIndex > 6) return;
                updating = true; try { update(); } finally { updating = false; }
            };
            // A party key is stored only for "120 Cari" and "320 Tedarikçi" lines, and other
            // accounts get null. New lines start as TRY at rate 1 with zero amounts.
            p.Controls.Add(Btn("Hesap satırı ekle", () => { string label = account.Text; g.Rows.Add(label, label == "120 Cari" || label == "320 Tedarikçi" ? Key(party) : null, Key(center), "TRY", 1m, 0m, 0m, 0m, 0m); update(); }));
            p.Controls.Add(g); p.Controls.Add(total); TextBox note = Field(p, "Fiş açıklaması", "");
            FlowLayoutPanel s = new FlowLayoutPanel { Width = 1100, Height = 60 };
            // The placeholder new row cannot be removed, so it is skipped; totals are recomputed
            // after any removal.
            s.Controls.Add(Btn("Satırı kaldır", () => { if (g.SelectedRows.Count>0 && !g.SelectedRows[0].IsNewRow) g.Rows.RemoveAt(g.SelectedRows[0].Index); update(); }));
            // EndEdit commits the cell being typed in so its value is read. A bad number throws in
            // ReadJournalRows before Commit, and this editor does not itself block an unbalanced
            // voucher; only the label colour shows imbalance.
            s.Controls.Add(Btn("Fişi kaydet", () => { g.EndEdit(); List<JournalLine> r = ReadJournalRows(g); if (!Commit(() => data.PostJournal(number.Text.Trim(), date.Value.Date, note.Text, r))) return; d.Close(); AccountingPage(); GuidedMessage("Fiş kaydedildi", "İlgili faaliyet hesapları tek kayıtta postalandı."); }, true));
            p.Controls.Add(s); p.Controls.Add(L("Ortak deftere bir hesaptan her TL hesabı için bir satır gönderilir. Borç ve alacak eşit değilse fiş kaydedilmez.", 10));
            d.ShowDialog(this);
        } finally { d.Dispose(); }
    }

    /// <summary>
    /// Turns every grid row into a JournalLine and, as a side effect, writes each line's
    /// TryDebit/TryCredit back into the TL columns. This is why update and the save button both
    /// refresh the displayed TL amounts.
    /// </summary>
    List<JournalLine> ReadJournalRows(DataGridView g)
    {
        List<JournalLine> rows = new List<JournalLine>();
        foreach (DataGridViewRow r in g.Rows)
        {
            // Convert.ToString turns an empty cell into an empty string, so a null party from a
            // non-120/320 row arrives as "". Currency is trimmed and upper-cased, so " usd"
            // becomes "USD", and ReadDecimal receives the column name for its error message.
            JournalLine l = new JournalLine { Account = Convert.ToString(r.Cells[0].Value), Party = Convert.ToString(r.Cells[1].Value), Center = Convert.ToString(r.Cells[2].Value), Currency = Convert.ToString(r.Cells[3].Value).Trim().ToUpperInvariant(), Rate = ReadDecimal(r.Cells[4].Value, "Kur"), Debit = ReadDecimal(r.Cells[5].Value, "Borç"), Credit = ReadDecimal(r.Cells[6].Value, "Alacak") };
            r.Cells[7].Value = l.TryDebit; r.Cells[8].Value = l.TryCredit; rows.Add(l);
        }
        return rows;
    }

    void BookView()
    {
        FlowLayoutPanel p = Page("Muavin / defter hareketleri");
        ComboBox account = Select(p, "Hesap", new[] { " | Tüm hesaplar" }.Concat(data.LedgerAccountIds()).ToArray());
        ComboBox center = Select(p, "Masraf merkezi", new[] { " | Tüm merkezler" }.Concat(data.CostCenters.Select(x => x + " | " + x)).ToArray());
        FlowLayoutPanel f = new FlowLayoutPanel { Width = 1000, Height = 50 }; TurkishDateTimePicker from = new TurkishDateTimePicker { Width = 200, Value = DateTime.Today.AddMonths(-1) }, to = new TurkishDateTimePicker { Width = 200, Value = DateTime.Today }; f.Controls.Add(from); f.Controls.Add(to); p.Controls.Add(f);
        DataGridView g = Table(new[] { "Tarih", "Belge / fiş", "Hesap", "Cari", "Merkez", "Döviz", "Kur", "Yerel borç", "Yerel alacak", "TL borç", "TL alacak" }, 340);
        p.Controls.Add(g); Label total = L("", 12); p.Controls.Add(total);
        Action fill_book = null;
        fill_book = () => {
            // The first item of each picker means "no filter". The account filter relies on Key
            // yielding an empty key for it. The center key is taken as the text before '|', so " |
            // Tüm merkezler" gives "" and "Depo | Depo" gives "Depo".
            g.Rows.Clear(); string sc = Key(account); string mc = center.Text.Split('|')[0].Trim();
            decimal td = 0, tc = 0;
            foreach (BookRow r in data.BookRows())
            {
                // The date range is inclusive at both ends and compares the BusinessDay of each
                // row with the picker dates.
                if (BusinessData.BusinessDay(r.Date) < from.Value.Date) continue;
                if (BusinessData.BusinessDay(r.Date) > to.Value.Date) continue;
                if (sc.Length > 0 && r.Account != sc) continue; if (mc.Length > 0 && r.Center != mc) continue;
                // Only rows that pass every filter add to the TL totals shown under the grid.
                td += r.Debit; tc += r.Credit; g.Rows.Add(r.Date.ToString("dd.MM.yyyy"), r.Number, r.Account, r.Party, r.Center, r.Currency, r.Rate, r.NativeDebit, r.NativeCredit, r.Debit, r.Credit);
            }
            total.Text = "Seçili hareket toplamı; TL borç " + Money(td) + ", TL alacak " + Money(tc) + "."; };
        EventHandler refresh = delegate { fill_book(); };
        // All four controls share one handler, so any filter change rebuilds the grid from
        // BookRows; the initial call fills it once before any change happens.
        account.SelectedIndexChanged += refresh; center.SelectedIndexChanged += refresh; from.ValueChanged += refresh; to.ValueChanged += refresh; fill_book();
        RememberChoice("book-account", account); RememberChoice("book-center", center); RememberRange("book", from, to);
        // The export writes every BookRow, not just the filtered rows on screen. It uses ISO
        // dates, six-decimal rates, two-decimal amounts and an empty string for a missing center.
        p.Controls.Add(Btn("CSV dışa aktar", () => Csv("muavin.csv", new[] { "Tarih", "Fiş", "Hesap", "Cari", "Merkez", "Döviz", "Kur", "Borç", "Alacak", "TL borç", "TL alacak" }, data.BookRows().Select(r => new[] { r.Date.ToString("yyyy-MM-dd"), r.Number, r.Account, r.Party, r.Center ?? "", r.Currency, r.Rate.ToString("0.000000"), r.NativeDebit.ToString("0.00"), r.NativeCredit.ToString("0.00"), r.Debit.ToString("0.00"), r.Credit.ToString("0.00") }))));
    }

    void FinancialClassView()
    {
        FlowLayoutPanel p = Page("Hesap sınıfı özeti"); List<BookRow> rows = data.BookRows().ToList(); DataGridView g = Table(new[] { "Sınıf", "Borç", "Alacak", "Borç - alacak" }, 260);
        // A row whose account is a finance card always counts under "Varlık"; other rows count
        // under their chart class. A row whose account is in neither list is counted in no class,
        // so the class totals can be smaller than the book total.
        foreach (string kind in BusinessData.AccountClasses) { var mine = rows.Where(r => data.FinanceCards.Any(x => x.Id == r.Account) ? kind == "Varlık" : data.Chart.Any(x => x.Id == r.Account && x.Class == kind)).ToList(); g.Rows.Add(kind, mine.Sum(x => x.Debit), mine.Sum(x => x.Credit), mine.Sum(x => x.Debit - x.Credit)); }
        // The CSV is taken from the grid cells as shown, so it matches the on-screen summary.
        p.Controls.Add(g); p.Controls.Add(L("Mali tabloda hesaplar kendi sınıfı altında gösterilir; satır borç ve alacak aynı hesap kaydında muhafaza edilir.", 11)); p.Controls.Add(Btn("CSV dışa aktar", () => Csv("hesap_sinifi_ozeti.csv", new[] { "Sınıf", "Borç", "Alacak", "Borç - alacak" }, g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value))))));
    }

    void GuidedMessage(string title, string text) { MessageBox.Show(this, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information); }

    void AccountantWorkspace()
    {
        // Only a remote session whose role is "Muhasebe" gets this workspace; otherwise the
        // navigation tree and toolbar are left untouched.
        if (remote == null || remote.Role != "Muhasebe") return;
        tree.Nodes.Clear(); Node("Muhasebe çalışma alanı", "Hesap planı ve muhasebe fişleri", "Belge işlem geçmişi", "Cari hesaplar", "Kasa / banka hesap hareketleri", "Dönem kilidi"); tree.ExpandAll(); tools.Items.Clear(); Tool("Muhasebe", AccountingPage); Tool("Yenile", RefreshCurrent); Tool("Parolam", ChangePassword); Tool("İki aşamalı doğrulama", MultiFactorPage); Tool("Çıkış", LogoutRemote);
    }

    void HoldCart()
    {
        // An empty basket only shows a message and stores nothing.
        if (basket.Count == 0) { MessageBox.Show("Bekletecek ürün yok."); return; }
        // The draft records price, VAT rate and tax mode from each product at hold time, together
        // with the current retained discount; "N" formats the Guid as 32 digits without hyphens.
        CartDraft d = new CartDraft { Id = Guid.NewGuid().ToString("N"), Date = DateTime.Now, Discount = retainedDiscount, Lines = basket.Select(r => new CartLine { Tracking = WireJson.Clone(r.Tracking), Item = r.Product.Id, Qty = r.Qty, Price = r.Product.Price, VatRate = r.Product.VatRate, TaxIncluded = r.Product.TaxIncluded }).ToList() };
        // The basket and discounts are cleared only when the draft was committed; on failure the
        // sale stays open.
        if (Commit(() => data.Drafts.Add(d))) { basket.Clear(); retainedDiscount = 0; discount.Value = 0; RefreshBasket(); }
    }

    void RestoreCart(string id)
    {
        // Restoring into a non-empty basket would mix two sales, so the basket must be completed
        // or held first.
        if (basket.Count > 0) throw new ArgumentException("Önce açık sepeti tamamlayın veya bekletin.");
        CartDraft d = data.Drafts.First(x => x.Id == id);
        // ValidateDraft runs before the draft is removed, so a draft that fails validation stays
        // in the list.
        data.ValidateDraft(d, true);
        if (!Commit(() => data.Drafts.Remove(d))) return;
        // Barcode and name come from the current item card, but price, VAT rate and tax mode come
        // from the draft. Available quantity is the "Merkez" stock capped at 1,000,000.
        foreach (CartLine l in d.Lines) { ItemCard i = data.Items.First(x => x.Id == l.Item); basket.Add(new BasketRow { Product = new Product(i.Barcode, i.Name, l.Price, Math.Min(1000000, data.Stock(i.Id, "Merkez"))) { Id = i.Id, VatRate = l.VatRate, TaxIncluded = l.TaxIncluded }, Tracking = WireJson.Clone(l.Tracking), Qty = l.Qty }); }
        // The draft's discount is restored before LiveSale runs.
        retainedDiscount = d.Discount; LiveSale();
    }

    void HeldCartList()
    {
        // The dialog closes only after RestoreCart returns; if it throws, for example because the
        // basket is not empty, the list stays open.
        Form d = Editor("Bekleyen satışlar"); try { FlowLayoutPanel p = Flow(d, true); p.Controls.Add(L("", 12)); DataGridView g = Table(new[] { "Kayıt", "Tarih", "Ürün satırı", "İndirim %" }, 280); g.Width = 620; foreach (CartDraft c in data.Drafts) g.Rows.Add(c.Id, c.Date.ToString("dd.MM.yyyy HH:mm"), c.Lines.Count, c.Discount); p.Controls.Add(g); p.Controls.Add(Btn("Seçili sepete devam et", () => { if (g.SelectedRows.Count == 0 || g.SelectedRows[0].IsNewRow) throw new ArgumentException("Sepet seçilmedi."); RestoreCart(Convert.ToString(g.SelectedRows[0].Cells[0].Value)); d.Close(); }, true)); d.ShowDialog(this);} finally { d.Dispose(); }
    }
}
