/*
 * Builds admin Windows Forms screens for electronic documents and fixed assets: a static status
 * table of the e-delivery infrastructure with a sandbox-only local demo, a dialog that creates an
 * e-document draft from a recorded sale or purchase return, a width-fitting helper for editor
 * panels, and a depreciation grid. EDocumentAdmin gates the e-document screens. The demo drives an
 * EDeliveryCoordinator over a separate EDeliveryStore folder beside dataFile, taking one record
 * through Prepare, Send, Query and Archive and a second through Prepare, Send, Query and Cancel.
 * Each screen's layout is redone by a fit delegate whenever its size changes.
 */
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
        // Nothing is built unless EDocumentAdmin returns true; the grid rows below are fixed text,
        // not read from the store.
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
        // The handler checks sandbox again even though the button is also disabled outside
        // sandbox. Any exception from the store, credential or coordinator calls ends in one
        // generic message and is not rethrown.
        var demo=Btn("Yerel akışı dene — resmî işlem yapmaz",delegate{if(!sandbox)MessageBox.Show("Yerel simülasyon yalnız ayrı --demo alanında kullanılabilir.");
            else try{EDeliveryLocalDemo p=new EDeliveryLocalDemo();EDeliveryStore st=new EDeliveryStore(Path.Combine(Path.GetDirectoryName(dataFile),"EDeliverySimulation"),"__LOCAL_DEMO_ONLY__",p.Id,true);
                // A random credential is written only when the demo store has none, so later runs
                // reuse the stored one.
                if(!st.HasCredential)st.SetCredential(WireJson.Random());EDeliveryCoordinator co=new EDeliveryCoordinator(st,"__LOCAL_DEMO_ONLY__",p,false);
                EDocumentRecord d=new EDocumentRecord{Id="LOCAL-DEMO-"+Guid.NewGuid().ToString("N"),Kind="e-Fatura",State="Hazır"};
                // The calls run in order on the same record id, and each returned record's state
                // is read separately for the message, so the four states shown are snapshots after
                // each step.
                EDeliveryRecord r=co.Prepare(d,"<LOCAL-DEMO-NOT-OFFICIAL/>"),s=co.Send(r.Id),q=co.Query(r.Id),a=co.Archive(r.Id);
                // A second draft goes the same way to acceptance and is then cancelled.
                EDocumentRecord other=new EDocumentRecord{Id="LOCAL-DEMO-"+Guid.NewGuid().ToString("N"),Kind="e-Fatura",State="Hazır"};
                EDeliveryRecord o=co.Prepare(other,"<LOCAL-DEMO-NOT-OFFICIAL/>");co.Send(o.Id);co.Query(o.Id);EDeliveryRecord c=co.Cancel(o.Id,"Yerel deneme iptali");
                MessageBox.Show("YEREL TEST — GİB'E GÖNDERİLMEDİ\n\nKuyruk: "+DeliveryLabel(r.State)+"\nGönderim simülasyonu: "+DeliveryLabel(s.State)+"\nSonuç simülasyonu: "+DeliveryLabel(q.State)+"\nÖrnek arşiv SHA-256: "+a.OriginalHash+"\nİkinci belge iptal talebi: "+DeliveryLabel(c.CancelState)+
                    "\n\nBu işlem işletmenizin satış/stok verisini değiştirmedi. Dosyalar yalnız ayrı deneme klasöründe.","Yerel altyapı testi");
            }catch(Exception){MessageBox.Show("Yerel test tamamlanamadı. Windows kullanıcı şifreleme profiline erişim ve deneme klasörü yazma iznini kontrol edin. Gerçek gönderim yapılmadı.");}},false);
        demo.Enabled=sandbox;page.Controls.Add(demo);
        page.Controls.Add(Btn("E-belge hazırlık merkezine dön",EDocumentPage,false)); page.Controls.Add(L("",10));
        // Worked example with zero padding: a client width of 1000 gives inner 930, a first column
        // of min(220, 232) = 220 and a second of 710; a width of 500 gives inner 430, and 430/4 =
        // 107 is raised to 145. Labels get only a maximum width so they wrap, while panels,
        // buttons and the grid are stretched to inner.
        Action fit=null;fit=delegate{int inner=Math.Max(360,page.ClientSize.Width-Padding.Left-Padding.Right-70),n=grid.Columns.Count;if(n>0){int first=Math.Max(145,Math.Min(220,inner/4));grid.Columns[0].Width=first;grid.Columns[1].Width=inner-first;}
            foreach(Control c in page.Controls){Label lb=c as Label;if(lb!=null)lb.MaximumSize=new Size(inner,0);else if(c is FlowLayoutPanel||c is Button||c is DataGridView)c.Width=inner;}};
        // Fitting runs on both SizeChanged and Layout, and once immediately so the first display
        // is already sized.
        page.SizeChanged+=(sender,e)=>fit();page.Layout+=(sender,e)=>fit();fit();page.PerformLayout();
    }
    /// <summary>
    /// State codes not listed, null included, fall to default and come back unchanged.
    /// </summary>
    static string DeliveryLabel(string value)
    {
        switch(value){case "Queued":return "Kuyrukta";case "Sending":return "Gönderiliyor";case "Unknown":return "Sonuç belirsiz";case "Pending":return "Yanıt bekliyor";
            case "Accepted":return "Kabul edildi";case "Rejected":return "Reddedildi";case "Withdrawn":return "Geri çekildi";case "Cancelled":return "İptal onaylı";case "None":return "Yok";default:return value;}
    }
    /// <summary>
    /// With a remote connection, the server must first report a PreparationSchema of at least 1 and
    /// then the role must be "Yönetici". Without one, only sandbox mode is allowed.
    /// </summary>
    bool EDocumentAdmin() { if(remote!=null&&(remote.Current==null||remote.Current.PreparationSchema<1)){MessageBox.Show("Bu özellik için ana sunucu da hazırlık sürümüne güncellenmeli. Eski sunucuya e-belge verisi gönderilmedi.");return false;} if(remote!=null&&remote.Role!="Yönetici"){MessageBox.Show("E-belge hazırlığı için yönetici oturumu gerekli.");return false;} return sandbox||remote!=null; }

    void EDocumentNew()
    {
        // Entries of one sale that share a Group collapse into a single choice through Distinct on
        // the anonymous type; an empty Group falls back to the entry's own Id. Names are built
        // from rows in the same order, so a list index maps straight back to a row.
        if(!EDocumentAdmin())return;var rows=data.Entries.Where(x=>!x.Cancelled&&(x.Type=="Satış"||x.Type=="Alış iadesi")).Select(x=>new {x.Type,Key=string.IsNullOrEmpty(x.Group)?x.Id:x.Group}).Distinct().ToArray();
        string[] names=rows.Select(x=>x.Type+" / "+x.Key).ToArray();if(names.Length==0){MessageBox.Show("Önce kayıtlı bir satış gerekli.");return;}
        // The draft is created inside Commit, and the dialog closes and the page reopens only when
        // Commit returns true; the finally block disposes the form either way.
        Form d=Editor("E-belge taslağı");try{FlowLayoutPanel p=Flow(d,true);var source=Select(p,"Kaynak satış / alış iadesi",names);var kind=Select(p,"Belge türü",BusinessData.EDocumentKinds);p.Controls.Add(L("",10));p.Controls.Add(Btn("Taslağı oluştur",delegate{var row=rows[source.SelectedIndex];if(Commit(delegate{data.CreateEDocument(row.Key,kind.Text,row.Type);})){d.Close();EDocumentPage();}},true));
        FitElectronicEditor(p);d.ShowDialog(this);}finally{if(d!=null)d.Dispose();}
    }
    void FitElectronicEditor(FlowLayoutPanel panel)
    {
        bool fitting = false; Action fit = null;
        // The fitting flag stops re-entry while resizing children triggers further layout.
        // Example: a client width of 800 with padding 20 on each side gives inner 760 and a
        // content width of 600; inputs are held to 340.
        fit = delegate { if (fitting) return;fitting = true; int inner = Math.Max(440, panel.ClientSize.Width - panel.Padding.Left - panel.Padding.Right), width = Math.Min(600, inner); panel.SuspendLayout(); foreach (Control child in panel.Controls) { if (child is Label) child.MaximumSize = new Size(width, 0); else if (child is TextBox || child is ComboBox || child is DateTimePicker) child.Width = Math.Min(340, width); else if (child is FlowLayoutPanel || child is Button) child.Width = width; } panel.ResumeLayout(); panel.PerformLayout(); fitting = false; };
        panel.SizeChanged += (sender, e) => fit();
        fit();
    }
    void FixedAssetsPage()
    {
        var f=Page("Demirbaş ve aylık amortisman");f.Controls.Add(L("",11));
        var grid=Table(new[]{"Kimlik","Demirbaş","Edinim","Başlangıç ayı","Ömür / ay","Maliyet TL","Birikmiş TL","Net TL","Durum"},340);
        // Net is forced to 0 for cancelled assets; otherwise, for example, a cost of 12000 with
        // 3000 accumulated shows 9000.
        foreach(FixedAssetCard a in data.Assets){decimal acc=data.AccumulatedDepreciation(a.Id);grid.Rows.Add(a.Id,a.Name,BusinessData.BusinessDay(a.Acquired).ToString("dd.MM.yyyy"),BusinessData.BusinessDay(a.StartMonth).ToString("MM.yyyy"),a.Months,a.Cost,acc,a.Cancelled?0:a.Cost-acc,a.Cancelled?"İptal":"Aktif");}
        f.Controls.Add(grid);
        f.Controls.Add(Btn("Demirbaş edinimi kaydet",FixedAssetEditor,true));
        // The four handlers come back through out parameters, built around this grid.
        Action depreciate,cancelDepreciation,cancelAsset,export;FixedAssetActions(grid,out depreciate,out cancelDepreciation,out cancelAsset,out export);
        f.Controls.Add(Btn("Sıradaki tamamlanmış aya amortisman ayır",depreciate,false));
        f.Controls.Add(Btn("Son amortismanı iptal et",cancelDepreciation,false));
        f.Controls.Add(Btn("Edinimi iptal et",cancelAsset,false));
        f.Controls.Add(Btn("CSV dışa aktar",export,false));Button vouchers=Btn("Muhasebe fişleri",AccountingPage,false);f.Controls.Add(vouchers);f.Controls.Add(L("",10));
    }
}
