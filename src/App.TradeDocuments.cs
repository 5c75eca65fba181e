/*
 * Builds the trade screens: a per-depot stock list, a cash/bank account ledger, a sales/purchase
 * document editor with barcode entry, and the document history list and detail pages. In the
 * editor, rows arrive from the product button or from the scanner through AddScannedDocumentRow.
 * Edits recompute each row's tax with TaxMath.Calculate, and the shared totals delegate refreshes
 * the summary. On save, ReadDocumentLines turns the rows into DocumentLine objects for CommitTrade
 * and PostDocument. History pages pass through HistoryAccess first, then read from local data, or
 * from the remote connection when one exists.
 */
using System;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Sockets;
using System.Linq;
using System.Xml.Linq;
using System.ServiceProcess;
using System.Security.Principal;

partial class App : Form
{
    /// <summary>
    /// Lists every item with its stock quantity. The first option, "Tüm depolar", sums data.Stock
    /// over all warehouses; any other option reads the stock of Key(depot) only. For example, 5
    /// units in one warehouse and 3 in another show 8 under "Tüm depolar".
    /// </summary>
    void WarehouseInventory()
    {
        var wrap=Page("Depolara göre stok");
        var depot=Select(wrap,"Depo",new[]{"Tüm depolar"}.Concat(DepotOptions()).ToArray());
        var grid=Table(new[]{"Ürün kodu","Ürün","Birim","Miktar"},340);
        // Refilling clears the grid first, so every selection change rebuilds the whole list; a
        // null unit is shown as "Adet".
        Action fill=()=>{ grid.Rows.Clear(); foreach(var x in data.Items) grid.Rows.Add(x.Id,x.Name,x.Unit??"Adet",depot.SelectedIndex==0?data.Warehouses.Sum(w=>data.Stock(x.Id,w.Id)):data.Stock(x.Id,Key(depot))); };
        // The handler is attached before the first fill() call, so the grid shows data on open and
        // follows every later selection.
        depot.SelectedIndexChanged+=delegate{fill();}; fill();
        wrap.Controls.Add(grid);
        wrap.Controls.Add(Btn("CSV dışa aktar",delegate{ ExportGrid(grid,"depo-stok"); }));
    }
    /// <summary>
    /// Shows the book rows of the chosen finance account and a closing balance under the grid.
    /// </summary>
    void FinanceLedger()
    {
        var wrap=Page("Kasa / banka hesap hareketleri");
        var account=Select(wrap,"Hesap",data.FinanceCards.Select(x=>x.Id+" | "+x.Name).ToArray());
        var grid=Table(new[]{"Tarih","İşlem","Borç / giriş","Alacak / çıkış","Açıklama"},340);
        // The balance restarts at zero on each fill and adds debit minus credit for every matching
        // row. For example, rows of debit 100, credit 30 and credit 20 end at 50, shown with two
        // decimals.
        var balance=L("",18.0F); Action fill=delegate{ grid.Rows.Clear(); decimal bal=0; foreach(var x in data.BookRows().Where(r=>r.Account==Key(account))) { bal+=x.Debit-x.Credit; grid.Rows.Add(x.Date.ToString("dd.MM.yyyy"),x.Number,x.Debit,x.Credit,x.Note); } balance.Text="Bakiyeniz: "+bal.ToString("N2")+" ₺"; };
        account.SelectedIndexChanged+=delegate{fill();}; fill();
        wrap.Controls.Add(grid); wrap.Controls.Add(balance);
        // The export queries BookRows again instead of reading the grid. Kind and Number both take
        // x.Number, and Total is debit minus credit. Status is "Gelen" when Debit is positive and
        // "Giden" otherwise, so a row with credit 40 exports as Total -40, "Giden".
        wrap.Controls.Add(Btn("CSV dışa aktar",delegate{ Export(data.BookRows().Where(r=>r.Account==Key(account)).Select(x=>new ReportRow{Date=x.Date,Kind=x.Number,Number=x.Number,Party=x.Party,Item=x.Note,Quantity=0,Unit="",Price=0,Total=x.Debit-x.Credit,Status=x.Debit>0?"Gelen":"Giden"}),"kasa-hesap-hareketleri.csv"); }));
    }
    /// <summary>
    /// Turns one scanned barcode into a document row or a quantity increase. It throws
    /// ArgumentException on any rule breach so the caller can show the message. EndEdit commits a
    /// pending cell edit first; Single throws when the decoded item id matches no item or more than
    /// one.
    /// </summary>
    void AddScannedDocumentRow(DataGridView grid,string type,string barcode)
    {
        if(!grid.EndEdit()) throw new ArgumentException("Önce hatalı satırı düzeltin.");
        var decoded=data.DecodeBarcode(barcode);
        var item=data.Items.Single(x=>x.Id==decoded.Item);
        // Service-only items are refused only on purchases; sales may include them.
        if(type=="Alış"&&item.ServiceOnly) throw new ArgumentException("Hizmet kartına mal kabulü yapılamaz.");
        // Sales use the item's sale price; any other type uses the purchase price, which also
        // decides which existing row can match.
        var price=type=="Satış"?item.Price:item.PurchasePrice;
        DataGridViewRow match=null;
        // Merging happens only for items whose tracking mode is "Yok". A match needs the same item
        // id (ordinal comparison), the same unit price in column 4 and a zero discount in column
        // 5. Serial- or lot-tracked items always get their own row, because each row carries its
        // own trace selection in Tag.
        if(data.TrackingMode(item.Id)=="Yok") match=grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>string.Equals(Convert.ToString(r.Cells[0].Value),item.Id,StringComparison.Ordinal)&&Convert.ToDecimal(r.Cells[4].Value)==price&&Convert.ToDecimal(r.Cells[5].Value)==0);
        if(match!=null){
            var newQty=ReadDecimal(match.Cells[3].Value,"Miktar")+decoded.Qty;
            // The sum must stay at or below 1,000,000 and have at most two decimals. For example,
            // 2.5 plus 0.125 gives 2.625, which differs from its rounding to 2.63, so it is
            // rejected. The row is left unchanged because the check comes before the write.
            if(newQty>1000000||newQty!=Math.Round(newQty,2)) throw new ArgumentException("Miktar sınırı aşıldı.");
            // Writing the quantity cell from code raises CellValueChanged outside edit mode, so
            // the editor's handler recomputes this row without asking for confirmation.
            match.Cells[3].Value=newQty; grid.CurrentCell=match.Cells[3];
        }else{
            // The values follow the editor's column order: id, name, unit, quantity, price,
            // discount 0, VAT rate, included flag, then net, VAT and gross as 0M. The non-null 0M
            // in the last column lets the CellValueChanged handler recompute this row later, since
            // it skips rows whose last cell is null.
            var index=grid.Rows.Add(item.Id,item.Name,item.Unit??"Adet",decoded.Qty,price,0M,item.VatRate,item.TaxIncluded,0M,0M,0M);
            grid.CurrentCell=grid.Rows[index].Cells[3];
        }
    }
    /// <summary>
    /// Adds the scanner row to row 2 of the editor frame. It holds an input box, a button and a
    /// status label, and both the button and the input's ScanCompleted event run the same scan
    /// delegate. Focus moves to the input when the dialog is shown, so the first scan goes straight
    /// into it.
    /// </summary>
    void InstallDocumentBarcode(Form dialog,TableLayoutPanel frame,DataGridView grid,string type,Action totals)
    {
        var row=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Padding=new Padding(0,5,0,0)};
        row.Controls.Add(new Label{Text="Barkod okuyucu (Enter / Tab)",Width=185,Height=34,TextAlign=ContentAlignment.MiddleLeft});
        var input=new BarcodeInput{Name="documentBarcode",AccessibleName=type+" belgesi barkod okuyucu",Width=280,Font=new Font("Consolas",15F)};
        var message=new Label{Name="documentBarcodeStatus",AutoSize=false,Width=290,Height=38,AutoEllipsis=true,Text="Okutma satır ekler; kaydetmeden stok değişmez."};
        // Any exception from adding the row or from totals() lands in the single catch. On success
        // the input is cleared for the next scan; on failure its text is selected so the next scan
        // replaces it.
        Action scan=delegate
        {
            try{
                AddScannedDocumentRow(grid,type,input.Text);
                totals();
                message.Text="Satır eklendi — sıradaki barkodu okutun.";
                message.ForeColor=Color.FromArgb(0,92,92);
                input.Clear();
            }catch(Exception ex){
                message.Text="Okutma reddedildi: "+ex.Message;
                message.ForeColor=Color.FromArgb(180,70,50);
                input.SelectAll();
            }
        };
        input.ScanCompleted+=delegate{scan();};
        row.Controls.Add(input);
        row.Controls.Add(Btn("Okut ve satıra ekle",scan,false));
        row.Controls.Add(message);
        frame.Controls.Add(row,0,2);
        dialog.Shown+=delegate{input.Focus();};
    }
    /// <summary>
    /// Formats the cell value as text in the current culture and parses it back with
    /// NumberStyles.Number in the same culture. On failure it throws ArgumentException naming the
    /// field. A null cell becomes an empty string, which fails to parse and throws. Under tr-TR,
    /// for example, "1.234,5" parses to 1234.5.
    /// </summary>
    decimal ReadDecimal(object value,string label)
    {
        decimal x;
        if(!decimal.TryParse(Convert.ToString(value,CultureInfo.CurrentCulture),NumberStyles.Number,CultureInfo.CurrentCulture,out x)) throw new ArgumentException(label+" alanı sayı olmalı.");
        return x;
    }
    /// <summary>
    /// Converts each grid row into a DocumentLine, reading cells by fixed index 0 and 3 to 7.
    /// Tracking comes from WireJson.Clone of the row's Tag when that Tag is a TraceSelection.
    /// </summary>
    List<DocumentLine> ReadDocumentLines(DataGridView grid)
    {
        var lines=new List<DocumentLine>();
        foreach(DataGridViewRow row in grid.Rows)
        {
            var line=new DocumentLine{Tracking=WireJson.Clone<TraceSelection>(row.Tag as TraceSelection),Item=Convert.ToString(row.Cells[0].Value),Qty=ReadDecimal(row.Cells[3].Value,"Miktar"),Price=ReadDecimal(row.Cells[4].Value,"Birim fiyat"),Discount=ReadDecimal(row.Cells[5].Value,"İndirim"),VatRate=ReadDecimal(row.Cells[6].Value,"KDV oranı"),TaxIncluded=Convert.ToBoolean(row.Cells[7].Value)};
            // Quantity must be in (0, 1,000,000] and price in [0, 100,000,000]; discount and VAT
            // rate are not range-checked here. The first failing row throws, and no list is
            // returned.
            if(line.Qty<=0||line.Qty>1000000||line.Price<0||line.Price>100000000) throw new ArgumentException("Miktar pozitif ve fiyat geçerli olmalı.");
            // The computed net, VAT and total are written back into columns 8 to 10 as each row is
            // read, so rows before a failing one have already been updated.
            row.Cells[8].Value=line.Tax.Net; row.Cells[9].Value=line.Tax.Vat; row.Cells[10].Value=line.Total; lines.Add(line);
        }
        return lines;
    }
    /// <summary>
    /// Only the menu text "Satış belgeleri" opens a sales document; any other text opens a
    /// purchase. The modal form's six frame rows hold the title, header fields, scanner row,
    /// product buttons, line grid and footer. The using block disposes the form once ShowDialog
    /// returns.
    /// </summary>
    void DocumentEditor(string menu)
    {
        string type=menu=="Satış belgeleri"?"Satış":"Alış";
        using(var d=new Form{Text=type+" belgesi / Yerel kayıt",Size=new Size(1200,860),MinimumSize=new Size(1050,740),StartPosition=FormStartPosition.CenterParent,Font=this.Font,BackColor=bg})
        {
            var frame=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(18)};
            frame.RowStyles.Add(new RowStyle(SizeType.Absolute,48));frame.RowStyles.Add(new RowStyle(SizeType.Absolute,180));frame.RowStyles.Add(new RowStyle(SizeType.Absolute,56));frame.RowStyles.Add(new RowStyle(SizeType.Absolute,66));frame.RowStyles.Add(new RowStyle(SizeType.Percent,100));frame.RowStyles.Add(new RowStyle(SizeType.Absolute,155));
            frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));d.Controls.Add(frame);EditorKeys(d);
            frame.Controls.Add(new Label{Text=type+" belgesi  /  Üst bilgiler · Ürün satırları · Toplamlar",Dock=DockStyle.Fill,Font=new Font("Segoe UI Semibold",19F),ForeColor=ink},0,0);
            var head=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=2,BackColor=Color.White};for(int i=0;i<3;i++)head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33F));for(int i=0;i<2;i++)head.RowStyles.Add(new RowStyle(SizeType.Percent,50));frame.Controls.Add(head,0,1);
            // The default number is a "SAT-" or "ALI-" prefix plus a timestamp to the millisecond.
            // MaxDate keeps the document date from going past today. The first party is
            // preselected only when the list is not empty.
            var number=new TextBox{Text=(type=="Satış"?"SAT-":"ALI-")+DateTime.Now.ToString("yyyyMMddHHmmssfff"),MaxLength=50};var date=new TurkishDateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",Value=DateTime.Today,MaxDate=DateTime.Today};var party=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};party.Items.AddRange(data.Parties.Select(p=>p.Id+" | "+p.Name).ToArray());if(party.Items.Count>0)party.SelectedIndex=0;var depot=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};depot.Items.AddRange(DepotOptions());depot.SelectedIndex=0;var note=new TextBox{MaxLength=1000};
            var pay=new TextBox{Text="Açık hesap / tahsilat-ödeme ayrı"};pay.ReadOnly=true;
            Control[] controls={number,date,party,depot,note,pay};string[] labels={"Belge numarası *","Belge tarihi","Cari hesap *",type=="Satış"?"Çıkış deposu":"Giriş deposu","Belge açıklaması","Çalışma şekli"};
            // The six header fields fill a 3×2 table: i%3 gives the column and i/3 the row, so
            // index 4 (note) lands in column 1, row 1.
            for(int i=0;i<controls.Length;i++){var block=new Panel{Dock=DockStyle.Fill,Padding=new Padding(10)};controls[i].Dock=DockStyle.Top;block.Controls.Add(controls[i]);block.Controls.Add(new Label{Text=labels[i],Dock=DockStyle.Top,Height=24,ForeColor=ink});head.Controls.Add(block,i%3,i/3);}
            var products=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(0,12,0,0)}; frame.Controls.Add(products,0,3);
            var selector=new ComboBox{Width=390,DropDownStyle=ComboBoxStyle.DropDownList}; selector.Items.AddRange(data.Items.Select(x=>x.Id+" | "+x.Name).ToArray()); if(selector.Items.Count>0) selector.SelectedIndex=0; products.Controls.Add(selector);
            // Column 0 holds the item id and is hidden, yet every handler here, plus
            // AddScannedDocumentRow and ReadDocumentLines, reads it by index. Indices 3 to 10 are
            // quantity, price, discount, VAT rate, included, net, VAT and gross.
            var grid=Table(new[]{"ID","Stok / ürün","Birim","Miktar","Birim fiyat (₺)","İndirim %","KDV %","Dahil?","Matrah","KDV","Genel toplam"},250);grid.Dock=DockStyle.Fill;grid.ReadOnly=false;grid.Columns[0].Visible=false;
            // Quantity and unit price remain user-editable; totals are always recomputed locally.
            var name=grid.Columns[1];var unit=grid.Columns[2];var netColumn=grid.Columns[8];var vatColumn=grid.Columns[9];var total=grid.Columns[10];
            total.ReadOnly=vatColumn.ReadOnly=netColumn.ReadOnly=unit.ReadOnly=name.ReadOnly=true;
            // Removing column 7 and inserting a checkbox column at the same index keeps every
            // other column index unchanged.
            grid.Columns.RemoveAt(7);grid.Columns.Insert(7,new DataGridViewCheckBoxColumn{Name="Dahil?",HeaderText="Dahil?"});
            // The numeric columns get decimal values and N2 display in tr-TR; index 7 is skipped
            // because it is the checkbox column.
            for(int i=3;i<=10;i++){if(i==7)continue;grid.Columns[i].ValueType=typeof(decimal);grid.Columns[i].DefaultCellStyle.Format="N2";grid.Columns[i].DefaultCellStyle.FormatProvider=CultureInfo.GetCultureInfo("tr-TR");}
            frame.Controls.Add(grid,0,4);
            // Invalid cell input is not thrown; the user sees a message instead.
            grid.DataError+=delegate(object s,DataGridViewDataErrorEventArgs e){e.ThrowException=false;MessageBox.Show("Sayısal alanlara geçerli değer girin.");};
            
            var bottom=new Panel{Dock=DockStyle.Fill};frame.Controls.Add(bottom,0,5);var summary=new Label{Dock=DockStyle.Top,Height=55,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI Semibold",13F),ForeColor=teal};bottom.Controls.Add(summary);var note2=new Label{Text="Matrah ve KDV hesaplanır. Resmî fatura/e-belge değildir. Kaydetmeden stok ve cari değişmez.",Location=new Point(8,60),AutoSize=true,ForeColor=ink,Font=new Font("Segoe UI",9F)};bottom.Controls.Add(note2);var foot=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft};bottom.Controls.Add(foot);
            // Sums net, VAT and gross for every row from the raw inputs, passing q*p with
            // discount, rate and the included flag to TaxMath.Calculate, rather than reading
            // columns 8 to 10. For example, quantity 2 at price 50 passes a base of 100. An
            // unparseable cell makes it throw through ReadDecimal. The updating flag declared here
            // is shared by the grid handlers below.
            bool updating=false;Action totals=delegate{decimal net=0,vat=0,gross=0;foreach(DataGridViewRow r in grid.Rows){var q=ReadDecimal(r.Cells[3].Value,"Miktar");var p=ReadDecimal(r.Cells[4].Value,"Birim fiyat");var disc=ReadDecimal(r.Cells[5].Value,"İndirim");var rate=ReadDecimal(r.Cells[6].Value,"KDV oranı");var included=Convert.ToBoolean(r.Cells[7].Value);var tax=TaxMath.Calculate(q*p,disc,rate,included);net+=tax.Net;vat+=tax.Vat;gross+=tax.Gross;}summary.Text="Matrah: "+net.ToString("N2")+" ₺     KDV: "+vat.ToString("N2")+" ₺     Genel toplam: "+gross.ToString("N2")+" ₺";};
            // Only the user's own edit asks (the scanner writes the quantity itself); "No" puts the edited value back.
            object edited=null;grid.CellBeginEdit+=delegate(object s,DataGridViewCellCancelEventArgs ev){edited=grid.Rows[ev.RowIndex].Cells[ev.ColumnIndex].Value;};
            // The handler returns early when updating is set (the change came from these
            // handlers), for header indices, and for rows whose last cell is null.
            grid.CellValueChanged+=delegate(object s,DataGridViewCellEventArgs ev){if(updating||ev.RowIndex<0||ev.ColumnIndex<0||grid.Rows[ev.RowIndex].Cells[grid.ColumnCount-1].Value==null)return;
                // A user edit to columns 3 to 7 asks for confirmation. On "No" the old value is
                // restored with updating set so the restore does not re-enter, the current cell
                // moves to quantity, and totals are refreshed.
                if((ev.ColumnIndex==3||ev.ColumnIndex==4||ev.ColumnIndex==5||ev.ColumnIndex==6||ev.ColumnIndex==7)&&grid.IsCurrentCellInEditMode){if(MessageBox.Show("Parametreyi değiştirmek ilgili ID satırını günceller. Onaylıyor musunuz?",Name,MessageBoxButtons.YesNo)!=DialogResult.Yes){updating=true;try{grid.CurrentCell=grid.Rows[ev.RowIndex].Cells[3];grid.Rows[ev.RowIndex].Cells[ev.ColumnIndex].Value=edited;totals();}finally{updating=false;}return;}}
                // Recomputes this row's net, VAT and gross and writes them under updating, so
                // those writes do not trigger another recalculation.
                updating=true;try{var r=grid.Rows[ev.RowIndex];var q=ReadDecimal(r.Cells[3].Value,"Miktar");var p=ReadDecimal(r.Cells[4].Value,"Birim fiyat");var disc=ReadDecimal(r.Cells[5].Value,"İndirim");var rate=ReadDecimal(r.Cells[6].Value,"KDV oranı");var included=Convert.ToBoolean(r.Cells[7].Value);var tax=TaxMath.Calculate(q*p,disc,rate,included);r.Cells[8].Value=tax.Net;r.Cells[9].Value=tax.Vat;r.Cells[10].Value=tax.Gross;totals();}finally{updating=false;}};
            // After each edit the rows are sorted by name and totals refreshed; row positions
            // therefore change after editing.
            grid.CellEndEdit+=delegate{updating=true;try{grid.Sort(grid.Columns[1],ListSortDirection.Ascending);totals();}finally{updating=false;}};
            // The item id is the selector text up to the first space, from the "Id | Name"
            // entries. A new row starts at quantity 1 with the price for the document type, and
            // purchases refuse service-only items.
            products.Controls.Add(Btn("＋ Ürün satırı",delegate{ if(selector.SelectedIndex<0)return; ItemCard item=data.Items.First(x=>x.Id==selector.Text.Split(' ')[0]);if(type=="Alış"&&item.ServiceOnly){MessageBox.Show("Hizmet kartı mal kabul satırına eklenemez.");return;}int added=grid.Rows.Add(item.Id,item.Name,item.Unit??"Adet",1M,type=="Satış"?item.Price:item.PurchasePrice,0M,item.VatRate,item.TaxIncluded,0M,0M,0M); grid.CurrentCell=grid.Rows[added].Cells[3];totals(); },true));
            // Needs a current non-service row with a positive quantity, which must also be whole
            // when the item's TrackingMode is "Seri", so 2.5 is refused. A non-null selection is
            // stored in the row's Tag, which ReadDocumentLines later copies into Tracking;
            // cancelling keeps any earlier Tag.
            products.Controls.Add(Btn("Seri / lot seç",delegate{ if(grid.CurrentRow==null){MessageBox.Show("Önce bir ürün satırı seçin.");return;}ItemCard item=data.Items.First(x=>x.Id==Convert.ToString(grid.CurrentRow.Cells[0].Value));if(item.ServiceOnly){MessageBox.Show("Hizmet kartı için seri/lot seçilemez.");return;}decimal qty;try{qty=ReadDecimal(grid.CurrentRow.Cells[3].Value,"Miktar");}catch(Exception ex){MessageBox.Show(ex.Message);return;}if(qty<=0||(item.TrackingMode=="Seri"&&qty!=Math.Floor(qty))){MessageBox.Show("Lot/seri miktarı pozitif ve uyumlu olmalı.");return;}var selection=AskTraceSelection(data,item.Id,type=="Satış"?"Satış":"Alış",qty);if(selection!=null)grid.CurrentRow.Tag=selection;totals(); },false));
            products.Controls.Add(Btn("Satırı kaldır",delegate{ if(grid.CurrentRow!=null&&grid.CurrentRow.IsNewRow==false)grid.Rows.Remove(grid.CurrentRow);totals(); },false));
            // Saving checks the number, depot and party, runs totals() so bad cells throw, builds
            // the lines, then commits through CommitTrade with PostDocument. If CommitTrade
            // returns false, the dialog stays open with no message. Any exception is shown and the
            // dialog also stays open.
            foot.Controls.Add(Btn("Vazgeç",delegate{d.Close();},false));var save=Btn("Belgeyi kaydet",delegate{ try{if(number.Text.Trim().Length==0||depot.SelectedIndex<0)throw new ArgumentException("Belge numarası ve depo zorunludur.");if(party.SelectedIndex<0)throw new ArgumentException("Bir cari seçin.");totals();
                var lines=ReadDocumentLines(grid);
                // After a successful save the dialog closes and Register(menu) runs.
                if(!CommitTrade("Alış / satış belgesi",next=>next.PostDocument(type,number.Text.Trim(),Key(party),date.Value.Date,Key(depot),note.Text,lines)))return; MessageBox.Show("Belge ve ilgili hareketler kaydedildi.");d.Close();Register(menu); }catch(Exception ex){MessageBox.Show(ex.Message);} },true);
                save.MinimumSize=new Size(175,42);foot.Controls.Add(save);
            // Installed after totals exists because the scanner delegate receives it.
            InstallDocumentBarcode(d,frame,grid,type,totals);
            totals();d.ShowDialog(this);
        }
    }
    /// <summary>
    /// True when there is no remote connection, or when the remote role is one of the four listed
    /// names.
    /// </summary>
    bool CanReadHistory => remote==null || new[]{"Yönetici","İşlem görevlisi","Salt okunur","Muhasebe"}.Contains(remote.Role);
    /// <summary>
    /// When access is denied it opens a page with an explanation and returns false. Every history
    /// entry point returns early on false.
    /// </summary>
    bool HistoryAccess()
    {
        if(CanReadHistory) return true;
        var page=Page("Belge işlem geçmişi");
        page.Controls.Add(L("Bu hesap belge akışını bozmadan görebilir; işlem geçmişi okuma yetkisi sunucu tarafından doğrulanır.",14F));
        return false;
    }
    /// <summary>
    /// Lists sales and purchase documents filtered by search text, a date range and a
    /// cancelled-documents switch; each filter change refills the grid.
    /// </summary>
    void DocumentHistoryList()
    {
        if(!HistoryAccess()) return;
        var wrap=Page("Belge işlem geçmişi");wrap.Controls.Add(L("Orijinali ve kısmi/tam mahsupları olan belgeyi seçin; yazdırmadan iptali izleyin ve ekstreyi açın.",12F));
        var search=Field(wrap,"Belge no, kimlik veya cari ara","");search.Name="historySearch";
        var filters=new FlowLayoutPanel{Width=1000,Height=45};
        var from=new TurkishDateTimePicker{Width=200,Value=DateTime.Today.AddYears(-1)};var to=new TurkishDateTimePicker{Width=200,Value=DateTime.Today};
        var cancelled=new CheckBox{Text="İptal belgeler dahil",Checked=true,AutoSize=true};
        filters.Controls.Add(from);filters.Controls.Add(to);filters.Controls.Add(cancelled);wrap.Controls.Add(filters);
        var grid=Table(new[]{"Belge kimliği","Tarih","Tür","Belge no","Cari","İlk tutar","Etkin tutar","Açık tutar","Durum"},350);grid.Name="documentHistoryList";wrap.Controls.Add(grid);
        var info=L("",10F);wrap.Controls.Add(info);
        // When the start date is after the end date, the grid stays empty and only the info text
        // explains why.
        Action fill=delegate{try{grid.Rows.Clear();if(from.Value.Date>to.Value.Date){info.Text="Başlangıç tarihi bitişten sonra olamaz.";return;}
            // Entries are grouped by DocumentKey and each group is judged by its first entry. With
            // the checkbox off, a group stays only if at least one entry is not cancelled. The
            // search looks in key, number, party name and party field, ignoring case in the
            // current culture; an empty search matches everything. Groups are ordered newest first
            // by their earliest date.
            var rows=data.Entries.Where(x=>x.Type=="Satış"||x.Type=="Alış").GroupBy(x=>data.DocumentKey(x)).Where(x=>{var first=x.First();var party=data.Parties.FirstOrDefault(y=>y.Id==first.Party||y.Name==first.Party);return (cancelled.Checked||x.Any(e=>!e.Cancelled))&&BusinessData.BusinessDay(first.Date)>=from.Value.Date&&BusinessData.BusinessDay(first.Date)<=to.Value.Date&&(x.Key+" "+first.DocumentNo+" "+(party==null?"":party.Name)+" "+first.Party).IndexOf(search.Text.Trim(),StringComparison.CurrentCultureIgnoreCase)>=0;}).OrderByDescending(x=>x.Min(e=>e.Date)).ToList();
            // Only the first 200 groups are loaded through GetDocumentHistory, but the count
            // covers every match, so 250 matches show 200 rows and "250 belge bulundu".
            foreach(var r in rows.Take(200).Select(x=>data.GetDocumentHistory(x.Key)))grid.Rows.Add(r.Key,BusinessData.BusinessDay(r.Date).ToString("dd.MM.yyyy"),r.Kind,r.Number,r.PartyName,r.OriginalGross,r.ActiveGross,r.Open,r.Cancelled?"İptal / ters kayıt":"Kayıtlı");info.Text=rows.Count+" belge bulundu; ilk 200 listeleniyor. Çift tık: işlem geçmişi.";}catch(Exception ex){MessageBox.Show(ex.Message);}};
        search.TextChanged+=delegate{fill();};from.ValueChanged+=delegate{fill();};to.ValueChanged+=delegate{fill();};cancelled.CheckedChanged+=delegate{fill();};fill();
        RememberText("document-history",search);
        // The button and a double-click both open history from column 0, the document key.
        wrap.Controls.Add(Btn("Seçili belgenin işlem geçmişi",delegate{if(grid.CurrentRow!=null)ShowDocumentHistory(Convert.ToString(grid.CurrentRow.Cells[0].Value));},true));grid.CellDoubleClick+=delegate(object s,DataGridViewCellEventArgs e){if(e.RowIndex>=0)ShowDocumentHistory(Convert.ToString(grid.Rows[e.RowIndex].Cells[0].Value));};
        wrap.Controls.Add(Btn("CSV belge listesi",delegate{ExportGrid(grid,"belge-gecmisi");},false));
    }
    /// <summary>
    /// Resolves a reference to its linked document keys. None raises an error, one opens directly,
    /// and several open a chooser whose index maps back to keys in the same order.
    /// </summary>
    void OpenDocumentHistory(string reference)
    {
        if(!HistoryAccess()) return;
        try{
        var keys=data.HistoryDocumentKeys(reference);
        if(keys.Count==0) throw new ArgumentException("Bu harekete bağlı alış/satış belgesi yok.");
        if(keys.Count==1){ShowDocumentHistory(keys[0]);return;}
        using(var dialog=Editor("Ödemenin bağlı olduğu belgeyi seçin")){var actions=Flow(dialog,true);
        actions.Controls.Add(L("Seçilen makbuzla eşleşen tüm alış/satış belgeleri aşağıdadır.",12F));
        // The chooser's labels come from the local data.GetDocumentHistory for each key.
        var selected=Select(actions,"Bağlı belge",keys.Select(k=>{var h=data.GetDocumentHistory(k);return k+" | "+h.Number+" / "+h.PartyName;}).ToArray());actions.Controls.Add(Btn("Geçmişi aç",delegate{if(selected.SelectedIndex>=0)ShowDocumentHistory(keys[selected.SelectedIndex]);},true));dialog.ShowDialog(this);}
        }catch(Exception ex){MessageBox.Show(ex.Message,"Belge geçmişi");}
    }
    /// <summary>
    /// Reads history from local data when there is no remote connection, otherwise through a
    /// "document-history" request; a null result counts as failure.
    /// </summary>
    void ShowDocumentHistory(string key)
    {
        if(!HistoryAccess()) return;
        try{
        var h=remote==null?data.GetDocumentHistory(key):remote.Require(new ApiRequest{Op="document-history",HistoryKey=key}).History;
        if(h==null)throw new InvalidOperationException("Belge geçmişi alınamadı.");
        RenderDocumentHistory(h);
        }catch(Exception ex){var fail=Page("Belge geçmişi alınamadı");
            if(tabs!=null&&tabs.SelectedTab!=null)tabs.SelectedTab.Tag=new HistoryPageReference{Key=key};
            fail.Controls.Add(L("Geçmiş yüklenemedi. Mali kayıt değiştirilmedi.\n"+ex.Message,12F));
            fail.Controls.Add(Btn("Yeniden dene",delegate{ShowDocumentHistory(key);},true));
            fail.Controls.Add(Btn("Belge listesine dön",DocumentHistoryList,false));}
    }
    /// <summary>
    /// Holds the document key stored in a tab's Tag by both the success and failure paths.
    /// </summary>
    sealed class HistoryPageReference { public string Key; }
    /// <summary>Belge geçmişinin özetini ve olaylarını yazdırılabilir metin olarak açar.</summary>
    void OpenHistoryReport(DocumentHistoryResult h)
    {
        // Builds a header, an amount summary, a blank line, then one line per event with local
        // time, amount, a cancelled mark and detail. Sales open under the "Satış fişi" title, and
        // every other kind under "Sevk / paket listesi".
        var text=new System.Text.StringBuilder();
        text.AppendLine(h.Kind+" belgesi / "+h.Number).AppendLine("Cari: "+h.PartyName).AppendLine("Tarih: "+BusinessData.BusinessDay(h.Date).ToString("dd.MM.yyyy")+" · Durum: "+(h.Cancelled?"İptal":"Kayıtlı"));
        text.AppendLine("İlk belge: "+h.OriginalGross.ToString("N2")+" TL · Etkin: "+h.ActiveGross.ToString("N2")+" · İade: "+h.Returned.ToString("N2")+" · Mahsup: "+h.Allocated.ToString("N2")+" · Geri ödeme: "+h.Refunded.ToString("N2")+" · Açık: "+h.Open.ToString("N2")+" TL").AppendLine();
        foreach(var e in h.Events)text.AppendLine(DocumentHistoryResult.Local(e.Date).ToString("dd.MM.yyyy HH:mm")+"  "+e.Kind+"  "+e.Amount.ToString("N2")+(e.Cancelled?"  (iptal)":"")+"  "+e.Detail);
        DocumentWindow(text.ToString(),h.Kind=="Satış"?"Satış fişi":"Sevk / paket listesi");
    }
    /// <summary>
    /// Checks access again because it can be called directly. It opens a page, tags the selected
    /// tab with the key, and shows the summary and an events grid whose hidden first column is the
    /// event id.
    /// </summary>
    void RenderDocumentHistory(DocumentHistoryResult h)
    {
        if(!HistoryAccess()) return;
        var page=Page("Geçmiş / "+h.Number);
        if(tabs!=null&&tabs.SelectedTab!=null)tabs.SelectedTab.Tag=new HistoryPageReference{Key=h.Key};
        page.Controls.Add(L(h.Kind+" / "+h.PartyName+" / "+(h.Cancelled?"İptal":"Kayıtlı"),15F));
        page.Controls.Add(L("İlk belge: "+h.OriginalGross.ToString("N2")+" TL · Etkin: "+h.ActiveGross.ToString("N2")+" · İade: "+h.Returned.ToString("N2")+"\nEtkin mahsup: "+h.Allocated.ToString("N2")+" · Geri ödeme: "+h.Refunded.ToString("N2")+" · Açık tutar: "+h.Open.ToString("N2")+" TL",13F));
        var grid=Table(new[]{"Olay kimliği","Zaman","İşlem","Kaynak kayıt","İşlem tutarı","Bu belgeye aktif mahsup","Durum","Kaydedilen kullanıcı","Açıklama"},420);grid.Name="documentHistoryEvents";
        grid.Columns[0].Visible=false;grid.Columns[1].FillWeight=110;grid.Columns[2].FillWeight=150;grid.Columns[3].FillWeight=70;grid.Columns[4].FillWeight=80;grid.Columns[5].FillWeight=110;grid.Columns[6].FillWeight=65;grid.Columns[7].FillWeight=70;grid.Columns[8].FillWeight=240;
        foreach(var e in h.Events)grid.Rows.Add(e.Id,DocumentHistoryResult.Local(e.Date).ToString("dd.MM.yyyy HH:mm"),e.Kind,e.Source,e.Amount,e.AppliedToDocument,e.Cancelled?"İptal":"Kayıtlı",e.Actor??"—",e.Detail);
        page.Controls.Add(grid);
        page.Controls.Add(L("Yazdırma/iptal özeti bu kayıtlardan türetilir; halihazırda yazdırılmış varsayımsal PDF değiştirilmez.",10F));
        page.Controls.Add(Btn("Geçmişi önizle / yazdır",delegate{OpenHistoryReport(h);},false));
        // DocumentHistoryActions supplies the CSV export and statement actions through out
        // parameters, for the two buttons below.
        Action export,statement;DocumentHistoryActions(grid,h,out export,out statement);
        page.Controls.Add(Btn("CSV işlem geçmişi",export,false));
        page.Controls.Add(Btn("Cari hesap ekstresi",statement,false));
        page.Controls.Add(Btn("Belge listesine dön",DocumentHistoryList,false));
    }
}
