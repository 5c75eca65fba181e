/*
 * Manages the offline cash-sale queue, the operation-problem dialog and the outsourcing (fason)
 * screens. QueueRetailBasket checks role and payment rules, builds an OfflineSale from the basket,
 * asks the user to confirm its effects, and enqueues it only if the session and records are still
 * the same as when it was prepared. OfflineQueuePage lists the encrypted local queue and hands
 * syncing to an OfflineQueueActions object. The outsourcing pages list orders and their material
 * balances. Each editor passes its controls to a save-action object, which performs the save when
 * the button is clicked.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

internal partial class App : Form {
    /// <summary>
    /// Returns false when the user declines the confirmation and true once the sale is queued.
    /// Every failed precondition throws instead, with a message shown to the user.
    /// </summary>
    bool QueueRetailBasket(string batch, string party, decimal cash, decimal card, decimal tender, bool credit) {
        if (remote == null || (remote.Role != "Yönetici" && remote.Role != "İşlem görevlisi"))
            throw new InvalidOperationException("Kuyruk yalnız giriş yapmış yönetici veya işlem görevlisi içindir.");
        // An unresolved earlier record blocks queuing. The check is repeated just before
        // enqueuing, because the confirmation dialog can stay open for any length of time.
        if (File.Exists(pendingFile))
            throw new InvalidOperationException("Önce İşlemi doğrula ile önceki belirsiz kaydı çözün. Aynı sepet ayrıca kuyruğa alınmadı.");
        // Staff in the "İşlem görevlisi" role cannot queue with a retained discount; only
        // "Yönetici" can.
        if (remote.Role == "İşlem görevlisi" && retainedDiscount != 0)
            throw new UnauthorizedAccessException("Görevli kuyrukta indirim uygulayamaz.");
        // Any nonzero card amount is rejected, so the queue holds only cash or credit sales.
        if (card != 0)
            throw new ArgumentException("Çevrimdışı kuyruk yalnız nakit/veresiye içindir. Kart ödeme alanını sıfırlayın; banka onayı oluşmaz.");
        // The sale is attached to the open cash shift whose name matches the user's, ignoring
        // case. If there is none, Shift stays null.
        var shift = data.CashShifts.FirstOrDefault(x => !x.Closed && string.Equals(x.Name, remote.Name, StringComparison.OrdinalIgnoreCase));
        // The Id is "OFF-" plus the batch. Each line records the product's price, VAT rate and
        // tax-included flag as they are at capture time.
        var sale = new OfflineSale { Id = "OFF-" + batch, Party = party, Shift = shift == null ? null : shift.Id,
            CapturedUtc = DateTime.UtcNow, Discount = retainedDiscount, Cash = cash, Tender = tender, AllowCredit = credit,
            Lines = basket.Select(r => new CartLine { Item = r.Product.Id, Qty = r.Qty, Price = r.Product.Price,
                VatRate = r.Product.VatRate, TaxIncluded = r.Product.TaxIncluded, Tracking = WireJson.Clone(r.Tracking) }).ToList() };
        // The session object, its name and a hash of its encoded profile are saved before the
        // confirmation, so the check afterwards can spot a switched login or a changed profile.
        var previewSession = remote; var previewName = previewSession.Name;
        var previewFingerprint = WireJson.Hash(WireJson.Encode(previewSession.Profile));
        var review = OfflineSaleReview.Prepare(data, previewSession.Role, sale);
        if (!ReviewOfflineTrade(review.Effects)) return false;
        // Any difference in session, name, profile hash or prepared effects makes it throw, and
        // the user must prepare the sale again from current data.
        if (!ReferenceEquals(remote, previewSession) || previewName != remote.Name ||
            previewFingerprint != WireJson.Hash(WireJson.Encode(remote.Profile)) || !review.Matches(data, remote.Role))
            throw new InvalidOperationException("Kuyruk özeti sonrasında kayıtlar veya oturum değişti. Güncel verilerle tekrar hazırlayın.");
        if (File.Exists(pendingFile))
            throw new InvalidOperationException("Önce İşlemi doğrula ile önceki belirsiz kaydı çözün. Aynı sepet ayrıca kuyruğa alınmadı.");
        // The prepared copy held by review is queued, not the local sale built above.
        OfflineQueue().Enqueue(review.Sale);
        return true;
    }

    /// <summary>
    /// With no remote session only a notice label is shown. Otherwise a failure while reading the
    /// queue is shown as a label and the page stops there.
    /// </summary>
    void OfflineQueuePage() {
        FlowLayoutPanel panel = Page("Çevrimdışı satış kuyruğu");
        panel.Controls.Add(L("", 11));
        if (remote == null) panel.Controls.Add(L("", 12));
        else {
            OfflineQueueStore queue; List<OfflineQueueRecord> rows;
            // Tablo başlıktan yeniden sıralanabilir; seçili kayıt satır indeksiyle değil, ilk sütundaki kimlikle bulunur.
            try { queue = OfflineQueue(); rows = queue.List().OrderByDescending(x => x.Sale.CapturedUtc).ToList(); }
            catch (Exception ex) { panel.Controls.Add(L(ex.Message, 12)); return; }
            // Records marked "Eşitlendi" or "Vazgeçildi" are not counted as pending.
            panel.Controls.Add(L("Bekleyen / incelenecek: " + rows.Count(x => x.State != "Eşitlendi" && x.State != "Vazgeçildi") + " · Bu Windows kullanıcısı / işletme / hesap için şifreli yerel kuyruk", 12));
            DataGridView grid = Table(new[] { "Kimlik", "Alınma zamanı", "Müşteri", "Toplam TL", "Nakit TL", "Veresiye TL", "Durum", "Açıklama" }, 350);
            foreach (var row in rows.OrderByDescending(x => x.Sale.CapturedUtc)) {
                var account = data.Parties.FirstOrDefault(x => x.Id == row.Sale.Party);
                // The credit column is Total minus Cash; for example, a total of 500 with 200 in
                // cash shows 300.
                grid.Rows.Add(row.Sale.Id, row.Sale.CapturedUtc.ToLocalTime(), account == null ? row.Sale.Party : account.Name, row.Sale.Total, row.Sale.Cash, row.Sale.Total - row.Sale.Cash, row.State, row.Error);
            }
            panel.Controls.Add(grid);
            // Both buttons are created with empty handlers; the real sync handlers are added to
            // Click below.
            Button one = Btn("Seçili kaydı eşitle / sonucu doğrula", () => { }, true);
            Button all = Btn("Bekleyenleri sırayla eşitle", () => { });
            panel.Controls.Add(one); panel.Controls.Add(all);
            // Only "Teknisyen" cannot sync a single record. Syncing every pending record needs
            // "Yönetici" or "İşlem görevlisi".
            one.Enabled = remote.Role != "Teknisyen"; all.Enabled = remote.Role == "Yönetici" || remote.Role == "İşlem görevlisi";
            // Eşitleme gövdesi App.SubcontractActions OfflineQueueActions.Sync'tedir.
            OfflineQueueActions actions = new OfflineQueueActions { queue = queue, rows = rows, g = grid, one = one, all = all, owner = this };
            // The sync delegate is also stored on actions, so the actions object holds a reference
            // to its own sync.
            Func<bool, Task> sync = actions.Sync; actions.sync = sync;
            one.Click += async delegate { await sync(false); };
            all.Click += async delegate { await sync(true); };
            panel.Controls.Add(Btn("Seçili sepet ayrıntısı", () => { if (grid.CurrentRow != null) Info(rows.First(x => x.Sale.Id == (string)grid.CurrentRow.Cells[0].Value).Sale.LinesText(data)); }));
            panel.Controls.Add(Btn("Yerel kayıttan vazgeç", () => {
                if (grid.CurrentRow == null) return; if (MessageBox.Show("Bu yerel kayıt kuyruktan silinecek. Bulut işlemi oluşmadıysa kasadaki nakit ve ürünü manuel düzeltin.", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                // Abandon records the operator, and the page is rebuilt so the grid matches the
                // queue.
                try { OfflineQueue().Abandon((string)grid.CurrentRow.Cells[0].Value, Operator()); OfflineQueuePage(); }
                catch (Exception ex) { ShowOperationProblem(ex.Message, "Çevrimdışı satış kaydı vazgeçilemedi"); }
            }));
            panel.Controls.Add(Btn("Kuyruğu yenile", OfflineQueuePage));
            panel.Controls.Add(Btn("CSV dışa aktar", () => Csv("CevrimdisiSatisKuyrugu", grid)));
            panel.Controls.Add(L("",10));
        }
    }

    /// <summary>
    /// uncertain is passed to OperationAdvice.Create. The layout has five rows: an 85-pixel
    /// summary, the raw error in 30% of the rest, a 32-pixel topic line, instructions in the other
    /// 70%, and a 48-pixel button row. The close button is also the form's CancelButton, so Esc
    /// closes the dialog.
    /// </summary>
    void ShowOperationProblem(string error, string title, bool uncertain = false) {
        var advice = OperationAdvice.Create(error, uncertain);
        using (var window = new Form { Text = title, Size = new Size(800, 730), MinimumSize = new Size(620, 540), StartPosition = FormStartPosition.CenterParent, Font = Font }) {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 85));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            window.Controls.Add(layout);
            layout.Controls.Add(new Label { Name = "operationSummary", Text = advice.Heading + "\r\n" + advice.Summary, Dock = DockStyle.Fill }, 0, 0);
            layout.Controls.Add(new TextBox { Name = "originalError", Text = advice.Error, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White }, 0, 1);
            layout.Controls.Add(new Label { Text = advice.Topic == null ? "Hazırlanmış çözüm yok" : advice.Topic.Id + " — " + advice.Topic.Title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
            layout.Controls.Add(new TextBox { Name = "recoveryInstructions", Text = advice.Instructions(), Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White }, 0, 3);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button help = new Button { Text = "Adım adım rehberi aç", AutoSize = true };
            // With no matching topic, the guide is opened with an empty id.
            help.Click += delegate { GuidedHelpFor(advice.Topic == null ? "" : advice.Topic.Id); };
            buttons.Controls.Add(help);
            var close = new Button { Text = "İşleme dön", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(close);
            layout.Controls.Add(buttons, 0, 4);
            window.CancelButton = close;
            window.ShowDialog(this);
        }
    }

    /// <summary>
    /// The picker shows date and time and defaults to now. MaxDate is one millisecond before
    /// tomorrow's midnight, so any time today is allowed but no later day.
    /// </summary>
    DateTimePicker OutsideDate(FlowLayoutPanel f) { f.Controls.Add(L("", 10)); TurkishDateTimePicker d = new TurkishDateTimePicker { Width = 300, Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Value = DateTime.Now, MaxDate = DateTime.Today.AddDays(1).AddMilliseconds(-1) }; f.Controls.Add(d); return d; }

    /// <summary>
    /// The status is "İptal" when cancelled, "Mamul tamamlandı" when the received amount equals the
    /// planned quantity, and "Açık" otherwise.
    /// </summary>
    void OutsidePage() {
        FlowLayoutPanel p = Page("Fason ve dış işçilik"); p.Controls.Add(L("", 11));
        DataGridView g = Table(new [] { "Kimlik", "Fason no", "Tedarikçi", "Mamul", "Plan miktarı", "Dönen mamul", "Dış işçilik TL", "Durum" }, 330);
        foreach (OutsideOrder o in data.OutsideOrders) {
            ProductRecipe recipe = data.Recipes.First(x => x.Id == o.Recipe);
            g.Rows.Add(o.Id, o.Number, data.Parties.First(x => x.Id == o.Supplier).Name, data.Items.First(x => x.Id == recipe.Product).Name, o.Qty, data.OutsideReceived(o.Id), data.OutsideFees(o.Id), o.Cancelled ? "İptal" : data.OutsideReceived(o.Id) == o.Qty ? "Mamul tamamlandı" : "Açık");
        }
        p.Controls.Add(g);
        OutsideOrderActions actions = new OutsideOrderActions { g = g, owner = this };
        p.Controls.Add(Btn("Yeni fason sözleşmesi", OutsideEditor, true));
        p.Controls.Add(Btn("Malzeme / dönüş / bedel ayrıntısı", actions.OpenSelected));
        p.Controls.Add(Btn("Fasonu bağlı hareketleriyle iptal et", actions.CancelSelected));
        p.Controls.Add(Btn("CSV dışa aktar", actions.Export));
    }

    /// <summary>
    /// The depot lists leave out any warehouse already used as a work depot by an outsourcing
    /// order. The cost-center and sales-order lists start with a " | ..." entry for none. A fee
    /// limit of 0 means no limit was entered.
    /// </summary>
    void OutsideEditor() { using (Form d = Editor("Fason sözleşmesi")) { FlowLayoutPanel f = Flow(d, true); TextBox number = Field(f, "Fason no", PlanNumber("FSN")); ComboBox supplier = Select(f, "Tedarikçi", data.Parties.Where(x=>x.Type=="Tedarikçi" || x.Type=="Hizmet sağlayıcı").Select(x=>x.Id+" | "+x.Name).ToArray()); ComboBox recipe = Select(f, "Yayınlanmış reçete / mamul", data.Recipes.Where(x=>x.Published).Select(x=>x.Id+" | "+x.Name+" / v"+x.Version).ToArray()); NumericUpDown qty = Number(f, "Toplam mamul miktarı", 1, .01M, 1000000); string[] depots = data.Warehouses.Where(x => !data.OutsideOrders.Any(o => o.WorkDepot == x.Id)).Select(x => x.Id + " | " + x.Name).ToArray(); ComboBox from = Select(f, "Malzemenin sevk edileceği kendi deponuz", depots); ComboBox to = Select(f, "Mamul dönüş deposu", depots); ComboBox expense = Select(f, "Dış işçilik gider hesabı", data.Chart.Where(x=>x.Class=="Gider").Select(x=>x.Id).ToArray()); ComboBox center = Select(f, "Masraf merkezi", new [] { " | Yok" }.Concat(data.CostCenters.Select(x=>x+" | "+x)).ToArray()); NumericUpDown agreed = Number(f, "Toplam dış işçilik bedel sınırı (0: girilmedi)", 0, 0, 1000000000); ComboBox order = Select(f, "Satış siparişi (isteğe bağlı)", (new [] { " | Bağımsız fason" }).Concat(data.Plans.Where(x=>x.Kind=="Satış" && x.Stage=="Sipariş" && x.Approved && !x.Cancelled).Select(x=>x.Id+" | "+x.Number)).ToArray()); TextBox note = Field(f, "Sözleşme notu", ""); f.Controls.Add(L("",10)); OutsideOrderSaveAction save = new OutsideOrderSaveAction { dialogHolder = new OutsideOrderDialog { d = d }, number = number, supplier = supplier, recipe = recipe, qty = qty, from = from, to = to, expense = expense, center = center, agreed = agreed, order = order, note = note, owner = this }; f.Controls.Add(Btn("Sözleşmeyi kaydet", save.Save, true)); d.ShowDialog(this); } }
    /// <summary>
    /// Shows the supplier, progress and fee total, then a material balance grid and the production
    /// jobs linked to this order. actions.jobs is set only after the job grid exists.
    /// </summary>
    void OutsideDetails(string id) { OutsideOrder o = data.OutsideOrders.First(x=>x.Id==id); FlowLayoutPanel p = Page("Fason / " + o.Number); p.Controls.Add(L(data.Parties.First(x=>x.Id==o.Supplier).Name + " / fason deposu " + o.WorkDepot, 13)); p.Controls.Add(L("Mamul: " + data.OutsideReceived(id).ToString("0.##") + " / " + o.Qty + " · dış işçilik: " + data.OutsideFees(id).ToString("N2") + " TL" + (o.AgreedFee>0 ? " / sınır " + o.AgreedFee.ToString("N2") : ""), 12)); DataGridView m = Table(new [] { "Stok", "Hammadde", "Plan ihtiyaç", "Sevk edilen", "Geri alınan", "Üretimde kullanılan", "Firmada kalan", "Önerilen ek sevk" }, 230); foreach (OutsideMaterial x in data.OutsideMaterials(id)) m.Rows.Add(x.Item, data.Items.First(i=>i.Id==x.Item).Name, x.Planned, x.Sent, x.Returned, x.Used, x.AtVendor, x.Suggested); p.Controls.Add(m); OutsideDetailActions actions = new OutsideDetailActions { o = o, material = m, owner = this, id = id }; p.Controls.Add(Btn("Seçili malzemeyi sevk et", actions.SendMaterial, true)); p.Controls.Add(Btn("Seçili kalan malzemeyi geri al", actions.ReturnMaterial)); p.Controls.Add(Btn("Kısmi / tam mamul dönüşü", actions.ReceiveProduct)); p.Controls.Add(L("",14)); DataGridView j = Table(new [] { "İş emri", "Miktar", "Dış işçilik TL", "Malzeme maliyeti", "Birim maliyet", "Durum" }, 230); foreach (ProductionJob x in data.ProductionJobs.Where(x=>x.OutsideOrder==id)) j.Rows.Add(x.Id, x.Qty, x.LaborCost, x.MaterialCost, data.ProductionUnitCost(x), x.Cancelled ? "İptal" : "Kayıtlı"); p.Controls.Add(j); actions.jobs = j; p.Controls.Add(Btn("Seçili dönüşü bedeliyle iptal et", actions.CancelReceipt)); p.Controls.Add(L("",10)); p.Controls.Add(Btn("CSV malzeme listesi", actions.ExportMaterial)); }
    /// <summary>
    /// A shipment draws from the order's source depot and a return draws from its work depot. The
    /// stock there is the maximum, and zero stock stops with a message. The default is min(max,
    /// max(0.01, suggested)), and a return suggests the full stock. For example, a maximum of 5
    /// with a suggestion of 0 gives 0.01, and with a suggestion of 8 gives 5.
    /// </summary>
    void OutsideMaterialEditor(string id, string item, bool returning) { OutsideOrder o = data.OutsideOrders.First(x=>x.Id==id); decimal max = data.Stock(item, returning ? o.WorkDepot : o.SourceDepot); if (max <= 0) { MessageBox.Show("Kaynak depoda bu malzeme yok."); return; } using (Form d = Editor(returning ? "Fason kalan malzeme dönüşü" : "Fason malzeme sevki")) { FlowLayoutPanel f = Flow(d, true); f.Controls.Add(L(data.Items.First(x=>x.Id==item).Name,17)); decimal suggested = returning ? max : data.OutsideMaterials(id).Single(x=>x.Item==item).Suggested; NumericUpDown q = Number(f, "Miktar", Math.Min(max, Math.Max(.01M, suggested)), .01M, max); DateTimePicker date = OutsideDate(f); MaterialSaveAction save = new MaterialSaveAction { dialogHolder = new MaterialDialog { d = d }, context = new MaterialEditorContext { owner = this, id = id, item = item, returning = returning }, qty = q, date = date, trace = TraceFields(f, item, null) }; f.Controls.Add(Btn("Depo hareketini kaydet", save.Save, true)); d.ShowDialog(this); } }
    /// <summary>
    /// Remaining is the planned quantity minus what has been received; 100 planned with 60 received
    /// allows at most 40, which is also the default. rebuild is assigned before the ValueChanged
    /// handler is attached and run once, so the trace fields match the quantity and are rebuilt
    /// whenever it changes.
    /// </summary>
    void OutsideReceiptEditor(string id) { OutsideOrder o = data.OutsideOrders.First(x=>x.Id==id); decimal remaining = o.Qty-data.OutsideReceived(id); if (o.Cancelled || remaining <= 0) { MessageBox.Show("Etkin kalan mamul miktarı yok."); return; } using (Form d = Editor("Fason mamul dönüşü ve dış işçilik")) { FlowLayoutPanel f = Flow(d, true); NumericUpDown q = Number(f, "Dönen mamul miktarı", remaining, .01M, remaining); DateTimePicker date = OutsideDate(f); NumericUpDown fee = Number(f, "Bu partinin dış işçilik bedeli / TL", 0, 0, 1000000000); TextBox reference = Field(f, "Tedarikçi belge / açıklama referansı", ""); reference.MaxLength = 100; f.Controls.Add(L("",10)); FlowLayoutPanel tracePanel=new FlowLayoutPanel{Width=610,Height=330,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true}; f.Controls.Add(tracePanel); ReceiptSaveAction receipt = new ReceiptSaveAction { dialogHolder = new ReceiptDialog { d = d }, context = new ReceiptEditorContext { order = o, owner = this, id = id }, qty = q, date = date, fee = fee, reference = reference, tracePanel = tracePanel, selections = new Dictionary<string,Func<TraceSelection>>() }; receipt.rebuild = receipt.RebuildTrace; q.ValueChanged += receipt.QuantityChanged; receipt.rebuild(); f.Controls.Add(L("",10)); f.Controls.Add(Btn("Mamul ve bedeli birlikte kaydet", receipt.Save, true)); d.ShowDialog(this); } }
}
