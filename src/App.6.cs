using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

partial class App
{
    void EDeliveryInfrastructurePage()
    {
        if (!EDocumentAdmin()) return; var page = Page("E-belge gönderim altyapısı"); page.Controls.Add(L("",17));
        page.Controls.Add(L("",11)); var grid=Table(new[]{"Bileşen","Durum"},265);
        grid.Rows.Add("Erişim bilgileri","İşletme + sağlayıcı + test/canlı ortamına özel Windows DPAPI kasası");
        grid.Rows.Add("Gönderim kuyruğu","Kalıcı kayıt; aynı belgeye tek anahtar; belirsiz yanıtı sorgulama");
        grid.Rows.Add("İptal talebi","Sağlayıcı uygunluk kontrolü, ayrı tekrar anahtarı ve durum sorgusu");
        grid.Rows.Add("Özgün dosya arşivi","Şifreli saklama ve SHA-256 bütünlük kontrolü; mali mühür doğrulaması değildir");
        grid.Rows.Add("Taşınabilir arşiv yedeği","Ana, otomatik ve tam taşıma yedeğine dahil; API erişim bilgisi taşınmaz");
        grid.Rows.Add("Şema kontrol kapısı","Yerel şema yoksa geçirmez; resmî şema paketi ve iş kuralları henüz bağlı değil");
        grid.Rows.Add("GİB/entegratör bağlantısı","YOK — gerçek belge gönderimi yapılamaz");
        grid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;
        grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;grid.Columns[0].FillWeight=30;grid.Columns[1].FillWeight=70;
        page.Controls.Add(grid);
        var demo=Btn("Yerel akışı dene — resmî işlem yapmaz",delegate{if(!sandbox)MessageBox.Show("Yerel simülasyon yalnız ayrı --demo alanında kullanılabilir.");
            else try{EDeliveryLocalDemo p=new EDeliveryLocalDemo();EDeliveryStore st=new EDeliveryStore(Path.Combine(Path.GetDirectoryName(dataFile),"EDeliverySimulation"),"__LOCAL_DEMO_ONLY__",p.Id,true);
                if(!st.HasCredential)st.SetCredential(WireJson.Random());EDeliveryCoordinator co=new EDeliveryCoordinator(st,"__LOCAL_DEMO_ONLY__",p,false);
                EDocumentRecord d=new EDocumentRecord{Id="LOCAL-DEMO-"+Guid.NewGuid().ToString("N"),Kind="e-Fatura",State="Hazır"};
                EDeliveryRecord r=co.Prepare(d,"<LOCAL-DEMO-NOT-OFFICIAL/>"),s=co.Send(r.Id),q=co.Query(r.Id),a=co.Archive(r.Id);
                MessageBox.Show("YEREL TEST — GİB'E GÖNDERİLMEDİ\n\nKuyruk: "+r.State+"\nGönderim simülasyonu: "+s.State+"\nSonuç simülasyonu: "+q.State+"\nÖrnek arşiv SHA-256: "+a.OriginalHash+
                    "\n\nBu işlem işletmenizin satış/stok verisini değiştirmedi. Dosyalar yalnız ayrı deneme klasöründe.","Yerel altyapı testi");
            }catch(Exception){MessageBox.Show("Yerel test tamamlanamadı. Windows kullanıcı şifreleme profiline erişim ve deneme klasörü yazma iznini kontrol edin. Gerçek gönderim yapılmadı.");}},false);
        demo.Enabled=sandbox;page.Controls.Add(demo);
        page.Controls.Add(Btn("E-belge hazırlık merkezine dön",EDocumentPage,false)); page.Controls.Add(L("",10));
        Action fit=null;fit=delegate{int inner=Math.Max(360,page.ClientSize.Width-Padding.Left-Padding.Right-70),n=grid.Columns.Count;if(n>0){int first=Math.Max(145,Math.Min(220,inner/4));grid.Columns[0].Width=first;grid.Columns[1].Width=inner-first;}
            foreach(Control c in page.Controls){Label lb=c as Label;if(lb!=null)lb.MaximumSize=new Size(inner,0);else if(c is FlowLayoutPanel||c is Button||c is DataGridView)c.Width=inner;}};
        page.SizeChanged+=(sender,e)=>fit();page.Layout+=(sender,e)=>fit();fit();page.PerformLayout();
    }
    static string DeliveryLabel(string value)
    {
        switch(value){case "Queued":return "Kuyrukta";case "Sending":return "Gönderiliyor";case "Unknown":return "Sonuç belirsiz";case "Pending":return "Yanıt bekliyor";
            case "Accepted":return "Kabul edildi";case "Rejected":return "Reddedildi";case "Withdrawn":return "Geri çekildi";case "Cancelled":return "İptal onaylı";case "None":return "Yok";default:return value;}
    }
    void EDeliveryServerPage() { if(!EDocumentAdmin())return; if(remote==null){EDeliveryInfrastructurePage();return;}
        try{EDeliveryServiceInfo info=remote.Require(new ApiRequest{Op="edoc-info"}).DeliveryInfo;RenderEDeliveryServerPage(info);}
        catch(Exception x){ShowOperationProblem(x.Message,"Gönderim kuyruğu — ana sunucuyu da güncelleyin",false);} }
    void RenderEDeliveryServerPage(EDeliveryServiceInfo info)
    {
        var f=Page("E-belge gönderim kuyruğu");f.Controls.Add(L(info.Providers.Length==0?"Sağlayıcı adaptörü yok — gerçek gönderim kapalı":"Sunucuya kayıtlı sağlayıcılar — sonuçlar için Yenile",16));f.Controls.Add(L("",10));
        var provider=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=320};provider.Items.AddRange(info.Providers);if(provider.Items.Count>0)provider.SelectedIndex=0;f.Controls.Add(provider);
        var series=new TextBox{Text="YTF",Width=100};var year=new NumericUpDown{Minimum=2010,Maximum=2100,Value=DateTime.Today.Year,Width=100};var numbers=new FlowLayoutPanel{AutoSize=true};
        numbers.Controls.Add(L("",10));numbers.Controls.Add(series);numbers.Controls.Add(year);f.Controls.Add(numbers);
        var g=Table(new[]{"Kuyruk kimliği","Taslak","Durum","İptal","Arşiv"},210);Action fill=delegate{g.Rows.Clear();string p=SelectedCombo(provider);foreach(EDeliveryRecord r in info.Records)if(r.Provider==p)g.Rows.Add(r.Id,r.DraftId,DeliveryLabel(r.State),DeliveryLabel(r.CancellationState),r.OriginalArchived?"Var":"Yok"+(remote.DpapiBacked?"":" — sunucuda koruma yok"));g.ClearSelection();g.CurrentCell=null;};
        provider.SelectedIndexChanged+=(sender,e)=>fill();fill();f.Controls.Add(g);
        Func<EDeliveryRecord> selected=delegate{if(g.SelectedRows.Count!=1)return null;string id=Text(g.SelectedRows[0],0),provider2=SelectedCombo(provider);return info.Records.FirstOrDefault(r=>r.Id==id&&r.Provider==provider2);};
        Action<string> operation=delegate(string op){EDeliveryRecord r=selected();if(r==null){MessageBox.Show("Kuyruktan bir gönderim seçin.");return;}if(Info("Bu gönderim kuyruğu işlemi gerçek sağlayıcıya bağlanabilir. Devam edilsin mi?")!=DialogResult.Yes)return;
            try{remote.Require(new ApiRequest{Op=op,Provider=r.Provider,Id=r.Id});EDeliveryServerPage();}catch(Exception x){ShowOperationProblem(x.Message,"Sağlayıcı işlemi tamamlanamadı",false);}};
        FlowLayoutPanel bar=new FlowLayoutPanel{AutoSize=true,WrapContents=true};
        bar.Controls.Add(Btn("Sunucu erişim bilgileri",delegate{EDeliverySecretEditor(SelectedCombo(provider));},false));
        bar.Controls.Add(Btn("Hazır taslağı kuyruğa al",delegate{EDocumentRecord d=g.SelectedRows.Count==1?data.EDocuments.FirstOrDefault(x=>x.Id==Text(g.SelectedRows[0],1)):null;
            if(d==null){MessageBox.Show("Listeden bir hazır taslak seçin; yalnız imzasız taslak XML'i kuyruklanır.");return;}
            try{remote.Require(new ApiRequest{Op="edoc-prepare",Provider=SelectedCombo(provider),DocumentId=d.Id});EDeliveryServerPage();}catch(Exception x){ShowOperationProblem(x.Message,"Taslak kuyruğa alınamadı",false);}},false));
        foreach(Tuple<string,string> item in new[]{Tuple.Create("Gönderimi planla","edoc-send"),Tuple.Create("Durumu sorgula","edoc-query"),Tuple.Create("Gönderilmeden geri çek","edoc-withdraw"),
            Tuple.Create("İptal talebi","edoc-cancel"),Tuple.Create("İptal durumunu sorgula","edoc-cancel-query"),Tuple.Create("Özgün belgeyi arşive al","edoc-archive")})
        { string op=item.Item2;Button b=Btn(item.Item1,delegate{operation(op);},false);b.Tag=op;bar.Controls.Add(b); }
        Button localExport=Btn("Özgün dosyayı kaydet",delegate{EDeliveryRecord rr=selected();if(rr==null){MessageBox.Show("Bir gönderim seçin.");return;}
            try{ApiResponse res=remote.Require(new ApiRequest{Op="edoc-export-local",Provider=rr.Provider,Id=rr.Id});if(!res.HasLocal){MessageBox.Show("Bu kayıt için sunucuda özgün dosya yok.");return;}
                using(SaveFileDialog d=new SaveFileDialog{Title="Özgün e-belge dosyasını kaydet",Filter="XML belgesi|*.xml|Tüm dosyalar|*.*",OverwritePrompt=true,FileName=SafeFileName(rr.FileName,"edoc-özgün","xml")})if(d.ShowDialog(this)==DialogResult.OK)File.WriteAllBytes(d.FileName,res.FileBytes);}catch(Exception x){ShowOperationProblem(x.Message,"Özgün dosya alınamadı",false);}},false);
        localExport.Tag="local-export";bar.Controls.Add(localExport);foreach(Control c in bar.Controls)c.Enabled=info.Providers.Length>0;
        Action updateActions=delegate{EDeliveryRecord r=selected();bool canCancel=r!=null&&r.State=="Accepted"&&r.CancellationState=="None",download=r!=null&&r.OriginalArchived;
            foreach(Control c in bar.Controls){ string op=c.Tag as string;if(op==null||op=="local-export")continue;else if(op=="edoc-cancel")c.Enabled=canCancel;else if(op=="edoc-cancel-query")c.Enabled=r!=null&&r.CancellationState=="Sent";else if(op=="edoc-withdraw")c.Enabled=r!=null&&r.State=="Queued"&&r.AcceptedAtUtc==default(DateTime);else c.Enabled=r!=null; }localExport.Enabled=download;};
        g.SelectionChanged+=(sender,e)=>updateActions();bar.Controls.Add(Btn("Yenile",delegate{EDeliveryServerPage();},false));updateActions();f.Controls.Add(bar);f.Controls.SetChildIndex(bar,4);
        f.Controls.Add(L("",10));Action fit=delegate{int inner=Math.Max(420,f.ClientSize.Width-Padding.Left-Padding.Right-70),n=g.Columns.Count;if(n>0){g.Columns[0].Width=Math.Max(240,Math.Min(320,inner/6));g.Columns[1].Width=Math.Max(190,Math.Min(260,inner/7));g.Columns[2].Width=Math.Max(120,Math.Min(150,inner/9));g.Columns[3].Width=g.Columns[0].Width;g.Columns[4].Width=Math.Max(100,Math.Min(120,inner/12));}
            foreach(Control c in f.Controls){Label lb=c as Label;if(lb!=null)lb.MaximumSize=new Size(inner,0);else if(c is FlowLayoutPanel||c is Button||c is DataGridView)c.Width=inner;}};f.SizeChanged+=(sender,e)=>fit();fit();
    }
    bool EDocumentAdmin() { if(remote!=null&&(remote.Current==null||remote.Current.PreparationSchema<1)){MessageBox.Show("Bu özellik için ana sunucu da hazırlık sürümüne güncellenmeli. Eski sunucuya e-belge verisi gönderilmedi.");return false;} if(remote!=null&&remote.Role!="Yönetici"){MessageBox.Show("E-belge hazırlığı için yönetici oturumu gerekli.");return false;} return sandbox||remote!=null; }

    void EDocumentPage()
    {
        if(!EDocumentAdmin())return;
        var f=Page("E-belge hazırlık merkezi");
        f.Controls.Add(L("-",17));
        f.Controls.Add(L("",11));
        var grid=Table(new[]{"Kimlik","Tür","Kaynak satış","Durum","Tutar (TL)"},240);
        foreach(EDocumentRecord d in data.EDocuments){var x=WireJson.Decode<EInvoiceDraft>(d.Snapshot); grid.Rows.Add(d.Id,d.Kind,d.Source,d.State,x.Gross.ToString("N2"));}
        f.Controls.Add(grid);
        Func<EDocumentRecord> selected=delegate{return grid.SelectedRows.Count==1?data.EDocuments.FirstOrDefault(x=>x.Id==Text(grid.SelectedRows[0],0)):null;};
        var bar=new FlowLayoutPanel{AutoSize=true,WrapContents=true,MaximumSize=new Size(1050,0)};
        bar.Controls.Add(Btn("İşletme / sağlayıcı bilgisi",EDocumentSettingsEditor,false));
        bar.Controls.Add(Btn("Gönderim altyapısı",EDeliveryInfrastructurePage,false));
        bar.Controls.Add(Btn("Gönderim kuyruğu",EDeliveryServerPage,false));
        bar.Controls.Add(Btn("E-belge kullanım kılavuzu",delegate{string p=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"E-BELGE-KULLANIM-KILAVUZU.html");if(File.Exists(p))System.Diagnostics.Process.Start(p);else MessageBox.Show("E-BELGE-KULLANIM-KILAVUZU.html dosyasını program klasöründe bulabilirsiniz.");},false));
        bar.Controls.Add(Btn("Satıştan taslak oluştur",EDocumentNew,true));
        bar.Controls.Add(Btn("Ön kontrol / önizleme",delegate{EDocumentRecord d=selected();if(d!=null)EDocumentPreviewEditor(d.Id);},false));
        bar.Controls.Add(Btn("İmzasız UBL / XSD kontrolü",delegate{EDocumentRecord d=selected();if(d!=null)EDocumentXmlValidation(d.Id);},false));
        bar.Controls.Add(Btn("Belge / sevk bilgileri",delegate{EDocumentRecord d=selected();if(d!=null)EDocumentShipmentEditor(d.Id);},false));
        bar.Controls.Add(Btn("Hazır olarak işaretle",delegate{EDocumentRecord d=selected();if(d!=null){if(Info("Bu taslak ön kontrolden geçmişse kilitlenip GİB düzenleme arayüzüne gönderilecek. Ön kontrol başarısızsa işlem durur. Geri alma için arayüz yok. Devam edilsin mi?")!=DialogResult.Yes)return;
            try{if(remote!=null)remote.Require(new ApiRequest{Op="edoc-state",DocumentId=d.Id,State="Hazır",Now=Stamp()});else data.ChangeEDocumentState(d.Id,"Hazır");SaveData();EDocumentPage();}catch(Exception x){ShowOperationProblem(x.Message,"Hazır işaretlenemedi",false);}}},false));
        bar.Controls.Add(Btn("Taslak kullanımından vazgeç",delegate{EDocumentRecord d=selected();if(d!=null){if(string.IsNullOrWhiteSpace(InputText("Kullanımdan vazgeçme gerekçesi","Kısıtlı taslak kilidini kaldırmak için gerekçenizi girin:")))return;
            try{if(remote!=null)remote.Require(new ApiRequest{Op="edoc-state",DocumentId=d.Id,State="Taslak",Now=Stamp()});else data.ChangeEDocumentState(d.Id,"Taslak");SaveData();EDocumentPage();}catch(Exception x){ShowOperationProblem(x.Message,"İşaret kaldırılamadı",false);}}},false));
        bar.Controls.Add(Btn("Hazırlık XML dışa aktar",delegate{EDocumentRecord d=selected();if(d!=null)EDocumentExport(d.Id);},false));
        Button send=Btn("GİB'e gönder — bağlantı yok",delegate{},false);send.Enabled=false;bar.Controls.Add(send);
        f.Controls.Add(bar);f.Controls.Add(L("",10));
        var history=Table(new[]{"UTC tarih","Kullanıcı","Belge","İşlem"},180);
        foreach(EDocumentEvent e in data.EDocumentHistory.OrderByDescending(x=>x.Utc))history.Rows.Add(e.Utc.ToString("dd.MM.yyyy HH:mm:ss"),e.Actor,e.Document,e.Action);
        f.Controls.Add(history);f.Controls.SetChildIndex(bar,4);grid.Height=180;history.Height=150;f.Padding=new Padding(14);foreach(Label l in f.Controls.OfType<Label>())l.Margin=new Padding(6,5,6,5);
        Action fit = delegate {
            int inner = Math.Max(360, f.ClientSize.Width - Padding.Left - Padding.Right - 70), n = grid.Columns.Count; if (n > 0) { int w = Math.Max(90, Math.Min(160, inner / 7)); grid.Columns[0].Width = Math.Max(200, Math.Min(300, inner / 6)); for (int i = 1; i < n; i++) grid.Columns[i].Width = w; } int innerH = Math.Max(300, f.ClientSize.Height - Padding.Top - Padding.Bottom - 110), h1 = Math.Min(245, Math.Max(155, innerH * 2 / 5)); grid.Height = h1; history.Height = Math.Min(205, Math.Max(135, innerH - h1 - 18)); foreach (Control c in f.Controls) { Label lb = c as Label; if (lb != null) lb.MaximumSize = new Size(inner, 0); else if (c is FlowLayoutPanel || c is Button || c is DataGridView) c.Width = inner; }
        }; f.SizeChanged += (sender, e) => fit(); fit();
    }
    void EDocumentSettingsEditor()
    {
        if(!EDocumentAdmin())return;Form d=Editor("E-belge işletme bilgileri");try{FlowLayoutPanel p=Flow(d,true);EDocumentSettings s=data.EDocumentSettings;
        var name=Field(p,"Ticari unvan",s.LegalName);var tax=Field(p,"VKN / TCKN",s.TaxNumber);var office=Field(p,"Vergi dairesi",s.TaxOffice);var address=Field(p,"Adres",s.Address);
        var city=Field(p,"İl",s.City);var district=Field(p,"İlçe",s.District);var given=Field(p,"Şahıs işletmesi sahibi adı (TCKN için)",s.GivenName);
        var family=Field(p,"Şahıs işletmesi sahibi soyadı",s.FamilyName);var provider=Field(p,"Planlanan entegratör (isteğe bağlı)",s.ProviderName);
        p.Controls.Add(L("",10));p.Controls.Add(Btn("Kaydet",delegate{try{Action edit=delegate{data.EDocumentSettings=new EDocumentSettings{LegalName=name.Text,TaxNumber=tax.Text,TaxOffice=office.Text,Address=address.Text,City=city.Text,District=district.Text,GivenName=given.Text,FamilyName=family.Text,ProviderName=provider.Text};data.EDocumentHistory.Add(new EDocumentEvent{Utc=DateTime.UtcNow,Actor=operatorName,Document="İşletme",Action="E-belge işletme bilgileri güncellendi"});};if(remote!=null)remote.Require(new ApiRequest{Op="edoc-settings",Settings=new EDocumentSettings{LegalName=name.Text,TaxNumber=tax.Text,TaxOffice=office.Text,Address=address.Text,City=city.Text,District=district.Text,GivenName=given.Text,FamilyName=family.Text,ProviderName=provider.Text},Now=Stamp()});else edit();SaveData();d.Close();MessageBox.Show("İşletme bilgileri kaydedildi. Bu bilgiler ayrı e-belge kitaplığındadır.");}catch(Exception x){ShowOperationProblem(x.Message,"Kaydedilemedi",false);}},true));
        FitElectronicEditor(p);d.ShowDialog(this);}finally{if(d!=null)d.Dispose();}
    }
    void EDocumentNew()
    {
        if(!EDocumentAdmin())return;var rows=data.Entries.Where(x=>!x.Cancelled&&(x.Type=="Satış"||x.Type=="Alış iadesi")).Select(x=>new {x.Type,Key=string.IsNullOrEmpty(x.Group)?x.Id:x.Group}).Distinct().ToArray();
        string[] names=rows.Select(x=>x.Type+" / "+x.Key).ToArray();if(names.Length==0){MessageBox.Show("Önce kayıtlı bir satış gerekli.");return;}
        Form d=Editor("E-belge taslağı");try{FlowLayoutPanel p=Flow(d,true);var source=Select(p,"Kaynak satış / alış iadesi",names);var kind=Select(p,"Belge türü",BusinessData.EDocumentKinds);p.Controls.Add(L("",10));p.Controls.Add(Btn("Taslağı oluştur",delegate{try{string key=rows[source.SelectedIndex].Key;if(remote!=null)remote.Require(new ApiRequest{Op="edoc-new",EDocumentKind=kind.Text,EntryGroup=key,Now=Stamp()});else data.AddEDocument(kind.Text,key);SaveData();d.Close();EDocumentPage();}catch(Exception x){MessageBox.Show(x.Message);}},true));
        FitElectronicEditor(p);d.ShowDialog(this);}finally{if(d!=null)d.Dispose();}
    }
    void EDocumentShipmentEditor(string id)
    {
        EDocumentRecord r=data.EDocuments.Single(x=>x.Id==id);if(r.State!="Taslak"){MessageBox.Show("Yalnız taslak ayrıntıları düzenlenebilir.");return;}
        Form d=Editor("Belge ve sevk bilgileri");try{FlowLayoutPanel p=Flow(d,true);var address=Field(p,"Teslimat adresi",r.ShipmentAddress);var vehicle=Field(p,"Taşıt / plaka",r.Vehicle);var driver=Field(p,"Taşıyıcı / sürücü",r.Driver);
        var given=Field(p,"Müşteri adı (TCKN için)",r.BuyerGivenName);var family=Field(p,"Müşteri soyadı (TCKN için)",r.BuyerFamilyName);UblDraftMetadata m=r.Ubl??new UblDraftMetadata();
        var profile=Select(p,"Belge profili",r.Kind=="e-Fatura"?new[]{"TEMELFATURA","TICARIFATURA"}:new[]{r.Kind=="e-Arşiv"?"EARSIVFATURA":"TEMELIRSALIYE"});if(profile.Items.Contains(m.Profile))profile.SelectedItem=m.Profile;
        var invoiceType=Select(p,"Fatura türü",new[]{"SATIS","ISTISNA","IADE"});invoiceType.SelectedItem=string.IsNullOrEmpty(m.InvoiceType)?(r.SourceType=="Alış iadesi"?"IADE":"SATIS"):m.InvoiceType;
        DateTimePicker issued=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy HH:mm",Width=220,Value=m.IssueDate==default(DateTime)?DateTime.Today:m.IssueDate};p.Controls.Add(L("",10));p.Controls.Add(issued);
        var reference=Field(p,"Asıl fatura / irsaliye referans numarası",m.ReferenceNumber);var referenceDate=Field(p,"Referans tarihi (yyyy-MM-dd)",m.ReferenceDate);var driverFirst=Field(p,"Sürücü adı",m.DriverFirstName);var driverLast=Field(p,"Sürücü soyadı",m.DriverLastName);var driverId=Field(p,"Sürücü kimlik alanı",m.DriverIdentity);
        var note=Field(p,"Not",r.Note);var zero=Field(p,"%0 KDV neden kodu (varsa)",r.ZeroTaxCode);var zeroReason=Field(p,"%0 KDV neden açıklaması",r.ZeroTaxReason);p.Controls.Add(L("",10));p.Controls.Add(L("",10));
        DateTimePicker t=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy HH:mm",Width=220,ShowCheckBox=true,Checked=r.ShipmentUtc!=default(DateTime),Value=r.ShipmentUtc==default(DateTime)?DateTime.Now:r.ShipmentUtc.ToLocalTime()};
        p.Controls.Add(t);p.Controls.Add(Btn("Kaydet",delegate{try{
            EDocumentMetadata meta=new EDocumentMetadata{ShipmentAddress=address.Text,Vehicle=vehicle.Text,Driver=driver.Text,BuyerGivenName=given.Text,BuyerFamilyName=family.Text,
                Profile=profile.Text,InvoiceType=invoiceType.Text,IssueUtc=issued.Value.ToUniversalTime(),ReferenceNumber=reference.Text,ReferenceDate=referenceDate.Text,
                DriverFirstName=driverFirst.Text,DriverLastName=driverLast.Text,DriverIdentity=driverId.Text,Note=note.Text,ZeroTaxCode=zero.Text,ZeroTaxReason=zeroReason.Text,
                ShipmentUtc=t.Checked?t.Value.ToUniversalTime():default(DateTime)};
            if(remote!=null)remote.Require(new ApiRequest{Op="edoc-metadata",DocumentId=id,Metadata=meta,Now=Stamp()});else
            { r.ShipmentAddress=meta.ShipmentAddress;r.Vehicle=meta.Vehicle;r.Driver=meta.Driver;r.BuyerGivenName=meta.BuyerGivenName;r.BuyerFamilyName=meta.BuyerFamilyName;r.Note=meta.Note;r.ZeroTaxCode=meta.ZeroTaxCode;r.ZeroTaxReason=meta.ZeroTaxReason;r.ShipmentUtc=meta.ShipmentUtc;r.Ubl=new UblDraftMetadata{Profile=meta.Profile,InvoiceType=meta.InvoiceType,IssueDate=meta.IssueUtc.ToLocalTime(),ReferenceNumber=meta.ReferenceNumber,ReferenceDate=meta.ReferenceDate,DriverFirstName=meta.DriverFirstName,DriverLastName=meta.DriverLastName,DriverIdentity=meta.DriverIdentity};
                try{WireJson.Decode<EInvoiceDraft>(r.Snapshot);}catch(Exception){throw new ArgumentException("Taslak bilgileri okunamıyor. Yeniden denemek için aynı satış için yeni taslak oluşturun.");}
                data.EDocumentHistory.Add(new EDocumentEvent{Utc=DateTime.UtcNow,Actor=operatorName,Document=id,Action="Belge ve sevk bilgileri güncellendi"});}
            SaveData();d.Close();EDocumentPage();}catch(Exception x){MessageBox.Show(x.Message);}},true));
        FitElectronicEditor(p);d.ShowDialog(this);}finally{if(d!=null)d.Dispose();}
    }
    void FitElectronicEditor(FlowLayoutPanel panel)
    {
        bool fitting = false; Action fit = null;
        fit = delegate { if (fitting) return;fitting = true; int inner = Math.Max(440, panel.ClientSize.Width - panel.Padding.Left - panel.Padding.Right), width = Math.Min(600, inner); panel.SuspendLayout(); foreach (Control child in panel.Controls) { if (child is Label) child.MaximumSize = new Size(width, 0); else if (child is TextBox || child is ComboBox || child is DateTimePicker) child.Width = Math.Min(340, width); else if (child is FlowLayoutPanel || child is Button) child.Width = width; } panel.ResumeLayout(); panel.PerformLayout(); fitting = false; };
        panel.SizeChanged += (sender, e) => fit();
        fit();
    }
    void FixedAssetsPage()
    {
        var f=Page("Demirbaş ve aylık amortisman");f.Controls.Add(L("",11));
        var grid=Table(new[]{"Kimlik","Demirbaş","Edinim","Başlangıç ayı","Ömür / ay","Maliyet TL","Birikmiş TL","Net TL","Durum"},340);
        foreach(FixedAssetCard a in data.Assets){decimal acc=data.AccumulatedDepreciation(a.Id);grid.Rows.Add(a.Id,a.Name,BusinessData.BusinessDay(a.Acquired).ToString("dd.MM.yyyy"),BusinessData.BusinessDay(a.StartMonth).ToString("MM.yyyy"),a.Months,a.Cost,acc,a.Cancelled?0:a.Cost-acc,a.Cancelled?"İptal":"Aktif");}
        f.Controls.Add(grid);
        f.Controls.Add(Btn("Demirbaş edinimi kaydet",FixedAssetEditor,true));
        f.Controls.Add(Btn("Sıradaki tamamlanmış aya amortisman ayır",delegate{try{data.CreateDueDepreciation(Stamp(),operatorName);SaveData();FixedAssetsPage();}catch(Exception x){MessageBox.Show(x.Message);}},false));
        f.Controls.Add(Btn("Son amortismanı iptal et",delegate{int row=grid.SelectedRows.Count>0?grid.SelectedRows[0].Index:-1;if(row>=0&&InputText("Amortisman iptal","Gerekçe:")!=null)try{if(remote!=null)remote.Require(new ApiRequest{Op="asset-nonzero",Id=Text(grid.Rows[row],0),Reason="Amortisman iptal",Now=Stamp()});else data.CancelLastDepreciation(Text(grid.Rows[row],0),Stamp(),operatorName);SaveData();FixedAssetsPage();}catch(Exception x){MessageBox.Show(x.Message);}},false));
        f.Controls.Add(Btn("Edinimi iptal et",delegate{int row=grid.SelectedRows.Count>0?grid.SelectedRows[0].Index:-1;if(row>=0&&InputText("Edinim iptali","Gerekçe:")!=null&&Info("Sadece amortismansız ve talepsiz edinim iptal edilir. Devam edilsin mi?")==DialogResult.Yes)try{data.CancelAssetAcquisition(Text(grid.Rows[row],0),Stamp(),operatorName);SaveData();FixedAssetsPage();}catch(Exception x){MessageBox.Show(x.Message);}},false));
        f.Controls.Add(Btn("CSV dışa aktar",delegate{ExportCsv();},false));Button vouchers=Btn("Muhasebe fişleri",AccountingPage,false);f.Controls.Add(vouchers);f.Controls.Add(L("",10));
    }
}
