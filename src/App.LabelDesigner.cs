using System; using System.Drawing; using System.Drawing.Imaging; using System.Windows.Forms; using System.Collections.Generic; using System.IO; using System.Linq; using System.Xml.Linq; using System.Diagnostics; using System.Diagnostics.CodeAnalysis; using System.Text.RegularExpressions; using System.Web.Script.Serialization;

internal partial class App : Form {
 private sealed class ProductionReviewScope {
  public App app;
  public ProductionReview review;
  /// <summary>
  /// A clone of the candidate is assigned, so later changes to the review object do not affect the
  /// live data.
  /// </summary>
  public void Apply() { app.data = WireJson.Clone(review.Candidate); }
 }
 private sealed class LabelDesignerScope {
  public List<ProductLabelTemplate> templates;
  public ComboBox templateBox;
  public TextBox templateName;
  public TextBox search;
  public ComboBox product;
  public string selectedItem;
  public Action fillItems;
  public ComboBox printers;
  public Label status;
  public NumericUpDown width, height, margin, font, copies;
  public ComboBox kind;
  public CheckBox businessName, showName, showPrice, showBarcode, showCode;
  public PictureBox picture;
  public Func<ProductLabelTemplate> read;
  public Func<ProductLabelContent> item;
  public Action clear;
  public Action preview;
  public Action load;
  public App app;
  /// <summary>
  /// Keeps the previously chosen product id across a refill: while nothing is selected the stored
  /// selectedItem is used, otherwise the current key. Items are shown as "Id | Name | Barcode", and
  /// the match is done on rows by Id, so after filtering the same product stays selected if it
  /// survives the search; otherwise the first row is picked. An empty list leaves SelectedIndex
  /// untouched.
  /// </summary>
  public void FillItems() { string keep = product.SelectedItem == null ? selectedItem : app.Key(product); product.Items.Clear(); var rows = app.data.Items.Where(x => (x.Name + " " + x.Barcode).IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList(); product.Items.AddRange(rows.Select(x => x.Id + " | " + x.Name + " | " + x.Barcode).ToArray()); int m = rows.FindIndex(x => x.Id == keep); if (product.Items.Count > 0) product.SelectedIndex = m >= 0 ? m : 0; }
  public void SearchChanged(object s, EventArgs e) { fillItems(); }
  public ProductLabelTemplate ReadTemplate() { var t = new ProductLabelTemplate { Name = templateName.Text.Trim(), Width = width.Value, Height = height.Value, Margin = margin.Value, FontSize = font.Value, BarcodeType = kind.Text, Printer = Convert.ToString(printers.SelectedItem), ShowBusiness = businessName.Checked, ShowName = showName.Checked, ShowPrice = showPrice.Checked, ShowBarcode = showBarcode.Checked, ShowCode = showCode.Checked }; t.Validate(); return t; }
  public void RefreshPrinters() {
   string keep = Convert.ToString(printers.SelectedItem); printers.Items.Clear();
   try {
    printers.Items.AddRange(System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray());
    // The previously selected printer is kept if it is still installed; otherwise the first
    // printer is chosen.
    if (printers.Items.Contains(keep)) printers.SelectedItem = keep; else if (printers.Items.Count > 0) printers.SelectedIndex = 0;
    status.Text = printers.Items.Count == 0 ? "Windows'ta yazıcı yok. Yazıcının üretici sürücüsünü kurun ve 'Yazıcıları yenile'ye basın." : printers.Items.Count + " Windows yazıcısı bulundu. İş göndermeden önce doğru yazıcıyı seçin.";
   } catch (Exception ex) { status.Text = "Yazıcı listesi alınamadı: " + ex.Message; }
  }
  /// <summary>
  /// The shown price is the gross value from TaxMath with a zero second argument, taking the stored
  /// VAT rate and whether the stored price already includes tax. A missing unit falls back to
  /// "Adet". First throws if the selected id no longer exists in the data.
  /// </summary>
  public ProductLabelContent ReadItem() { if (product.SelectedItem == null) throw new ArgumentException("Önce kayıtlı bir ürün seçin."); var it = app.data.Items.First(x => x.Id == app.Key(product)); return new ProductLabelContent { Business = app.data.Business, Name = it.Name, Barcode = it.Barcode, Price = TaxMath.Calculate(it.Price, 0, it.VatRate, it.TaxIncluded).Gross, Unit = it.Unit ?? "Adet" }; }
  /// <summary>
  /// The image is detached from the PictureBox before it is disposed, so the control never paints a
  /// disposed bitmap.
  /// </summary>
  public void ClearPicture() { Image img = picture.Image; picture.Image = null; if (img != null) img.Dispose(); }
  /// <summary>
  /// The old picture is cleared only after the new bitmap is built, so a failed render leaves no
  /// stale preview that could be taken for the current settings.
  /// </summary>
  public void ShowPreview() { try { Bitmap b = ProductLabelRenderer.Preview(read(), item()); clear(); picture.Image = b; status.Text = "Önizleme hazır; ekrandaki görüntü ölçeklidir. Baskı ölçüsü: " + width.Value + " x " + height.Value + " mm. Önce tek etiketle deneyin."; } catch (Exception ex) { clear(); status.Text = "Etiket hazırlanamadı: " + ex.Message; } }
  public void PrintBatch() { try { app.ShowBatchLabels(read()); } catch (Exception ex) { status.Text = ex.Message; } }
  /// <summary>
  /// Template names are matched case-insensitively in the current culture, so saving "Raf" over
  /// "raf" replaces the stored template rather than adding a second one. The 50-template limit only
  /// applies to new names. The list box is rebuilt only after the preference store accepts the
  /// write, so the visible list never shows a template that failed to save.
  /// </summary>
  public void SaveTemplate() { try { var t = read(); int i = templates.FindIndex(x => string.Equals(x.Name, t.Name, StringComparison.CurrentCultureIgnoreCase)); if (i >= 0) templates[i] = t; else { if (templates.Count >= 50) throw new ArgumentException("En çok 50 şablon kaydedilebilir."); templates.Add(t); } if (!app.Preferences.Set("product-label-templates:v1", templates)) throw new IOException("Şablon saklanamadı: " + app.Preferences.LastError); templateBox.Items.Clear(); templateBox.Items.AddRange(templates.Select(x => x.Name).ToArray()); templateBox.SelectedItem = t.Name; status.Text = "Şablon bu Windows kullanıcısı / işletme / terminal için kaydedildi."; } catch (Exception ex) { status.Text = ex.Message; } }
  /// <summary>
  /// The preview bitmap is rendered and disposed before asking, so a template or product that
  /// cannot be drawn fails here with a message instead of after the job is confirmed. Nothing
  /// reaches the print queue unless the user answers Yes.
  /// </summary>
  public void PrintLabel() { try { ProductLabelTemplate t = read(); ProductLabelContent it = item(); using (ProductLabelRenderer.Preview(t, it)) { } if (MessageBox.Show("Yazıcı: " + t.Printer + "\nÜrün: " + it.Name + "\nÖlçü: " + t.Width + " x " + t.Height + " mm\nAdet: " + copies.Value + "\nYazdırma kuyruğuna gönderilsin mi?", "Etiket yazdır", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { using (var doc = ProductLabelRenderer.Document(t, it, (int)copies.Value)) doc.Print(); status.Text = "İş Windows yazdırma kuyruğuna gönderildi. Fiziksel baskıyı ve barkodu kontrol edin."; } } catch (Exception ex) { status.Text = "Yazdırılamadı: " + ex.Message; } }
  public void SavePng() { try { using (Bitmap b = ProductLabelRenderer.Preview(read(), item())) using (SaveFileDialog d = new SaveFileDialog { Filter = "Etiket görseli|*.png", FileName = "urun-etiketi.png" }) if (d.ShowDialog(app) == DialogResult.OK) { b.Save(d.FileName, ImageFormat.Png); status.Text = "Etiket 300 DPI PNG olarak kaydedildi."; } } catch (Exception ex) { status.Text = ex.Message; } }
  /// <summary>
  /// The file is written with a UTF-8 byte order mark and ';' separators, and the price is
  /// formatted with the tr-TR culture (comma decimal), so spreadsheet programs set to Turkish read
  /// the columns and characters correctly. Every cell goes through CsvFormat.Cell.
  /// </summary>
  public void SaveCsv() { try { ProductLabelContent it = item(); using (SaveFileDialog d = new SaveFileDialog { Filter = "CSV tablo|*.csv", FileName = "etiket-verisi.csv" }) if (d.ShowDialog(app) == DialogResult.OK) { string[] header = { "Barkod", "Ürün adı", "Fiyat", "Birim", "İşletme" }; string[] row = { it.Barcode, it.Name, it.Price.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")), it.Unit, it.Business }; File.WriteAllText(d.FileName, string.Join(";", header.Select(CsvFormat.Cell)) + Environment.NewLine + string.Join(";", row.Select(CsvFormat.Cell)), new System.Text.UTF8Encoding(true)); status.Text = "CSV kaydedildi. Barkod sütununu dış programda metin olarak içe aktarın; baştaki sıfırları koruyun."; } } catch (Exception ex) { status.Text = ex.Message; } }
  /// <summary>
  /// Validate runs before any control is set, so a stored template with out-of-range values fails
  /// before the form is filled and the picture is cleared. A NumericUpDown outside its own
  /// Minimum/Maximum would also throw here. A stored printer that is no longer installed clears the
  /// selection instead of silently keeping another printer, while an empty stored printer leaves
  /// the current choice.
  /// </summary>
  public void LoadTemplate() { if (templateBox.SelectedIndex < 0) return; ProductLabelTemplate t = templates[templateBox.SelectedIndex]; try { t.Validate(); templateName.Text = t.Name; width.Value = t.Width; height.Value = t.Height; margin.Value = t.Margin; font.Value = t.FontSize; kind.SelectedItem = t.BarcodeType; businessName.Checked = t.ShowBusiness; showName.Checked = t.ShowName; showPrice.Checked = t.ShowPrice; showBarcode.Checked = t.ShowBarcode; showCode.Checked = t.ShowCode; if (printers.Items.Contains(t.Printer)) printers.SelectedItem = t.Printer; else if (!string.IsNullOrEmpty(t.Printer)) printers.SelectedIndex = -1; preview(); } catch (Exception ex) { clear(); status.Text = "Şablon açılamadı: " + ex.Message; } }
  public void TemplateChanged(object s, EventArgs e) { load(); }
  public void SettingChanged(object s, EventArgs e) { clear(); }
 }

 private sealed class EventAction {
  public Action action;
  public void Run(object s, System.EventArgs e) { action(); }
 }
 private sealed class NavigateScope {
  public string n;
  public App app;
  public void Go() { app.Navigate(n); }
 }

 private sealed class CariListScope { public TextBox search; public ComboBox type; public DataGridView g; public Action refresh; public Action detail; public App app; public void Refresh() { g.Rows.Clear(); var rows = app.caris.Where(x => x.Name.IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0 && (type.SelectedIndex == 0 || x.Type == type.Text)); foreach (var x in rows) { decimal b = app.data.PartyBalance(x.Id); g.Rows.Add(x.Id, x.Name, x.Type, x.GroupName, Math.Max(0, b).ToString("N2"), Math.Max(0, -b).ToString("N2"), b.ToString("N2")); } } public void SearchChanged(object s, EventArgs e) { refresh(); } public void TypeChanged(object s, EventArgs e) { refresh(); } public void ShowDetail() { if (g.CurrentRow != null) app.PartyStatement(app.caris.First(x => x.Id == (string)g.CurrentRow.Cells[0].Value)); } public void Edit() { if (g.CurrentRow != null) app.PartyEditor(app.caris.First(x => x.Id == (string)g.CurrentRow.Cells[0].Value)); } public void CellDoubleClick(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) detail(); } }
 private sealed class CariEditScope { public App app; public PartyCard item; }
 private sealed class DialogScope { public Form d; }
 private sealed class CariSaveScope { public App.DialogScope dialogScope; public App.CariEditScope editScope; public TextBox name; public ComboBox t; public TextBox group;
 /// <summary>
 /// New codes come from the list count, for example the 12th entry becomes "CR-0012".
 /// </summary>
 public void Save() { if (string.IsNullOrWhiteSpace(name.Text)) MessageBox.Show("Unvan gerekli."); else { if (editScope.item == null) editScope.app.caris.Add(new PartyCard { Id = "CR-" + (editScope.app.caris.Count + 1).ToString("0000"), Name = name.Text.Trim(), Type = t.Text, GroupName = group.Text.Trim() }); else { editScope.item.Name = name.Text.Trim(); editScope.item.Type = t.Text; editScope.item.GroupName = group.Text.Trim(); } dialogScope.d.Close(); editScope.app.Customers(); } } }
 /// <summary>
 /// The "ST-" number comes from the product's position in the full list, not in the filtered rows,
 /// so it stays the same while filtering. The name match ignores case, but the code match is
 /// case-sensitive.
 /// </summary>
 private sealed class ProductListScope { public TextBox filter; public DataGridView g; public Action fill; public App app; public void Fill() { g.Rows.Clear(); var rows = app.products.Where(x => x.Name.IndexOf(filter.Text, StringComparison.CurrentCultureIgnoreCase) >= 0 || x.Code.Contains(filter.Text)); foreach (var x in rows) g.Rows.Add("ST-" + (app.products.IndexOf(x) + 1).ToString("0000"), x.Code, x.Name, "Adet", x.Price.ToString("N2"), x.Stock, (x.Price * x.Stock).ToString("N2")); } public void FilterChanged(object s, EventArgs e) { fill(); } }
 private sealed class RowFilterScope { public ComboBox filter; public DataGridView g; public string[][] rows; public Action fill; public void Fill() { g.Rows.Clear(); foreach (var x in rows.Where(x => filter.SelectedIndex == 0 || x[5] == filter.Text)) g.Rows.Add(x); } public void FilterChanged(object s, EventArgs e) { fill(); } }
 private sealed class ClickAction { public Action action; public void Run(object s, EventArgs e) { action(); } }
 private sealed class BasketMatch { public Product p;
 /// <summary>
 /// Products are matched on Id. When both Ids are null, the Code is compared as well, so two
 /// products without an Id are the same row only if their codes match.
 /// </summary>
 public bool Matches(BasketRow x) { return x.Product.Id == p.Id && (p.Id != null || x.Product.Code == p.Code); } }
 private sealed class ConnectionScope { public ComboBox mode; public TextBox name, host; public App app;
 /// <summary>
 /// Only the displayed business name, role and title change here. A client setup (second mode)
 /// needs a host.
 /// </summary>
 public void Apply() { if (string.IsNullOrWhiteSpace(name.Text) || (mode.SelectedIndex == 1 && string.IsNullOrWhiteSpace(host.Text))) MessageBox.Show("İşletme adını ve istemci için ana bilgisayarı girin."); else { app.business = name.Text.Trim(); app.role = mode.Text; app.title.Text = "SysaNix   /   " + app.business; MessageBox.Show("Önizleme seçimi güncellendi. Gerçek bağlantı kurulmadı."); } } }
 private sealed class RefundScope { public App app; public string id; }
 private sealed class RefundDialogScope { public Form d; }
 private sealed class RefundSaveScope { public App.RefundDialogScope dialogScope; public App.RefundScope refundScope; public ComboBox money; public NumericUpDown amount; public TextBox note;
 /// <summary>
 /// CommitTrade receives Post as the change to apply to the next data state. The dialog closes and
 /// the list refreshes only when the commit reports success.
 /// </summary>
 public void Save() { if (refundScope.app.CommitTrade("Tedarikçiden iade tahsilatı", Post)) { dialogScope.d.Close(); refundScope.app.PurchaseReturnList(); } }
 public void Post(BusinessData next) { next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Tedarikçi iade tahsilatı", Date = DateTime.Now, ReturnOf = refundScope.id, Amount = amount.Value, FinanceAccount = refundScope.app.Key(money), Note = note.Text }); } }
 private sealed class PurchaseReturnListScope { public DataGridView g; public DataGridView history; public App app;
 public void OpenReturn() { if (g.CurrentRow != null) app.PurchaseReturnEditor((string)g.CurrentRow.Cells[0].Value); }
 public void Export() { app.ExportGrid(g, "Alis-iadeleri"); }
 public void OpenRefund() { if (history.CurrentRow != null) app.SupplierRefundEditor((string)history.CurrentRow.Cells[0].Value); }
 public void CancelSelected() { if (history.CurrentRow == null) return; string id = (string)history.CurrentRow.Cells[0].Value; if (app.CommitTrade("Alış iadesi / iptali", next => next.Cancel(id))) app.PurchaseReturnList(); } }
 private sealed class ReturnSourceScope { public App.PurchaseReturnListScope listScope; public Entry source; public bool IsParty(PartyCard x) { return x.Id == source.Party; } public bool IsItem(ItemCard x) { return x.Id == source.Item; } public bool IsWarehouse(WarehouseCard x) { return x.Id == source.To; } }
 private sealed class PurchaseReturnScope { public Entry source; public App app; public string id; public bool IsEntry(Entry x) { return x.Id == id; } public bool IsItem(ItemCard x) { return x.Id == source.Item; } public bool IsWarehouse(WarehouseCard x) { return x.Id == source.To; } }
 private sealed class ReturnDialogScope { public Form d; }
 private sealed class ReturnSaveScope { public App.ReturnDialogScope dialogScope; public App.PurchaseReturnScope returnScope; public NumericUpDown qty; public Func<TraceSelection> trace; public TextBox note;
 /// <summary>
 /// Each return gets a fresh Id and its own Group id. The trace selection is read at save time.
 /// </summary>
 public void Save() { if (returnScope.app.CommitTrade("Alış iadesi / iptali", next => next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = Guid.NewGuid().ToString("N"), Date = DateTime.Now, Type = "Alış iadesi", ReturnOf = returnScope.id, Tracking = trace(), Qty = qty.Value, Note = note.Text }))) { dialogScope.d.Close(); returnScope.app.PurchaseReturnList(); } }
 public void Post(BusinessData next) { next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = Guid.NewGuid().ToString("N"), Date = DateTime.Now, Type = "Alış iadesi", ReturnOf = returnScope.id, Tracking = trace(), Qty = qty.Value, Note = note.Text }); } }
 private sealed class DocumentScope { public DataGridView g; public App app;
 /// <summary>
 /// The slip is marked as a local document with no official value. A lot is preferred over serials
 /// when both are present.
 /// </summary>
 public void ShowDocument() { if (g.CurrentRow == null) return; var e = app.data.Entries.First(x => x.Id == (string)g.CurrentRow.Cells[0].Value); var p = app.data.Parties.FirstOrDefault(x => x.Id == e.Party); var i = app.data.Items.FirstOrDefault(x => x.Id == e.Item); string text = app.data.Business + "\r\nYEREL İŞLEM BELGESİ\r\nMALİ DEĞERİ YOKTUR\r\n\r\nKayıt: " + e.Id + "\r\nTarih: " + e.Date.ToString("dd.MM.yyyy HH:mm") + "\r\nTür: " + e.Type + "\r\nCari: " + (p == null ? "—" : p.Name) + "\r\nÜrün: " + (i == null ? "—" : i.Name) + "\r\nSeri / lot: " + (e.Tracking == null ? "—" : !string.IsNullOrEmpty(e.Tracking.Lot) ? e.Tracking.Lot : string.Join(", ", e.Tracking.Serials)) + "\r\nMiktar: " + e.Qty + "\r\nMatrah: " + e.NetAmount.ToString("N2") + "\r\nKDV: " + e.VatAmount.ToString("N2") + "\r\nGenel toplam: " + e.Amount.ToString("N2") + " TL\r\n\r\n" + e.Note + "\r\n\r\nGirilen KDV oranı hesaplanır. Resmî belge değildir."; app.DocumentWindow(text, app.PrintKind(e)); } }
 private sealed class PrintScope { public App app; public string text; public string kind; }
 private sealed class PrintDialogScope { public App.PrintScope printScope; public Form d;
 /// <summary>
 /// A recorded-printer failure is reported but does not stop printing; the Windows dialog still
 /// lets the user pick a printer. The text is attached only after the dialog is confirmed, and the
 /// job itself is sent from the preview window.
 /// </summary>
 public void Print() { using (var doc = new System.Drawing.Printing.PrintDocument()) { using (var dialog = new PrintDialog()) { try { printScope.app.ApplyRecordedPrinter(doc, printScope.kind); } catch (Exception ex) { MessageBox.Show("Kayıtlı yazıcı ayarı uygulanamadı; Windows penceresinden seçin: " + ex.Message); } dialog.Document = doc; dialog.UseEXDialog = true; if (dialog.ShowDialog(d) != DialogResult.OK) return; RecordedTextPrinting.Attach(doc, printScope.text); using (var preview = new PrintPreviewDialog { Document = doc, Width = 950, Height = 800 }) { try { preview.ShowDialog(d); } catch (Exception ex) { MessageBox.Show("Yazdırma önizlemesi açılamadı: " + ex.Message); } } } } } }
 private sealed class RestoreReviewScope { public App app; public RestoreReview review; public void Apply() { app.data = WireJson.Clone(review.Candidate); } }
 private sealed class ServiceMatch { public string id; public bool Matches(ServiceCard x) { return x.Id == id; } }
 private sealed class ProductionJobMatch { public string id; public bool Matches(ProductionJob x) { return x.Id == id; } }
 private sealed class PartyMatch { public string id; public bool Matches(PartyCard x) { return x.Id == id; } }
 private sealed class BackupDialogScope { public Form dialog; }
 private sealed class BackupVerifyScope { public App.BackupDialogScope dialogScope; public System.Windows.Forms.TextBox password;
 /// <summary>
 /// Only reads and decrypts the backup to show a summary; the loaded data is never applied to the
 /// running business.
 /// </summary>
 public void VerifyBackup() { using (OpenFileDialog open = new OpenFileDialog { Filter = "Tam işletme taşıma yedeği|*.ytmove" }) if (open.ShowDialog(dialogScope.dialog) == DialogResult.OK) { try { BusinessMigration b = MigrationCrypto.Read(ArchiveCrypto.ReadFile(open.FileName), password.Text); MessageBox.Show("İşletme: " + b.Tenant.Data.Business + "\nİşletme kodu: " + b.Tenant.Id + "\nKullanıcılar: " + string.Join(", ", b.Users.Select(x => x.Name)) + "\nÜrün: " + b.Tenant.Data.Items.Count + " / cari: " + b.Tenant.Data.Parties.Count + " / hareket: " + b.Tenant.Data.Entries.Count + "\nİçerik özeti: " + b.BusinessHash, "Yedek doğrulandı"); } catch (Exception ex) { MessageBox.Show(ex.Message, "Yedek açılamadı"); } } } }
 private sealed partial class MigrationScope { public App app; public TextBox current, mfa, password, repeat; public CheckBox synced; public Label status; public Button save, load; } }
