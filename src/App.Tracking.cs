/*
 * Provides Windows Forms pages and helpers for the remote session list, resuming a startup ticket,
 * and serial/lot tracking with quality blocking. TraceFields and RawTraceFields add input controls
 * to a panel and return a closure that reads them later, so callers build the controls first and
 * call the closure only when the user applies. EditGridTracking stores that result in a grid row's
 * Tag, and ProductionTraceFields gathers one closure per consumption, waste or output line.
 * TrackingPage changes data through Commit and rebuilds itself after each successful change.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Linq;

partial class App : Form
{
 /// <summary>
 /// Any failure while fetching or building the list shows a message box instead of the page. The
 /// revoke button below depends on column 0 holding the session id and column 5 marking the current
 /// session.
 /// </summary>
 void SessionsPage(){try{var list=remote.Require(new ApiRequest{Op="session-list"}).Sessions;var f=Page("Açık oturumlar");f.Controls.Add(L("",11));var g=Table(new[]{"Oturum kimliği","Kullanıcı","Rol","Giriş zamanı","Bitiş zamanı","Bu oturum"},320);foreach(var s in list)g.Rows.Add(s.Id,s.Name,s.Role,s.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),s.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),s.Current?"Evet":"");f.Controls.Add(g);
 var pw=Field(f,"Yönetici parolanız (başka oturumu kapatmak için)","");pw.UseSystemPasswordChar=true;var code=Field(f,"Doğrulama / kurtarma kodu (etkinse)","");code.UseSystemPasswordChar=true;
 // Choosing the current session logs out locally instead of revoking it. Any other session needs
 // the password and optional code, and a successful revoke reloads the page to refresh the list.
 f.Controls.Add(Btn("Yenile",SessionsPage,false));f.Controls.Add(Btn("Seçilen oturumu kapat",()=>{if(g.CurrentRow==null)return;var t=Convert.ToString(g.CurrentRow.Cells[0].Value);if(Convert.ToString(g.CurrentRow.Cells[5].Value)=="Evet"){LogoutRemote();return;}try{remote.Require(new ApiRequest{Op="session-revoke",SessionId=t,Password=pw.Text,MfaCode=code.Text.Trim()});SessionsPage();}catch(Exception ex){MessageBox.Show(ex.Message,"Oturum kapatılamadı");}},false));f.Controls.Add(L("",10));}
 catch(Exception ex){MessageBox.Show(ex.Message,"Oturum listesi açılamadı");}}
/// <summary>
/// Returns true only after the ticket is decrypted and unexpired, the client has read its data and
/// the shell is shown. Any exception shows a message and returns false so normal login can still
/// run.
/// </summary>
bool TryResumeTicket()
{
 string[] args=Environment.GetCommandLineArgs();int i=Array.IndexOf(args,"--resume-ticket");
 // A missing flag, or a flag with no value after it, means there is nothing to resume.
 if(i<0||i+1>=args.Length)return false;
 try{
  // Files over 20000 bytes are rejected before any read.
  string file=Path.GetFullPath(args[i+1]);if(new FileInfo(file).Length>20000)throw new InvalidDataException("Oturum dosyası geçersiz.");
  // With CurrentUser scope, only the same Windows user account that protected the bytes can
  // unprotect them.
  var bytes=ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser);
  var ticket=WireJson.Decode<StartupTicket>(Encoding.UTF8.GetString(bytes));
  if(ticket.ExpiresUtc<DateTime.UtcNow)throw new InvalidOperationException("Başlangıç oturumu zaman aşımına uğradı.");
  var c=new BusinessClient(ticket.Profile){Token=ticket.Token,Name=ticket.Name,Role=ticket.Role};
  // Read must run before Current is used. The role label is fixed text, not the ticket's role.
  c.Read();remote=c;data=c.Current.Data;business=data.Business;role="Sunucu bağlantısı";SyncItems();
  // The file is deleted only after a successful load, so an earlier failure leaves it in place.
  File.Delete(file);Shell();ArmLicenseTimer();return true;
 }catch(Exception ex){MessageBox.Show("Başlangıç oturumu açılamadı. Normal giriş kullanabilirsiniz.\n"+ex.Message);return false;}
}

 /// <summary>
 /// The closure reads the controls each time it is called. Lot is trimmed and may be empty; serial
 /// lines are trimmed and blank ones dropped, so "A1", "", " B2 " gives ["A1","B2"].
 /// </summary>
 Func<TraceSelection> RawTraceFields(FlowLayoutPanel f,string title,TraceSelection value)
 {
  f.Controls.Add(L(title,12));var lot=Field(f,"Lot numarası (Seri yönteminde boş bırakın)",value==null?"":(value.Lot??""));lot.MaxLength=100;f.Controls.Add(L("",10));var serials=new TextBox{Multiline=true,ScrollBars=ScrollBars.Vertical,Width=560,Height=100,MaxLength=110000,Text=value==null||value.Serials==null?"":string.Join(Environment.NewLine,value.Serials)};f.Controls.Add(serials);
  return ()=>new TraceSelection{Lot=lot.Text.Trim(),Serials=serials.Lines.Select(x=>x.Trim()).Where(x=>x.Length>0).ToList()};
 }
 Func<TraceSelection> TraceFields(FlowLayoutPanel f,string item,TraceSelection value)
 {
  // Items in "Yok" mode get no controls, and their closure yields null.
  if(data.TrackingMode(item)=="Yok")return()=>null;
  return RawTraceFields(f,data.Items.First(x=>x.Id==item).Name+" / "+data.TrackingMode(item)+" seçimi",value);
 }
 void EditGridTracking(DataGridView g)
 {
  if(g.CurrentRow==null)return;
  var row=g.CurrentRow;string item=Convert.ToString(row.Cells[0].Value);
  // Tag changes only when the apply button is pressed; closing the dialog otherwise keeps the old
  // selection.
  using(var d=Editor("Belge satırı / seri ve lot")){var f=Flow(d,true);var get=TraceFields(f,item,row.Tag as TraceSelection);f.Controls.Add(L("",10));f.Controls.Add(Btn("Seçimi uygula",()=>{row.Tag=get();},true));d.ShowDialog(this);}
 }
 Dictionary<string,Func<TraceSelection>> ProductionTraceFields(FlowLayoutPanel f,string id)
 {
  // Keys take the form "mode|item", for example "Üretim sarfı|X1", and earlier choices in
  // job.TraceChoices prefill the fields.
  var job=data.ProductionJobs.First(x=>x.Id==id);var recipe=data.Recipes.First(r=>r.Id==job.Recipe);var result=new Dictionary<string,Func<TraceSelection>>();
  foreach(var req in data.MaterialPlan(id))
   foreach(var mode in new[]{"Üretim sarfı","Üretim firesi"})
   {
    // Lines whose quantity for this mode is zero or negative are skipped.
    decimal q=mode=="Üretim sarfı"?req.Normal:req.Waste;if(q<=0||data.TrackingMode(req.Item)=="Yok")continue;
    string key=mode+"|"+req.Item;TraceSelection value=null;if(job.TraceChoices!=null)job.TraceChoices.TryGetValue(key,out value);
    f.Controls.Add(L(mode+" / miktar "+q.ToString("0.##"),12));result[key]=TraceFields(f,req.Item,value);
   }
  if(data.TrackingMode(recipe.Product)!="Yok"){string key="Üretim girişi|"+recipe.Product;TraceSelection value=null;if(job.TraceChoices!=null)job.TraceChoices.TryGetValue(key,out value);f.Controls.Add(L("Mamul girişi / miktar "+job.Qty.ToString("0.##"),12));result[key]=TraceFields(f,recipe.Product,value);}
  return result;
 }
 void TrackingPage(){
  var f=Page("Seri / lot ve kalite");f.Controls.Add(L("",11));
  var g=Table(new[]{"Stok kodu","Ürün","Yöntem","Seri / lot","Depo","Miktar","Kalite"},330);
  // Rows are sorted by item and then by key. First throws if a stock row names an item missing
  // from data.Items.
  foreach(var x in data.TraceStocks().OrderBy(x=>x.Item).ThenBy(x=>x.Key))g.Rows.Add(x.Item,data.Items.First(i=>i.Id==x.Item).Name,x.Mode,x.Key,x.Depot,x.Qty,x.Blocked?"Bloke":"Serbest");
  f.Controls.Add(g);
  // Only non-service cards with zero opening and no entries are offered. The id is the text before
  // " | ".
  f.Controls.Add(Btn("Kartın takip yöntemini seç",()=>{using(var d=Editor("Stok takip yöntemi")){var x=Flow(d,true);var item=Select(x,"Açılışsız / hareketsiz kart",data.Items.Where(i=>!i.ServiceOnly&&i.Opening==0&&!data.Entries.Any(e=>e.Item==i.Id)).Select(i=>i.Id+" | "+i.Name).ToArray());var mode=Select(x,"Takip yöntemi",BusinessData.TrackingModes);x.Controls.Add(Btn("Takibi kaydet",()=>{if(Commit(()=>data.SetTracking(item.Text.Split(new[]{" | "},StringSplitOptions.None)[0],mode.Text))){d.Close();TrackingPage();}},true));d.ShowDialog(this);}},true));
  f.Controls.Add(Btn("Satılan / eski kimlik ara",()=>{using(var d=Editor("Seri veya lot geçmişi ara")){var x=Flow(d,true);var item=Select(x,"Takipli stok kartı",data.Items.Where(i=>data.TrackingMode(i.Id)!="Yok").Select(i=>i.Id+" | "+i.Name).ToArray());var key=Field(x,"Seri / lot numarası","");x.Controls.Add(Btn("Geçmişi aç",()=>{if(item.SelectedItem==null||key.Text.Trim().Length==0){MessageBox.Show("Takipli kart ve seri / lot numarası girin.");return;}d.Close();TraceHistory(item.Text.Split(new[]{" | "},StringSplitOptions.None)[0],key.Text.Trim());},true));d.ShowDialog(this);}},false));
  f.Controls.Add(Btn("Seçili kimliğin geçmişi",()=>{if(g.CurrentRow!=null)TraceHistory(Convert.ToString(g.CurrentRow.Cells[0].Value),Convert.ToString(g.CurrentRow.Cells[3].Value));},false));
  // A row not marked "Bloke" is blocked, and one marked "Bloke" is released. A null reason means
  // the dialog was cancelled, and nothing is committed.
  f.Controls.Add(Btn("Bloke et / serbest bırak",()=>{if(g.CurrentRow==null)return;string card=Convert.ToString(g.CurrentRow.Cells[0].Value),key=Convert.ToString(g.CurrentRow.Cells[3].Value);bool block=Convert.ToString(g.CurrentRow.Cells[6].Value)!="Bloke";string reason=DecisionDialog(block?"Bloke et":"Serbest bırak","Kalite durumu gerekçesi (en az beş karakter)");if(reason!=null&&Commit(()=>data.SetQuality(card,key,block,reason)))TrackingPage();},false));
  f.Controls.Add(Btn("CSV dışa aktar",()=>ExportGrid(g,"seri-lot-stoklari"),false));
  f.Controls.Add(L("",10));
 }
 /// <summary>
 /// Matches when the lot equals the key exactly or the key is one of the serials; a null selection
 /// never matches.
 /// </summary>
 bool HasTrace(TraceSelection t,string key){return t!=null&&(t.Lot==key||(t.Serials!=null&&t.Serials.Contains(key)));}
}
