/*
 * Builds the WinForms pages for per-document print settings, a fixed sample-document preview,
 * production capacity planning and the recipe and work-order lists. PrinterWorkspace wires its
 * combo boxes and size fields so that picking a document loads its profile into the controls and
 * later edits are stored back. CapacityPage turns the user's selected open work orders, date
 * range, daily minutes and calendar exceptions into a request. ShowCapacityPlan clones that
 * request, computes it locally through data or remotely through remote, and renders the result in
 * three grids. These methods share the form's data, remote, tabs and printProfiles state, and move
 * between pages through Page and buttons that call one another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

internal partial class App : Form {
    /// <summary>
    /// Builds the print settings page. The change handlers are attached before the first document
    /// is selected, so that selection already runs load and fills every control from that
    /// document's profile.
    /// </summary>
    private void PrinterWorkspace() {
        PreferenceStore preference = Preferences;
        // The shared printProfiles collection is emptied every time this page is rebuilt.
        printProfiles.Clear();
        FlowLayoutPanel page = Page("Yazıcı ve belge ayarları");
        page.Controls.Add(L("", 15));
        page.Controls.Add(L("", 10));
        ComboBox documents = new ComboBox { Width = 420, DropDownStyle = ComboBoxStyle.DropDownList };
        documents.Items.AddRange(new object[] {
            "Satış fişi",
            "Tahsilat makbuzu",
            "Ödeme makbuzu",
            "Cari hesap ekstresi",
            "Servis kabul formu",
            "Servis teslim formu",
            "Sipariş fişi",
            "İade fişi",
            "Barkod etiketi",
            "Raf fiyat etiketi",
            "Sevk / paket listesi"
        });
        page.Controls.Add(L("", 11));
        page.Controls.Add(documents);

        FlowLayoutPanel printerRow = new FlowLayoutPanel { Width = 1020, Height = 90 };
        ComboBox printers = new ComboBox { Width = 390, DropDownStyle = ComboBoxStyle.DropDownList };
        // Lists the printer names Windows reports as installed; with none installed the combo box
        // stays empty.
        foreach (string printer in PrinterSettings.InstalledPrinters) printers.Items.Add(printer);
        ComboBox papers = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
        ComboBox direction = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
        direction.Items.AddRange(new object[] { "Dikey", "Yatay" });
        printerRow.Controls.Add(printers);
        printerRow.Controls.Add(papers);
        printerRow.Controls.Add(direction);
        page.Controls.Add(L("", 11));
        page.Controls.Add(printerRow);

        FlowLayoutPanel dimensions = new FlowLayoutPanel { Width = 1000, Height = 50 };
        NumericUpDown width = new NumericUpDown { Width = 100, Minimum = 10m, Maximum = 1000m, Value = 80m, DecimalPlaces = 1 };
        NumericUpDown height = new NumericUpDown { Width = 100, Minimum = 10m, Maximum = 3000m, Value = 150m, DecimalPlaces = 1 };
        dimensions.Controls.Add(L("", 10));
        dimensions.Controls.Add(width);
        dimensions.Controls.Add(L("", 10));
        dimensions.Controls.Add(height);
        page.Controls.Add(dimensions);

        // Setting control values from a profile fires the same change events that call store, so
        // this flag stops a half-applied profile from being written back while load is running.
        bool loading = false;
        Action fillPapers = () => FillPaperSizes(printers, papers);
        Action store = () => {
            if (!loading) StorePrintProfile(documents, printers, papers, direction, width, height, dimensions);
        };
        Action load = () => {
            loading = true;
            try {
                LoadPrintProfile(preference, documents, printers, papers, direction, width, height, dimensions, fillPapers);
            } finally {
                loading = false;
            }
        };
        documents.SelectedIndexChanged += (s, e) => load();
        // The paper list is refilled for the new printer before storing, so the stored paper comes
        // from that printer's list rather than the previous one.
        printers.SelectedIndexChanged += (s, e) => { fillPapers(); store(); };
        papers.SelectedIndexChanged += (s, e) => store();
        direction.SelectedIndexChanged += (s, e) => store();
        width.ValueChanged += (s, e) => store();
        height.ValueChanged += (s, e) => store();
        // Selecting index 0 raises SelectedIndexChanged, which runs load for the first document
        // type.
        documents.SelectedIndex = 0;
        RememberChoice("printer-document", documents);

        FlowLayoutPanel buttons = new FlowLayoutPanel { Width = 1000, Height = 65 };
        // The preview reads the profile through CurrentPrintProfile at click time, so it shows the
        // values currently in effect for the selected document.
        buttons.Controls.Add(Btn("Belge önizlemesi", () => PreviewDocument(documents.Text, CurrentPrintProfile(documents.Text)), true));
        buttons.Controls.Add(Btn("Profili bu kullanıcı için kaydet", () => SavePrintProfile(preference, documents.Text), false));
        page.Controls.Add(buttons);
        page.Controls.Add(L("", 10));
        page.Controls.Add(Btn("Kayıtlı işlem belgesi / Windows baskı", RecordedDocuments, true));
        page.Controls.Add(L("", 15));

        TextBox input = Input("");
        input.Width = 500;
        Label result = L("", 10);
        input.KeyDown += (s, e) => PrinterInputKeyDown(e, input, result);
        page.Controls.Add(input);
        page.Controls.Add(result);
    }

    /// <summary>
    /// Shows a modal dialog with hard-coded sample content for a document type; nothing is printed.
    /// The branches test substrings in order, so both label types match "etiketi" first, both
    /// service forms match "Servis", and both receipts match "makbuzu". The statement needs an
    /// exact match, and every other type, such as order, return or dispatch slips, falls to the
    /// sales-style sample.
    /// </summary>
    private void PreviewDocument(string kind, PrintProfile p) {
        using (Form dialog = new Form { Text = kind + " • Örnek belge", Size = new Size(680, 720), StartPosition = FormStartPosition.CenterParent, Font = Font }) {
            FlowLayoutPanel page = Flow(dialog, true);
            page.Controls.Add(L(kind, 22));
            // An empty printer name is shown as not selected, and the millimetre size is shown
            // only when the paper equals the custom-size entry.
            page.Controls.Add(L("Yazıcı: " + (p.Printer == "" ? "Seçilmedi" : p.Printer)
                + "\nKâğıt: " + p.Paper
                + (p.Paper == "Özel ölçü (mm)" ? " · " + p.Width + " × " + p.Height + " mm" : "")
                + " · " + p.Direction, 10));

            // Every sample starts with the business name, the document type in upper case, a
            // not-a-real-document notice and the current local time.
            string text = business + "\r\n" + kind.ToUpper() + "\r\nÖRNEK BELGE • MALİ DEĞERİ YOKTUR\r\n"
                + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "\r\n─────────────────────────────────\r\n";
            if (kind.Contains("etiketi")) {
                text += "USB-C şarj kablosu\r\n150,00 TL\r\n8690000000011\r\n\r\nBarkod görseli / taranabilir kod henüz üretilmez.";
            } else if (kind.Contains("Servis")) {
                // For "Servis teslim formu" the status line is chosen by the "teslim" substring;
                // "Servis kabul formu" gets the intake variant.
                text = text + "Servis no: DEMO-SRV-001\r\nMüşteri: Örnek müşteri\r\nCihaz: Dizüstü bilgisayar\r\nBildirilen arıza: Açılmıyor\r\nAksesuar: Şarj adaptörü\r\nDurum: "
                    + (kind.Contains("teslim") ? "Teslim örneği" : "Kabul örneği")
                    + "\r\n\r\nMüşteri imza: __________\r\nYetkili imza: __________";
            } else if (kind == "Cari hesap ekstresi") {
                text += "Örnek müşteri\r\nAçılış borcu       1.000,00\r\nTahsilat            400,00\r\nBAKİYE              600,00 TL";
            } else if (kind.Contains("makbuzu")) {
                text = text + "Hesap: Örnek müşteri\r\nİşlem: " + kind
                    + "\r\nTutar: 400,00 TL\r\nÖdeme şekli: Nakit\r\nAçıklama: Örnek hesap hareketi\r\n\r\nTeslim eden: ______\r\nTeslim alan: ______";
            } else {
                text = text + "1 × USB-C şarj kablosu  150,00\r\n2 × A4 kağıt           420,00\r\n─────────────────────────────────\r\nÖRNEK TOPLAM          570,00 TL\r\nBelge türü: " + kind
                    + "\r\nVergi / resmî belge hesabı yapılmaz.";
            }
            // A common footer is added after whichever branch ran.
            text += "\r\n─────────────────────────────────\r\nSabit örnek içerik; gerçek satışa bağlı değil.\r\nYazıcıya gönderilmedi.";

            TextBox content = new TextBox {
                Text = text,
                Multiline = true,
                ReadOnly = true,
                Width = 550,
                Height = 430,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                Font = new Font("Consolas", 11f)
            };
            page.Controls.Add(content);
            page.Controls.Add(Btn("Kapat", () => dialog.Close(), false));
            // The dialog opens modally with this form as owner, and the using block disposes it
            // after it closes.
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Returns true when CanReadMaterialPlanning allows it. Otherwise it replaces the current view
    /// with a titled page and returns false, so callers only need to return.
    /// </summary>
    private bool CapacityAccess() {
        if (CanReadMaterialPlanning) return true;
        FlowLayoutPanel page = Page("Üretim kapasite planı");
        page.Controls.Add(L("", 14));
        return false;
    }

    private void CapacityPage() {
        if (!CapacityAccess()) return;
        try {
            // With a remote connection, data is refreshed first so the job list reflects the
            // server.
            if (remote != null) LoadRemote();
            FlowLayoutPanel page = Page("Üretim kapasitesi ve takvim");
            page.Controls.Add(Btn("Kayıtlı kapasite senaryosunu aç", OpenCapacityScenario, false));
            page.Controls.Add(L("", 15));
            page.Controls.Add(L("", 10));

            FlowLayoutPanel range = new FlowLayoutPanel { Width = 1000, Height = 65 };
            page.Controls.Add(range);
            range.Controls.Add(L("", 10));
            TurkishDateTimePicker start = new TurkishDateTimePicker { Width = 180, Value = DateTime.Today };
            TurkishDateTimePicker end = new TurkishDateTimePicker { Width = 180, Value = DateTime.Today.AddDays(30d) };
            range.Controls.Add(start);
            range.Controls.Add(end);

            NumericUpDown minutes = Number(page, "Her iş merkezi için günlük kullanılabilir dakika (molalar hariç)", 480m, 0.01m, 1440m);
            minutes.Name = "capacityDailyMinutes";

            FlowLayoutPanel weekend = new FlowLayoutPanel { Width = 1000, Height = 35 };
            page.Controls.Add(weekend);
            CheckBox saturday = new CheckBox { Text = "Cumartesi çalışılır", AutoSize = true };
            CheckBox sunday = new CheckBox { Text = "Pazar çalışılır", AutoSize = true };
            weekend.Controls.Add(saturday);
            weekend.Controls.Add(sunday);

            // The same list instance goes to the override editor and later to CapacityRequestFrom,
            // so any entries the editor adds to it are what the request reads.
            List<CapacityOverride> exceptions = new List<CapacityOverride>();
            page.Controls.Add(Btn("Tatil / bakım / günlük süre ayarla", () => EditCapacityOverrides(exceptions, start.Value, end.Value), false));

            DataGridView grid = Table(new[] { "Seç", "İş emri", "Mamul", "İş merkezi", "Hedef tarih", "Tahmini TOPLAM dk" }, 330);
            grid.Name = "capacityInputs";
            grid.ReadOnly = false;
            // The first text column is swapped for a checkbox column. After that, only the
            // selection (index 0) and the estimated total minutes (index 5) stay editable.
            grid.Columns.RemoveAt(0);
            grid.Columns.Insert(0, new DataGridViewCheckBoxColumn { HeaderText = "Seç", Name = "capacitySelected", FillWeight = 35f });
            foreach (DataGridViewColumn column in grid.Columns) column.ReadOnly = column.Index != 0 && column.Index != 5;

            // Jobs that are cancelled or already have a Group are left out, because ProductionPage
            // treats a Group as production already recorded. Ordering by due date, then by ordinal
            // id, gives a culture-independent tie-break matching the priority stated on the page.
            List<ProductionJob> open = data.ProductionJobs
                .Where(j => !j.Cancelled && string.IsNullOrEmpty(j.Group))
                .OrderBy(j => j.Due)
                .ThenBy(j => j.Id, StringComparer.Ordinal)
                .ToList();
            // Only the first 1000 jobs become rows, while the label below reports the full count.
            // Single throws if a recipe or item is missing or duplicated, and that exception
            // reaches the catch below. Estimated minutes start at 0 for the user to fill in.
            foreach (ProductionJob job in open.Take(1000)) {
                ProductRecipe recipe = data.Recipes.Single(r => r.Id == job.Recipe);
                grid.Rows.Add(
                    false,
                    job.Id,
                    data.Items.Single(i => i.Id == recipe.Product).Name,
                    string.IsNullOrWhiteSpace(job.Center) ? "Atanmamış" : job.Center,
                    BusinessData.BusinessDay(job.Due).ToString("dd.MM.yyyy"),
                    0m);
            }
            page.Controls.Add(grid);
            page.Controls.Add(L(open.Count + " açık emir; ilk 1000 listelenir. Bir senaryoda en çok 100 emir, 93 takvim günü ve 8000 sonuç satırı kullanılır. Seçilmemiş emirler kapasiteden düşülmez. Öncelik: en erken hedef tarih, eşitlikte iş emri kimliği.", 10));
            // The request is built when the button is clicked, so it reflects the grid's
            // checkboxes and minutes at that moment.
            page.Controls.Add(Btn("Seçilenlerle kapasiteyi hesapla", () => ShowCapacityPlan(CapacityRequestFrom(grid, start, end, minutes, saturday, sunday, exceptions)), true));
            page.Controls.Add(L("", 10));
            page.Controls.Add(Btn("Kapasite rehberi", () => GuidedHelpFor("KAPASITE-01"), false));
            page.Controls.Add(Btn("İş emirlerine dön", ProductionPage, false));
        } catch (Exception ex) {
            ShowOperationProblem(ex.Message, "Kapasite ekranı", false);
        }
    }

    /// <summary>
    /// Computes and shows a capacity plan. The request is cloned first, and that copy is what gets
    /// stored on the tab, recomputed and saved, so changes to the caller's request afterwards do
    /// not affect this result.
    /// </summary>
    private void ShowCapacityPlan(CapacityRequest request) {
        if (!CapacityAccess()) return;
        CapacityRequest copy = WireJson.Clone<CapacityRequest>(request);
        CapacityReport report = remote == null
            ? data.PlanCapacity(copy)
            : remote.Require(new ApiRequest { Op = "production-capacity", CapacityRequest = copy }).Capacity;
        // A null report means the plan could not be obtained, either locally or from a server that
        // returned no capacity result.
        if (report == null) throw new InvalidOperationException("Kapasite planı alınamadı. Ana bilgisayarda bu özelliği destekleyen sürüm gereklidir.");
        // When overrides were sent but the report's CalendarVersion is below 2, the result is
        // rejected instead of showing a plan that may ignore the exceptions. These throws are not
        // caught in this method.
        if (copy.Overrides != null && copy.Overrides.Count > 0 && report.CalendarVersion < 2)
            throw new InvalidOperationException("Ana bilgisayar günlük takvim istisnalarını desteklemiyor. İstemci ve sunucuyu aynı güncel sürüme yükseltin; istisnasız sonuç kullanılmadı.");

        FlowLayoutPanel page = Page("Kapasite planı sonucu");
        // Records the request on the selected tab, so the tab carries the scenario that produced
        // it.
        if (tabs != null && tabs.SelectedTab != null) tabs.SelectedTab.Tag = new CapacityPageReference { Request = copy };
        page.Controls.Add(L(CapacityCalendar.Display(report.StartDay) + " – " + CapacityCalendar.Display(report.EndDay)
            + " · " + report.SelectedJobs + " / " + report.OpenJobs
            + " açık emir seçildi · günlük " + report.DailyMinutes.ToString("0.##") + " dk / iş merkezi", 13));
        page.Controls.Add(L("", 10));

        DataGridView jobs = Table(new[] { "İş emri", "Mamul", "Merkez", "Hedef", "İlk plan günü", "Son plan günü", "Tahmin dk", "Yerleşen dk", "Kalan dk", "Hedef riski" }, 260);
        jobs.Name = "capacityJobs";
        foreach (CapacityJob job in report.Jobs) {
            jobs.Rows.Add(
                job.Job,
                job.Product,
                job.Center,
                CapacityCalendar.Display(job.DueDay),
                CapacityCalendar.Display(job.FirstDay),
                CapacityCalendar.Display(job.LastDay),
                job.Estimated,
                job.Scheduled,
                job.Remaining,
                job.Late ? "Hedef aşımı" : job.Remaining > 0m ? "Kalan iş var" : "Hedef içinde");
        }
        page.Controls.Add(jobs);

        DataGridView days = Table(new[] { "Tarih", "İş merkezi", "Kapasite dk", "Planlanan dk", "Boş dk" }, 220);
        days.Name = "capacityDays";
        foreach (CapacityDay day in report.Days) {
            days.Rows.Add(CapacityCalendar.Display(day.Day), day.Center, day.Capacity, day.Used, day.Free);
        }
        page.Controls.Add(days);

        DataGridView slices = Table(new[] { "Tarih", "İş merkezi", "İş emri", "Dakika" }, 200);
        slices.Name = "capacitySlices";
        foreach (CapacitySlice slice in report.Slices) {
            slices.Rows.Add(CapacityCalendar.Display(slice.Day), slice.Center, slice.Job, slice.Minutes);
        }
        page.Controls.Add(slices);

        FlowLayoutPanel buttons = new FlowLayoutPanel { Width = 1000, Height = 110 };
        // Recalculating passes the stored copy back in, and ShowCapacityPlan clones it again, so
        // each run works on a fresh copy.
        buttons.Controls.Add(Btn("Aynı tahminlerle yeniden hesapla", () => ShowCapacityPlan(copy), true));
        buttons.Controls.Add(Btn("CSV emir planı", () => ExportCsv(jobs), false));
        buttons.Controls.Add(Btn("CSV günlük kapasite", () => ExportCsv(days), false));
        buttons.Controls.Add(Btn("CSV iş dağılımı", () => ExportCsv(slices), false));
        buttons.Controls.Add(Btn("Senaryoyu dosyaya kaydet", () => SaveCapacityScenario(copy), false));
        buttons.Controls.Add(Btn("Kayıtlı senaryoyu aç", OpenCapacityScenario, false));
        buttons.Controls.Add(Btn("Yeni senaryo", CapacityPage, false));
        page.Controls.Add(buttons);
        // CalculatedUtc is converted to local time for display, next to the data revision and
        // fingerprint the report carries.
        page.Controls.Add(L("Sunucu veri sürümü: " + report.Revision
            + " · Hesaplama: " + report.CalculatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
            + " · Özet: " + report.Fingerprint, 9));
    }

    /// <summary>
    /// Lists recipes and work orders. First throws if a recipe's product or a job's recipe is not
    /// found.
    /// </summary>
    private void ProductionPage() {
        FlowLayoutPanel page = Page("Reçeteler ve iş emirleri");
        page.Controls.Add(L("", 11));

        DataGridView recipes = Table(new[] { "Kimlik", "Mamul", "Ad", "Sürüm", "Baz miktar", "Durum", "Bileşen" }, 190);
        foreach (ProductRecipe recipe in data.Recipes) {
            recipes.Rows.Add(
                recipe.Id,
                data.Items.First(i => i.Id == recipe.Product).Name,
                recipe.Name,
                recipe.Version,
                recipe.BaseQty,
                recipe.Published ? "Yayınlandı" : "Taslak",
                recipe.Lines.Count);
        }
        page.Controls.Add(recipes);

        FlowLayoutPanel recipeButtons = new FlowLayoutPanel { Width = 1000, Height = 65 };
        recipeButtons.Controls.Add(Btn("Yeni reçete", () => RecipeEditor(null), true));
        recipeButtons.Controls.Add(Btn("Seçilenden yeni sürüm", () => NewRecipeVersion(recipes), false));
        recipeButtons.Controls.Add(Btn("Yayınla", () => PublishRecipe(recipes), false));
        page.Controls.Add(recipeButtons);

        DataGridView jobs = Table(new[] { "İş emri", "Mamul", "Miktar", "Hedef tarih", "İş merkezi", "Durum", "Malzeme maliyeti", "İşçilik", "Genel gider", "Birim maliyet" }, 260);
        foreach (ProductionJob job in data.ProductionJobs) {
            ProductRecipe recipe = data.Recipes.First(r => r.Id == job.Recipe);
            // State comes from the job and its Group. A cancelled job is cancelled, and no Group
            // means planned. A Group with at least one non-cancelled entry counts as completed; if
            // all its entries are cancelled, production is shown as cancelled.
            string state;
            if (job.Cancelled) state = "İptal";
            else if (string.IsNullOrEmpty(job.Group)) state = "Planlandı";
            else state = data.Entries.Any(x => x.Group == job.Group && !x.Cancelled) ? "Tamamlandı" : "Üretim iptal";
            jobs.Rows.Add(
                job.Id,
                data.Items.First(i => i.Id == recipe.Product).Name,
                job.Qty,
                BusinessData.BusinessDay(job.Due).ToString("dd.MM.yyyy"),
                job.Center,
                state,
                job.MaterialCost,
                job.LaborCost,
                job.OverheadCost,
                data.ProductionUnitCost(job));
        }
        page.Controls.Add(jobs);

        FlowLayoutPanel jobButtons = new FlowLayoutPanel { Width = 1000, Height = 110 };
        jobButtons.Controls.Add(Btn("Kapasite ve takvim", CapacityPage, false));
        jobButtons.Controls.Add(Btn("İş emri planla", ProductionPlanEditor, true));
        // These handlers receive the jobs grid, so each works on whatever rows are selected when
        // its button is pressed.
        jobButtons.Controls.Add(Btn("Malzeme ihtiyacı / rezervasyon", () => MaterialRequirements(jobs), false));
        jobButtons.Controls.Add(Btn("Çok seviyeli ihtiyaç / satın alma", () => MultiLevelRequirements(jobs), false));
        jobButtons.Controls.Add(Btn("Üretimi tamamla", () => CompleteProduction(jobs), false));
        jobButtons.Controls.Add(Btn("İş emrini iptal et", () => CancelProductionJob(jobs), false));
        jobButtons.Controls.Add(Btn("CSV dışa aktar", () => ExportCsv(jobs), false));
        page.Controls.Add(jobButtons);
        page.Controls.Add(L("", 10));
    }
}
