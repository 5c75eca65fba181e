#pragma warning disable 1717,108,114,169,219,162
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
internal partial class App: Form {
    /// <summary>
    /// Restores an encrypted business backup after the user picks a file. Refused while a
    /// pending-operation file exists, so a restore never runs over an unconfirmed local change. The
    /// dialog is disposed in the finally block on every path, including cancel.
    /// </summary>
    void RestoreEncryptedBackup(TextBox password) {
        if(File.Exists(pendingFile)) { MessageBox.Show("Önce bekleyen işlemi doğrulayın."); return; }
        OpenFileDialog d=new OpenFileDialog(){Filter="Şifreli işletme yedeği|*.ytbackup"};
        try { if(d.ShowDialog(this)==DialogResult.OK) try {
            // Decrypting with the typed password comes first. Any read or decryption failure lands
            // in the inner catch and is shown as a message, with nothing restored.
            BackupEnvelope env=BackupCrypto.Read(d.FileName,password.Text);
            // A backup from another tenant is rejected before its data is validated or shown for
            // review.
            if(env.Tenant!=remote.Profile.Tenant) throw new InvalidDataException("Yedek farklı işletmeye ait.");
            env.Data.Validate();
            // The remote state is reloaded before the review, so the revision captured in the
            // review reflects the latest server snapshot.
            LoadRemote();
            // A CreatedUtc equal to DateTime.MinValue is treated as "no creation time" and passed
            // as null to the review.
            RestoreReview review=ConfirmRestore(env.Data,Path.GetFileName(d.FileName),env.CreatedUtc==DateTime.MinValue?(DateTime?)null:env.CreatedUtc);
            // A null review means the user declined, and nothing is submitted.
            if(review==null) return;
            ApiResponse result=SubmitRestore(new ApiRequest{Op="restore",Data=review.Candidate,DeliveryArchives=env.DeliveryArchives,DeliveryNumbers=env.DeliveryNumbers,Revision=review.Revision});
            // Local state is replaced only from the server's returned snapshot, and the open tabs
            // are cleared afterwards. Keeping the old tabs would show pre-restore data.
            remote.Current=result.Snapshot; data=result.Snapshot.Data; business=data.Business; ClearRemoteTabs(); SyncItems(); Home(); MessageBox.Show("Yedek doğrulandı ve geri yüklendi.");
        } catch(Exception ex){MessageBox.Show(ex.Message);}} finally{d.Dispose();}
    }
    void ServicesPage() {
        FlowLayoutPanel page=Page("Servis Kayıtları");
        TextBox search=Field(page,"Kart, müşteri, model, seri veya arıza","");
        DataGridView g=Table(new[]{"Kart","Tarih","Müşteri","Cihaz","Seri","Teknisyen","Durum","Ana kart"},330);
        // Rebuilds the grid on every keystroke. The search is a case-insensitive substring match
        // over id, device, serial, fault and technician, using the current culture, and the newest
        // cards come first. An empty search matches every card. First() throws if a card's party
        // is missing.
        Action fill=delegate{g.Rows.Clear();foreach(ServiceCard s in data.Services.Where(x=>(x.Id+" "+x.Device+" "+x.Serial+" "+x.Fault+" "+x.Technician).IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0).OrderByDescending(x=>x.Date))g.Rows.Add(s.Id,BusinessData.BusinessDay(s.Date).ToString("dd.MM.yyyy"),data.Parties.First(x=>x.Id==s.Party).Name,s.Device,s.Serial,s.Technician,s.Status,s.ParentService);
        };
        FlowLayoutPanel buttons=new FlowLayoutPanel{Width=1000,Height=60};
        // The card id is read back from the first grid column. This relies on "Kart" staying at
        // column 0.
        buttons.Controls.Add(Btn("Seçili servisi aç",delegate{if(g.CurrentRow!=null)ServiceEditor(data.Services.First(x=>x.Id==(string)g.CurrentRow.Cells[0].Value));},false));
        buttons.Controls.Add(Btn("Servis vakası aç",delegate{if(g.CurrentRow!=null)OpenServiceCase((string)g.CurrentRow.Cells[0].Value);},true));
        buttons.Controls.Add(Btn("Excel / CSV",delegate{ExportGrid(g,"servisler");},true));
        search.TextChanged+=delegate{fill();}; fill();
        page.Controls.Add(g);page.Controls.Add(buttons);
    }
    void OpenServiceCase(string id) {
        // A service case is created only when the card has none yet. If that commit fails, the
        // details page is not opened.
        if(!IsTechnician&&!data.ServiceCases.Any(x=>x.Card==id)&&!Commit(delegate{data.ServiceCaseFor(id);}))return;
        ServiceDetails(id);
    }
    void ServiceDetails(string id) {
        ServiceCard card=data.Services.First(x=>x.Id==id);
        FlowLayoutPanel left=Page("Servis / "+id);
        left.Controls.Add(L("Müşteri: "+data.Parties.First(x=>x.Id==card.Party).Name+"  |  Tarih: "+BusinessData.BusinessDay(card.Date).ToString("dd.MM.yyyy"),10));
        left.Controls.Add(L("Cihaz: "+card.Device+" "+card.Brand+" "+card.Model+"  |  Seri/IMEI: "+card.Serial,9));
        left.Controls.Add(L("Aksesuarlar: "+card.Accessories+"  |  Beden durumu: "+card.BodyCondition,9));
        left.Controls.Add(L("Müşteri bildirimi: "+card.Fault,9));
        left.Controls.Add(L("Kabul notu: "+card.Note,9));
        left.Controls.Add(L("Görev / teknisyen: "+card.Technician,9));
        left.Controls.Add(L("Durum: "+card.Status,9));
        if(card.ParentService!=null)left.Controls.Add(L("Tekrar arıza kaynağı: "+card.ParentService,9));
        foreach(ServiceCase repair in data.ServiceCases.Where(x=>x.Card==id)){
            foreach(ServiceEvent ev in repair.History)left.Controls.Add(L(ev.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")+" // "+ev.Kind+" // "+ev.State+" // "+ev.Note,9));
            foreach(ServiceQuote q in repair.Quotes)left.Controls.Add(L("Teklif "+q.Version+" // "+q.Lines.Sum(x=>x.Total).ToString("N2")+" ₺ // "+(q.Approved?"Onaylandı: "+q.CustomerName+" / "+q.Channel:"Onay bekliyor"),9));
            if(repair.DeliveredUtc!=default(DateTime))left.Controls.Add(L("Teslim: "+repair.DeliveredTo+" // "+repair.DeliveredUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")+" // Garanti "+repair.WarrantyMonths+" ay",9));
        }
        FlowLayoutPanel photos=new FlowLayoutPanel{Width=1000,Height=130};
        // Each photo gets its own Bitmap, which is disposed together with its PictureBox so that
        // images do not outlive the page. Bytes that are not a valid image throw here and stop the
        // page from building.
        foreach(ServicePhoto photo in data.ServiceCases.Where(x=>x.Card==id).SelectMany(x=>x.Photos)){Image image=new Bitmap(new MemoryStream(Convert.FromBase64String(photo.Base64)));PictureBox box=new PictureBox{Image=image,SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(160,120)};box.Disposed+=delegate{image.Dispose();};photos.Controls.Add(box);}
        left.Controls.Add(photos);
        FlowLayoutPanel buttons=new FlowLayoutPanel{Width=1000,Height=110};
        buttons.Controls.Add(Btn("Müşteri portalı",delegate{CustomerPortalDialog(id);},false));
        buttons.Controls.Add(Btn("Müşteri & cihaz",delegate{ServiceInfoEditor(id);},false));
        buttons.Controls.Add(Btn("İşlem durumu",delegate{ServiceStatusEditor(id);},false));
        buttons.Controls.Add(Btn("Fiyat / parça",delegate{ServiceQuoteEditor(id);},false));
        buttons.Controls.Add(Btn("Fiyat onayı",delegate{ServiceConsentEditor(id);},false));
        buttons.Controls.Add(Btn("Faturaya dönüştür",delegate{ServiceBillEditor(id);},false));
        buttons.Controls.Add(Btn("Fotoğraf ekle",delegate{ServicePhotoEditor(id);},false));
        buttons.Controls.Add(Btn("Teslimat",delegate{ServiceDeliveryEditor(id);},false));
        buttons.Controls.Add(Btn("Teslimat tutanağı",delegate{ShowServiceDeliveryDocument(id);},false));
        buttons.Controls.Add(Btn("Güncel tutanağı kaydet",delegate{SaveServiceDeliveryDocument(id);},false));
        // The repeat-service intake reuses this card's id as its source. On success the dialog
        // closes and the service view is rebuilt.
        buttons.Controls.Add(Btn("Tekrar servis kabulü oluştur",delegate{using(Form d=Editor("Tekrar servis kabulü")){FlowLayoutPanel f=Flow(d,true);TextBox fault=Field(f,"Bildirilen yeni arıza","");f.Controls.Add(Btn("Yeni kabul kaydı oluştur",delegate{if(Commit(delegate{data.RepeatService(id,fault.Text);})){d.Close();Service();}},true));d.ShowDialog(this);}},false));
        if(IsTechnician)foreach(Button b in buttons.Controls.OfType<Button>().Where(b=>b.Text!="İşlem durumu"))b.Enabled=false;
        left.Controls.Add(buttons);
        DataGridView history=Table(new[]{"No","Tarih","Hareket","Tutar","Durum"},200);
        foreach(Entry e in data.Entries.Where(x=>x.ServiceId==id).OrderBy(x=>x.Date))history.Rows.Add(e.DocumentNo,BusinessData.BusinessDay(e.Date).ToString("dd.MM.yyyy"),e.Type,e.Amount.ToString("N2"),e.Cancelled?"İptal":"Kayıtlı");
        left.Controls.Add(history);
        left.Controls.Add(Btn("Excel / CSV",delegate{ExportGrid(history,"servis-gecmisi");},true));
    }
    void ServiceInfoEditor(string id) {
        ServiceCard card=data.Services.First(x=>x.Id==id);Form d=Editor("Müşteri ve cihaz bilgileri");FlowLayoutPanel f=Flow(d,true);
        TextBox brand=Field(f,"Marka",card.Brand);TextBox model=Field(f,"Model",card.Model);
        TextBox accessories=Field(f,"Aksesuarlar",card.Accessories);TextBox condition=Field(f,"Cihaz beden durumu",card.BodyCondition);
        TextBox tech=Field(f,"Görevlendirilen personel",card.Technician);
        f.Controls.Add(Btn("Kaydet",delegate{if(Commit(delegate{
            ServiceCard s=data.Services.First(x=>x.Id==id);s.Brand=brand.Text;s.Model=model.Text;s.Accessories=accessories.Text;
            s.BodyCondition=condition.Text;s.Technician=tech.Text;data.AddServiceEvent(id,"Görevlendirme","Cihaz ve görev bilgileri güncellendi: "+tech.Text);
        })){d.Close();ServiceDetails(id);}},true));
        d.ShowDialog(this);
    }
    void ServiceStatusEditor(string id) {
        ServiceCard card=data.Services.First(x=>x.Id==id);
        Form d=Editor("Servis durumu ve iş bilgisi");FlowLayoutPanel f=Flow(d,true);
        // Pre-selects the card's current status. The list is BusinessData.ServiceStates without
        // "Teslim edildi", which only the delivery editor records.
        ComboBox state=Select(f,"İşlem durumu",BusinessData.ServiceStates.Where(x=>x!="Teslim edildi").ToArray());state.SelectedItem=card.Status;
        TextBox note=Field(f,"İşlem notu",string.Empty);
        f.Controls.Add(Btn("Kaydet",delegate{if(ServiceOperation(id,state.Text,note.Text,false)){d.Close();ServiceDetails(id);}},true));
        // A note-only save records an event without touching the status. The null state is ignored
        // on this path.
        f.Controls.Add(Btn("Yalnızca notu ekle",delegate{if(ServiceOperation(id,null,note.Text,true)){d.Close();ServiceDetails(id);}},false));
        d.ShowDialog(this);
    }
    void ServiceQuoteEditor(string id) {
        Form d=Editor("Fiyat ve parça");FlowLayoutPanel f=Flow(d,true);
        // Labour is limited to 0–1,000,000 and its VAT to 0–100 percent, each with two decimals.
        NumericUpDown labor=new NumericUpDown{Minimum=0,Maximum=1000000,DecimalPlaces=2},laborVat=new NumericUpDown{Minimum=0,Maximum=100,DecimalPlaces=2};
        f.Controls.Add(L("Parçalar hariç işçilik ücreti",10));f.Controls.Add(labor);f.Controls.Add(L("İşçilik parçalar hariç KDV %",10));f.Controls.Add(laborVat);
        CheckBox included=new CheckBox{Text="İşçilik ücreti KDV dahil"};f.Controls.Add(included);
        DataGridView grid=Table(new[]{"Stok kodu","Ürün adı","Tür","Miktar","Birim ücret (KDV hariç)","İskonto %","KDV %","KDV dahil","Net","KDV","Toplam"},220);grid.Width=660;grid.ReadOnly=false;foreach(int i in new[]{0,1,2,8,9,10})grid.Columns[i].ReadOnly=true;grid.Columns.RemoveAt(7);grid.Columns.Insert(7,new DataGridViewCheckBoxColumn{Name="KDV dahil",HeaderText="KDV dahil"});f.Controls.Add(grid);
        ComboBox choose=Select(f,"Stok kartı / parça",data.Items.Select(x=>x.Id+" | "+x.Name+" | "+x.Price.ToString("N2")+(x.ServiceOnly?" | Hizmet":" | Stok "+data.Warehouses.Sum(w=>data.Stock(x.Id,w.Id)).ToString("N2"))).ToArray());
        // A part is added with quantity 1, no discount, and its own price and VAT settings. The
        // last three columns start at zero.
        f.Controls.Add(Btn("Seçili parçayı listeye ekle",delegate{if(choose.SelectedItem==null)return;ItemCard x=data.Items.First(y=>y.Id==Key(choose));grid.Rows.Add(x.Id,x.Name,x.ServiceOnly?"Hizmet":"Adet",1m,x.Price,0m,x.VatRate,x.TaxIncluded,0m,0m,0m);},false));
        f.Controls.Add(Btn("Seri / lot seç",delegate{EditGridTracking(grid);},false));
        f.Controls.Add(Btn("Fiyat onayına gönder",delegate{
            try{grid.EndEdit();List<DocumentLine> lines=ReadDocumentLines(grid);
            // Every quote with non-zero labour creates a new service-only stock card with fresh
            // GUID-based id and barcode. Labour is appended as a single line with quantity 1. Both
            // the new card and the quote are saved in the same commit.
            if(Commit(delegate{if(labor.Value>0){ItemCard item=new ItemCard{Id="HZ-"+Guid.NewGuid().ToString("N"),Name="Servis işçiliği",Barcode="HIZMET-"+Guid.NewGuid().ToString("N"),ServiceOnly=true,Price=labor.Value,VatRate=laborVat.Value,TaxIncluded=included.Checked,Unit="Hizmet"};data.Items.Add(item);lines.Add(new DocumentLine{Item=item.Id,Qty=1,Price=labor.Value,VatRate=laborVat.Value,TaxIncluded=included.Checked});}data.QuoteService(id,lines);
            })){d.Close();ServiceDetails(id);}}catch(Exception ex){MessageBox.Show(ex.Message);}
        },true));d.ShowDialog(this);
    }
    void ServiceConsentEditor(string id) {
        // Approval targets the card's latest quote. If the card has no quote, an empty
        // ServiceQuote stands in and its Id is passed on unchanged.
        ServiceQuote q=data.ServiceCases.Where(x=>x.Card==id).SelectMany(x=>x.Quotes).LastOrDefault()??new ServiceQuote();
        Form d=Editor("WhatsApp/SMS/telefon onayı");FlowLayoutPanel f=Flow(d,true);
        TextBox customer=Field(f,"Onay veren müşteri/yetkili","");ComboBox channel=Select(f,"Onay kanalı",new[]{"Tel","WhatsApp","SMS"});TextBox note=Field(f,"Onay notu","");
        f.Controls.Add(Btn("Onayı kaydet",delegate{if(Commit(delegate{data.ApproveService(id,q.Id,customer.Text,channel.Text,note.Text);})){d.Close();ServiceDetails(id);}},true));
        d.ShowDialog(this);
    }
    void ServiceBillEditor(string id) {
        Form d=Editor("Servis işini faturaya dönüştür");FlowLayoutPanel f=Flow(d,true);
        TextBox number=Field(f,"E-Fatura / fiş numarası","");ComboBox depot=Select(f,"Stok çıkacak depo",DepotOptions());
        f.Controls.Add(Btn("Bu kart için fatura oluştur",delegate{
            // The invoice number is trimmed and the bill is dated with local time. Key(depot) is
            // read even when no depot is chosen.
            if(Commit(delegate{data.BillService(id,number.Text.Trim(),Key(depot),DateTime.Now);})){d.Close();ServiceDetails(id);}
        },true));
        d.ShowDialog(this);
    }
    void ServiceDeliveryEditor(string id) {
        Form d=Editor("Teslimat ve garanti");FlowLayoutPanel f=Flow(d,true);
        // The warranty accepts 0–36 months, and the value is truncated to int when delivered.
        TextBox recipient=Field(f,"Teslim alan","");NumericUpDown warranty=Number(f,"Garanti (ay)",0,0,36);warranty.DecimalPlaces=0;
        CheckBox credit=new CheckBox{Text="Varsa açık borçla teslimi kabul ediyorum",AutoSize=true};f.Controls.Add(credit);
        f.Controls.Add(Btn("Teslimatı tamamla",delegate{
            if(Commit(delegate{data.DeliverService(id,recipient.Text,(int)warranty.Value,credit.Checked);})){d.Close();ServiceDetails(id);}
        },true));d.ShowDialog(this);
    }
    void ServicePhotoEditor(string id) {
        using(OpenFileDialog open=new OpenFileDialog{Filter="Fotoğraf|*.jpg;*.jpeg;*.png"}) {
            if(open.ShowDialog(this)!=DialogResult.OK)return;
            // The file is read and shrunk to a JPEG of at most 1280 px before the commit, so read
            // errors never leave a partial change. Only the file name is stored with the photo bytes.
            try{byte[] bytes=BusinessData.ServicePhotoJpeg(File.ReadAllBytes(open.FileName));if(Commit(delegate{data.AddServicePhoto(id,Path.ChangeExtension(Path.GetFileName(open.FileName),".jpg"),bytes);}))ServiceDetails(id);}catch(Exception ex){MessageBox.Show(ex.Message);}
        }
    }
}
