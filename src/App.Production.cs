/*
 * Holds the production screens: recipe drafting, work order planning, material needs, completing
 * and cancelling production, and printing product labels. The recipe and planning dialogs gather
 * input and pass it to `data` through `Commit`. Completion and cancellation follow a longer path.
 * A `ProductionReview` is built first and checked against current data with `Matches`. It is shown
 * read-only in `ReviewProduction` and checked again, and only then is it applied inside `Commit`.
 * The label page keeps its templates in `Preferences` and draws through `ProductLabelRenderer`. A
 * few shared helpers follow: opening the guide, grid styling and tab reuse.
 */
using System;
using System.Linq;

internal partial class App : System.Windows.Forms.Form
{
    /// <summary>
    /// Opens a modal dialog that saves a new recipe as a draft. When `previous` is given, it
    /// prefills name, product, base quantity and component lines from it, so saving produces a new
    /// recipe record rather than an edit in place.
    /// </summary>
    void RecipeEditor(ProductRecipe previous)
    {
        using (var editor = new System.Windows.Forms.Form { Text = "Reçete / yeni sürüm", Size = new System.Drawing.Size(1150, 820), StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, Font = Font, BackColor = bg })
        {
            var left = Flow(editor, true);
            var name = Field(left, "Reçete adı", previous == null ? "" : previous.Name);
            // List entries use the form "id | name". The save handler later splits on '|' and
            // takes part 0 as the key, so this format must stay in step with that parsing.
            var product = Select(left, "Üretilecek mamul", data.Items.Where(x => !x.ServiceOnly).Select(x => x.Id + " | " + x.Name).ToArray());
            if (previous != null) ChooseKey(product, previous.Product);
            // Component quantities in the grid are consumption per this base quantity of finished
            // product. For example, base 10 with a line of 2 means 2 per 10 units produced.
            // Allowed range is 0.01 to 1,000,000.
            var basis = Number(left, "Reçetenin baz mamul miktarı", previous == null ? 1M : previous.BaseQty, .01M, 1000000);
            var material = Select(left, "Bileşen / hammadde", data.Items.Where(x => !x.ServiceOnly).Select(x => x.Id + " | " + x.Name).ToArray());
            var grid = Table(new[] { "Kod", "Hammadde", "Baz miktar için tüketim", "Fire %", "Kaydedilen birim maliyet" }, 230);
            grid.ReadOnly = false;
            // Code and name come from the item list and are only set by "Bileşen ekle" or the
            // prefill. Only quantity, waste % and unit cost are editable.
            grid.Columns[0].ReadOnly = grid.Columns[1].ReadOnly = true;
            // Each line's name is looked up with `First`, so every item referenced by the previous
            // recipe must still exist in `data.Items`.
            if (previous != null) foreach (var l in previous.Lines) grid.Rows.Add(l.Item, data.Items.First(x => x.Id == l.Item).Name, l.Qty, l.WastePercent, l.UnitCost);
            // Adds the selected component with quantity, waste and cost all zero, for the user to
            // fill in. The same item can be added more than once.
            left.Controls.Add(Btn("Bileşen ekle", () => { grid.Rows.Add(material.SelectedItem.ToString().Split('|')[0].Trim(), material.SelectedItem.ToString().Split('|')[1].Trim(), 0m, 0m, 0m); }, false));
            left.Controls.Add(grid);
            var buttons = new System.Windows.Forms.FlowLayoutPanel { Width = 1000, Height = 60 };
            buttons.Controls.Add(Btn("Satırı kaldır", () => { if (grid.CurrentRow != null) grid.Rows.Remove(grid.CurrentRow); }, false));
            buttons.Controls.Add(Btn("Taslak reçeteyi kaydet", () =>
            {
                try
                {
                    // The role is checked only when `remote` is set. With no remote session, the
                    // check is skipped.
                    if (remote != null && remote.Role != "Yönetici") throw new System.UnauthorizedAccessException("Reçete hazırlama yönetici yetkisi gerektirir.");
                    var lines = new System.Collections.Generic.List<RecipeLine>();
                    // Every grid row is read, and cell values go through `Dec`. `Value + ""` turns
                    // a null code cell into an empty string instead of throwing.
                    foreach (System.Windows.Forms.DataGridViewRow r in grid.Rows) lines.Add(new RecipeLine { Item = r.Cells[0].Value + "", Qty = Dec(r.Cells[2].Value), WastePercent = Dec(r.Cells[3].Value), UnitCost = Dec(r.Cells[4].Value) });
                    string key = null;
                    // `key` is assigned inside the committed action. If `Commit` reports failure,
                    // the handler returns early and the editor stays open with its input intact.
                    if (!Commit(() => key = data.CreateRecipe(name.Text.Trim(), product.SelectedItem.ToString().Split('|')[0].Trim(), basis.Value, lines).Id)) return;
                    // The editor is closed before `ProductionPage` rebuilds the page, and the
                    // message then shows the new recipe id.
                    editor.Close();
                    ProductionPage();
                    System.Windows.Forms.MessageBox.Show("Reçete taslağı kaydedildi. Ayrı incelemeden sonra yayınlayın: " + key);
                }
                catch (System.Exception ex) { System.Windows.Forms.MessageBox.Show("Reçete kaydedilemedi: " + ex.Message); }
            }, true));
            left.Controls.Add(buttons);
            editor.ShowDialog(this);
        }
    }

    /// <summary>
    /// Plans a production work order from a published recipe. The raw-material depot,
    /// finished-goods depot, due date, work centre and an optional sales order are all passed to
    /// `data.PlanProduction` in one call.
    /// </summary>
    void ProductionPlanEditor()
    {
        using (var w = Editor("Üretim iş emri planla"))
        {
            var left = Flow(w, true);
            // Only published recipes are offered. Drafts saved by the recipe editor do not appear
            // here until published.
            var recipe = Select(left, "Yayınlanmış reçete", data.Recipes.Where(x => x.Published).Select(x => x.Id + " | " + x.Name + " / v" + x.Version).ToArray());
            var qty = Number(left, "Üretilecek mamul miktarı", 1, .01M, 1000000);
            var from = Select(left, "Hammadde deposu", DepotOptions());
            var to = Select(left, "Mamul giriş deposu", DepotOptions());
            var due = new TurkishDateTimePicker { Width = 300, Value = System.DateTime.Today };
            // Adds an empty label of size 10 above the date picker, placed where the other inputs
            // have their captions.
            left.Controls.Add(L("", 10));
            left.Controls.Add(due);
            var center = Field(left, "İş merkezi / makine", "");
            // The first entry has nothing before the '|' separator and stands for production not
            // tied to an order. Sales orders are listed only at stage "Sipariş", of kind "Satış",
            // approved and not cancelled.
            var order = Select(left, "Satış siparişi (isteğe bağlı)", new[] { " | Bağımsız üretim" }.Concat(data.Plans.Where(x => x.Stage == "Sipariş" && x.Kind == "Satış" && x.Approved && !x.Cancelled).Select(x => x.Id + " | " + x.Number)).ToArray());
            // `due.Value.Date` drops the time of day. The window closes and the page refreshes
            // only when `Commit` succeeds.
            left.Controls.Add(Btn("İş emrini kaydet", () => { if (Commit(() => data.PlanProduction(Key(recipe), qty.Value, Key(from), Key(to), due.Value.Date, center.Text.Trim(), Key(order)))) { w.Close(); ProductionPage(); } }, true));
            w.ShowDialog(this);
        }
    }

    /// <summary>
    /// Shows the material requirement of one work order as a page. Each row of
    /// `data.MaterialPlan(id)` becomes a grid row with normal use, waste, total need, stock,
    /// reserves by other orders, availability and shortage.
    /// </summary>
    void ProductionNeeds(string id)
    {
        var left = Page("Malzeme ihtiyacı / " + id);
        var grid = Table(new[] { "Hammadde", "Normal sarf", "Fire", "Toplam ihtiyaç", "Depo stoğu", "Diğer emir rezervi", "Kullanılabilir", "Eksik miktar" }, 330);
        // Item names come from `First` on `data.Items`, so each material in the plan must exist in
        // the item list.
        foreach (var m in data.MaterialPlan(id)) grid.Rows.Add(data.Items.First(x => x.Id == m.Item).Name, m.Normal, m.Waste, m.Required, m.OnHand, m.OtherReserved, m.Available, m.Shortage);
        left.Controls.Add(grid);
        left.Controls.Add(L("", 11));
        // The export reads the grid as it is shown, with the columns defined above.
        left.Controls.Add(Btn("CSV dışa aktar", () => ExportCsv("Malzeme-İhtiyaç-Listesi", grid), false));
        left.Controls.Add(Btn("Çok seviyeli ihtiyaç / satın alma", () => ShowMultiLevelPlan(id), true));
    }

    /// <summary>
    /// Collects labour, overhead and actual minutes for finishing a work order, plus the serial/lot
    /// choices built by `ProductionTraceFields`. It then sends them through the review-and-confirm
    /// path in `CommitProductionReview`.
    /// </summary>
    void ProductionCompleteEditor(string id)
    {
        using (var w = Editor("Üretimi tamamla"))
        {
            var left = Flow(w, true);
            left.Controls.Add(L(id, 13));
            var traceChoices = ProductionTraceFields(left, id);
            // Labour and overhead are totals for the whole order, not per unit. Each allows 0 to
            // 1,000,000,000.
            var labor = Number(left, "Toplam işçilik maliyeti", 0, 0, 1000000000);
            var overhead = Number(left, "Toplam genel gider payı", 0, 0, 1000000000);
            var minutes = Number(left, "Gerçekleşen çalışma süresi (dakika)", 0, 0, 1000000);
            left.Controls.Add(L("", 10));
            left.Controls.Add(Btn("Üretimi ve maliyeti kaydet", () =>
            {
                try
                {
                    if (remote != null && remote.Role != "Yönetici") throw new System.UnauthorizedAccessException("Üretim maliyeti kaydı yönetici yetkisi gerektirir.");
                    // `x.Value()` is called here, at click time, so the review holds the
                    // serial/lot selections current when the button is pressed. The review is
                    // dated with the current local time.
                    var review = ProductionReview.Complete(data, id, System.DateTime.Now, labor.Value, overhead.Value, minutes.Value, traceChoices.ToDictionary(x => x.Key, x => x.Value()));
                    // A false result means the review was refused, declined or did not commit. The
                    // dialog stays open so the inputs can be changed.
                    if (!CommitProductionReview(review)) return;
                    w.Close(); ProductionPage();
                }
                catch (System.Exception ex) { ShowOperationProblem(ex.Message, "Üretim tamamlama", false); }
            }, true));
            w.ShowDialog(this);
        }
    }

    /// <summary>
    /// Shows a prepared production review read-only and returns true only when "Onayla ve kaydet"
    /// closes the dialog with OK. Closing the window or pressing Escape returns false.
    /// </summary>
    bool ReviewProduction(ProductionReview review)
    {
        // The Turkish culture is used for all numbers here, so they show a decimal comma. For
        // example, 1234.5 becomes "1.234,50" with "N2".
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        using (var w = new System.Windows.Forms.Form {
            Text = "Üretim işlemini kontrol edin", Size = new System.Drawing.Size(1120, 860),
            MinimumSize = new System.Drawing.Size(900, 650), StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
            Font = Font, BackColor = bg
        })
        {
            var page = new System.Windows.Forms.TableLayoutPanel {
                Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 1, RowCount = 7,
                Padding = new System.Windows.Forms.Padding(14)
            };
            w.Controls.Add(page);
            // Seven rows: identity, costs, movements caption, movements grid, stocks caption,
            // stocks grid and footer. The two 50% rows split the leftover height evenly between
            // the two grids.
            page.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 75));
            page.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 65));
            page.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35));
            page.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50));
            page.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35));
            page.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50));
            page.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 95));

            var identity = new System.Windows.Forms.Label {
                Name = "reviewIdentity",
                Text = review.Kind + "\r\nİş emri: " + review.Job + " · " + review.Product + " · Miktar: " + review.Qty.ToString("0.##", tr) + " " + review.ProductUnit + "\r\nReçete: " + review.Recipe + " · Kontrol zamanı: " + review.Date.ToString("dd.MM.yyyy HH:mm"),
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            page.Controls.Add(identity, 0, 0);
            // For a cancellation, the cost line says that costs already recorded are kept, not
            // that new costs will be written.
            var costPrefix = review.Cancellation ? "Geçmişte kayıtlı maliyetler korunur" : "Kaydedilecek maliyetler";
            var costs = new System.Windows.Forms.Label {
                Name = "reviewCosts",
                Text = costPrefix + " · Malzeme: " + review.Material.ToString("N2", tr) + " ₺ · İşçilik: " + review.Labor.ToString("N2", tr) + " ₺ · Genel gider: " + review.Overhead.ToString("N2", tr) + " ₺\r\nToplam: " + (review.Material + review.Labor + review.Overhead).ToString("N2", tr) + " ₺ · Birim: " + review.UnitCost.ToString("N4", tr) + " ₺ · Gerçekleşen süre: " + review.Minutes.ToString("0.##", tr) + " dk\r\nKasa/banka ödemesi ve müşteri borcu oluşturulmaz. Bu maliyetler reçete ve girilen değerlerdendir; otomatik stok değerlemesi değildir.",
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            page.Controls.Add(costs, 0, 1);
            page.Controls.Add(new System.Windows.Forms.Label { Text = "Malzeme / mamul hareketleri ve seçilen seri-lot", Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 2);
            var grid = Table(new[] { "İşlem", "Ürün kodu", "Ürün", "Miktar", "Birim", "Çıkış deposu", "Giriş deposu", "Seri / lot" }, 230);
            grid.Name = "reviewMovements"; grid.DefaultCellStyle.FormatProvider = tr;
            grid.Columns[3].DefaultCellStyle.Format = "0.##"; grid.Columns[3].DefaultCellStyle.FormatProvider = tr;
            grid.Dock = System.Windows.Forms.DockStyle.Fill;
            foreach (var move in review.Movements) grid.Rows.Add(move.Kind, move.Item, move.Name, move.Qty, move.Unit, move.From, move.To, move.Trace);
            page.Controls.Add(grid, 0, 3);
            // An empty stock list is treated as a cancellation with no stock effect. The caption
            // then says only the open work order is cancelled.
            page.Controls.Add(new System.Windows.Forms.Label { Text = review.Stocks.Count == 0 ? "Bu iptalde stok hareketi yok; yalnız açık iş emri iptal edilir." : "Depo stoklarının kayıt öncesi / sonrası karşılaştırması", Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 4);
            var stocks = Table(new[] { "Ürün kodu", "Ürün", "Depo", "Birim", "Şimdi", "Kayıttan sonra", "Değişim" }, 210);
            stocks.Name = "reviewStocks"; stocks.DefaultCellStyle.FormatProvider = tr;
            foreach (var c in new[] { 4, 5 }) { stocks.Columns[c].DefaultCellStyle.Format = "0.##"; stocks.Columns[c].DefaultCellStyle.FormatProvider = tr; }
            // The three-part format adds an explicit sign. With the Turkish culture, 2.5 shows as
            // "+2,5", -3 as "-3" and 0 as "0".
            stocks.Columns[6].DefaultCellStyle.FormatProvider = tr; stocks.Columns[6].DefaultCellStyle.Format = "+0.##;-0.##;0";
            stocks.Dock = System.Windows.Forms.DockStyle.Fill;
            foreach (var stock in review.Stocks) stocks.Rows.Add(stock.Item, stock.Name, stock.Depot, stock.Unit, stock.Before, stock.After, stock.Delta);
            page.Controls.Add(stocks, 0, 5);

            var footer = new System.Windows.Forms.FlowLayoutPanel {
                Dock = System.Windows.Forms.DockStyle.Fill,
                FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                WrapContents = false
            };
            footer.Controls.Add(new System.Windows.Forms.Label {
                Text = review.Cancellation
                    ? "İptal geçmişi silmez. Tamamlanmış üretimde bağlı sarf/fire/giriş geri alınır. Tüketilmiş mamul veya kilitli dönem nedeniyle sunucu reddedebilir."
                    : "Henüz kayıt yapılmadı. Ürün, miktar, depo, seri/lot ve maliyeti kontrol edin. Sunucu kaydetme anında stok, yetki ve dönem kontrollerini yeniden yapar.",
                AutoSize = true, MaximumSize = new System.Drawing.Size(1050, 0)
            });
            var pageActions = new System.Windows.Forms.FlowLayoutPanel { Width = 1050, Height = 40 };
            footer.Controls.Add(pageActions);
            var cancel = new System.Windows.Forms.Button { Text = "Düzenlemeye dön", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            pageActions.Controls.Add(cancel);
            var ok = new System.Windows.Forms.Button { Text = "Onayla ve kaydet", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.OK };
            pageActions.Controls.Add(ok);
            // Keeps the button row aligned to the right edge of the footer. `Max(0, ...)` stops it
            // moving off the left when the footer is narrower than 1050 pixels.
            footer.SizeChanged += delegate { pageActions.Left = System.Math.Max(0, footer.ClientSize.Width - pageActions.Width); };
            page.Controls.Add(footer, 0, 6);
            // Escape ends the dialog through the cancel button, with a Cancel result.
            w.CancelButton = cancel;
            // Runs after layout, once the footer's real size is known. The window is enlarged if
            // needed so the wrapped notice and buttons fit: at least 900 wide, footer width plus
            // 104, and footer bottom plus 82 tall.
            w.Shown += delegate {
                w.MinimumSize = new System.Drawing.Size(System.Math.Max(900, footer.Width + 104), footer.Bottom + 82);
                if (w.Width < w.MinimumSize.Width) w.Width = w.MinimumSize.Width;
                if (w.Height < w.MinimumSize.Height) w.Height = w.MinimumSize.Height;
            };
            return w.ShowDialog(this) == System.Windows.Forms.DialogResult.OK;
        }
    }

    /// <summary>
    /// Applies a production review only after the role check, a `Matches` check against current
    /// data and user confirmation. All three checks run again after the dialog closes, because
    /// records and the session can change while it is open.
    /// </summary>
    bool CommitProductionReview(ProductionReview review)
    {
        if (remote != null && remote.Role != "Yönetici")
        {
            ShowOperationProblem("Üretim kaydı işletme yöneticisi yetkisi gerektirir.", "Üretim yetkisi", false);
            return false;
        }
        // A null review is refused along with a stale one. For stale reviews the user is told to
        // rebuild the summary rather than save outdated values.
        if (review == null || !review.Matches(data))
        {
            ShowOperationProblem("Önizleme sonrasında kayıtlar veya hazırlanan işlem değişti. Güncel verilerle özeti yeniden hazırlayın.", "Üretim özeti değişti", false);
            return false;
        }
        if (!ReviewProduction(review)) return false;
        if (remote != null && remote.Role != "Yönetici")
        {
            ShowOperationProblem("Üretim kaydı işletme yöneticisi yetkisi gerektirir.", "Üretim yetkisi", false);
            return false;
        }
        // `review` is known to be non-null at this point, because the first check would have
        // returned otherwise.
        if (!review.Matches(data))
        {
            ShowOperationProblem("Önizleme sonrasında kayıtlar veya hazırlanan işlem değişti. Güncel verilerle özeti yeniden hazırlayın.", "Üretim özeti değişti", false);
            return false;
        }
        return Commit(delegate {
            // For completion, the serial/lot choices are copied from the review's candidate data
            // into the live job before `CompleteProduction` runs. Completion then uses exactly the
            // lots shown in the review. The clone keeps the live job from sharing objects with the
            // candidate.
            if (review.Cancellation) data.CancelProduction(review.Job);
            else { data.ProductionJobs.First(x => x.Id == review.Job).TraceChoices = WireJson.Clone(review.Candidate.ProductionJobs.First(x => x.Id == review.Job).TraceChoices); data.CompleteProduction(review.Job, review.Date, review.Labor, review.Overhead, review.Minutes); }
        });
    }

    /// <summary>
    /// Builds a cancellation review for one work order and sends it through the same
    /// confirm-and-commit path as completion. The page is refreshed only when that path returns
    /// true.
    /// </summary>
    void CancelProductionReviewed(string id)
    {
        try
        {
            if (remote != null && remote.Role != "Yönetici") throw new System.UnauthorizedAccessException("Üretim iptali işletme yöneticisi yetkisi gerektirir.");
            // Errors from building the review land in the catch below and are shown as a
            // cancellation problem.
            var review = ProductionReview.Cancel(data, id);
            if (CommitProductionReview(review)) ProductionPage();
        }
        catch (System.Exception ex) { ShowOperationProblem(ex.Message, "Üretim iptali", false); }
    }
    void ProductLabelsPage() { ProductLabelsPage(null); }
    /// <summary>
    /// Builds the label printing page. `selectedItem`, when given, is moved to the top of the
    /// product list and preselected.
    /// </summary>
    void ProductLabelsPage(string selectedItem)
    {
        if (IsTechnician) { System.Windows.Forms.MessageBox.Show("Bu işlem ürün listesi yetkisi gerektirir."); return; }
        var left = Page("Etiket ve barkod yazdırma");
        left.Controls.Add(L("", 11));
        // Stored templates are read under a fixed preference key. Null entries are dropped and at
        // most 50 are kept.
        var templates = Preferences.Get<System.Collections.Generic.List<ProductLabelTemplate>>("product-label-templates:v1") ?? new System.Collections.Generic.List<ProductLabelTemplate>();
        templates = templates.Where(t => t != null).Take(50).ToList();
        // With no stored templates, five built-in sizes are offered, named like "40 x 30 mm". Only
        // width and height are set, and other fields keep their type defaults.
        if (templates.Count == 0) foreach (var size in new[] { new decimal[]{40,30}, new decimal[]{50,30}, new decimal[]{60,40}, new decimal[]{80,50}, new decimal[]{100,50} }) templates.Add(new ProductLabelTemplate { Name = size[0] + " x " + size[1] + " mm", Width = size[0], Height = size[1] });
        var templateBox = Select(left, "Hazır / kayıtlı şablon", templates.Select(t => t.Name).ToArray());
        // `templates[0]` is always present here, because an empty list is filled with the built-in
        // sizes above.
        var templateName = Field(left, "Şablon adı", templates[0].Name);
        var search = Field(left, "Ürün adı veya barkod ara", "");
        var itemChoice = Select(left, "Etiketi basılacak ürün", new string[0]); itemChoice.Width = 600;
        // Rebuilds the product list on each search change. Name matching ignores case, and the
        // barcode is matched as a substring. Sorting by `x.Id != selectedItem` puts false first,
        // so the selected item leads. At most 100 entries are listed.
        Action fillItems = delegate { var q = search.Text.Trim(); itemChoice.Items.Clear(); foreach (var x in data.Items.Where(x => q.Length == 0 || x.Name.ToLowerInvariant().Contains(q.ToLowerInvariant()) || (x.Barcode + "").Contains(q)).OrderBy(x => x.Id != selectedItem).Take(100)) itemChoice.Items.Add(x.Name + " | Kod " + x.Id + " | " + (string.IsNullOrWhiteSpace(x.Barcode) ? "Barkodsuz" : x.Barcode)); if (itemChoice.Items.Count > 0) itemChoice.SelectedIndex = 0; };
        search.TextChanged += delegate { fillItems(); };
        fillItems();
        // Entry text contains " | Kod id | ", so matching on that text finds the exact item even
        // when names repeat.
        if (selectedItem != null) foreach (string entry in itemChoice.Items) if (entry.Contains(" | Kod " + selectedItem + " | ")) { itemChoice.SelectedItem = entry; break; }
        var printers = Select(left, "Windows'a kurulu etiket / termal yazıcı", new string[0]); printers.Width = 600;
        // Reloads Windows' installed printers, keeping the previous choice if it still exists and
        // otherwise taking the first. The status text says when none are installed.
        var status = L("", 10); Action refreshPrinters = delegate { var old = printers.SelectedItem; printers.Items.Clear(); foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) printers.Items.Add(p); status.ForeColor = System.Drawing.Color.FromArgb(94, 98, 102); status.Text = printers.Items.Count == 0 ? "Basmak için önce Windows yazıcı ayarından yazıcıyı kurun." : printers.Items.Count + " yazıcı bulundu."; if (old != null && printers.Items.Contains(old)) printers.SelectedItem = old; else if (printers.Items.Count > 0) printers.SelectedIndex = 0; };
        // Allowed ranges: width 20–200 mm, height 15–200 mm, margin 0–10 mm, font 6–24 pt, copies
        // 1–1000. The copies field shows whole numbers only.
        var width = Number(left, "Etiket eni (mm)", 50, 20, 200); var height = Number(left, "Etiket boyu (mm)", 30, 15, 200); var margin = Number(left, "Kenar boşluğu (mm)", 2, 0, 10); var font = Number(left, "Yazı boyutu (punto)", 9, 6, 24); var copies = Number(left, "Basılacak etiket adedi", 1, 1, 1000); copies.DecimalPlaces = 0;
        var kind = Select(left, "Barkod biçimi", new[] { "Otomatik", "EAN-13", "EAN-8", "Code 128" });
        var options = new System.Windows.Forms.FlowLayoutPanel { Width = 980, Height = 40 };
        var businessName = new System.Windows.Forms.CheckBox { Text = "İşletme adı", AutoSize = true }; var showName = new System.Windows.Forms.CheckBox { Text = "Ürün adı", AutoSize = true, Checked = true }; var showPrice = new System.Windows.Forms.CheckBox { Text = "Fiyat / birim", AutoSize = true, Checked = true }; var showBarcode = new System.Windows.Forms.CheckBox { Text = "Barkod çizgileri", AutoSize = true, Checked = true }; var showCode = new System.Windows.Forms.CheckBox { Text = "Barkod numarası", AutoSize = true, Checked = true };
        options.Controls.AddRange(new System.Windows.Forms.Control[] { businessName, showName, showPrice, showBarcode, showCode }); left.Controls.Add(options);
        var picture = new System.Windows.Forms.PictureBox { Width = 700, Height = 300, BackColor = System.Drawing.Color.White, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom, Name = "product-label-preview" }; left.Controls.Add(picture); left.Controls.Add(status);
        // Takes a snapshot of every current input as a template. Barcode type and printer become
        // empty strings when nothing is selected.
        Func<ProductLabelTemplate> read = delegate { return new ProductLabelTemplate { Name = templateName.Text.Trim(), Width = width.Value, Height = height.Value, Margin = margin.Value, FontSize = font.Value, ShowBusiness = businessName.Checked, ShowName = showName.Checked, ShowPrice = showPrice.Checked, ShowBarcode = showBarcode.Checked, ShowCode = showCode.Checked, BarcodeType = kind.SelectedItem + "", Printer = printers.SelectedItem + "" }; };
        // Finds the product by its " | Kod id | " marker in the selected entry. When nothing
        // matches, it falls back to `data.Items` at the selected index, or at 0. Unit defaults to
        // "Adet" when the product has none.
        Func<ProductLabelContent> item = delegate { var p = data.Items.FirstOrDefault(x => (itemChoice.SelectedItem + "").Contains(" | Kod " + x.Id + " | ")) ?? data.Items[System.Math.Max(0, itemChoice.SelectedIndex)]; return new ProductLabelContent { Business = data.Business, Name = p.Name, Barcode = p.Barcode, Price = TaxMath.Calculate(p.Price, 0, p.VatRate, p.TaxIncluded).Gross, Unit = p.Unit ?? "Adet" }; };
        // Clears the preview after a template is loaded. A shown image is never left out of date
        // with the inputs.
        Action clear = delegate { picture.Image = null; status.ForeColor = System.Drawing.Color.FromArgb(153, 74, 0); status.Text = "Şablonu, yazıcıyı ve ürünü seçin. Ardından 'Önizlemeyi güncelle' düğmesine basın."; };
        Action preview = delegate {
            // The old image is disposed only after the new one is assigned, so the picture box
            // never holds a disposed image. On failure, the box is emptied and the old image is
            // disposed as well.
            var old = picture.Image;
            try
            {
                var image = ProductLabelRenderer.Preview(read(), item());
                picture.Image = image;
                if (old != null) old.Dispose();
                status.ForeColor = System.Drawing.Color.FromArgb(94, 98, 102);
                status.Text = "Önizleme güncel. Borç ve toplu etiket yazdırmadan farklı sorguları tetiklemez.";
            }
            catch (System.Exception exception) { picture.Image = null; if (old != null) old.Dispose(); status.ForeColor = System.Drawing.Color.FromArgb(186, 26, 26); status.Text = "Önizleme oluşturulamadı: " + exception.Message; }
        };
        var commands = new System.Windows.Forms.FlowLayoutPanel { Width = 1000, Height = 140 }; commands.Controls.Add(Btn("Yazıcıları yenile", refreshPrinters, false)); commands.Controls.Add(Btn("Önizlemeyi güncelle", preview, true));
        // Opens the batch list with a snapshot of the current template. Errors go to the status
        // line instead of a message box.
        var openBatch = Btn("Toplu etiket listesi", delegate { try { ShowBatchLabels(read()); } catch (System.Exception exception) { status.ForeColor = System.Drawing.Color.FromArgb(186, 26, 26); status.Text = exception.Message; } }, false);
        openBatch.Name = "open-batch-labels";
        commands.Controls.Add(openBatch);
        // Saves by reloading the stored list, removing entries with the same name and adding the
        // current one, so a name is replaced rather than duplicated. The page's own `templates`
        // list is not updated.
        commands.Controls.Add(Btn("Şablonu kaydet", delegate { try { var read0 = read(); if (string.IsNullOrWhiteSpace(read0.Name)) throw new System.Exception("Şablon adı gerekli."); var current = Preferences.Get<System.Collections.Generic.List<ProductLabelTemplate>>("product-label-templates:v1") ?? new System.Collections.Generic.List<ProductLabelTemplate>(); current = current.Where(t => t != null && t.Name != read0.Name).ToList(); current.Add(read0); if (!Preferences.Set("product-label-templates:v1", current)) System.Windows.Forms.MessageBox.Show("Şablon bu bilgisayarda saklanamadı."); else { status.ForeColor = System.Drawing.Color.FromArgb(94, 98, 102); status.Text = "Şablon kaydedildi."; } } catch (System.Exception exception) { System.Windows.Forms.MessageBox.Show(exception.Message); } }, false));
        // More than one copy needs confirmation first. The print document is disposed after
        // `Print` returns. The success text only says the job was queued.
        commands.Controls.Add(Btn("Etiketi yazdır", delegate { try { var read0 = read(); if ((int)copies.Value > 1 && !Confirm("Aynı etiket " + ((int)copies.Value) + " kez basılacak. Devam edilsin mi?")) return; using (var doc = ProductLabelRenderer.Document(read0, item(), (int)copies.Value)) doc.Print(); status.ForeColor = System.Drawing.Color.FromArgb(6, 95, 70); status.Text = "İş Windows yazdırma kuyruğuna gönderildi. Fiziksel baskıyı ve barkodu kontrol edin."; } catch (System.Exception exception) { status.ForeColor = System.Drawing.Color.FromArgb(186, 26, 26); status.Text = exception.Message; } }, false));
        // Renders a fresh image for the file, separate from the preview shown on screen, and
        // disposes it after saving.
        commands.Controls.Add(Btn("PNG görsel kaydet", delegate { try { using (var image = ProductLabelRenderer.Preview(read(), item())) image.Save(GetSaveFile("PNG|*.png", "Etiket kaydet", ".png", true)); status.ForeColor = System.Drawing.Color.FromArgb(94, 98, 102); status.Text = "PNG etiket görseli kaydedildi."; } catch (System.Exception exception) { System.Windows.Forms.MessageBox.Show(exception.Message); } }, false));
        // Writes two-column lines without quoting. The price uses the invariant culture so it has
        // a dot decimal, for example 12.50.
        commands.Controls.Add(Btn("Etiket verisini CSV aktar", delegate { try { var read0 = read(); var c = item(); System.IO.File.WriteAllLines(GetSaveFile("Excel CSV|*.csv", "Etiket verisini kaydet", ".csv", true), new[] { "Kategori,Veri", "İşletme," + c.Business, "Ürün," + c.Name, "Barkod," + c.Barcode, "Fiyat," + c.Price.ToString(System.Globalization.CultureInfo.InvariantCulture), "Barkod biçimi," + read0.BarcodeType, "Etiket," + read0.Width + " x " + read0.Height + " mm" }, System.Text.UTF8Encoding.UTF8); status.ForeColor = System.Drawing.Color.FromArgb(94, 98, 102); status.Text = "Etiket verisi kaydedildi."; } catch (System.Exception exception) { System.Windows.Forms.MessageBox.Show(exception.Message); } }, false));
        left.Controls.Add(commands); left.Controls.Add(L("", 10));
        Action load = delegate {
            // Does nothing while no valid template is selected.
            int i = templateBox.SelectedIndex; if (i < 0 || i >= templates.Count) return;
            var t = templates[i]; templateName.Text = t.Name; width.Value = t.Width; height.Value = t.Height; margin.Value = t.Margin; font.Value = t.FontSize;
            businessName.Checked = t.ShowBusiness; showName.Checked = t.ShowName; showPrice.Checked = t.ShowPrice; showBarcode.Checked = t.ShowBarcode; showCode.Checked = t.ShowCode;
            // The printer stays unchanged when the template's printer is not installed on this
            // machine.
            kind.SelectedItem = t.BarcodeType; if (printers.Items.Contains(t.Printer)) printers.SelectedItem = t.Printer; clear();
        };
        templateBox.SelectedIndexChanged += delegate { load(); };
        // The picture box does not dispose its image by itself, so the last preview image is
        // released when the box goes away.
        picture.Disposed += delegate { if (picture.Image != null) picture.Image.Dispose(); };
        refreshPrinters();
        // With several templates, selecting index 1 raises the change event, which loads it; for
        // the built-in set, that is 50 x 30 mm. With a single template, `load` is called directly.
        if (templateBox.Items.Count > 1) templateBox.SelectedIndex = 1; else load();
    }

    void OpenCustomerGuide(string section)
    {
        // The guide is looked up next to the application's files. If it is missing, the in-app
        // screen help for the same section is shown instead.
        var path = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "KULLANIM-KILAVUZU.html");
        if (!System.IO.File.Exists(path)) { ScreenHelp(section); return; }
        // Opens the file as a URI with the section as an escaped "bolum" query value, using the
        // shell's default handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new System.Uri(path).AbsoluteUri + "?bolum=" + System.Uri.EscapeDataString(section)) { UseShellExecute = true }); }
        catch (System.Exception ex) { System.Windows.Forms.MessageBox.Show("Kılavuz açılamadı. Kurulum klasöründeki KULLANIM-KILAVUZU.html dosyasını açın.\n" + ex.Message); }
    }

    void StyleGrid(System.Windows.Forms.DataGridView g)
    {
        // Header visual styles have to be off for the custom header colours and font to take
        // effect.
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersDefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle { BackColor = System.Drawing.Color.FromArgb(242, 244, 245), ForeColor = ink, Font = new System.Drawing.Font("Segoe UI Semibold", 10), Padding = new System.Windows.Forms.Padding(5) };
        g.ColumnHeadersHeight = 40; g.RowTemplate.Height = 39;
        g.DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle { Font = new System.Drawing.Font("Segoe UI", 10), ForeColor = ink, SelectionBackColor = System.Drawing.Color.FromArgb(220, 228, 248), SelectionForeColor = ink, Padding = new System.Windows.Forms.Padding(5) };
        g.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(248, 249, 252); g.GridColor = System.Drawing.Color.FromArgb(242, 244, 245);
    }

    /// <summary>
    /// Switches to an existing tab with the same title or adds a new workspace tab. Titles work as
    /// keys, so opening the same name twice reuses the first tab. Without a tab control, the shared
    /// `content` area is returned.
    /// </summary>
    System.Windows.Forms.Control OpenTab(string name)
    {
        if (tabs == null) return content;
        foreach (System.Windows.Forms.TabPage old in tabs.TabPages) if (old.Text == name) { tabs.SelectedTab = old; return old; }
        var page = new WorkspacePage(name) { BackColor = bg };
        tabs.TabPages.Add(page); tabs.SelectedTab = page; return page;
    }
}
