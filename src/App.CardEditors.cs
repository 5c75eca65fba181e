/*
 * Builds the main form's modal editors and small dialogs: an income or expense entry, per-screen
 * help, a daily capacity calendar, saving and opening capacity scenario files, and tabbed cards
 * for parties and stock items. The card editors share one layout path: CardWindow makes the form,
 * CardTabs adds the header, tab control and bottom action strip, CardTab adds a two-column page,
 * and Cell places each labelled input in the next free slot. Each save edits a new record or a
 * clone of the existing one, then writes it into the shared data lists through Commit. Cashier
 * function keys are stored in a map that ProcessCmdKey runs only while the cashier tab is active,
 * and the cash shift page is built last.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Collections.Generic;

internal partial class App : Form
{
    /// <summary>
    /// Validation runs inside the button handler, and any exception goes to Block while the dialog
    /// stays open. A kind of "Gelir" books the chosen account as Debit; every other kind books it
    /// as Credit.
    /// </summary>
    void IncomeEditor(string kind) { using(var d=Editor(kind+" kaydı")) { var p=Flow(d,true);
        p.Controls.Add(L(kind+" ekle",22));
        // MaxDate set to today keeps entries from being dated in the future.
        var dt=new TurkishDateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",MaxDate=DateTime.Today,Value=DateTime.Today,Width=300};p.Controls.Add(dt);
        var acc=Select(p,"Ödemenin yapıldığı hesap",FinanceOptions("Nakit/banka"));
        var amt=Number(p,"Tutar (₺)",0,0,1000000000);var n=Field(p,"Açıklama *","");
        // The description must contain at least one letter or digit, so text such as "   " or
        // "---" is rejected. The amount check rejects zero.
        p.Controls.Add(Btn("Kaydet",()=>{ try{ if(!n.Text.Trim().Any(char.IsLetterOrDigit)) throw new Exception(kind+" açıklaması zorunludur."); if(amt.Value<=0) throw new Exception("Tutar sıfırdan büyük olmalı.");
        // The Id is a new GUID in "N" format: 32 hex digits with no hyphens. If Commit returns
        // false, the handler returns before closing, so the user can correct the entry and retry.
        var x=new Entry{Id=Guid.NewGuid().ToString("N"),Type=kind,Amount=amt.Value,Note=n.Text.Trim(),Date=dt.Value.Date}; if(kind=="Gelir")x.Debit=Key(acc);else x.Credit=Key(acc); if(!Commit(()=>data.Post(x)))return; d.Close(); IncomeExpense(); }catch(Exception ex) {Block(ex);} },true)); d.ShowDialog(this); } }
    void ScreenHelp(string name)
    {
        // The exact screen names are tested before the "belge" check. Contains is ordinal and
        // case-sensitive, so any other name containing "belge" gets the document help, and the
        // rest fall through to the general text.
        var text = name=="Stok ve ürünler"
            ? "1. Yeni ürün'e basın.\n2. Genel bilgilerde ad ve barkod girin.\n3. Fiyat bilgilerinde durum fiyatları ve KDV'yi belirleyin.\n4. Depo/stok sekmesinde açılış miktarını girip kaydedin."
            : name=="Cari hesaplar"
            ? "1. Yeni cari ile müşterinizi ekleyin.\n2. Müşteriyi seçip Hesap ekstresi ile hareketleri görün.\n3. Borç satıştan, tahsilat Kasa hareketlerinden oluşur."
            : name.Contains("belge")
            ? "1. Yeni işlem ile belgeyi açın.\n2. Cari ve depoyu seçin.\n3. Ürün satırları ekleyin; fiyat, indirim ve KDV'yi kontrol edin.\n4. Belgeyi kaydedin. Açık hesabı tahsilat/ödeme ile kapatın."
            : "Başlangıç ekranından yapmak istediğiniz işlemi seçin.\nÜrün ve müşteri kartlarını oluşturduktan sonra satış ve ödeme işlemlerine geçin.\nYenile düğmesi açık ekranın güncel verilerini getirir.";
        MessageBox.Show(text, "Nasıl kullanılır? / "+name);
    }
    /// <summary>
    /// Edits are made on a cloned list. The caller's target list changes only when the apply button
    /// is pressed; closing the window any other way discards them.
    /// </summary>
    void EditCapacityCalendar(List<CapacityOverride> target, DateTime start, DateTime end)
    {
        using (var dialog = new Form { Text = "İş merkezi günlük takvimi", Width = 800, Height = 620, StartPosition = FormStartPosition.CenterParent })
        {
            var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            dialog.Controls.Add(p);
            p.Controls.Add(new Label { Text = "Günlük kullanılabilir süre: tatil / bakım için 0 dakika. Bu ayar yalnız mevcut deneme planında kullanılır.", Width = 740, Height = 45 });
            var center = new ComboBox { Width = 400, DropDownStyle = ComboBoxStyle.DropDownList };
            // Work centres come from jobs that are not cancelled and have an empty Group. A blank
            // centre is shown as "Atanmamış". Duplicates are merged case-insensitively under
            // Turkish culture, so "Kesim" and "KESİM" become one entry.
            var centerNames = data.ProductionJobs.Where(j => !j.Cancelled && string.IsNullOrEmpty(j.Group)).Select(j => string.IsNullOrWhiteSpace(j.Center) ? "Atanmamış" : j.Center.Trim()).Distinct(StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true)).OrderBy(x => x).ToArray();
            center.Items.AddRange(centerNames);
            // With no centres, nothing is selected, and the add button then throws "İş merkezi
            // seçin."
            if (centerNames.Length > 0) center.SelectedIndex = 0;
            p.Controls.Add(center);
            var date = new TurkishDateTimePicker { Width = 220, Value = start };
            p.Controls.Add(date);
            // The range 0–1440 covers one full day in minutes. Zero marks a closed day.
            var minutes = new NumericUpDown { Width = 220, Minimum = 0, Maximum = 1440, DecimalPlaces = 2, Value = 0 };
            p.Controls.Add(minutes);
            var rows = WireJson.Clone(target);
            var gridControl = Table(new[] { "İş merkezi", "Tarih", "Kullanılabilir dakika" }, 260);
            gridControl.Width = 740;
            p.Controls.Add(gridControl);
            // Rows are sorted by the Day string using ordinal order, then by centre. Each grid
            // row's Tag holds the override object from rows, which is what the remove button
            // relies on.
            Action refresh = () => { gridControl.Rows.Clear(); foreach (var x in rows.OrderBy(v => v.Day, StringComparer.Ordinal).ThenBy(v => v.Center)) gridControl.Rows[gridControl.Rows.Add(x.Center, CapacityCalendar.Display(x.Day), x.Minutes.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")))].Tag = x; };
            refresh();
            var status = new Label { Width = 740, Height = 45 };
            p.Controls.Add(status);
            var add = new Button { Text = "Günü ekle / güncelle", Width = 220, Height = 35 };
            p.Controls.Add(add);
            // Any existing entry with the same centre (ordinal, case-insensitive) and the same
            // CapacityCalendar.Day is removed before the new one is added. This keeps at most one
            // entry per centre and day, so a second add acts as an update.
            add.Click += (_, e) => { try { if (center.SelectedItem == null) throw new InvalidDataException("İş merkezi seçin."); rows.RemoveAll(v => string.Equals(v.Center, center.SelectedItem.ToString(), StringComparison.OrdinalIgnoreCase) && v.Day == CapacityCalendar.Day(date.Value)); rows.Add(new CapacityOverride { Center = center.SelectedItem.ToString(), Day = CapacityCalendar.Day(date.Value), Minutes = minutes.Value }); refresh(); status.Text = "Gün isteğe bağlı senaryoya eklendi. Kaydetmeden önce doğrulanır."; } catch (Exception x) { Block(x); } };
            var remove = new Button { Text = "Seçilen günü kaldır", Width = 220, Height = 35 };
            p.Controls.Add(remove);
            // Removal is by object reference. It works because refresh sets each Tag from the same
            // rows list. If nothing is selected, the click does nothing.
            remove.Click += (_, e) => { if (gridControl.SelectedRows.Count == 0 || gridControl.SelectedRows[0].Tag == null) return; rows.Remove((CapacityOverride)gridControl.SelectedRows[0].Tag); refresh(); };
            var ok = new Button { Text = "Bu senaryoya uygula", Width = 220, Height = 35 };
            p.Controls.Add(ok);
            // The target is cleared and refilled in place, so any holder of that list reference
            // sees the new entries.
            ok.Click += (_, e) => { target.Clear(); target.AddRange(rows); dialog.DialogResult = DialogResult.OK; dialog.Close(); };
            dialog.ShowDialog(this);
        }
    }
    string CapacityScenarioScope()
    {
        // With a remote connection, the scope is built from the server profile's fingerprint and
        // tenant. Otherwise it uses the full path of the local data file. Save and Read both
        // receive this string for the current data source.
        return remote != null ? "server|" + remote.Profile.Fingerprint + "|" + remote.Profile.Tenant : "local|" + Path.GetFullPath(dataFile);
    }
    void SaveCapacityScenario(CapacityRequest request)
    {
        try
        {
            // Authorization is checked before any dialog opens, so a refused role never sees the
            // file picker. Remote data is reloaded first so the saved scenario reflects current
            // server data.
            CapacityScenarioFile.Authorize(CurrentTradeRole);
            if (remote != null) LoadRemote();
            using (var dialog = new SaveFileDialog { Filter = "Kapasite senaryosu|*.kapasite.json", FileName = "Kapasite-" + DateTime.Today.ToString("yyyyMMdd") + ".kapasite.json", OverwritePrompt = true })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Errors from Authorize, LoadRemote or Save are caught below and reported
                    // through ShowOperationProblem with their message.
                    CapacityScenarioFile.Save(dialog.FileName, data, request, CapacityScenarioScope(), CurrentTradeRole);
                    MessageBox.Show("Tahminler ve günlük takvim istisnaları kaydedildi. Bu dosya işletme yedeği veya kesinleşmiş iş emri değildir.", "Kapasite senaryosu");
                }
        }
        catch (Exception x) { ShowOperationProblem(x.Message, "Kapasite senaryosu kaydetme", false); }
    }
    void OpenCapacityScenario()
    {
        try
        {
            // Unlike saving, the remote reload here runs only after the user has picked a file.
            // Cancelling the picker therefore makes no network call.
            CapacityScenarioFile.Authorize(CurrentTradeRole);
            using (var dialog = new OpenFileDialog { Filter = "Kapasite senaryosu|*.kapasite.json|JSON|*.json", CheckFileExists = true })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    if (remote != null) LoadRemote();
                    // Read is given the freshly loaded data and the current scope. The request it
                    // returns is displayed by ShowCapacityPlan.
                    var request = CapacityScenarioFile.Read(dialog.FileName, data, CapacityScenarioScope(), CurrentTradeRole);
                    ShowCapacityPlan(request);
                }
        }
        catch (Exception x) { ShowOperationProblem(x.Message, "Kapasite senaryosu açma", false); }
    }
    Form CardWindow(string caption) { return new Form { Text = caption, Size = new Size(980, 680), MinimumSize = new Size(900, 620), StartPosition = FormStartPosition.CenterParent, BackColor = bg, Font = Font }; }
    TabControl CardTabs(Form d, string caption, out FlowLayoutPanel actions)
    {
        // The Fill tab control is added before the Top header and the Bottom actions. WinForms
        // docks the later-added controls first, so the tabs take only the space left between them.
        // Adding them in another order could place the header or button strip over the tab pages.
        EditorKeys(d);
        var header = new Label { Text = caption, Dock = DockStyle.Top, Height = 68, Padding = new Padding(24, 17, 0, 0), Font = new Font("Segoe UI Semibold", 20), ForeColor = ink };
        // RightToLeft flow means the first button added sits at the far right. In the card
        // editors, "Vazgeç" is added first, so it appears right of "Kaydet".
        actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 66, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 0), BackColor = Color.White };
        var tabsControl = new TabControl { Dock = DockStyle.Fill, Padding = new Point(24, 12), Font = Font };
        d.Controls.Add(tabsControl); d.Controls.Add(header); d.Controls.Add(actions);
        return tabsControl;
    }
    TableLayoutPanel CardTab(TabControl tabs, string caption)
    {
        var page = new TabPage(caption) { BackColor = bg, Padding = new Padding(18) };
        tabs.TabPages.Add(page);
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(8) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        page.Controls.Add(table);
        return table;
    }
    /// <summary>
    /// The slot comes from how many controls the table already holds: the fifth field (i=4) lands
    /// in row 2, column 0, and the sixth (i=5) in row 2, column 1. Rows of 72 pixels are added as
    /// needed. Inside the panel, the label is added after the input, so it docks first and sits
    /// above it.
    /// </summary>
    void Cell(TableLayoutPanel table,string caption,Control input,bool wide=false){ int i=table.Controls.Count; int row=i/2; int col=i%2; while(table.RowStyles.Count<=row)table.RowStyles.Add(new RowStyle(SizeType.Absolute,72)); var panel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(6),Margin=new Padding(5)}; var label=new Label{Text=caption,Dock=DockStyle.Top,Height=24,ForeColor=ink}; input.Dock=DockStyle.Top; panel.Controls.Add(input); panel.Controls.Add(label); table.Controls.Add(panel,col,row); }
    TextBox CardText(TableLayoutPanel table,string caption,string value){var t=new TextBox{Text=value??"",Font=new Font("Segoe UI",11),MaxLength=250};Cell(table,caption,t);return t;}
    /// <summary>
    /// If the stored value is null or is not one of the choices, the first choice is selected
    /// instead.
    /// </summary>
    ComboBox CardChoice(TableLayoutPanel table,string caption,string[] choices,string value){var c=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};c.Items.AddRange(choices);c.SelectedItem=value;if(c.SelectedIndex<0&&c.Items.Count>0)c.SelectedIndex=0;Cell(table,caption,c);return c;}
    /// <summary>
    /// The value is clamped to 0..max because NumericUpDown throws when Value is outside Minimum
    /// and Maximum. For example, -5 shows as 0, and 2,000,000,000 with a max of 1,000,000,000 shows
    /// as the max.
    /// </summary>
    NumericUpDown CardNumber(TableLayoutPanel table,string caption,decimal value,decimal max){var n=new NumericUpDown{Minimum=0,Maximum=max,DecimalPlaces=2,Value=Math.Min(max,Math.Max(0,value)),ThousandsSeparator=true};Cell(table,caption,n);return n;}
    TextBox MemoTab(TabControl tabs,string caption,string value){var page=new TabPage(caption){BackColor=bg,Padding=new Padding(24)};tabs.TabPages.Add(page);var t=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,Text=value??"",Dock=DockStyle.Fill,MaxLength=4000,Font=new Font("Segoe UI",11)};page.Controls.Add(t);return t;}
    /// <summary>
    /// A null p opens an empty card for a new party. With stay set, saving a new party clears a few
    /// fields and keeps the window open for the next entry.
    /// </summary>
    void PartyEditor(PartyCard p,bool stay=false) {
        using(var d=CardWindow(p==null?"Yeni cari kart":"Cari kart / "+p.Name)) {
            var tabs=CardTabs(d,"Cari hesap kartı",out var actions);
            var general=CardTab(tabs,"Genel bilgiler");
            var code=CardText(general,"Cari kodu",p==null?"Kayıtta otomatik oluşur":p.Id);code.ReadOnly=true;
            var name=CardText(general,"Unvan / ad soyad *",p==null?"":p.Name);
            var type=CardChoice(general,"Hesap türü",new[]{"Müşteri","Tedarikçi","Müşteri ve tedarikçi"},p==null?"Müşteri":p.Type);
            var group=CardText(general,"Cari grubu",p==null?"":p.GroupName);
            var contact=CardText(general,"Yetkili kişi",p==null?"":p.Contact);
            // The balance is read-only and is computed by data.PartyBalance from the party's
            // movements. It is not stored on the card.
            var balance=CardText(general,"Hareketlerden hesaplanan net bakiye",p==null?"0,00 ₺":data.PartyBalance(p.Id).ToString("N2")+" ₺");balance.ReadOnly=true;
            var contactTab=CardTab(tabs,"İletişim / adres");
            var phone=CardText(contactTab,"Telefon",p==null?"":p.Phone);var email=CardText(contactTab,"E-posta",p==null?"":p.Email);
            var city=CardText(contactTab,"İl",p==null?"":p.City);var district=CardText(contactTab,"İlçe",p==null?"":p.District);
            var address=CardText(contactTab,"Adres",p==null?"":p.Address);
            var tradeTab=CardTab(tabs,"Ticari bilgiler");
            var office=CardText(tradeTab,"Vergi dairesi (bilgi alanı)",p==null?"":p.TaxOffice);
            var tax=CardText(tradeTab,"Vergi / kimlik no (bilgi alanı)",p==null?"":p.TaxNumber);
            var limit=CardNumber(tradeTab,"Takip amaçlı cari limit (₺)",p==null?0:p.CreditLimit,1000000000);
            var currency=CardText(tradeTab,"Para birimi","TRY / Türk lirası");currency.ReadOnly=true;
            var limitText=CardText(tradeTab,"Limit durumu","Limit yalnızca bilgi amaçlıdır; satış engeli uygulanmaz.");limitText.ReadOnly=true;
            var notes=MemoTab(tabs,"Notlar",p==null?"":p.Notes);
            actions.Controls.Add(Btn("Vazgeç",()=>d.Close(),false));
            actions.Controls.Add(Btn("Kaydet",()=>{
                try{
                    // The name is trimmed and then stripped of leading '+' characters. "+Acme"
                    // becomes "Acme", while "+++" becomes empty and is rejected.
                    var n=name.Text.Trim().TrimStart('+'); if(string.IsNullOrWhiteSpace(n)) throw new Exception("Cari unvanı veya ad soyad zorunludur.");
                    var t=type.SelectedItem.ToString();
                    // New parties get "CR-" plus the first 8 hex digits of a GUID. Existing
                    // parties are cloned, so a failed validation leaves the original record
                    // untouched.
                    PartyCard target=p==null?new PartyCard{Id="CR-"+Guid.NewGuid().ToString("N").Substring(0,8)}:WireJson.Clone(p);
                    // At this point target still holds the old name, so the comparison detects a
                    // rename. Renames are refused while a remote connection is active.
                    if(p!=null && target.Name!=n && remote!=null) throw new Exception("Proje truth katmanında cari unvan değişimi kimlikli güncelleme onayıyla yapılır. Aynı unvanla yeni cari açılmadı.");
                    // Only digits are kept. "(0212) 555 12 34" becomes an 11-digit number and
                    // passes. "555 12" gives 5 digits and is rejected. An empty phone is allowed.
                    var phoneDigits=new string(phone.Text.Where(char.IsDigit).ToArray());
                    if(!string.IsNullOrWhiteSpace(phoneDigits) && phoneDigits.Length<10) throw new Exception("Telefon numarası eksik görünüyor; en az 10 rakam veya boş bırakılmalı.");
                    // The tax number keeps only letters and digits. Fields not shown on the form
                    // keep the clone's existing values.
                    target.Name=n; target.Type=t; target.GroupName=group.Text.Trim(); target.Contact=contact.Text.Trim(); target.Phone=phoneDigits; target.Email=email.Text.Trim(); target.City=city.Text.Trim(); target.District=district.Text.Trim(); target.Address=address.Text.Trim(); target.TaxOffice=office.Text.Trim(); target.TaxNumber=new string(tax.Text.Where(char.IsLetterOrDigit).ToArray()); target.CreditLimit=limit.Value; target.Notes=notes.Text.Trim();
                    // An edited card replaces the list entry with the same Id, so other references
                    // to the old object are not updated.
                    if(!Commit(()=>{ if(p==null) data.Parties.Add(target); else data.Parties[data.Parties.FindIndex(x=>x.Id==p.Id)]=target; })) return;
                    // Only name, phone, e-mail and tax number are cleared. The other fields keep
                    // their values for the next new card.
                    if(p!=null||!stay)d.Close();else{name.Text="";phone.Text="";email.Text="";tax.Text="";name.Focus();}
                }catch(Exception ex){Block(ex);} },true));
            d.ShowDialog(this);
        }
    }
    void ItemEditor(ItemCard p,bool stay=false) {
        using(var d=CardWindow(p==null?"Yeni stok kartı":"Stok kartı / "+p.Name)) {
            var tabs=CardTabs(d,"Stok ve ürün kartı",out var actions);
            var general=CardTab(tabs,"Genel bilgiler");
            var code=CardText(general,"Stok kodu",p==null?"Kayıtta otomatik oluşur":p.Id);code.ReadOnly=true;
            var name=CardText(general,"Ürün adı *",p==null?"":p.Name);
            var barcode=CardText(general,"Barkod *",p==null?"":p.Barcode);
            var unit=CardChoice(general,"Birim (bilgi alanı)",new[]{"Adet","Kg","Metre","Litre","Paket","Kutu"},p==null?"Adet":p.Unit);
            var category=CardText(general,"Kategori / grup",p==null?"":p.Category);
            var brand=CardText(general,"Marka",p==null?"":p.Brand);var model=CardText(general,"Model",p==null?"":p.Model);
            var condition=CardChoice(general,"Ürün durumu",new[]{"Sıfır","İkinci el","Yenilenmiş","Arızalı"},p==null?"Sıfır":p.Condition);
            var prices=CardTab(tabs,"Fiyat bilgileri");
            var sale=CardNumber(prices,"Satış fiyatı (₺)",p==null?0:p.Price,100000000);
            var buy=CardNumber(prices,"Referans alış fiyatı (₺)",p==null?0:p.PurchasePrice,100000000);
            // For an existing item with no NewPrice whose condition is empty or "Sıfır", the field
            // falls back to Price. For example, Price 150, NewPrice 0 and condition "Sıfır" shows
            // 150.
            var zero=CardNumber(prices,"Sıfır ürün fiyatı (₺)",p==null?0:p.NewPrice==0&&(p.Condition==null||p.Condition=="Sıfır")?p.Price:p.NewPrice,100000000);
            var used=CardNumber(prices,"İkinci el fiyatı (₺)",p==null?0:p.UsedPrice,100000000);
            var renewed=CardNumber(prices,"Yenilenmiş fiyatı (₺)",p==null?0:p.RenewedPrice,100000000);
            var faulty=CardNumber(prices,"Arızalı ürün fiyatı (₺)",p==null?0:p.FaultyPrice,100000000);
            var vat=CardNumber(prices,"KDV oranı (%) — uygun oranı girin",p==null?0:p.VatRate,100);var included=new CheckBox{Text="Fiyatlar KDV dahil",Checked=p!=null&&p.TaxIncluded,AutoSize=true};Cell(prices,"Fiyat türü",included);
            InstallZeroVatChoice(prices,vat);
            InstallCategoryVatSuggestion(prices,category,vat,p!=null);
            // choosePrice copies the price of the selected condition into the sale field. The
            // syncing flag stops the sale field's own ValueChanged handler from writing that value
            // back.
            bool syncing=false;Action choosePrice=null;choosePrice=()=>{if(syncing)return;var price=condition.SelectedItem==null?"Sıfır":condition.SelectedItem.ToString();decimal selected=price=="İkinci el"?used.Value:price=="Yenilenmiş"?renewed.Value:price=="Arızalı"?faulty.Value:zero.Value;syncing=true;if(sale.Value!=selected)sale.Value=selected;syncing=false;};
            // Each condition price field refreshes the sale price only while its own condition is
            // selected. Editing the sale price writes back into the selected condition's field.
            // With "İkinci el" selected, typing 80 sets the used price to 80. The resulting
            // choosePrice call finds the values already equal and stops.
            condition.SelectedIndexChanged += (_,e)=>choosePrice();zero.ValueChanged+=(_,e)=>{if(condition.SelectedItem==null||(string)condition.SelectedItem=="Sıfır")choosePrice();};used.ValueChanged+=(_,e)=>{if(condition.SelectedItem!=null&&(string)condition.SelectedItem=="İkinci el")choosePrice();};renewed.ValueChanged+=(_,e)=>{if(condition.SelectedItem!=null&&(string)condition.SelectedItem=="Yenilenmiş")choosePrice();};faulty.ValueChanged+=(_,e)=>{if(condition.SelectedItem!=null&&(string)condition.SelectedItem=="Arızalı")choosePrice();};sale.ValueChanged+=(_,e)=>{var price=condition.SelectedItem==null?"Sıfır":condition.SelectedItem.ToString();if(!syncing)(price=="İkinci el"?used:price=="Yenilenmiş"?renewed:price=="Arızalı"?faulty:zero).Value=sale.Value;};
            var stock=CardTab(tabs,"Depo / stok");
            // The opening quantity can be entered only for a new item. Later stock changes must
            // come from movements.
            var opening=CardNumber(stock,"Merkez açılış miktarı",p==null?0:p.Opening,1000000);opening.Enabled=p==null;
            var min=CardNumber(stock,"Minimum stok (takip amaçlı)",p==null?0:p.MinimumStock,1000000);
            // One read-only field is shown per warehouse, holding data.Stock for this item.
            foreach(var wh in data.Warehouses) { var s=CardText(stock,wh.Name+" mevcut stok",p==null?"0":data.Stock(p.Id,wh.Id).ToString("N2"));s.ReadOnly=true; }
            var shelf=CardText(stock,"Raf / konum",p==null?"":p.Shelf);
            var notes=MemoTab(tabs,"Notlar",p==null?"":p.Notes);
            actions.Controls.Add(Btn("Vazgeç",()=>d.Close(),false));
            // A blank barcode is replaced with data.NextBarcode("SKU"). ValidateStockOpening runs
            // on the clone before any field is assigned. After assignment, the price for the
            // chosen condition is filled from the sale price if it is still zero.
            actions.Controls.Add(Btn("Kaydet",()=>{try{var n=name.Text.Trim(); if(n.Length==0)throw new Exception("Ürün adı zorunludur."); var b=barcode.Text.Trim().Length>0?barcode.Text.Trim():data.NextBarcode("SKU"); ItemCard target=p==null?new ItemCard{Id="ST-"+Guid.NewGuid().ToString("N").Substring(0,8)}:WireJson.Clone(p); if(p!=null && target.Name!=n && remote!=null) throw new Exception("Proje truth katmanında ürün adı değişimi ekranlara göre yönetilmiş bir işlem olmadan yapılmaz. Aynı adla yeni ürün açılmadı."); data.ValidateStockOpening(target,opening.Value); target.Name=n;target.Brand=brand.Text.Trim();target.Model=model.Text.Trim();target.Barcode=b;target.Unit=unit.SelectedItem.ToString();target.Category=category.Text.Trim();target.Shelf=shelf.Text.Trim();target.Condition=condition.SelectedItem.ToString();target.Opening=opening.Value;target.Price=sale.Value;target.NewPrice=zero.Value;target.PurchasePrice=buy.Value;target.UsedPrice=used.Value;target.RenewedPrice=renewed.Value;target.FaultyPrice=faulty.Value;target.MinimumStock=min.Value;target.VatRate=vat.Value;target.TaxIncluded=included.Checked;target.Notes=notes.Text.Trim();if(target.NewPrice==0 && target.Condition=="Sıfır")target.NewPrice=target.Price;if(target.UsedPrice==0 && target.Condition=="İkinci el")target.UsedPrice=target.Price;if(target.RenewedPrice==0 && target.Condition=="Yenilenmiş")target.RenewedPrice=target.Price;if(target.FaultyPrice==0 && target.Condition=="Arızalı")target.FaultyPrice=target.Price; if(remote!=null && p==null) opening.Value=0;
                if(!Commit(()=>{ if(p==null) data.Items.Add(target); else data.Items[data.Items.FindIndex(x=>x.Id==p.Id)]=target; })) return;
                // The return skips the field clearing below. Clearing happens only after saving a
                // new item with stay set.
                if(p!=null||!stay){d.Close();return;}
                name.Text="";barcode.Text="";name.Focus();}catch(Exception ex){Block(ex);} },true));
            d.ShowDialog(this);
        }
    }
    void InstallCashierShortcuts(Control page, TextBox barcode, Button cash, Button card, Button other, FlowLayoutPanel bottom)
    {
        // The map is cleared first, so only the most recently installed page's shortcuts are
        // active.
        cashierShortcutPage=page;
        cashierShortcuts.Clear();
        cash.Text="Peşin sat\nF1";
        card.Text="Kredi kartıyla\nsat · F2";
        other.Text="Diğer ödeme / veresiye · F10";
        cash.AccessibleName="F1 Peşin sat"; card.AccessibleName="F2 Kredi kartıyla sat"; barcode.AccessibleName += " · F3";
        // F1 and F2 first try SalePayDialog. They fall back to clicking the matching button only
        // when that call returns false.
        cashierShortcuts[Keys.F1]=()=>{ if(!SalePayDialog(false)) cash.PerformClick(); };
        cashierShortcuts[Keys.F2]=()=>{ if(!SalePayDialog(true)) card.PerformClick(); };
        cashierShortcuts[Keys.F3]=()=>{ barcode.Focus(); barcode.SelectAll(); };
        cashierShortcuts[Keys.F4]=()=>{ var search=(TextBox)bottom.Controls.Find("touchSearch",true)[0]; search.Focus(); search.SelectAll(); };
        cashierShortcuts[Keys.F10]=()=>other.PerformClick();
        var names=new[]{"Adet +","Adet −","Satırı kaldır","Beklet","Bekleyenler"};
        var shortcutKeys=new[]{Keys.F5,Keys.F6,Keys.F7,Keys.F8,Keys.F9};
        for(int actionIndex=0;actionIndex<names.Length;actionIndex++)
        {
            // First matches each button by its exact text, so all five buttons must exist in
            // bottom with these texts. The key suffix is appended afterwards, so this lookup
            // succeeds only once per set of buttons.
            Button actionButton=FindButtons(bottom).First(button=>button.Text==names[actionIndex]);
            var key=shortcutKeys[actionIndex];
                actionButton.Text+=" · "+key;
                actionButton.AccessibleName=key+" "+names[actionIndex];
                // Exceptions from these five actions are caught and shown through Block, so a
                // failing action does not escape the key handler.
                cashierShortcuts[key]=()=>{ try{ actionButton.PerformClick(); }catch(Exception x){ Block(x); } };
        }
        var tips=new ToolTip(); tips.SetToolTip(cash,"F1 — Peşin satış ödeme penceresi"); tips.SetToolTip(card,"F2 — Kartlı satış ödeme penceresi"); tips.SetToolTip(barcode,"F3 — Barkod alanı; F4 — Ürün arama");
        // When the page is disposed, the map is emptied, the page reference is released if it is
        // still current, and the tooltip is disposed.
        page.Disposed += (_,e)=>{ cashierShortcuts.Clear(); if(cashierShortcutPage==page) cashierShortcutPage=null; tips.Dispose(); };
    }
    bool RunCashierShortcut(Keys key)
    {
        // Shortcuts run only while the registered page is alive, is the selected tab, and no
        // network call is in progress.
        if(tabs==null || cashierShortcutPage==null || cashierShortcutPage.IsDisposed || tabs.SelectedTab!=cashierShortcutPage || networkBusy) return false;
        // The main form must be the active window, and no other modal form may be open. This stops
        // function keys pressed inside dialogs from triggering cashier actions.
        if(Form.ActiveForm != this || Application.OpenForms.Cast<Form>().Any(f => f != this && f.Modal)) return false;
        Action shortcut;
        if(!cashierShortcuts.TryGetValue(key,out shortcut)) return false;
        shortcut(); return true;
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey sees the key before the focused control does, and returning true consumes
        // it. keyData includes modifiers, so Shift+F1 does not match Keys.F1.
        if(RunCashierShortcut(keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void ShiftPage(){
        var p=Page("Kasa vardiyası ve sayım");p.Controls.Add(L("",11));
        // Closed shifts show their stored Expected and Counted values and the difference Counted
        // minus Expected. Expected 1000 and counted 950 give -50. Open shifts show the live
        // data.ShiftExpected value and zeros for the count columns.
        var g=Table(new[]{"Kimlik","Kasiyer","Kasa","Açılış","Beklenen","Sayılan","Fark","Durum"},330);foreach(var s in data.CashShifts)g.Rows.Add(s.Id,s.Name,data.FinanceCards.First(c=>c.Id==s.CashAccount).Name,s.Opening,s.Closed?s.Expected:data.ShiftExpected(s.Id),s.Closed?s.Counted:0,s.Closed?s.Counted-s.Expected:0,s.Closed?"Kapandı":"Açık");
                        // The open-shift dialog is disposed in finally, so it is released even if
                        // building its fields throws. Counting, closing and export are handled by
                        // ShiftListState, which holds the grid.
                        p.Controls.Add(g);var st=new ShiftListState{grid=g,app=this};p.Controls.Add(Btn("Vardiya aç",()=>{var o=new OpenShiftDialog{d=Editor("Kasa vardiyası aç")};try{var c=Flow(o.d,true);var x=new OpenShiftForm{dialog=o,app=this,cash=Select(c,"Kasa",FinanceOptions("Kasa")),amount=Number(c,"Kasadaki açılış nakdi",0,0,1000000000)};c.Controls.Add(Btn("Vardiyayı aç",x.Save,true));o.d.ShowDialog(this);}finally{o.d.Dispose();}},true)); p.Controls.Add(Btn("Sayım ve kapanış",st.CountAndClose,false)); p.Controls.Add(Btn("CSV dışa aktar",st.Export,false)); }}
