using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
partial class App
{
 private sealed partial class DailyReportView
 {
  public void Show()
  {
   // Show can be reached through the DailySummaryChanged subscription after the form is gone;
   // touching disposed controls would throw.
   if(f.IsDisposed)return;
   text.Clear();
   grid.Rows.Clear();
   // Print and save stay off until a report has been built and shown; any failure in the try
   // leaves them disabled with the error in the status line.
   print.Enabled=save.Enabled=false;
   try
   {
    // The report is built against today's date as well as the chosen day, so the same chosen day
    // can give a different summary on a later day.
    var report=DailyOverview.Build(app.data,date.Value,app.CurrentTradeRole,DateTime.Today);
    text.Text=DailyOverview.Text(report);
    // The shift state column reads "Vardiya yok" when no expected shift amount exists; otherwise
    // ShiftClosed picks between the last closed shift and an open one.
    foreach(var account in report.CashAccounts)grid.Rows.Add(account.Name,account.Opening,account.In,account.Out,account.Balance,account.ShiftExpected.HasValue?(account.ShiftClosed?"Son kapanan":"Açık"):"Vardiya yok",account.ShiftExpected,account.Counted,account.Difference);
    status.Text="İşletme: "+report.Business+" · Yerel hesaplama: "+DateTime.Now.ToString("HH:mm:ss")+" · "+(app.remote==null?"Ayrı deneme verisi":"Sunucu veri sürümü "+app.remote.Current.Revision)+" · Diğer terminallerdeki son işlemler için sunucudan yenileyin.";
    // The tab keeps the shown day so the page can be found again for that date.
    if(dailyTab!=null)dailyTab.Tag=new DailyPageReference{Day=date.Value.Date};
    print.Enabled=save.Enabled=true;
   }
   catch(Exception ex){status.Text=ex.Message;}
  }
  public void RefreshFromServer()
  {
   try
   {
    // Without a remote connection only the local data is redrawn; with one, a failed load falls to
    // the catch, which clears the page so stale figures are not shown as current.
    if(app.remote!=null)app.LoadRemote();
    render();
   }
   catch(Exception ex)
   {
    text.Clear();
    grid.Rows.Clear();
    print.Enabled=save.Enabled=false;
    status.Text="Yenilenemedi; son veri güncel kabul edilmedi: "+ex.Message;
   }
  }
  public void OnDateChanged(object s,EventArgs e)=>render();
  /// <summary>
  /// Unsubscribing on dispose stops the data-changed event from keeping this page alive or
  /// redrawing a closed form.
  /// </summary>
  public void OnDisposed(object s,EventArgs e)=>app.DailySummaryChanged-=render;
 }
 private sealed class ImportPage
 {
  public ComboBox kind;public ComboBox separator;public ComboBox culture;public FlowLayoutPanel mapping;public DataGridView preview;public Label info;public ImportTable loaded;public Dictionary<string,ComboBox> selectors;public Action build;public App owner;
  public void BuildMapping()
  {
   mapping.Controls.Clear();
   selectors.Clear();
   if(loaded==null)return;
   // Index 0 of the kind box means item cards; any other index maps party fields.
   string[] fields=kind.SelectedIndex!=0?new[]{"Ad","Tür","Telefon","E-posta","Vergi no","Adres"}:new[]{"Ad","Barkod","Fiyat","Açılış stok","KDV","KDV dahil","Birim","Kategori"};
   foreach(string field in fields)
   {
    var row=new FlowLayoutPanel{Width=900,Height=37};
    row.Controls.Add(new Label{Text=field,Width=150,AutoSize=false,Height=30});
    var column=new ComboBox{Width=400,DropDownStyle=ComboBoxStyle.DropDownList};
    // Slot 0 is the "not imported" choice, so each header sits one index above its column
    // position; Import subtracts 1, turning slot 0 into -1.
    column.Items.Add("(Aktarılmayacak)");
    column.Items.AddRange(loaded.Headers);
    column.SelectedIndex=0;
    // A header matching a field name, ignoring case and surrounding spaces, is preselected; if
    // several match, the last one wins.
    for(int i=0;i<loaded.Headers.Length;i++)if(loaded.Headers[i].Trim().Equals(field,StringComparison.OrdinalIgnoreCase))column.SelectedIndex=i+1;
    row.Controls.Add(column);
    mapping.Controls.Add(row);
    selectors[field]=column;
   }
  }
  public void ChooseFile()
  {
   using(var dialog=new OpenFileDialog{Filter="Excel / CSV|*.xlsx;*.csv;*.txt"})
   {
    if(dialog.ShowDialog(owner)!=DialogResult.OK)return;
    try
    {
     // Separator index 0 is ';', 1 is ',', anything else is tab.
     loaded=ImportReader.Read(dialog.FileName,separator.SelectedIndex==0?';':separator.SelectedIndex==1?',':'\t');
     preview.Rows.Clear();
     // Row 0 is taken as the header row, so previewing starts at index 1 and the shown row number
     // is i+1 to match the spreadsheet's 1-based numbering; at most 100 data rows are shown.
     for(int i=1;i<loaded.Rows.Count && i<=100;i++)preview.Rows.Add(i+1,loaded.Rows[i].ElementAtOrDefault(0),loaded.Rows[i].ElementAtOrDefault(1),loaded.Rows[i].ElementAtOrDefault(2));
     // Opening an .xlsx switches the number culture to en-US (index 1); for CSV and text files the
     // user's choice is kept.
     if(Path.GetExtension(dialog.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase))culture.SelectedIndex=1;
     // The header row is not counted: a file with 101 rows reports 100 card rows.
     info.Text=(loaded.Rows.Count-1)+" kart satırı bulundu; ilk 100 satır gösteriliyor.";
     build();
    }
    catch(Exception ex)
    {
     // After a failed read all mapping and preview state is cleared so Import cannot run against a
     // half-loaded table.
     loaded=null;
     selectors.Clear();
     mapping.Controls.Clear();
     preview.Rows.Clear();
     MessageBox.Show(ex.Message);
    }
   }
  }
  public void SaveTemplate()=>owner.SaveImportTemplate(kind.SelectedIndex==0);
  public void OnKindChanged(object s,EventArgs e)=>build();
  public void Import()
  {
   if(loaded==null){MessageBox.Show("Önce dosya seçin.");return;}
   try
   {
    // A value of -1 marks a field left unmapped.
    var columns=selectors.ToDictionary(x=>x.Key,x=>x.Value.SelectedIndex-1);
    var review=owner.ConfirmImport(loaded,columns,kind.SelectedIndex==0,CultureInfo.GetCultureInfo(culture.SelectedIndex==0?"tr-TR":"en-US"));
    // A null review means the user cancelled the confirmation; nothing is committed.
    if(review==null)return;
    // The reviewed candidate is cloned before it becomes the live data, so later edits to it
    // cannot reach the committed state.
    if(owner.Commit(()=>owner.data=WireJson.Clone<BusinessData>(review.Candidate)))
    {
     loaded=null;
     selectors.Clear();
     mapping.Controls.Clear();
     preview.Rows.Clear();
     info.Text="Aktarım kaydedildi. Kaynak dosya değiştirilmedi.";
    }
   }
   catch(Exception ex){MessageBox.Show(ex.Message);}
  }
 }
 private sealed class FinanceKindFilter
 {
  public string kind;
  /// <summary>
  /// "Nakit/banka" is a grouped filter covering both cash and bank cards; every other value must
  /// match the card kind exactly.
  /// </summary>
  public bool Matches(FinanceCard x)=>kind=="Nakit/banka"?x.Kind=="Kasa"||x.Kind=="Banka":x.Kind==kind;
 }
 private sealed class SettingsPage
 {
  public TextBox name;public TextBox address;public TextBox office;public TextBox tax;public ComboBox cash;public ComboBox bank;public ComboBox pos;public App owner;
  public void Save()
  {
   if(string.IsNullOrWhiteSpace(name.Text)){MessageBox.Show("İşletme adı gerekli.");return;}
   if(owner.Commit(Apply))
   {
    // The cached business name is refreshed only after the commit succeeds.
    owner.business=owner.data.Business;
    MessageBox.Show("Ayarlar kaydedildi. Önceki hareketlerin hesapları değişmedi.");
   }
  }
  public void Apply()
  {
   owner.data.Business=name.Text.Trim();
   owner.data.Address=address.Text.Trim();
   owner.data.TaxOffice=office.Text.Trim();
   owner.data.TaxNumber=tax.Text.Trim();
   owner.data.DefaultCash=owner.Key(cash);
   owner.data.DefaultBank=owner.Key(bank);
   owner.data.DefaultPos=owner.Key(pos);
  }
 }
 private sealed class WarehouseBranchFilter
 {
  public WarehouseCard warehouse;
  public bool Matches(BranchCard b)=>b.Id==warehouse.Branch;
 }
 private sealed class GridEditAction
 {
  public DataGridView grid;public Action<string> edit;
  public void EditCurrent(){if(grid.CurrentRow!=null)edit(Convert.ToString(grid.CurrentRow.Cells[0].Value));}
 }
 private sealed class BranchEditContext
 {
  public App owner;public string id;
  public bool Matches(BranchCard x)=>x.Id==id;
 }
 private sealed class BranchDialog
 {
  public Form dialog;
 }
 private sealed class BranchEditor
 {
  public BranchDialog holder;public BranchEditContext context;public BranchCard original;public TextBox code;public TextBox name;
  public void Save()
  {
   if(context.owner.Commit(Apply))
   {
    holder.dialog.Close();
    context.owner.DefinitionsPage();
   }
  }
  public void Apply()
  {
   // For new branches the code text is passed untrimmed and name checking is left to AddBranch;
   // only edits check the name here.
   if(original==null)context.owner.data.AddBranch(code.Text,name.Text.Trim());
   else
   {
    if(string.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Şube adı gerekli.");
    // Editing changes only the name; the code of an existing branch is not touched.
    context.owner.data.Branches.First(x=>x.Id==context.id).Name=name.Text.Trim();
   }
  }
 }
 private sealed class WarehouseEditContext
 {
  public App owner;public string id;
  public bool Matches(WarehouseCard x)=>x.Id==id;
 }
 private sealed class WarehouseDialog
 {
  public Form dialog;
 }
 private sealed class WarehouseEditor
 {
  public WarehouseDialog holder;public WarehouseEditContext context;public WarehouseCard original;public TextBox code;public TextBox name;public ComboBox branch;
  public void Save()
  {
   if(context.owner.Commit(Apply))
   {
    holder.dialog.Close();
    context.owner.DefinitionsPage();
   }
  }
  public void Apply()
  {
   if(original==null)context.owner.data.AddWarehouse(code.Text,name.Text.Trim(),context.owner.Key(branch));
   else
   {
    if(string.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Depo adı gerekli.");
    context.owner.data.Warehouses.First(IsEdited).Name=name.Text.Trim();
   }
  }
  public bool IsEdited(WarehouseCard x)=>x.Id==context.id;
 }
 private sealed class FinanceEditContext
 {
  public App owner;public string id;
  public bool Matches(FinanceCard x)=>x.Id==id;
 }
 private sealed class FinanceDialog
 {
  public Form dialog;
 }
 private sealed class FinanceEditor
 {
  public FinanceDialog holder;public FinanceEditContext context;public FinanceCard original;public TextBox code;public TextBox name;public ComboBox kind;public TextBox detail;
  public void Save()
  {
   if(context.owner.Commit(Apply))
   {
    holder.dialog.Close();
    context.owner.DefinitionsPage();
   }
  }
  public void Apply()
  {
   if(original==null)context.owner.data.AddFinance(code.Text,name.Text.Trim(),kind.Text,detail.Text.Trim());
   else
   {
    if(string.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Hesap adı gerekli.");
    var card=context.owner.data.FinanceCards.First(x=>x.Id==context.id);
    card.Name=name.Text.Trim();
    // On edit, kind and code stay fixed; only name and detail change.
    card.Detail=detail.Text.Trim();
   }
  }
 }
 private sealed class DepotStockPage
 {
  public ComboBox depot;public DataGridView g;public Action fill;public App owner;
  public void Fill()
  {
   g.Rows.Clear();
   // Items with no unit show "Adet".
   foreach(var item in owner.data.Items)g.Rows.Add(item.Id,item.Name,item.Unit??"Adet",owner.data.Stock(item.Id,owner.Key(depot)));
  }
  public void OnDepotChanged(object s,EventArgs e)=>fill();
  public void Export()=>owner.ExportGrid(g,"Depo-stok");
 }
 private sealed class AccountMovementsPage
 {
  public ComboBox account;public DataGridView g;public Label balance;public Action fill;public App owner;
  public void Fill()
  {
   g.Rows.Clear();
   string id=owner.Key(account);
   // Rows are ordered by full timestamp but shown by business day, so the printed date may differ
   // from the calendar date of the stamp.
   foreach(var row in owner.data.BookRows().Where(x=>x.Account==id).OrderBy(x=>x.Date))g.Rows.Add(BusinessData.BusinessDay(row.Date).ToString("dd.MM.yyyy"),row.Number,row.Debit.ToString("N2"),row.Credit.ToString("N2"),row.Note);
   balance.Text="Bakiye: "+owner.data.CardBalance(id).ToString("N2")+" ₺";
  }
  public void OnAccountChanged(object s,EventArgs e)=>fill();
  public void Export()=>owner.ExportGrid(g,"Hesap-hareket");
 }
 private sealed class ScannedRowMatch
 {
  public ScannedItem decoded;public ItemCard item;public decimal price;public App owner;
  public bool IsScannedItem(ItemCard x)=>x.Id==decoded.Item;
  /// <summary>
  /// A scanned item is merged into an existing row only when price, VAT and tax-included flag all
  /// match, the discount is zero and the row has no tracking tag; otherwise a new row is needed.
  /// </summary>
  public bool IsSameRow(DataGridViewRow r)=>(string)r.Cells[0].Value==item.Id && r.Tag==null && owner.ReadDecimal(r.Cells[4].Value,"Birim fiyat")==price && owner.ReadDecimal(r.Cells[5].Value,"İndirim")==0m && owner.ReadDecimal(r.Cells[6].Value,"KDV")==item.VatRate && Convert.ToBoolean(r.Cells[7].Value)==item.TaxIncluded;
 }
 private sealed class BarcodeEntry
 {
  public BarcodeInput input;public Label message;public Action scan;public App owner;public DataGridView grid;public string type;public Action totals;
  public void Scan()
  {
   try
   {
    owner.AddScannedDocumentRow(grid,type,input.Text);
    totals();
    // Scanning only fills the grid; stock moves when the document is saved.
    message.Text="Ürün/miktar eklendi. Kaydetmeden stok değişmez.";
    input.Clear();
   }
   catch(Exception ex)
   {
    message.Text=ex.Message;
    // On failure the input text is kept and selected so the next scan replaces it.
    input.SelectAll();
   }
   input.Focus();
  }
  public void OnSubmitted(object s,EventArgs e)=>scan();
  public void Submit()=>input.Submit();
  public void OnShown(object s,EventArgs e)=>input.Focus();
 }
 private sealed class DocumentContext
 {
  public string type;public App owner;public string menu;
 }
 private sealed class DocumentDialog
 {
  public DocumentContext context;public Form dialog;
  public void Close()=>dialog.Close();
 }
 private sealed class DocumentEditor
 {
  public DocumentDialog holder;public DocumentContext context;public TextBox number;public TurkishDateTimePicker date;public ComboBox party;public ComboBox depot;public TextBox note;public ComboBox choose;public DataGridView g;public Label summary;public bool updatingTotals;public Action totals;
  public void UpdateTotals()
  {
   // Changing cells while totals are written can raise the change events again; the flag stops
   // that re-entry.
   if(updatingTotals)return;
   updatingTotals=true;
   try
   {
    try
    {
     var lines=context.owner.ReadDocumentLines(g);
     // Totals are always formatted in tr-TR, whatever the thread culture.
     summary.Text="Matrah: "+lines.Sum(x=>x.Tax.Net).ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" ₺   KDV: "+lines.Sum(x=>x.Tax.Vat).ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" ₺   Genel: "+lines.Sum(x=>x.Total).ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" ₺";
    }
    catch(ArgumentException ex){summary.Text=ex.Message;}
   }
   finally{updatingTotals=false;}
  }
  /// <summary>
  /// Only columns 3 to 7 (quantity, price, discount, VAT and tax-included flag) affect totals.
  /// </summary>
  public void OnCellValueChanged(object s,DataGridViewCellEventArgs e){if(e.ColumnIndex>=3 && e.ColumnIndex<=7)totals();}
  public void OnRowsChanged(object s,DataGridViewCellEventArgs e)=>totals();
  public void AddChosenItem()
  {
   if(choose.SelectedItem==null)return;
   var item=context.owner.data.Items.First(IsChosenItem);
   // Sales use the item's sale price, purchases its purchase price; new rows start with quantity 1
   // and no discount.
   g.Rows.Add(item.Id,item.Name,item.Unit??"Adet",1m,context.type=="Satış"?item.Price:item.PurchasePrice,0m,item.VatRate,item.TaxIncluded,0m,0m,0m);
   totals();
  }
  public void EditTracking()=>context.owner.EditGridTracking(g);
  public void RemoveCurrentRow()
  {
   if(g.CurrentRow!=null)g.Rows.RemoveAt(g.CurrentRow.Index);
   totals();
  }
  public void Save()
  {
   // EndEdit pushes the cell being typed into the grid; a value it rejects blocks saving.
   if(!g.EndEdit()){MessageBox.Show("Hatalı satırı düzeltin.");return;}
   List<DocumentLine> lines;
   try{lines=context.owner.ReadDocumentLines(g);}
   catch(Exception ex){MessageBox.Show(ex.Message);return;}
   if(context.owner.CommitTrade("Alış / satış belgesi",next=>next.PostDocument(context.type,number.Text.Trim(),context.owner.Key(party),date.Value.Date,context.owner.Key(depot),note.Text,lines)))
   {
    holder.dialog.Close();
    context.owner.Register(context.menu);
   }
  }
  public bool IsChosenItem(ItemCard x)=>x.Id==context.owner.Key(choose);
 }
 private sealed class DocumentHistoryList
 {
  public TextBox search;public TurkishDateTimePicker from;public TurkishDateTimePicker to;public CheckBox cancelled;public DataGridView g;public Label info;public Action fill;public App owner;
  public void Fill()
  {
   g.Rows.Clear();
   if(from.Value.Date>to.Value.Date){info.Text="Başlangıç tarihi bitişten sonra olamaz.";return;}
   // Entries are grouped by document key, and the newest document (by its earliest entry) comes
   // first; the count covers all matches, though only 200 are drawn.
   var documents=owner.data.Entries.Where(x=>x.Type=="Satış" || x.Type=="Alış").GroupBy(new Func<Entry,string>(owner.data.DocumentKey)).Where(Matches).OrderByDescending(x=>x.Min(e=>e.Date)).ToList();
   foreach(var document in documents.Take(200))
   {
    var history=owner.data.GetDocumentHistory(document.Key);
    g.Rows.Add(history.Key,BusinessData.BusinessDay(history.Date).ToString("dd.MM.yyyy"),history.Kind,history.Number,history.PartyName,history.OriginalGross,history.ActiveGross,history.Open,history.Cancelled?"İptal":"Kayıtlı");
   }
   info.Text=documents.Count+" belge bulundu; ilk 200 gösteriliyor. Tarih/aramanızı daraltabilirsiniz.";
  }
  public void OnSearchChanged(object s,EventArgs e)=>fill();
  public void OnFromChanged(object s,EventArgs e)=>fill();
  public void OnToChanged(object s,EventArgs e)=>fill();
  public void OnCancelledChanged(object s,EventArgs e)=>fill();
  public void OpenCurrent(){if(g.CurrentRow!=null)owner.OpenDocumentHistory((string)g.CurrentRow.Cells[0].Value);}
  public void Export()=>owner.ExportGrid(g,"belge-gecmisi-listesi");
  public bool Matches(IGrouping<string,Entry> group)
  {
   var first=group.First();
   // First throws if the document's party is not among the parties.
   var party=owner.data.Parties.First(x=>x.Id==first.Party);
   // Cancelled documents appear only when the box is ticked; a document with at least one live
   // entry always passes this check. Dates compare by business day of the first entry.
   return (cancelled.Checked || group.Any(x=>!x.Cancelled)) && BusinessData.BusinessDay(first.Date)>=from.Value.Date && BusinessData.BusinessDay(first.Date)<=to.Value.Date && (group.Key+" "+first.DocumentNo+" "+party.Name+" "+first.Party).IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase)>=0;
  }
 }
 private sealed class HistoryDialog
 {
  public Form dialog;
 }
 private sealed class HistoryChooser
 {
  public HistoryDialog holder;public ComboBox selected;public App owner;
  public void Open()
  {
   string key=owner.Key(selected);
   // The chooser is closed before the history window opens.
   holder.dialog.Close();
   owner.ShowDocumentHistory(key);
  }
 }
 private sealed class HistoryOpener
 {
  public App owner;public string key;
  public void Open()=>owner.ShowDocumentHistory(key);
 }
 private sealed partial class DocumentHistoryView
 {
  public DataGridView g;public App owner;public DocumentHistoryResult history;
  public void Print()=>owner.DocumentWindow(history.Text(),history.Kind=="Satış"?"Satış fişi":"Sevk / paket listesi");
 }
}
