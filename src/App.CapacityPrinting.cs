using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

partial class App : Form
{
    private sealed class OverrideDialog { public Form dialog; }
    private sealed class OverridePlan { public DateTime start, end; public List<CapacityOverride> target; }
    private sealed partial class CapacityOverrideEditor { public ComboBox center; public DateTimePicker date; public NumericUpDown minutes; public Label status; public DataGridView grid; public List<CapacityOverride> rows; public Action refresh; public App.OverrideDialog window; public App.OverridePlan plan; }

    /// <summary>Holiday, maintenance and day-length exceptions of the capacity scenario; the list is changed only when the dialog is confirmed.</summary>
    void EditCapacityOverrides(List<CapacityOverride> target, DateTime start, DateTime end)
    {
        var window = new OverrideDialog();
        // Edits work on a clone of the target list. The plan keeps only the date parts of the
        // range.
        var editor = new CapacityOverrideEditor { window = window, plan = new OverridePlan { start = start.Date, end = end.Date, target = target }, rows = WireJson.Clone(target) };
        using (window.dialog = new Form { Text = "Tatil / bakım / günlük süre", Size = new Size(820, 680), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg })
        {
            var p = Flow(window.dialog, true);
            p.Controls.Add(L("Plan aralığı: " + start.ToString("dd.MM.yyyy") + " – " + end.ToString("dd.MM.yyyy") + ". Kapalı gün (tatil / bakım) için 0 dakika girin.", 10));
            var centers = data.ProductionJobs.Where(j => !j.Cancelled && string.IsNullOrEmpty(j.Group)).Select(j => string.IsNullOrWhiteSpace(j.Center) ? "Atanmamış" : j.Center.Trim()).Distinct(StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true)).OrderBy(x => x).ToArray();
            editor.center = Select(p, "İş merkezi", centers);
            p.Controls.Add(L("Gün", 10));
            // The date starts on today when today is inside the plan range, otherwise on the range
            // start.
            editor.date = new TurkishDateTimePicker { Width = 220, Value = DateTime.Today < start.Date || DateTime.Today > end.Date ? start.Date : DateTime.Today };
            p.Controls.Add(editor.date);
            editor.minutes = Number(p, "O gün kullanılabilir dakika", 0, 0, 1440);
            editor.grid = Table(new[] { "İş merkezi", "Tarih", "Kullanılabilir dk" }, 250);
            editor.grid.Width = 740;
            // Rows are sorted by day string (ordinal), then center. Each row keeps its override in
            // Tag so a selected row can be matched back.
            editor.refresh = () => { editor.grid.Rows.Clear(); foreach (var x in editor.rows.OrderBy(v => v.Day, StringComparer.Ordinal).ThenBy(v => v.Center)) { int i = editor.grid.Rows.Add(x.Center, CapacityCalendar.Display(x.Day), x.Minutes); editor.grid.Rows[i].Tag = x; } };
            editor.refresh();
            p.Controls.Add(editor.grid);
            // With no open jobs the center list is empty, and this text says why.
            editor.status = L(centers.Length == 0 ? "Açık iş emri olmadığı için iş merkezi yok." : "", 10);
            p.Controls.Add(editor.status);
            var buttons = new FlowLayoutPanel { Width = 760, Height = 50 };
            var add = new Button { Text = "Günü ekle / güncelle", AutoSize = true, Height = 36 }; add.Click += editor.AddOverride; buttons.Controls.Add(add);
            var remove = new Button { Text = "Seçilen günü kaldır", AutoSize = true, Height = 36 }; remove.Click += editor.RemoveOverride; buttons.Controls.Add(remove);
            var ok = new Button { Text = "Bu senaryoya uygula", AutoSize = true, Height = 36 }; ok.Click += editor.SaveOverrides; buttons.Controls.Add(ok);
            p.Controls.Add(buttons);
            window.dialog.ShowDialog(this);
        }
    }

    /// <summary>The capacity request of the checked rows: column 1 is the job, column 5 its estimated total minutes.</summary>
    CapacityRequest CapacityRequestFrom(DataGridView grid, DateTimePicker start, DateTimePicker end, NumericUpDown minutes, CheckBox saturday, CheckBox sunday, List<CapacityOverride> exceptions)
    {
        // Commits the cell being edited. Without it the last tick or typed minutes would still be
        // missing from Value.
        grid.EndEdit();
        // The exceptions are cloned so later dialog edits do not change a request already built.
        var request = new CapacityRequest { StartDay = CapacityCalendar.Day(start.Value), EndDay = CapacityCalendar.Day(end.Value), DailyMinutes = minutes.Value, Saturday = saturday.Checked, Sunday = sunday.Checked, Overrides = WireJson.Clone(exceptions) };
        foreach (DataGridViewRow row in grid.Rows)
        {
            // Only a boxed true counts. Untouched cells may hold false or null.
            if (!Equals(row.Cells[0].Value, true)) continue;
            decimal total;
            // Parsing uses the current culture, with a sign and decimal point but no thousands
            // separator. In tr-TR, "90,50" gives 90.5 and "1.000" fails. Negative values pass this
            // check. The first bad selected row stops the whole request.
            if (!decimal.TryParse(Convert.ToString(row.Cells[5].Value, CultureInfo.CurrentCulture), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out total)) throw new ArgumentException("Seçili emirlerde geçerli toplam dakika girin. Örnek: 90 veya 90,50.");
            // Add throws on a duplicate job id, so each job may appear only once.
            request.JobMinutes.Add((string)row.Cells[1].Value, total);
        }
        return request;
    }

    string SelectedId(DataGridView grid, string what)
    {
        // A null return means nothing is selected, and callers must check for it.
        if (grid.CurrentRow == null) { MessageBox.Show("Önce listeden " + what + " seçin."); return null; }
        // Both grids keep the id in column 0.
        return Convert.ToString(grid.CurrentRow.Cells[0].Value);
    }
    void NewRecipeVersion(DataGridView recipes) { var id = SelectedId(recipes, "reçete"); if (id != null) RecipeEditor(data.Recipes.First(x => x.Id == id)); }
    void PublishRecipe(DataGridView recipes) { var id = SelectedId(recipes, "reçete"); if (id != null && Commit(() => data.PublishRecipe(id))) ProductionPage(); }
    void MaterialRequirements(DataGridView jobs) { var id = SelectedId(jobs, "iş emri"); if (id != null) ProductionNeeds(id); }
    void MultiLevelRequirements(DataGridView jobs) { var id = SelectedId(jobs, "iş emri"); if (id != null) ShowMultiLevelPlan(id); }
    void CompleteProduction(DataGridView jobs) { var id = SelectedId(jobs, "iş emri"); if (id != null) ProductionCompleteEditor(id); }
    void CancelProductionJob(DataGridView jobs) { var id = SelectedId(jobs, "iş emri"); if (id != null) CancelProductionReviewed(id); }

    /// <summary>
    /// A capacity scenario file: the estimates and calendar exceptions of one request, bound to the
    /// business it was made for. It is not a backup and changes no data.
    /// </summary>
    static class CapacityScenarioFile
    {
        sealed class Scenario { public int Version; public string Scope, Role; public DateTime SavedUtc; public CapacityRequest Request; }
        static readonly string[] Roles = { "Yönetici", "İşlem görevlisi", "Salt okunur", "Muhasebe" };
        public static void Authorize(string role)
        {
            // Any role not in this list is refused, for both saving and reading.
            if (Array.IndexOf(Roles, role) < 0) throw new UnauthorizedAccessException("Kapasite senaryosu için üretim planlama yetkisi gerekli.");
        }
        public static void Save(string path, BusinessData data, CapacityRequest request, string scope, string role)
        {
            Authorize(role);
            if (request == null) throw new ArgumentException("Kaydedilecek kapasite senaryosu yok.");
            // Planning a clone before writing means a request that fails planning leaves no file.
            data.PlanCapacity(WireJson.Clone(request));
            var text = WireJson.Encode(new Scenario { Version = 1, Scope = scope, Role = role, SavedUtc = DateTime.UtcNow, Request = request });
            // The text is written to a temp file and then swapped in, so an existing scenario is
            // never left half-written. Replace keeps no backup.
            var temp = path + ".tmp";
            File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        public static CapacityRequest Read(string path, BusinessData data, string scope, string role)
        {
            Authorize(role);
            // The size limit of 2,000,000 bytes is checked before reading. A missing file throws
            // here.
            if (new FileInfo(path).Length > 2000000) throw new InvalidDataException("Kapasite senaryosu dosyası çok büyük.");
            Scenario s;
            // Any decode failure becomes the same message as a wrong version.
            try { s = WireJson.Decode<Scenario>(File.ReadAllText(path)); }
            catch (Exception) { throw new InvalidDataException("Dosya kapasite senaryosu değil veya bozuk."); }
            if (s == null || s.Version != 1 || s.Request == null) throw new InvalidDataException("Dosya kapasite senaryosu değil veya bozuk.");
            // Scope must match exactly, so a file saved for another business or connection is
            // refused.
            if (s.Scope != scope) throw new InvalidDataException("Bu senaryo başka bir işletme veya bağlantı için kaydedilmiş.");
            // Missing collections are made empty so planning and later use never meet null.
            if (s.Request.Overrides == null) s.Request.Overrides = new List<CapacityOverride>();
            if (s.Request.JobMinutes == null) s.Request.JobMinutes = new Dictionary<string, decimal>();
            // Planning again against current data rejects a scenario that no longer fits, for
            // example one naming a job that is gone.
            data.PlanCapacity(WireJson.Clone(s.Request));
            return s.Request;
        }
    }

    /// <summary>The fixed paper choices first (A4 stays the default), then the driver's own sizes of the chosen printer.</summary>
    void FillPaperSizes(ComboBox printers, ComboBox papers)
    {
        // The fixed entries come first so that index 0, chosen below, is always A4.
        papers.Items.Clear(); papers.Items.AddRange(new object[] { "A4", "A5", "Termal 58 mm", "Termal 80 mm", "Özel ölçü (mm)" });
        if (printers.SelectedItem != null) try {
            var ps = new System.Drawing.Printing.PrinterSettings { PrinterName = printers.Text };
            // The prefix keeps driver names apart from the fixed entries, and repeated names are
            // added once.
            foreach (System.Drawing.Printing.PaperSize paper in ps.PaperSizes) { string label = "Sürücü: " + paper.PaperName; if (!papers.Items.Contains(label)) papers.Items.Add(label); }
        } catch (Exception ex) { MessageBox.Show("Yazıcı kâğıt bilgisi okunamadı: " + ex.Message); }
        papers.SelectedIndex = 0;
    }
    void StorePrintProfile(ComboBox documents, ComboBox printers, ComboBox papers, ComboBox direction, NumericUpDown width, NumericUpDown height, FlowLayoutPanel dimensions)
    {
        // This runs before the document check, so the size fields follow the paper even with no
        // document chosen.
        dimensions.Enabled = papers.Text == "Özel ölçü (mm)";
        if (documents.SelectedItem == null) return;
        printProfiles[documents.Text] = new PrintProfile { Printer = printers.Text, Paper = papers.Text, Direction = direction.Text, Width = width.Value, Height = height.Value };
    }
    /// <summary>The profile held in memory wins; otherwise the stored one when it is valid; otherwise the default of the document kind.</summary>
    void LoadPrintProfile(PreferenceStore preference, ComboBox documents, ComboBox printers, ComboBox papers, ComboBox direction, NumericUpDown width, NumericUpDown height, FlowLayoutPanel dimensions, Action fillPapers)
    {
        PrintProfile loaded;
        // A stored profile is cached only when valid. An invalid or missing one falls through to
        // the document default.
        if (!printProfiles.TryGetValue(documents.Text, out loaded)) { loaded = preference.Get<PrintProfile>("printer:" + documents.Text); if (ValidPrintProfile(loaded)) printProfiles[documents.Text] = loaded; }
        loaded = CurrentPrintProfile(documents.Text);
        // When the stored printer is no longer installed, the first printer is taken, or none when
        // the list is empty.
        if (printers.Items.Contains(loaded.Printer)) printers.SelectedItem = loaded.Printer; else printers.SelectedIndex = printers.Items.Count > 0 ? 0 : -1;
        fillPapers();
        // An unknown paper leaves the A4 that fillPapers selected.
        if (papers.Items.Contains(loaded.Paper)) papers.SelectedItem = loaded.Paper;
        direction.SelectedItem = loaded.Direction;
        // NumericUpDown.Value throws outside Minimum and Maximum, so stored sizes are clamped
        // first. For example, a stored width of 5 becomes 10.
        width.Value = Math.Min(width.Maximum, Math.Max(width.Minimum, loaded.Width)); height.Value = Math.Min(height.Maximum, Math.Max(height.Minimum, loaded.Height));
        dimensions.Enabled = papers.Text == "Özel ölçü (mm)";
    }
    /// <summary>Labels default to a custom 50 × 30 mm paper, every other document to A4.</summary>
    PrintProfile CurrentPrintProfile(string kind)
    {
        PrintProfile p;
        if (kind != null && printProfiles.TryGetValue(kind, out p)) return p;
        bool label = kind != null && kind.Contains("etiketi");
        // The 80 × 150 mm size of other documents only matters once custom paper is chosen.
        return new PrintProfile { Printer = "", Paper = label ? "Özel ölçü (mm)" : "A4", Direction = "Dikey", Width = label ? 50 : 80, Height = label ? 30 : 150 };
    }
    void SavePrintProfile(PreferenceStore preference, string kind)
    {
        var profile = CurrentPrintProfile(kind);
        if (!ValidPrintProfile(profile)) { MessageBox.Show("Yazıcı, kâğıt ve yön seçin."); return; }
        // The memory copy is set before persisting, so it stays in use even if Set fails.
        printProfiles[kind] = profile;
        if (preference.Set("printer:" + kind, profile)) MessageBox.Show("Bu belge için yazıcı/kâğıt seçiminiz bu bilgisayarda ve kullanıcı hesabınızda korunur."); else MessageBox.Show("Profil kaydedilemedi: " + preference.LastError);
    }
    /// <summary>A barcode reader ends its text with Enter: the code is shown and the box is cleared for the next scan.</summary>
    void PrinterInputKeyDown(KeyEventArgs e, TextBox input, Label result)
    {
        if (e.KeyCode != Keys.Return) return;
        // Suppressing the key keeps Enter out of the box. The box is cleared so each scan starts
        // empty.
        e.SuppressKeyPress = true; result.Text = string.IsNullOrWhiteSpace(input.Text) ? "Boş barkod alındı." : "Alınan barkod: " + input.Text.Trim(); input.Clear();
    }
    /// <summary>The Windows print dialog with the printer recorded for the document kind, then the print preview.</summary>
    void PrintProDocument(string text, string kind, Form owner)
    {
        var scope = new PrintDialogScope { printScope = new PrintScope { app = this, text = text, kind = kind }, d = owner };
        scope.Print();
    }

    /// <summary>Opens the label page on the chosen item; no marketplace suggestion is made, so it returns null.</summary>
    string WriteLabelInteractive(string title, string barcode, string name, string item, string copies)
    {
        ProductLabelsPage(item);
        return null;
    }
    void ShowProductLabelPreview(ProductLabelContent content, ProductLabelTemplate template)
    {
        // The image is disposed only after the dialog closes, while the PictureBox still uses it.
        using (var image = ProductLabelRenderer.Preview(template, content))
        using (var dialog = new Form { Text = "Etiket önizlemesi • " + content.Name, Size = new Size(760, 520), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg })
        {
            var p = Flow(dialog, true);
            p.Controls.Add(L(template.Width + " × " + template.Height + " mm · " + content.Barcode, 11));
            p.Controls.Add(new PictureBox { Width = 680, Height = 340, Image = image, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Name = "batch-label-preview-image" });
            p.Controls.Add(Btn("Kapat", dialog.Close, false));
            dialog.ShowDialog(this);
        }
    }
    void PrintBatchProductLabels(ProductLabelBatchPlan plan, ProductLabelTemplate template)
    {
        // The document is disposed once Print returns.
        using (var doc = ProductLabelRenderer.BatchDocument(template, plan)) doc.Print();
    }
}
