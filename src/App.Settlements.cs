/*
 * Builds the WinForms screens for party statements, matching payments to sales or purchase
 * documents, customer and supplier advances, period locks and module plan tables, plus helpers
 * that apply a saved printer profile to a print job. Each page method creates a page with Page,
 * fills grids from the shared data object, and wires buttons whose actions pass the selected row's
 * first cell or a dialog's selection to a data method inside Execute. The editor dialogs read
 * their choices back from Select and Number controls. Printing maps an entry type to a print kind,
 * looks up the profile stored for that kind and applies it only after ValidPrintProfile accepts
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
partial class App : Form
{
    /// <summary>
    /// Builds a statement page for one party: two date pickers, a summary label and a seven-column
    /// grid, all refilled by the refresh action from data.PartyLedger for the chosen range.
    /// </summary>
    private void PartyStatement(PartyCard p)
    {
        var page = Page("Ekstre / " + p.Id);
        page.Controls.Add(L(p.Name + " / " + p.Type, 20));
        var toolbar = new FlowLayoutPanel { Width = 1050, Height = 60 };
        // The start date is the earliest business day in the party's activity. DefaultIfEmpty
        // supplies today when the party has no activity, so Min does not throw on an empty
        // sequence.
        DateTime start = data.PartyActivity(p.Id).Select(x => BusinessData.BusinessDay(x.Date)).DefaultIfEmpty(DateTime.Today).Min();
        var from = new TurkishDateTimePicker { Format = DateTimePickerFormat.Short, Width = 135, Value = start, Name = "EkstreBaslangic" };
        var to = new TurkishDateTimePicker { Format = DateTimePickerFormat.Short, Width = 135, Value = DateTime.Today, Name = "EkstreBitis" };
        toolbar.Controls.Add(L("", 11)); toolbar.Controls.Add(from); toolbar.Controls.Add(L("", 11)); toolbar.Controls.Add(to);
        page.Controls.Add(toolbar);
        var summary = L("", 12); page.Controls.Add(summary);
        // Splitting "Tarih" on a tab yields that single header, and the comma list adds six more,
        // giving seven columns that match the seven values added per row below.
        var g = Table("Tarih".Split('\t').Concat("Belge / kayıt,Tür,Borç (₺),Alacak (₺),Bakiye (₺),Açıklama".Split(',')).ToArray(), 350); page.Controls.Add(g);
        Action refresh = () =>
        {
            g.Rows.Clear();
            PartyLedgerResult ledger;
            // If the ledger call throws, the message is shown and refresh stops with the grid
            // already cleared and the summary left as it was.
            try { ledger = data.PartyLedger(p.Id, from.Value, to.Value); } catch (Exception ex) { MessageBox.Show(ex.Message, "Cari ekstresi"); return; }
            foreach (var row in ledger.Rows)
            {
                var e = row.Entry;
                // When DocumentNo is null the column shows the type plus at most the first eight
                // characters of the id; Math.Min keeps Substring from throwing on shorter ids, so
                // an id "abc" gives "Satış / abc".
                g.Rows.Add(BusinessData.BusinessDay(e.Date).ToString("dd.MM.yyyy"), e.DocumentNo ?? e.Type + " / " + e.Id.Substring(0, Math.Min(8, e.Id.Length)), e.Type, row.Debit.ToString("N2"), row.Credit.ToString("N2"), row.Balance.ToString("N2"), e.Note);
            }
            summary.Text = "Devreden: " + ledger.Opening.ToString("N2") + " ₺ • Borç: " + ledger.Debit.ToString("N2") + " ₺ • Alacak: " + ledger.Credit.ToString("N2") + " ₺ • Net bakiye: " + ledger.Closing.ToString("N2") + " ₺";
        };
        // Exports the displayed cell text, so amounts keep their N2 formatting. Each cell is
        // wrapped in quotes with inner quotes doubled, cells are joined by semicolons, and
        // UTF8Encoding(true) writes a byte order mark. An empty grid exports nothing.
        Action csv = () => { if (g.Rows.Count == 0) return; var file = new SaveFileDialog { FileName = "cari_ekstresi_" + p.Id + ".csv", Filter = "CSV dosyası|*.csv" }; if (file.ShowDialog(this) != DialogResult.OK) return; var sb = new StringBuilder(); sb.AppendLine("Tarih;Belge;Tür;Borç;Alacak;Bakiye;Açıklama"); foreach (DataGridViewRow r in g.Rows) sb.AppendLine(string.Join(";", r.Cells.Cast<DataGridViewCell>().Select(c => '"' + (c.Value ?? "").ToString().Replace("\"", "\"\"") + '"'))); File.WriteAllText(file.FileName, sb.ToString(), new UTF8Encoding(true)); MessageBox.Show("Ekstre CSV olarak kaydedildi."); };
        // Changing the pickers does not reload the grid; the list button reruns refresh with the
        // current picker values.
        toolbar.Controls.Add(Btn("Listele", refresh));
        var exportStatement = Btn("CSV dışa aktar", csv); exportStatement.MinimumSize = new Size(155, 40); toolbar.Controls.Add(exportStatement);
        // The first refresh fills the grid for the default range from the earliest activity to
        // today.
        refresh(); page.Controls.Add(L("", 10));
    }
    /// <summary>
    /// Labels a document from its first entry: the document number, or the type plus up to eight
    /// key characters, then the party name. The party is matched by id or by name, and First throws
    /// if neither matches, as does entries[0] when the document has no entries.
    /// </summary>
    private string DocumentLabel(string key)
    {
        var entries = data.DocumentEntries(key);
        return (entries[0].DocumentNo ?? entries[0].Type + " / " + key.Substring(0, Math.Min(8, key.Length))) + " | " + data.Parties.First(x => x.Id == entries[0].Party || x.Name == entries[0].Party).Name;
    }
    private string[] DocumentOptions()
    {
        // Offers one option per distinct document key among non-cancelled sales and purchases,
        // formatted as key, a bar, then the label.
        return data.Entries.Where(x => !x.Cancelled && (x.Type == "Satış" || x.Type == "Alış")).Select(data.DocumentKey).Distinct().Select(k => k + " | " + DocumentLabel(k)).ToArray();
    }
    /// <summary>
    /// Lists open documents and existing settlements, with buttons to allocate a payment, show a
    /// document's history, cancel a settlement or export the settlement grid.
    /// </summary>
    private void SettlementPage()
    {
        var page = Page("Belge ödeme eşleştirme");
        page.Controls.Add(L("Bir tahsilat/ödemeyi en az bir satış veya alış belgesine bağlayın. Bağlantı kalıcıdır; eksik ve fazla eşleştirme sunucu tarafından reddedilir.", 12));
        var docs = Table("Belge kimliği,Belge / Cari,Yön,Açık tutar,Belge alacağı".Split(','), 230);
        foreach (var key in data.Entries.Where(x => !x.Cancelled && (x.Type == "Satış" || x.Type == "Alış")).Select(data.DocumentKey).Distinct())
        {
            var balance = data.DocumentBalance(key);
            // The signed balance is split across two columns: a positive balance is the open
            // amount and a negative one is shown as document credit, so a balance of -25 shows
            // 0.00 and 25.00.
            docs.Rows.Add(key, DocumentLabel(key), data.DocumentEntries(key)[0].Type, Math.Max(0, balance).ToString("N2"), Math.Max(0, -balance).ToString("N2"));
        }
        page.Controls.Add(docs);
        page.Controls.Add(Btn("Ödemeyi belgeye eşleştir", AllocateEditor, true));
        // The first cell holds the document key, which is what the history view receives.
        page.Controls.Add(Btn("Seçili belgenin işlem geçmişi", () => { if (docs.SelectedRows.Count > 0) ShowDocumentHistory(docs.SelectedRows[0].Cells[0].Value.ToString()); }));
        page.Controls.Add(L("Mevcut eşleştirmeler", 15));
        var history = Table("Kimlik,Tarih,Ödeme,Belge,Tutar,Durum".Split(','), 220);
        // Settlements are listed newest first by creation time, and cancelled ones stay in the
        // list marked as cancelled.
        foreach (var s in data.Settlements.OrderByDescending(x => x.CreatedUtc)) history.Rows.Add(s.Id, BusinessData.BusinessDay(s.Date).ToString("dd.MM.yyyy"), s.Payment, s.Document, s.Amount, s.Cancelled ? "İptal" : "Etkin");
        page.Controls.Add(history);
        // Cancellation runs only when the reason dialog returns a non-null answer; the settlement
        // id comes from the selected row's first cell.
        page.Controls.Add(Btn("Eşleştirmeyi iptal et", () => { if (history.SelectedRows.Count > 0 && DecisionDialog("Belge eşleştirmesi", "İptal gerekçesi") != null) { Execute(() => data.CancelSettlement(history.SelectedRows[0].Cells[0].Value.ToString()), "Eşleştirme iptal edildi."); } }));
        page.Controls.Add(L("", 10));
        page.Controls.Add(Btn("CSV aktar", () => ExportGrid(history, "cari_belge_eslestirmeleri")));
    }
    private void AllocateEditor()
    {
        using (var dialog = Editor("Ödemeyi belgeye bağla"))
        {
            var layout = Flow(dialog, true);
            // Candidate payments are non-cancelled collections, card collections and payments that
            // still have a positive unallocated amount.
            var payments = data.Entries.Where(x => !x.Cancelled && new[] { "Tahsilat", "Kart tahsilatı", "Ödeme" }.Contains(x.Type) && data.Unallocated(x.Id) > 0).ToList();
            // Returning here skips ShowDialog, and the using block still disposes the dialog.
            if (payments.Count == 0) { MessageBox.Show("Eşleştirilmemiş tahsilat/ödeme yok."); return; }
            // Each item starts with the entry id followed by a space. Later code recovers the id
            // by splitting on a space and taking the first token, which depends on ids containing
            // no spaces.
            var payment = Select(layout, "Tahsilat / ödeme", payments.Select(x => x.Id + " | " + x.Type + " / " + data.Parties.First(p => p.Id == x.Party || p.Name == x.Party).Name + " / kalan " + data.Unallocated(x.Id).ToString("N2")).ToArray());
            var document = Select(layout, "Belge", DocumentOptions());
            var amount = Number(layout, "Eşleştirilecek tutar", 0, 0, 1000000000);
            var info = L("", 11); layout.Controls.Add(info);
            Action update = () =>
            {
                // The document balance is clamped at zero, so a document that is already in credit
                // allows no allocation.
                var doc = Key(document); decimal open = Math.Max(0, data.DocumentBalance(doc));
                decimal docAmount = data.DocumentEntries(doc).Sum(x => x.Amount);
                decimal pay = data.Entries.First(x => x.Id == payment.SelectedItem.ToString().Split(' ')[0]).Amount;
                // The allowed amount is the smallest of the document's open amount, the payment's
                // unallocated amount and the payment's full amount. For example, open 400,
                // unallocated 250 and payment 300 give a maximum of 250.
                amount.Maximum = Math.Min(Math.Min(open, data.Unallocated(payment.SelectedItem.ToString().Split(' ')[0])), pay);
                info.Text = "Belge tutarı: " + docAmount.ToString("N2") + " ₺ • Kalan: " + open.ToString("N2") + " ₺ • Ödeme fazlası eşleştirilemez.";
            };
            // Update runs whenever either selection changes, and once at the start so the maximum
            // and info text match the default selections.
            payment.SelectedIndexChanged += (_, __) => update(); document.SelectedIndexChanged += (_, __) => update(); update();
            // The allocation is dated with the current local time, not with the payment's date.
            layout.Controls.Add(Btn("Eşleştirmeyi kaydet", () => Execute(() => data.Allocate(payment.SelectedItem.ToString().Split(' ')[0], Key(document), amount.Value, DateTime.Now), "Eşleştirme kaydedildi.", dialog), true));
            dialog.ShowDialog(this);
        }
    }
    private void AdvancePage()
    {
        var page = Page("Avanslar");
        page.Controls.Add(L("Müşteri/tedarikçi avansı ve aktif/pasif karşılığı kesintisiz bir muhasebe kaydıyla oluşturulur. İade, belgeye mahsup veya iptal kalan avansı korur.", 12));
        page.Controls.Add(L("", 10));
        var g = Table("Kimlik,Tarih,Tür,Cari,Tutar,Kullanılmayan,Durum".Split(','), 280);
        // Cancelled advances are still listed, with a dash instead of an unused amount.
        foreach (var e in data.Entries.Where(x => x.Type == "Müşteri avansı" || x.Type == "Tedarikçi avansı"))
            g.Rows.Add(e.Id, BusinessData.BusinessDay(e.Date).ToString("dd.MM.yyyy"), e.Type, data.Parties.First(x => x.Id == e.Party || x.Name == e.Party).Name, e.Amount, e.Cancelled ? "—" : data.AdvanceRemaining(e.Id).ToString("N2"), e.Cancelled ? "İptal" : "Etkin");
        page.Controls.Add(g);
        var actions = new FlowLayoutPanel { Width = 1000, Height = 105, WrapContents = true };
        actions.Controls.Add(Btn("Müşteri avansı al", () => AdvanceEditor(true), true));
        actions.Controls.Add(Btn("Tedarikçiye avans ver", () => AdvanceEditor(false)));
        actions.Controls.Add(Btn("Belgeye mahsup et", () => { if (g.SelectedRows.Count > 0 && ValueDialog("Avans ID", g.SelectedRows[0].Cells[0].Value) == null) ApplyAdvanceEditor(g.SelectedRows[0].Cells[0].Value.ToString()); }));
        actions.Controls.Add(Btn("Kalan avansı iade et/al", () => { if (g.SelectedRows.Count > 0 && ValueDialog("Avans ID", g.SelectedRows[0].Cells[0].Value) == null) RefundAdvanceEditor(g.SelectedRows[0].Cells[0].Value.ToString()); }));
        actions.Controls.Add(Btn("Avansı iptal et", () => { if (g.SelectedRows.Count > 0 && DecisionDialog("Avans iptali", "İptal gerekçesi") != null) Execute(() => data.Cancel(g.SelectedRows[0].Cells[0].Value.ToString()), "Avans iptal edildi."); }));
        page.Controls.Add(actions);
        var history = Table("Kimlik,Tarih,Tür,Kaynak avans,Belge,Tutar,Durum".Split(','), 200);
        // Lists entries that point back to an advance through AdvanceOf, such as the refunds
        // posted by RefundAdvanceEditor.
        foreach (var e in data.Entries.Where(x => !string.IsNullOrEmpty(x.AdvanceOf))) history.Rows.Add(e.Id, BusinessData.BusinessDay(e.Date).ToString("dd.MM.yyyy"), e.Type, e.AdvanceOf, e.SettlementDocument, e.Amount, e.Cancelled ? "İptal" : "Etkin");
        page.Controls.Add(history);
        page.Controls.Add(Btn("Seçili avans kullanımını iptal et", () => { if (history.SelectedRows.Count > 0 && DecisionDialog("Avans kullanım iptali", "İptal gerekçesi") != null) Execute(() => data.Cancel(history.SelectedRows[0].Cells[0].Value.ToString()), "Avans kullanımı iptal edildi."); }));
    }
    /// <summary>
    /// The customer flag picks both the dialog wording and the entry type, either customer advance
    /// or supplier advance.
    /// </summary>
    private void AdvanceEditor(bool customer)
    {
        // Without a party card the party list would be empty, so the dialog is not opened.
        if (data.Parties.Count == 0) { MessageBox.Show("Önce cari kart oluşturun."); return; }
        using (var dialog = Editor(customer ? "Müşteri avansı" : "Tedarikçi avansı"))
        {
            var form = Flow(dialog, true);
            var party = Select(form, "Cari", data.Parties.Select(x => x.Id + " | " + x.Name).ToArray());
            var cash = Select(form, customer ? "Paranın girdiği hesap" : "Paranın çıktığı hesap", FinanceOptions("Nakit/banka"));
            var amount = Number(form, "Avans tutarı", 0, 0, 1000000000); var note = Field(form, "Açıklama", "");
            // A new advance gets a fresh 32-character hex id from Guid "N" format, the party and
            // finance account chosen by Key, and a trimmed note.
            form.Controls.Add(Btn("Avansı kaydet", () => Execute(() => data.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = customer ? "Müşteri avansı" : "Tedarikçi avansı", Date = DateTime.Now, Party = Key(party), FinanceAccount = Key(cash), Amount = amount.Value, Note = note.Text.Trim() }), "Avans kaydedildi.", dialog), true));
            dialog.ShowDialog(this);
        }
    }
    /// <summary>
    /// The remaining advance is read before the dialog opens, and a failure shows its message and
    /// opens nothing. That remaining amount is both the default and the upper limit of the offset,
    /// while the document side is left to data.ApplyAdvance.
    /// </summary>
    private void ApplyAdvanceEditor(string id)
    {
        decimal remaining;
        try { remaining = data.AdvanceRemaining(id); } catch (Exception exception) { MessageBox.Show(exception.Message); return; }
        using (var dialog = Editor("Avansı belgeye mahsup et"))
        {
            var form = Flow(dialog, true);
            var document = Select(form, "Belge", DocumentOptions());
            var amount = Number(form, "Mahsup tutarı", remaining, 0, remaining);
            form.Controls.Add(L("Kalan avans: " + remaining.ToString("N2") + " ₺. Belgenin açık tutarı da sunucuda kontrol edilir.", 10));
            form.Controls.Add(Btn("Mahsubu kaydet", () => Execute(() => data.ApplyAdvance(id, Key(document), amount.Value, DateTime.Now), "Avans belgeye mahsup edildi.", dialog), true));
            dialog.ShowDialog(this);
        }
    }
    private void RefundAdvanceEditor(string id)
    {
        decimal remaining;
        try { remaining = data.AdvanceRemaining(id); } catch (Exception exception) { MessageBox.Show(exception.Message); return; }
        using (var dialog = Editor("Kullanılmayan avans iadesi"))
        {
            var form = Flow(dialog, true);
            // The source advance's type decides whether the refund is posted as a customer or a
            // supplier advance refund.
            var source = data.Entries.First(x => x.Id == id);
            var finance = Select(form, "İade hesabı", FinanceOptions("Nakit/banka"));
            var amount = Number(form, "İade tutarı", remaining, 0, remaining);
            // The refund entry is linked to its advance only through AdvanceOf and sets no Party
            // field. Its amount is capped at the remaining advance by the Number control above.
            form.Controls.Add(Btn("İadeyi kaydet", () => Execute(() => data.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = source.Type == "Müşteri avansı" ? "Müşteri avans iadesi" : "Tedarikçi avans iadesi", AdvanceOf = id, Date = DateTime.Now, FinanceAccount = Key(finance), Amount = amount.Value, Note = "Kullanılmayan avans iadesi" }), "Avans iadesi kaydedildi.", dialog), true));
            dialog.ShowDialog(this);
        }
    }
    private void PeriodPage()
    {
        var page = Page("Dönem kilidi");
        // The lock date shown is the value of data.LockedThrough, and a null value means no period
        // is locked.
        var locked = data.LockedThrough();
        page.Controls.Add(L(locked.HasValue ? "Kilitli tarih: " + locked.Value.ToString("dd.MM.yyyy") + " ve öncesi" : "Kilitli dönem yok", 18));
        var g = Table("Tarih,İşlem,Dönem sonu,Gerekçe,Kullanıcı".Split(','), 300);
        foreach (var e in data.PeriodLocks) g.Rows.Add(e.Utc.ToLocalTime(), e.Action, BusinessData.BusinessDay(e.Through).ToString("dd.MM.yyyy"), e.Reason, e.Actor);
        page.Controls.Add(g);
        // MaxDate stops a lock date later than today from being chosen.
        var date = new TurkishDateTimePicker { Width = 300, MaxDate = DateTime.Today, Value = DateTime.Today };
        page.Controls.Add(L("", 10)); page.Controls.Add(date);
        var reason = Field(page, "Kapatma / yeniden açma gerekçesi", "");
        // A blank reason is passed unchanged. Otherwise it is trimmed and Stamp() is appended in
        // brackets, so "Yıl sonu" becomes "Yıl sonu [stamp]".
        page.Controls.Add(Btn("Dönemi kilitle", () => Execute(() => data.LockPeriod(date.Value, string.IsNullOrWhiteSpace(reason.Text) ? reason.Text : reason.Text.Trim() + " [" + Stamp() + "]"), "Dönem kilitlendi."), true));
        // Reopening passes the dialog's reason and runs only when that reason is not null.
        page.Controls.Add(Btn("Son kilidi gerekçeyle aç", () => { string why = DecisionDialog("Dönem kilidi", "Yeniden açma gerekçesi"); if (why != null) Execute(() => data.ReopenPeriod(why), "Dönem kilidi kaldırıldı."); }));
        page.Controls.Add(L("", 10));
    }
    /// <summary>
    /// Shows a fixed table of operations and their planned scope for a named module, and any
    /// unknown name falls back to the production and recipe rows.
    /// </summary>
    private void ProPlan(string name)
    {
        var page = Page(name);
        page.Controls.Add(L("Bu ekran seçili ticari modülün tamamlanmış iş tabanını gösterir. Aynı menüden özel belge, fiş, mizan, anket ve inceleme alanlarına doğrudan geçebilirsiniz.", 14));
        var plans = new Dictionary<string, string[][]>
        {
            {"Satış belgeleri", new[] { new[] { "Teklif", "Müşteri, ürün, fiyat ve geçerlilik" }, new[] { "Sipariş", "Onay, stok rezervasyonu ve sevk takibi" }, new[] { "İrsaliye / fatura", "Belge ilişkisi, satırlar, indirim ve vergi" }, new[] { "İade", "Asıl belge ve stok ilişkisi" } }},
            {"Satın alma belgeleri", new[] { new[] { "Talep", "İhtiyaç listesi ve onay" }, new[] { "Alış siparişi", "Tedarikçi ve beklenen teslim" }, new[] { "Alış faturası", "Maliyet ve stok girişi" } }},
            {"Depo hareketleri", new[] { new[] { "Depo transferi", "Kaynak ve hedef depo" }, new[] { "Sayım", "Fiili stok ve farklar" }, new[] { "Seri / lot", "İzlenebilir stok kayıtları" } }},
            {"Banka hesapları", new[] { new[] { "Hesap kartları", "Banka, şube ve para birimi" }, new[] { "Havale / EFT", "Cari hesapla ilişkilendirme" }, new[] { "Mutabakat", "Hareket eşleştirme ve kontrol" } }},
            {"Genel muhasebe", new[] { new[] { "Hesap planı", "Hesaplar ve alt hesaplar" }, new[] { "Muhasebe fişleri", "Borç / alacak denkliği ve belge izi" }, new[] { "Mizan", "Dönem ve hesap filtreleri" }, new[] { "Dönem kapanışı", "Yetki, kayıt kilidi ve kontrol" } }},
            {"Üretim / reçete", new[] { new[] { "Ürün reçetesi", "Hammadde ve operasyonlar" }, new[] { "Üretim emri", "Planlama ve iş istasyonları" }, new[] { "Malzeme tüketimi", "Depo ve hammadde ilişkisi" }, new[] { "Maliyet", "İşçilik, malzeme ve genel gider" } }}
        };
        // The null check comes first because Dictionary.TryGetValue throws on a null key.
        string[][] rows; if (name == null || !plans.TryGetValue(name, out rows)) rows = plans["Üretim / reçete"];
        // Each row is a two-element string array, which Rows.Add takes as its params array to fill
        // both columns.
        var g = Table("İşlem,Planlanan kapsam".Split(','), 260); foreach (var r in rows) g.Rows.Add(r);
        page.Controls.Add(g); page.Controls.Add(L("", 11)); page.Controls.Add(Btn("Çalışma masasına dön", Home));
    }
    /// <summary>
    /// Accepts a profile only when printer and paper names are present and within length limits,
    /// the orientation is one of the two known values, the width is 10 to 1000 and the height is 10
    /// to 3000.
    /// </summary>
    private bool ValidPrintProfile(PrintProfile p)
    {
        return p != null && p.Printer != null && p.Printer.Length <= 300 && p.Paper != null && p.Paper.Length <= 200 && (p.Direction == "Dikey" || p.Direction == "Yatay") && p.Width >= 10 && p.Width <= 1000 && p.Height >= 10 && p.Height <= 3000;
    }
    /// <summary>
    /// Any type not matched below, including purchases, falls through to the shipment or packing
    /// list kind.
    /// </summary>
    private string PrintKind(Entry e)
    {
        if (e.Type == "Satış") return "Satış fişi";
        if (e.Type == "Tahsilat" || e.Type == "Kart tahsilatı") return "Tahsilat makbuzu";
        if (e.Type == "Ödeme") return "Ödeme makbuzu";
        if (e.Type == "Satış iadesi" || e.Type == "Alış iadesi") return "İade fişi";
        return "Sevk / paket listesi";
    }
    private void ApplyRecordedPrinter(PrintDocument document, string kind)
    {
        if (kind == null) return;
        // Profiles are stored per print kind under the "printer:" prefix.
        var profile = Preferences.Get<PrintProfile>("printer:" + kind);
        if (!ValidPrintProfile(profile)) return;
        // The saved printer is used only if it is currently installed; otherwise the document
        // keeps its existing printer.
        if (!string.IsNullOrEmpty(profile.Printer) && PrinterSettings.InstalledPrinters.Cast<string>().Contains(profile.Printer)) document.PrinterSettings.PrinterName = profile.Printer;
        // Page settings are changed only when the chosen printer's settings are valid.
        if (!document.PrinterSettings.IsValid) return;
        document.DefaultPageSettings.Landscape = profile.Direction == "Yatay";
        // The "Sürücü: " prefix is eight characters, so Substring(8) leaves the driver's paper
        // name.
        var driverName = profile.Paper.StartsWith("Sürücü: ", StringComparison.Ordinal) ? profile.Paper.Substring(8) : profile.Paper;
        // A driver paper size whose name matches case-insensitively takes priority over the
        // built-in sizes.
        var driverPaper = document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(x => string.Equals(x.PaperName, driverName, StringComparison.OrdinalIgnoreCase));
        if (driverPaper != null) document.DefaultPageSettings.PaperSize = driverPaper;
        else if (profile.Paper == "Termal 58 mm" || profile.Paper == "Termal 80 mm" || profile.Paper == "Özel ölçü (mm)")
        {
            decimal w = profile.Paper == "Termal 58 mm" ? 58 : profile.Paper == "Termal 80 mm" ? 80 : profile.Width;
            // PaperSize takes hundredths of an inch, so millimetres are multiplied by 100 and
            // divided by 25.4. For 80 mm thermal paper with a 200 mm height, this gives 315 by
            // 787.
            document.DefaultPageSettings.PaperSize = new PaperSize("SysaNix özel ölçü", (int)Math.Round(w * 100 / 25.4M), (int)Math.Round(profile.Height * 100 / 25.4M));
        }
    }
}
