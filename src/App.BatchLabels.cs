/*
 * Builds several WinForms screens: the automatic-backup page and its storage dialog, the batch
 * product-label dialog with its print confirmation, the home workspace with its toolbar, the stock
 * price list and the income/expense register. The backup screens send ApiRequest operations
 * through remote and rebuild the backup page after each successful change so it shows fresh
 * status. In the label dialog the user ticks rows and sets copy counts in a grid.
 * BatchLabelPlanFromGrid turns that grid into a ProductLabelBatchPlan, which feeds the live
 * summary, the check button, the preview and printing. Printing runs only after ConfirmBatchLabels
 * returns true. The other pages read items, warehouses, stock and entries from data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
partial class App : Form {
 /// <summary>
 /// Fetches the status with an "auto-backup-info" request and then builds the page from it. Each
 /// action button that succeeds calls this method again, so the page is rebuilt with new status. If
 /// loading fails, the message is shown and only the controls added before the failure remain.
 /// </summary>
 void AutomaticBackupPage() {
  try {
  var info=remote.Require(new ApiRequest {Op="auto-backup-info"}).BackupInfo;
  var p=Page("Otomatik yedek");
  p.Controls.Add(L(info.Enabled?"24 saatlik otomatik yedek açık":"Otomatik yedek kapalı",18));
  // A LastUtc equal to default(DateTime) is treated as "no backup yet"; any other value is
  // converted to local time before display.
  p.Controls.Add(L("Son doğrulanan yedek: "+(info.LastUtc==default(DateTime)?"Henüz yok":info.LastUtc.ToLocalTime().ToString())+"\nDosya: "+info.LastFile+"\n"+info.LastError,12));
  // A KeepCount of 0 means old backups are never pruned. SameVolume adds a warning that the second
  // folder is on the same drive as the main data.
  p.Controls.Add(L("İkinci konum: "+(info.ExternalRoot??"Kapalı")+"\nSon dış kopya: "+(info.LastMirrorUtc==default(DateTime)?"Henüz yok":info.LastMirrorUtc.ToLocalTime().ToString())+"\n"+info.LastMirrorError+(info.SameVolume?"\nUYARI: İkinci klasör ana veriyle aynı sürücüde; farklı fiziksel disk değildir.":"")+"\nSaklama: "+(info.KeepCount==0?"Eski yedekler otomatik silinmez":info.KeepCount+" doğrulanmış kopya"),11));
  // The dialog receives the info captured when this page was built, so its fields start from those
  // values.
  p.Controls.Add(Btn("İkinci konum / saklama ayarları",()=>BackupStorageDialog(info),false));
  p.Controls.Add(L("",11));
  // The password and code fields are read only when a button is clicked. The code is trimmed
  // before sending, but the password is sent exactly as typed.
  var pw=Field(p,"Yönetici parolanız (açma / anahtarı görme için)","");pw.UseSystemPasswordChar=true;
  var code=Field(p,"Doğrulama / kurtarma kodu (etkinse)","");code.UseSystemPasswordChar=true;
  // Requests the recovery key with the same password and code and shows it read-only in a modal
  // window. Unlike enabling, it offers no save button and does not rebuild the page afterwards.
  Action<string> recover=r=>{try{var result=remote.Require(new ApiRequest {Op="auto-backup-key",Password=pw.Text,MfaCode=code.Text.Trim()});using(var d=new Form{Text="Yedek kurtarma anahtarı"}){var f=Flow(d);f.Controls.Add(L("Otomatik yedekleri başka bilgisayarda açmak için bu anahtar gerekir.",11));var box=new TextBox{Multiline=true,ReadOnly=true,Text=result.BackupRecoveryKey,Width=660,Height=220,ScrollBars=ScrollBars.Vertical};f.Controls.Add(box);f.Controls.Add(Btn("Tamam",d.Close,true));d.ShowDialog(this);}}catch(Exception x){MessageBox.Show(x.Message);}};
  // Enables backups and shows the returned key, with an option to write it to a text file
  // (File.WriteAllText overwrites an existing file). After the key window closes, the page is
  // rebuilt so it shows the enabled state.
  p.Controls.Add(Btn("Otomatik yedeği aç / anahtarı al",()=>{try{var result=remote.Require(new ApiRequest {Op="auto-backup-enable",Password=pw.Text,MfaCode=code.Text.Trim()});using(var d=new Form{Text="Kurtarma anahtarı"}){var f=Flow(d);f.Controls.Add(L("Bu anahtarı kaydedin; cihazım mesajı ve yeni cihaz durumunda devam edebilir.",12));var box=new TextBox{Multiline=true,ReadOnly=true,Text=result.BackupRecoveryKey,Width=660,Height=220,ScrollBars=ScrollBars.Vertical};f.Controls.Add(box);f.Controls.Add(Btn("Yazdır / kaydet",()=>{using(var s=new SaveFileDialog{Filter="Metin|*.txt",FileName="SysaNix-yedek-kurtarma-anahtari.txt"})if(s.ShowDialog(d)==DialogResult.OK)File.WriteAllText(s.FileName,result.BackupRecoveryKey);},false));f.Controls.Add(Btn("Kapat",d.Close,true));d.ShowDialog(this);}AutomaticBackupPage();}catch(Exception x){MessageBox.Show(x.Message);}},true));
  p.Controls.Add(Btn("Kurtarma anahtarını görüntüle",()=>recover(string.Empty),false));
  // Unlike enable and key retrieval, this request carries no password or code; the page is rebuilt
  // so the new last-backup time appears.
  p.Controls.Add(Btn("Şimdi yedekle ve doğrula",()=>{try{remote.Require(new ApiRequest {Op="auto-backup-now"});AutomaticBackupPage();}catch(Exception x){MessageBox.Show(x.Message);}},false));
  p.Controls.Add(Btn("Otomatik yedeği kapat",()=>{try{remote.Require(new ApiRequest {Op="auto-backup-disable"});AutomaticBackupPage();}catch(Exception x){MessageBox.Show(x.Message);}},false));
  }catch(Exception e){MessageBox.Show(e.Message);}
 }
 /// <summary>
 /// Edits the second-copy folder and the keep count. Saving opens a second editor where the folder
 /// path can be retyped, and the request uses that box's text, not the first field. The outer
 /// dialog closes and the page is rebuilt only when the inner editor ends with OK.
 /// </summary>
 void BackupStorageDialog(AutomaticBackupInfo info) {
  using(var d=Editor("İkinci yedek konumu ve saklama")) {
   var p=Flow(d,true);p.Controls.Add(L("",13));p.Controls.Add(L("",10));
   var folder=Field(p,"Ana bilgisayardaki ikinci kopya klasörü (boş = kapalı)",info.ExternalRoot??"");
   // Limited to whole numbers from 0 to 365; the value is cast to int when the request is built.
   var keep=Number(p,"Tutulacak en az doğrulanmış yedek adedi (0 = eski yedek silinmez)",info.KeepCount,0,365);keep.DecimalPlaces=0;
   p.Controls.Add(L("",10));var pw=Field(p,"İşletme yöneticisi parolası","");pw.UseSystemPasswordChar=true;
   var code=Field(p,"Doğrulama / kurtarma kodu (etkinse)","");code.UseSystemPasswordChar=true;
   // If the request throws, the message is shown and the inner editor stays open because
   // DialogResult is never set. Closing it any other way returns early and leaves the outer dialog
   // open.
   p.Controls.Add(Btn("Konum ve saklama ayarını kaydet",()=>{try{using(var ask=Editor("Ana bilgisayardaki ikinci kopya")) {var a=Flow(ask,true);a.Controls.Add(L("Bu PC'deki ikinci klasöre, bir PC kırılırsa ulaşılamayan başka disk/PC/sunucu yolu ayrı yazın.\nGüvenlik: Otomatik yedekler, zaman damgalı arşiv anahtarı ve yönetici parolası verilmeden okunamaz; sorun olursa ikinci disktaki .tws dosyasını 3 Yönetici > Yedekleri şu tarihe kadar geri al ile seçin. Kısmi yedek oluşmaz.",12));var box=new TextBox{Width=620,Text=folder.Text};a.Controls.Add(box);a.Controls.Add(Btn("Kaydet",()=>{try{remote.Require(new ApiRequest {Op="auto-backup-storage",Password=pw.Text,MfaCode=code.Text.Trim(),BackupStorage=new BackupStorageSettings{ExternalRoot=box.Text.Trim(),KeepCount=(int)keep.Value}});ask.DialogResult=DialogResult.OK;}catch(Exception x){MessageBox.Show(x.Message);}},true));if(ask.ShowDialog(this)!=DialogResult.OK)return;}d.Close();AutomaticBackupPage();}catch(Exception x){MessageBox.Show(x.Message);}},true));
   // Caps each label's width at 620 pixels; a height of 0 sets no height cap.
   foreach(var l in p.Controls.OfType<Label>()) l.MaximumSize=new Size(620,0);
   d.ShowDialog(this);
  }
 }
 /// <summary>
 /// Walks rows in grid order, including rows hidden by the search filter, and keeps only ticked
 /// ones. The first ticked row with a bad count gets ErrorText and causes a throw, so rows after it
 /// are not re-checked. Example: a ticked row with Copies "0" throws "&lt;product&gt;: etiket
 /// adedini düzeltin." When no row is ticked, an empty entry list is passed to the plan.
 /// </summary>
 static ProductLabelBatchPlan BatchLabelPlanFromGrid(DataGridView grid,bool commitEdits=true)
 {
  // With commitEdits true, a pending cell edit is pushed into the cell value first, and a value
  // that cannot be committed stops the build. The live summary passes false so refreshing it never
  // ends the user's edit.
  if(commitEdits&&!grid.EndEdit()) throw new ArgumentException("Adet alanındaki hatalı değeri düzeltin.");
  var entries=new List<ProductLabelBatchEntry>();
  foreach(DataGridViewRow row in grid.Rows){
   if(!Convert.ToBoolean(row.Cells["Selected"].Value)) continue;
   // The column is typed int, but the value is turned into an invariant string and parsed again,
   // so both int and string cell values are handled the same way.
   var text=Convert.ToString(row.Cells["Copies"].Value,System.Globalization.CultureInfo.InvariantCulture);
   int count;
   if(!int.TryParse(text,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out count)||count<1||count>1000){
    row.ErrorText="Adet 1–1000 arasında tam sayı olmalı.";
    throw new ArgumentException(Convert.ToString(row.Cells["Product"].Value)+": etiket adedini düzeltin.");
   }
   row.ErrorText="";
   // Tag holds the ProductLabelContent built when the dialog opened, so prices are those from that
   // moment.
   entries.Add(new ProductLabelBatchEntry{Item=(ProductLabelContent)row.Tag,Copies=count});
  }
  return new ProductLabelBatchPlan(entries);
 }
 void ShowBatchLabels(ProductLabelTemplate template)
 {
  using(var dialog=CreateBatchLabelsDialog(template)) dialog.ShowDialog(this);
 }
 /// <summary>
 /// Technicians are refused before anything is built. The template is cloned through WireJson, so
 /// setting the printer later changes only this copy, and the copy is validated before any control
 /// exists. The caller owns and disposes the returned form.
 /// </summary>
 Form CreateBatchLabelsDialog(ProductLabelTemplate template)
 {
  if(IsTechnician) throw new UnauthorizedAccessException("Ürün listesi yetkisi gerekli.");
  var selectedTemplate=WireJson.Clone(template);
  selectedTemplate.Validate();
  var dialog=new Form{Text="Toplu etiket yazdırma",Size=new Size(1100,780),MinimumSize=new Size(900,620),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=bg};
  // The seven rows are the header, template/printer, search, the grid (which takes the remaining
  // height), the summary, the buttons and the footnote.
  var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7,Padding=new Padding(18)};
  foreach(var height in new[]{55f,65f,48f}) table.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
  table.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  foreach(var height in new[]{42f,65f,48f}) table.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
  dialog.Controls.Add(table);
  table.Controls.Add(new Label{Text="Ürünleri işaretleyin; her satırın etiket adedini ayrı yazın.",Dock=DockStyle.Fill,Font=new Font("Segoe UI",16),AutoEllipsis=true},0,0);
  var printerRow=new FlowLayoutPanel{Dock=DockStyle.Fill};
  printerRow.Controls.Add(new Label{Text="Şablon: "+selectedTemplate.Name+"  /  "+selectedTemplate.Width+" × "+selectedTemplate.Height+" mm",AutoSize=true,Margin=new Padding(4,8,18,5)});
  var printer=new ComboBox{Name="batch-label-printer",Width=400,DropDownStyle=ComboBoxStyle.DropDownList};
  // A failure while listing printers is swallowed and leaves the list empty.
  try{printer.Items.AddRange(PrinterSettings.InstalledPrinters.Cast<string>().ToArray());}catch{}
  // The template's printer is preselected only when it is installed; otherwise nothing is selected
  // and printing passes an empty printer name.
  if(printer.Items.Contains(selectedTemplate.Printer)) printer.SelectedItem=selectedTemplate.Printer;
  printerRow.Controls.Add(printer);
  table.Controls.Add(printerRow,0,1);
  var filterRow=new FlowLayoutPanel{Dock=DockStyle.Fill};
  var search=new TextBox{Name="batch-label-search",Width=275};
  filterRow.Controls.Add(new Label{Text="Ürün / barkod ara",AutoSize=true,Margin=new Padding(3,8,8,0)});filterRow.Controls.Add(search);
  table.Controls.Add(filterRow,0,2);
  var grid=new DataGridView{Name="batch-label-grid",Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.FixedSingle};
  grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="Selected",HeaderText="Seç",FillWeight=45});
  grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Barcode",HeaderText="Barkod",ReadOnly=true,FillWeight=140});
  grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Product",HeaderText="Ürün",ReadOnly=true,FillWeight=260});
  grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Price",HeaderText="KDV dahil fiyat",ReadOnly=true,FillWeight=100,ValueType=typeof(decimal),DefaultCellStyle=new DataGridViewCellStyle{Format="N2"}});
  grid.Columns.Add(new DataGridViewTextBoxColumn{Name="Copies",HeaderText="Etiket adedi",FillWeight=95,ValueType=typeof(int)});
  StyleGrid(grid);
  table.Controls.Add(grid,0,3);
  // Rows are sorted by name in the current culture, ignoring case. The price is the gross value
  // from TaxMath.Calculate with 0 as its second argument, and the unit defaults to "Adet". Each
  // row starts unticked with 1 copy.
  foreach(var item in data.Items.OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase))
  {
   var content=new ProductLabelContent{Business=data.Business,Name=item.Name,Barcode=item.Barcode,Price=TaxMath.Calculate(item.Price,0,item.VatRate,item.TaxIncluded).Gross,Unit=item.Unit??"Adet"};
   var index=grid.Rows.Add(false,item.Barcode,item.Name,content.Price,1);
   grid.Rows[index].Tag=content;
  }
  var summary=new Label{Name="batch-label-summary",Dock=DockStyle.Fill,AutoEllipsis=true};
  table.Controls.Add(summary,0,4);
  // Builds a plan without committing edits and shows either the counts or the validation message
  // in red.
  Action update=delegate
  {
   try
   {
    var plan=BatchLabelPlanFromGrid(grid,false);
    summary.Text=plan.ProductCount+" ürün, "+plan.TotalCopies+" etiket. Baskı öncesi tam listeyi kontrol edebilirsiniz.";
    summary.ForeColor=Color.DarkSlateGray;
   }
   catch(Exception ex){summary.Text=ex.Message;summary.ForeColor=Color.Firebrick;}
  };
  // Commits the cell as soon as it becomes dirty, so a checkbox click raises CellValueChanged at
  // once instead of when the cell is left.
  grid.CurrentCellDirtyStateChanged+=delegate{if(grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
  grid.CellValueChanged+=delegate(object sender,DataGridViewCellEventArgs e)
  {
   // Marks or clears the row error for Copies on every change, then refreshes the summary for
   // every column.
   if(e.ColumnIndex==grid.Columns["Copies"].Index){int value;if(!int.TryParse(Convert.ToString(grid.Rows[e.RowIndex].Cells["Copies"].Value),out value)||value<1||value>1000)grid.Rows[e.RowIndex].ErrorText="Adet 1–1000 olmalı.";else grid.Rows[e.RowIndex].ErrorText="";}
   update();
  };
  // Raised when typed text cannot be converted to the int column. Cancel keeps the cell in edit,
  // and the row shows an error text.
  grid.DataError+=delegate(object sender,DataGridViewDataErrorEventArgs e){grid.Rows[e.RowIndex].ErrorText="Değer okunamadı; düzeltip tekrar seçin.";e.Cancel=true;};
  // Touches only visible rows: selected sets the tick, and clear also resets Copies to 1. Hidden
  // rows keep their state and still count in the plan.
  Action<bool,bool> markVisible=delegate(bool selected,bool clear)
  {
   foreach(DataGridViewRow row in grid.Rows)
   {
    if(!row.Visible) continue;
    row.Cells["Selected"].Value=selected;
    if(clear)row.Cells["Copies"].Value=1;
   }
   update();
  };
  search.TextChanged+=delegate
  {
   // Search text is upper-cased with the invariant culture and split on spaces. A row stays
   // visible only if every word occurs in "barcode product". Empty text yields no words, so All is
   // true and every row shows. Example: "KALEM 123" matches barcode 12345 named "Kalem Mavi".
   var words=search.Text.Trim().ToUpperInvariant().Split(new[]{" "},StringSplitOptions.RemoveEmptyEntries);
   foreach(DataGridViewRow row in grid.Rows){
    var text=(Convert.ToString(row.Cells["Barcode"].Value)+" "+Convert.ToString(row.Cells["Product"].Value)).ToUpperInvariant();
    row.Visible=words.All(w=>text.Contains(w));
   }
   update();
  };
  filterRow.Controls.Add(Btn("Görünenleri seç",()=>markVisible(true,false),false));
  filterRow.Controls.Add(Btn("Seçimleri kaldır",()=>markVisible(false,true),false));
  var bottom=new FlowLayoutPanel{Dock=DockStyle.Fill};
  // Commits edits and validates, then refreshes the summary so it matches the committed values.
  var verify=Btn("Listeyi kontrol et",()=>{try{var plan=BatchLabelPlanFromGrid(grid);update();MessageBox.Show(plan.ProductCount+" ürün / "+plan.TotalCopies+" etiket kontrol edildi.",Text,MessageBoxButtons.OK,MessageBoxIcon.Information);}catch(Exception x){MessageBox.Show(x.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);}},false);verify.Name="batch-label-check";
  bottom.Controls.Add(verify);
  // Previews only the plan's first page with the cloned template.
  var preview=Btn("Seçili etiketi önizle",()=>{try{var plan=BatchLabelPlanFromGrid(grid);ShowProductLabelPreview(plan.PageAt(0),selectedTemplate);}catch(Exception x){MessageBox.Show(x.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);}},false);preview.Name="batch-label-preview";
  bottom.Controls.Add(preview);
  var print=Btn("Toplu etiketleri yazdır",()=>{
   try
   {
    var plan=BatchLabelPlanFromGrid(grid);
    // The chosen printer is written into the cloned template before confirmation so the confirm
    // window shows it; with no selection it becomes "".
    selectedTemplate.Printer=(printer.SelectedItem as string)??"";
    if(!ConfirmBatchLabels(dialog,plan,selectedTemplate)) return;
    PrintBatchProductLabels(plan,selectedTemplate);
    MessageBox.Show("Toplu etiketler yazıcı kuyruğuna gönderildi.",Text,MessageBoxButtons.OK,MessageBoxIcon.Information);
   }
   catch(Exception x){MessageBox.Show(x.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  },true);print.Name="batch-label-print";
  bottom.Controls.Add(print);
  bottom.Controls.Add(Btn("Kapat",dialog.Close,false));
  table.Controls.Add(bottom,0,5);
  table.Controls.Add(new Label{Text="Bütün ürünler ortak seçili şablon ve yazıcıyla, listedeki sıra ve adetleriyle basılır. Şablonu değiştirmek için ana etiket ekranına dönün. Bu pencere açıldığı andaki fiyatlar kullanılır; yeni liste öncesi ürünleri yenileyin. Stok veya satış kaydı oluşmaz.",Dock=DockStyle.Fill,Font=new Font("Segoe UI",9)},0,6);
  update();
  return dialog;
 }
 /// <summary>
 /// Lists the plan as runs of identical labels and returns true only through the send button.
 /// Closing the window or pressing Escape gives a result other than OK.
 /// </summary>
 bool ConfirmBatchLabels(Form parent,ProductLabelBatchPlan plan,ProductLabelTemplate template)
 {
  using(var confirm=new Form{Text="Toplu etiket baskısını onaylayın",Size=new Size(820,560),StartPosition=FormStartPosition.CenterParent,Font=Font}){
   var table=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(16)};
   table.RowStyles.Add(new RowStyle(SizeType.Absolute,100));table.RowStyles.Add(new RowStyle(SizeType.Percent,100));table.RowStyles.Add(new RowStyle(SizeType.Absolute,55));
   confirm.Controls.Add(table);
   table.Controls.Add(new Label{Text="Yazıcı: "+(string.IsNullOrEmpty(template.Printer)?"SEÇİLMEDİ":template.Printer)+"\nŞablon: "+template.Width+" × "+template.Height+" mm\n"+plan.ProductCount+" ürün / "+plan.TotalCopies+" etiket. Tam listeyi kontrol edin.",Dock=DockStyle.Fill},0,0);
   var list=new ListBox{Dock=DockStyle.Fill,HorizontalScrollbar=true};
   // Merges consecutive pages with the same barcode and name into one line, then moves i past the
   // run. Example: pages A,A,A,B give i=0 and count 3, producing "A … 3 adet"; i becomes 2, the
   // loop moves it to 3, and B gets count 1. The same product in non-adjacent runs appears on
   // separate lines.
   for(int i=0;i<plan.TotalCopies;i++)
   {
    var content=plan.PageAt(i);int count=1;
    while(i+count<plan.TotalCopies){var next=plan.PageAt(i+count);if(next.Barcode!=content.Barcode||next.Name!=content.Name)break;count++;}
    list.Items.Add(content.Name+"  |  "+content.Barcode+"  |  "+count+" adet");
    i+=count-1;
   }
   table.Controls.Add(list,0,1);
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill};
   var confirmButton=Btn("Yazdırma kuyruğuna gönder",()=>{confirm.DialogResult=DialogResult.OK;confirm.Close();},true);
   buttons.Controls.Add(confirmButton);buttons.Controls.Add(Btn("Vazgeç",()=>{confirm.DialogResult=DialogResult.Cancel;confirm.Close();},false));
   // Controls[1] is the cancel button because it was added second, so Escape cancels.
   table.Controls.Add(buttons,0,2);confirm.CancelButton=buttons.Controls[1] as Button;
   return confirm.ShowDialog(parent)==DialogResult.OK;
  }
 }
 /// <summary>
 /// Technicians go to Service; when remote exists and its role is "Muhasebe", the accounting page
 /// opens; everyone else gets the start workspace.
 /// </summary>
 void ProHome() {if(IsTechnician) Service(); else if(remote!=null&&remote.Role=="Muhasebe") AccountingPage(); else StartWorkspace();}
 /// <summary>
 /// Only ToolStripControlHost items survive the clear. They are re-added before the Tool entries,
 /// so hosted controls stay first on the strip.
 /// </summary>
 void CompactTools() {var original=tools.Items.OfType<ToolStripControlHost>().ToArray();tools.Items.Clear();foreach(var edit in original) tools.Items.Add(edit);
  Tool("Başlangıç",Home);Tool("＋ Yeni ürün",()=>ItemEditor(null,false));Tool("Fiyat listesi",PriceList);Tool("Müşteriler",Customers);Tool("Yeni satış",Sale);Tool("Nasıl kullanılır?",GuidedHelp);Tool("Yenile",RefreshCurrent);
  // Closes the selected tab only when tabs is a WorkspaceTabs; otherwise the button does nothing.
  Tool("Sekmeyi kapat",()=>{var wt=tabs as WorkspaceTabs;if(wt!=null)wt.ClosePage(wt.SelectedTab);});}
 void StartWorkspace() {var p=Page("Başlangıç");
  InstallDailyHomeSummary(p);
  p.Controls.Add(L("",23));p.Controls.Add(L("",12));
  // A 3×2 grid of equal cells. The labels and actions arrays are paired by index, so they must
  // keep the same length and order.
  var commands=new TableLayoutPanel{Width=980,Height=300,ColumnCount=3,RowCount=2};for(int i=0;i<3;i++)commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33f));for(int i=0;i<2;i++)commands.RowStyles.Add(new RowStyle(SizeType.Percent,50));
  var labels=new[]{"ÜRÜN EKLE\nAdı, barkodu, durumu, fiyatı ve KDV'si","FİYAT LİSTESİ\nÜrün ve durum fiyatlarını gör","MÜŞTERİ EKLE\nİsim, iletişim ve hesap bilgileri","SATIŞ YAP\nÜrünleri seç, toplamı gör, satışı kaydet","TAHSİLAT / ÖDEME\nMüşteriden para al veya ödeme kaydet","GELİR / GİDER\nDiğer işletme gelir ve giderlerini kaydet"};
  var actions=new Action[]{()=>ItemEditor(null,false),PriceList,()=>PartyEditor(null,false),Sale,()=>Register("Kasa hareketleri"),IncomeExpense};
  // The column is i%3 and the row is i/3; for example i=4 lands in column 1, row 1. Only buttons 0
  // and 3 get true as Btn's third argument.
  for(int i=0;i<labels.Length;i++){var b=Btn(labels[i],actions[i],i==0||i==3);b.Dock=DockStyle.Fill;b.AutoSize=false;b.Margin=new Padding(6);b.Font=new Font("Segoe UI Semibold",11);commands.Controls.Add(b,i%3,i/3);}
  p.Controls.Add(commands);
  var links=new FlowLayoutPanel{Width=1000,Height=70};
  links.Controls.Add(Btn("Cari hesaplar",Customers,false));links.Controls.Add(Btn("Stok listesi",ProStock,false));links.Controls.Add(Btn("KDV hesapla",TaxCalculator,false));links.Controls.Add(Btn("Raporlar",LiveReports,false));
  // The annual review link is added only for the "Yönetici" and "Muhasebe" trade roles.
  if(CurrentTradeRole=="Yönetici"||CurrentTradeRole=="Muhasebe") links.Controls.Add(Btn("Yıl sonu ve zekât",AnnualReviewPage,false));
  links.Controls.Add(Btn("Yazıcı ayarları",Devices,false));
  p.Controls.Add(links);
  p.Controls.Add(L("",10));
 }
 void PriceList() {var p=Page("Stok fiyat listesi");p.Controls.Add(L("",11));var search=Input("");search.Width=600;p.Controls.Add(search);
  var g=Table(new[]{"Kod","Ürün","Durum","Geçerli fiyat","KDV %","Fiyat türü","KDV dahil toplam","Sıfır","İkinci el","Yenilenmiş","Arızalı"},340);
  // The list is rebuilt on every keystroke with tr-TR lower-casing. Splitting on space and tab
  // keeps empty pieces, and an empty piece is contained in any text, so extra spaces do not hide
  // rows.
  Action fill=delegate {g.Rows.Clear();var words=search.Text.Trim().ToLower(CultureInfo.GetCultureInfo("tr-TR")).Split(' ','\t');
 // Stock has a single entry: the item's condition, defaulting to "Sıfır", with the quantity summed
 // over all warehouses. Example: an "İkinci el" item with 3 and 2 in two warehouses shows 5 in
 // that column and 0 in the other three. A condition outside the four columns shows 0 everywhere.
 foreach(var i in data.Items) {var states=new[]{i.Condition}.Where(x=>!string.IsNullOrEmpty(x)).ToArray();var stock=new[]{new{Condition=i.Condition??"Sıfır",Quantity=data.Warehouses.Sum(w=>data.Stock(i.Id,w.Id))}};
  var st=string.Join(", ",states.Length==0?new[]{"Durum yok"}:states);var unit=TaxMath.Calculate(i.Price,0,i.VatRate,i.TaxIncluded);
  var text=(i.Id+" "+i.Name+" "+i.Barcode+" "+st).ToLower(CultureInfo.GetCultureInfo("tr-TR"));
  if(!words.All(w=>text.Contains(w)))continue;
  g.Rows.Add(i.Id,i.Name,st,Format(unit.Net),i.VatRate.ToString("0.##"),i.TaxIncluded?"Dahil":"Hariç",Format(unit.Gross),Format(stock.FirstOrDefault(x=>x.Condition=="Sıfır")==null?0:stock.First(x=>x.Condition=="Sıfır").Quantity),Format(stock.FirstOrDefault(x=>x.Condition=="İkinci el")==null?0:stock.First(x=>x.Condition=="İkinci el").Quantity),Format(stock.FirstOrDefault(x=>x.Condition=="Yenilenmiş")==null?0:stock.First(x=>x.Condition=="Yenilenmiş").Quantity),Format(stock.FirstOrDefault(x=>x.Condition=="Arızalı")==null?0:stock.First(x=>x.Condition=="Arızalı").Quantity));}};
 search.TextChanged+=(a,b)=>fill();fill();p.Controls.Add(g);
 // Finds the item by the Id in the first cell and refills the list after the editor returns.
 p.Controls.Add(Btn("Seçili ürünün fiyatlarını düzenle",()=>{var row=g.CurrentRow;if(row!=null){var code=Convert.ToString(row.Cells[0].Value);var item=data.Items.FirstOrDefault(x=>x.Id==code);if(item!=null){ItemEditor(item,false);fill();}}},true));
 p.Controls.Add(Btn("Yeni ürün ekle",()=>{ItemEditor(null,false);fill();},false));
 p.Controls.Add(Btn("CSV dışa aktar",()=>ExportGrid(g,"fiyat-listesi"),false));
 }
 void IncomeExpense() {var p=Page("Gelir / gider");
  p.Controls.Add(Btn("Yıl sonu ve zekât hesabı",AnnualReviewPage,true));
  p.Controls.Add(L("",12));
  var s=new TurkishDateTimePicker{Width=200,Value=DateTime.Today.AddMonths(-1)};var e=new TurkishDateTimePicker{Width=200,Value=DateTime.Today};var line=new FlowLayoutPanel{Width=1000,Height=45};line.Controls.Add(s);line.Controls.Add(e);p.Controls.Add(line);
  // Keeps uncancelled "Gelir" and "Gider" entries whose business day falls in the inclusive picker
  // range, newest first. Income and expense are totalled separately.
  var g=Table(new[]{"Kayıt","Tarih","Tür","Tutar","Açıklama"},300);var sum=L("",18);Action fill=delegate {g.Rows.Clear();var rows=data.Entries.Where(x=>!x.Cancelled&&(x.Type=="Gelir"||x.Type=="Gider")&&BusinessData.BusinessDay(x.Date)>=s.Value.Date&&BusinessData.BusinessDay(x.Date)<=e.Value.Date).OrderByDescending(x=>x.Date).ToList();foreach(var l in rows)g.Rows.Add(l.Id,l.Date.ToString("g"),l.Type,Format(l.Amount),l.Note);sum.Text="Gelir: "+Format(rows.Where(x=>x.Type=="Gelir").Sum(x=>x.Amount))+"   Gider: "+Format(rows.Where(x=>x.Type=="Gider").Sum(x=>x.Amount));};
   s.ValueChanged+=(a,r)=>fill();e.ValueChanged+=(a,r)=>fill();p.Controls.Add(g);p.Controls.Add(sum);fill();
   // The entry is cancelled only after Ask confirms, and the list refills only when Commit returns
   // true.
   var cmd=new FlowLayoutPanel{Width=1000,Height=65};cmd.Controls.Add(Btn("Gelir ekle",()=>IncomeEditor("Gelir"),true));cmd.Controls.Add(Btn("Gider ekle",()=>IncomeEditor("Gider"),false));cmd.Controls.Add(Btn("Seçili kaydı iptal et",()=>{var row=g.CurrentRow;if(row!=null){string id=Convert.ToString(row.Cells[0].Value);if(Ask("Kayıt iptal edilsin mi?")&&Commit(()=>data.Cancel(id)))fill();}},false));p.Controls.Add(cmd);p.Controls.Add(L("",10));
 }
}
