using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

partial class App : Form
{
    /// <summary>Printer, paper and direction kept per document kind under the preference key "printer:" + kind.</summary>
    public sealed class PrintProfile { public string Printer, Paper, Direction; public decimal Width, Height; }

    /// <summary>Dosya seçme pencerelerinin ortak süzgeçleri.</summary>
    static class Resources { public const string CsvFilter = "Excel uyumlu CSV|*.csv"; }
    /// <summary>Noktalı virgülle ayrılan CSV hücresi: ayırıcı, tırnak veya satır sonu içeren değer tırnağa alınır.</summary>
    static class CsvFormat { public static string Cell(string value) { value = value ?? ""; return value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\""; } }

    // İletiler
    bool Ask(string question) { return MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
    bool Confirm(string question) { return MessageBox.Show(this, question, "Onay", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK; }
    void Info(string message) { MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
    void Warn(string message) { MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    void Block(Exception ex) { MessageBox.Show(this, ex.Message, "İşlem yapılmadı", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    /// <summary>İptal / yeniden açma gibi kararların gerekçesini ister; gerekçe boş bırakılamaz, vazgeçilirse null döner.</summary>
    string DecisionDialog(string title, string prompt)
    {
        using (var d = new Form { Text = title, Size = new Size(520, 230), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg, MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog })
        {
            // The reason is limited to 500 characters and returned trimmed.
            var f = Flow(d); f.Padding = new Padding(15); var box = Field(f, prompt, ""); box.Width = 440; box.MaxLength = 500;
            var row = new FlowLayoutPanel { Width = 460, Height = 55 }; f.Controls.Add(row);
            // A blank or whitespace-only reason keeps the dialog open. Setting DialogResult closes
            // the modal dialog.
            var ok = Btn("Tamam", () => { if (box.Text.Trim().Length == 0) { Warn("Gerekçe boş bırakılamaz."); return; } d.DialogResult = DialogResult.OK; }, true);
            row.Controls.Add(ok); row.Controls.Add(Btn("Vazgeç", () => d.DialogResult = DialogResult.Cancel));
            // Enter goes through the same check via AcceptButton. Esc closes the dialog, which a
            // modal form reports as Cancel, so the method returns null.
            d.AcceptButton = ok; EditorKeys(d);
            return d.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
        }
    }
    /// <summary>Seçili satırın değerini denetler: değer varsa null, yoksa gösterilen uyarıyı döner.</summary>
    string ValueDialog(string label, object value) { if (value != null && Convert.ToString(value).Trim().Length > 0) return null; string message = label + " seçilmedi."; Warn(message); return message; }

    // Meşguliyet ve sayfa yenileme
    /// <summary>Ağ işlemi sürerken gelen gezinme isteğini bekletir; işlem bitince en son istek çalışır.</summary>
    void ExecuteWhenIdle(Action action)
    {
        if (!networkBusy) { action(); return; }
        // Only one timer exists at a time. Later requests overwrite pendingAction, so after three
        // clicks during a network call only the third runs.
        bool waiting = pendingAction != null; pendingAction = action; if (waiting) return;
        // The WinForms timer polls every 100 ms on the UI thread. The pending action is cleared
        // before it runs, so an action that queues another one starts a new wait.
        var wait = new Timer { Interval = 100 }; wait.Tick += (s, e) => { if (networkBusy) return; wait.Stop(); wait.Dispose(); var next = pendingAction; pendingAction = null; if (next != null) next(); }; wait.Start();
    }
    void ShowCurrentPage() { RefreshCurrent(); }
    void AcceptWorkspaceChanges() { var page = tabs == null ? null : tabs.SelectedTab as WorkspacePage; if (page != null) page.AcceptChanges(); }
    /// <summary>Düzenleme pencerelerinde Esc pencereyi kapatır.</summary>
    void EditorKeys(Form d) { d.KeyPreview = true; d.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; d.Close(); } }; }

    // Değer okuma ve biçim
    string Mid(ComboBox c) { return c.SelectedItem == null ? c.Text : c.SelectedItem.ToString(); }
    string Value(DataGridViewRow row, int column) { return Convert.ToString(row.Cells[column].Value); }
    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where the
    /// default rounding would give 2.34.
    /// </summary>
    decimal Money(decimal value) { return Math.Round(value, 2, MidpointRounding.AwayFromZero); }
    decimal Dec(object value)
    {
        // Null, DBNull and blank text all read as 0.
        if (value == null || value is DBNull) return 0; if (value is decimal) return (decimal)value;
        string text = Convert.ToString(value, CultureInfo.CurrentCulture).Trim(); if (text.Length == 0) return 0; decimal result;
        // The current culture is tried first, so text valid in both cultures is read the tr-TR
        // way. For example, "1.234,5" gives 1234.5 and "12.5" gives 125. The invariant culture is
        // reached only when the tr-TR parse fails.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out result) || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out result)) return result;
        throw new FormatException("Sayı okunamadı: " + text);
    }
    /// <summary>
    /// If min is greater than max, min is returned.
    /// </summary>
    decimal Clamp(decimal value, decimal min, decimal max) { return Math.Max(min, Math.Min(max, value)); }
    string Format(decimal value) { return value.ToString("N2"); }
    /// <summary>
    /// A UTC round-trip timestamp, independent of the tr-TR culture.
    /// </summary>
    string Stamp() { return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Without a named remote session, the Windows user name is used.
    /// </summary>
    string Operator() { return remote != null && !string.IsNullOrEmpty(remote.Name) ? remote.Name : Environment.UserName; }

    // Form parçaları
    Label L(string text, float size, bool bold = false) { var l = L(text); l.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular); return l; }
    ComboBox Select(FlowLayoutPanel f, string label, string first, params string[] more) { return Select(f, label, new[] { first }.Concat(more).ToArray()); }
    ComboBox Field(FlowLayoutPanel f, string label, string[] options) { return Select(f, label, options); }
    NumericUpDown Num(FlowLayoutPanel f, string label, decimal value, decimal max) { return Number(f, label, value, 0, max); }
    DateTimePicker DatePick(FlowLayoutPanel f, string label, DateTime value) { f.Controls.Add(L(label, 10)); var d = new TurkishDateTimePicker { Width = 300, Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Value = value }; f.Controls.Add(d); return d; }
    DataGridView Grid(string[] columns, Func<BusinessData, IEnumerable<object[]>> rows) { var g = Table(columns); foreach (var r in rows(data)) g.Rows.Add(r); return g; }
    Func<TraceSelection> TraceFields(FlowLayoutPanel f, string item) { return TraceFields(f, item, null); }
    /// <summary>
    /// Toolbar clicks wait through ExecuteWhenIdle like tree navigation does.
    /// </summary>
    void Tool(string text, Action action) { var b = new ToolStripButton(text) { Margin = new Padding(3, 2, 3, 2) }; b.Click += (s, e) => ExecuteWhenIdle(action); tools.Items.Add(b); }
    /// <summary>Modül ağacına bir başlık ve altındaki sayfaları ekler.</summary>
    TreeNode Node(string title, params string[] pages) { var n = tree.Nodes.Add(title); foreach (var p in pages) n.Nodes.Add(p); return n; }

    // Kabuk
    /// <summary>Modül ağacının başlıkları ve sayfaları; sayfa adları LiveNavigate'in tanıdığı adlardır.</summary>
    void ModuleTree()
    {
        // Cleared first so that rebuilding the shell does not duplicate the nodes.
        tree.Nodes.Clear();
        Node("Genel", "Çalışma masası", "Raporlar", "Gelir / gider", "KDV hesaplama");
        Node("Satış", "Barkodlu satış", "Satış belgeleri", "Satış iadeleri", "Talep, teklif ve sipariş", "Belge ödeme eşleştirme", "Avanslar");
        Node("Cari ve kasa", "Cari hesaplar", "Kasa hareketleri", "Banka hesapları", "Kasa / banka hesap hareketleri", "Kasa vardiyası ve sayım");
        Node("Stok", "Stok ve ürünler", "Stok fiyat listesi", "Depolara göre stok", "Satın alma belgeleri", "Alış iadeleri", "Depo hareketleri", "Seri / lot ve kalite", "Etiket ve barkod yazdırma", "Terazi barkod ayarları");
        Node("Üretim", "Reçeteler ve iş emirleri", "Üretim kapasitesi ve takvim", "Fason ve dış işçilik");
        Node("Teknik servis", "Teknik servis");
        Node("Muhasebe", "Hesap planı ve muhasebe fişleri", "Muavin / defter hareketleri", "Hesap sınıfı özeti", "Demirbaş ve aylık amortisman", "Belge işlem geçmişi", "Dönem kilidi", "KDV değişiklik geçmişi");
        Node("E-belge", "E-belge hazırlık merkezi");
        var settings = Node("Ayarlar", "İşletme ve hesap tanımları", "Cihaz ayarları", "Veri yedekleme");
        // These settings pages exist only in a remote session. "Hakkımızda" always comes last.
        if (remote != null) { settings.Nodes.Add("Çevrimdışı satış kuyruğu"); settings.Nodes.Add("Otomatik yedek"); settings.Nodes.Add("İki aşamalı doğrulama"); }
        settings.Nodes.Add("Hakkımızda");
    }
    /// <summary>Ana pencere: araç çubuğu, modül ağacı / simge şeridi ve sekmeli çalışma alanı; teknisyen ve muhasebe rolleri kendi dar çalışma alanını görür.</summary>
    void ProShell()
    {
        // The old controls are detached right away. When the window has a handle, their disposal
        // waits for BeginInvoke, so a control whose event started this rebuild is not disposed
        // while that handler is still running.
        var old = Controls.Cast<Control>().ToArray(); SuspendLayout(); Controls.Clear(); AcceptButton = null; Text = "SysaNix — " + business; if (IsHandleCreated) BeginInvoke((Action)(() => { foreach (var c in old) c.Dispose(); })); else foreach (var c in old) c.Dispose();
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = bg, Margin = Padding.Empty };
        // The module column is 224 px when navigation is open and 0 when it is closed.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, navOpen ? 224 : 0)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The rows are: toolbar 48 px, header 40 px, and the workspace taking the rest.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tools = new ToolStrip { Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden, BackColor = Color.White, Padding = new Padding(6, 4, 6, 4), Font = new Font("Segoe UI", 10) };
        layout.Controls.Add(tools, 0, 0); layout.SetColumnSpan(tools, 2);
        layout.Controls.Add(new Label { Text = "Modüller", Dock = DockStyle.Fill }, 0, 1);
        var header = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        title = new Label { Text = SessionCaption() ?? "", AutoSize = true, ForeColor = ink, Font = new Font("Segoe UI Semibold", 10), Margin = new Padding(10, 11, 16, 0) }; header.Controls.Add(title);
        layout.Controls.Add(header, 1, 1);
        tree = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, FullRowSelect = true, ShowLines = false, HideSelection = false, Font = new Font("Segoe UI", 10) };
        layout.Controls.Add(tree, 0, 2);
        var pages = new WorkspaceTabs { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10) }; tabs = pages; layout.Controls.Add(pages, 1, 2);
        // A close prompt appears only for a WorkspacePage with draft changes. When
        // workspaceCloseConfirmation is set, it replaces the message box.
        pages.BeforeClose = page => { var w = page as WorkspacePage; if (w == null || !w.HasDraftChanges) return true; string q = "\"" + page.Text + "\" sekmesinde kaydedilmemiş değişiklik var. Sekme kapatılsın mı?"; return workspaceCloseConfirmation != null ? workspaceCloseConfirmation(q) : Ask(q); };
        // Closing the last tab opens the desk again.
        pages.AfterLastClosed = Home;
        // Only left clicks act. A parent node toggles expansion, and a leaf navigates. The text is
        // read now so that a deferred run uses the clicked node.
        tree.NodeMouseClick += (s, e) => { if (e.Button != MouseButtons.Left) return; if (e.Node.Nodes.Count > 0) { if (e.Node.IsExpanded) e.Node.Collapse(); else e.Node.Expand(); return; } tree.SelectedNode = e.Node; var name = e.Node.Text; ExecuteWhenIdle(() => Navigate(name)); };
        tree.KeyDown += (s, e) => { var n = tree.SelectedNode; if (e.KeyCode != Keys.Enter || n == null || n.Nodes.Count > 0) return; e.Handled = true; var name = n.Text; ExecuteWhenIdle(() => Navigate(name)); };
        Controls.Add(layout);
        ModuleTree(); CompactTools(); InstallSessionTools(); InstallNavigation(layout, tree);
        TechnicianWorkspace(); AccountantWorkspace();
        // Technicians and remote "Muhasebe" users get navigation built from every second-level
        // page name.
        if (IsTechnician || (remote != null && remote.Role == "Muhasebe")) Navigation(header, tree, tree.Nodes.Cast<TreeNode>().SelectMany(x => x.Nodes.Cast<TreeNode>()).Select(x => x.Text).ToArray());
        ResumeLayout(true);
        // Home opens after the layout has resumed.
        Home();
    }

    // Kayıt
    /// <summary>Doğrudan değiştirilen veriyi kaydeder (sunucuda işlem olarak gönderir).</summary>
    bool Save() { return Commit(delegate { }); }
    /// <summary>İşlemden sonra veriyi tazeler: sunucu oturumunda sunucudan okur, yerelde dosyaya yazar.</summary>
    void SaveData() { if (remote != null) LoadRemote(); else Save(); }
    /// <summary>Veri işlemini kaydeder; başarılıysa iletiyi gösterir, pencereyi kapatır ve sayfayı yeniler.</summary>
    void Execute(Action action, string done, Form dialog = null)
    {
        // Exceptions are shown and the dialog stays open. A false result from Commit returns
        // silently, without a message or refresh.
        try { if (!Commit(action)) return; } catch (Exception ex) { ShowOperationProblem(ex.Message, "İşlem kaydedilmedi", false); return; }
        if (dialog != null) dialog.Close(); MessageBox.Show(this, done); RefreshCurrent();
    }

    // Dışa aktarma
    /// <summary>Kaydetme yolunu sorar; vazgeçilirse işlem durur.</summary>
    string GetSaveFile(string filter, string title, string extension, bool overwritePrompt)
    {
        // DefaultExt takes the extension without its dot, and the suggested name is the sanitized
        // title plus the extension.
        using (var d = new SaveFileDialog { Filter = filter, Title = title, DefaultExt = extension.TrimStart('.'), AddExtension = true, OverwritePrompt = overwritePrompt, FileName = SafeFileName(title) + extension })
            if (d.ShowDialog(this) == DialogResult.OK) return d.FileName;
        // Callers must catch this exception to treat a cancelled dialog as a stop.
        throw new OperationCanceledException("Kaydetme iptal edildi.");
    }
    /// <summary>
    /// Invalid file name characters become '_'. For example, "Satış/İade" becomes "Satış_İade", and
    /// an empty or blank name becomes "SysaNix".
    /// </summary>
    string SafeFileName(string name) { var chars = (name ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray(); var s = new string(chars).Trim(); return s.Length == 0 ? "SysaNix" : s; }
    /// <summary>Metni önce geçici dosyaya yazar, sonra eskisinin yerine koyar; yarım dosya kalmaz.</summary>
    void WriteTextFileAtomic(string path, string text, Encoding encoding)
    {
        // The temporary file is path + ".tmp". A leftover file with that name is overwritten.
        string temp = path + ".tmp"; File.WriteAllText(temp, text, encoding);
        if (File.Exists(path)) { File.Delete(path); } File.Move(temp, path);
    }
    void SaveCsv(string name, string csv)
    {
        // The suggested name is name-yyyyMMdd-HHmmss.csv in local time.
        using (var d = new SaveFileDialog { Filter = Resources.CsvFilter, FileName = SafeFileName(name) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv", OverwritePrompt = true })
            if (d.ShowDialog(this) == DialogResult.OK)
                try { WriteTextFileAtomic(d.FileName, csv, new UTF8Encoding(true)); MessageBox.Show("CSV dosyası kaydedildi."); } catch (Exception ex) { MessageBox.Show("Dosya yazılamadı: " + ex.Message); }
    }
    string Export(DataGridView grid) { return GridCsv(grid); }
    /// <summary>Kayıtları, herkese açık alan adları başlık olacak şekilde CSV'ye yazar.</summary>
    void Export<T>(IEnumerable<T> rows, string fileName)
    {
        // Public instance fields come first, then readable properties without index parameters.
        // Their names form the header row.
        var fields = typeof(T).GetFields().Where(x => !x.IsStatic).Select(x => new { x.Name, Get = (Func<object, object>)x.GetValue })
            .Concat(typeof(T).GetProperties().Where(x => x.CanRead && x.GetIndexParameters().Length == 0).Select(x => new { x.Name, Get = (Func<object, object>)(o => x.GetValue(o, null)) })).ToList();
        var b = new StringBuilder(); b.AppendLine(string.Join(";", fields.Select(x => CsvFormat.Cell(x.Name))));
        // DateTime values use dd.MM.yyyy HH:mm. Everything else goes through Convert.ToString, and
        // a null value becomes an empty cell.
        foreach (var r in rows) b.AppendLine(string.Join(";", fields.Select(x => { var v = x.Get(r); return CsvFormat.Cell(v is DateTime ? ((DateTime)v).ToString("dd.MM.yyyy HH:mm") : Convert.ToString(v)); })));
        // The extension is dropped because SaveCsv adds its own timestamp and ".csv".
        SaveCsv(Path.GetFileNameWithoutExtension(fileName), b.ToString());
    }
    /// <summary>
    /// The file name comes from the sanitized tab title, with "tablo" used when no tab is selected.
    /// </summary>
    void ExportCsv(DataGridView grid) { ExportGrid(grid, tabs != null && tabs.SelectedTab != null ? SafeFileName(tabs.SelectedTab.Text) : "tablo"); }
    void ExportCsv(string name, DataGridView grid) { ExportGrid(grid, name); }
    /// <summary>Açık sekmedeki ilk tabloyu dışa aktarır.</summary>
    void ExportCsv()
    {
        // Without a selected tab, the search falls back to the content panel.
        Control page = tabs != null && tabs.SelectedTab != null ? (Control)tabs.SelectedTab : content;
        // Controls are searched depth first in control order, and the first grid found is
        // exported.
        var grid = AllControls(page).OfType<DataGridView>().FirstOrDefault();
        if (grid == null) { MessageBox.Show("Bu sayfada dışa aktarılacak tablo yok."); return; }
        ExportCsv(grid);
    }
    /// <summary>
    /// Each control is yielded before its children.
    /// </summary>
    IEnumerable<Control> AllControls(Control parent) { foreach (Control c in parent.Controls) { yield return c; foreach (var x in AllControls(c)) yield return x; } }
    void Csv(string name, DataGridView grid) { ExportGrid(grid, name); }
    void Csv(string fileName, string[] headers, IEnumerable<IEnumerable<string>> rows)
    {
        var b = new StringBuilder(); b.AppendLine(string.Join(";", headers.Select(CsvFormat.Cell)));
        foreach (var r in rows) b.AppendLine(string.Join(";", r.Select(CsvFormat.Cell)));
        SaveCsv(Path.GetFileNameWithoutExtension(fileName), b.ToString());
    }
}
