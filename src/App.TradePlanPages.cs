using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

partial class App : Form
{
    public int Page(string title)
    {
        var search = new TextBox();
        var g = Table(new[] { "#", "Numara", "Tür", "Aşama", "Tarih", "Cari", "Durum", "KDV dahil" }, 0);
        Action fill = () =>
        {
            g.Rows.Clear();
            // The search matches number, note and party name, ignoring case under the current
            // culture. Newest documents come first.
            foreach (var p in data.Plans.Where(x => (x.Number + " " + x.Note + " " + data.Parties.First(c => c.Id == x.Party).Name).IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0).OrderByDescending(x => x.CreatedUtc))
                g.Rows.Add(p.Id, p.Number, p.Kind, p.Stage, BusinessData.BusinessDay(p.Date).ToString("dd.MM.yyyy"), data.Parties.First(x => x.Id == p.Party).Name, data.PlanStatus(p), p.Lines.Sum(x => x.Document(x.Qty).Total).ToString("N2"));
        };
        search.TextChanged += (s, e) => fill();
        Func<TradePlan> selected = () => g.CurrentRow == null ? null : data.Plans.First(x => x.Id == (string)g.CurrentRow.Cells[0].Value);
        var detail = Main(Card(title, Button("Belgeler ve işlemler", () => { var p = selected(); if (p != null) PlanDetails(p.Id); }), Button("Düzelt", () => { var p = selected(); if (p != null) PlanEditor(p); }),
            Button("Onayla ve sabitle", () =>
            {
                var p = selected();
                // The list is refreshed only after the user confirms and Commit succeeds.
                if (p != null && MessageBox.Show(p.Number + " onaylanınca satırları sabitlenecek. Onaylansın mı?", "Belge onayı", MessageBoxButtons.YesNo) == DialogResult.Yes && Commit(() => data.ApprovePlan(p.Id))) PlanList();
            }),
            Button("Irsaliyeye dönüştür", () => { var p = selected(); if (p != null) ConvertPlanEditor(p.Id); }),
            Button("Faturaya dönüştür", () => { var p = selected(); if (p != null) FulfillOrderEditor(p.Id); }),
            Button("Belgeyi iptal et", () =>
            {
                var p = selected();
                if (p != null && MessageBox.Show("Plan iptal iziyle saklanacak. Bağlı etkin kayıt varsa işlem durur. Devam?", "Plan iptali", MessageBoxButtons.YesNo) == DialogResult.Yes && Commit(() => data.CancelPlan(p.Id))) PlanList();
            }),
            Button("Open Standard tablo olarak aktar", () => ExportGrid(g, "talep-teklif-siparis"))), new Label { Text = "Belgeler aşama bakımından bağlı kalır; onay, durum ve dönüşüm işlemleri ayrıdır.", AutoSize = true }, search, g);
        fill();
        return detail;
    }
    public int PlanDetails(string id)
    {
        TradePlan p = data.Plans.First(x => x.Id == id);
        var g = Table(new[] { "Ürün", "Ölçü/Malzeme/Birim", "Miktar", "Fiyat", "Durum", "Kaynak" }, 150);
        foreach (var l in p.Lines)
        {
            ItemCard c = data.Items.First(x => x.Id == l.Item);
            // Unit falls back to "Adet" when the item card has none.
            g.Rows.Add(c.Name + " " + data.OptionText(c, data.ItemProperties, x => x.ItemId), c.Unit ?? "Adet", l.Qty.ToString("N2"), l.Price.ToString("N2"), "onay", l.SourceLine);
        }
        var parent = p.Parent == null ? null : data.Plans.First(x => x.Id == p.Parent);
        var fin = data.Finance.Where(x => x.OrderId == p.Id).ToArray();
        var payments = new List<string>();
        foreach (Entry e in fin)
        {
            ItemCard item = data.Items.FirstOrDefault(x => x.Id == e.Item);
            // Entries cancelled as "yanlış kayıt" show as deleted. Other cancellations show their
            // reason, and live entries show whether they are posted.
            payments.Add(e.Id + ": " + e.Amount.ToString("N2") + " " + (e.Currency ?? data.Settings.Currency) + (item == null ? "" : " " + item.Name) + " " + (e.Cancelled ? (e.CancelReason == "yanlış kayıt" ? "Silindi" : e.CancelReason) : (BusinessData.ActiveEntry(e) ? "işlendi" : "bekliyor")));
        }
        var summary = new TextBox { ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        summary.Lines = new[]
        {
            "Belge: " + data.PlanTitle(p),
            "Cari: " + data.Parties.First(x => x.Id == p.Party).Name,
            "Durum: " + data.PlanStatus(p) + (p.Cancelled ? " - " + (p.CancelReason == "yanlış kayıt" ? "Numarayı silip kaydedin" : p.CancelReason) : ""),
            "Kaynak: " + (parent == null ? "Yok" : data.PlanTitle(parent)),
            "Dosya kökü: " + (p.Thread == null ? p.Id : p.Thread),
            "Şube / kasa: " + (p.Branch ?? "Yok") + " - " + (p.Depot ?? "Yok"),
            "Para birimi: " + (p.Currency ?? data.Settings.Currency),
            "Ödeme yöntemi: " + p.Payment + " / " + p.Term,
            "İçerik: " + data.PlanAttributesText(p),
            "Bu belge muhasebeye yansır: " + string.Join(" | ", data.PostingPreview(p).Take(6).Select(x => x.Account + (string.IsNullOrEmpty(x.Currency) ? "" : " " + x.Amount.ToString("N2") + " " + x.Currency + (x.Rate == 1m ? "" : " x" + x.Rate.ToString("N2"))) + " " + x.Label)),
            "Ödeme izleme: " + (payments.Count == 0 ? "Bağlı işlem yok" : string.Join(" | ", payments))
        };
        var page = Main(Card(data.PlanTitle(p), Button("Satırları tablo olarak aktar", () => ExportGrid(g, "plan-" + p.Number)), Tabs(Section("Belgeler ve işlemler", summary), Section("Satırlar", g))));
        return page;
    }
    public void PlanEditor(TradePlan existing)
    {
        bool refreshing = false;
        var d = new Dialog((existing == null ? "Belge" : "Belgeyi düzelt") + " - " + data.Settings.Ui).F;
        TradePlan source = existing == null || existing.Parent == null ? null : data.Plans.First(x => x.Id == existing.Parent);
        var number = Box(d, "Teklif, talep, sipariş veya formal belge numarası", 0, 0, existing == null ? data.NextPlanNumber("Teklif") : existing.Number);
        var kind = Combo(d, "Tür", 0, 1, existing == null ? "Teklif" : existing.Kind); Planning(kind);
        var stage = Combo(d, "Aşama", 0, 2, existing == null ? "teklif" : existing.Stage); Planning(stage);
        var party = Combo(d, "Tedarikçi veya müşteri", 0, 3, PartyName(existing == null ? null : existing.Party)); Lookup(party, () => data.Parties.Select(c => c.Name), () => PartyEditor(), "Cari kartı aç");
        var note = Box(d, "Not", 0, 5, existing == null ? "" : existing.Note);
        var choose = Combo(d, "Satıra kart seç", 0, 4, FirstKeyedName(data.Items)); Lookup(choose, () => data.Items.Select(c => c.Name), () => ItemEditor(), "Malzeme kartı aç");
        var g = Grid(false, "Kod", "Ürün", "Ölçü / Malzeme / Birim", "Miktar", "Fiyat", "İnd.", "KDV", "Dahil", "Brüt", "KDV", "Toplam");
        // Errors while the user is still typing are swallowed here. Parsing errors surface on save
        // instead.
        Action totals = () => { try { ReadDocumentLines(g); } catch { } };
        // The refreshing flag stops totals from re-entering through the CellValueChanged events
        // raised by its own writes. Only the Qty through Dahil columns (3 to 7) trigger a
        // recalculation.
        g.CellValueChanged += (s, e) => { if (!refreshing && e.ColumnIndex >= 3 && e.ColumnIndex <= 7) { refreshing = true; try { totals(); } finally { refreshing = false; } } };
        Action<TradePlanLine> add = line =>
        {
            int row = g.Rows.Add(line.Item, data.Items.First(x => x.Id == line.Item).Name, data.Items.First(x => x.Id == line.Item).Unit ?? "Adet", line.Qty, line.Price, line.Discount, line.VatRate, line.TaxIncluded, 0m, 0m, 0m);
            g.Rows[row].Tag = line;
            totals();
        };
        // Documents derived from a parent keep the parent's lines. New items are allowed only on
        // documents without a source. The default price is the sales price for "Satış" and the
        // purchase price otherwise.
        Action choice = () => { if (existing != null && existing.Parent != null) MessageBox.Show("Kaynak belge satırları korunur; yeni ürün için ayrı teklif oluşturun."); else { var c = data.Items.First(x => x.Id == Key(choose)); add(new TradePlanLine { Id = Guid.NewGuid().ToString("N"), Item = c.Id, Qty = 1m, Price = kind.SelectedItem.ToString() == "Satış" ? c.Price : c.PurchasePrice, VatRate = c.VatRate, TaxIncluded = c.TaxIncluded }); } };
        Action remove = () => { if (g.CurrentRow != null) g.Rows.Remove(g.CurrentRow); };
        var save = new Button { Text = "Belgeyi kaydet", Width = 180 };
        save.Click += (s, e) =>
        {
            try
            {
                // EndEdit commits the cell being edited so the value typed last is included in the
                // parse.
                g.EndEdit();
                List<DocumentLine> parsed = ReadDocumentLines(g);
                var lines = new List<TradePlanLine>();
                for (int i = 0; i < parsed.Count; i++)
                {
                    // Each row's Tag keeps the original line, so saving preserves its Id and
                    // SourceLine. Rows added without a Tag get a new Id and no source. This relies
                    // on parsed lines keeping grid row order.
                    TradePlanLine link = g.Rows[i].Tag as TradePlanLine;
                    DocumentLine row = parsed[i];
                    lines.Add(new TradePlanLine { Id = link == null ? Guid.NewGuid().ToString("N") : link.Id, SourceLine = link == null ? null : link.SourceLine, Item = row.Item, Qty = row.Qty, Price = row.Price, Discount = row.Discount, VatRate = row.VatRate, TaxIncluded = row.TaxIncluded });
                }
                // New documents are created through CreatePlan. Existing ones are updated in place
                // inside Commit, and stage is not changed when editing.
                if (Commit(() => { if (existing == null) data.CreatePlan(number.Text.Trim(), kind.Text, stage.Text, Key(party), DateTime.Today, note.Text, lines); else { var p = data.Plans.First(x => x.Id == existing.Id); p.Number = number.Text.Trim(); p.Kind = kind.Text; p.Party = Key(party); p.Note = note.Text; p.Lines = lines; } })) { d.Close(); PlanList(); }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        };
        d.Controls.Add(Card(existing == null ? "Teklif, talep, sipariş veya formal belge" : "Belgeyi düzelt", new Label { Text = source == null ? "" : "Kaynak: " + data.PlanTitle(source), AutoSize = true }, Panel(number, kind, stage, party, choose, Button("Satır ekle", choice), Button("Secili satırı kaldır", remove), note), g, save));
        if (existing != null) foreach (var l in existing.Lines) add(l);
        d.Show();
    }
    public void ConvertPlanEditor(string id)
    {
        TradePlan p = data.Plans.First(x => x.Id == id);
        var d = new Dialog("Irsaliyeye dönüştür - " + data.Settings.Ui).F;
        var number = Box(d, "NO", 0, 0, data.NextDocumentNumber("Perakende irsaliye"));
        d.Controls.Add(Card(data.PlanTitle(p), number, Button("Dönüştür", () =>
        {
            string next = null;
            // The new document's Id is captured inside Commit so the editor can open on it only
            // after the conversion is stored.
            if (Commit(() => next = data.ConvertPlan(id, number.Text.Trim()).Id)) { d.Close(); PlanList(); PlanEditor(data.Plans.First(x => x.Id == next)); }
        })));
        d.ShowDialog();
    }
    public void FulfillOrderEditor(string id)
    {
        TradePlan p = data.Plans.First(x => x.Id == id);
        // Both the dotless and the dotted spelling of "Satış" are checked, so either one selects
        // the sales title.
        var d = new Dialog((p.Kind.IndexOf("Satıs") >= 0 || p.Kind.IndexOf("Satış") >= 0 ? "Satıştan fatura" : "Malzeme kabulunden alış faturası") + " - " + data.Settings.Ui).F;
        var number = Box(d, "NO", 0, 0, data.NextDocumentNumber("Alis") + "-F"); var depot = Combo(d, "Kasa", 0, 1, data.Settings.CloseDepot); Money(depot, "Kasa");
        var quantities = new Dictionary<string, NumericUpDown>(); var traces = new Dictionary<string, Func<TraceSelection>>(); var g = Panel(); int rows = 0;
        foreach (TradePlanLine l in p.Lines)
        {
            ItemCard c = data.Items.First(x => x.Id == l.Item);
            // Each line takes one label row plus three rows for its trace picker, so rows grows by
            // 4 per line and drives the dialog height.
            Label label = Label((rows++) + 2, 0, c.Name + " " + data.OptionText(c, data.ItemProperties, x => x.ItemId)); g.Controls.Add(label);
            var q = new NumericUpDown { Left = 218, Top = label.Top - 3, Width = 96, Maximum = 1000000m, Value = l.Qty }; quantities[l.Id] = q; g.Controls.Add(q);
            Panel traceRow = Panel(0, label.Top + 28, 520, 112);
            Func<TraceSelection> trace = EntryTracePicker(traceRow, c); traces[l.Id] = trace; g.Controls.Add(traceRow); rows += 3;
        }
        // Height is capped 40 px below the primary screen's working area so the save button stays
        // reachable with many lines.
        d.Height = Math.Min(Screen.PrimaryScreen.WorkingArea.Height - 40, 300 + rows * 34 * TextScale()); d.Controls.Add(g);
        d.Controls.Add(Button("Faturayı kaydet", () =>
        {
            // Quantities and trace selections are keyed by line Id and read only when saving, so
            // they reflect the user's last edits.
            if (Commit(() => data.FulfillOrder(id, number.Text.Trim(), DateTime.Today, Key(depot), quantities.ToDictionary(x => x.Key, x => x.Value.Value), traces.ToDictionary(x => x.Key, x => x.Value())))) { d.Close(); PlanList(); PlanDetails(id); }
        }));
        d.ShowDialog();
    }
    public Form SectionForm(string title, string text, IEnumerable<Tuple<string, string, string[]>> tables, params Button[] buttons)
    {
        var tr = new CultureInfo("tr-TR");
        var form = new Form { Text = title + " - " + data.Settings.Ui, StartPosition = FormStartPosition.CenterParent, Width = 960, Height = 640 };
        var sections = new TabControl { Dock = DockStyle.Fill };
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var notice = new Label { Text = text, AutoSize = true };
        var actions = new FlowLayoutPanel { AutoSize = true };
        var back = new Button { Text = "Geri", AutoSize = true, DialogResult = DialogResult.Cancel };
        Func<string, string, string[], DataGridView> section = (caption, name, headers) =>
        {
            var page = new TabPage(caption);
            sections.TabPages.Add(page);
            DataGridView grid = Table(headers, 300);
            grid.Name = name;
            grid.Dock = DockStyle.Fill;
            // Every column formats with the tr-TR culture, so numbers and dates appear in Turkish
            // format whatever the system culture is.
            foreach (DataGridViewColumn column in grid.Columns) column.DefaultCellStyle.FormatProvider = tr;
            page.Controls.Add(grid);
            return grid;
        };
        foreach (var t in tables) section(t.Item1, t.Item2, t.Item3);
        actions.Controls.AddRange(buttons); actions.Controls.Add(back);
        footer.Controls.Add(notice); footer.Controls.Add(actions);
        // Width limits follow the footer so the notice wraps instead of widening the form. The 200
        // px minimum keeps it readable when the form is very narrow.
        footer.Resize += (s, e) =>
        {
            notice.MaximumSize = new Size(Math.Max(200, footer.ClientSize.Width - 10), 0);
            actions.Width = Math.Max(200, footer.ClientSize.Width - 10);
        };
        form.Controls.Add(sections); form.Controls.Add(footer);
        form.CancelButton = back;
        // Focus starts on Geri, which is also the CancelButton, so Enter or Esc leaves without
        // triggering an action.
        form.Shown += (s, e) => back.Focus();
        return form;
    }
    public bool ApplyReview(TradeReview review)
    {
        // The candidate is cloned through JSON, so later changes to the review do not reach the
        // live data.
        return Commit(() => data = WireJson.Clone<BusinessData>(review.Candidate));
    }
    public void PrepareUbl(EDocumentRecord doc)
    {
        var d = new Dialog("İmzasız UBL ön kontrolü - " + data.Settings.Ui).F;
        var series = Box(d, "Seri", 0, 0, "");
        var date = new DateTimePicker { Format = DateTimePickerFormat.Short };
        var number = Box(d, "Belge numarası", 0, 1, "");
        var type = Combo(d, "Belge tipi", 0, 2, "SATIS");
        var profile = Combo(d, "Senaryo", 0, 3, doc.Kind == "e-İrsaliye" ? "TEMELIRSALIYE" : "TEMELFATURA");
        var reference = Box(d, "Referans numarası", 0, 4, "");
        var referenceDate = Box(d, "Referans tarihi", 0, 5, "");
        var driverFirst = Box(d, "Şoför adı", 0, 6, "");
        var driverLast = Box(d, "Şoför soyadı", 0, 7, "");
        var driverId = Box(d, "Şoför kimlik numarası", 0, 8, "");
        Action nextNumber = () =>
        {
            // Without a remote connection the number is left for the user to type in.
            if (remote == null) return;
            try
            {
                // The series is trimmed and upper-cased with the invariant culture, so Turkish
                // casing rules such as dotted i do not change it.
                number.Text = remote.Require(new ApiRequest { Op = "edoc-number", EDDocument = doc.Id, EDSeries = series.Text.Trim().ToUpperInvariant(), EDYear = date.Value.Year }).Code;
            }
            catch (Exception ex) { ShowOperationProblem(ex.Message, "Belge numarası", false); }
        };
        Action prepare = () =>
        {
            try
            {
                var options = new UblPreparationOptions { Number = number.Text.Trim(), IssueDate = date.Value, InvoiceType = type.Text, Profile = profile.Text, ReferenceNumber = reference.Text.Trim(), ReferenceDate = referenceDate.Text.Trim(), DriverFirstName = driverFirst.Text.Trim(), DriverLastName = driverLast.Text.Trim(), DriverIdentity = driverId.Text.Trim() };
                string xml = UblPreparation.BuildUnsigned(doc, options);
                string package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GIB-PACKAGES", "UBLTR", "UBLTR_1.2.1_Paketi");
                // The schema check runs before the save dialog, so a file that fails validation is
                // never written. The flag selects the dispatch schema for e-İrsaliye.
                UblPreparation.ValidateOfficialXsd(xml, package, doc.Kind == "e-İrsaliye");
                // The file name marks the XML as unsigned and not sent.
                using (var save = new SaveFileDialog { FileName = "IMZASIZ-GONDERILMEDI-" + number.Text + ".xml", Filter = "İmzasız UBL XML|*.xml" })
                    if (save.ShowDialog(this) == DialogResult.OK)
                    {
                        File.WriteAllText(save.FileName, xml, Encoding.UTF8);
                        MessageBox.Show("GİB paketindeki XSD kontrolü geçti. Dosya imzasız hazırlıktır; gerçek gönderim veya resmî kabul yapılmadı.");
                    }
            }
            catch (Exception ex) { ShowOperationProblem(ex.Message, "İmzasız UBL ön kontrolü", false); }
        };
        d.Controls.Add(Card("İmzasız UBL ön kontrolü", Panel(series, date, number, type, profile, reference, referenceDate, driverFirst, driverLast, driverId), Button("Numara al", nextNumber), Button("XSD kontrolü ve kaydet", prepare)));
        d.Show();
    }
    public void RememberText(PreferenceStore store, string key, TextBox box)
    {
        var timer = new Timer { Interval = 500 };
        string pending = null;
        string saved = store.Get<string>("filter:" + key);
        if (saved != null) box.Text = saved;
        // Each keystroke restarts a 500 ms timer, so the filter is stored once typing pauses
        // rather than on every character.
        box.TextChanged += (s, e) => { pending = box.Text; timer.Stop(); timer.Start(); };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            if (pending != null) { store.Set("filter:" + key, pending); pending = null; }
        };
        // A filter still waiting in the timer is flushed when the box is disposed, then the timer
        // is released.
        box.Disposed += (s, e) =>
        {
            timer.Stop();
            if (pending != null) store.Set("filter:" + key, pending);
            timer.Dispose();
        };
    }
    public void RememberChoice(PreferenceStore store, string key, ComboBox box)
    {
        string saved = store.Get<string>("choice:" + key);
        // A saved choice is applied only if it is still one of the box's items. Otherwise the
        // current selection is kept.
        if (saved != null && box.Items.Contains(saved)) box.SelectedItem = saved;
        box.SelectedIndexChanged += (s, e) => store.Set("choice:" + key, Convert.ToString(box.SelectedItem));
    }
    public void RememberRange(PreferenceStore store, string key, DateTimePicker from, DateTimePicker to)
    {
        RangePreference saved = store.Get<RangePreference>("range:" + key);
        // A stored range is applied only when From is not after To, so a reversed range never
        // reaches the pickers.
        if (saved != null && saved.From <= saved.To) { from.Value = saved.From; to.Value = saved.To; }
        // Only date parts are stored, and only while the range is ordered. An intermediate
        // reversed state during editing is not saved.
        from.ValueChanged += (s, e) => { if (from.Value.Date <= to.Value.Date) store.Set("range:" + key, new RangePreference { From = from.Value.Date, To = to.Value.Date }); };
        to.ValueChanged += (s, e) => { if (from.Value.Date <= to.Value.Date) store.Set("range:" + key, new RangePreference { From = from.Value.Date, To = to.Value.Date }); };
    }
    public void RememberGrid(PreferenceStore store, string key, DataGridView grid)
    {
        // Column names are taken once here. Capture compares against this count to skip grids
        // whose columns were rebuilt later.
        string[] columns = grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name).ToArray();
        var timer = new Timer { Interval = 500 };
        var menu = new ContextMenuStrip();
        GridPreference pending = null;
        bool applying = false;
        Action capture = () =>
        {
            // Layout is captured only for read-only grids whose column set still matches the one
            // seen at setup, and never while a saved layout is being applied. Without the applying
            // check, restoring would save the half-applied layout back over the stored one.
            if (applying || grid.Disposing || grid.IsDisposed || !grid.ReadOnly || !grid.IsHandleCreated || grid.Columns.Count != columns.Length) return;
            pending = new GridPreference { Columns = grid.Columns.Cast<DataGridViewColumn>().Select(c => new ColumnPreference { Name = c.Name, Index = c.DisplayIndex, Visible = c.Visible, Weight = c.FillWeight }).ToList() };
            timer.Stop();
            timer.Start();
        };
        Action restore = () =>
        {
            if (grid.Disposing || grid.IsDisposed || !grid.ReadOnly) return;
            timer.Stop();
            pending = null;
            GridPreference saved = store.Get<GridPreference>(key);
            // A stored layout is used only if it fully matches this grid: one entry per column,
            // unique names that all exist, display indexes forming a permutation of 0..n-1, a
            // finite fill weight between 1 and 10000, and at least one visible column. Anything
            // else leaves the grid as designed instead of failing partway.
            bool valid = saved != null && saved.Columns != null && saved.Columns.Count == grid.Columns.Count
                && !saved.Columns.Any(x => x == null || string.IsNullOrEmpty(x.Name))
                && saved.Columns.Select(x => x.Name).Distinct().Count() == grid.Columns.Count
                && !saved.Columns.Any(x => !grid.Columns.Contains(x.Name) || x.Index < 0 || x.Index >= grid.Columns.Count || float.IsNaN(x.Weight) || float.IsInfinity(x.Weight) || x.Weight < 1f || x.Weight > 10000f)
                && saved.Columns.Select(x => x.Index).Distinct().Count() == grid.Columns.Count
                && saved.Columns.Any(x => x.Visible);
            if (!valid) return;
            applying = true;
            try
            {
                // Display indexes are set in ascending order so each column lands in its final
                // slot. Assigning them out of order would let later assignments shift columns
                // placed earlier.
                foreach (ColumnPreference c in saved.Columns.OrderBy(x => x.Index))
                {
                    grid.Columns[c.Name].DisplayIndex = c.Index;
                    grid.Columns[c.Name].FillWeight = c.Weight;
                    grid.Columns[c.Name].Visible = c.Visible;
                }
            }
            finally { applying = false; }
        };
        // Restore runs on handle creation and again on re-parenting, because a layout applied
        // before the grid is shown may not hold.
        grid.HandleCreated += (s, e) => restore();
        grid.ParentChanged += (s, e) => { if (grid.Parent != null) restore(); };
        grid.ColumnDisplayIndexChanged += (s, e) => capture();
        grid.ColumnWidthChanged += (s, e) => capture();
        grid.ColumnStateChanged += (s, e) => { if (e.StateChanged == DataGridViewElementStates.Visible) capture(); };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            if (pending != null) { store.Set(key, pending); pending = null; }
        };
        menu.Opening += (s, e) =>
        {
            if (!grid.ReadOnly) { e.Cancel = true; return; }
            // The menu is rebuilt on every opening so the check marks follow the current
            // visibility. The old items are disposed before the list is cleared.
            foreach (ToolStripItem old in menu.Items.Cast<ToolStripItem>().ToArray()) old.Dispose();
            menu.Items.Clear();
            foreach (DataGridViewColumn column in grid.Columns)
            {
                var item = new ToolStripMenuItem(column.HeaderText) { Checked = column.Visible };
                item.Click += (sender, args) =>
                {
                    // Hiding the last visible column is refused, so a grid can never be saved with
                    // no visible columns, which restore would reject.
                    if (column.Visible && grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible) == 1) return;
                    column.Visible = !column.Visible;
                };
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            var reset = new ToolStripMenuItem("Bu tablonun görünümünü sıfırla");
            reset.Click += (sender, args) =>
            {
                // Reset removes the stored key first and sets applying, so the column changes it
                // makes are not captured and saved again.
                applying = true;
                try
                {
                    timer.Stop();
                    pending = null;
                    store.Remove(key);
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        column.DisplayIndex = column.Index;
                        column.Visible = true;
                        column.FillWeight = 100f;
                    }
                }
                finally { applying = false; }
            };
            menu.Items.Add(reset);
        };
        grid.ContextMenuStrip = menu;
        // Any change still waiting in the debounce is written on disposal, so an edit made within
        // 500 ms of closing is not lost.
        grid.Disposed += (s, e) =>
        {
            timer.Stop();
            if (pending != null) store.Set(key, pending);
            timer.Dispose();
            menu.Dispose();
        };
    }
}
