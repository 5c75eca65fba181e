using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

public class StartupTicket { public ConnectionProfile Profile; public string Token; public string Name; public string Role; public DateTime ExpiresUtc; }
public class TraceSelection { public string Lot; public List<string> Serials = new List<string>(); }
public class StockQualityEvent { public string Id, Item, Key, Reason, Actor; public bool Blocked; public DateTime Utc; }
public class TraceStockRow { public string Item, Mode, Key, Depot; public decimal Qty; public bool Blocked; }
public class TaxResult { public decimal Net, Vat, Gross; }
public static class TaxMath {
 public static TaxResult Calculate(decimal amount, decimal discount, decimal rate, bool included) {
  // Rate is a percentage in 0 to 100, not a fraction.
  if (amount < 0 || rate < 0 || rate > 100) throw new ArgumentException("Tutar veya KDV oranı geçersiz.");
  // For tax-included amounts the net is backed out of the total: 118 at 18% gives 118 / 1.18 =
  // 100.00 net and 18.00 VAT, so VAT takes the rounding remainder and Net + Vat always equals the
  // total.
  var total = SaleMath.Total(amount, discount); var net = included ? Math.Round(total / (1 + (rate / 100)), 2, MidpointRounding.AwayFromZero) : total;
  // For tax-excluded amounts VAT is rounded half away from zero on the net: 100 at 18% gives
  // 18.00, gross 118.00.
  var vat = included ? total - net : Math.Round(net * rate / 100, 2, MidpointRounding.AwayFromZero);
  return new TaxResult { Net = net, Vat = vat, Gross = net + vat };
 }
}
public class AccountMovement { public string Account; public decimal Debit, Credit; }
public class TradePlanLine { public string Id, Item, SourceLine; public decimal Qty, Price, Discount, VatRate; public bool TaxIncluded; public DocumentLine Document(decimal qty) { return new DocumentLine { Item = Item, Qty = qty, Price = Price, Discount = Discount, VatRate = VatRate, TaxIncluded = TaxIncluded }; } }
	public class TradePlan {
	 public string Id, Number, Kind, Stage, Parent, Party, Note, CreatedBy, ApprovedBy; public DateTime Date, CreatedUtc, ApprovedUtc; public bool Approved, Cancelled;
	 public List<TradePlanLine> Lines = new List<TradePlanLine>();
	}
	public sealed class TradeReviewEvent { public string Change, Id, Type, Source, Party, Item, Name, Unit, From, To, Trace, Account; public decimal Qty, Amount, Net, Vat; }
	public sealed class TradeReviewBalance { public string Id, Name; public decimal Before, After; public decimal Delta { get { return After - Before; } } }
	public sealed class TradeReviewAllocation { public string Change, Payment, Document; public decimal Amount; }
	public sealed class TradeReview {
	 static readonly string[] Supported = new[]{"Satış","Alış","Satış iadesi","Alış iadesi","Tahsilat","Ödeme","Kart tahsilatı","İade ödemesi","Tedarikçi iade tahsilatı","Banka yatırma","Banka çekme","Gelir","Gider"};
	 public static bool Supports(string type) { return Supported.Contains(type) || BusinessData.AdvanceTypes.Contains(type); }
	 public string Title, Role, SourceHash, CandidateHash; public BusinessData Candidate;
	 public List<TradeReviewEvent> Events = new List<TradeReviewEvent>(); public List<ProductionReviewStock> Stocks = new List<ProductionReviewStock>();
	 public List<TradeReviewBalance> Parties = new List<TradeReviewBalance>(), Accounts = new List<TradeReviewBalance>(), Documents = new List<TradeReviewBalance>(), Advances = new List<TradeReviewBalance>();
	 public List<TradeReviewAllocation> Allocations = new List<TradeReviewAllocation>();
	 public decimal Sales, Returns, CashShare, Tender, Change; public bool Retail;
	 public static TradeReview Prepare(BusinessData source, string role, string title, Action<BusinessData> action) {
	  if (source == null || action == null) throw new ArgumentException("İşlem ve işletme verisi gerekli.");
	  // Only these two roles may prepare a review; anything else is refused before the action
	  // runs.
	  if (role != "Yönetici" && role != "İşlem görevlisi") throw new UnauthorizedAccessException("Bu işlem için kayıt yetkisi yok.");
	  // The action runs on a deep clone, so the source stays untouched even when validation
	  // throws.
	  var next = WireJson.Clone(source); action(next); next.Validate(); BusinessServer.ValidateChange(source, next, role);
	  var guard = WireJson.Clone(next); guard.Entries = source.Entries; guard.Settlements = source.Settlements;
	  // The candidate with Entries and Settlements copied back from the source must encode
	  // identically to the source, so the action may only add or cancel entries and settlements;
	  // any change to items, parties, cards or other data is refused here.
	  if (WireJson.Encode(guard) != WireJson.Encode(source)) throw new ArgumentException("Ticari kontrol özeti yalnız hareket ve belge ödeme eşleştirmesi içindir.");
	  // An entry counts as changed when its id is new, or when it is cancelled now but was live in
	  // the source; edits to other fields of an existing entry are not picked up.
	  var changed = next.Entries.Where(e => !source.Entries.Any(o => o.Id == e.Id) || (e.Cancelled && source.Entries.Any(o => o.Id == e.Id && !o.Cancelled))).ToList();
	  if (changed.Any(e => !Supports(e.Type))) throw new ArgumentException("Bu işlem türünü kendi modülündeki kontrol ekranından yapın.");
	  var settlements = next.Settlements.Where(s => !source.Settlements.Any(o => o.Id == s.Id) || (s.Cancelled && source.Settlements.Any(o => o.Id == s.Id && !o.Cancelled))).ToList();
	  // A batch with no new or cancelled entries and settlements is rejected rather than producing
	  // an empty review.
	  if (changed.Count == 0 && settlements.Count == 0) throw new ArgumentException("Kaydedilecek yeni işlem veya iptal yok.");
	  // Both hashes are kept so Matches can later prove that neither the live data nor the
	  // candidate moved since the review was shown.
	  var r = new TradeReview { Title = title, Role = role, Candidate = next, SourceHash = WireJson.Hash(WireJson.Encode(source)), CandidateHash = WireJson.Hash(WireJson.Encode(next)) };
	  foreach (var entry in changed) {
	   var item = next.Items.FirstOrDefault(x => x.Id == entry.Item); var party = next.Parties.FirstOrDefault(x => x.Id == entry.Party); var tr = entry.Tracking;
	   r.Events.Add(new TradeReviewEvent { Change = entry.Cancelled ? "İptal" : "Yeni", Id = entry.Id, Type = entry.Type, Source = entry.ReturnOf ?? entry.AdvanceOf ?? entry.OrderId, Party = party == null ? "" : party.Name, Item = entry.Item, Name = item == null ? "" : item.Name, Unit = item == null ? "" : item.Unit ?? "Adet", Qty = entry.Qty, Amount = entry.Amount, Net = entry.NetAmount, Vat = entry.VatAmount, From = entry.From, To = entry.To, Account = entry.FinanceAccount ?? entry.CashAccount, Trace = tr == null ? "" : !string.IsNullOrEmpty(tr.Lot) ? tr.Lot : string.Join(", ", tr.Serials ?? new List<string>()) });
	  }
	  r.Sales = changed.Where(e => !e.Cancelled && e.Type == "Satış").Sum(e => e.Amount); r.Returns = changed.Where(e => !e.Cancelled && (e.Type == "Satış iadesi" || e.Type == "Alış iadesi")).Sum(e => e.Amount);
	  var items = changed.Where(e => !string.IsNullOrEmpty(e.Item)).Select(e => e.Item).Distinct().OrderBy(x => x, StringComparer.Ordinal);
	  foreach (var item in items) {
	   var card = next.Items.Single(x => x.Id == item);
	   // Only depots named as From or To on changed entries are compared, and only rows whose
	   // quantity actually differs are listed.
	   foreach (var depot in changed.Where(e => e.Item == item).SelectMany(e => new[] { e.From, e.To }).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x, StringComparer.Ordinal)) {
	    var a = source.Stock(item, depot); var b = next.Stock(item, depot); if (a != b) r.Stocks.Add(new ProductionReviewStock { Item = item, Name = card.Name, Unit = card.Unit ?? "Adet", Depot = depot, Before = a, After = b });
	   }
	  }
	  foreach (var party in next.Parties) { decimal a = source.PartyBalance(party.Id), b = next.PartyBalance(party.Id); if (a != b) r.Parties.Add(new TradeReviewBalance { Id = party.Id, Name = party.Name, Before = a, After = b }); }
	  foreach (var account in next.FinanceCards) { decimal a = source.CardBalance(account.Id), b = next.CardBalance(account.Id); if (a != b) r.Accounts.Add(new TradeReviewBalance { Id = account.Id, Name = account.Name, Before = a, After = b }); }
	  var documents = new HashSet<string>(settlements.Select(a => a.Document));
	  foreach (var e in changed) {
	   // Sales and purchases add their own document; returns and refund payments add every
	   // document found in their history.
	   if (e.Type == "Satış" || e.Type == "Alış") documents.Add(next.DocumentKey(e));
	   else if (e.Type == "Satış iadesi" || e.Type == "Alış iadesi" || e.Type == "İade ödemesi" || e.Type == "Tedarikçi iade tahsilatı")
	    foreach (var key in next.HistoryDocumentKeys(e.Id)) documents.Add(key);
	  }
	  foreach (var key in documents.OrderBy(x => x, StringComparer.Ordinal)) {
	   // A document that exists only as cancelled entries shows a zero balance on that side.
	   // A key of a return's own group has no sale or purchase line; only trade documents are listed.
	   var doc = next.Entries.FirstOrDefault(e => (e.Type == "Satış" || e.Type == "Alış") && next.DocumentKey(e) == key); if (doc == null) continue; var before = source.Entries.Any(e => !e.Cancelled && (e.Type == "Satış" || e.Type == "Alış") && source.DocumentKey(e) == key); var after = next.Entries.Any(e => !e.Cancelled && (e.Type == "Satış" || e.Type == "Alış") && next.DocumentKey(e) == key);
	   r.Documents.Add(new TradeReviewBalance { Id = key, Name = doc.DocumentNo ?? key, Before = before ? source.DocumentBalance(key) : 0, After = after ? next.DocumentBalance(key) : 0 });
	  }
	  // Advances are not documents: only their dedicated record/allocation history is shown.
	  var advanceIds = new HashSet<string>(changed.Where(e => e.Type == "Müşteri avansı" || e.Type == "Tedarikçi avansı").Select(e => e.Id));
	  // Entries consuming an advance pull in the advance root, so its remaining amount is shown
	  // even when the root itself did not change.
	  foreach (var referenced in changed.Where(e => !string.IsNullOrEmpty(e.AdvanceOf))) advanceIds.Add(referenced.AdvanceOf);
	  // Single throws when the advance root or its party is missing, which stops the review. A
	  // cancelled root shows zero after.
	  foreach (var id in advanceIds) { var root = next.Entries.Single(e => e.Id == id); var before = source.Entries.Any(e => e.Id == id && !e.Cancelled); r.Advances.Add(new TradeReviewBalance { Id = id, Name = root.Type + " / " + next.Parties.Single(p => p.Id == root.Party).Name, Before = before ? source.AdvanceRemaining(id) : 0, After = root.Cancelled ? 0 : next.AdvanceRemaining(id) }); }
	  foreach (var x in settlements) r.Allocations.Add(new TradeReviewAllocation { Change = x.Cancelled ? "İptal" : "Yeni", Payment = x.Payment, Document = x.Document, Amount = x.Amount });
	  return r;
	 }
	 public static TradeReview Sale(BusinessData source, string role, string batch, string party, List<CartLine> lines, decimal discount, decimal cash, decimal card, decimal tender, bool credit) {
	  // Lines are cloned before the delegate captures them, so later edits to the caller's cart
	  // cannot alter the reviewed sale. Change is tender minus the cash share: 200 tendered
	  // against 150 cash gives 50.
	  var frozen = WireJson.Clone(lines); var r = Prepare(source, role, "Barkodlu satış ve ödeme", delegate(BusinessData next) { next.RetailSale(batch, party, frozen, discount, cash, card, tender, credit); }); r.Retail = true; r.CashShare = cash; r.Tender = tender; r.Change = tender - cash; return r;
	 }
	 /// <summary>
	 /// Saving should only proceed when this returns true; any change to the current data after
	 /// Prepare makes both hashes disagree.
	 /// </summary>
	 public bool Matches(BusinessData current) { return current != null && Candidate != null && SourceHash == WireJson.Hash(WireJson.Encode(current)) && CandidateHash == WireJson.Hash(WireJson.Encode(Candidate)); }
	 /// <summary>The reviewed candidate as the data to keep; refused when the data or the candidate moved since the review.</summary>
	 public BusinessData Commit(BusinessData current) { if (!Matches(current)) throw new InvalidOperationException("Ticari önizleme sonrasında kayıtlar değişti. Güncel verilerle özeti yeniden hazırlayın."); return WireJson.Clone(Candidate); }
	}
internal class TurkishDateTimePicker : DateTimePicker {
 [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr w, IntPtr l);
 internal static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
 ToolStripDropDown calendar;
 public TurkishDateTimePicker() { Format = DateTimePickerFormat.Custom; CustomFormat = "dd.MM.yyyy"; }
 /// <summary>
 /// The setter ignores the value given and forces Custom, so the dd.MM.yyyy format cannot be
 /// replaced.
 /// </summary>
 public new DateTimePickerFormat Format { get { return base.Format; } set { base.Format = DateTimePickerFormat.Custom; } }
 protected override void OnDropDown(EventArgs e) {
  // The native month calendar is closed first so only the Turkish calendar drop-down stays open.
  SendMessage(Handle, 0x100D, IntPtr.Zero, IntPtr.Zero);
  // Any earlier drop-down is closed and disposed before a new one is built, so repeated openings
  // do not accumulate.
  if (calendar != null) { calendar.Close(); calendar.Dispose(); }
	  calendar = new ToolStripDropDown { Padding = Padding.Empty, AutoClose = true };
	  // The picked date keeps the current time of day and is clamped to MinDate and MaxDate before
	  // being assigned.
	  var panel = new TurkishCalendar(Value, MinDate, MaxDate, selected => { var d=selected.Date.Add(Value.TimeOfDay); Value = d<MinDate?MinDate:d>MaxDate?MaxDate:d; calendar.Close(); Focus(); });
	  calendar.Items.Add(new ToolStripControlHost(panel) { Margin=Padding.Empty, Padding=Padding.Empty, AutoSize=false, Size=panel.Size });
	  calendar.Show(this, new Point(0, Height));
	 }
	 protected override void Dispose(bool disposing) { if (disposing && calendar != null) calendar.Dispose(); base.Dispose(disposing); }
	}
