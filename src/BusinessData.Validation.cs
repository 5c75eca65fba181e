using System;using System.Collections.Generic;using System.Drawing;using System.IO;using System.Linq;using System.Text;using System.Windows.Forms;using System.Web.Script.Serialization;
public partial class BusinessData
{
 public void ValidateLedger()
 {
  if(Chart==null||Journals==null||CostCenters==null||
     Chart.Any(x=>x==null||string.IsNullOrWhiteSpace(x.Id)||x.Id.Length>80||x.Id.Contains("|")||
       string.IsNullOrWhiteSpace(x.Name)||x.Name.Length>200||!AccountClasses.Contains(x.Class)||
       (!Accounts.Contains(x.Id)&&FinanceCards.Any(c=>c!=null&&ComparisonText(FinanceGlAccount(c))==ComparisonText(x.Id)))) ||
     Chart.Select(x=>x.Id).Distinct().Count()!=Chart.Count ||
     Accounts.Any(x=>!Chart.Any(a=>string.Equals(a.Id,x,StringComparison.OrdinalIgnoreCase))) ||
     CostCenters.Any(x=>string.IsNullOrWhiteSpace(x)||x.Length>100) ||
     CostCenters.Distinct().Count()!=CostCenters.Count ||
     Journals.Any(x=>x==null)||Journals.Select(x=>x.Id).Distinct().Count()!=Journals.Count)
   throw new InvalidDataException("Hesap planı/masraf merkezi/fiş kayıtları geçersiz.");
  foreach(var j in Journals)
  {
   CheckJournal(j);
   // Cancelled journals may share an Id with others, but each active Id must occur exactly once.
   if(!j.Cancelled&&Journals.Count(x=>x.Id==j.Id&&!x.Cancelled)!=1)
    throw new InvalidDataException("Etkin fiş numarası yineleniyor.");
   if(!String.IsNullOrEmpty(j.CashShift)&&!CashShifts.Any(x=>x.Id==j.CashShift))
    throw new InvalidDataException("Fişin vardiya bağlantısı geçersiz.");
  }
 }
 public static void ValidateJournalChanges(BusinessData old,BusinessData next,bool admin,bool accountant)
 {
  if(!admin&&!accountant&&
     (WireJson.Encode(old.Chart)!=WireJson.Encode(next.Chart)||
      WireJson.Encode(old.CostCenters)!=WireJson.Encode(next.CostCenters)||
      WireJson.Encode(old.Journals)!=WireJson.Encode(next.Journals)))
   throw new UnauthorizedAccessException("Muhasebe fişi/hesap planı yetkisi gerekli.");
  foreach(var account in old.Chart)
  {
   var j=next.Chart.FirstOrDefault(x=>string.Equals(x.Id,account.Id,StringComparison.OrdinalIgnoreCase));
   // && binds tighter than ||. A missing account is always rejected, but a class change is
   // rejected only when the old book rows already use that account.
   if(j==null||account.Class!=j.Class&&old.BookRows().Any(x=>string.Equals(x.Account,account.Id,StringComparison.OrdinalIgnoreCase)))
    throw new ArgumentException("Kullanılmış hesabın sınıfı değiştirilemez veya hesap silinemez.");
  }
  foreach(var card in old.FinanceCards.Where(x=>FinanceGlAccount(x)!=""))
   if(!next.FinanceCards.Any(x=>string.Equals(FinanceGlAccount(x),FinanceGlAccount(card),StringComparison.OrdinalIgnoreCase)&&x.Kind==card.Kind))
    throw new ArgumentException("Kullanılmış finans hesabının türü değiştirilemez veya hesap silinemez.");
  if(old.CostCenters.Any(x=>!next.CostCenters.Contains(x,StringComparer.OrdinalIgnoreCase)))
   throw new ArgumentException("Masraf merkezi geçmişi silinemez.");
  foreach(var v in old.Journals)
  {
   var j=next.Journals.FirstOrDefault(x=>x.Id==v.Id);
   if(j==null)throw new ArgumentException("Fiş geçmişi silinemez.");
   // Copies the new journal with the old cancel flag, so the only difference allowed is the flag
   // itself. Any other edit changes the encoding and is rejected. A cancelled journal can never be
   // reopened.
   var same=WireJson.Clone(j);same.Cancelled=v.Cancelled;
   if(WireJson.Encode(same)!=WireJson.Encode(v)||(v.Cancelled&&!j.Cancelled))
    throw new ArgumentException("Kayıtlı fiş değiştirilemez veya yeniden açılmaz.");
   // Cancelling needs an admin, and the journal's shift must not be closed. A journal with no
   // shift passes when the caller is an admin.
   if(v.Cancelled!=j.Cancelled&&(!admin||old.CashShifts.Any(x=>x.Id==v.CashShift&&x.Closed)))
    throw new UnauthorizedAccessException("Fiş iptali için açık vardiya ve yönetici gerekli.");
  }
  DateTime? locked=old.LockedThrough();
  foreach(var v in next.Journals)
  {
   var oldJournal=old.Journals.FirstOrDefault(x=>x.Id==v.Id);
   if(oldJournal==null&&v.Cancelled)
    throw new ArgumentException("Yeni fiş iptal durumunda olamaz.");
   // Kilitli döneme tarih taşımak da, kilitli dönemde düzenlemek de muhasebi açığı.
   if(locked!=null&&BusinessDay(v.Date)<=locked.Value&&
      (oldJournal==null||WireJson.Encode(oldJournal)!=WireJson.Encode(v)))
    throw new ArgumentException("Fiş tarihi kilitli döneme ait.");
  }
 }

 // A finance card posts to the ledger code it is named by.
 static string FinanceGlAccount(FinanceCard card){return card.Id??"";}
 static string ComparisonText(string text){return (text??"").Trim().ToUpperInvariant();}
 static bool Same(JournalVoucher a,JournalVoucher b){return a!=null&&WireJson.Encode(a)==WireJson.Encode(b);}
 // Selected cashier is the accounting identity. Never trust a journal's cashier text.
 public static void StampJournalShifts(BusinessData old, BusinessData next, ServerUser u)
 {
  var open=next.CashShifts.FirstOrDefault(x=>x.Owner==u.Id&&!x.Closed);
  // Only new or changed journals are stamped. Unchanged journals keep their stored shift.
  foreach(var j in next.Journals.Where(x=>!Same(old.Journals.FirstOrDefault(o=>o.Id==x.Id),x)))
  {
   // A journal may carry only the caller's own open shift or none. A shift Id sent by the client
   // is never kept otherwise.
   if(j.CashShift!=null&&j.CashShift!=(open==null?null:open.Id))
    throw new UnauthorizedAccessException("Fiş başka kasiyerin vardiyasına bağlanamaz.");
   j.CashShift=open==null?null:open.Id;
   foreach(var line in j.Lines)
   {
    if(next.CashShifts.Any(x=>x.CashAccount==line.Account&&!x.Closed&&x.Owner!=u.Id))
     throw new UnauthorizedAccessException("Kasa başka kasiyerin açık vardiyasında.");
    // A line on a cash account whose shift this save closes is rejected, so the voucher and the
    // shift closing go through separate saves.
    if(next.CashShifts.Any(x=>x.CashAccount==line.Account&&x.Closed&&old.CashShifts.Any(o=>o.Id==x.Id&&!o.Closed)))
     throw new ArgumentException("Kasa fişi ve vardiya kapanışı ayrı kaydedilmeli.");
   }
  }
 }
 // Dedicated journal command: only accounting data may change. Identity comparison first
 // prevents a settings/stock payload from riding through the accountant screen.
 public static void ValidateAccountantOnly(BusinessData old,BusinessData next)
 {
  // Puts back the old journals and compares the whole payload. Any difference outside Journals
  // means the accountant is changing other data.
  var copy=WireJson.Clone(next); copy.Journals=old.Journals;
  if(WireJson.Encode(copy)!=WireJson.Encode(old))
   throw new UnauthorizedAccessException("Muhasebe kullanıcısı yalnız yeni muhasebe fişi kaydedebilir.");
  ValidateJournalChanges(old,next,false,true);
 }

 public List<CartDraft>Drafts{get{return cartDrafts;}set{cartDrafts=value;}}
 public void ValidateDraft(CartDraft draft,bool checkStock)
 {
  if(draft==null||String.IsNullOrWhiteSpace(draft.Id)||draft.Discount<0||draft.Discount>100||
     draft.Lines==null||draft.Lines.Count==0||
     draft.Lines.Select(x=>x.Item).Distinct().Count()!=draft.Lines.Count)
   throw new ArgumentException("Bekleyen sepet geçersiz.");
  foreach(var line in draft.Lines)
  {
   if(line==null||!Items.Any(i=>i.Id==line.Item)||line.Qty<=0||line.Qty>1000000||
      line.Qty!=Math.Round(line.Qty,2)||line.Price<0||line.Price>100000000)
    throw new ArgumentException("Bekleyen sepet satırı geçersiz.");
   CheckTraceShape(line.Item,line.Qty,line.Tracking);
   // Validate passes false here, so stored drafts are not rejected just because stock has since
   // dropped.
   if(checkStock&&Stock(line.Item,"Merkez")<line.Qty)
    throw new ArgumentException("Bekleyen sepet için stok yetersiz. Sepet korunuyor.");
  }
 }
 public void CheckStockHistory(IEnumerable<Entry> source)
 {
  var q=new Dictionary<string,decimal>();
  foreach(var item in Items)foreach(var depot in Warehouses)
   q[item.Id+"|"+depot.Id]=depot.Id=="Merkez"?item.Opening:0;
  // OrderBy is stable, so entries on the same date replay in source order. That order decides
  // whether a same-day sale can briefly drive stock negative.
  foreach(var e in source.Where(x=>!x.Cancelled).OrderBy(x=>x.Date))
  {
   // Service-only items never reduce stock, but their incoming movements are still recorded.
   if((e.Type=="Satış" || e.Type=="Depo transferi" || e.Type=="Alış iadesi") &&
      !Items.Any(x=>x.Id==e.Item && x.ServiceOnly)) Shift(q,e.Item,e.From,-e.Qty);
   if(e.Type=="Alış" || e.Type=="Depo transferi" || e.Type=="Üretim" || e.Type=="Satış iadesi")
    Shift(q,e.Item,e.To,e.Qty);
   if(e.Type=="Üretim")Shift(q,e.Material,e.From,-e.MaterialQty);
   if(ProductionTypes.Contains(e.Type))
    Shift(q,e.Item,e.Type=="Üretim girişi"?e.To:e.From,e.Type=="Üretim girişi"?e.Qty:-e.Qty);
  }
 }
 static void Shift(Dictionary<string,decimal>q,string item,string depot,decimal value)
 {
  // Only known item/depot pairs exist as keys, so a movement naming an unknown item or depot
  // throws instead of creating a new key.
  string key=item+"|"+depot; if(!q.ContainsKey(key))throw new ArgumentException("Stok hareketi bilinmeyen ürün veya depoya bağlı.");
  // The running balance is checked after every movement, so a shortage at any point in the history
  // fails, even if later receipts cover it.
  q[key]=q[key]+value; if(q[key]<0)throw new ArgumentException("İşlem tarihi itibarıyla stok yetersiz. Önceki hareketleri kontrol edin.");
 }
 public void Validate()
 {
  ValidateEDocuments();
  ValidateVatSettings();
  ValidateDefinitions();ValidatePlans();ValidateAdvances();ValidateSettlements();ValidateServiceOperations();
  ValidateProduction();ValidateShifts();ValidatePeriods();
  ValidateLedger();ValidateAssets();ValidateScaleRules();ValidateTracking();ValidateOutside();ValidateMaterialRequestHistory();
  // A missing draft list is treated as empty, so older data without drafts still loads.
  if(Drafts==null)Drafts=new List<CartDraft>();
  foreach(var d in Drafts)ValidateDraft(d,false);
  if(Drafts.Select(x=>x.Id).Distinct().Count()!=Drafts.Count)
   throw new InvalidDataException("Bekleyen sepet kimlikleri yineleniyor.");
  if(Items==null||Parties==null||Entries==null||Services==null||String.IsNullOrWhiteSpace(Business))
   throw new InvalidDataException("Kayıt yapısı eksik.");
  if(Items.Any(x=>x==null||String.IsNullOrWhiteSpace(x.Id)||String.IsNullOrWhiteSpace(x.Name)||String.IsNullOrWhiteSpace(x.Barcode)
    ||x.Opening<0||x.Price<0||(x.ServiceOnly&&x.Opening!=0))
   ||Items.Select(x=>x.Id).Distinct().Count()!=Items.Count
   ||Items.Select(x=>x.Barcode).Distinct().Count()!=Items.Count)
   throw new InvalidDataException("Ürün kartları geçersiz veya yinelenmiş.");
  if(Parties.Any(x=>x==null||String.IsNullOrWhiteSpace(x.Id)||String.IsNullOrWhiteSpace(x.Name))
   ||Parties.Select(x=>x.Id).Distinct().Count()!=Parties.Count)
   throw new InvalidDataException("Cari kartları geçersiz.");
  if(Entries.Any(x=>x==null||String.IsNullOrWhiteSpace(x.Id))
   ||Entries.Select(x=>x.Id).Distinct().Count()!=Entries.Count)
   throw new InvalidDataException("İşlem kimlikleri geçersiz.");
  if(Services.Any(x=>x==null||!Parties.Any(c=>c.Id==x.Party)||String.IsNullOrWhiteSpace(x.Device)||String.IsNullOrWhiteSpace(x.Fault))
   ||Services.Select(x=>x.Id).Distinct().Count()!=Services.Count)
   throw new InvalidDataException("Servis kayıtları geçersiz.");
  // The scratch instance shares the real item, party, warehouse and finance lists, so Post sees
  // current definitions. Only its Journals list is replaced on each pass.
  var empty=new BusinessData{Items=Items,Parties=Parties,Business=Business,Branches=Branches,
   Warehouses=Warehouses,FinanceCards=FinanceCards,DefaultCash=DefaultCash,DefaultBank=DefaultBank,DefaultPos=DefaultPos};
  // Tüm mevcut hareketleri kayıt anındaki satır kuralı ile sonradan değişmiş sazla denetle.
  // Böylece toplamlama/eşleme düzeltmesi geçmiş muhasebeyi sessizce bozmaz.
  var serializer=new JavaScriptSerializer{MaxJsonLength=10000000};
  foreach(var source in Entries.Where(x=>!x.Cancelled).OrderBy(x=>x.Date))
  {
   // Each entry is posted against a fresh empty journal list, so every entry is checked on its own
   // and not against journals from earlier entries.
   empty.Journals=Journals.Where(_=>false).ToList();
   // The serialize round trip gives Post its own copy, so it can rewrite amounts and accounts
   // without touching the stored entry. Totals and debit/credit are captured before posting, and
   // any change after re-posting means the stored figures no longer match the current posting
   // rules.
   Entry e=serializer.Deserialize<Entry>(WireJson.UnsetDates(serializer.Serialize(source))); decimal t=e.Amount,n=e.NetAmount,v=e.VatAmount;
   string d=e.Debit,c=e.Credit;
   empty.Post(e);
   if(e.NetAmount!=n||e.VatAmount!=v||e.Amount!=t||e.Debit!=d||e.Credit!=c||
      WireJson.Encode(e)!=WireJson.Encode(source))
    throw new InvalidDataException("İşlem tutarı veya hesap eşlemesi tutarsız.");
  }
 }
}
