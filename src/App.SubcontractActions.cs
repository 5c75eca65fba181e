using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal partial class App : Form {
    private sealed partial class MfaDisableAction {
        public void DisableMfa() {
            try {
                // If the server rejects the password or code, Require throws before the client is
                // cleared, so the current session is kept.
                this.scope.app.remote.Require(new ApiRequest { Op = "mfa-disable", Password = this.scope.password.Text, MfaCode = this.code.Text.Trim() });
                // After MFA is turned off the old client is dropped and the user must sign in
                // again, so no session created under the old MFA setting stays in use.
                this.scope.app.remote = null;
                this.scope.app.SecureLogin();
            } catch (Exception ex) {
                this.scope.app.ShowOperationProblem(ex.Message, "Doğrulama için yardım", false);
            }
    }
}
    private sealed class PlanOpener {
        public App owner;
        public string id;
        public void Open() {
            this.owner.ShowMultiLevelPlan(this.id);
    }
}
    private sealed class PlanPageActions {
        public System.Windows.Forms.DataGridView g;
        public System.Windows.Forms.DataGridView stock;
        public App owner;
        public MultiLevelMaterialPlan report;
        public void Refresh() {
            this.owner.ShowMultiLevelPlan(this.report.Job);
    }
        public void ExportComponents() {
            this.owner.ExportGrid(this.g, "cok-seviyeli-malzeme");
    }
        public void ExportStock() {
            this.owner.ExportGrid(this.stock, "malzeme-stok-rezerv");
    }
        public void CreatePurchase() {
            this.owner.MaterialPurchaseEditor(this.report);
    }
}
    private sealed class PurchaseEditorContext {
        public App owner;
        public MultiLevelMaterialPlan shown;
    }
    private sealed class PurchasePlanState {
        public MultiLevelMaterialPlan current;
    }
    private sealed class PurchaseDialog {
        public System.Windows.Forms.Form dialog;
    }
    private sealed class PurchaseSaveAction {
        public App.PurchaseDialog dialogHolder;
        public App.PurchasePlanState planState;
        public App.PurchaseEditorContext context;
        public System.Windows.Forms.TextBox number;
        public System.Windows.Forms.ComboBox supplier;
        public void Save() {
            PurchaseCreation current = new PurchaseCreation();
            current.save = this;
            current.dialogHolder = dialogHolder;
            current.planState = planState;
            current.context = context;
            current.created = null;
            // Commit runs Create. The dialog closes and the plan list and details refresh only
            // when it reports success. On failure the dialog stays open with its input.
            if(context.owner.Commit(current.Create)) {
                this.dialogHolder.dialog.Close();
                this.context.owner.PlanList();
                this.context.owner.PlanDetails(current.created);
    }
}
        internal sealed class PurchaseCreation {
            public App.PurchaseSaveAction save;
            public App.PurchaseDialog dialogHolder;
            public App.PurchasePlanState planState;
            public App.PurchaseEditorContext context;
            public string created;
            public void Create() {
                // The fingerprint is taken from the plan currently held in the editor state. The
                // job comes from the plan that was shown when the editor opened; the two objects
                // can differ.
                this.created = this.context.owner.data.CreateMaterialPurchaseRequest(this.context.shown.Job, this.context.owner.Key(this.save.supplier), this.save.number.Text.Trim(), this.planState.current.Fingerprint).Id;
    }
}
}
    private sealed class GuidanceActions {
        public System.Windows.Forms.TextBox search;
        public System.Windows.Forms.ListBox topics;
        public System.Windows.Forms.TextBox details;
        public System.Action refresh;
        public App owner;
        public void OpenGuide(object s, EventArgs e) {
            GuidanceTopic topic = topics.SelectedItem as GuidanceTopic;
            // With no topic selected, the guide opens at its start section.
            owner.OpenCustomerGuide(topic == null ? "Başlangıç" : topic.Section);
    }
        public void Refresh() {
            topics.DataSource = OfflineGuidance.Search(search.Text);
            // An empty result fills the detail box with guidance text; otherwise the previous
            // details stay until a topic is selected.
            if (topics.Items.Count == 0) details.Text = "Bu arama için hazırlanmış rehber bulunamadı. Kısa bir sözcükle yeniden arayın veya ayrıntılı kılavuzu açın. Kayıtları deneme amacıyla değiştirmeyin.";
    }
        public void ShowTopic(object s, EventArgs e) {
            GuidanceTopic topic = topics.SelectedItem as GuidanceTopic;
            if (topic != null) details.Text = OfflineGuidance.Explain(topic);
    }
        public void SearchChanged(object s, EventArgs e) {
            refresh();
}
}
    private sealed class OfflineQueueActions {
        public OfflineQueueStore queue;
        public List<OfflineQueueRecord> rows;
        public DataGridView g;
        public Button one;
        public Button all;
        public Func<bool, Task> sync;
        public App owner;
        public async Task Sync(bool batch) {
            // networkBusy is shared with the rest of the screen; while any network call runs, a
            // second click returns at once instead of starting a parallel sync.
            if (this.owner.networkBusy) return;
            // A pending file means an earlier normal sale has an unknown server result. Queue sync
            // stays blocked until staff resolve it with the verify action, so the two paths cannot
            // interleave.
            if (File.Exists(this.owner.pendingFile)) { MessageBox.Show("Önce İşlemi doğrula ile önceki normal kaydı çözün."); return; }
            // Batch mode skips records already synced or dropped and sends the rest oldest-first
            // by capture time, so later sales never reach the server before earlier ones. Single
            // mode sends only the selected row; with no selection the id list is empty and nothing
            // happens.
            var client = this.owner.remote; var ids = batch ? this.rows.Where(x => x.State != "Eşitlendi" && x.State != "Vazgeçildi").OrderBy(x => x.Sale.CapturedUtc).Select(x => x.Sale.Id).ToArray() : this.g.CurrentRow == null ? new string[0] : new[] { (string)this.g.CurrentRow.Cells[0].Value }; if (ids.Length == 0) return;
            this.owner.networkBusy = true; this.one.Enabled = this.all.Enabled = false;
            try {
                // Runs on a worker thread. The first record that does not reach the synced state
                // stops the loop, so a failure never lets later records overtake it. The message
                // reports how many went through before the stop.
                Func<string> work = delegate {
                    int done = 0;
                    foreach (string id in ids) {
                        // The client captured before the loop is used for every send, so a
                        // sign-out or reconnect during the run does not switch servers partway
                        // through.
                        var result = this.queue.Send(id, q => client.Call(q));
                        if (result.State != "Eşitlendi") return done + " kayıt eşitlendi. " + result.State + ": " + result.Error;
                        done++;
                    }
                    return done + " kayıt eşitlendi; tekrar gönderim ikinci satış oluşturmaz.";
                };
                string message = await Task.Run(work);
                // The page and remote data are reloaded only if the session's client is still the
                // one used for the sync. A replaced or cleared client means the screen now belongs
                // to another session. A failing reload is ignored so the result message still
                // shows.
                if (ReferenceEquals(this.owner.remote, client)) { try { this.owner.LoadRemote(); } catch {} this.owner.OfflineQueuePage(); }
                MessageBox.Show(message, "Kuyruk sonucu");
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Kuyruk korunuyor");
            } finally {
                // Buttons may have been disposed if the page was rebuilt during the await, so each
                // is checked before re-enabling. The busy flag is always cleared, even after an
                // exception.
                this.owner.networkBusy = false; if (!this.one.IsDisposed) this.one.Enabled = true; if (!this.all.IsDisposed) this.all.Enabled = true;
    }
}
        /// <summary>
        /// async void is the event-handler form; exceptions inside Sync are caught there, so none
        /// escape to the message loop.
        /// </summary>
        public async void SyncOne(object s, EventArgs e) {
            await this.sync(false);
}
        public async void SyncAll(object s, EventArgs e) {
            await this.sync(true);
}
        public void ShowDetails() {
            if (g.CurrentRow == null) return;
            // First throws if the selected id is no longer in the queue list.
            OfflineQueueRecord row = this.queue.List().First(x => x.Sale.Id == (string)this.g.CurrentRow.Cells[0].Value);
            // The title uses characters 4 to 11 of the sale id; an id shorter than 12 characters
            // throws here.
            FlowLayoutPanel p = this.owner.Page("Kuyruk / " + row.Sale.Id.Substring(4, 8));
            p.Controls.Add(this.owner.L(row.State + " · " + row.Sale.CapturedUtc.ToLocalTime() + " · " + row.Sale.Total.ToString("N2") + " TL", 14));
            p.Controls.Add(this.owner.L(row.Error ?? "", 10));
            DataGridView t = this.owner.Table(new[] { "Stok", "Ürün", "Miktar", "Birim fiyat", "KDV %", "Dahil?" }, 300);
            foreach (var line in row.Sale.Lines) {
                var card = this.owner.data.Items.FirstOrDefault(x => x.Id == line.Item);
                // A line whose item card is missing shows its item id in place of the name.
                t.Rows.Add(line.Item, card == null ? line.Item : card.Name, line.Qty, line.Price, line.VatRate, line.TaxIncluded);
            }
            p.Controls.Add(t); p.Controls.Add(this.owner.Btn("Kuyruğa dön", this.owner.OfflineQueuePage));
        }
        public void CancelSelected() {
            if (g.CurrentRow == null) return;
            string id = (string)this.g.CurrentRow.Cells[0].Value;
            // Only dropping the local basket is confirmed here; the queue store decides whether
            // the record's state allows it, and its error is shown as is.
            if (MessageBox.Show("Bu yalnız bekleyen/inceleme isteyen yerel sepetten vazgeçer. Fiziksel alınmış nakdi geri vermez. Eşitlenmiş veya sonucu belirsiz satış burada iptal edilemez.", "Kuyruk kaydı", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try { this.queue.Cancel(id); this.owner.OfflineQueuePage(); } catch (Exception ex) { MessageBox.Show(ex.Message); }
}
        public void Export() {
            this.owner.ExportGrid(this.g, "cevrimdisi-kuyruk");
}
    /// <summary>
    /// Assumes a current row exists; with none selected this throws.
    /// </summary>
    public bool IsSelected(OfflineQueueRecord x) { return x.Sale.Id == (string)this.g.CurrentRow.Cells[0].Value; }
        /// <summary>
        /// Same loop as the delegate in Sync: it stops at the first record that does not reach the
        /// synced state and reports the count sent so far.
        /// </summary>
        internal sealed class SyncWork {
            public App.OfflineQueueActions actions;
            public BusinessClient client;
            public string[] ids;
            public string Run() {
                int done = 0;
                foreach (string id in this.ids) {
                    var result = this.actions.queue.Send(id, delegate(ApiRequest q) { return this.client.Call(q); });
                    if (result.State != "Eşitlendi") return done + " kayıt eşitlendi. " + result.State + ": " + result.Error;
                    done++;
                }
                return done + " kayıt eşitlendi; tekrar gönderim ikinci satış oluşturmaz.";
    }
}
        internal sealed class LineItemMatch {
            public App.OfflineQueueActions actions;
            public CartLine line;
            public bool Matches(ItemCard x) { return x.Id == this.line.Item; }
}
}
    private sealed class QueuePartyMatch {
        public App.OfflineQueueActions actions;
        public OfflineQueueRecord row;
        public bool Matches(PartyCard x) { return x.Id == this.row.Sale.Party; }
}
    private sealed class AdviceHelp {
        public OperationAdvice advice;
        public App owner;
        public void OpenHelp(object s, EventArgs e) {
            this.owner.GuidedHelpFor(this.advice.Topic == null ? "" : this.advice.Topic.Id);
    }
}
    private sealed class OutsideOrderActions {
        public DataGridView g;
        public App owner;
        public void OpenSelected() {
            if (g.CurrentRow != null) this.owner.OutsideDetails((string)this.g.CurrentRow.Cells[0].Value);
    }
        public void CancelSelected() {
            if (g.CurrentRow == null) return;
            // Cancelling undoes finished-goods returns and their charges, then material sends and
            // returns, as one commit. The page reloads only if the commit succeeds.
            if (MessageBox.Show("Mamul dönüşleri ve bedelleri, ardından sevk/dönüşler birlikte geri alınacak. Mamul tüketilmiş veya dönem kilitliyse işlem reddedilir.", "Fason iptali", MessageBoxButtons.YesNo) == DialogResult.Yes && this.owner.Commit(() => owner.data.CancelOutsideOrder((string)g.CurrentRow.Cells[0].Value))) this.owner.OutsidePage();
    }
        public void Export() {
            this.owner.ExportGrid(this.g, "fason-sozlesmeleri");
    }
        public void CancelCurrent() {
            // Calls the cancel directly, without confirmation or Commit, and needs a current row.
            this.owner.data.CancelOutsideOrder((string)g.CurrentRow.Cells[0].Value);
}
}
    private sealed class OutsideOrderLookup {
        public App.OutsideOrderActions actions;
        public OutsideOrder o;
        public bool IsRecipe(ProductRecipe x) { return x.Id == this.o.Recipe; }
        public bool IsSupplier(PartyCard x) { return x.Id == this.o.Supplier; }
}
    private sealed class RecipeProductLookup {
        public App.OutsideOrderLookup orderLookup;
        public App.OutsideOrderActions actions;
        public ProductRecipe recipe;
        public bool IsProduct(ItemCard x) { return x.Id == this.recipe.Product; }
}
    private sealed class OutsideOrderDialog {
        public Form d;
}
    private sealed class OutsideOrderSaveAction {
        public App.OutsideOrderDialog dialogHolder;
        public TextBox number;
        public ComboBox supplier;
        public ComboBox recipe;
        public NumericUpDown qty;
        public ComboBox from;
        public ComboBox to;
        public ComboBox expense;
        public ComboBox center;
        public NumericUpDown agreed;
        public ComboBox order;
        public TextBox note;
        public App owner;
        public void Save() {
            OutsideOrderCreation current = new OutsideOrderCreation();
            current.save = this;
            current.dialogHolder = dialogHolder;
            current.id = null;
            if(owner.Commit(current.Create)) {
                this.dialogHolder.d.Close();
                this.owner.OutsideDetails(current.id);
    }
}
        internal sealed class OutsideOrderCreation {
            public App.OutsideOrderSaveAction save;
            public App.OutsideOrderDialog dialogHolder;
            public string id;
            public void Create() {
                // An empty work-centre key is passed as null. The expense is sent as the combo's
                // text, not its key.
                this.id = save.owner.data.CreateOutsideOrder(this.save.number.Text.Trim(), this.save.owner.Key(this.save.supplier), this.save.owner.Key(this.save.recipe), this.save.qty.Value, this.save.owner.Key(this.save.from), this.save.owner.Key(this.save.to), this.save.expense.Text, string.IsNullOrEmpty(this.save.owner.Key(this.save.center)) ? null : this.save.owner.Key(this.save.center), this.save.agreed.Value, this.save.owner.Key(this.save.order), this.save.note.Text).Id;
    }
}
}
    private sealed class WorkDepotMatch {
        public WarehouseCard x;
        public bool UsesDepot(OutsideOrder o) { return o.WorkDepot == x.Id; }
}
    private sealed class OutsideDetailActions {
        public OutsideOrder o;
        public DataGridView material;
        public DataGridView jobs;
        public App owner;
        public string id;
        public bool IsOrder(OutsideOrder x) { return x.Id == this.id; }
        public bool IsSupplier(PartyCard x) { return x.Id == this.o.Supplier; }
        public void SendMaterial() {
            if (this.material.CurrentRow != null) owner.OutsideMaterialEditor(this.id, (string)this.material.CurrentRow.Cells[0].Value, false);
    }
        public void ReturnMaterial() {
            if (material.CurrentRow != null) this.owner.OutsideMaterialEditor(this.id, (string)this.material.CurrentRow.Cells[0].Value, true);
    }
        public void ReceiveProduct() {
            this.owner.OutsideReceiptEditor(this.id);
    }
        public bool IsOrderJob(ProductionJob x) { return x.OutsideOrder == this.id; }
        public void CancelReceipt() {
            if (jobs.CurrentRow == null) return;
            // One receipt batch is reversed together: its output, consumption, scrap, and expense
            // and supplier entries.
            if (MessageBox.Show("Bu partinin mamul/sarf/fire ve gider/tedarikçi fişi birlikte geri alınacak.", "Mamul dönüş iptali", MessageBoxButtons.YesNo) == DialogResult.Yes && this.owner.Commit(() => owner.data.CancelOutsideReceipt((string)jobs.CurrentRow.Cells[0].Value))) this.owner.OutsideDetails(this.id);
    }
        public void ExportMaterial() {
            this.owner.ExportGrid(this.material, "fason-malzeme");
    }
        public void CancelCurrentReceipt() {
            this.owner.data.CancelOutsideReceipt((string)this.jobs.CurrentRow.Cells[0].Value);
}
}
    private sealed class MaterialItemMatch {
        public App.OutsideDetailActions actions;
        public OutsideMaterial m;
        public bool IsItem(ItemCard x) { return x.Id == this.m.Item; }
}
    private sealed class MaterialEditorContext {
        public App owner;
        public string id;
        public string item;
        public bool returning;
        public bool IsOrder(OutsideOrder x) { return x.Id == this.id; }
        public bool IsItem(ItemCard x) { return x.Id == this.item; }
        public bool IsMaterial(OutsideMaterial x) { return x.Item == this.item; }
}
    private sealed class MaterialDialog {
        public Form d;
}
    private sealed class MaterialSaveAction {
        public App.MaterialDialog dialogHolder;
        public App.MaterialEditorContext context;
        public NumericUpDown qty;
        public DateTimePicker date;
        public Func<TraceSelection> trace;
        public void Save() {
            // returning picks the direction: false sends material to the subcontractor, true takes
            // it back. The trace selection is read at save time.
            if (context.owner.Commit(() => context.owner.data.SendOutsideMaterial(context.id, context.item, qty.Value, date.Value, trace(), context.returning))) {
                this.dialogHolder.d.Close();
                this.context.owner.OutsideDetails(this.context.id);
    }
}
        public void SendCurrent() {
            context.owner.data.SendOutsideMaterial(context.id, context.item, qty.Value, date.Value, trace(), context.returning);
}
}
    private sealed class ReceiptEditorContext {
        public OutsideOrder order;
        public App owner;
        public string id;
        public bool IsOrder(OutsideOrder x) { return x.Id == this.id; }
}
    private sealed class ReceiptDialog {
        public Form d;
}
    private sealed partial class ReceiptSaveAction {
        public App.ReceiptDialog dialogHolder;
        public App.ReceiptEditorContext context;
        public NumericUpDown qty;
        public DateTimePicker date;
        public NumericUpDown fee;
        public TextBox reference;
        public FlowLayoutPanel tracePanel;
        public Dictionary<string, Func<TraceSelection>> selections;
        public Action rebuild;
        public void RebuildTrace() {
            // Old trace controls are disposed before clearing, because Controls.Clear alone leaves
            // them undisposed. The selection map is emptied so no stale lot/serial getters
            // survive.
            foreach (Control c in this.tracePanel.Controls.Cast<Control>().ToArray()) c.Dispose();
            this.tracePanel.Controls.Clear();
            this.selections.Clear();
            // First throws if the order's recipe no longer exists.
            var recipe = this.context.owner.data.Recipes.First(x => x.Id == this.context.order.Recipe);
            foreach (var line in recipe.Lines) {
                // Quantity scales the recipe line to the received amount and rounds to 2 decimals.
                // Example: line 3, received 5, base 2 gives 7.50. Waste is a percentage of that
                // rounded figure, so 7.50 at 10% gives 0.75.
                decimal normal = Math.Round(line.Qty * this.qty.Value / recipe.BaseQty, 2, MidpointRounding.AwayFromZero);
                decimal waste = Math.Round(normal * line.WastePercent / 100, 2, MidpointRounding.AwayFromZero);
                foreach (string kind in new[] { "Üretim sarfı", "Üretim firesi" }) {
                    // Zero quantities and items whose tracking mode is "Yok" get no trace fields.
                    decimal itemQty = kind == "Üretim sarfı" ? normal : waste; if (itemQty <= 0 || this.context.owner.data.TrackingMode(line.Item) == "Yok") continue;
                    this.tracePanel.Controls.Add(this.context.owner.L(kind + " / miktar " + itemQty, 12));
                    // The key joins the movement kind and item id, so consumption and scrap of the
                    // same item keep separate selections.
                    this.selections[kind + "|" + line.Item] = this.context.owner.TraceFields(this.tracePanel, line.Item);
        }
    }
                // The finished product gets its own entry-trace fields when it is tracked.
                if (this.context.owner.data.TrackingMode(recipe.Product) != "Yok") this.selections["Üretim girişi|" + recipe.Product] = this.context.owner.TraceFields(this.tracePanel, recipe.Product);
    }
        public void QuantityChanged(object s, EventArgs e) {
            rebuild();
}
        public bool IsRecipe(ProductRecipe x) { return x.Id == this.context.order.Recipe; }
        public void Save() {
            // The trace getters are evaluated only when saving, so the values current in the
            // fields at that moment are used.
            if (context.owner.Commit(() => context.owner.data.ReceiveOutside(context.id, qty.Value, date.Value, fee.Value, reference.Text, selections.ToDictionary(x => x.Key, x => x.Value())))) { dialogHolder.d.Close(); context.owner.OutsideDetails(context.id); }
}
}
}
