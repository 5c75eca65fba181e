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
    string GridCsv(DataGridView grid){
        var cols=grid.Columns.Cast<DataGridViewColumn>().Where(x=>x.Visible).OrderBy(x=>x.DisplayIndex).ToList();
        StringBuilder b=new StringBuilder();
        b.AppendLine(string.Join(";", cols.Select(x=>CsvFormat.Cell(x.HeaderText))));
        foreach(DataGridViewRow row in grid.Rows) if(!row.IsNewRow) b.AppendLine(string.Join(";", cols.Select(x=>CsvFormat.Cell(Convert.ToString(row.Cells[x.Index].Value)))));
        return b.ToString();
    }
    void ExportGrid(DataGridView grid,string name){
        using(var d=new SaveFileDialog{Filter="CSV tablo|*.csv",FileName=name+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".csv",OverwritePrompt=true})
            if(d.ShowDialog(this)==DialogResult.OK){
                try{File.WriteAllText(d.FileName,GridCsv(grid),new UTF8Encoding(true));MessageBox.Show("Görünen tablo CSV olarak dışa aktarıldı.");}
                catch(Exception ex){MessageBox.Show("Dosya yazılamadı: "+ex.Message);}
            }
    }
    void CustomerPortalDialog(string service){
        try{
            if(remote==null || remote.Role!="Yönetici"){MessageBox.Show("Müşteri paylaşımı yönetici gerektirir.");return;}
            PortalResult status=remote.Require(new ApiRequest{Op="portal-info"}).Portal;
            using(var dialog=Editor("Müşteri servis takip bağlantısı")){
                FlowLayoutPanel f=Flow(dialog,true);
                f.Controls.Add(L("Seçilen servis: "+service,15));
                f.Controls.Add(L("",11));
                f.Controls.Add(L(status.Configured?"Bağımsız portal: "+status.Url:"Henüz bağımsız portal sunucusu yapılandırılmadı. Bu sürüm otomatik internet hizmeti açmaz.",10));
                f.Controls.Add(Btn("Portal sunucusu ayarı",()=>ConfigureCustomerPortal(),false));
                TextBox note=Field(f,"Müşteriye açık açıklama (isteğe bağlı; iç notları kopyalamayın)","");
                note.MaxLength=500;note.Multiline=true;note.Height=70;
                NumericUpDown hours=Number(f,"Yeni bağlantı geçerliliği (saat; en çok 30 gün)",168,1,720);hours.DecimalPlaces=0;
                TextBox password=Field(f,"Kendi yönetici parolanız","");password.UseSystemPasswordChar=true;
                TextBox mfa=Field(f,"Varsa güncel MFA / kurtarma kodu","");mfa.UseSystemPasswordChar=true;
                Label message=L("",10);f.Controls.Add(message);
                TextBox link=Field(f,"Oluşturulan bağlantı","");link.ReadOnly=true;
                TextBox pin=Field(f,"Müşteri kodu (yalnız oluşturulurken gösterilir)","");pin.ReadOnly=true;
                bool working=false;string lastError="";
                Action<string> run=null;
                run=operation=>{
                    if(working)return;
                    working=true;
                    message.Text="İşlem gönderiliyor ve sunucu yanıtı bekleniyor. Bu işlem birkaç saniye sürebilir.";
                    System.Threading.ThreadPool.QueueUserWorkItem(_=>{
                        try{
                            if(operation=="create"){
                                PortalCreateRequest request=new PortalCreateRequest();
                                request.Service=service;request.Note=note.Text;request.Hours=(int)hours.Value;
                                PortalCreateResult created=remote.Create(request);
                                Invoke(new Action(()=>{link.Text=created.Url;pin.Text=created.Pin;message.Text="Bağlantı ve müşteri kodu oluşturuldu. Müşteri kodunu bağlantıyla birlikte göndermeyin; ayrı bir kanalda iletin. Servis özeti yüklendi.";}));
                            } else if(operation=="share"){
                                remote.ShareCurrentPortal(new PortalUpdateRequest{Service=service,Note=note.Text});
                                Invoke(new Action(()=>message.Text="Mevcut servis özeti sunucuda güncellendi. Müşteri halen iki parçalı bağlantı ve ayrı müşteri koduyla giriş yapmalıdır."));
                            } else if(operation=="cancel"){
                                remote.CancelCurrentPortal();
                                Invoke(new Action(()=>{link.Text="";pin.Text="";message.Text="Aktif bağlantı ve müşteri kodu sunucuda geçersiz kılındı. Eski bağlantılar artık erişim sağlamaz.";}));
                            } else if(operation=="help"){
                                remote.ShareServiceGuide(new PortalUpdateRequest{Note=note.Text});
                                Invoke(new Action(()=>message.Text="Takip adımları müşteri portalına eklendi; süresi dolmuş bağlantılarla iletilmez."));
                            }
                            lastError="";
                        }catch(Exception ex){lastError=ex.Message;}
                        Invoke(new Action(()=>{working=false;if(message.Text=="İşlem gönderiliyor ve sunucu yanıtı bekleniyor. Bu işlem birkaç saniye sürebilir.") message.Text=lastError.Length==0?"İşlem tamamlandı.":"İşlem tamamlanmadı: "+lastError;}));
                    });
                };
                FlowLayoutPanel actions=new FlowLayoutPanel{Width=640,Height=100};
                f.Controls.Add(actions);
                actions.Controls.Add(Btn("Yeni bağlantı oluştur",()=>run("create"),true));
                actions.Controls.Add(Btn("Güncel durumu paylaş",()=>run("share"),false));
                actions.Controls.Add(Btn("Takip bağlantısını iptal et",()=>run("cancel"),false));
                actions.Controls.Add(Btn("Takip işlemi için yardım",()=>run("help"),false));
                actions.Controls.Add(Btn("Bağlantıyı kopyala",()=>{if(link.Text.Length>0)Clipboard.SetText(link.Text);},false));
                actions.Controls.Add(Btn("Müşteri kodunu kopyala",()=>{if(pin.Text.Length>0)Clipboard.SetText(pin.Text);},false));
                f.Controls.SetChildIndex(actions,f.Controls.GetChildIndex(link)-1);
                dialog.ShowDialog(this);
            }
        }catch(Exception ex){ShowOperationProblem(ex.Message,"Müşteri takibi",false);}
    }
    void ConfigureCustomerPortal(){
        using(var d=Editor("Bağımsız portal sunucusu")){
            FlowLayoutPanel f=Flow(d,true);
            f.Controls.Add(L("",11));
            TextBox url=Field(f,"Portal HTTPS kök adresi (örnek: https://takip.alanadiniz.example/)","");
            TextBox key=Field(f,"Portalın özel yönetim anahtarı","");
            key.UseSystemPasswordChar=true;key.MaxLength=128;
            TextBox pass=Field(f,"Kendi yönetici parolanız","");pass.UseSystemPasswordChar=true;
            TextBox mfa=Field(f,"Varsa güncel MFA / kurtarma kodu","");mfa.UseSystemPasswordChar=true;
            f.Controls.Add(Btn("Ayarı kaydet",()=>{
                if(Uri.TryCreate(url.Text.Trim(),UriKind.Absolute,out Uri uri) && uri.Scheme==Uri.UriSchemeHttps) url.Text=uri.AbsoluteUri;
                if(remote.Save(()=>{Config.PortalUrl=url.Text.Trim().Replace("\r"," ").Replace("\n"," ");
                        Config.PortalKey=key.Text.Trim().Length==0?"":Config.SealValue(key.Text.Trim());
                        Config.Save();}, pass.Text,mfa.Text,null,true)){d.DialogResult=DialogResult.OK;d.Close();}
            },true));
            d.ShowDialog(this);
        }
    }
    event Action DailySummaryChanged{add{ahb+=value;}remove{ahb-=value;}}
    void NotifyDailySummaryChanged(){Action handler=ahb;if(handler!=null)foreach(Action item in handler.GetInvocationList())try{item();}catch{}}
    void InstallDailyHomeSummary(FlowLayoutPanel host){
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
        Action size=()=>{ int width=Math.Max(760,panel.Width-panel.Padding.Horizontal); panel.Height=142+WarehouseBulkTally.RowsNeeded(open.PreferredSize.Width,width);if(panel.Parent!=null)panel.Parent.Height=panel.Height;};
        Action fill=()=>{ var value=data.Daily(DateTime.Today);
            string visible=dailySummaryVisible?DailySummaryPrivacy.MoneyLine(value):DailySummaryPrivacy.Hidden;
            label.Text="Gelir "+visible+"    Gider "+visible+"    Nakit bakiye "+visible+"    Kart beklemede "+visible+"    Veresiye "+visible;
            eye.Image=DailyEyeImage(dailySummaryVisible);
            eye.Text=DailySummaryPrivacy.ButtonText(dailySummaryVisible);
            open.Text=DailySummaryPrivacy.ActionText(dailySummaryVisible);
            size(); };
        eye.Click+=(s,e)=>{dailySummaryVisible=!dailySummaryVisible;NotifyDailySummaryChanged();};
        EventHandler resized=(s,e)=>size();host.SizeChanged+=resized;DailySummaryChanged+=fill;
        Timer time=new Timer{Interval=60000};time.Tick+=(s,e)=>fill();time.Start();panel.Disposed+=(s,e)=>time.Dispose();fill();
    }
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
    void DailyOverviewPage(DateTime day){
        if(!DailyOverview.Allowed(CurrentTradeRole)){var panel=Page("Günlük işletme özeti");panel.Controls.Add(L("",14));return;}
        FlowLayoutPanel f=Page("Günlük işletme özeti"); TabPage dailyTab=tabs.SelectedTab;
        var date=new TurkishDateTimePicker{Name="dailyReportDay",Value=day.Date,MaxDate=DateTime.Today,Width=220};
        WorkspacePage.Ignore(date);f.Controls.Add(date);
        Label status=L("",11);f.Controls.Add(status);
        var text=new TextBox{Name="dailyReportText",Width=980,Height=520,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Font=new Font("Consolas",10F)};
        f.Controls.Add(text);
        var grid=Table(new[]{"Kasa","Devir","Giriş","Çıkış","Kayıtlı bakiye","Vardiya","Beklenen nakit","Sayılan","Fark"},230);
        grid.Name="dailyCashAccounts";f.Controls.Add(grid);
        Button print=Btn("Günlük raporu yazdır / PDF",()=>SheetPrint.Show("Günlük işletme özeti", DailySummaryPrivacy.QuoteSheetText(text.Text)),false), save=Btn("Günlük raporu kaydet",()=>SaveDailySummary(date.Value),false);
        f.Controls.Add(print);f.Controls.Add(save);
        Action render=null;
        render=()=>{
            string note=data.ReceivableBalances().Rows<=0?"Gerçek müşteri bulunamadı; perakende alacak satışlarında kayıt için müşteri kartı eklenmelidir.":"Müşteri başına borç ve ödeme farkları pozitif bir bakiyeyle sıfırlanmıştır.";
            var summary=DailyOverview.Create((date.Value.Date==DateTime.Today&&dailySummaryVisible)?data:data.PreviewForDate(date.Value.Date),date.Value,note);
            var previous=data.PreviousOpenShift();
            bool dayVisible=dailySummaryVisible&&data.CompletedShifts.Any(x=>x.ClosingDay==summary.ReportDay);
            string shiftInfo=dayVisible?(data.CurrentShift==null?" · Son devir "+data.CompletedShifts.Where(x=>x.ClosingDay==summary.ReportDay).Last().ShiftName:""):previous==null?"":" · Devir: "+previous.ShiftName;
            status.Text=DailySummaryPrivacy.Title(dailySummaryVisible)+": "+summary.ReportDay.ToString("dd.MM.yyyy")+shiftInfo;
            string content=DailySummaryPrivacy.ReportBody(dailySummaryVisible,summary.Text);
            int selection=Math.Min(text.SelectionStart,content.Length);
            text.Text=content;text.SelectionStart=selection;text.SelectionLength=0;
            grid.Rows.Clear();
            string[] columns={"Kasa","Devir","Giriş","Çıkış","Kayıtlı bakiye","Vardiya","Beklenen nakit","Sayılan","Fark"};
            foreach(string[] row in summary.CashAccounts){ string[] visible=Enumerable.Range(0,columns.Length).Select(index=>DailySummaryPrivacy.Field(columns[index],row[index])).ToArray();grid.Rows.Add(visible);}
        };
        f.Controls.Add(Btn("Sunucudan / kayıtlardan yenile",()=>{data=data.DateChanged();render();},false));
        if(CurrentTradeRole=="Yönetici"||CurrentTradeRole=="Muhasebe")f.Controls.Add(Btn("Yıl sonu ve zekât",()=>AnnualReviewPage(),false));
        date.ValueChanged+=(s,e)=>{if(date.Value.Date<=DateTime.Today)render();};
        DailySummaryChanged+=render;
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
        DataTable loaded=null;
        Dictionary<string,ComboBox> selectors=new Dictionary<string, ComboBox>();
        Action build=null;
        build=()=>{
            List<string> fields=kind.SelectedIndex==0?new List<string>(new[]{"Ürün kartı türü","Ürün kodu","Ürün adı","Birim","KDV oranı %","Alış fiyatı","Satış fiyatı (KDV dahil)","Tahsilat","Stok"}):new List<string>(new[]{ "Cari kartı türü","Cari kodu","Ünvan","Telefon","E-posta","Adres","Fiyat düzeyi","Borç limiti"});
            mapping.SuspendLayout(); mapping.Controls.Clear(); selectors.Clear();
            mapping.Controls.Add(L("Dosyadaki sütunları SysaNix alanlarıyla eşleştirin. Eşleştirme dosya başlıklarına bağlıdır.",10));
            foreach(string field in fields)mapping.Controls.Add(CreateMappingRow(field==kind.Items[0].ToString()?ProductImportFields.Standard:CustomerImportFields.Standard,field,false,ref selectors,", "));
            mapping.ResumeLayout(false);
        };
        Action choose=()=>{
            using(var d=new OpenFileDialog{Filter="Excel / CSV dosyaları|*.csv;*.txt;*.xlsx",CheckFileExists=true}){
                if(d.ShowDialog(this)!=DialogResult.OK)return;
                try{
                    loaded=OpenImport(d.FileName,separator.Text[0]);
                    preview.Rows.Clear();foreach(DataRow row in loaded.Rows.Cast<DataRow>().Take(20))preview.Rows.Add(loaded.Rows.IndexOf(row)+2,Convert.ToString(row[0]),Convert.ToString(row[1]),Convert.ToString(row[2]));
                    build();info.Text="Dosya okundu. Alanları doğru eşleştirdikten sonra ön izlemeyi doğrulayın.";
                }catch(Exception ex){MessageBox.Show("İçe aktarma okunamadı: "+ex.Message);}
            }
        };
        f.Controls.Add(Btn("Excel / CSV dosyası seç",choose,true));
        f.Controls.Add(Btn("Seçili tür için boş CSV şablonu kaydet",()=>{
            using(var d=new SaveFileDialog{Filter="CSV|*.csv",FileName=kind.SelectedIndex==0?"urun-sablonu.csv":"cari-sablonu.csv"}){
                if(d.ShowDialog(this)!=DialogResult.OK)return;
                List<string> fields=kind.SelectedIndex==0?new List<string>(new[]{"Ürün kartı türü","Ürün kodu","Ürün adı","Birim","KDV oranı %","Alış fiyatı","Satış fiyatı (KDV dahil)","Tahsilat","Stok"}):new List<string>(new[]{ "Cari kartı türü","Cari kodu","Ünvan","Telefon","E-posta","Adres","Fiyat düzeyi","Borç limiti"});
                File.WriteAllText(d.FileName,string.Join(";",fields),Encoding.UTF8);MessageBox.Show("Boş şablon kaydedildi.");
            }
        },false));
        f.Controls.Add(preview);f.Controls.Add(mapping);
        kind.SelectedIndexChanged+=(s,e)=>build();f.Controls.Add(Btn("Doğrula ve kartları ekle",()=>{
            if(loaded==null){MessageBox.Show("Önce Excel / CSV dosyası seçin.");return;}
            string fieldsText=kind.SelectedIndex==0?"urun": "cari";
            string[] fields=kind.SelectedIndex==0?new[]{"Ürün kartı türü","Ürün kodu","Ürün adı","Birim","KDV oranı %","Alış fiyatı","Satış fiyatı (KDV dahil)","Tahsilat","Stok"}:new[]{ "Cari kartı türü","Cari kodu","Ünvan","Telefon","E-posta","Adres","Fiyat düzeyi","Borç limiti"};
            if(selectors.Values.Any(x=>x.SelectedItem.ToString().StartsWith("İLK - ")))loaded=new DataView(loaded,"",loaded.Columns[0].ColumnName,DataViewRowState.CurrentRows).ToTable();
            var map=new Dictionary<string,string>();foreach(string field in fields)map[field]=selectors[field].SelectedItem.ToString().Split('-')[0].Trim();
            remote.Require(new ApiRequest{Op="import-save",Arg=new Dictionary<string,string>{ ["translated"]=data.TranslateImport(loaded,fieldsText,map,separator.Text).CsvBase64(), ["kind"]=fieldsText}});
            data=remote.Snapshot;Sync();MessageBox.Show("Ön izlemedeki geçerli satırlar işletme kartlarına eklendi.");tabs.SelectedIndex=0;
        },true));
    }
    void LiveSetup(){ DefinitionsPage(); }
    string[] DepotOptions(){ return data.Warehouses.Select(x=>x.Id+" | "+x.Name).ToArray(); }
    string[] FinanceOptions(string kind){ return data.FinanceCards.Where(x=>x.Kind==kind).Select(x=>x.Id+" | "+x.Name).ToArray(); }
    void ChooseKey(ComboBox box,string id){ foreach(string item in box.Items) if(item.StartsWith(id+" | ")){box.SelectedItem=item;break;} }
    void DefinitionsPage(){
        var f=Page("İşletme ve hesap tanımları"); f.Controls.Add(L("",11));
        var kind=new TabControl{Width=1000,Height=530,Padding=new Point(20,10)};f.Controls.Add(kind);
        var card=CardTab(kind,"İşletme / varsayılanlar");var name=CardText(card,"İşletme adı *",data.Business);var address=CardText(card,"Adres",data.Address);var office=CardText(card,"Vergi dairesi (bilgi)",data.TaxOffice);var tax=CardText(card,"Vergi / kimlik no (bilgi)",data.TaxNumber);
        var cash=CardChoice(card,"Varsayılan satış kasası",FinanceOptions("Kasa"),null);ChooseKey(cash,data.DefaultCash);
        var bank=CardChoice(card,"Varsayılan banka",FinanceOptions("Banka"),null);ChooseKey(bank,data.DefaultBank);
        var pos=CardChoice(card,"Varsayılan kart tahsilat hesabı",FinanceOptions("POS"),null);ChooseKey(pos,data.DefaultPos);
        Cell(card,"İşletme ayarları", Btn("Ayarları kaydet",()=>{ remote.Update(d=>{d.Business=name.Text.Trim();d.Address=address.Text.Trim();d.TaxOffice=office.Text.Trim();d.TaxNumber=tax.Text.Trim();d.DefaultCash=cash.SelectedItem.ToString().Split('|')[0].Trim();d.DefaultBank=bank.SelectedItem.ToString().Split('|')[0].Trim();d.DefaultPos=pos.SelectedItem.ToString().Split('|')[0].Trim();},"İşletme bilgileri güncellendi");Sync(); },true), false);

        DefinitionTable(kind,"Şubeler",new[]{"Kod","Şube adı"},data.Branches.Select(x=>new object[]{x.Id,x.Name}).ToArray(),()=>BranchEditor(null),id=>BranchEditor(id));
        DefinitionTable(kind,"Depolar",new[]{"Kod","Depo adı","Şube"},data.Warehouses.Select(x=>new object[]{x.Id,x.Name,data.Branches.First(y=>y.Id==x.Branch).Name }).ToArray(),()=>WarehouseEditor(null),id=>WarehouseEditor(id));
        DefinitionTable(kind,"Kasa / banka / POS",new[]{"Kod","Hesap adı","Tür","Bakiye / alacak"},data.FinanceCards.Select(x=>new object[]{x.Id,x.Name,x.Kind,data.CardBalance(x.Id).ToString("N2")}).ToArray(),()=>FinanceEditor(null),id=>FinanceEditor(id));
        f.Controls.Add(Btn("Depolara göre stoklar",()=>WarehouseInventory(),false));
        f.Controls.Add(Btn("Hesap hareketleri",()=>FinanceLedger(),false));
        f.Controls.Add(L("",10));
    }
    void DefinitionTable(TabControl tabs,string name,string[]columns,object[][]rows,Action create,Action<string> edit){
        TabPage page=new TabPage(name){BackColor=bg,Padding=new Padding(12)};tabs.TabPages.Add(page);
        DataGridView grid=Table(columns,250);grid.Dock=DockStyle.Fill;foreach(object[] row in rows)grid.Rows.Add(row);
        FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=65};actions.Controls.Add(Btn("Yeni tanım",create,true));actions.Controls.Add(Btn("Adı / bilgileri düzenle",()=>{if(grid.CurrentRow!=null)edit(grid.CurrentRow.Cells[0].Value.ToString());},false));
        page.Controls.Add(grid);page.Controls.Add(actions);
    }
    void BranchEditor(string id){
        using(var d=Editor("Şube tanımı")){
            FlowLayoutPanel f=Flow(d,true);var original=data.Branches.FirstOrDefault(x=>x.Id==id);
            TextBox code=Field(f,"Şube kodu",original==null?"BR-"+Guid.NewGuid().ToString("N").Substring(0,6):original.Id),name=Field(f,"Şube adı *",original==null?"":original.Name);code.ReadOnly=true;
            f.Controls.Add(Btn("Kaydet",()=>{Mutate("şube tanımı kaydedildi",x=>{x.Branches.RemoveAll(y=>y.Id==code.Text);x.Branches.Add(new BranchCard{Id=code.Text,Name=name.Text.Trim()});});d.Close();},true));
            d.ShowDialog(this);
        }
    }
    void WarehouseEditor(string id){
        using(var d=Editor("Depo tanımı")){
            FlowLayoutPanel f=Flow(d,true);var original=data.Warehouses.FirstOrDefault(x=>x.Id==id);
            TextBox code=Field(f,"Depo kodu",original==null?"DP-"+Guid.NewGuid().ToString("N").Substring(0,6):original.Id),name=Field(f,"Depo adı *",original==null?"":original.Name);code.ReadOnly=true;
            ComboBox branch=Select(f,"Şube",data.Branches.Select(x=>x.Id+" | "+x.Name).ToArray());
            if(original!=null){ChooseKey(branch,original.Branch);branch.Enabled=false;}
            f.Controls.Add(Btn("Kaydet",()=>{Mutate("depo tanımı kaydedildi",x=>{x.Warehouses.RemoveAll(y=>y.Id==code.Text);x.Warehouses.Add(new WarehouseCard{Id=code.Text,Name=name.Text.Trim(),Branch=branch.SelectedItem.ToString().Split('|')[0].Trim()});});d.Close();},true));
            d.ShowDialog(this);
        }
    }
    void FinanceEditor(string id){
        using(var d=Editor("Finans hesabı tanımı")){
            FlowLayoutPanel f=Flow(d,true);var original=data.FinanceCards.FirstOrDefault(x=>x.Id==id);
            TextBox code=Field(f,"Hesap kodu",original==null?"FN-"+Guid.NewGuid().ToString("N").Substring(0,6):original.Id),name=Field(f,"Hesap adı *",original==null?"":original.Name);code.ReadOnly=true;
            ComboBox kind=Select(f,"Hesap türü",new[]{"Kasa","Banka","POS"});if(original!=null){kind.SelectedItem=original.Kind;kind.Enabled=false;}
            TextBox detail=Field(f,"Hesap bilgisi / not (isteğe bağlı)",original==null?"":original.Detail);
            f.Controls.Add(L("",10));
            f.Controls.Add(Btn("Kaydet",()=>{Mutate("finans hesabı kaydedildi",x=>{x.FinanceCards.RemoveAll(y=>y.Id==code.Text);x.FinanceCards.Add(new FinanceCard{Id=code.Text,Name=name.Text.Trim(),Kind=kind.SelectedItem.ToString(),Detail=detail.Text.Trim()});});d.Close();},true));
            d.ShowDialog(this);
        }
    }
}
