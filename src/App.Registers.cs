/*
 * Builds the list pages and editor dialogs for parties, stock, journal registers, the ledger
 * summary and technical service, and routes every change they make through Commit. Each list page
 * builds a grid, fills it from the shared business data through a local fill delegate, and runs
 * fill again whenever its search box changes or an editor closes. Commit either hands the change
 * to the remote path or, in local trial mode, applies it to the in-memory data, validates and
 * stamps it against a snapshot taken beforehand, and saves it. If anything fails, the snapshot is
 * restored. SyncItems must follow any change to data so that the sale product list matches the
 * items and the Merkez stock.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class App : Form
{
    /// <summary>
    /// Takes a JSON snapshot before running the action, so each check and stamp compares the old
    /// state with the new one, and a failure anywhere, including in Save, can restore the old data.
    /// A fresh old-state object is decoded for every call. Validation runs before Save, so a change
    /// that throws is never written to dataFile. Local changes are stamped with a fixed trial user
    /// who has the Yönetici role. Without a remote connection and outside sandbox mode, it throws
    /// instead of returning false.
    /// </summary>
    bool Commit(Action action) { if (remote != null) { bool ok = CommitRemote(action); if (ok) AcceptWorkspaceChanges(); return ok; } if (!sandbox) throw new InvalidOperationException("Giriş gerekli."); string before = WireJson.UnsetDates(new JavaScriptSerializer().Serialize(data)); try { action(); BusinessData.ValidateEDocumentChange(WireJson.Decode<BusinessData>(before), data, "Yönetici"); BusinessData.StampEDocuments(WireJson.Decode<BusinessData>(before), data, "Yerel deneme"); BusinessData.ValidateVatChanges(WireJson.Decode<BusinessData>(before), data, "Yönetici"); BusinessData.StampVatChanges(WireJson.Decode<BusinessData>(before), data, "Yerel deneme"); var local = new ServerUser { Id = "Yerel deneme", Name = "Yerel deneme", Role = "Yönetici" }; BusinessData.StampShifts(WireJson.Decode<BusinessData>(before), data, local); BusinessData.StampJournalShifts(WireJson.Decode<BusinessData>(before), data, local); data.Validate(); SyncItems(); data.Save(dataFile); AcceptWorkspaceChanges(); return true; } catch (Exception ex) { data = new JavaScriptSerializer().Deserialize<BusinessData>(before); SyncItems(); ShowOperationProblem(ex.Message, "İşlem kaydedilmedi", false); return false; } }

    /// <summary>
    /// Rebuilds the sale product list from scratch after each data change. Stock is read from the
    /// Merkez depot only and capped for display, so a stock of 2,500,000 shows as 1,000,000.
    /// </summary>
    void SyncItems() { products.Clear(); foreach (var p in data.Items) products.Add(new Product(p.Barcode, p.Name, p.Price, Math.Min(1000000, data.Stock(p.Id, "Merkez"))) { Id = p.Id, VatRate = p.VatRate, TaxIncluded = p.TaxIncluded }); NotifyDailySummaryChanged(); }
    /// <summary>
    /// Dashboard page with key counts, shortcut buttons and the 12 most recent entries.
    /// </summary>
    void LegacyHome07()
    {
        FlowLayoutPanel f = Page("Çalışma masası");
        f.Controls.Add(L(data.Business + " / Tanımlar sürümü 0.9", 17));
        f.Controls.Add(L("", 10));
        DataGridView k = Table(new[] { "Gösterge", "Değer" }, 215);
        // The entry count leaves out cancelled records, while the recent list below still shows
        // them, marked İptal.
        k.Rows.Add("Cari kart", data.Parties.Count); k.Rows.Add("Kayıtlı işlem", data.Entries.Where(x => !x.Cancelled).Count());
        k.Rows.Add("Kasa net hareketi", data.Account("100 Kasa").ToString("N2") + " ₺"); k.Rows.Add("Banka net hareketi", data.Account("102 Banka").ToString("N2") + " ₺");
        k.Rows.Add("Açık servis", data.Services.Count(x => x.Status != "Teslim edildi")); f.Controls.Add(k);
        FlowLayoutPanel a = new FlowLayoutPanel { Width = 1000, Height = 60 }; a.Controls.Add(Btn("Barkodlu satış", Sale, true)); a.Controls.Add(Btn("Cari hesaplar", Customers, false)); a.Controls.Add(Btn("Veri yedekleme", BackupView, false)); f.Controls.Add(a);
        f.Controls.Add(L("", 15)); DataGridView list = Table(new[] { "Tarih", "Tür", "Tutar (₺)", "Açıklama", "Durum" }, 220);
        foreach (var x in data.Entries.OrderByDescending(y => y.Date).Take(12)) list.Rows.Add(x.Date.ToString("dd.MM.yyyy HH:mm"), x.Type, x.Amount.ToString("N2"), x.Note, x.Cancelled ? "İptal" : "Kayıtlı");
        f.Controls.Add(list);
    }
    /// <summary>
    /// Lists party cards filtered by a trimmed, case-insensitive match on code or name, sorted by
    /// name. An empty query shows every card. The grid has no Barkod column, so the remembered
    /// search key is party-search. The selected helper throws when no row is picked, and First
    /// throws if the row's code no longer exists. Each editor is followed by fill so the grid shows
    /// its result.
    /// </summary>
    void Customers() { FlowLayoutPanel f = Page("Cari hesaplar"); TextBox q = Input(""); f.Controls.Add(q); DataGridView g = Table(new[] { "Kod", "Unvan", "Tür", "Telefon", "Net bakiye (₺)" }, 320); Action fill = delegate { g.Rows.Clear(); foreach (PartyCard p in data.Parties.Where(x => q.Text.Trim() == "" || x.Id.IndexOf(q.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || x.Name.IndexOf(q.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(x => x.Name)) g.Rows.Add(p.Id, p.Name, p.Type, p.Phone, data.PartyBalance(p.Id).ToString("N2")); }; q.TextChanged += delegate { fill(); }; fill(); RememberText(g.Columns.Contains("Barkod") ? "stock-search" : "party-search", q); f.Controls.Add(g); f.Controls.Add(Btn("CSV dışa aktar", delegate { ExportGrid(g, "Cari Kartları"); }, false)); FlowLayoutPanel a = new FlowLayoutPanel { Width = 1000, Height = 65 }; Func<PartyCard> selected = delegate { if (g.SelectedRows.Count == 0) throw new Exception("Cari kart seçiniz."); return data.Parties.First(x => x.Id == g.SelectedRows[0].Cells[0].Value.ToString()); }; a.Controls.Add(Btn("Yeni cari", delegate { PartyEditor(null, false); fill(); }, true)); a.Controls.Add(Btn("Düzenle", delegate { PartyEditor(selected()); fill(); }, false)); a.Controls.Add(Btn("Hesap ekstresi", delegate { PartyStatement(selected()); }, false)); f.Controls.Add(a); f.Controls.Add(L("", 10)); }
    /// <summary>
    /// Common fixed-size modal dialog, centred on its owner, that uses this form's font and
    /// background.
    /// </summary>
    Form Editor(string caption) { return new Form { Text = caption, Size = new Size(720, 810), StartPosition = FormStartPosition.CenterParent, Font = this.Font, BackColor = bg, MinimizeBox = false, MaximizeBox = false }; }
    TextBox Field(FlowLayoutPanel f, string label, string value) { f.Controls.Add(L(label, 10)); TextBox t = Input(value); t.Width = 560; f.Controls.Add(t); return t; }
    /// <summary>
    /// Picks the first option when there is one. With an empty list nothing is selected, so Key on
    /// it returns an empty string.
    /// </summary>
    ComboBox Select(FlowLayoutPanel f, string label, string[] options) { f.Controls.Add(L(label, 10)); ComboBox c = new ComboBox { Width = 560, DropDownStyle = ComboBoxStyle.DropDownList }; c.Items.AddRange(options); if (options.Length > 0) c.SelectedIndex = 0; f.Controls.Add(c); return c; }
    /// <summary>
    /// The starting value must lie between min and max, or the NumericUpDown rejects it with an
    /// exception.
    /// </summary>
    NumericUpDown Number(FlowLayoutPanel f, string label, decimal value, decimal min, decimal max) { f.Controls.Add(L(label, 10)); NumericUpDown n = new NumericUpDown { Width = 250, DecimalPlaces = 2, Minimum = min, Maximum = max, Value = value }; f.Controls.Add(n); return n; }
    /// <summary>
    /// Stock page, searched by barcode or name rather than code. It shows Merkez and Şube stock
    /// side by side with the low-stock flag. The grid has a Barkod column, so the remembered search
    /// key is stock-search.
    /// </summary>
    void ProStock()
    {
        FlowLayoutPanel f = Page("Stok ve ürünler"); TextBox q = Input(""); f.Controls.Add(q);
        DataGridView g = Table(new[] { "Kod", "Barkod", "Ürün", "Fiyat (₺)", "Merkez", "Şube", "Durum", "KDV %" }, 330);
        Action fill = delegate { g.Rows.Clear(); foreach (ItemCard p in data.Items.Where(x => q.Text.Trim() == "" || x.Barcode.IndexOf(q.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || x.Name.IndexOf(q.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(x => x.Name)) g.Rows.Add(p.Id, p.Barcode, p.Name, p.Price.ToString("N2"), data.Stock(p.Id, "Merkez").ToString("N2"), data.Stock(p.Id, "Şube").ToString("N2"), data.LowStock(p.Id) ? "Düşük" : "Normal", p.VatRate.ToString("N0")); }; q.TextChanged += delegate { fill(); }; fill(); RememberText(g.Columns.Contains("Barkod") ? "stock-search" : "party-search", q); f.Controls.Add(g); f.Controls.Add(Btn("CSV dışa aktar", delegate { ExportGrid(g, "Stok ve Ürünler"); }, false));
        // The edit and label buttons read the item code from the first cell of the selected row
        // and throw when no row is selected.
        FlowLayoutPanel a = new FlowLayoutPanel { Width = 1000, Height = 65 }; a.Controls.Add(Btn("Yeni ürün", delegate { ItemEditor(null, false); fill(); }, true)); a.Controls.Add(Btn("Kartı düzenle", delegate { if (g.SelectedRows.Count == 0) throw new Exception("Ürün seçiniz."); ItemEditor(data.Items.First(x => x.Id == g.SelectedRows[0].Cells[0].Value.ToString())); fill(); }, false)); a.Controls.Add(Btn("Kategori KDV ayarları", VatCategoryPage, false)); a.Controls.Add(Btn("KDV değişiklik geçmişi", VatHistoryPage, false)); a.Controls.Add(Btn("Depo hareketleri", delegate { Register("Depo hareketleri"); }, false)); a.Controls.Add(Btn("Seçili ürün etiketi", delegate { if (g.SelectedRows.Count == 0) throw new Exception("Ürün seçiniz."); ProductLabelsPage(g.SelectedRows[0].Cells[0].Value.ToString()); }, false)); f.Controls.Add(a); f.Controls.Add(L("", 10));
    }
    /// <summary>
    /// Maps a register menu to the entry types it lists and creates. Any menu not named here, such
    /// as Genel muhasebe, falls back to manual journal vouchers.
    /// </summary>
    string[] Types(string menu) { switch (menu) { case "Satış belgeleri": return new[] { "Satış" }; case "Satın alma belgeleri": return new[] { "Alış" }; case "Depo hareketleri": return new[] { "Depo transferi" }; case "Kasa hareketleri": return new[] { "Tahsilat", "Ödeme", "Kart tahsilatı", "İade ödemesi", "Tedarikçi iade tahsilatı" }; case "Banka hesapları": return new[] { "Banka yatırma", "Banka çekme" }; case "Üretim": return new[] { "Üretim" }; default: return new[] { "Muhasebe fişi" }; } }
    /// <summary>
    /// Register page for one menu, showing that menu's entry types newest first. It rebuilds itself
    /// by calling Register again after a successful cancellation.
    /// </summary>
    void Register(string menu)
    {
        FlowLayoutPanel f = Page(menu); f.Controls.Add(L("", 10)); string[] types = Types(menu); TextBox q = Input(""); f.Controls.Add(q);
        DataGridView g = Table(new[] { "Kayıt", "Tarih", "Tür", "Cari / Ürün", "Miktar", "Tutar (₺)", "Durum" }, 330);
        // The search matches record id, party, item or note. Null fields are treated as empty so
        // IndexOf cannot fail. Quantity is shown only when it is above zero, so money-only entries
        // leave that column blank.
        Action fill = delegate { g.Rows.Clear(); foreach (var x in data.Entries.Where(x => types.Contains(x.Type)).OrderByDescending(x => x.Date)) if (q.Text.Trim() == "" || x.Id.IndexOf(q.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || (x.Party ?? "").IndexOf(q.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || (x.Item ?? "").IndexOf(q.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 || (x.Note ?? "").IndexOf(q.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) g.Rows.Add(x.Id, x.Date.ToString("dd.MM.yyyy HH:mm"), x.Type, x.Party + " " + x.Item, x.Qty > 0 ? x.Qty.ToString("N2") : "", x.Amount.ToString("N2"), x.Cancelled ? "İptal" : "Kayıtlı"); }; q.TextChanged += delegate { fill(); }; fill(); RememberText("register-search:" + menu, q); f.Controls.Add(g);
        f.Controls.Add(Btn("CSV dışa aktar", delegate { ExportGrid(g, "Depo ve Kasa Listeleri"); }, false));
        // Cancellation goes through Commit, so a failed cancel is rolled back and the page stays
        // as it was.
        FlowLayoutPanel a = new FlowLayoutPanel { Width = 1000, Height = 65 }; a.Controls.Add(Btn("Yeni işlem", delegate { EntryEditor(menu); }, true)); a.Controls.Add(Btn("Belge işlem geçmişi", DocumentHistoryList, false)); a.Controls.Add(Btn("Kaydı incele", delegate { if (g.SelectedRows.Count == 0) throw new Exception("Kayıt seçiniz."); MessageBox.Show(data.AuditText(g.SelectedRows[0].Cells[0].Value.ToString()), "Denetim kaydı"); }, false)); a.Controls.Add(Btn("İptal et", delegate { if (g.SelectedRows.Count == 0) throw new Exception("Kayıt seçiniz."); if (Commit(delegate { data.Cancel(g.SelectedRows[0].Cells[0].Value.ToString()); })) Register(menu); }, false)); f.Controls.Add(a);
        // Cash and bank totals add up the balances of every finance card of each kind, not the two
        // fixed accounts used on the dashboard.
        if (menu == "Banka hesapları" || menu == "Kasa hareketleri") f.Controls.Add(L("Kasa net: " + data.FinanceCards.Where(x => x.Kind == "Kasa").Sum(x => data.CardBalance(x.Id)).ToString("N2") + " ₺  /  Banka net: " + data.FinanceCards.Where(x => x.Kind == "Banka").Sum(x => data.CardBalance(x.Id)).ToString("N2") + " ₺", 17));
        if (menu == "Üretim") f.Controls.Add(L("", 10)); if (menu == "Genel muhasebe") f.Controls.Add(Btn("Hesap hareket özeti / mizan", LedgerView, false));
    }
    /// <summary>
    /// Dialog for a new non-document entry. Which fields exist is decided once, from the type
    /// selected when the dialog opens.
    /// </summary>
    void EntryEditor(string menu)
    {
        // Sales and purchases have their own document editor, so this dialog never builds those
        // forms.
        if (menu == "Satış belgeleri" || menu == "Satın alma belgeleri") { DocumentEditor(menu); return; }
        using (Form form = Editor("Yeni işlem / " + menu))
        {
            FlowLayoutPanel f = Flow(form, true);
            // Refund types are kept out of the choices. The later account logic still handles them
            // if they arrive.
            ComboBox type = Select(f, "İşlem türü", Types(menu).Where(x => x != "İade ödemesi" && x != "Tedarikçi iade tahsilatı").ToArray()); string initial = type.Text;
            DateTimePicker docDate = new TurkishDateTimePicker { Width = 300, Format = DateTimePickerFormat.Short, Value = DateTime.Today, MaxDate = DateTime.Today }; f.Controls.Add(L("", 10)); f.Controls.Add(docDate);
            ComboBox party = null, item = null, from = null, to = null, material = null, debit = null, credit = null; NumericUpDown qty = null, price = null, amount = null, matqty = null;
            if (new[] { "Satış", "Alış", "Tahsilat", "Ödeme" }.Contains(initial)) party = Select(f, "Cari hesap", data.Parties.Select(x => x.Id + " | " + x.Name).ToArray());
            if (new[] { "Satış", "Alış", "Depo transferi", "Üretim" }.Contains(initial)) { item = Select(f, initial == "Üretim" ? "Üretilecek mamul" : "Ürün", data.Items.Select(x => x.Id + " | " + x.Name).ToArray()); qty = Number(f, "Miktar", 1, 0.01m, 1000000); }
            if (initial == "Satış" || initial == "Alış") price = Number(f, "Birim fiyat (vergi ayrıştırılmaz)", 0, 0, 100000000);
            if (initial == "Satış" || initial == "Depo transferi" || initial == "Üretim") from = Select(f, "Kaynak depo", DepotOptions());
            if (initial == "Alış" || initial == "Depo transferi" || initial == "Üretim") to = Select(f, "Hedef depo", DepotOptions());
            // Sets the target to the second depot so that source and target differ by default.
            // This needs at least two depot options.
            if (initial == "Depo transferi") to.SelectedIndex = 1;
            if (initial == "Üretim") { material = Select(f, "Tüketilecek hammadde", data.Items.Select(x => x.Id + " | " + x.Name).ToArray()); matqty = Number(f, "Toplam hammadde tüketimi", 1, 0.01m, 1000000); }
            if (new[] { "Tahsilat", "Ödeme", "Banka yatırma", "Banka çekme", "Muhasebe fişi" }.Contains(initial)) amount = Number(f, "Tutar (₺)", 0, 0, 1000000000);
            // Debit and credit offer the same accounts. Credit starts on the second one so the two
            // sides differ by default, which needs at least two choices.
            if (initial == "Muhasebe fişi") { debit = Select(f, "Borç hesabı", BusinessData.ManualAccounts.Concat(data.FinanceCards.Where(x => x.Kind == "Kasa" || x.Kind == "Banka").Select(x => x.Id)).Distinct().ToArray()); credit = Select(f, "Alacak hesabı", BusinessData.ManualAccounts.Concat(data.FinanceCards.Where(x => x.Kind == "Kasa" || x.Kind == "Banka").Select(x => x.Id)).Distinct().ToArray()); credit.SelectedIndex = 1; }
            ComboBox money = null, cashAccount = null, bankAccount = null;
            // Only the money-account list follows later type changes. Card collections switch it
            // to POS accounts with the default POS preselected, and other types use cash accounts.
            if (new[] { "Tahsilat", "Ödeme", "Kart tahsilatı" }.Contains(initial)) { money = Select(f, "İşlemin hesabı", FinanceOptions(type.Text == "Kart tahsilatı" ? "POS" : "Kasa")); ChooseKey(money, type.Text == "Kart tahsilatı" ? data.DefaultPos : data.DefaultCash); type.SelectedIndexChanged += delegate { money.Items.Clear(); money.Items.AddRange(FinanceOptions(type.Text == "Kart tahsilatı" ? "POS" : "Kasa")); ChooseKey(money, type.Text == "Kart tahsilatı" ? data.DefaultPos : data.DefaultCash); }; }
            if (initial == "Banka yatırma" || initial == "Banka çekme") { cashAccount = Select(f, "Kasa hesabı", FinanceOptions("Kasa")); ChooseKey(cashAccount, data.DefaultCash); bankAccount = Select(f, "Banka hesabı", FinanceOptions("Banka")); ChooseKey(bankAccount, data.DefaultBank); }
            // The lot/serial readers return null when their field was never built.
            Func<TraceSelection> trace = () => null, materialTrace = () => null; if (item != null) trace = RawTraceFields(f, "Ürün seri / lot (yalnız takipli ürünlerde)", null); if (material != null) materialTrace = RawTraceFields(f, "Hammadde seri / lot", null);
            TextBox note = Field(f, "Açıklama", ""); note.MaxLength = 1000; f.Controls.Add(Btn("İşlemi kaydet", delegate {
                // As the voucher call shows, the last two AddEntry arguments are the debit
                // account, then the credit account. A bank deposit debits the bank and credits the
                // cash account, and a withdrawal does the opposite. Collections put the money
                // account on the debit side and payments put it on the credit side. An unsupported
                // menu throws inside Commit, which rolls back and shows the message. On success
                // the dialog closes and the register is rebuilt.
                if (Commit(delegate { switch (menu) { case "Kasa hareketleri": case "Banka hesapları": if (type.Text == "Muhasebe fişi") data.AddEntry(type.Text, "", "", amount.Value, 0, note.Text, 0, docDate.Value.Date, debit.Text, credit.Text); else if (type.Text == "Banka yatırma") data.AddEntry(type.Text, "", "", amount.Value, 0, note.Text, 0, docDate.Value.Date, Key(bankAccount), Key(cashAccount)); else if (type.Text == "Banka çekme") data.AddEntry(type.Text, "", "", amount.Value, 0, note.Text, 0, docDate.Value.Date, Key(cashAccount), Key(bankAccount)); else { string key = Key(money); data.AddEntry(type.Text, Key(party), "", amount.Value, 0, note.Text, 0, docDate.Value.Date, (type.Text == "Tahsilat" || type.Text == "Kart tahsilatı" || type.Text == "İade ödemesi") ? key : "", (type.Text == "Ödeme" || type.Text == "Tedarikçi iade tahsilatı") ? key : ""); } break; case "Üretim": data.AddProduction(item.Text.Split('|')[0].Trim(), qty.Value, Key(from), Key(to), material.Text.Split('|')[0].Trim(), matqty.Value, note.Text, docDate.Value.Date, trace(), materialTrace()); break; case "Depo hareketleri": data.AddTransfer(item.Text.Split('|')[0].Trim(), qty.Value, Key(from), Key(to), type.Text, note.Text, docDate.Value.Date, trace()); break; default: throw new Exception("Bu ekran işlem kaydı açmaz."); } })) { form.Close(); Register(menu); }
            }, true)); form.ShowDialog(this);
        }
    }
    /// <summary>
    /// Takes the code before the first bar, so "C001 | Demo" gives "C001". It returns an empty
    /// string for a missing combo or one with no selection.
    /// </summary>
    string Key(ComboBox c) { return c != null && c.SelectedItem != null ? c.Text.Split('|')[0].Trim() : ""; }
    void LedgerView()
    {
        FlowLayoutPanel f = Page("Hesap hareket özeti"); DataGridView g = Table(new[] { "Hesap", "Borç hareketi", "Alacak hareketi", "Net" }, 360);
        // For each ledger account, sums the debit and credit book rows separately. Net is debit
        // minus credit, so 500 debit and 200 credit gives 300.
        foreach (string a in data.LedgerAccountIds()) { decimal d = data.BookRows().Where(x => x.Account == a).Sum(x => x.Debit), c = data.BookRows().Where(x => x.Account == a).Sum(x => x.Credit); g.Rows.Add(a, d.ToString("N2"), c.ToString("N2"), (d - c).ToString("N2")); }
        f.Controls.Add(g); f.Controls.Add(L("", 10));
    }
    /// <summary>
    /// Service list, newest first, with add and edit buttons that open ServiceEditor.
    /// </summary>
    void PriorServiceList()
    {
        FlowLayoutPanel f = Page("Teknik servis"); DataGridView g = Table(new[] { "Kayıt", "Tarih", "Müşteri", "Cihaz", "Seri / IMEI", "Durum" }, 330);
        // A service whose party card no longer exists still appears, with a blank customer name.
        foreach (ServiceCard s in data.Services.OrderByDescending(x => x.Date)) { PartyCard p = data.Parties.FirstOrDefault(x => x.Id == s.Party); g.Rows.Add(s.Id, s.Date.ToString("dd.MM.yyyy"), p == null ? "" : p.Name, s.Device, s.Serial, s.Status); }
        f.Controls.Add(g); f.Controls.Add(Btn("CSV dışa aktar", delegate { SaveCsv("Teknik Servis", Export(g)); }, false)); FlowLayoutPanel a = new FlowLayoutPanel { Width = 1000, Height = 60 };
        a.Controls.Add(Btn("Cihaz kabul", delegate { ServiceEditor(null); }, true));
        a.Controls.Add(Btn("Düzenle / durum", delegate { if (g.SelectedRows.Count == 0) throw new Exception("Servis kaydı seçiniz."); ServiceEditor(data.Services.First(x => x.Id == g.SelectedRows[0].Cells[0].Value.ToString())); }, false)); f.Controls.Add(a); f.Controls.Add(L("", 10));
    }
    void LegacyServiceEditor(ServiceCard card)
    {
        using (Form form = Editor("Servis kabul / takip"))
        {
            FlowLayoutPanel f = Flow(form, true);
            // Preselects the card's customer by matching the "code |" prefix. If none matches, the
            // first customer stays selected.
            ComboBox party = Select(f, "Müşteri", data.Parties.Select(x => x.Id + " | " + x.Name).ToArray()); if (card != null) foreach (string item in party.Items) if (item.StartsWith(card.Party + " |")) { party.SelectedItem = item; break; }
            TextBox device = Field(f, "Cihaz *", card == null ? "" : card.Device), serial = Field(f, "Seri / IMEI", card == null ? "" : card.Serial), fault = Field(f, "Bildirilen arıza *", card == null ? "" : card.Fault);
            ComboBox status = Select(f, "Durum", new[] { "Kabul edildi", "İncelemede", "Parça bekliyor", "İşlemde", "Teslime hazır", "Teslim edildi" }); if (card != null) status.SelectedItem = card.Status; TextBox note = Field(f, "İşlem notu", card == null ? "" : card.Note);
            // Adds a new service or updates the existing one by id. The customer code comes from
            // the text before the bar. After a successful save the dialog closes and the service
            // page is rebuilt.
            f.Controls.Add(Btn("Kaydet", delegate { if (Commit(delegate { if (card == null) data.AddService(party.Text.Split('|')[0].Trim(), device.Text, serial.Text, fault.Text, status.Text, note.Text); else data.UpdateService(card.Id, party.Text.Split('|')[0].Trim(), device.Text, serial.Text, fault.Text, status.Text, note.Text); })) { form.Close(); Service(); } }, true)); form.ShowDialog(this);
        }
    }
}
