using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
partial class App : Form
{
 private sealed partial class SplitPaymentSave
 {
  public void Queue()
  {
   try{
    // A false return means the basket was not queued, so the basket is kept as it is.
    if(!owner.app.QueueRetailBasket(batch,owner.app.Key(party),cash.Value,card.Value,tender.Value,credit.Checked))return;
    owner.app.basket.Clear();owner.app.retainedDiscount=0;owner.app.discount.Value=0;owner.app.RefreshBasket();
    window.d.Close();
    MessageBox.Show("Sepet bu bilgisayardaki şifreli kuyruğa alındı. Sunucuya satış/tahsilat kaydedilmedi. Bağlantı gelince Çevrimdışı satış kuyruğu bölümünden eşitleyin.","Bekleyen yerel kayıt");
   }catch(Exception ex){MessageBox.Show(ex.Message,"Kuyruğa alınmadı");}
  }
  public void Commit()
  {
   // Tracking is cloned so each cart line holds its own copy, apart from the basket row.
   var lines=owner.app.basket.Select(r=>new CartLine{Tracking=WireJson.Clone<TraceSelection>(r.Tracking),Item=r.Product.Id,Qty=r.Qty,Price=r.Product.Price,VatRate=r.Product.VatRate,TaxIncluded=r.Product.TaxIncluded}).ToList();
   // The basket is cleared only after a successful commit; a false return leaves it intact for
   // another attempt.
   if(!owner.app.CommitTradeSale(batch,owner.app.Key(party),lines,owner.app.retainedDiscount,cash.Value,card.Value,tender.Value,credit.Checked))return;
   // Change is the amount tendered minus the cash part; for example 200 tendered against 150 cash
   // gives 50.00.
   decimal change=tender.Value-cash.Value;
   owner.app.basket.Clear();owner.app.retainedDiscount=0;owner.app.discount.Value=0;owner.app.RefreshBasket();
   window.d.Close();
   owner.app.ReceiptView("Satış kaydedildi. Para üstü: "+change.ToString("N2")+" ₺",batch,true);
  }
 }
 private sealed class CompactLayout
 {
  public Action adjust;
  public EventHandler resized;
  public App owner;
  public TabPage page;
  public void Adjust()
  {
   if(owner.frame==null||owner.frame.IsDisposed)return;
   // Compact mode applies only when this page is selected and the client area is under 1100 px
   // wide.
   bool compact=owner.tabs.SelectedTab==page&&owner.ClientSize.Width<1100;
   owner.frame.RowStyles[0].Height=compact?60:72;
   owner.frame.RowStyles[1].Height=compact?44:54;
   // Compact mode stops the navigation animation and pins the column to 64 px, so a running
   // animation cannot resize it back.
   if(compact){owner.navAnimation.Stop();owner.frame.ColumnStyles[0].Width=64;owner.moduleTree.Visible=false;owner.rail.Visible=true;owner.navPanel.Visible=true;}
   else{owner.frame.ColumnStyles[0].Width=owner.navOpen?224:64;owner.moduleTree.Visible=owner.navOpen;owner.rail.Visible=!owner.navOpen;owner.navPanel.Visible=true;}
  }
  public void OnResized(object s,EventArgs e){adjust();}
  /// <summary>
  /// Both handlers are removed so the form and tab control no longer keep this object alive after
  /// teardown.
  /// </summary>
  public void Detach(object s,EventArgs e)
  {
   owner.SizeChanged-=resized;
   if(owner.tabs!=null&&!owner.tabs.IsDisposed)owner.tabs.SelectedIndexChanged-=resized;
  }
 }
 private sealed class ToolButtons
 {
  public List<Button> buttons;
  public Control catalog;
  public TableLayoutPanel table;
  public TableLayoutPanel filters;
  public App owner;
  public FlowLayoutPanel bottom;
  public void ShowCatalog()
  {
   using(var dialog=new Form{Text="Ürün seçimi",Size=new Size(740,450),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false}){
    catalog.Visible=true;catalog.Dock=DockStyle.Fill;dialog.Controls.Add(catalog);
    // When the dialog closes, the catalog is taken off it and put back in the bottom panel,
    // because disposing the dialog would otherwise dispose the catalog too.
    dialog.FormClosing+=delegate{dialog.Controls.Remove(catalog);catalog.Dock=DockStyle.None;catalog.Visible=false;bottom.Controls.Add(catalog);};
    dialog.ShowDialog(owner);
   }
  }
  public void FitTools()
  {
   int width=Math.Max(1,bottom.ClientSize.Width);
   // One column per 125 px, limited to 2–6; for example 500 px gives 4 columns, and 10 buttons
   // then need 3 rows.
   int columns=Math.Max(2,Math.Min(6,width/125));
   // Ceiling division, so a partly filled last row still counts as a row.
   int rows=(buttons.Count+columns-1)/columns;
   table.SuspendLayout();table.Controls.Clear();table.ColumnStyles.Clear();table.RowStyles.Clear();
   table.ColumnCount=columns;table.RowCount=rows;
   for(int i=0;i<columns;i++)table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/columns));
   for(int i=0;i<rows;i++)table.RowStyles.Add(new RowStyle(SizeType.Absolute,40f));
   table.Size=new Size(width,rows*40);
   for(int i=0;i<buttons.Count;i++)table.Controls.Add(buttons[i],i%columns,i/columns);
   // The tool height plus 34 px is stored in Tag; Fit reads it back to size the bottom row.
   filters.Width=width;bottom.Tag=rows*40+34;
   table.ResumeLayout();
  }
 }
 private sealed class SalePage
 {
  public Control page;
  public TableLayoutPanel layout;
  public BarcodeInput barcode;
  public Action scan;
  public TableLayoutPanel payment;
  public TableLayoutPanel actions;
  public Button cardSale;
  public Button pay;
  public FlowLayoutPanel bottom;
  public Action fitTools;
  public bool fitting;
  public Action fit;
  public EventHandler ready;
  public App owner;
  public void Scan()
  {
   try{
    var decoded=owner.data.DecodeBarcode(barcode.Text);
    // First throws when no product has the decoded id, and the catch reports that as an unreadable
    // barcode.
    var product=owner.products.First(x=>x.Id==decoded.Item);
    owner.AddQuantity(product,decoded.Qty);
    barcode.Clear();
   }catch(Exception ex){MessageBox.Show(ex.Message,"Barkod okunamadı");}
   // Focus goes back to the barcode box whether or not the scan worked, so scanning can continue.
   barcode.Focus();
  }
  public void OnScan(object s,EventArgs e){scan();}
  public void Submit(){barcode.Submit();}
  public void FocusBarcode(object s,EventArgs e){if(!barcode.IsDisposed)barcode.Focus();}
  public void RefocusBarcode(object s,EventArgs e){if(!barcode.IsDisposed)barcode.Focus();}
  public void Fit()
  {
   // Fit changes row and column sizes, which raise resize events that call Fit again; the fitting
   // flag stops that recursion.
   if(fitting||layout.IsDisposed)return;
   fitting=true;
   try{
    bool compact=layout.ClientSize.Height<520;
    layout.RowStyles[0].Height=64;
    layout.RowStyles[3].Height=compact?170:166;
    layout.RowStyles[1].Height=compact?38:58;
    layout.Padding=new Padding(compact?8:16);
    // The side column is 32% of the width, kept between 290 and 340; for example 1000 px gives
    // 320.
    float side=Math.Max(290f,Math.Min(340f,layout.ClientSize.Width*0.32f));
    // The width is assigned only when it changes, which avoids a needless layout pass.
    if(layout.ColumnStyles[1].Width!=side)layout.ColumnStyles[1].Width=side;
    // Half of the side column minus padding, at least 110; 320 gives 144.
    int half=Math.Max(110,(int)(side-32f)/2);
    int cardHeight=Math.Max(64,TextRenderer.MeasureText(cardSale.Text,cardSale.Font,new Size(half-10,int.MaxValue),TextFormatFlags.WordBreak).Height+22);
    int sumHeight=Math.Max(compact?44:64,TextRenderer.MeasureText(owner.sum.Text,owner.sum.Font,new Size(Math.Max(180,(int)side-24),int.MaxValue),TextFormatFlags.WordBreak).Height+10);
    int payHeight=Math.Max(compact?36:44,TextRenderer.MeasureText(pay.Text,pay.Font,new Size(Math.Max(180,(int)side-32),int.MaxValue),TextFormatFlags.WordBreak).Height+16);
    actions.RowStyles[0].Height=sumHeight;actions.RowStyles[1].Height=cardHeight;actions.RowStyles[2].Height=payHeight;
    // The payment row is the sum of the three action rows, so they fit with no clipping.
    payment.RowStyles[1].Height=sumHeight+cardHeight+payHeight;
    owner.discount.Width=Math.Max(140,(int)side-42);
    // The bottom row height comes from the Tag that fitTools sets, plus 6 px.
    if(fitTools!=null){fitTools();layout.RowStyles[3].Height=Convert.ToInt32(bottom.Tag)+6;}
   }finally{fitting=false;}
  }
  public void OnLayoutResized(object s,EventArgs e){fit();}
  public void OnPageResized(object s,EventArgs e){fit();}
  public void OnBottomResized(object s,EventArgs e){fit();}
  public void OnReady(object s,EventArgs e){if(!barcode.IsDisposed&&barcode.CanFocus)barcode.Focus();}
  public void Detach(object s,EventArgs e){page.Enter-=ready;}
 }
 private sealed class CallbackRelay
 {
  public Action callback;
  public void OnEvent(object s,EventArgs e){callback();}
 }
 private sealed class PasswordChange
 {
  public Form dialog;
  public TextBox old;
  public TextBox next;
  public TextBox again;
  public App owner;
  public void Save()
  {
   if(next.Text!=again.Text){MessageBox.Show("Parola tekrarı eşleşmiyor.");return;}
   try{
    owner.remote.Require(new ApiRequest{Op="password",Name=old.Text,Password=next.Text});
    // After a password change, sign-out is forced, because the message tells the user that all
    // older sessions were revoked.
    dialog.Close();owner.LogoutRemote();
    MessageBox.Show("Parola değişti. Tüm eski oturumlar iptal edildi; yeni parolanızla giriş yapın.");
   }catch(Exception ex){MessageBox.Show(ex.Message);}
  }
 }
 private sealed class UserList
 {
  public List<UserInfo> users;
  public DataGridView g;
  public App owner;
  public void EditSelected()
  {
   // The first grid cell must hold the user id; First throws if that id is missing from the list.
   if(g.CurrentRow!=null)owner.UserEditor(users.First(x=>x.Id==(string)g.CurrentRow.Cells[0].Value));
  }
 }
 private sealed class UserEditorSave
 {
  public App owner;
  public UserInfo target;
  public Form dialog;
  public TextBox name;
  public ComboBox type;
  public TextBox password;
  public CheckBox active;
  public Func<DateTime?> expiry;
  public void Save()
  {
   try{
    owner.remote.Require(new ApiRequest{Op="user-save-timed",UserId=target==null?null:target.Id,Name=name.Text.Trim(),Role=type.Text,Password=password.Text,Active=active.Checked,SetAccessExpiry=true,AccessUntilUtc=expiry()});
    dialog.Close();
    // Saving your own account signs you out, so that changes to your role, password or expiry take
    // effect.
    if(target!=null&&target.Name==owner.remote.Name){owner.LogoutRemote();return;}
    owner.UsersPage();
   }catch(Exception ex){MessageBox.Show(ex.Message);}
  }
 }
 private sealed class AuditExport
 {
  public DataGridView g;
  public App owner;
  public void Export(){owner.ExportGrid(g,"islem-gunlugu");}
 }
 private sealed partial class BackupExport
 {
  public TextBox password;
  public App owner;
  public void ExportBackup()
  {
   using(var d=new SaveFileDialog{Filter="Şifreli işletme yedeği|*.ytbackup",FileName="SysaNix-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".ytbackup"}){
    if(d.ShowDialog(owner)==DialogResult.OK)try{
     var response=owner.remote.Require(new ApiRequest{Op="backup"});
     var snapshot=response.Snapshot;
     // Missing delivery numbers or archives are stored as empty objects, so the backup envelope
     // never holds null for them.
     BackupCrypto.Write(d.FileName,new BackupEnvelope{Tenant=snapshot.Tenant,Data=snapshot.Data,DeliveryNumbers=response.DeliveryNumbers??new EDocumentNumberState(),DeliveryArchives=response.DeliveryArchives??new List<EDeliveryState>(),CreatedUtc=DateTime.UtcNow},password.Text);
     MessageBox.Show("Şifreli yedek oluşturuldu.");
    }catch(Exception ex){MessageBox.Show(ex.Message);}
   }
  }
 }
}
