/*
 * Shows and commits reviewed trades, builds unsigned UBL invoice XML, and keeps per-user view
 * preferences. Sales and other trades go from CommitTradeSale or CommitTrade through TradeReview,
 * then into CommitTradeReview. That method blocks while a pending file exists, checks that the
 * role and data still match the preview, asks ReviewTrade, checks again and only then replaces
 * data. Preferences come from one PreferenceStore per identity scope, and the store is rebuilt
 * when the scope changes. The Remember and Install helpers restore saved values into controls and
 * save them again when the user edits, mostly after a short pause.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text;
using System.Diagnostics;
using System.Timers;

partial class App : Form
{
    /// <summary>
    /// Builds a four-row modal dialog with a title, a money summary, one read-only tab per impact
    /// area and a footer with the notice and buttons. It returns true only when the user presses
    /// the confirm button. Offline mode changes the texts and adds a warning line at the top of the
    /// summary.
    /// </summary>
    bool ShowTradeReview(TradeReview review, bool offline)
    {
        // Money is formatted with Turkish culture, so N2 turns 1234.5 into "1.234,50".
        var preview = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        using var dialog = new Form { Text = offline ? "Yerel kuyruk işlemini kontrol edin" : "Ticari işlemi kontrol edin",
            Size = new(1120, 800), MinimumSize = new(900, 620), StartPosition = FormStartPosition.CenterParent,
            Font = Font, BackColor = bg };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new(14) };
        dialog.Controls.Add(layout);
        layout.RowStyles.Add(new(SizeType.Absolute, 45));
        // The offline summary carries an extra first line, so its row is 25 pixels taller.
        layout.RowStyles.Add(new(SizeType.Absolute, offline ? 105 : 80));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 110));
        layout.Controls.Add(new Label { Name = "tradeReviewTitle", Text = review.Title, Dock = DockStyle.Fill, Font = new(Font.FontFamily, 15) }, 0, 0);
        // The cash, tender and change line appears only for retail reviews.
        layout.Controls.Add(new Label { Name = "tradeReviewSummary", Text = (offline ? "YALNIZ YEREL KUYRUK — SUNUCUYA KAYIT YAPILMAZ.\r\n" : "") +
            "Yeni satış toplamı: " + review.Sales.ToString("N2", preview) + " ₺ · Yeni ürün iadesi toplamı: " +
            review.Returns.ToString("N2", preview) + " ₺\r\n" + (review.Retail ? "Nakit ödeme payı: " + review.CashShare.ToString("N2", preview) +
            " ₺ · Alınan nakit: " + review.Tender.ToString("N2", preview) + " ₺ · Para üstü: " + review.Change.ToString("N2", preview) + " ₺\r\n" : "") +
            "Hareket, stok, cari, kasa/banka ve eşleştirme sekmelerini kontrol edin. Kart kaydı banka/POS çekimi veya iadesi yapmaz.", Dock = DockStyle.Fill },
            0, 1);
        var sections = new TabControl { Dock = DockStyle.Fill, Multiline = true };
        layout.Controls.Add(sections, 0, 2);
        // Each call adds a tab and puts its grid on the last tab page, which relies on the page
        // just added being the last one.
        Func<string, string, string[], DataGridView> grid = (title, name, headers) =>
        {
            sections.TabPages.Add(title); var value = Table(headers, 100); value.Name = name;
            value.Dock = DockStyle.Fill; value.AllowUserToAddRows = false; value.AllowUserToDeleteRows = false;
            value.ReadOnly = true; sections.TabPages[sections.TabPages.Count - 1].Controls.Add(value); return value;
        };
        var events = grid("Hareketler", "tradeReviewEvents", new[] { "Durum", "Tür", "Cari", "Ürün", "Miktar",
            "Birim", "Matrah", "KDV", "Tutar", "Çıkış", "Giriş", "Seri / lot", "Kaynak" });
        // Quantity (column 4) drops trailing zeros, so 2.50 shows as "2.5". Net, VAT and amount
        // use two decimals.
        foreach (var i in new[] { 4, 6, 7, 8 }) events.Columns[i].DefaultCellStyle.Format = i == 4 ? "0.##" : "N2";
        foreach (var value in review.Events) events.Rows.Add(value.Change, value.Type, value.Party, value.Name,
            value.Qty, value.Unit, value.Net, value.Vat, value.Amount, value.From, value.To, value.Trace, value.Source);
        var stocks = grid("Depo stokları", "tradeReviewStocks", new[]
        { "Ürün kodu", "Ürün", "Depo", "Birim", "Şimdi", "Kayıttan sonra", "Değişim" });
        // The change column uses three format sections, so 3 shows "+3", -2 shows "-2" and 0 shows
        // "0". The other two stock columns show plain quantities.
        foreach (var i in new[] { 4, 5, 6 }) stocks.Columns[i].DefaultCellStyle.Format = i == 6 ? "+0.##;-0.##;0" : "0.##";
        foreach (var value in review.Stocks) stocks.Rows.Add(value.Item, value.Name, value.Depot, value.Unit, value.Before, value.After, value.Delta);
        var parties = grid("Cari hesaplar (+ alacak / − borç)", "tradeReviewParties", new[]
        { "Cari kodu", "Cari", "Şimdi", "Kayıttan sonra", "Değişim" });
        var accounts = grid("Kasa / banka / POS kayıtları", "tradeReviewAccounts", new[]
        { "Hesap kodu", "Hesap", "Şimdi", "Kayıttan sonra", "Değişim" });
        var balances = new[] { parties, accounts };
        // Balance changes always show two decimals and an explicit sign, so 5 becomes "+5.00" and
        // -5 becomes "-5.00".
        foreach (var table in balances) foreach (var i in new[] { 2, 3, 4 })
            table.Columns[i].DefaultCellStyle.Format = i == 4 ? "+0.00;-0.00;0.00" : "N2";
        foreach (var value in review.Parties) parties.Rows.Add(value.Id, value.Name, value.Before, value.After, value.Delta);
        foreach (var value in review.Accounts) accounts.Rows.Add(value.Id, value.Name, value.Before, value.After, value.Delta);
        var documents = grid("Belge açığı (+ açık / − alacak)", "tradeReviewDocuments", new[]
        { "Belge kimliği", "Belge no", "Şimdi", "Kayıttan sonra", "Değişim" });
        var advances = grid("Kullanılmamış avanslar", "tradeReviewAdvances", new[]
        { "Avans kimliği", "Avans", "Şimdi", "Kayıttan sonra", "Değişim" });
        var checkpoints = new[] { documents, advances };
        foreach (var table in checkpoints) foreach (var i in new[] { 2, 3, 4 })
            table.Columns[i].DefaultCellStyle.Format = i == 4 ? "+0.00;-0.00;0.00" : "N2";
        foreach (var value in review.Documents) documents.Rows.Add(value.Id, value.Name, value.Before, value.After, value.Delta);
        foreach (var value in review.Advances) advances.Rows.Add(value.Id, value.Name, value.Before, value.After, value.Delta);
        // Allocations only link payments to documents, so their amounts are listed apart from the
        // money rows.
        var rewards = grid("Belgeye eşleştirme · yeni para değildir", "tradeReviewAllocations", new[] { "Durum", "Ödeme kimliği", "Belge kimliği", "Tutar" });
        rewards.Columns[3].DefaultCellStyle.Format = "N2";
        foreach (var value in review.Allocations) rewards.Rows.Add(value.Change, value.Payment, value.Document, value.Amount);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var notice = new Label { Name = "tradeReviewNotice", AutoSize = true, MaximumSize = new(1050, 0),
            Text = offline
                ? "Bu yalnız şifreli yerel satış niyetidir. Stok, cari ve kasa sekmeleri son alınan verilere göre OLASI eşitleme etkisini gösterir; şimdi uygulanmaz ve stok rezerve edilmez. Diğer bekleyen sepetler bu tahmine dahil değildir. Sunucu eşitlemede fiyat, vergi, stok, dönem, vardiya, yetki ve lisansı tekrar denetler. Çakışma tutarı değiştirmez; kayıt inceleme için kalır."
                : "Henüz kaydedilmedi. Satış ve bağlı tahsilat ayrı satırlardır; satır tutarlarını birbirine eklemeyin. Boş sekmede o alana etki yoktur. İptal yalnız programdaki kaydı geri alır; gerçek nakit/POS/banka işlemini geri çevirmez. Sunucu kayıt anında yetki, stok, dönem ve veri sürümünü yeniden kontrol eder." };
        footer.Controls.Add(notice);
        var actions = new FlowLayoutPanel { Width = 1050, Height = 40 };
        footer.Controls.Add(actions);
        var back = new Button { Text = "Düzenlemeye dön", AutoSize = true, DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = offline ? "Onayla ve yerel kuyruğa al" : "Onayla ve kaydet", AutoSize = true, DialogResult = DialogResult.OK };
        // On resize, the button row and the notice's wrap width follow the footer, so the long
        // notice wraps instead of being clipped.
        actions.Controls.Add(back); actions.Controls.Add(ok); footer.SizeChanged += (_, _) => { actions.Width = footer.ClientSize.Width; notice.MaximumSize = new(footer.ClientSize.Width, 0); }; layout.Controls.Add(footer, 0, 3);
        // Escape maps to the back button, and focus starts there, so Enter does not confirm by
        // accident.
        dialog.CancelButton = back; dialog.Shown += (_, _) => back.Focus();
        return dialog.ShowDialog(this) == DialogResult.OK;
    }
    /// <summary>
    /// Returns true, after telling the user, only when connected to a server and the pending file
    /// exists. In demo mode it never blocks.
    /// </summary>
    bool TradePending()
    {
        if (remote == null || !File.Exists(pendingFile)) return false;
        ShowOperationProblem("Bekleyen işlem korunuyor. Yeni satış/ödeme göndermeden önce İşlemi doğrula kullanın.",
            "Bekleyen işlem", true);
        return true;
    }
    /// <summary>
    /// Role and data are checked before and after ReviewTrade, because records or permissions can
    /// change while the review is open. A preview built on old data is never committed. Only the
    /// first check guards against null.
    /// </summary>
    bool CommitTradeReview(TradeReview review)
    {
        if (TradePending()) return false;
        if (review == null || review.Role != CurrentTradeRole || !review.Matches(data))
        { ShowOperationProblem("Ticari önizleme sonrasında kayıtlar veya yetki değişti. Güncel verilerle özeti yeniden hazırlayın.",
            "Ticari özet değişti"); return false; }
        if (!ReviewTrade(review)) return false;
        if (review.Role != CurrentTradeRole || !review.Matches(data))
        { ShowOperationProblem("Ticari önizleme sonrasında kayıtlar veya yetki değişti. Güncel verilerle özeti yeniden hazırlayın.",
            "Ticari özet değişti"); return false; }
        // Commit receives a callback that swaps data for the state the review produced.
        return Commit(() => data = review.Commit(data));
    }
    /// <summary>
    /// Prepares a review by running the action against the current data and role, then commits it.
    /// Any exception, including from Prepare, is shown under this dialog title and gives false.
    /// </summary>
    bool CommitTrade(string title, Action<BusinessData> action)
    {
        try { if (TradePending()) return false; return CommitTradeReview(TradeReview.Prepare(data, CurrentTradeRole, title, action)); }
        catch (Exception problem) { ShowOperationProblem(problem.Message, "Ticari işlem kontrolü"); return false; }
    }
    /// <summary>
    /// Same path as CommitTrade, but the review is built by TradeReview.Sale from the cart,
    /// discount, payment split and credit flag.
    /// </summary>
    bool CommitTradeSale(string batch, string party, List<CartLine> lines, decimal discountValue,
        decimal cash, decimal card, decimal tender, bool credit)
    {
        try { if (TradePending()) return false; return CommitTradeReview(
            TradeReview.Sale(data, CurrentTradeRole, batch, party, lines, discountValue, cash, card, tender, credit)); }
        catch (Exception problem) { ShowOperationProblem(problem.Message, "Satış kontrolü"); return false; }
    }

    /// <summary>
    /// Opens only for drafts in state "Hazır". Every recorded field is shown read-only, and the
    /// only inputs are the series and the number. The demo number is "TST", then the picker's
    /// four-digit year, then nine digits ending in 1.
    /// </summary>
    void UblPreparationEditor(EDocumentRecord doc)
    {
        if (doc == null || doc.State != "Hazır") { MessageBox.Show("Önce temel kontrolleri tamamlayıp taslağı Hazır yapın."); return; }
        using var dialog = Editor("İmzasız UBL hazırlığı");
        var panel = Flow(dialog, true);
        panel.Controls.Add(L("", 10));
        var serie = Field(panel, "Yerel seri (3 karakter)", remote == null ? "TST" : doc.Kind == "e-İrsaliye" ? "YTI" : doc.Kind == "e-Arşiv" ? "YTA" : "YTF");
        // Read once to fill the read-only fields. The real number is taken from the box when the
        // XML is built.
        var groupOptions = UblDraftFields.Options(doc, "");
        var fieldDate = new DateTimePicker { Value = groupOptions.IssueDate == default ? DateTime.Today : groupOptions.IssueDate, Enabled = false,
            Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Width = 220 };
        panel.Controls.Add(L("", 10)); panel.Controls.Add(fieldDate);
        var number = Field(panel, "Belge numarası", remote == null ? "TST" + fieldDate.Value.Year + "000000001" : "");
        // When connected, the number box is read-only, so only a server reservation can fill it.
        number.ReadOnly = remote != null;
        // The server hands out the next number of the series for this draft's year (edoc-number); a
        // repeated request for the same draft returns the number already reserved.
        var reserve = Btn("Sunucuda seri/sıra ayır", () =>
        {
            // The series is trimmed and upper-cased, and the year comes from the disabled date
            // picker. On failure, the number box keeps its old text.
            try { number.Text = remote.Require(new ApiRequest { Op = "edoc-number", EDDocument = doc.Id, EDSeries = serie.Text.Trim().ToUpperInvariant(), EDYear = fieldDate.Value.Year }).Code; }
            catch (Exception ex) { ShowOperationProblem(ex.Message, "Belge numarası", false); }
        }); reserve.Enabled = remote != null;
        panel.Controls.Add(reserve);
        panel.Controls.Add(L("", 10));
        var type = Select(panel, "Fatura türü — uygunluğunu doğrulayın", new[] { "SATIS", "ISTISNA", "IADE" }); type.SelectedItem = groupOptions.InvoiceType; type.Enabled = false;
        var profile = Select(panel, "Belge profili", doc.Kind == "e-Fatura" ? new[] { "TEMELFATURA", "TICARIFATURA" } : new[] { doc.Kind == "e-Arşiv" ? "EARSIVFATURA" : "TEMELIRSALIYE" });
        // Without braces, only the selection is conditional. The profile box is disabled in every
        // case.
        if (profile.Items.Contains(groupOptions.Profile)) profile.SelectedItem = groupOptions.Profile; profile.Enabled = false;
        var reference = Field(panel, "İadede asıl fatura / diğerlerinde irsaliye-sipariş numarası", groupOptions.ReferenceNumber); reference.ReadOnly = true;
        var referenceDate = Field(panel, "Referans tarihi (yyyy-MM-dd, varsa)", groupOptions.ReferenceDate); referenceDate.ReadOnly = true;
        var driverFirst = Field(panel, "Sürücü adı (e-İrsaliye)", groupOptions.DriverFirstName); driverFirst.ReadOnly = true;
        var driverLast = Field(panel, "Sürücü soyadı (e-İrsaliye)", groupOptions.DriverLastName); driverLast.ReadOnly = true;
        var driverId = Field(panel, "Sürücü kimlik alanı (e-İrsaliye)", groupOptions.DriverIdentity); driverId.ReadOnly = true;
        panel.Controls.Add(Btn("XSD kontrol et ve imzasız XML kaydet", () =>
        {
            try
            {
                // The recorded draft fields are frozen once ready, so the options are the recorded
                // ones with the reserved (or, in the demo, the local TST) number.
                var options = UblDraftFields.Options(doc, number.Text.Trim());
                string xml = UblPreparation.BuildUnsigned(doc, options);
                // The schema check runs before the save dialog, so a file that fails it (or finds no
                // official package) is never written.
                UblPreparation.ValidateOfficialXsd(xml, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GIB-PACKAGES", "UBLTR", "UBLTR_1.2.1_Paketi"), doc.Kind == "e-İrsaliye");
                // The file name starts with a marker saying it is unsigned and not sent, followed
                // by the document number.
                using (var save = new SaveFileDialog { FileName = "IMZASIZ-GONDERILMEDI-" + options.Number + ".xml", Filter = "İmzasız UBL XML|*.xml" })
                    if (save.ShowDialog(this) == DialogResult.OK)
                    {
                        // With Encoding.UTF8, File.WriteAllText writes a byte order mark before
                        // the XML.
                        File.WriteAllText(save.FileName, xml, Encoding.UTF8);
                        MessageBox.Show("Resmî XSD kontrolü geçti. Dosya imzasız hazırlıktır; imza, gönderim veya resmî kabul yapılmadı.");
                    }
            }
            catch (Exception exception)
            {
                ShowOperationProblem(exception.Message, "Fatura hazırlığı tamamlanmadı");
            }
        }, true));
        FitElectronicEditor(panel);
        dialog.ShowDialog(this);
    }
    /// <summary>
    /// In demo mode the scope is the full data file path. When connected, it is fingerprint, tenant
    /// and upper-cased name, so names that differ only in case share one store.
    /// </summary>
    string PreferenceIdentity()
    {
        return remote == null ? "demo|" + Path.GetFullPath(dataFile) : remote.Profile.Fingerprint + "|" + remote.Profile.Tenant + "|" + remote.Name.ToUpperInvariant();
    }

    /// <summary>
    /// Returns the store for the current identity. When the scope changes, it clears the cached
    /// print profiles and opens a new store file. The file sits next to the data file in sandbox
    /// mode, or under local application data otherwise.
    /// </summary>
    PreferenceStore Preferences
    {
        get
        {
            string scope = PreferenceIdentity();
            if (preferenceStore == null || preferenceScope != scope)
            {
                preferenceScope = scope;
                printProfiles.Clear();
                string directory = sandbox ? Path.Combine(Path.GetDirectoryName(dataFile), "Tercihler")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaNix", "Client012", "Tercihler");
                string file = HashPreference(scope);
                // The file name is the scope's 64-character hash, so each identity gets its own
                // file.
                preferenceStore = new PreferenceStore(Path.Combine(directory, file + ".bin"));
            }
            return preferenceStore;
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters, which turns any
    /// text into a fixed-length name.
    /// </summary>
    static string HashPreference(string value)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)).Select(x => x.ToString("x2")));
    }

    /// <summary>
    /// A saved filter is restored only if it has at most 200 characters, and the box is capped at
    /// the same length. The restore happens before TextChanged is hooked, so it is not saved again.
    /// The store is captured here, so later writes go to the store of this moment's scope.
    /// </summary>
    void RememberText(string key, TextBox box)
    {
        WorkspacePage.Ignore(box);
        var store = Preferences; var saved = store.Get<string>("filter:" + key); if (saved != null && saved.Length <= 200) box.Text = saved; box.MaxLength = 200;
        var timer = new System.Windows.Forms.Timer { Interval = 300 }; object pending = null;
        // Each edit restarts a 300 ms timer, so fast typing leads to a single save after the
        // pause.
        box.TextChanged += (_, _) => { pending = new object(); timer.Stop(); timer.Start(); };
        timer.Tick += (_, _) => { timer.Stop(); if (pending != null && box.Text.Length <= 200) store.Set("filter:" + key, box.Text); };
        // Flushes an edit that is still waiting for the timer when the box is disposed.
        box.Disposed += (_, _) =>
        {
            if (pending != null && box.Text.Length <= 200) store.Set("filter:" + key, box.Text);
        };
    }

    /// <summary>
    /// A saved choice is restored only if it is still among the items. Each later change is saved
    /// at once, and a non-string selection is stored as null.
    /// </summary>
    void RememberChoice(string key, ComboBox box)
    {
        WorkspacePage.Ignore(box); var store = Preferences; var saved = store.Get<string>("choice:" + key);
        if (saved != null && box.Items.Contains(saved)) box.SelectedItem = saved;
        box.SelectedIndexChanged += (_, _) => store.Set("choice:" + key, box.SelectedItem as string);
    }

    /// <summary>
    /// The saved range is used only when both ends fit the pickers' limits and From is not after
    /// To. Both ends pass through BusinessData.BusinessDay. Either picker changing saves both ends.
    /// </summary>
    void RememberRange(string key, DateTimePicker from, DateTimePicker to)
    {
        WorkspacePage.Ignore(from); WorkspacePage.Ignore(to); var store = Preferences; var saved = store.Get<RangePreference>("range:" + key);
        if (saved != null && saved.From >= from.MinDate && saved.From <= from.MaxDate &&
            saved.To >= to.MinDate && saved.To <= to.MaxDate && saved.From <= saved.To)
        { from.Value = BusinessData.BusinessDay(saved.From); to.Value = BusinessData.BusinessDay(saved.To); }
        from.ValueChanged += (_, _) => store.Set("range:" + key, new RangePreference { From = from.Value, To = to.Value });
        to.ValueChanged += (_, _) => store.Set("range:" + key, new RangePreference { From = from.Value, To = to.Value });
    }

    void InstallGridPreferences(DataGridView grid, string[] columns)
    {
        var store = Preferences;
        string page = tabs != null && tabs.SelectedTab != null ? tabs.SelectedTab.Text : "Başlangıç";
        // The key hashes the tab title and the column names, so grids with the same columns on the
        // same page share one layout. Without a selected tab, "Başlangıç" is used.
        string key = "grid:" + HashPreference(page + "|" + string.Join("|", columns));
        var timer = new System.Windows.Forms.Timer { Interval = 300 }; object pending = null; bool applying = false;
        grid.AllowUserToOrderColumns = true;
        // Saving is skipped if any listed column is missing. Each column's visibility, display
        // index and fill weight are stored.
        Action capture = () => { if (columns.Any(name => !grid.Columns.Contains(name))) return; store.Set(key, new GridPreference { Columns = columns.Select(name =>
        { var column = grid.Columns[name]; return new ColumnPreference { Name = name, Visible = column.Visible, Index = column.DisplayIndex, Weight = column.FillWeight }; }).ToList() }); };
        Action restore = () =>
        {
            var saved = store.Get<GridPreference>(key);
            // A saved layout is used only if it has exactly the same set of column names.
            if (saved == null || saved.Columns == null || saved.Columns.Count != columns.Length) return;
            if (!saved.Columns.Select(x => x.Name).OrderBy(x => x).SequenceEqual(columns.OrderBy(x => x))) return;
            // While applying is set, report ignores the column events raised by the restore
            // itself. Any error leaves the layout partly restored without stopping the form.
            applying = true; try
            {
                int visible = saved.Columns.Where(x => x.Visible).Count();
                var order = saved.Columns.Select((x, i) => new { x.Name, i }).ToDictionary(x => x.Name, x => x.i);
                // Walks the columns in saved order. A visible column is left as it is while the
                // counter stands at one, which keeps at least one column shown.
                foreach (var column in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => order[c.Name]))
                { if (column.Visible && visible == 1) continue; column.Visible = saved.Columns.First(x => x.Name == column.Name).Visible; if (column.Visible) visible--; }
                // Placing columns in order of their saved index lets earlier ones settle first.
                // The index is clamped to the last position, and a zero weight is not applied.
                foreach (var state in saved.Columns.OrderBy(x => x.Index))
                { var column = grid.Columns[state.Name]; if (state.Weight > 0) column.FillWeight = state.Weight; column.DisplayIndex = Math.Min(state.Index, grid.Columns.Count - 1); }
            }
            catch { }
            finally { applying = false; }
        };
        grid.HandleCreated += (_, _) => restore();
        // Restored once the grid is in place: inside Controls.Add, Mono's fill layout of a hidden column throws.
        grid.ParentChanged += (_, _) => { if (grid.Parent != null) BeginInvoke(restore); };
        // Visible columns are counted one by one: Mono's GetColumnCount always gives 0.
        void report() { if (applying) return; if (grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible) == 0) { applying = true; foreach (var restoreColumn in grid.Columns.Cast<DataGridViewColumn>()) restoreColumn.Visible = true; applying = false; } pending = new object(); timer.Stop(); timer.Start(); }
        grid.ColumnDisplayIndexChanged += (_, _) => report(); grid.ColumnWidthChanged += (_, _) => report();
        grid.ColumnStateChanged += (_, _) => report();
        // The save is skipped once the grid has been disposed.
        timer.Tick += (_, _) => { timer.Stop(); if (pending != null && !grid.IsDisposed) capture(); };
        var menu = new ContextMenuStrip();
        // The menu is rebuilt on each opening in display order. The item for the only visible
        // column is disabled, and each click toggles one column and saves at once.
        menu.Opening += (_, e) =>
        {
            menu.Items.Clear();
            var visible = grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible);
            foreach (var item in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
            {
                var editable = item;
                var choice = new ToolStripMenuItem(editable.HeaderText); menu.Items.Add(choice);
                choice.Checked = editable.Visible; choice.Enabled = !(editable.Visible && visible == 1);
                choice.CheckOnClick = false;
                choice.Click += (_, _) =>
                {
                    // Uses the visible count taken when the menu opened.
                    if (editable.Visible && visible == 1) return;
                    editable.Visible = !editable.Visible; capture();
                };
            }
            // With no columns, the menu does not open.
            e.Cancel = menu.Items.Count == 0;
        };
        grid.ContextMenuStrip = menu;
        grid.Disposed += (_, _) => { if (pending != null && !grid.IsDisposed) capture(); };
    }

    /// <summary>
    /// Category autocomplete offers the distinct, non-blank categories from the VAT defaults and
    /// the items. For existing items manual starts true, so opening the editor does not overwrite
    /// their saved rate.
    /// </summary>
    void InstallCategoryVatSuggestion(TableLayoutPanel prices, TextBox category, NumericUpDown rate, bool existing)
    {
        category.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        category.AutoCompleteSource = AutoCompleteSource.CustomSource;
        category.AutoCompleteCustomSource.AddRange(data.VatCategoryDefaults.Select(x => x.Category)
            .Concat(data.Items.Select(x => x.Category)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray());
        bool manual = existing, applying = false;
        var status = new Label { Name = "categoryVatStatus", AutoSize = true, MaximumSize = new(400, 0) };
        var apply = Btn("Kategori önerisini uygula", () => { manual = false; });
        apply.Name = "applyCategoryVat"; apply.MinimumSize = Size.Empty; apply.Height = 30; apply.AutoSize = false;
        Cell(prices, "Kategori KDV önerisi", status);
        Cell(prices, "Elle seçilen oranı değiştirme", apply);
        // changed is true for typing and rate edits, which only update the status and the button.
        // Only false (leaving the box, applying, the first call) can set the rate. Example: a
        // category matches 20, the rate is 10 and manual is false; leaving the box sets 20.
        Action<bool> suggest = changed =>
        {
            if (changed) apply.Visible = false;
            string selected = (category.Text ?? "").Trim();
            var match = data.SuggestedVat(selected);
            status.Text = manual && changed ? "Elle seçilen oran korunuyor."
                : match == null ? "Yerleşik kategori eşleşmedi." : "Güvenilir önerilen oran: %" + match.Value.ToString("0.##") + ".";
            apply.Visible = manual && match != null && rate.Value != match.Value;
            // applying stops this programmatic change from marking the rate as manual.
            if (!changed && !manual && match != null && rate.Value != match.Value) { applying = true; try { rate.Value = match.Value; } finally { applying = false; } }
        };
        // Any rate change made by the user counts as a manual choice.
        rate.ValueChanged += (_, _) => { if (!applying) manual = true; suggest(true); };
        category.Leave += (_, _) => suggest(false);
        // Typing a new category clears the manual flag, so its suggestion applies when the box is
        // left.
        category.TextChanged += (_, _) => { manual = false; suggest(true); };
        apply.Click += (_, _) => suggest(false);
        suggest(false);
    }

    /// <summary>
    /// Lists VAT changes newest first, with times changed from UTC to local time, and exports the
    /// grid as CSV.
    /// </summary>
    void VatHistoryPage()
    {
        var page = Page("KDV değişiklik geçmişi");
        page.Controls.Add(L("", 11));
        var table = Table(new[] { "Zaman", "Kullanıcı", "Tür", "Ürün / kategori", "Önce", "Sonra" }, 450);
        foreach (var value in data.VatChanges.OrderByDescending(x => x.Utc)) table.Rows.Add(value.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), value.Actor, value.Kind, value.Target, value.Before, value.After);
        page.Controls.Add(table);
        page.Controls.Add(Btn("CSV dışa aktar", () => ExportGrid(table, "kdv-degisiklik-gecmisi")));
    }
}
