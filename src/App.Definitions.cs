/*
 * Builds several screens of the main form: CSV export of a grid as shown on screen, the customer
 * tracking-link dialog and its portal server setup, a daily summary card on the home panel with a
 * full daily report page, a CSV/Excel import wizard, and business definition tabs with editors for
 * branches, warehouses and finance accounts. Changes to `data` are wrapped in lambdas passed to
 * Commit, and after a successful save each definition editor closes and rebuilds DefinitionsPage.
 * The home card and any open daily report page both subscribe to DailySummaryChanged. The eye
 * button flips the shared dailySummaryVisible flag and raises that event, so every subscriber
 * redraws. Portal actions are handed to PortalForm and PortalSetupForm objects that hold
 * references to the dialog's controls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal partial class App : Form {
    /// <summary>
    /// Exports only visible columns, ordered by DisplayIndex so the file matches the on-screen
    /// order. Cells are still read by x.Index, because display order and column index can differ.
    /// Fields are joined with ';', and each value goes through CsvFormat.Cell.
    /// </summary>
    string GridCsv(DataGridView grid){
        var cols=grid.Columns.Cast<DataGridViewColumn>().Where(x=>x.Visible).OrderBy(x=>x.DisplayIndex).ToList();
        StringBuilder b=new StringBuilder();
        b.AppendLine(string.Join(";", cols.Select(x=>CsvFormat.Cell(x.HeaderText))));
        // The new-row placeholder is skipped. Convert.ToString turns a null cell value into an
        // empty string.
        foreach(DataGridViewRow row in grid.Rows) if(!row.IsNewRow) b.AppendLine(string.Join(";", cols.Select(x=>CsvFormat.Cell(Convert.ToString(row.Cells[x.Index].Value)))));
        return b.ToString();
    }
    void ExportGrid(DataGridView grid,string name){
        // The suggested file name is the caller's name plus a yyyyMMdd-HHmmss timestamp, so each
        // export defaults to a distinct file.
        using(var d=new SaveFileDialog{Filter="CSV tablo|*.csv",FileName=name+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".csv",OverwritePrompt=true})
            if(d.ShowDialog(this)==DialogResult.OK){
                // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs detect
                // UTF-8 and show Turkish characters correctly.
                try{File.WriteAllText(d.FileName,GridCsv(grid),new UTF8Encoding(true));MessageBox.Show("Görünen tablo CSV olarak dışa aktarıldı.");}
                catch(Exception ex){MessageBox.Show("Dosya yazılamadı: "+ex.Message);}
            }
    }
    void CustomerPortalDialog(string service){
        try{
            // Only a remote session whose role is "Yönetici" may continue. Local mode (remote
            // null) stops here with a message.
            if(remote==null || remote.Role!="Yönetici"){MessageBox.Show("Müşteri paylaşımı yönetici gerektirir.");return;}
            // Portal status is fetched before any UI is built. If the request fails, the outer
            // catch reports it and no dialog opens.
            PortalResult status=remote.Require(new ApiRequest{Op="portal-info"}).Portal;
            using(var dialog=Editor("Müşteri servis takip bağlantısı")){
                FlowLayoutPanel f=Flow(dialog,true);
                f.Controls.Add(L("Seçilen servis: "+service,15));
                f.Controls.Add(L("",11));
                f.Controls.Add(L(status.Configured?"Bağımsız portal: "+status.Url:"Henüz bağımsız portal sunucusu yapılandırılmadı. Bu sürüm otomatik internet hizmeti açmaz.",10));
                f.Controls.Add(Btn("Portal sunucusu ayarı",()=>ConfigureCustomerPortal(),false));
                TextBox note=Field(f,"Müşteriye açık açıklama (isteğe bağlı; iç notları kopyalamayın)","");
                note.MaxLength=500;note.Multiline=true;note.Height=70;
                // Defaults to 168 hours, which is 7 days. The allowed range is 1 to 720 hours, and
                // 720 hours is 30 days.
                NumericUpDown hours=Number(f,"Yeni bağlantı geçerliliği (saat; en çok 30 gün)",168,1,720);hours.DecimalPlaces=0;
                TextBox password=Field(f,"Kendi yönetici parolanız","");password.UseSystemPasswordChar=true;
                TextBox mfa=Field(f,"Varsa güncel MFA / kurtarma kodu","");mfa.UseSystemPasswordChar=true;
                Label message=L("",10);f.Controls.Add(message);
                TextBox link=Field(f,"Oluşturulan bağlantı","");link.ReadOnly=true;
                TextBox pin=Field(f,"Müşteri kodu (yalnız oluşturulurken gösterilir)","");pin.ReadOnly=true;
                // Every input and output control is handed to one PortalForm, so the button
                // handlers below share its state. lastError starts empty.
                PortalForm form=new PortalForm{window=new PortalDialog{dialog=dialog},context=new PortalContext{app=this,service=service},note=note,hours=hours,password=password,mfa=mfa,status=message,link=link,pin=pin,lastError=""};
                form.run=form.Run;
                FlowLayoutPanel actions=new FlowLayoutPanel{Width=640,Height=100};
                f.Controls.Add(actions);
                actions.Controls.Add(Btn("Yeni bağlantı oluştur",form.Create,true));
                actions.Controls.Add(Btn("Güncel durumu paylaş",form.Update,false));
                actions.Controls.Add(Btn("Takip bağlantısını iptal et",form.Revoke,false));
                actions.Controls.Add(Btn("Takip işlemi için yardım",form.Help,false));
                actions.Controls.Add(Btn("Bağlantıyı kopyala",form.CopyLink,false));
                actions.Controls.Add(Btn("Müşteri kodunu kopyala",form.CopyPin,false));
                // The actions panel was added last. It is moved to one position before the control
                // that precedes the link box, so the buttons appear above the generated link and
                // code fields.
                f.Controls.SetChildIndex(actions,f.Controls.GetChildIndex(link)-1);
                dialog.ShowDialog(this);
            }
        }catch(Exception ex){ShowOperationProblem(ex.Message,"Müşteri takibi",false);}
    }
    /// <summary>
    /// Collects the portal root URL, a management key of up to 128 characters, and the
    /// administrator's own password and MFA code. Saving is done by PortalSetupForm.Save.
    /// </summary>
    void ConfigureCustomerPortal(){
        using(var d=Editor("Bağımsız portal sunucusu")){
            FlowLayoutPanel f=Flow(d,true);
            f.Controls.Add(L("",11));
            TextBox url=Field(f,"Portal HTTPS kök adresi (örnek: https://takip.alanadiniz.example/)","");
            TextBox key=Field(f,"Portalın özel yönetim anahtarı","");
            key.UseSystemPasswordChar=true;key.MaxLength=128;
            TextBox pass=Field(f,"Kendi yönetici parolanız","");pass.UseSystemPasswordChar=true;
            TextBox mfa=Field(f,"Varsa güncel MFA / kurtarma kodu","");mfa.UseSystemPasswordChar=true;
            PortalSetupForm form=new PortalSetupForm{dialog=new PortalSetupDialog{d=d},url=url,key=key,password=pass,mfa=mfa,app=this};
            f.Controls.Add(Btn("Ayarı kaydet",form.Save,true));
            d.ShowDialog(this);
        }
    }
    /// <summary>
    /// An explicit backing field lets NotifyDailySummaryChanged take the invocation list and call
    /// each subscriber separately.
    /// </summary>
    Action dailySummaryChanged;
    event Action DailySummaryChanged{add{dailySummaryChanged+=value;}remove{dailySummaryChanged-=value;}}
    /// <summary>
    /// Each handler runs in its own try/catch and its exceptions are discarded. A throwing
    /// subscriber therefore does not stop the remaining ones from redrawing.
    /// </summary>
    void NotifyDailySummaryChanged(){Action handler=dailySummaryChanged;if(handler!=null)foreach(Action item in handler.GetInvocationList())try{item();}catch{}}
    void InstallDailyHomeSummary(FlowLayoutPanel host){
        // When the current trade role is not allowed, nothing is added to the host.
        if(!DailyOverview.Allowed(CurrentTradeRole))return;
        FlowLayoutPanel panel=new FlowLayoutPanel{Name="dailyHomeSummary",Width=980,Height=145,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.White,Padding=new Padding(10)};
        host.Controls.Add(panel);
        FlowLayoutPanel header=new FlowLayoutPanel{Name="dailyPrivacyHeader",Width=940,Height=44,WrapContents=false,Margin=new Padding(0)};
        header.Controls.Add(new Label{Text="BUGÜNKÜ DURUM",AutoSize=true,Font=new Font("Segoe UI Semibold",11),ForeColor=ink,Margin=new Padding(4,12,18,0)});
        Button eye=new Button{Text="Tutarları göster",AutoSize=true,MinimumSize=new Size(180,40),Padding=new Padding(6),FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=ink,Cursor=Cursors.Hand};
        eye.FlatAppearance.BorderColor=Color.FromArgb(218,224,236);
        eye.Name="dailySummaryEye";eye.TextImageRelation=TextImageRelation.ImageBeforeText;
        header.Controls.Add(eye);panel.Controls.Add(header);var label=new Label{Name="dailyHomeValues",Width=940,Height=34,Font=new Font("Segoe UI",11),ForeColor=ink,Margin=new Padding(4,5,4,4)};panel.Controls.Add(label);
        Button open=Btn("Günlük nakit / kart / veresiye raporu",()=>DailyOverviewPage(DateTime.Today),false);
        open.Height=34; panel.Controls.Add(open);
        var card=new DailySummaryCard{panel=panel,header=header,eye=eye,label=label,open=open,app=this,host=host,timer=new Timer{Interval=60000}};
        // Method delegates of the card are cached in its own fields before they are attached to
        // the host, the event and the timer below.
        card.size=card.FitSize;card.fill=card.Fill;card.resized=card.HostResized;
        // Toggling the shared visibility flag and notifying all subscribers redraws this card and
        // any open daily report page together.
        eye.Click+=(s,e)=>{dailySummaryVisible=!dailySummaryVisible;NotifyDailySummaryChanged();};
        host.SizeChanged+=card.resized;DailySummaryChanged+=card.fill;
        // The timer fires SummaryChanged every 60000 ms, which is once a minute. Panel disposal is
        // routed to card.Disposed. The final fill() draws content immediately instead of waiting
        // for the first tick.
        card.timer.Tick+=card.SummaryChanged;card.timer.Start();panel.Disposed+=card.Disposed;card.fill();
    }
    /// <summary>
    /// Returns a new 24×20 bitmap of an eye outline with a pupil. When visible is false, a diagonal
    /// slash is added: a 4-pixel white line first cuts a gap through the outline, then a dark line
    /// is drawn on top.
    /// </summary>
    static Bitmap DailyEyeImage(bool visible){
        var image=new Bitmap(24,20);
        using(var g=Graphics.FromImage(image)){
            g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using(var pen=new Pen(Color.FromArgb(30,40,61),1.8f)) {
                g.DrawEllipse(pen,2,5,19,10);g.FillEllipse(Brushes.DarkSlateGray,9,7,6,6);
                if(!visible){using(var mask=new Pen(Color.White,4)) g.DrawLine(mask,2,18,22,2);g.DrawLine(pen,2,18,22,2);}
            }
        }
        return image;
    }
    /// <summary>
    /// Stored in the daily tab's Tag to record which day that tab is showing.
    /// </summary>
    sealed class DailyPageReference{public DateTime Day;}
    void DailyOverviewPage(DateTime day){
        // Without permission the page still opens, but it contains only an empty label and no
        // report.
        if(!DailyOverview.Allowed(CurrentTradeRole)){var panel=Page("Günlük işletme özeti");panel.Controls.Add(L("",14));return;}
        // The tab selected right after Page(...) is captured so each successful render can tag it
        // with the day shown.
        FlowLayoutPanel f=Page("Günlük işletme özeti"); TabPage dailyTab=tabs.SelectedTab;
        // MaxDate of today keeps future days out of the picker.
        var date=new TurkishDateTimePicker{Name="dailyReportDay",Value=day.Date,MaxDate=DateTime.Today,Width=220};
        WorkspacePage.Ignore(date);f.Controls.Add(date);
        Label status=L("",11);f.Controls.Add(status);
        var text=new TextBox{Name="dailyReportText",Width=980,Height=520,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Font=new Font("Consolas",10F)};
        f.Controls.Add(text);
        var grid=Table(new[]{"Kasa","Devir","Giriş","Çıkış","Kayıtlı bakiye","Vardiya","Beklenen nakit","Sayılan","Fark"},230);
        grid.Name="dailyCashAccounts";f.Controls.Add(grid);
        var view=new DailyReportView{f=f,dailyTab=dailyTab,date=date,status=status,text=text,grid=grid,app=this};
        Button print=Btn("Günlük raporu yazdır / PDF",view.Print,false), save=Btn("Günlük raporu kaydet",view.Save,false);
        view.print=print;view.save=save;
        f.Controls.Add(print);f.Controls.Add(save);
        // One delegate instance is shared by the refresh button, the date change, the event
        // subscription and the unsubscription on dispose. Removal only works with that same
        // instance.
        Action render=null;
        render=()=>{
            // A call arriving after the page is disposed returns without touching freed controls.
            if(f.IsDisposed)return;
            // Old output is cleared and print/save are disabled before building. A failed build
            // therefore leaves nothing stale that could be printed or saved.
            text.Clear();grid.Rows.Clear();print.Enabled=save.Enabled=false;
            try{
                var report=DailyOverview.Build(data,date.Value,CurrentTradeRole,DateTime.Today);
                text.Text=DailyOverview.Text(report);
                // Shift column: no ShiftExpected gives "Vardiya yok". Otherwise it shows "Son
                // kapanan" when the shift is closed and "Açık" when it is open.
                foreach(var account in report.CashAccounts)grid.Rows.Add(account.Name,account.Opening,account.In,account.Out,account.Balance,account.ShiftExpected.HasValue?(account.ShiftClosed?"Son kapanan":"Açık"):"Vardiya yok",account.ShiftExpected,account.Counted,account.Difference);
                // The status line reports the server data revision when connected, or marks the
                // data as separate test data when remote is null.
                status.Text="İşletme: "+report.Business+" · Yerel hesaplama: "+DateTime.Now.ToString("HH:mm:ss")+" · "+(remote==null?"Ayrı deneme verisi":"Sunucu veri sürümü "+remote.Current.Revision)+" · Diğer terminallerdeki son işlemler için sunucudan yenileyin.";
                // The tab is tagged only after a successful build, so the Tag always names a day
                // that rendered.
                if(dailyTab!=null)dailyTab.Tag=new DailyPageReference{Day=date.Value.Date};
                print.Enabled=save.Enabled=true;
            }catch(Exception ex){status.Text=ex.Message;}
        };
        view.render=render;
        // When connected, data is reloaded from the server before rendering. On failure the report
        // is cleared and print/save stay disabled, so older figures are not shown as current.
        f.Controls.Add(Btn("Sunucudan / kayıtlardan yenile",()=>{try{if(remote!=null)LoadRemote();render();}catch(Exception ex){text.Clear();grid.Rows.Clear();print.Enabled=save.Enabled=false;status.Text="Yenilenemedi; son veri güncel kabul edilmedi: "+ex.Message;}},false));
        // The year-end and zekât review button appears only for the "Yönetici" and "Muhasebe"
        // roles.
        if(CurrentTradeRole=="Yönetici"||CurrentTradeRole=="Muhasebe")f.Controls.Add(Btn("Yıl sonu ve zekât",()=>AnnualReviewPage(),false));
        // Dates after today are ignored here as a second guard beside MaxDate.
        date.ValueChanged+=(s,e)=>{if(date.Value.Date<=DateTime.Today)render();};
        DailySummaryChanged+=render;
        // Unsubscribing on dispose keeps the event from holding a closed page and calling its
        // render.
        f.Disposed+=(s,e)=>DailySummaryChanged-=render;
        render();
    }
    void ImportPage(){
        FlowLayoutPanel f=Page("Excel / CSV aktarım"); f.Controls.Add(L("",11));
        var kind=Select(f,"Aktarım türü",new[]{"Ürünler","Cari kartlar"});
        var separator=Select(f,"CSV ayıracı",new[]{"Noktalı virgül (;) ","Virgül (,)","Sekme"});
        var culture=Select(f,"Sayı biçimi",new[]{"Türkçe: 150,50","Uluslararası / Excel: 150.50"});
        var mapping=new FlowLayoutPanel{Width=1000,Height=270,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
        var preview=Table(new[]{"Satır","İlk alan","İkinci alan","Üçüncü alan"},210);
        var info=L("",10);f.Controls.Add(info);
        ImportTable loaded=null;
        Dictionary<string,ComboBox> selectors=new Dictionary<string, ComboBox>();
        // Rebuilds one mapping row per standard field for the chosen import kind. Item 0 means the
        // field is not imported, and items 1..n are the file headers. A header matching the field
        // name after trimming, case-insensitively, is preselected. If several headers match, the
        // last one wins; for example, headers ["Ad"," Fiyat "] select index 2 for a field "fiyat".
        Action build=()=>{
            mapping.SuspendLayout(); mapping.Controls.Clear(); selectors.Clear();
            if(loaded!=null){
                mapping.Controls.Add(L("Dosyadaki sütunları SysaNix alanlarıyla eşleştirin. Eşleştirme dosya başlıklarına bağlıdır.",10));
                foreach(string field in kind.SelectedIndex==0?ProductImportFields.Standard:CustomerImportFields.Standard){
                    var row=new FlowLayoutPanel{Width=900,Height=37};row.Controls.Add(new Label{Text=field,Width=150,AutoSize=false,Height=30});
                    var column=new ComboBox{Width=400,DropDownStyle=ComboBoxStyle.DropDownList};column.Items.Add("(Aktarılmayacak)");column.Items.AddRange(loaded.Headers);column.SelectedIndex=0;
                    for(int i=0;i<loaded.Headers.Length;i++)if(loaded.Headers[i].Trim().Equals(field,StringComparison.OrdinalIgnoreCase))column.SelectedIndex=i+1;
                    row.Controls.Add(column);mapping.Controls.Add(row);selectors[field]=column;
                }
            }
            // ResumeLayout(false) re-enables layout without forcing an immediate pass.
            mapping.ResumeLayout(false);
        };
        Action clear=()=>{loaded=null;selectors.Clear();mapping.Controls.Clear();preview.Rows.Clear();};
        Action choose=()=>{
            using(var d=new OpenFileDialog{Filter="Excel / CSV dosyaları|*.csv;*.txt;*.xlsx",CheckFileExists=true}){
                if(d.ShowDialog(this)!=DialogResult.OK)return;
                // Any read failure resets the loaded file, the selectors, the mapping rows and the
                // preview, so no stale state can be imported.
                try{
                    // Separator index 0 gives ';', 1 gives ',', and 2 gives a tab.
                    loaded=ImportReader.Read(d.FileName,separator.SelectedIndex==0?';':separator.SelectedIndex==1?',':'\t');
                    preview.Rows.Clear();for(int i=1;i<loaded.Rows.Count&&i<=100;i++)preview.Rows.Add(i+1,loaded.Rows[i].ElementAtOrDefault(0),loaded.Rows[i].ElementAtOrDefault(1),loaded.Rows[i].ElementAtOrDefault(2));
                    // An .xlsx file switches the number format to the international style.
                    if(Path.GetExtension(d.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase))culture.SelectedIndex=1;
                    // The count subtracts one for the header row.
                    build();info.Text=(loaded.Rows.Count-1)+" kart satırı bulundu; ilk 100 satır gösteriliyor. Alanları doğru eşleştirdikten sonra ön izlemeyi doğrulayın.";
                }catch(Exception ex){clear();MessageBox.Show("İçe aktarma okunamadı: "+ex.Message);}
            }
        };
        f.Controls.Add(Btn("Excel / CSV dosyası seç",choose,true));
        f.Controls.Add(Btn("Seçili tür için boş CSV şablonu kaydet",()=>SaveImportTemplate(kind.SelectedIndex==0),false));
        f.Controls.Add(preview);f.Controls.Add(mapping);
        kind.SelectedIndexChanged+=(s,e)=>build();f.Controls.Add(Btn("Doğrula ve kartları ekle",()=>{
            if(loaded==null){MessageBox.Show("Önce Excel / CSV dosyası seçin.");return;}
            try{
                // Each field maps to SelectedIndex-1: "(Aktarılmayacak)" becomes -1, and any other
                // choice becomes the header's column index. The chosen culture decides whether
                // "150,50" or "150.50" is parsed as a decimal.
                var review=ConfirmImport(loaded,selectors.ToDictionary(x=>x.Key,x=>x.Value.SelectedIndex-1),kind.SelectedIndex==0,System.Globalization.CultureInfo.GetCultureInfo(culture.SelectedIndex==0?"tr-TR":"en-US"));
                // A null review ends the operation without changing data.
                if(review==null)return;
                // The reviewed candidate is cloned into data inside Commit. After success the
                // loaded file is cleared, so pressing the button again asks for a new file.
                if(Commit(()=>data=WireJson.Clone(review.Candidate))){clear();info.Text="Aktarım kaydedildi. Kaynak dosya değiştirilmedi.";}
            }catch(Exception ex){MessageBox.Show(ex.Message);}
        },true));
    }
    void LiveSetup(){ DefinitionsPage(); }
    string[] DepotOptions(){ return data.Warehouses.Select(x=>x.Id+" | "+x.Name).ToArray(); }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the pseudo-kind "Nakit/banka" matches both "Kasa" and
    /// "Banka" cards, and any other kind must match exactly.
    /// </summary>
    string[] FinanceOptions(string kind){ return data.FinanceCards.Where(x=>x.Kind==kind||kind=="Nakit/banka"&&(x.Kind=="Kasa"||x.Kind=="Banka")).Select(x=>x.Id+" | "+x.Name).ToArray(); }
    /// <summary>
    /// Matching on the "id | " prefix keeps "FN-1" from selecting "FN-12". If no item matches, the
    /// current selection stays unchanged.
    /// </summary>
    void ChooseKey(ComboBox box,string id){ foreach(string item in box.Items) if(item.StartsWith(id+" | ")){box.SelectedItem=item;break;} }
    void DefinitionsPage(){
        var f=Page("İşletme ve hesap tanımları"); f.Controls.Add(L("",11));
        var kind=new TabControl{Width=1000,Height=530,Padding=new Point(20,10)};f.Controls.Add(kind);
        var card=CardTab(kind,"İşletme / varsayılanlar");var name=CardText(card,"İşletme adı *",data.Business);var address=CardText(card,"Adres",data.Address);var office=CardText(card,"Vergi dairesi (bilgi)",data.TaxOffice);var tax=CardText(card,"Vergi / kimlik no (bilgi)",data.TaxNumber);
        var cash=CardChoice(card,"Varsayılan satış kasası",FinanceOptions("Kasa"),null);ChooseKey(cash,data.DefaultCash);
        var bank=CardChoice(card,"Varsayılan banka",FinanceOptions("Banka"),null);ChooseKey(bank,data.DefaultBank);
        var pos=CardChoice(card,"Varsayılan kart tahsilat hesabı",FinanceOptions("POS"),null);ChooseKey(pos,data.DefaultPos);
        // The business name is required. After a successful commit, the form's business field is
        // also refreshed from data.Business.
        Cell(card,"İşletme ayarları", Btn("Ayarları kaydet",()=>{ if(string.IsNullOrWhiteSpace(name.Text)){MessageBox.Show("İşletme adı gerekli.");return;} if(Commit(()=>{data.Business=name.Text.Trim();data.Address=address.Text.Trim();data.TaxOffice=office.Text.Trim();data.TaxNumber=tax.Text.Trim();data.DefaultCash=Key(cash);data.DefaultBank=Key(bank);data.DefaultPos=Key(pos);})){business=data.Business;MessageBox.Show("Ayarlar kaydedildi. Önceki hareketlerin hesapları değişmedi.");} },true), false);

        // Each definition tab gets a create action that opens the editor with a null id, and an
        // edit action that receives the selected row's code.
        DefinitionTable(kind,"Şubeler",new[]{"Kod","Şube adı"},data.Branches.Select(x=>new object[]{x.Id,x.Name}).ToArray(),()=>BranchEditor(null),id=>BranchEditor(id));
        DefinitionTable(kind,"Depolar",new[]{"Kod","Depo adı","Şube"},data.Warehouses.Select(x=>new object[]{x.Id,x.Name,data.Branches.First(y=>y.Id==x.Branch).Name }).ToArray(),()=>WarehouseEditor(null),id=>WarehouseEditor(id));
        // Balances come from data.CardBalance and are formatted with two decimals in the current
        // culture.
        DefinitionTable(kind,"Kasa / banka / POS",new[]{"Kod","Hesap adı","Tür","Bakiye / alacak"},data.FinanceCards.Select(x=>new object[]{x.Id,x.Name,x.Kind,data.CardBalance(x.Id).ToString("N2")}).ToArray(),()=>FinanceEditor(null),id=>FinanceEditor(id));
        f.Controls.Add(Btn("Depolara göre stoklar",()=>WarehouseInventory(),false));
        f.Controls.Add(Btn("Hesap hareketleri",()=>FinanceLedger(),false));
        f.Controls.Add(L("",10));
    }
    /// <summary>
    /// Adds a tab holding a filling grid and a bottom action bar. Edit reads the first column (Kod)
    /// of the current row and does nothing when no row is current.
    /// </summary>
    void DefinitionTable(TabControl tabs,string name,string[]columns,object[][]rows,Action create,Action<string> edit){
        TabPage page=new TabPage(name){BackColor=bg,Padding=new Padding(12)};tabs.TabPages.Add(page);
        DataGridView grid=Table(columns,250);grid.Dock=DockStyle.Fill;foreach(object[] row in rows)grid.Rows.Add(row);
        FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=65};actions.Controls.Add(Btn("Yeni tanım",create,true));actions.Controls.Add(Btn("Adı / bilgileri düzenle",()=>{if(grid.CurrentRow!=null)edit(grid.CurrentRow.Cells[0].Value.ToString());},false));
        page.Controls.Add(grid);page.Controls.Add(actions);
    }
    /// <summary>
    /// A null id creates a new branch with a read-only code of "BR-" plus the first 6 hex
    /// characters of a new GUID. An existing id allows renaming only.
    /// </summary>
    void BranchEditor(string id){
        using(var d=Editor("Şube tanımı")){
            FlowLayoutPanel f=Flow(d,true);var original=data.Branches.FirstOrDefault(x=>x.Id==id);
            TextBox code=Field(f,"Şube kodu",original==null?"BR-"+Guid.NewGuid().ToString("N").Substring(0,6):original.Id),name=Field(f,"Şube adı *",original==null?"":original.Name);code.ReadOnly=true;
            // For an existing branch, the empty-name check throws inside the Commit lambda before
            // the rename. On success the dialog closes and DefinitionsPage is rebuilt to show the
            // change.
            f.Controls.Add(Btn("Kaydet",()=>{if(Commit(()=>{if(original==null)data.AddBranch(code.Text,name.Text.Trim());else{if(string.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Şube adı gerekli.");data.Branches.First(x=>x.Id==id).Name=name.Text.Trim();}})){d.Close();DefinitionsPage();}},true));
            d.ShowDialog(this);
        }
    }
    /// <summary>
    /// Works like BranchEditor with a "DP-" code. The branch is chosen only at creation; for an
    /// existing warehouse it is shown but disabled.
    /// </summary>
    void WarehouseEditor(string id){
        using(var d=Editor("Depo tanımı")){
            FlowLayoutPanel f=Flow(d,true);var original=data.Warehouses.FirstOrDefault(x=>x.Id==id);
            TextBox code=Field(f,"Depo kodu",original==null?"DP-"+Guid.NewGuid().ToString("N").Substring(0,6):original.Id),name=Field(f,"Depo adı *",original==null?"":original.Name);code.ReadOnly=true;
            ComboBox branch=Select(f,"Şube",data.Branches.Select(x=>x.Id+" | "+x.Name).ToArray());
            if(original!=null){ChooseKey(branch,original.Branch);branch.Enabled=false;}
            f.Controls.Add(Btn("Kaydet",()=>{if(Commit(()=>{if(original==null)data.AddWarehouse(code.Text,name.Text.Trim(),Key(branch));else{if(string.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Depo adı gerekli.");data.Warehouses.First(x=>x.Id==id).Name=name.Text.Trim();}})){d.Close();DefinitionsPage();}},true));
            d.ShowDialog(this);
        }
    }
    /// <summary>
    /// Works like the other editors with an "FN-" code. The account type is fixed once created,
    /// while the name and detail text stay editable.
    /// </summary>
    void FinanceEditor(string id){
        using(var d=Editor("Finans hesabı tanımı")){
            FlowLayoutPanel f=Flow(d,true);var original=data.FinanceCards.FirstOrDefault(x=>x.Id==id);
            TextBox code=Field(f,"Hesap kodu",original==null?"FN-"+Guid.NewGuid().ToString("N").Substring(0,6):original.Id),name=Field(f,"Hesap adı *",original==null?"":original.Name);code.ReadOnly=true;
            ComboBox kind=Select(f,"Hesap türü",new[]{"Kasa","Banka","POS"});if(original!=null){kind.SelectedItem=original.Kind;kind.Enabled=false;}
            TextBox detail=Field(f,"Hesap bilgisi / not (isteğe bağlı)",original==null?"":original.Detail);
            f.Controls.Add(L("",10));
            f.Controls.Add(Btn("Kaydet",()=>{if(Commit(()=>{if(original==null)data.AddFinance(code.Text,name.Text.Trim(),kind.Text,detail.Text.Trim());else{if(string.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Hesap adı gerekli.");var card=data.FinanceCards.First(x=>x.Id==id);card.Name=name.Text.Trim();card.Detail=detail.Text.Trim();}})){d.Close();DefinitionsPage();}},true));
            d.ShowDialog(this);
        }
    }
}
