/*
 * Builds the report, backup, navigation, two-factor, material-planning, guided-help and
 * offline-queue screens of the main form. LiveNavigate turns a menu caption into a page builder.
 * InstallNavigation rebuilds the side menu around the existing tree. ToggleNavigation and
 * AnimateNavigation share navOpen, frame, navPanel, rail and moduleTree: the toggle hides the menu
 * and starts a timer, and each tick eases the first column's width. Many pages branch on remote:
 * when it is null they work on the local data file; otherwise they make server requests and check
 * the session's role. Material planning runs from fetch (ShowMultiLevelPlan) to display
 * (RenderMultiLevelPlan) to a purchase draft that re-checks the plan first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;

internal partial class App : Form {
    private void LiveReports() {
        // The two report buttons at the top open their pages directly. The grid below them is
        // rebuilt from the two date pickers.
        var p = Page("Raporlar"); p.Controls.Add(Btn("Günlük nakit / kart / veresiye",()=>DailyOverviewPage(DateTime.Today),true));
        p.Controls.Add(Btn("Yıl sonu ve zekât hesabı",AnnualReviewPage,true));
        p.Controls.Add(L("",15));
        var start = new TurkishDateTimePicker{ Value=DateTime.Today.AddMonths(-1), Width=200}; var end=new TurkishDateTimePicker{ Value=DateTime.Today, Width=200};
        var range=new FlowLayoutPanel{Width=1000,Height=55}; range.Controls.Add(start);range.Controls.Add(end);p.Controls.Add(range);
        var g=Table(new[]{"Tarih","Tür","Miktar","Tutar (₺)","Not"},330);
        // Keeps non-cancelled entries whose business day lies in the picked range, inclusive at
        // both ends, sorted by date, and shows only the last 250. For example, 300 matching rows
        // skip the first 50. A zero quantity shows blank, and the unit comes from the item with
        // the same Id, or is blank when no item matches.
        Action fill=()=>{g.Rows.Clear();var rows=data.Entries.Where(x=>!x.Cancelled&&BusinessData.BusinessDay(x.Date)>=start.Value.Date&&BusinessData.BusinessDay(x.Date)<=end.Value.Date).OrderBy(x=>x.Date).ToList();foreach(var t in rows.Skip(Math.Max(0,rows.Count-250)))g.Rows.Add(t.Date.ToString("dd.MM.yyyy"),t.Type,t.Qty==0?"":t.Qty+" "+(data.Items.FirstOrDefault(x=>x.Id==t.Item)?.Unit??""),t.Amount,t.Note);};
        // fill runs once here so the grid is filled before any picker changes. If start is later
        // than end, no entry matches and the grid empties.
        start.ValueChanged+=(s,e)=>fill(); end.ValueChanged+=(s,e)=>fill(); fill(); p.Controls.Add(g);
        // The CSV goes into the data file's folder under a name with a timestamp. It is written as
        // UTF-8 with a byte-order mark, and any write error is shown as a message instead of being
        // thrown.
        p.Controls.Add(Btn("CSV dışa aktar",()=>{try{File.WriteAllText(Path.Combine(Path.GetDirectoryName(dataFile),"SysaNix-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".csv"),GridCsv(g),new UTF8Encoding(true));MessageBox.Show("CSV oluşturuldu.");}catch(Exception ex){MessageBox.Show(ex.Message);}},false));
        p.Controls.Add(Btn("Hesap hareket özeti",LedgerView,false)); p.Controls.Add(Btn("Yedekleme",BackupView,false));
    }
    private void BackupView(){
        // A server session gets the server backup page, and none of the local file controls below
        // are built.
        if(remote!=null){ServerBackupPage();return;}
        var p=Page("Veri yedekleme"); p.Controls.Add(L("",18));p.Controls.Add(L(dataFile,10));p.Controls.Add(L("",11));
        p.Controls.Add(Btn("Yedek dışa aktar",()=>{using(var d=new SaveFileDialog{Filter="JSON yedek|*.json",FileName="SysaNix-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".json"})if(d.ShowDialog(this)==DialogResult.OK){
                // The data is saved before copying so the backup holds the in-memory state. The
                // copy overwrites an existing file of the chosen name.
                try{data.Save(dataFile);File.Copy(dataFile,d.FileName,true);MessageBox.Show("Yedek oluşturuldu.");}catch(Exception ex){MessageBox.Show(ex.Message);}}},false));
        p.Controls.Add(Btn("Doğrulanmış yedeği geri yükle",RestoreBackup,false));
    }
    /// <summary>
    /// Items are synced before the sale screen opens, so the sale works on the current item list.
    /// </summary>
    void LiveSale(){SyncItems();ProSale();}
    private void LiveNavigate(string n){
        // Captions must match exactly. Several captions lead to the same page, for example both
        // home captions, both definitions captions, both device captions and both shift captions.
        // Any caption not listed goes to Register with the same text.
        switch(n){case "E-belge hazırlık merkezi":EDocumentPage();break;case "Etiket ve barkod yazdırma":ProductLabelsPage();break;case "Belge işlem geçmişi":DocumentHistoryList();break;case "Çevrimdışı satış kuyruğu":OfflineQueuePage();break;case "Fason ve dış işçilik":OutsidePage();break;case "Seri / lot ve kalite":TrackingPage();break;case "Terazi barkod ayarları":ScaleBarcodePage();break;case "Hesap planı ve muhasebe fişleri":AccountingPage();break;case "İki aşamalı doğrulama":MultiFactorPage();break;case "Otomatik yedek":AutomaticBackupPage();break;case "Dönem kilidi":PeriodPage();break;case "Kasa vardiyası ve sayım":ShiftPage();break;case "Reçeteler ve iş emirleri":ProductionPage();break;case "Avanslar":AdvancePage();break;case "Belge ödeme eşleştirme":SettlementPage();break;case "Talep, teklif ve sipariş":PlanList();break;case "Çalışma masası":Home();break;case "Başlangıç":Home();break;case "Stok fiyat listesi":PriceList();break;case "Gelir / gider":IncomeExpense();break;case "Barkodlu satış":Sale();break;case "Cari hesaplar":Customers();break;case "Stok ve ürünler":ProStock();break;case "Teknik servis":Service();break;case "Raporlar":LiveReports();break;case "Satış iadeleri":ReturnList();break;case "Alış iadeleri":PurchaseReturnList();break;case "KDV hesaplama":TaxCalculator();break;case "İşletme kurulumu":DefinitionsPage();break;case "İşletme ve hesap tanımları":DefinitionsPage();break;case "Depolara göre stok":WarehouseInventory();break;case "Kasa / banka hesap hareketleri":FinanceLedger();break;case "Cihaz ayarları":Devices();break;case "Hakkımızda":About();break;case "Üretim kapasitesi ve takvim":CapacityPage();break;case "Muavin / defter hareketleri":BookView();break;case "Hesap sınıfı özeti":FinancialClassView();break;case "Demirbaş ve aylık amortisman":FixedAssetsPage();break;case "KDV değişiklik geçmişi":VatHistoryPage();break;case "Yıl sonu ve zekât":AnnualReviewPage();break;case "Veri yedekleme":BackupView();break;case "Kayıtlı işlem belgeleri":RecordedDocuments();break;case "Hesap hareket özeti":LedgerView();break;case "Yazıcı ve belge ayarları":Devices();break;case "E-belge gönderim altyapısı":EDeliveryInfrastructurePage();break;case "Excel / CSV aktarım":ImportPage();break;case "Lisans ve modüller":LicensePage();break;case "Kullanıcılar ve roller":UsersPage();break;case "İşlem günlüğü":AuditPage();break;case "Açık oturumlar":SessionsPage();break;case "Format ve bilgisayar taşıma yedeği":MigrationPage();break;case "Kasa ve vardiya":ShiftPage();break;case "Resmî e-belge kuyruğu":EDocumentPage();break;default:Register(n);break;}
    }
    private void LegacyLiveSetup09(){
        var p=Page("İşletme ayarları");var name=Field(p,"İşletme adı",data.Business);
        // A blank name raises an exception that the catch turns into a message, so nothing is
        // saved. Otherwise the trimmed name is saved and the home page opens.
        p.Controls.Add(Btn("Kaydet",()=>{try{if(string.IsNullOrWhiteSpace(name.Text))throw new InvalidOperationException("İşletme adı boş olamaz.");data.Business=name.Text.Trim();data.Save(dataFile);Home();}catch(Exception ex){MessageBox.Show(ex.Message);}},true));
        p.Controls.Add(L("",11)); p.Controls.Add(Btn("Yedekleme",BackupView,false));
    }
    /// <summary>
    /// Moves the given tree into a new panel in cell (0,2) and replaces the control at (0,1) with a
    /// plain label. A control must occupy (0,1), because it is disposed without a null check.
    /// </summary>
    void InstallNavigation(TableLayoutPanel layout,TreeView oldTree)
    {
        frame=layout; moduleTree=oldTree; layout.Controls.Remove(oldTree);
        navPanel=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(245,246,246),Margin=Padding.Empty};
        layout.Controls.Add(navPanel,0,2);
        rail=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(6,12,4,0),BackColor=Color.FromArgb(33,43,65)};
        var tips=new ToolTip();
        string[] icons=new[]{"⌂","▦","♙","▤","₺","⚒","⚙"};
        string[] names=new[]{"Çalışma masası","Barkodlu satış","Cari hesaplar","Stok ve ürünler","Kasa hareketleri","Teknik servis","Cihaz ayarları"};
        // icons and names are paired by index, and both arrays hold seven entries.
        for(int i=0;i<names.Length;i++){
            // Copying the caption into a local inside the loop gives each click handler its own
            // caption.
            var name=names[i];
            var item=new MotionButton{Text=icons[i],Width=43,Height=43,AutoSize=false,Margin=new Padding(0,2,0,6),Font=new Font("Segoe UI Symbol",16)};
            item.Click+=(s,e)=>ExecuteWhenIdle(()=>LiveNavigate(name)); tips.SetToolTip(item,name); rail.Controls.Add(item);
        }
        navPanel.Controls.Add(rail);
        // The icon rail is built but starts hidden, and AnimateNavigation keeps it hidden when a
        // toggle finishes.
        rail.Visible=false;
        oldTree.Dock=DockStyle.Fill; navPanel.Controls.Add(oldTree);
        var oldHeader=layout.GetControlFromPosition(0,1); layout.Controls.Remove(oldHeader);oldHeader.Dispose();
        toggle=new MotionButton{Text="☰   Modüller    ‹",Dock=DockStyle.Fill,Margin=new Padding(7,6,7,6),Font=new Font("Segoe UI Semibold",10)};
        toggle.Click+=(s,e)=>ToggleNavigation();
        layout.Controls.Add(new System.Windows.Forms.Label{Text="  MODÜLLER",Dock=DockStyle.Fill,TextAlign=System.Drawing.ContentAlignment.MiddleLeft,ForeColor=ink},0,1);
        // This overrides the Dock and Text set at creation, so the toggle is a fixed-size button
        // that goes first in the toolbar.
        toggle.Dock=DockStyle.None; toggle.Size=new Size(115,34); toggle.Text="☰ Menü";
        tools.Items.Insert(0,new ToolStripControlHost(toggle));
        // The timer fires about every 15 ms and runs only between a toggle and the end of its
        // animation.
        navAnimation=new System.Windows.Forms.Timer{Interval=15};
        navAnimation.Tick+=(s,e)=>AnimateNavigation();
        Disposed+=(s,e)=>{toggle.Dispose();rail.Dispose();navPanel.Dispose();};
        oldTree.ItemHeight=30;
        oldTree.BackColor=Color.FromArgb(245,246,246);
        oldTree.CollapseAll();
        // Only the first two top-level groups start expanded, and only when at least two exist.
        if(oldTree.Nodes.Count>1){oldTree.Nodes[0].Expand();oldTree.Nodes[1].Expand();}
        oldTree.DrawMode=TreeViewDrawMode.OwnerDrawText;
        // Root nodes are drawn as a tinted band with bold text and a bottom rule. Child nodes get
        // a highlight when selected, a diamond for the first child and an arrow for the others.
        oldTree.DrawNode+=(s,e)=>{
            if(e.Node.Parent==null){
                using(var band=new SolidBrush(Color.FromArgb(231,241,246)))e.Graphics.FillRectangle(band,e.Bounds);
                TextRenderer.DrawText(e.Graphics,e.Node.Text,new Font("Segoe UI",9.75f,FontStyle.Bold),new Point(e.Bounds.Left+4,e.Bounds.Top+8),ink);
                using(var line=new Pen(Color.FromArgb(197,218,229)))e.Graphics.DrawLine(line,e.Bounds.Left,e.Bounds.Bottom-1,e.Bounds.Right,e.Bounds.Bottom-1);
                return;
            }
            bool open=(e.State&TreeNodeStates.Selected)!=0;
            Rectangle r=new Rectangle(e.Bounds.Left+4,e.Bounds.Top+3,e.Bounds.Width-8,e.Bounds.Height-6);
            if(open)using(var selected=new SolidBrush(Color.FromArgb(214,232,244)))e.Graphics.FillRectangle(selected,r);
            // Index is the position among siblings, so only each group's first entry gets the
            // diamond.
            string icon=e.Node.Index==0?"◆ ":"› ";
            TextRenderer.DrawText(e.Graphics,icon+e.Node.Text,new Font("Segoe UI",10f,open?FontStyle.Bold:FontStyle.Regular),new Point(e.Bounds.Left+22,e.Bounds.Top+7),open?Color.FromArgb(15,77,110):ink);
        };
    }
    /// <summary>
    /// All menu controls are hidden while the width animates. The button label shows the new state
    /// at once, and clicking again mid-animation only flips the target.
    /// </summary>
    void ToggleNavigation(){navOpen=!navOpen;moduleTree.Visible=false;rail.Visible=false;navPanel.Visible=false;toggle.Text=navOpen?"☰ Menüyü gizle":"☰ Menüyü aç";navAnimation.Start();}
    /// <summary>
    /// Each tick moves the first column 30% of the remaining distance toward 224 or 0. Opening from
    /// 0 gives 67.2, 114.24, 147.17 and so on, and the width snaps to the target once it is within
    /// 2. Only then is the timer stopped and the panel and tree shown again for an open menu.
    /// </summary>
    void AnimateNavigation(){float current=frame.ColumnStyles[0].Width,target=navOpen?224:0,next=current+(target-current)*.30F;if(Math.Abs(target-next)<2){next=target;navAnimation.Stop();rail.Visible=false;navPanel.Visible=navOpen;moduleTree.Visible=navOpen;}frame.ColumnStyles[0].Width=next;}
    void MultiFactorPage(){
        // Every step needs a server session. Any failure, the first mfa-info request included,
        // goes to the catch at the end and shows the help prompt instead of the page.
        try{var info=remote.Require(new ApiRequest{Op="mfa-info"});var p=Page("İki aşamalı doğrulama");
            p.Controls.Add(L(info.MfaEnabled?"Doğrulama açık":"Doğrulama kapalı",18));
            var password=Field(p,"Mevcut parolanız","");password.UseSystemPasswordChar=true;
            // Setup runs in this order. mfa-begin with the typed password returns a key shown
            // read-only, and mfa-enable with the trimmed code returns recovery codes shown in a
            // dialog owned by the setup dialog. Then the setup dialog closes, the license timer
            // stops and remote is cleared before SecureLogin, because the message tells the user
            // that sessions were closed.
            if(!info.MfaEnabled)p.Controls.Add(Btn("Kurulumu başlat",()=>{try{var setup=remote.Require(new ApiRequest{Op="mfa-begin",Password=password.Text});using(var d=Editor("Doğrulayıcı kurulumu")){var f=Flow(d,true);var secret=Field(f,"Kurulum anahtarı (doğrulama uygulamasına girin)",setup.MfaSetupSecret);secret.ReadOnly=true;var code=Field(f,"Doğrulayıcıdaki altı haneli kod","");f.Controls.Add(Btn("Açmayı onayla",()=>{try{var done=remote.Require(new ApiRequest{Op="mfa-enable",MfaCode=code.Text.Trim()});using(var r=Editor("Tek kullanımlık kurtarma kodları")){var list=Flow(r,true);list.Controls.Add(L("Kurtarma kodları: her biri bir kez kullanılır; güvenli yerde saklayın.",10));list.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,Width=560,Height=240,Text=String.Join(Environment.NewLine,done.RecoveryCodes)});list.Controls.Add(Btn("Kaydettim / kapat",r.Close,true));r.ShowDialog(d);}MessageBox.Show("İki aşamalı doğrulama açıldı. Oturumlar kapatıldı; kodla yeniden giriş yapın.");d.Close();StopLicenseTimer();remote=null;SecureLogin();}catch(Exception ex){MessageBox.Show(ex.Message);}},true));d.ShowDialog(this);}}catch(Exception ex){MessageBox.Show(ex.Message);}},true));
            else{var code=Field(p,"Güncel doğrulama veya kurtarma kodu","");code.UseSystemPasswordChar=true;var off=new MfaDisableAction{scope=new MfaPageScope{app=this,password=password},code=code};p.Controls.Add(Btn("Doğrulayarak kapat",off.DisableMfa,false));}
p.Controls.Add(L("",10));}catch(Exception ex){ShowOperationProblem(ex.Message,"Doğrulama için yardım",false);}
    }
    private sealed partial class MfaDisableAction{public MfaPageScope scope;public TextBox code;}
    /// <summary>
    /// Holds the form and its password box together so one object reaches both.
    /// </summary>
    private sealed class MfaPageScope{public App app;public TextBox password;}
    /// <summary>
    /// Local mode always allows reading. A server session needs one of the four listed role names,
    /// matched exactly.
    /// </summary>
    bool CanReadMaterialPlanning{get{return remote==null||new[]{"Yönetici","İşlem görevlisi","Salt okunur","Muhasebe"}.Contains(remote.Role);}}
    /// <summary>
    /// When access is denied, this opens an explanation page and returns false, and callers stop at
    /// once.
    /// </summary>
    bool MaterialPlanningAccess(){
        if(CanReadMaterialPlanning) return true;
        var page=Page("Çok seviyeli malzeme planı");
        page.Controls.Add(L("Malzeme planı için yönetici, işlem, salt okunur veya muhasebe yetkisi gerekli. Üretim verileri değiştirilmedi.",14));
        return false;
    }
    void ShowMultiLevelPlan(string id){
        if(!MaterialPlanningAccess())return;
        MultiLevelMaterialPlan report;
        // Local mode builds the plan from the data; a session asks the server for production-plan
        // with the job key. A null plan is treated like any other failure.
        try{report=remote==null?data.MultiLevelPlan(id):remote.Require(new ApiRequest{Op="production-plan",ProductionJobKey=id}).MaterialPlanning;if(report==null)throw new InvalidOperationException("Malzeme planı alınamadı.");RenderMultiLevelPlan(report);}
        catch(Exception ex){var failed=Page("Malzeme planı alınamadı");if(tabs.SelectedTab!=null)tabs.SelectedTab.Tag=new MaterialPlanningPageReference{Job=id};failed.Controls.Add(L("Plan yüklenemedi; stok ve mali kayıtlar değiştirilmedi.\n"+ex.Message,12));failed.Controls.Add(Btn("Yeniden dene",()=>ShowMultiLevelPlan(id),true));failed.Controls.Add(Btn("İş emirlerine dön",ProductionPage,false));return;}
    }
    void RenderMultiLevelPlan(MultiLevelMaterialPlan report){
        // Access is checked again here too, so a direct call is gated the same way as one through
        // ShowMultiLevelPlan.
        if(!MaterialPlanningAccess())return;
        var p=Page("Çok seviyeli plan / "+report.Job);if(tabs.SelectedTab!=null)tabs.SelectedTab.Tag=new MaterialPlanningPageReference{Job=report.Job};p.Controls.Add(L("Depo: "+report.Depot+" · Hedef: "+BusinessData.BusinessDay(report.Due).ToString("dd.MM.yyyy")+" · "+report.Rows.Count+" ihtiyaç satırı",13));p.Controls.Add(L("",10));
                var needs=Table(new[]{"Seviye","Ürün kodu","Ürün","Birim","Reçete sürümü","Brüt ihtiyaç","Stoktan kullanım","Üretim önerisi","Satın alma önerisi"},300);needs.Name="multiLevelNeeds";
                // The needs grid and the stock grid below both draw from report.Rows, one grid row
                // per plan row. A missing unit shows as Adet, and recipe version 0 shows as a
                // dash.
                foreach(var row in report.Rows)needs.Rows.Add(row.Level,row.Item,row.Name,row.Unit??"Adet",row.RecipeVersion==0?"—":"v"+row.RecipeVersion,row.Required,row.UseStock,row.Produce,row.Purchase);
                needs.Columns[2].FillWeight=190;p.Controls.Add(needs);
                var stock=Table(new[]{"Ürün kodu","Ürün","Normal sarf","Fire ihtiyacı","Depo stoğu","Kalite blokesi","Diğer emir rezervi","Kullanılabilir"},210);stock.Name="multiLevelStocks";
                foreach(var row in report.Rows)stock.Rows.Add(row.Item,row.Name,row.Normal,row.Waste,row.OnHand,row.Blocked,row.OtherReserved,row.Available);
                stock.Columns[1].FillWeight=190;p.Controls.Add(stock);
                p.Controls.Add(L("",10));var actions=new FlowLayoutPanel{Width=1000,Height=110};
                // Recalculating goes through ShowMultiLevelPlan, so the fetch, the error page and
                // the access check all run again.
                actions.Controls.Add(Btn("Güncel planı hesapla",()=>ShowMultiLevelPlan(report.Job),true));
                actions.Controls.Add(Btn("CSV ihtiyaç önerileri",()=>ExportGrid(needs,"cok-seviyeli-malzeme"),false));actions.Controls.Add(Btn("CSV stok ve rezervler",()=>ExportGrid(stock,"malzeme-stok-rezerv"),false));
                // The purchase button appears only in local mode or for the Yönetici role, and
                // only when at least one row needs a purchase.
                if((remote==null||remote.Role=="Yönetici")&&report.Rows.Any(x=>x.Purchase>0))actions.Controls.Add(Btn("Eksiklerden alış talebi hazırla",()=>MaterialPurchaseEditor(report),false));
                actions.Controls.Add(Btn("İş emirlerine dön",ProductionPage,false));p.Controls.Add(actions);
    }
    void MaterialPurchaseEditor(MultiLevelMaterialPlan shown){
        if(remote!=null&&remote.Role!="Yönetici"){MessageBox.Show("Satın alma talebi yönetici gerektirir.");return;}
        try{
            // A session reloads the data first. The plan is then computed again locally and
            // compared with the shown plan by Fingerprint. On any difference the plan page is
            // refreshed and no draft is opened, so the quantities used are never out of date.
            if(remote!=null)LoadRemote();var current=data.MultiLevelPlan(shown.Job);if(current.Fingerprint!=shown.Fingerprint){ShowMultiLevelPlan(shown.Job);MessageBox.Show("İhtiyaç planı değişmiş. Güncel miktarları kontrol edip tekrar deneyin.");return;}
            using(var d=Editor("Eksik hammaddelerden satın alma talebi")){
                var p=Flow(d,true);
                var number=Field(p,"Talep numarası",PlanNumber("MRP"));
                // Only parties of type Tedarikçi or Hizmet sağlayıcı can be picked, each listed as
                // "Id | Name".
                var supplier=Select(p,"Bu talebin tedarikçisi",data.Parties.Where(x=>x.Type=="Tedarikçi"||x.Type=="Hizmet sağlayıcı").Select(x=>x.Id+" | "+x.Name).ToArray());
                // Lines come from the recomputed plan, not the shown one, and only rows with a
                // purchase quantity above zero are included.
                var lines=Table(new[]{"Ürün kodu","Ürün","Birim","Talep miktarı"},260);foreach(var row in current.Rows.Where(x=>x.Purchase>0))lines.Rows.Add(row.Item,row.Name,row.Unit??"Adet",row.Purchase);p.Controls.Add(lines);p.Controls.Add(L("",11));
                // The save action is given the dialog, the current plan, the form, the shown plan
                // and the two input controls, so the save button can work on them after this
                // method has built the dialog.
                var save=new PurchaseSaveAction{dialogHolder=new PurchaseDialog{dialog=d},planState=new PurchasePlanState{current=current},context=new PurchaseEditorContext{owner=this,shown=shown},number=number,supplier=supplier};
                p.Controls.Add(Btn("Taslak alış talebini kaydet",save.Save,true));d.ShowDialog(this);}
        }catch(Exception ex){MessageBox.Show(ex.Message,"Malzeme satın alma talebi");}
    }
    void GuidedHelp()
    {
        // Opens the help with an empty search, which lists whatever OfflineGuidance.Search returns
        // for an empty query.
        GuidedHelpFor("");
    }

    void GuidedHelpFor(string initialSearch)
    {
        using(var f=new System.Windows.Forms.Form{Text="Adım adım rehber — İnternetsiz yardım",Size=new System.Drawing.Size(960,760),MinimumSize=new System.Drawing.Size(720,560),StartPosition=FormStartPosition.CenterParent,Font=this.Font})
        {
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(15)};
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,55));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,35));
            // The two percent rows share the height left after the fixed rows, 35 to 65, between
            // the topic list and the details.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,35));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,65));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
            f.Controls.Add(layout);
            layout.Controls.Add(new System.Windows.Forms.Label{Text="Ne yapmak istiyorsunuz? İşlem, hata sözcüğü veya rehber kodunu arayın. Bu yardım internetsiz çalışır; otomatik işlem yapmaz.",Dock=DockStyle.Fill},0,0);
            var search=new System.Windows.Forms.TextBox{Dock=DockStyle.Fill};layout.Controls.Add(search,0,1);
            var topics=new System.Windows.Forms.ListBox{Dock=DockStyle.Fill,DisplayMember="Title"};layout.Controls.Add(topics,0,2);
            var details=new System.Windows.Forms.TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White};layout.Controls.Add(details,0,3);
            var manual=new System.Windows.Forms.Button{Text="Ayrıntılı kullanım kılavuzunu aç",AutoSize=true};manual.Click+=(s,e)=>OpenCustomerGuide("");layout.Controls.Add(manual,0,4);
            Action refresh=()=>{
                var query=(search.Text??"").Trim();topics.Items.Clear();
                foreach(var item in OfflineGuidance.Search(query))topics.Items.Add(item);
                // Selecting the first result raises SelectedIndexChanged, which fills the details.
                // With no results, the details show the hint instead.
                if(topics.Items.Count>0)topics.SelectedIndex=0;else details.Text="Aranan konu yok. Geçerli bir işlem, belge, barkod, hesap planı, raporlama, sunucu, mobil veya güvenlik sözcüğü deneyin.";
            };
            // Anything selected that is not a GuidanceTopic clears the details.
            topics.SelectedIndexChanged+=(s,e)=>{var item=topics.SelectedItem as GuidanceTopic;details.Text=item==null?"":OfflineGuidance.Explain(item)+Environment.NewLine+Environment.NewLine+"Rehber kodu: "+item.Id+Environment.NewLine+"Destek eki: Ticari cihaz kayıtsızlığından bağımsız çalışır.";};
            // The handler is attached first, then refresh runs once for the empty box. Setting the
            // text starts a second refresh only when initialSearch is not empty.
            search.TextChanged+=(s,e)=>refresh();refresh();search.Text=initialSearch??"";
            f.ShowDialog(this);
        }
    }
    OfflineQueueStore OfflineQueue(){
        // The queue is tied to a server identity, so local mode cannot open one.
        if(remote==null)throw new InvalidOperationException("Kuyruk için doğrulanmış sunucu oturumu gerekli.");
        string key=OfflineQueueStore.Identity(remote.Profile.Fingerprint,remote.Profile.Tenant,remote.Name);
        // A sandbox keeps its queue folder next to the data file; otherwise the folder sits next
        // to the profile file.
        string folder=sandbox?Path.Combine(Path.GetDirectoryName(dataFile),"OfflineQueue"):Path.Combine(Path.GetDirectoryName(profileFile),"OfflineQueue");
        // The file name is a hash of the identity key, so each profile, tenant and user
        // combination gets its own file, and the key itself is also passed to the store.
        return new OfflineQueueStore(Path.Combine(folder,HashPreference(key)+".bin"),key);
    }
}
