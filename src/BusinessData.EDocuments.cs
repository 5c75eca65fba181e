using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public partial class BusinessData
{
 public DocumentHistoryResult GetDocumentHistory(string reference)
 {
  if (string.IsNullOrWhiteSpace(reference) || reference.Length > 100) throw new ArgumentException("Geçerli belge kimliği gerekli.");
  // A direct entry id is used as is; otherwise the reference, such as a payment, is resolved to
  // the documents it touches, and exactly one must come back.
  var candidates = Entries.Any(e => e.Id == reference) ? new List<string>{reference} : HistoryDocumentKeys(reference);
  if (candidates.Count != 1) throw new ArgumentException(candidates.Count == 0 ? "Bu kayda bağlı alış/satış belgesi bulunamadı." : "Bu ödeme birden fazla belgeye bağlı. İncelenecek belgeyi seçin.");
  var key = candidates[0]; var lines = Entries.Where(x => x.Id == key || x.DocumentNo == key || (TradeEntry(x) && x.Group == key)).ToList();
  // All lines of one document must share one type and one party, because lines[0] stands for the
  // whole document below.
  if (lines.Select(x => x.Type).Distinct().Count() != 1 || lines.Select(x => x.Party).Distinct().Count() != 1) throw new ArgumentException("Belge türü/cari bağlantısı tutarsız.");
  var ids = new HashSet<string>(lines.Select(x => x.Id)); var returns = Entries.Where(x => (x.Type == "Alış iadesi" && ids.Contains(x.Production)) || (x.ReturnOf != null && ids.Contains(x.ReturnOf))).ToList();
  // Refunds are only cash or card payments flagged as service advances that point at this document
  // or at one of its returns.
  var returnIds = new HashSet<string>(returns.Select(x => x.Id)); var refunds = Entries.Where(x => x.Type == "Ödeme" && (x.Target == "Nakit" || x.Target == "Kart") && x.IsServisAvans && (x.AdvanceOf == key || (!string.IsNullOrEmpty(x.AdvanceOf) && returnIds.Contains(x.AdvanceOf)))).ToList();
  var settlements = Settlements.Where(x => ids.Contains(x.Document) || lines.Any(l => DocumentKey(l) == x.Document)).ToList();
  var result = new DocumentHistoryResult{Key = key, Number = lines[0].DocumentNo ?? key, Kind = lines[0].Type, Date = lines.Min(x => x.Date), Party = lines[0].Party, PartyName = Parties.First(p => p.Id == lines[0].Party || p.Name == lines[0].Party).Name,
   OriginalGross = lines.Sum(x => x.Amount), ActiveGross = lines.Where(x => !x.Cancelled).Sum(x => x.Amount), Returned = returns.Where(x => !x.Cancelled).Sum(x => x.Amount), Refunded = refunds.Where(x => !x.Cancelled).Sum(x => x.Amount), Allocated = settlements.Where(x => !x.Cancelled).Sum(x => x.Amount), Cancelled = lines.All(x => x.Cancelled)};
  // Worked example: active 1000, returned 200, allocated 500, refunded 50, so open is 1000 - 200 -
  // 500 + 50 = 350.
  result.Open = result.ActiveGross - result.Returned - result.Allocated + result.Refunded;
  // Event ids are prefixed by kind so that one row can appear under several kinds without
  // clashing.
  Action<Entry,string,decimal> add = (row, kind, amount) => result.Events.Add(new DocumentHistoryEvent{Id = kind + "-" + row.Id, Source = row.Id, Kind = kind, Date = row.Date, Amount = amount, AppliedToDocument = row.Cancelled ? 0m : amount, Cancelled = row.Cancelled, Actor = row.Actor, Detail = row.Type + " / " + row.DocumentNo + " / " + row.Note + (row.Reversal == null ? "" : " / İptal: " + row.Reversal)});
  // Document, return and refund rows add nothing to AppliedToDocument; only allocations and source
  // payments carry amounts.
  foreach (var row in lines) add(row, row.Type, 0m);
  foreach (var row in returns) add(row, row.Type, 0m);
  foreach (var row in refunds) add(row, row.Type, 0m);
  var payments = new HashSet<string>(settlements.Select(x => x.Payment));
  foreach (var row in Entries.Where(x => x.Party == lines[0].Party && x.Type == "Ödeme" && (x.Document == key || (!string.IsNullOrEmpty(x.AdvanceOf) && (ids.Contains(x.AdvanceOf) || returnIds.Contains(x.AdvanceOf)))))) payments.Add(row.Id);
  // A payment's amount is only what its settlements put on this document, so a partly allocated
  // payment shows the allocated part.
  foreach (var pid in payments) { var p = Entries.First(x => x.Id == pid); var amount = settlements.Where(x => x.Payment == pid && !x.Cancelled).Sum(x => x.Amount); add(p, p.Type + " / kaynak ödeme", amount);
   // The source advance is added once, unless its row is already among the events.
   if (!string.IsNullOrEmpty(p.AdvanceOf)) { var advance = Entries.First(x => x.Id == p.AdvanceOf); if (!result.Events.Any(x => x.Source == advance.Id)) add(advance, advance.Type + " / kaynak avans", 0m); } }
  foreach (var st in settlements) result.Events.Add(new DocumentHistoryEvent{Id = "ALLOCATION-" + st.Id, Source = st.Id, Kind = "Belgeye ödeme mahsubu", Date = st.Date, Amount = st.Amount, AppliedToDocument = st.Cancelled ? 0m : st.Amount, Cancelled = st.Cancelled, Actor = st.CreatedBy, Detail = "Ödeme: " + st.Payment + " / belge: " + st.Document});
  // Plans are walked up through Parent; planIds.Add returning false stops cycles and repeats.
  var planIds = new HashSet<string>(lines.Where(x => !string.IsNullOrEmpty(x.OrderId)).Select(x => x.OrderId)); var planQueue = new Queue<string>(planIds);
  while (planQueue.Count > 0) { var planId = planQueue.Dequeue(); var plan = Plans.FirstOrDefault(p => p.Id == planId); if (plan == null) continue; result.Events.Add(new DocumentHistoryEvent{Id = "PLAN-" + plan.Id, Source = plan.Id, Kind = plan.Stage + " / " + plan.Kind, Date = plan.CreatedUtc == default ? plan.Date : plan.CreatedUtc, Cancelled = plan.Cancelled, Actor = plan.CreatedBy, Amount = plan.Lines.Sum(x => x.Document(x.Qty).Total), Detail = plan.Number + " / Belge tarihi " + BusinessDay(plan.Date).ToString("dd.MM.yyyy") + " / " + plan.Note});
   if (plan.Approved) result.Events.Add(new DocumentHistoryEvent{Id = "APPROVAL-" + plan.Id, Source = plan.Id, Kind = plan.Stage + " onayı", Date = plan.ApprovedUtc, Cancelled = plan.Cancelled, Actor = plan.ApprovedBy, Detail = plan.Number});
   if (!string.IsNullOrEmpty(plan.Parent) && planIds.Add(plan.Parent)) planQueue.Enqueue(plan.Parent); }
  foreach (var service in lines.Where(x => !string.IsNullOrEmpty(x.ServiceId)).Select(x => x.ServiceId).Distinct()) { var summary = ServiceCases.FirstOrDefault(s => s.Card == service); if (summary == null) continue; foreach (var item in summary.History) result.Events.Add(new DocumentHistoryEvent{Id = "SERVICE-" + item.Id, Source = service, Kind = "Servis / " + item.Kind, Date = item.Utc, Actor = item.Actor, Detail = item.State + " / " + item.Note}); }
  // Ordering by local time and then by ordinal id gives a stable order when timestamps are equal.
  result.Events = result.Events.OrderBy(x => DocumentHistoryResult.Local(x.Date)).ThenBy(x => x.Id, StringComparer.Ordinal).ToList(); return result;
 }
 public void ValidateEDocuments()
 {
  if (EDocumentSettings == null || EDocuments == null || EDocumentHistory == null) throw new InvalidDataException("E-belge kayıt yapısı eksik.");
  // Ids must be unique and every row needs all three snapshots, since EDocumentIssues decodes them
  // without further checks.
  if (EDocuments.Count > 100000 || EDocuments.Any(x => x == null || string.IsNullOrWhiteSpace(x.Id) || !new[]{"Satış","Alış iadesi"}.Contains(x.SourceType) || !EDocumentKinds.Contains(x.Kind) || !new[]{"Taslak","Hazır","Vazgeçildi"}.Contains(x.State) || string.IsNullOrEmpty(x.Snapshot) || string.IsNullOrEmpty(x.PartySnapshot) || string.IsNullOrEmpty(x.SettingsSnapshot)) || EDocuments.Select(x => x.Id).Distinct().Count() != EDocuments.Count) throw new InvalidDataException("E-belge taslakları geçersiz.");
  // Totals are compared exactly: the net and VAT must equal their line sums and gross must be net
  // plus VAT, with no rounding tolerance.
  foreach (var d in EDocuments) { var draft = WireJson.Decode<EInvoiceDraft>(d.Snapshot); if (draft == null || draft.SourceDocument != d.Source || draft.TransactionType != d.SourceType || draft.Lines == null || draft.Lines.Count == 0 || draft.Net != draft.Lines.Sum(x => x.Net) || draft.Vat != draft.Lines.Sum(x => x.Vat) || draft.Gross != draft.Net + draft.Vat) throw new InvalidDataException("E-belge tutarları tutarsız."); if (d.State == "Hazır" && d.Ubl != null && d.Ubl.Format >= 1 && EDocumentIssues(d).Count != 0) throw new InvalidDataException("Hazır belgede eksik alan var."); }
  if (EDocumentHistory.Any(x => x == null || string.IsNullOrWhiteSpace(x.Id) || !EDocuments.Any(d => d.Id == x.Document)) || EDocumentHistory.Select(x => x.Id).Distinct().Count() != EDocumentHistory.Count) throw new InvalidDataException("E-belge geçmişi geçersiz.");
 }
 public EDocumentRecord CreateEDocument(string source, string kind, string sourceType="Satış")
 {
  if (!EDocumentKinds.Contains(kind)) throw new ArgumentException("Belge türü geçersiz.");
  // Only one non-cancelled draft may exist per source and type; a cancelled one does not block a
  // new draft.
  if (EDocuments.Any(x => x.Source == source && x.SourceType == sourceType && x.State != "Vazgeçildi")) throw new ArgumentException("Bu satış için etkin taslak zaten var; mevcut taslağı açın.");
  var draft = EInvoiceDraft.FromRecorded(this, source, sourceType); var row = Entries.First(x => (x.Group == source || (string.IsNullOrEmpty(x.Group) && x.Id == source)) && x.Type == sourceType); var party = Parties.Single(p => p.Id == row.Party);
  // Party and settings are copied into snapshots at creation, so later edits to the party or
  // settings do not change this draft.
  var doc = new EDocumentRecord{Ubl = new UblDraftMetadata{Format=1, IssueDate=DateTime.Today, Profile=kind=="e-İrsaliye"?"TEMELIRSALIYE":(kind=="e-Arşiv"?"EARSIVFATURA":"TEMELFATURA"), InvoiceType=sourceType=="Alış iadesi"?"IADE":"SATIS"}, SourceType=sourceType, Id=Guid.NewGuid().ToString("D"),Kind=kind,Source=source,CreatedUtc=DateTime.UtcNow,Snapshot=WireJson.Encode(draft),PartySnapshot=WireJson.Encode(new EDocumentParty{Name=party.Name,TaxNumber=party.TaxNumber,TaxOffice=party.TaxOffice,Address=party.Address,City=party.City,District=party.District}),SettingsSnapshot=WireJson.Encode(EDocumentSettings)};
  EDocuments.Add(doc); return doc;
 }
 public static List<string> EDocumentIssues(EDocumentRecord doc)
 {
  var issues=UblDraftFields.Issues(doc);
  var set=WireJson.Decode<EDocumentSettings>(doc.SettingsSnapshot);var part=WireJson.Decode<EDocumentParty>(doc.PartySnapshot);var draft=WireJson.Decode<EInvoiceDraft>(doc.Snapshot);
  if(set==null||part==null||draft==null)throw new InvalidDataException("Taslak görüntüsü geçersiz.");
  Action<string,string> required=(value,label)=>{if(string.IsNullOrWhiteSpace(value))issues.Add(label+" eksik.");};
  required(set.LegalName,"İşletme unvanı");required(set.TaxOffice,"İşletme vergi dairesi");required(set.Address,"İşletme adresi");required(set.City,"İşletme ili");required(set.District,"İşletme ilçesi");
  required(part.Name,"Müşteri unvanı");required(part.Address,"Müşteri adresi");required(part.City,"Müşteri ili");required(part.District,"Müşteri ilçesi");
  // Only length and digits are checked here: 10 or 11 digits. An 11-digit number marks a person,
  // and that needs the given and family names below.
  foreach(var tax in new[]{Tuple.Create(set.TaxNumber,"İşletme"),Tuple.Create(part.TaxNumber,"Müşteri")})if(string.IsNullOrEmpty(tax.Item1)||(tax.Item1.Length!=10&&tax.Item1.Length!=11)||tax.Item1.Any(c=>c<'0'||c>'9'))issues.Add(tax.Item2+" VKN/TCKN 10 veya 11 rakam olmalı; resmî doğrulama bağlantıda yapılır.");
  if(set.TaxNumber!=null&&set.TaxNumber.Length==11){required(set.GivenName,"İşletme sahibi adı");required(set.FamilyName,"İşletme sahibi soyadı");}
  if(part.TaxNumber!=null&&part.TaxNumber.Length==11){required(doc.BuyerGivenName,"Müşteri adı");required(doc.BuyerFamilyName,"Müşteri soyadı");}
  if(doc.Ubl!=null&&doc.Ubl.Format>=1&&doc.Ubl.InvoiceType=="ISTISNA"&&!draft.Lines.Any(l=>l.Rate==0m))issues.Add("İstisna türü için uygun sıfır oranlı satır gerekli.");
  // Any zero-rate line needs an exemption code and a reason.
  if(draft.Lines.Any(l=>l.Rate==0m)){required(doc.ZeroTaxCode,"%0 KDV istisna/özel matrah kodu");required(doc.ZeroTaxReason,"%0 KDV gerekçesi");}
  if(doc.Kind=="e-İrsaliye"){required(doc.ShipmentAddress,"Teslimat adresi");required(doc.Vehicle,"Taşıt/plaka");required(doc.Driver,"Taşıyıcı/sürücü");if(doc.ShipmentUtc==default)issues.Add("Sevk tarihi ve saati eksik.");}
  return issues;
 }
 public void SetEDocumentState(string id,string state)
 {
  var doc=EDocuments.Single(x=>x.Id==id);
  // Cancellation is final, so no state change is accepted after it.
  if(doc.State=="Vazgeçildi")throw new ArgumentException("Vazgeçilen taslak yeniden açılamaz.");
  if(state!="Hazır"&&state!="Vazgeçildi")throw new ArgumentException("Durum geçersiz.");
  if(state=="Hazır"){var issues=EDocumentIssues(doc);if(issues.Count!=0)throw new ArgumentException(string.Join("\n",issues));
   // Readiness is also refused when the source entry has been cancelled since the draft was made.
   if(Entries.Any(x=>DocumentKey(x)==doc.Source&&x.Type==doc.SourceType&&x.Cancelled))throw new ArgumentException("Kaynak satış iptal edilmiş.");}
  doc.State=state;
 }
 public static void ValidateEDocumentChange(BusinessData old,BusinessData next,string role)
 {
  old.ValidateEDocuments();next.ValidateEDocuments();
  // History is rebuilt on the server by StampEDocuments, so any client edit to it is refused
  // outright, whatever the role.
  if(WireJson.Encode(old.EDocumentHistory)!=WireJson.Encode(next.EDocumentHistory))throw new UnauthorizedAccessException("E-belge geçmişi istemciden değiştirilemez.");
  if(role!="Yönetici"&&(WireJson.Encode(old.EDocumentSettings)!=WireJson.Encode(next.EDocumentSettings)||WireJson.Encode(old.EDocuments)!=WireJson.Encode(next.EDocuments)))throw new UnauthorizedAccessException("E-belge hazırlığı için yönetici gerekli.");
  foreach(var before in old.EDocuments){var a=next.EDocuments.SingleOrDefault(x=>x.Id==before.Id);if(a==null)throw new ArgumentException("E-belge geçmiş taslağı silinemez.");
   if(before.State=="Vazgeçildi"&&WireJson.Encode(before)!=WireJson.Encode(a))throw new ArgumentException("Vazgeçilen taslak değiştirilemez.");
   // Every field a client may edit is copied back from the old row; anything else that still
   // differs (source, snapshots, kind, creation time) then fails the comparison.
   var b=WireJson.Clone(a);b.State=before.State;b.Note=before.Note;b.ShipmentAddress=before.ShipmentAddress;b.Vehicle=before.Vehicle;b.Driver=before.Driver;b.ShipmentUtc=before.ShipmentUtc;b.Ubl=before.Ubl;b.BuyerGivenName=before.BuyerGivenName;b.BuyerFamilyName=before.BuyerFamilyName;b.ZeroTaxCode=before.ZeroTaxCode;b.ZeroTaxReason=before.ZeroTaxReason;
   if(WireJson.Encode(b)!=WireJson.Encode(before))throw new ArgumentException("Taslak kaynak ve tutar görüntüsü değiştirilemez.");
   // Ready never returns to draft; the only move out of ready is cancellation.
   if(before.State=="Hazır"&&a.State=="Taslak")throw new ArgumentException("Hazır taslak geri açılamaz.");
   // A ready draft may still change state (to cancelled), but nothing else; resetting State before
   // comparing isolates that one allowed change.
   if(before.State=="Hazır"){var immutableAfter=WireJson.Clone(a);immutableAfter.State=before.State;if(WireJson.Encode(before)!=WireJson.Encode(immutableAfter))throw new ArgumentException("Hazır taslak ayrıntıları değiştirilemez.");}
  }
  // A new row is rebuilt from the stored data without itself, so the duplicate-active-draft check
  // does not trip on it, and its three snapshots must match byte for byte what the server would
  // have produced.
  foreach(var doc in next.EDocuments.Where(x=>!old.EDocuments.Any(y=>y.Id==x.Id))){if(doc.State!="Taslak")throw new ArgumentException("Yeni belge taslak başlamalı.");var withoutNew=WireJson.Clone(next);withoutNew.EDocuments.RemoveAll(x=>x.Id==doc.Id);var fresh=withoutNew.CreateEDocument(doc.Source,doc.Kind,doc.SourceType);if(doc.Snapshot!=fresh.Snapshot||doc.PartySnapshot!=fresh.PartySnapshot||doc.SettingsSnapshot!=fresh.SettingsSnapshot)throw new ArgumentException("Taslak kaynak satışla eşleşmiyor.");}
 }
 public static void StampEDocuments(BusinessData old,BusinessData next,string actor)
 {
  // CreatedUtc is set here for new rows, so a client-supplied time is overwritten; the history
  // event is added only when the encoded row differs.
  foreach(var doc in next.EDocuments){var before=old.EDocuments.SingleOrDefault(x=>x.Id==doc.Id);if(before==null)doc.CreatedUtc=DateTime.UtcNow;if(before==null||WireJson.Encode(before)!=WireJson.Encode(doc))next.EDocumentHistory.Add(new EDocumentEvent{Id=Guid.NewGuid().ToString("N"),Document=doc.Id,Action=before==null?"Taslak oluşturuldu":before.State!=doc.State?"Durum: "+doc.State:"Taslak ayrıntıları güncellendi",Actor=actor,Utc=DateTime.UtcNow});}
 }
}
