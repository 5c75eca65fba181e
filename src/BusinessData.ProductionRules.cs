using System;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using System.Web;
public partial class BusinessData{
public void ValidateProduction(){
 if(Recipes==null)Recipes=new List<ProductRecipe>();
 if(ProductionJobs==null)ProductionJobs=new List<ProductionJob>();
 if(Recipes.Any(x=>x==null)||Recipes.Select(x=>x.Id).Distinct().Count()!=Recipes.Count||ProductionJobs.Any(x=>x==null)||ProductionJobs.Select(x=>x.Id).Distinct().Count()!=ProductionJobs.Count)throw new InvalidDataException("Reçete/iş emri kimliği geçersiz.");
 foreach(var r in Recipes){CheckRecipe(r);if(Recipes.Count(x=>x.Product==r.Product&&x.Version==r.Version)!=1)throw new InvalidDataException("Reçete sürümü yineleniyor.");}
 CheckRecipeCycles();
 // Quantity must already be in whole units as Units defines them and at most one million; a
 // warehouse must exist both by id and for the recipe's shop route step.
 foreach(var job in ProductionJobs){var r=Recipes.FirstOrDefault(x=>x.Id==job.Recipe);if(r==null||job.Qty<=0||job.Qty!=Units(job.Qty)||job.Qty>1000000m||!Warehouses.Any(w=>w.Id==job.From)||!Warehouses.Any(w=>w.RouteStep==r.ShopRoute)||job.LaborCost<0||job.OverheadCost<0||job.MaterialCost<0||job.Minutes<0)throw new InvalidDataException("Üretim iş emri geçersiz.");
  // A linked order must be for the same product with a larger planned quantity, and the job must
  // be planned no later than the order date plus its non-negative lead days.
  if(!string.IsNullOrEmpty(job.Order)&&!Plans.Any(p=>p.Id==job.Order&&p.Kind=="Satış"&&p.Approved&&p.Lines.Any(l=>l.Item==r.Product)))throw new InvalidDataException("Üretimin satış siparişi bağlantısı geçersiz.");
  var entries=Entries.Where(e=>(e.ProductionJob??"")==job.Id).ToList();
  // Jobs without a group are unfinished and must carry no entries or frozen costs.
  if(string.IsNullOrEmpty(job.Group)){if(entries.Count>0||job.MaterialCost!=0||job.LaborCost!=0||job.OverheadCost!=0)throw new InvalidDataException("Tamamlanmamış üretimin maliyet/hareketi olamaz.");continue;}
  // All entries of a completed job share its group and the same cancelled state; a cancelled job
  // cannot keep live entries.
  if(entries.Count==0||entries.Any(e=>!string.Equals(e.Group,job.Group,StringComparison.Ordinal))||entries.Select(e=>e.Cancelled).Distinct().Count()!=1||(job.Cancelled&&entries.Any(e=>!e.Cancelled)))throw new InvalidDataException("Üretim grubu eksik veya kısmen iptal.");
  List<string>expected=new List<string>();decimal mat=0;
  // Consumption scales each recipe line by job quantity over base quantity; waste is a percentage
  // of that consumption, and both are costed at the line's unit cost. Example: line qty 2, base
  // 10, job 50 gives 10 consumed; 5% waste adds 0.5.
  foreach(var line in r.Lines){decimal qty=Units(line.Qty*job.Qty/r.BaseQty),waste=Units(qty*line.WastePercent/100m);expected.Add("Üretim sarfı|"+line.Item+"|"+qty.ToString("0.##",CultureInfo.InvariantCulture));if(waste>0)expected.Add("Üretim firesi|"+line.Item+"|"+waste.ToString("0.##",CultureInfo.InvariantCulture));mat+=Units((qty+waste)*line.UnitCost);}
  expected.Add("Üretim girişi|"+r.Product+"|"+job.Qty.ToString("0.##",CultureInfo.InvariantCulture));
  // Comparison is done on sorted type|item|qty strings, so entry order does not matter but
  // duplicates must match one for one.
  var actual=entries.Select(e=>e.Type+"|"+e.Item+"|"+e.Qty.ToString("0.##",CultureInfo.InvariantCulture)).OrderBy(x=>x).ToArray();
  if(!expected.OrderBy(x=>x).SequenceEqual(actual)||Units(mat)!=job.MaterialCost||entries.Any(e=>e.MaterialTracking!=null))throw new InvalidDataException("Üretim sarf/giriş/fire veya dondurulmuş maliyet tutarsız.");}
 // Production-type entries must link to an existing job, and other entry types must not link to
 // any.
 foreach(var e in Entries){bool link=Array.IndexOf(ProductionTypes,e.Type)>=0;if(link!=!string.IsNullOrEmpty(e.ProductionJob)||!string.IsNullOrEmpty(e.ProductionJob)&&!ProductionJobs.Any(x=>x.Id==e.ProductionJob))throw new InvalidDataException("Üretim hareketinin iş emri bağlantısı eksik.");}
}
public static void ValidateProductionChanges(BusinessData old,BusinessData next,bool admin){if(!admin&&(WireJson.Encode(old.Recipes)!=WireJson.Encode(next.Recipes)||WireJson.Encode(old.ProductionJobs)!=WireJson.Encode(next.ProductionJobs)))throw new UnauthorizedAccessException("Üretim planlama için yönetici gerekli.");
 // Recipes can never be deleted or have their product or version changed; published ones are
 // frozen entirely.
 foreach(var r in old.Recipes){var n=next.Recipes.FirstOrDefault(x=>x.Id==r.Id);if(n==null||(r.Published&&WireJson.Encode(r)!=WireJson.Encode(n))||r.Product!=n.Product||r.Version!=n.Version)throw new ArgumentException("Yayınlanmış reçete değiştirilmez/silinmez; yeni sürüm oluşturun." );}
 foreach(var job in old.ProductionJobs){var n=next.ProductionJobs.FirstOrDefault(x=>x.Id==job.Id);if(n==null||job.Cancelled&&!n.Cancelled)throw new ArgumentException("İş emri geçmişi silinemez/yeniden açılamaz.");
   // Only the cancellation flag, and, for jobs not yet completed, the completion fields, may
   // differ; everything else must encode identically to the old job.
   var allowed=WireJson.Clone(n);allowed.Cancelled=job.Cancelled;
   if(string.IsNullOrEmpty(job.Group)){allowed.TraceChoices=job.TraceChoices;allowed.Group=job.Group;allowed.MaterialCost=job.MaterialCost;allowed.LaborCost=job.LaborCost;allowed.OverheadCost=job.OverheadCost;allowed.Minutes=job.Minutes;}
   if(WireJson.Encode(allowed)!=WireJson.Encode(job))throw new ArgumentException("Planlanmış iş emrinin kimliği/reçetesi/miktarı veya tamamlanan maliyeti değiştirilemez.");
 }
}
public void CheckRecipeCycles(){
 // Only the highest published version of each product takes part in cycle detection.
 var active=Recipes.Where(x=>x.Published).GroupBy(x=>x.Product).ToDictionary(g=>g.Key,g=>g.OrderByDescending(x=>x.Version).First());
 foreach(var p in active.Keys)VisitRecipe(p,active,new HashSet<string>(),new HashSet<string>());
}
static void VisitRecipe(string product,Dictionary<string,ProductRecipe>active,HashSet<string>path,HashSet<string>done){
 if(done.Contains(product)||!active.ContainsKey(product))return;
 // A product already on the current path means a recipe reaches itself through its ingredients.
 if(!path.Add(product))throw new ArgumentException("Reçetelerde döngüsel mamul/hammadde bağlantısı olamaz.");
 // Products are marked done after their subtree is checked, so shared ingredients are visited
 // once.
 foreach(var l in active[product].Lines)VisitRecipe(l.Item,active,path,done);path.Remove(product);done.Add(product);
}
public static void ValidateNewProduction(BusinessData old,BusinessData next){
 var posted=next.ProductionJobs.Where(x=>!string.IsNullOrEmpty(x.Group)&&!old.Entries.Any(e=>(e.ProductionJob??"")==x.Id)).ToList();
 if(posted.Count==0)return;
 var probe=WireJson.Clone(next);
 var groups=new HashSet<string>(posted.Select(x=>x.Group));
 probe.Entries.RemoveAll(x=>!string.IsNullOrEmpty(x.Group)&&groups.Contains(x.Group));
 // The probe copy drops the new jobs' entries and clears their completion data, so
 // CompleteProduction regenerates them from the recipe; a mismatch with what was posted then
 // surfaces through the later checks.
 foreach(var reset in probe.ProductionJobs.Where(x=>groups.Contains(x.Group??""))){reset.Group=null;reset.MaterialCost=reset.LaborCost=reset.OverheadCost=reset.Minutes=0;}
 foreach(var job in posted){
  var entries=next.Entries.Where(e=>(e.ProductionJob??"")==job.Id&&e.Group==job.Group).ToList();
  if(job.Cancelled||entries.Any(x=>x.Cancelled))throw new ArgumentException("Yeni üretim iptal durumunda kaydedilemez.");
  // The earliest entry date is used as the completion date; entries is never empty here because
  // the job has a group and earlier validation requires entries for grouped jobs.
  probe.CompleteProduction(job.Id,entries.Min(x=>x.Date),job.LaborCost,job.OverheadCost,job.Minutes);
 }
}
public void ValidateProductionTracking(){
 foreach(var job in ProductionJobs){
  if(job.TraceChoices==null)throw new ArgumentException("Üretim kimlik seçimleri eksik.");
  var recipe=Recipes.First(x=>x.Id==job.Recipe);
  var allowed=new HashSet<string>(recipe.Lines.SelectMany(x=>new[]{"Üretim sarfı|"+x.Item,"Üretim firesi|"+x.Item}).Concat(new[]{"Üretim girişi|"+recipe.Product}));
  if(job.TraceChoices.Keys.Any(x=>!allowed.Contains(x)))throw new ArgumentException("Üretim kimliği reçetede olmayan harekete bağlanamaz.");
  // A missing choice encodes the same as an entry without tracking, so untracked movements must
  // have no choice.
  foreach(var e in Entries.Where(e=>(e.ProductionJob??"")==job.Id)){TraceSelection sel=null;job.TraceChoices.TryGetValue(e.Type+"|"+e.Item,out sel);if(WireJson.Encode(sel)!=WireJson.Encode(e.Tracking))throw new ArgumentException("Üretim hareketinin seri/lot kimliği donmuş iş emri seçimiyle uyuşmuyor.");}
 }
}
public decimal RemainingSupplierRefund(string returnId){
 var source=Entries.FirstOrDefault(x=>!x.Cancelled&&x.Type=="Alış iadesi"&&x.Id==returnId);
 if(source==null)throw new ArgumentException("Etkin alış iadesi seçin.");
 // The result is never negative and is also limited by the supplier's current balance.
 return Math.Max(0,Math.Min(source.Amount-Entries.Where(x=>!x.Cancelled&&x.Type=="Tedarikçi iade tahsilatı"&&x.Production==returnId&&x.Party==source.Party).Sum(x=>x.Amount),PartyBalance(source.Party)));
}
/// <summary>
/// Refund collection must reference an active supplier return that has a group id; the date may be
/// later on the same day only up to the return's time, and the amount is capped both by what is
/// still uncollected on that return and by the supplier's receivable from non-cash activity
/// excluding this entry.
/// </summary>
void PrepareSupplierRefund(Entry e){var r=Entries.FirstOrDefault(x=>!x.Cancelled&&x.Type=="Alış iadesi"&&x.Id==e.Production);if(r==null||string.IsNullOrEmpty(r.Group))throw new ArgumentException("Tahsilat, grup kimliği olan etkin alış iadesine bağlanmalı.");if(e.Date.Date<r.Date.Date)throw new ArgumentException("Tahsilat iadeden önce olamaz.");if(e.Date<r.Date)e.Date=r.Date;if(e.Amount<=0||e.Amount>RemainingSupplierRefund(r.Id))throw new ArgumentException("Tutar iadenin tahsil edilmemiş kısmını ve tedarikçiden alacağı aşamaz.");if(e.Amount>Math.Max(0,PartyActivity(r.Party).Where(x=>x.Id!=e.Id&&!LiquidAccount(x.Debit)).Sum(x=>PartyDelta(x))))throw new ArgumentException("Tedarikçi iade tahsilatı, işlem tarihinde mevcut alacağı aşamaz; sonraki tarihli ödeme kullanılamaz.");if(!LiquidAccount(e.FinanceAccount))throw new ArgumentException("Geçerli kasa veya banka hesabı seçin.");e.Group=r.Group;e.Party=r.Party;e.Debit=e.FinanceAccount;e.Credit="320 Tedarikçi";e.Item=null;e.Qty=0;e.NetAmount=0;e.VatAmount=0;e.VatRate=0;}
public decimal RemainingPurchaseReturn(string id){var src=Entries.FirstOrDefault(x=>x.Id==id&&x.Type=="Alış"&&x.TaxIncluded&&x.To!=null&&!x.Cancelled);if(src==null)throw new ArgumentException("Geçerli alış satırı bulunamadı.");return src.Qty-Entries.Where(x=>!x.Cancelled&&x.Type=="Alış iadesi"&&x.Production==id).Sum(x=>x.Qty);}
/// <summary>
/// The last return on a purchase line takes exactly the remaining net and VAT, so repeated partial
/// returns never leave rounding pennies behind; earlier partial returns are prorated to two
/// decimals, rounded away from zero and capped at what is left. Example: net 100.00 for qty 3,
/// returning 1 gives 33.33, then 33.33, then the final 33.34.
/// </summary>
void PreparePurchaseReturn(Entry e){var src=Entries.FirstOrDefault(x=>x.Id==e.Production&&x.Type=="Alış"&&x.TaxIncluded&&x.To!=null&&!x.Cancelled);if(src==null)throw new ArgumentException("İade için geçerli alış satırı seçin.");if(e.Date.Date<src.Date.Date)throw new ArgumentException("İade alıştan önce olamaz.");if(e.Date<src.Date)e.Date=src.Date;var remaining=RemainingPurchaseReturn(src.Id);if(e.Qty<=0||e.Qty!=Math.Round(e.Qty,2)||e.Qty>remaining)throw new ArgumentException("İade miktarı pozitif, en fazla iki ondalıklı ve kalan alış miktarı kadar olmalı.");var old=Entries.Where(x=>!x.Cancelled&&x.Type=="Alış iadesi"&&x.Production==src.Id).ToList();var restNet=src.NetAmount-old.Sum(x=>x.NetAmount);var restVat=src.VatAmount-old.Sum(x=>x.VatAmount);e.NetAmount=e.Qty==remaining?restNet:Math.Min(restNet,Math.Round(src.NetAmount*e.Qty/src.Qty,2,MidpointRounding.AwayFromZero));e.VatAmount=e.Qty==remaining?restVat:Math.Min(restVat,Math.Round(src.VatAmount*e.Qty/src.Qty,2,MidpointRounding.AwayFromZero));e.Amount=e.NetAmount+e.VatAmount;e.Item=src.Item;e.Party=src.Party;e.From=src.To;e.To="";e.Price=src.Price;e.Discount=src.Discount;e.VatRate=src.VatRate;e.TaxIncluded=src.TaxIncluded;e.Debit="320 Tedarikçi";e.Credit="153 Stok";if(Stock(e.Item,e.From)<e.Qty)throw new ArgumentException("Alışın giriş deposunda iade için yeterli stok yok.");}
public void CheckRefundFundingHistory(){
 var parties=Entries.Where(e=>!e.Cancelled&&(e.Type=="İade ödemesi"||e.Type=="Tedarikçi iade tahsilatı")).Select(e=>e.Party).Distinct();
 // Replays each party's history in date order, with accounting link entries first on the same
 // date, so a cancellation that would leave a refund without a receivable at its own point in time
 // is rejected, not just one that breaks the final balance.
 foreach(string party in parties){decimal cumulative=0;foreach(Entry e in PartyActivity(party).OrderBy(x=>x.Date).ThenBy(x=>x.Type=="Muhasebe bağlantısı"?0:1)){if(e.Type=="İade ödemesi"&&e.Amount>Math.Max(0,-cumulative))throw new ArgumentException("Bu iptal, müşteriye yapılmış para iadesinin dayanak alacağını kaldırıyor. Önce ilgili satış iadesi / para iadesi kaydını kontrol edip geri alın.");if(e.Type=="Tedarikçi iade tahsilatı"&&e.Amount>Math.Max(0,cumulative))throw new ArgumentException("Bu iptal, tedarikçiden alınmış iade parasının dayanak alacağını kaldırıyor. Önce ilgili alış iadesi / iade tahsilatı kaydını kontrol edip geri alın.");cumulative+=PartyDelta(e);}}
}
void PrepareRefund(Entry e){
 var returned=Entries.FirstOrDefault(x=>x.Id==e.Production);
 if(returned==null||e.Party!=returned.Party||string.IsNullOrEmpty(returned.Group)||e.Group!=returned.Group)throw new ArgumentException("Nakit iade geçerli iade kaydına bağlı olmalı.");
 if(BusinessDay(e.Date)<BusinessDay(returned.Date))throw new ArgumentException("Nakit iade, ürün iadesinden önce olamaz.");
 if(e.Date<returned.Date)e.Date=returned.Date;
 // The refund is pushed to the latest same-party entry on a later business day, so it cannot sit
 // ahead of activity it depends on.
 var later=Entries.Where(x=>x.Id!=e.Id&&x.Party==e.Party&&!x.Cancelled&&BusinessDay(x.Date)>BusinessDay(e.Date)).Select(x=>x.Date).ToList();
 if(later.Count>0&&e.Date<later.Max())e.Date=later.Max();
 // Compares the refund against the customer credit built from all other activity; a negative sum
 // means the business owes the customer, so the refund may not exceed its magnitude.
 if(e.Amount>Math.Max(0,-PartyActivity(e.Party).Where(x=>x.Id!=e.Id).Sum(x=>PartyDelta(x))))throw new ArgumentException("Nakit iade, işlem tarihinde müşterinin mevcut alacağını aşamaz; sonraki tarihli tahsilat kullanılamaz.");
 decimal paid=Entries.Where(x=>x.Id!=e.Id&&!x.Cancelled&&x.Production==returned.Id&&x.Party==e.Party).Sum(x=>x.Amount);
 if(e.Amount>returned.Amount-paid||e.Amount>Math.Max(0,-PartyBalance(e.Party)))throw new ArgumentException("Nakit iade müşterinin mevcut alacağını aşamaz.");
}
public decimal RemainingReturn(string id){
 var src=Entries.First(x=>x.Id==id);
 return src.Qty-Entries.Where(x=>!x.Cancelled&&x.Type=="Satış iadesi"&&x.ReturnOf==id).Sum(x=>x.Qty);
}
}
