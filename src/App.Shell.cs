/*
 * Builds the main window of a Windows Forms business app and the helpers that every page uses:
 * buttons, labels, scrolling flow panels, inputs and read-only grids. Each page comes from Page,
 * which reuses a tab from OpenTab, clears it and adds a title. The cashier basket is kept in the
 * basket list and mirrored into the sale grid by RefreshBasket, with totals computed through
 * TaxMath. Purchase returns, supplier refund collections and cancellations are posted to data
 * through CommitTrade, then the page is rebuilt with ShowCurrentPage. Main allows one instance per
 * session, sets the Turkish culture and routes unhandled UI-thread exceptions to Block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
partial class App : Form
{
    Dictionary<Keys, Action> cashierShortcuts = new Dictionary<Keys, Action>();
    /// <summary>
    /// The data file path sits in a per-user folder under LocalApplicationData, so each Windows
    /// user gets a separate file.
    /// </summary>
    string dataFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaNix", "Deneme013", "isletme.json");
    bool navOpen = true;
    Dictionary<string, PrintProfile> printProfiles = new Dictionary<string, PrintProfile>();
    /// <summary>
    /// teal marks primary buttons, ink is the text colour of buttons and labels, and bg is the form
    /// background.
    /// </summary>
    Color teal = Color.FromArgb(64, 92, 172), ink = Color.FromArgb(30, 40, 61), bg = Color.FromArgb(248, 248, 247);
    Panel content = new Panel(); Label title = new Label();
    /// <summary>
    /// Three sample products seed the catalogue, and AddQuantity and Adjust check quantities
    /// against their Stock values.
    /// </summary>
    List<Product> products = new List<Product> { new Product("8690000000011","USB-C şarj kablosu",150,42), new Product("8690000000028","Kablosuz mouse",325,18), new Product("8690000000035","A4 fotokopi kağıdı",210,30) };
    List<BasketRow> basket = new List<BasketRow>();
    /// <summary>
    /// Each sale row supplies the cells of the Report grid, and its third element must parse as a
    /// decimal under the current culture, or Report throws when it sums the rows.
    /// </summary>
    List<string[]> sales = new List<string[]>();
    string role = "Ana bilgisayar", business = "Valvitor İletişim";
    readonly string profileFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaNix", "Client012", "connection.json");
    Func<string, bool> workspaceCloseConfirmation = null;
    List<PartyCard> caris = new List<PartyCard> {
     new PartyCard { Id = "CR-0001", Name = "Örnek Market", Type = "Müşteri", GroupName = "Perakende" }, new PartyCard { Id = "CR-0002", Name = "Örnek Teknoloji", Type = "Tedarikçi", GroupName = "Teknoloji" }, new PartyCard { Id = "CR-0003", Name = "Örnek Üretim", Type = "Müşteri", GroupName = "Sanayi" }, new PartyCard { Id = "CR-0004", Name = "Örnek Servis", Type = "Müşteri", GroupName = "Hizmet" } };
    /// <summary>
    /// InitData runs before any screen is chosen, so the shell and login see loaded data. The
    /// --demo argument opens the shell at once; otherwise a resumed ticket is tried first and
    /// SecureLogin is the fallback.
    /// </summary>
    public App()
    {
      this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); Text = "SysaNix — Oturum yönetimi 0.42.0"; Size = new System.Drawing.Size(1450, 940); MinimumSize = new System.Drawing.Size(1000, 700); StartPosition = FormStartPosition.CenterScreen; BackColor = bg; Font = new System.Drawing.Font("Segoe UI", 10);
      InitData();
     if (Environment.GetCommandLineArgs().Contains("--demo")) Shell(); else if (!TryResumeTicket()) SecureLogin();
    }
    /// <summary>
    /// Every button runs its action on Click, and primary buttons get the teal fill with white
    /// text.
    /// </summary>
    Button Btn(string text, Action action, bool primary = false) { var b = new MotionButton { Primary=primary, Text = text, AutoSize = true, Height = 42, MinimumSize = new System.Drawing.Size(115, 40), FlatStyle = FlatStyle.Flat, BackColor = primary ? teal : Color.White, ForeColor = primary ? Color.White : ink, Margin = new Padding(5) }; b.FlatAppearance.BorderColor = Color.FromArgb(210, 222, 216); b.Click += (s, e) => action(); return b; }
    Label L(string text, int size = 11) { return new Label { Text = text, AutoSize = true, ForeColor = ink, Font = new System.Drawing.Font("Segoe UI", size), Margin = new Padding(6, 10, 6, 8) }; }
    /// <summary>
    /// The panel is added to parent at once, fills it, stacks children top to bottom without
    /// wrapping, and scrolls when they overflow.
    /// </summary>
    FlowLayoutPanel Flow(Control parent, bool vertical = true) { var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight, WrapContents = false, AutoScroll = true, Padding = new Padding(25) }; parent.Controls.Add(p); return p; }
    TextBox Input(string text = "") { return new TextBox { Text = text, Width = 330, Margin = new Padding(6), Font = new System.Drawing.Font("Segoe UI", 12) }; }
    void Shell() { ProShell(); }
    /// <summary>
    /// Old child controls are disposed before Clear, because Clear only detaches them. ToArray
    /// takes a snapshot first, since disposing a child removes it from the collection being
    /// enumerated. A null session caption becomes an empty label.
    /// </summary>
    FlowLayoutPanel Page(string name) { var page = OpenTab(name); foreach (var c in page.Controls.Cast<Control>().ToArray()) c.Dispose(); page.Controls.Clear(); var f = Flow(page); f.Controls.Add(L(name, 24)); f.Controls.Add(L(SessionCaption() ?? "", 10)); return f; }
    /// <summary>
    /// Each column name doubles as its header. The grid is read-only with single full-row
    /// selection, so a page's selection checks only ever see zero or one row.
    /// </summary>
    DataGridView Table(string[] columns, int height = 250) { var g = new DataGridView { Width = 980, Height = height, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false }; foreach (var c in columns) g.Columns.Add(c, c); StyleGrid(g); InstallGridPreferences(g, columns); return g; }
    void Navigate(string n) { LiveNavigate(n); }
    void Home() { ProHome(); }
    void Stock() { ProStock(); }
    void Sale() { LiveSale(); }
    void Add(Product p) { AddQuantity(p, 1); }
    /// <summary>
    /// Rejects zero, negative or over-precise quantities: 1.234 rounds to 1.23, which differs, so
    /// it throws. A quantity above the stock limit only shows a message.
    /// </summary>
    void AddQuantity(Product p, decimal quantity)
    {
      if (quantity <= 0 || quantity != Math.Round(quantity, 2)) throw new ArgumentException("Pozitif, en çok iki ondalıklı miktar gerekli.");
      // With a non-null Id, rows match by Id alone. With a null Id, a row matches only if its own
      // Id is also null and the codes are equal.
      var r = basket.FirstOrDefault(x => x.Product.Id == p.Id && (p.Id != null || x.Product.Code == p.Code));
      // The check covers what is already in the basket plus the new amount. For example, with
      // stock 18, 17 in the basket and 2 more requested, 19 > 18, so nothing changes.
      if ((r==null?0:r.Qty) + quantity > p.Stock) { MessageBox.Show("Yeterli stok yok."); return; }
      if (r == null) basket.Add(new BasketRow { Product = p, Qty = quantity }); else r.Qty += quantity;
      RefreshBasket();
    }
    /// <summary>
    /// Uses the grid's current row index as the basket index, which relies on RefreshBasket adding
    /// rows in basket order.
    /// </summary>
    void Adjust(int step)
    {
      if (grid.CurrentRow == null) return;
      var r = basket[grid.CurrentRow.Index];
      // A step that would bring the quantity to zero or below is ignored, so this method never
      // removes a row.
      if (r.Qty + step <= 0) return;
      if (r.Qty + step > r.Product.Stock) { MessageBox.Show("Stok sınırı aşılamaz."); return; }
      // RefreshBasket clears the grid, so the edited row is found again in basket and made current
      // to keep the cursor on it.
      r.Qty += step; RefreshBasket(); grid.CurrentCell = grid.Rows[basket.IndexOf(r)].Cells[0];
    }
    /// <summary>
    /// The same discount.Value is passed to TaxMath for every row, and the gross results are summed
    /// into the amount to pay.
    /// </summary>
    decimal Due() { return basket.Sum(x => TaxMath.Calculate(x.Product.Price * x.Qty, discount.Value, x.Product.VatRate, x.Product.TaxIncluded).Gross); }
    void RefreshBasket()
    {
      // Returns when the sale grid has not been built or its page was closed, so callers can edit
      // the basket without the sale page open.
      if (grid == null || grid.IsDisposed) return;
      // The first cell shows the product name with its VAT rate and whether the price includes the
      // tax (dahil) or not (hariç). The last cell is the row's gross from TaxMath, the same figure
      // Due adds up.
      grid.Rows.Clear(); foreach (var r in basket)
        grid.Rows.Add(r.Product.Name+"\nKDV %"+r.Product.VatRate.ToString("0.##")+" · "+(r.Product.TaxIncluded?"dahil":"hariç"), r.Qty, r.Product.Price.ToString("N2"), TaxMath.Calculate(r.Qty*r.Product.Price, discount.Value, r.Product.VatRate, r.Product.TaxIncluded).Gross.ToString("N2"));
      sum.Text = "Ödenecek toplam   " + Due().ToString("N2") + " ₺";
      RefreshSaleTaxBreakdown();
    }
    void Pay() { LivePay(); }
    void Report(string name)
    {
      var f = Page(name); f.Controls.Add(L("", 15));
      var g = Table(new[]{"Saat","Açıklama","Tutar (₺)"}); foreach (var s in sales) g.Rows.Add((object[])s);
      f.Controls.Add(g);
      // The total comes from parsing the third cell of each sale row, with the tr-TR culture set
      // in Main.
      f.Controls.Add(L("Toplam: " + sales.Sum(s => decimal.Parse(s[2])).ToString("N2") + " ₺", 19));
      f.Controls.Add(L("", 11));
    }
    void Setup()
    {
      var f = Page("İşletme kurulumu"); f.Controls.Add(L("Uygulama rolü ve bağlantı",17));
      f.Controls.Add(L("Aynı ağdaki kurulumda biri Ana bilgisayar, diğerleri İstemci olarak açılmalıdır.",11));
      var mode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=350}; mode.Items.AddRange(new object[]{"Ana bilgisayar","İstemci"}); mode.SelectedItem=role; f.Controls.Add(mode);
      f.Controls.Add(L("",11)); var name=Input(business); f.Controls.Add(name);
      f.Controls.Add(L("Sunucu adı veya IP (istemci için)",11)); var host=Input(""); f.Controls.Add(host);
      f.Controls.Add(L("",11));
      // The button copies the combo box's selected role into role, confirms, then opens the
      // technician panel page.
      f.Controls.Add(Btn("Seçimi önizlemeye uygula",()=>{ role=mode.SelectedItem.ToString(); MessageBox.Show("Rol ve bağlantı ayarları kaydedildi."); Navigate("Teknisyen paneli"); },true));
    }
    void Devices() { PrinterWorkspace(); }
    void Plan(string name)
    {
      var f = Page(name);
      // Only two page names get their own text; any other name gets the production description.
      string msg = name == "Cari hesaplar" ? "Müşteri ve tedarikçi hesapları, borç/alacak hareketleri, tahsilat ve ödeme." :
        name == "Teknik servis" ? "Cihaz kabulü, IMEI/seri no, arıza kaydı, iş emri, parça ve teslim takibi." :
        "Ürün reçetesi, iş emri, hammadde tüketimi, üretim girişi ve maliyet takibi.";
      f.Controls.Add(L(msg,16)); f.Controls.Add(L("İlk yapım sahasının veri modeli, raporlama ve iş akışı tamamen bu düzen üzerine kurulacaktır.",11));
      f.Controls.Add(Btn("Çalışma masasına dön",Home));
    }
    void About()
    {
      var f = Page("Hakkımızda"); f.Controls.Add(L("Valvitor İletişim",23)); f.Controls.Add(L("Teknolojide Güncel Çözümler",14)); f.Controls.Add(L("Merzifon/Amasya merkezli ürün, stok, cari ve kasa yönetimi.",12)); f.Controls.Add(L("Dosyayı İndir",11));
      // Process.Start opens the site address with the system's default handler.
      f.Controls.Add(Btn("İnternet sitemiz",()=>System.Diagnostics.Process.Start("https://www.company.example/")));
      f.Controls.Add(L("",11));
    }
    void SupplierRefundEditor(string id)
    {
      // A non-positive remaining refund stops before any dialog opens.
      var remaining = data.RemainingSupplierRefund(id);
      if (remaining <= 0) { MessageBox.Show("Bu iade için tahsil edilebilir tedarikçi alacağı yok."); return; }
      using (var d = Editor("Tedarikçiden iade tahsilatı"))
      {
        var f = Flow(d); f.Controls.Add(L("Tahsil edilebilir: " + remaining.ToString("N2") + " ₺", 20)); f.Controls.Add(L("", 10));
        var money = Select(f, "Tahsilat hesabı", FinanceOptions("Kasa").Concat(FinanceOptions("Banka")).ToArray()); var amount = Number(f, "Alınan tutar", remaining, 0.01M, remaining); var note = Field(f, "Açıklama", "");
        // A null entry id means CommitTrade did not record, so the dialog stays open. Otherwise it
        // closes and the current page is rebuilt so the tables show the new entry.
        f.Controls.Add(Btn("Tahsilatı kaydet", () => { var entryId = CorrectSupplierRefund(id, money.Text, amount.Value, note.Text); if (entryId == null) return; MessageBox.Show("Tedarikçiden iade tahsilatı kaydedildi: "+entryId); d.Close(); ShowCurrentPage(); }, true));
        d.ShowDialog(this);
      }
    }
    void PurchaseReturnList()
    {
      var f = Page("Alış iadeleri"); f.Controls.Add(L("Satın alma iadesi",12));
      var purchases = Table(new[]{"Kimlik","Tarih","Tedarikçi","Ürün","Giriş deposu","Alınan","İade edilebilir","Alış tutarı (₺)"}, 220);
      // Lists only non-cancelled purchases that include tax and have a receiving warehouse. First
      // throws if a row's party, matched by Id or by Name, or its item is missing.
      foreach (var row in data.Entries.Where(x => !x.Cancelled && x.Type == "Alış" && x.TaxIncluded && x.To != null)) purchases.Rows.Add(row.Id, row.Date.ToString("dd.MM.yyyy"), data.Parties.First(p => p.Id == row.Party || p.Name == row.Party).Name, data.Items.First(i => i.Id == row.Item).Name, row.To, row.Qty, data.RemainingPurchaseReturn(row.Id), row.Amount.ToString("N2"));
      f.Controls.Add(purchases);
      f.Controls.Add(Btn("İade oluştur", () => { if (purchases.SelectedRows.Count != 1) { MessageBox.Show("Önce tam bir alış satırı seçin."); return; } PurchaseReturnEditor(Convert.ToString(purchases.SelectedRows[0].Cells[0].Value)); }, true));
      f.Controls.Add(Btn("CSV aktar", () => ExportGrid(purchases, "SysaNix Alış iadesi")));
      var returns = Table(new[]{"İade kimliği","Tarih","Asıl alış satırı","Miktar","Tutar (₺)","Durum"}, 200);
      // The third column shows the Production field, which CorrectPurchaseReturn fills with the
      // source purchase id. Cancelled returns stay listed, newest first, with an İptal status.
      foreach (var row in data.Entries.Where(x => x.Type == "Alış iadesi").OrderByDescending(x => x.Date)) returns.Rows.Add(row.Id, row.Date.ToString("dd.MM.yyyy"), row.Production, row.Qty, row.Amount.ToString("N2"), row.Cancelled ? "İptal" : "Kayıtlı");
      f.Controls.Add(returns);
      f.Controls.Add(Btn("Tedarikçiden para tahsil et", () => { if (returns.SelectedRows.Count != 1) { MessageBox.Show("Önce tam bir iade seçin."); return; } SupplierRefundEditor(Convert.ToString(returns.SelectedRows[0].Cells[0].Value)); }));
      // Cancelling passes quantity 0, the only value EditPurchaseReturn accepts. A null result
      // means nothing was committed and the page is left as is.
      f.Controls.Add(Btn("İadeyi iptal et", () => { if (returns.SelectedRows.Count != 1) { MessageBox.Show("Önce tam bir iade seçin."); return; } var result = EditPurchaseReturn(Convert.ToString(returns.SelectedRows[0].Cells[0].Value), 0, "İade iptali"); if (result == null) return; MessageBox.Show(result); ShowCurrentPage(); }));
      f.Controls.Add(L("", 10));
    }
    void PurchaseReturnEditor(string id)
    {
      // First throws if the id is unknown; the remaining returnable quantity decides whether the
      // dialog opens.
      var source = data.Entries.First(x => x.Id == id); var remaining = data.RemainingPurchaseReturn(id);
      if (remaining <= 0) { MessageBox.Show("Bu alışın tamamı iade edilmiş."); return; }
      using (var dialog = Editor("Alış iadesi"))
      {
        var f = Flow(dialog);
        f.Controls.Add(L(data.Items.First(x=>x.Id==source.Item).Name,18));
        // Shows the current stock of the item in the purchase's receiving warehouse, the one the
        // return draws from.
        f.Controls.Add(L("Depo: "+source.To+" / Mevcut: "+data.Stock(source.Item,source.To).ToString("N2"),11));
        var qty=Number(f,"İade miktarı",remaining,0.01M,remaining); var trace=TraceFields(f,source.Item,source.Tracking); var note=Field(f,"İade açıklaması","");
        // trace() is read when the button is pressed, so the tracking choices made in the dialog
        // are the ones saved.
        f.Controls.Add(Btn("İadeyi kaydet",()=>{ var result=CorrectPurchaseReturn(id,qty.Value,trace(),note.Text); if (result==null) return; MessageBox.Show("Alış iadesi kaydedildi: "+result); dialog.Close(); ShowCurrentPage(); },true));
        dialog.ShowDialog(this);
      }
    }
    // Alış iadesi ve tedarikçi iade tahsilatı ticari özetle kaydedilir; kaydedilmezse (vazgeçme / hata) null döner.
    string CorrectPurchaseReturn(string purchase, decimal qty, TraceSelection trace, string note)
    {
      // The id is made before the commit so it can be returned to the caller. Each return also
      // gets its own new Group id.
      string id = Guid.NewGuid().ToString("N");
      // The posted entry carries no Amount, only the quantity and a link to the purchase through
      // Production.
      return CommitTrade("Alış iadesi", next => next.Post(new Entry { Id = id, Group = Guid.NewGuid().ToString("N"), Date = DateTime.Now, Type = "Alış iadesi", Production = purchase, Tracking = WireJson.Clone(trace), Qty = qty, Note = note })) ? id : null;
    }
    string CorrectSupplierRefund(string returnId, string account, decimal amount, string note)
    {
      string id = Guid.NewGuid().ToString("N");
      // Only the text before the first '|' in the account choice is stored, trimmed, so "A | B"
      // becomes "A". A null account becomes an empty string.
      return CommitTrade("Tedarikçiden iade tahsilatı", next => next.Post(new Entry { Id = id, Type = "Tedarikçi iade tahsilatı", Date = DateTime.Now, Production = returnId, Amount = amount, FinanceAccount = (account ?? "").Split('|')[0].Trim(), Note = note })) ? id : null;
    }
    /// <summary>Alış iadesini bağlı tahsilatlarıyla birlikte iptal eder; sayfa yalnız tam iptal (qty 0) ister.</summary>
    string EditPurchaseReturn(string returnId, decimal qty, string note)
    {
      // A nonzero quantity throws instead of returning null, so the page's cancel button must keep
      // passing 0.
      if (qty != 0) throw new ArgumentException("İade miktarını değiştirmek için iadeyi iptal edip yeniden oluşturun.");
      // The note becomes the label passed to CommitTrade, and data.Cancel(returnId) runs inside
      // that commit.
      return CommitTrade(note, next => next.Cancel(returnId)) ? "Alış iadesi iptal edildi." : null;
    }
    void RecordedDocuments()
    {
      var f = Page("Kayıtlı işlem belgeleri"); f.Controls.Add(L("Geçerli kayıtların ürün, cari ve satır detayları tepkisiz şekilde görüntülenir.",12));
      // Cancelled entries are left out, so only valid records can be opened.
      var g = Table(new[]{"Kayıt","Tarih","Tür","Tutar"}, 330); foreach (var x in data.Entries.Where(e => !e.Cancelled)) g.Rows.Add(x.Id, x.Date.ToString("dd.MM.yyyy"), x.Type, x.Amount.ToString("N2"));
      f.Controls.Add(g);
      // DocumentScope holds the grid and this form, so its ShowDocument handler can read the
      // selected row.
      var scope = new DocumentScope { g = g, app = this };
      f.Controls.Add(Btn("Seçili kaydı görüntüle", scope.ShowDocument, true));
    }
    void DocumentWindow(string text, string kind = null)
    {
      using (var d = Editor("Kayıt belgesi / yazdırma"))
      {
        var f = Flow(d); var box = new TextBox{ Text=text,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Width=580,Height=450,Font=new System.Drawing.Font("Consolas",11) };
        // The print button gets the text, the document kind and the dialog d.
        f.Controls.Add(box); f.Controls.Add(Btn("Windows yazdırma ayarları",() => PrintProDocument(text, kind, d))); f.Controls.Add(L("",10));
        d.ShowDialog(this);
      }
    }
    void RestoreBackup()
    {
      using (var dialog = new OpenFileDialog{ Filter="SysaNix yedeği|*.json;*.bak", CheckFileExists=true })
      {
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        BusinessData restored;
        // Files over 10,000,000 bytes are refused before loading. Any load or size failure returns
        // with the current data untouched.
        try { if (new System.IO.FileInfo(dialog.FileName).Length > 10000000L) throw new System.IO.InvalidDataException("Yedek dosyası çok büyük."); restored = BusinessData.Load(dialog.FileName); }
        catch (Exception ex) { MessageBox.Show("Yedek doğrulanamadı. Mevcut veriler değiştirilmedi.\n" + ex.Message); return; }
        RestoreReview review; try { review = ConfirmRestore(restored, System.IO.Path.GetFileName(dialog.FileName), null); }
        catch (Exception ex) { ShowOperationProblem(ex.Message, "Yedek kontrolü", false); return; }
        // A null review means the restore was declined.
        if (review == null) return;
        // Data is swapped only inside Commit; if Commit fails, the basket, discount and tabs are
        // left unchanged.
        if (Commit(() => { data = restored; }))
        {
          // The basket and the kept discount are cleared and the business name is taken from the
          // restored data, so nothing from the old data stays on screen.
          basket.Clear(); retainedDiscount = 0; business = data.Business;
          // Removing index 0 over and over closes and disposes every tab; Home then builds a fresh
          // start page.
          while (tabs.TabPages.Count > 0) { var page = tabs.TabPages[0]; tabs.TabPages.RemoveAt(0); page.Dispose(); }
          Home(); MessageBox.Show("Yedek doğrulandı ve geri yüklendi.");
        }
      }
    }
    void LegacyService()
    {
      var f = Page("Teknik servis"); f.Controls.Add(L("Teknik servis", 13));
      var filter = new ComboBox { Width=300, DropDownStyle = ComboBoxStyle.DropDownList };
      filter.Items.AddRange(new object[] { "Tüm durumlar", "İncelemede", "Parça bekliyor", "Teslime hazır" });
      filter.SelectedIndex = 0;
      f.Controls.Add(filter);
      var g = Table(new[] { "Servis no", "Cari", "Cihaz", "İşlem", "Teknisyen", "Durum" }, 280);
      // The service rows are fixed in code; index 5 of each row holds the status that the filter
      // compares.
      string[][] rows={
       new[]{"SRV-001","Örnek Market","Dizüstü bilgisayar","Bakım","Demo teknisyen","İncelemede"},
       new[]{"SRV-002","Örnek Servis","Telefon","Ekran kontrolü","Demo teknisyen","Parça bekliyor"},
       new[]{"SRV-003","Örnek Üretim","Masaüstü PC","SSD değişimi","Demo teknisyen","Teslime hazır"}
      };
      // SelectedIndex below 1 covers both the "all statuses" entry (0) and no selection (-1), and
      // shows every row.
      Action fill = () => { g.Rows.Clear(); foreach (var r in rows) if (filter.SelectedIndex<1||filter.SelectedItem.ToString()==r[5]) g.Rows.Add((object[])r); };
      filter.SelectedIndexChanged += (a,b) => fill(); fill(); f.Controls.Add(g); f.Controls.Add(L("İş emri durum akışı teslim alındı→inceleniyor→onay→parça→test→teslime hazır olarak kurgulanmıştır; tüm yazma işlemleri Ana bilgisayar üzerinden korunur.",11));
    }
    /// <summary>
    /// The named mutex under Local\ allows one copy per user session, and a second start exits
    /// after a message. The tr-TR culture drives the N2 formats and decimal.Parse used on the
    /// pages. ThreadException is attached only after the App constructor returns, so exceptions
    /// thrown while the form is being built are not sent to Block.
    /// </summary>
    [STAThread] static void Main() { bool created; using (new System.Threading.Mutex(true, @"Local\SysaNixClient012", out created)) { if(!created){ MessageBox.Show("Yerel çalışma sürümü zaten açık. Veri çakışmasını önlemek için ikinci pencere açılmadı."); return; } System.Threading.Thread.CurrentThread.CurrentCulture=new System.Globalization.CultureInfo("tr-TR"); System.Threading.Thread.CurrentThread.CurrentUICulture=new System.Globalization.CultureInfo("tr-TR"); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); var app = new App(); Application.ThreadException += (s, e) => app.Block(e.Exception); Application.Run(app); } }
}
