using System;
using System.IO.Compression;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using System.Text.RegularExpressions;

internal partial class App : Form {
    private sealed partial class ReceiptSaveAction {
        public void Receive() => context.owner.data.ReceiveOutside(context.id, qty.Value, date.Value, fee.Value, reference.Text, selections.ToDictionary(x => x.Key, x => x.Value()));
    }

    private sealed class PartyStatementView {
        public TurkishDateTimePicker from;
        public TurkishDateTimePicker to;
        public Label summary;
        public DataGridView g;
        public App app;
        public PartyCard p;

        public void Refresh() {
            // Only the date parts are compared, so the same day with different times is accepted.
            if (from.Value.Date > to.Value.Date) {
                MessageBox.Show("Başlangıç tarihi bitişten sonra olamaz."); return;
            }
            var result = app.data.PartyLedger(p.Id, from.Value, to.Value);
            g.Rows.Clear();
            // The first grid row carries the balance brought forward from before the range, so the
            // running balances below start from it.
            g.Rows.Add(from.Value.ToString("dd.MM.yyyy"), "", "Devir", "", "", result.Opening.ToString("N2"), "Seçilen dönem öncesi net bakiye");
            // Entries without a document number are shown by their id so every row still has a
            // reference.
            foreach (var row in result.Rows) g.Rows.Add(row.Entry.Date.ToString("dd.MM.yyyy HH:mm"), string.IsNullOrEmpty(row.Entry.DocumentNo) ? row.Entry.Id : row.Entry.DocumentNo, row.Entry.Type, row.Debit.ToString("N2"), row.Credit.ToString("N2"), row.Balance.ToString("N2"), row.Entry.Note);
            summary.Text = "Devir: " + result.Opening.ToString("N2") + " ₺   /   Borç: " + result.Debit.ToString("N2") + " ₺   /   Alacak: " + result.Credit.ToString("N2") + " ₺   /   Dönem sonu: " + result.Closing.ToString("N2") + " ₺";
        }

        public void Export() => app.ExportGrid(g, "Cari-ekstre-" + p.Id);
    }

    private sealed class FirstEntryParty {
        public List<Entry> entries;
        public bool Matches(PartyCard x) => x.Id == entries[0].Party;
    }

    private sealed class SettlementView {
        public DataGridView docs;
        public DataGridView history;
        public App app;

        public void OpenHistory() { if (docs.CurrentRow != null) app.OpenDocumentHistory((string)docs.CurrentRow.Cells[0].Value); }

        public void CancelSelected() {
            if (history.CurrentRow == null) return;
            CancelSettlementStep step = new CancelSettlementStep { view = this, id = (string)history.CurrentRow.Cells[0].Value };
            if (app.CommitTrade("Avans / belge ödeme işlemi", step.Apply)) app.SettlementPage();
        }

        public void Export() => app.ExportGrid(docs, "belge-acik-tutarlar");

        internal sealed class CancelSettlementStep {
            public App.SettlementView view;
            public string id;
            public void Apply(BusinessData next) => next.CancelSettlement(id);
        }
    }
    private sealed class AllocationDialog { public Form d; }

    private sealed class AllocationEditor {
        public App.AllocationDialog dialog;
        public ComboBox payment;
        public ComboBox document;
        public NumericUpDown amount;
        public Label info;
        public Action update;
        public App app;

        public void Recalculate() {
            try {
                // Clamped at zero so a negative open amount on either the payment or the document
                // gives a maximum of 0 rather than a negative bound. The cap is the smaller of the
                // two, e.g. 500 unallocated against a 320 document balance allows at most 320.
                decimal max = Math.Max(0, Math.Min(app.data.Unallocated(app.Key(payment)), app.data.DocumentBalance(app.Key(document))));
                // Maximum is set before Value because NumericUpDown rejects a Value above the
                // current Maximum.
                amount.Maximum = max; amount.Value = max;
                info.Text = "Ödemenin boşta kalanı: " + app.data.Unallocated(app.Key(payment)).ToString("N2") + " ₺ / Belge açığı: " + app.data.DocumentBalance(app.Key(document)).ToString("N2") + " ₺";
            }
            catch { amount.Value = 0; amount.Maximum = 1000000000; }
        }

        public void PaymentChanged(object s, EventArgs e) => update();
        public void DocumentChanged(object s, EventArgs e) => update();

        public void Save() {
            if (app.CommitTrade("Avans / belge ödeme işlemi", Apply)) { dialog.d.Close(); app.SettlementPage(); }
        }

        public void Apply(BusinessData next) => next.Allocate(app.Key(payment), app.Key(document), amount.Value, DateTime.Today);
    }

    private sealed class EntryParty {
        public Entry x;
        public bool Matches(PartyCard p) => p.Id == x.Party;
    }

    private sealed class AdvanceView {
        public DataGridView g;
        public DataGridView history;
        public App app;

        public void ApplySelected() { if (g.CurrentRow != null) app.ApplyAdvanceEditor((string)g.CurrentRow.Cells[0].Value); }
        public void RefundSelected() { if (g.CurrentRow != null) app.RefundAdvanceEditor((string)g.CurrentRow.Cells[0].Value); }

        public void CancelSelected() {
            if (g.CurrentRow == null) return;
            // The row is read inside the lambda, when the commit runs the step, not when the
            // button is pressed.
            if (app.CommitTrade("Avans / belge ödeme işlemi", next => next.Cancel((string)g.CurrentRow.Cells[0].Value))) app.AdvancePage();
        }

        public void CancelHistory() {
            if (history.CurrentRow == null) return;
            if (app.CommitTrade("Avans / belge ödeme işlemi", next => next.Cancel((string)history.CurrentRow.Cells[0].Value))) app.AdvancePage();
        }

        public void CancelCurrent(BusinessData next) => next.Cancel((string)g.CurrentRow.Cells[0].Value);
        public void CancelHistoryCurrent(BusinessData next) => next.Cancel((string)history.CurrentRow.Cells[0].Value);
    }

    private sealed class AdvanceParty { public App.AdvanceView view; public Entry e; public bool Matches(PartyCard x) => x.Id == e.Party; }

    private sealed class AdvanceScope {
        public App app;
        public bool customer;
    }
    private sealed class AdvanceDialog { public Form d; }

    private sealed class AdvanceEditor {
        public App.AdvanceDialog dialog;
        public App.AdvanceScope scope;
        public ComboBox party;
        public ComboBox finance;
        public NumericUpDown amount;
        public TextBox note;

        public void Save() {
            if (scope.app.CommitTrade("Avans / belge ödeme işlemi", Apply)) { dialog.d.Close(); scope.app.AdvancePage(); }
        }

        /// <summary>
        /// Each advance gets a fresh id and group, so it is matched only by its own id later. The
        /// type text depends on whether this editor was opened for customers or suppliers.
        /// </summary>
        public void Apply(BusinessData next) => next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = Guid.NewGuid().ToString("N"), Type = scope.customer ? "Müşteri avansı" : "Tedarikçi avansı", Date = DateTime.Now, Party = scope.app.Key(party), FinanceAccount = scope.app.Key(finance), Amount = amount.Value, Note = note.Text });
    }

    private sealed class ApplyAdvanceScope {
        public App app;
        public string id;
    }
    private sealed class ApplyAdvanceDialog { public Form d; }

    private sealed class ApplyAdvanceForm {
        public App.ApplyAdvanceDialog dialog;
        public App.ApplyAdvanceScope scope;
        public ComboBox document;
        public NumericUpDown amount;

        public void Save() {
            if (scope.app.CommitTrade("Avans / belge ödeme işlemi", Apply)) { dialog.d.Close(); scope.app.AdvancePage(); }
        }

        public void Apply(BusinessData next) => next.ApplyAdvance(scope.id, scope.app.Key(document), amount.Value, DateTime.Now);
    }

    private sealed class RefundScope {
        public App app;
        public string id;
        public bool Matches(Entry x) => x.Id == id;
    }
    private sealed class RefundDialog { public Form d; }

    private sealed class RefundForm {
        public App.RefundDialog dialog;
        public App.RefundScope scope;
        public Entry source;
        public ComboBox finance;
        public NumericUpDown amount;

        public void Save() {
            if (scope.app.CommitTrade("Avans / belge ödeme işlemi", Apply)) { dialog.d.Close(); scope.app.AdvancePage(); }
        }

        /// <summary>
        /// The refund links back to the advance through AdvanceOf. Its type mirrors the source's
        /// customer or supplier side, and any other source type becomes a supplier refund.
        /// </summary>
        public void Apply(BusinessData next) => next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = Guid.NewGuid().ToString("N"), Type = source.Type == "Müşteri avansı" ? "Müşteri avans iadesi" : "Tedarikçi avans iadesi", AdvanceOf = scope.id, FinanceAccount = scope.app.Key(finance), Amount = amount.Value, Date = DateTime.Now, Note = "Kullanılmayan avans iadesi" });
    }

    private sealed class PeriodView {
        public TurkishDateTimePicker through;
        public TextBox reason;
        public App app;

        /// <summary>
        /// The lock is recorded only after the user confirms, and the page reloads only when the
        /// commit reports success.
        /// </summary>
        public void Lock() { if (MessageBox.Show("Seçilen tarih ve öncesine yeni mali hareket veya iptal kaydedilemeyecek. Devam?", "Dönem kilidi", MessageBoxButtons.YesNo) == DialogResult.Yes && app.Commit(() => app.data.LockPeriod(through.Value.Date, reason.Text))) app.PeriodPage(); }
        /// <summary>
        /// Reopening goes through the same commit path, so a failed commit leaves the page as it
        /// was.
        /// </summary>
        public void Reopen() { if (MessageBox.Show("Son dönem kilidi gerekçesiyle açılacak; geçmiş işlem izi korunur. Devam?", "Dönem açılışı", MessageBoxButtons.YesNo) == DialogResult.Yes && app.Commit(() => app.data.ReopenPeriod(reason.Text))) app.PeriodPage(); }
        public void ApplyLock() => app.data.LockPeriod(through.Value.Date, reason.Text);
        public void ApplyReopen() => app.data.ReopenPeriod(reason.Text);
    }

    private sealed class PaperMatch {
        public App.PrintProfile profile;
        public string driverName;
        /// <summary>
        /// A driver paper matches by its exact name. Otherwise the A4 and A5 profile labels fall
        /// back to the paper kind, because driver names for those sizes vary.
        /// </summary>
        public bool Matches(PaperSize x) => x.PaperName == driverName || profile.Paper == "A4" && x.Kind == PaperKind.A4 || profile.Paper == "A5" && x.Kind == PaperKind.A5;
    }

    private sealed class PrinterSetupView {
        public PreferenceStore preference;
        public ComboBox documents;
        public ComboBox printers;
        public ComboBox papers;
        public ComboBox direction;
        public FlowLayoutPanel dimensions;
        public NumericUpDown w;
        public NumericUpDown h;
        public bool loading;
        public Action fillPapers;
        public Action store;
        public Action load;
        public TextBox input;
        public Label result;
        public App app;

        public void FillPapers() {
            // The fixed choices always come first, so index 0, A4, is the default selection after
            // a refill.
            papers.Items.Clear(); papers.Items.AddRange(new object[] { "A4", "A5", "Termal 58 mm", "Termal 80 mm", "Özel ölçü (mm)" });
            if (printers.SelectedItem != null) try {
                PrinterSettings ps = new PrinterSettings { PrinterName = printers.Text };
                // Driver sizes get a prefix so they cannot collide with the fixed labels, and
                // duplicate driver names are added once.
                foreach (PaperSize paper in ps.PaperSizes) { string label = "Sürücü: " + paper.PaperName; if (!papers.Items.Contains(label)) papers.Items.Add(label); }
            } catch (Exception ex) { MessageBox.Show("Yazıcı kâğıt bilgisi okunamadı: " + ex.Message); }
            // Selecting index 0 fires PaperChanged, which stores the profile. During Load the
            // loading flag makes Store return early.
            papers.SelectedIndex = 0;
        }

        public void Store() {
            // Skipped while Load is pushing values into the controls. Otherwise each assignment
            // would overwrite the profile being loaded with a half-filled one.
            if (loading || documents.SelectedItem == null) return;
            app.printProfiles[documents.Text] = new App.PrintProfile { Printer = printers.Text, Paper = papers.Text, Direction = direction.Text, Width = w.Value, Height = h.Value };
        }

        public void Load() {
            loading = true;
            App.PrintProfile loaded;
            // The in-memory profile wins. A stored preference is used only when nothing is held in
            // memory yet, and it is cached only if it passes validation.
            if (!app.printProfiles.TryGetValue(documents.Text, out loaded)) {
                loaded = preference.Get<App.PrintProfile>("printer:" + documents.Text);
                if (!app.ValidPrintProfile(loaded)) loaded = null;
                if (loaded != null) app.printProfiles[documents.Text] = loaded;
            }
            // Label documents default to a custom 50 x 30 mm size and everything else to A4. The
            // 80 x 150 values only preset the custom size fields.
            if (!app.printProfiles.TryGetValue(documents.Text, out loaded)) loaded = new App.PrintProfile { Paper = documents.Text.Contains("etiketi") ? "Özel ölçü (mm)" : "A4", Width = documents.Text.Contains("etiketi") ? 50 : 80, Height = documents.Text.Contains("etiketi") ? 30 : 150 };
            // When the saved printer is no longer installed, the first one is taken. With no
            // printers at all, nothing is selected.
            if (printers.Items.Contains(loaded.Printer)) printers.SelectedItem = loaded.Printer; else printers.SelectedIndex = printers.Items.Count > 0 ? 0 : -1;
            // Papers must be refilled for the chosen printer before the saved paper can be
            // selected, because driver sizes come from that printer.
            fillPapers();
            if (papers.Items.Contains(loaded.Paper)) papers.SelectedItem = loaded.Paper;
            // Assigning Value outside the controls' Minimum or Maximum throws, so stored sizes
            // must stay within those bounds.
            direction.SelectedItem = loaded.Direction; w.Value = loaded.Width; h.Value = loaded.Height;
            // Cleared last, so the change events raised above did not store anything.
            loading = false;
        }

        public void DocumentChanged(object s, EventArgs e) => load();
        /// <summary>
        /// Printer changes during Load are ignored; Load refills the papers itself.
        /// </summary>
        public void PrinterChanged(object s, EventArgs e) { if (!loading) { fillPapers(); store(); } }
        public void PaperChanged(object s, EventArgs e) { dimensions.Enabled = papers.Text == "Özel ölçü (mm)"; store(); }
        public void DirectionChanged(object s, EventArgs e) => store();
        public void WidthChanged(object s, EventArgs e) => store();
        public void HeightChanged(object s, EventArgs e) => store();

        /// <summary>
        /// Store runs first so the preview uses what is on screen, and it guarantees a dictionary
        /// entry exists unless a document is unselected.
        /// </summary>
        public void Preview() { store(); app.PreviewDocument(documents.Text, app.printProfiles[documents.Text]); }

        public void Save() {
            store();
            if (preference.Set("printer:" + documents.Text, app.printProfiles[documents.Text])) MessageBox.Show("Bu belge için yazıcı/kâğıt seçiminiz bu bilgisayarda ve kullanıcı hesabınızda korunur."); else MessageBox.Show("Profil kaydedilemedi: " + preference.LastError);
        }

        public void BarcodeKeyDown(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                // Enter is suppressed so it does not reach the form. Scanned text is trimmed only
                // for display, and the box is cleared for the next scan.
                e.SuppressKeyPress = true; result.Text = string.IsNullOrWhiteSpace(input.Text) ? "Boş barkod alındı." : "Alınan barkod: " + input.Text.Trim(); input.Clear();
            }
        }
    }

    private sealed class ClosableDialog {
        public Form d;
        public void Close() => d.Close();
    }

    private sealed class CapacityView {
        public TurkishDateTimePicker start;
        public TurkishDateTimePicker end;
        public NumericUpDown minutes;
        public CheckBox saturday;
        public CheckBox sunday;
        public List<CapacityOverride> exceptions;
        public DataGridView g;
        public App app;

        public void EditCalendar() => app.EditCapacityCalendar(exceptions, start.Value, end.Value);

        public void Calculate() {
            try {
                // Commits any cell still being edited so a minute value typed last is included.
                g.EndEdit();
                // The overrides are cloned so the request keeps its own copy and later calendar
                // edits do not change it.
                CapacityRequest request = new CapacityRequest { StartDay = CapacityCalendar.Day(start.Value), EndDay = CapacityCalendar.Day(end.Value), DailyMinutes = minutes.Value, Saturday = saturday.Checked, Sunday = sunday.Checked, Overrides = WireJson.Clone(exceptions) };
                foreach (DataGridViewRow row in g.Rows) {
                    // Only rows whose check box cell is exactly true are planned. Unchecked or
                    // null cells are skipped.
                    if (!Equals(row.Cells[0].Value, true)) continue;
                    decimal total;
                    // Parsed in the current culture with no thousands separators, so "90,50" works
                    // where the comma is the decimal sign. Any invalid row aborts the whole
                    // calculation.
                    if (!decimal.TryParse(Convert.ToString(row.Cells[5].Value, System.Globalization.CultureInfo.CurrentCulture), System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.CurrentCulture, out total)) throw new ArgumentException("Seçili emirlerde geçerli toplam dakika girin. Örnek: 90 veya 90,50.");
                    // Dictionary.Add throws on a repeated job id. The error is shown through the
                    // same problem dialog.
                    request.JobMinutes.Add((string)row.Cells[1].Value, total);
                }
                app.ShowCapacityPlan(request);
            }
            catch (Exception ex) { app.ShowOperationProblem(ex.Message, "Kapasite planı", false); }
        }
    }

    private sealed class CapacityJob { public App.CapacityView view; public ProductionJob job; public bool Matches(ProductRecipe r) => r.Id == job.Recipe; }
    private sealed class CapacityRecipe { public App.CapacityJob jobScope; public App.CapacityView view; public ProductRecipe recipe; public bool Matches(ItemCard i) => i.Id == recipe.Product; }

    private sealed class CapacityPlanView {
        public CapacityRequest copy;
        public DataGridView jobs;
        public DataGridView days;
        public DataGridView slices;
        public App app;

        public void Refresh() {
            // Recalculates from the saved request copy, so the result does not depend on the
            // current state of the input view.
            try { app.ShowCapacityPlan(copy); } catch (Exception ex) { app.ShowOperationProblem(ex.Message, "Kapasite yenileme", false); }
        }

        public void ExportJobs() => app.ExportGrid(jobs, "kapasite-emir-plani");
        public void ExportDays() => app.ExportGrid(days, "kapasite-gunluk");
        public void ExportSlices() => app.ExportGrid(slices, "kapasite-is-dagilimi");
        public void SaveScenario() => app.SaveCapacityScenario(copy);
    }

    private sealed class ProductionView {
        public DataGridView recipes;
        public DataGridView jobs;
        public App app;

        public void EditRecipe() { if (recipes.CurrentRow != null) app.RecipeEditor(app.data.Recipes.First(x => x.Id == (string)recipes.CurrentRow.Cells[0].Value)); }
        public void PublishRecipe() { if (recipes.CurrentRow != null && app.Commit(() => app.data.PublishRecipe((string)recipes.CurrentRow.Cells[0].Value))) app.ProductionPage(); }
        public void ShowNeeds() { if (jobs.CurrentRow != null) app.ProductionNeeds((string)jobs.CurrentRow.Cells[0].Value); }
        public void ShowPlan() { if (jobs.CurrentRow != null) app.ShowMultiLevelPlan((string)jobs.CurrentRow.Cells[0].Value); }
        public void Complete() { if (jobs.CurrentRow != null) app.ProductionCompleteEditor((string)jobs.CurrentRow.Cells[0].Value); }

        public void Cancel() {
            if (jobs.CurrentRow == null) return; app.CancelProductionReviewed((string)jobs.CurrentRow.Cells[0].Value);
        }

        public void Export() => app.ExportGrid(jobs, "uretim-is-emirleri");
        public bool IsSelectedRecipe(ProductRecipe x) => x.Id == (string)recipes.CurrentRow.Cells[0].Value;
        public void PublishSelected() => app.data.PublishRecipe((string)recipes.CurrentRow.Cells[0].Value);
    }

    private sealed class RecipeProduct { public App.ProductionView view; public ProductRecipe r; public bool Matches(ItemCard x) => x.Id == r.Product; }
    private sealed class JobScope { public App.ProductionView view; public ProductionJob j; public bool MatchesRecipe(ProductRecipe x) => x.Id == j.Recipe; public bool MatchesEntry(Entry x) => x.Group == j.Group && !x.Cancelled; }
    private sealed class JobProduct { public App.JobScope jobScope; public App.ProductionView view; public ProductRecipe r; public bool Matches(ItemCard x) => x.Id == r.Product; }

    private sealed class RecipeDialog { public Form d; }

    private sealed class RecipeEditorView {
        public App.RecipeDialog dialog;
        public TextBox name;
        public ComboBox product;
        public NumericUpDown basis;
        public ComboBox material;
        public DataGridView g;
        public App app;

        public void AddMaterial() {
            if (material.SelectedItem == null) return;
            ItemCard item = app.data.Items.First(x => x.Id == app.Key(material));
            g.Rows.Add(item.Id, item.Name, 1m, 0m, item.PurchasePrice);
        }

        public void RemoveLine() { if (g.CurrentRow != null) g.Rows.Remove(g.CurrentRow); }

        public void Save() {
            try {
                // Every row is read before anything is committed, so one bad cell value throws
                // here and nothing is saved.
                g.EndEdit(); var lines = g.Rows.Cast<DataGridViewRow>().Select(row => ReadLine(row)).ToList();
                SaveStep step = new SaveStep { editor = this, dialog = dialog, lines = lines };
                if (app.Commit(step.Apply)) { dialog.d.Close(); app.ProductionPage(); }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        public bool IsSelectedMaterial(ItemCard x) => x.Id == app.Key(material);

        private RecipeLine ReadLine(DataGridViewRow row) => new RecipeLine { Item = (string)row.Cells[0].Value, Qty = app.ReadDecimal(row.Cells[2].Value, "Miktar"), WastePercent = app.ReadDecimal(row.Cells[3].Value, "Fire"), UnitCost = app.ReadDecimal(row.Cells[4].Value, "Maliyet") };

        internal sealed class SaveStep {
            public App.RecipeEditorView editor;
            public App.RecipeDialog dialog;
            public List<RecipeLine> lines;
            public void Apply() => editor.app.data.CreateRecipe(editor.name.Text, editor.app.Key(editor.product), editor.basis.Value, lines);
        }
    }

    private sealed class RecipeLineItem {
        public App.RecipeEditorView editor;
        public App.RecipeDialog dialog;
        public RecipeLine l;
        public bool Matches(ItemCard x) => x.Id == l.Item;
    }

    private sealed class PlanDialog { public Form d; }

    private sealed class PlanEditor {
        public App.PlanDialog dialog;
        public ComboBox recipe;
        public NumericUpDown qty;
        public ComboBox from;
        public ComboBox to;
        public TurkishDateTimePicker due;
        public TextBox center;
        public ComboBox orders;
        public App app;

        public void Save() {
            if (app.Commit(Apply)) { dialog.d.Close(); app.ProductionPage(); }
        }

        public void Apply() => app.data.PlanProduction(app.Key(recipe), qty.Value, app.Key(from), app.Key(to), due.Value.Date, center.Text, app.Key(orders));
    }

    private sealed class NeedsView {
        public DataGridView g;
        public App app;
        public string id;

        public void Export() => app.ExportGrid(g, "malzeme-ihtiyaci");
        public void ShowPlan() => app.ShowMultiLevelPlan(id);
    }

    private sealed class RequirementItem { public App.NeedsView view; public MaterialRequirement m; public bool Matches(ItemCard x) => x.Id == m.Item; }

    private sealed class CompletionScope {
        public App app;
        public string id;
    }
    private sealed class CompletionDialog { public Form d; }

    private sealed class CompletionEditor {
        public App.CompletionDialog dialog;
        public App.CompletionScope scope;
        public Dictionary<string, Func<TraceSelection>> traceChoices;
        public NumericUpDown labor;
        public NumericUpDown overhead;
        public NumericUpDown minutes;

        public void Save() {
            try {
                // Enforced only when a remote session exists. Local use has no role check here.
                if (scope.app.remote != null && scope.app.remote.Role != "Yönetici") throw new UnauthorizedAccessException("Üretim kaydı işletme yöneticisi yetkisi gerektirir.");
                // The review is built and validated before the commit. A failure shows the problem
                // and keeps the dialog open.
                ProductionReview review = ProductionReview.Complete(scope.app.data, scope.id, DateTime.Now, labor.Value, overhead.Value, minutes.Value, traceChoices.ToDictionary(x => x.Key, x => x.Value()));
                // The dialog closes and the page reloads only when the commit succeeds.
                if (scope.app.CommitProductionReview(review)) { dialog.d.Close(); scope.app.ProductionPage(); }
            }
            catch (Exception ex) { scope.app.ShowOperationProblem(ex.Message, "Üretim kontrolü", false); }
        }
    }

    private sealed partial class DialogFooter {
        public FlowLayoutPanel footer;
        public FlowLayoutPanel actions;
        public Button back;
    }
}
