using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Printing;
using System.Web.Script.Serialization;

public partial class BusinessData
{
    public List<ItemCard> Items { get; set; } = new List<ItemCard>();
    public List<Entry> Entries { get; set; } = new List<Entry>();

    public List<ServiceCard> Services { get; set; } = new List<ServiceCard>();
    public List<Settlement> Settlements { get; set; } = new List<Settlement>();

    private void PrepareReturn(Entry e)
    {
        var sale = Entries.FirstOrDefault(x => x.Id == e.ReturnOf);
        if (sale == null) throw new ArgumentException("İade için geçerli satış satırı seçin.");
        if (e.Date.Date < sale.Date.Date) throw new ArgumentException("İade satıştan önce olamaz.");
        // Returns are allowed on the same day as the sale. A time earlier than the sale's time is
        // moved up to the sale time so the return never sorts before the sale.
        if (e.Date < sale.Date) e.Date = sale.Date;
        decimal remaining = RemainingReturn(sale.Id);
        // The quantity must be more than zero, have at most two decimals, and not exceed what is
        // left unreturned.
        if (e.Qty <= 0 || e.Qty != Math.Round(e.Qty, 2) || e.Qty > remaining) throw new ArgumentException("İade miktarı pozitif, en fazla iki ondalıklı ve kalan satış miktarı kadar olmalı.");
        var history = Entries.Where(x => !x.Cancelled && x.ReturnOf == sale.Id).ToList();
        decimal netLeft = sale.NetAmount - history.Sum(x => x.NetAmount);
        decimal vatLeft = sale.VatAmount - history.Sum(x => x.VatAmount);
        // When the last remaining quantity is returned, the leftover net and VAT are taken
        // exactly, so rounding drift from earlier partial returns ends up at zero. Example: a sale
        // of 3 for net 10.00 gives 3.33, 3.33, then 3.34 on the last return.
        e.NetAmount = e.Qty == remaining ? netLeft : Math.Min(netLeft, Math.Round(sale.NetAmount * e.Qty / sale.Qty, 2, MidpointRounding.AwayFromZero));
        e.VatAmount = e.Qty == remaining ? vatLeft : Math.Min(vatLeft, Math.Round(sale.VatAmount * e.Qty / sale.Qty, 2, MidpointRounding.AwayFromZero));
        e.Amount = e.NetAmount + e.VatAmount;
        e.Item = sale.Item; e.Party = sale.Party; e.To = sale.From; e.Price = sale.Price; e.Discount = sale.Discount;
        // A return reverses the sale's posting accounts and copies the sale's price, discount and
        // VAT terms, so only the quantity and the amounts come from the caller.
        e.VatRate = sale.VatRate; e.TaxIncluded = sale.TaxIncluded; e.Debit = "600 Satış"; e.Credit = "120 Cari";
    }

    public void RetailSale(string group, string party, List<CartLine> lines, decimal discount, decimal cash, decimal card, decimal tender, bool allowCredit)
    {
        // The group id acts as the sale's idempotency key. A group that has already been posted is
        // rejected, so the same cart can never be posted twice.
        if (string.IsNullOrWhiteSpace(group) || Entries.Any(x => x.Group == group)) throw new ArgumentException("Satış zaten işlenmiş veya kimliği geçersiz.");
        if (lines == null || lines.Count == 0 || lines.Any(x=>x==null)) throw new ArgumentException("Sepet boş veya eksik ürün satırı içeriyor.");
        foreach (decimal amount in new[] { cash, card, tender }) if (amount < 0 || amount > 1000000000m || amount != Math.Round(amount, 2)) throw new ArgumentException("Nakit, kart ve alınan nakit tutarları 0–1 milyar TL ve en fazla iki ondalıklı olmalı.");
        if (lines.Any(x => x.Qty <= 0 || x.Qty > 1000000 || x.Qty != Math.Round(x.Qty,2) || x.Price < 0 || x.Price > 100000000)) throw new ArgumentException("Sepette geçerli miktar ve birim fiyat kullanın.");
        decimal total = lines.Sum(x => TaxMath.Calculate(x.Price * x.Qty, discount, x.VatRate, x.TaxIncluded).Gross);
        if (total <= 0 || total > 1000000000m) throw new ArgumentException("Satış toplamı 0’dan büyük ve en fazla 1 milyar TL olmalı.");
        // Cash plus card may be less than the total only when credit is allowed, and never more
        // than the total. Tender is the cash handed over and can exceed cash because of change.
        if (cash + card > total || (!allowCredit && cash + card != total)) throw new ArgumentException("Ödeme dağılımını ve veresiye seçimini kontrol edin.");
        if (tender < cash) throw new ArgumentException("Alınan nakit yetersiz.");

        var serializer = new JavaScriptSerializer { MaxJsonLength = 10000000 };
        // Works on a serialized copy so a failure inside Post or Allocate leaves this object
        // untouched; only the new entries and settlements from the copy are appended at the end,
        // so the live lists change all at once or not at all.
        var candidate = serializer.Deserialize<BusinessData>(WireJson.UnsetDates(serializer.Serialize(this)));
        // Entries that were already there are skipped by index, so anything from this position on
        // was added by this sale.
        int entriesBefore = candidate.Entries.Count;
        foreach (CartLine row in lines)
            candidate.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "Satış", Party = party, Item = row.Item, Tracking = WireJson.Clone(row.Tracking), Qty = row.Qty, Price = row.Price, Discount = discount, VatRate = row.VatRate, TaxIncluded = row.TaxIncluded, From = "Merkez", Note = "Barkodlu satış" });
        if (cash > 0) candidate.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "Tahsilat", Party = party, Amount = cash, Note = "Satış nakit tahsilatı" });
        if (card > 0) candidate.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "Kart tahsilatı", Party = party, Amount = card, Note = "Yerel kart tahsilat kaydı; POS çekimi değildir" });
        int settlementsBefore = candidate.Settlements.Count;
        // Every payment entry of this sale is allocated against the sale group. With credit
        // allowed, the unpaid part of the total stays open.
        foreach (Entry p in candidate.Entries.Skip(entriesBefore).Where(x => x.Type == "Tahsilat" || x.Type == "Kart tahsilatı")) candidate.Allocate(p.Id, group, p.Amount, p.Date);

        // Settlements are appended after entries, the same way, so a settlement never points at an
        // entry that is missing from the live list.
        Entries.AddRange(candidate.Entries.Skip(entriesBefore));
        Settlements.AddRange(candidate.Settlements.Skip(settlementsBefore));
    }
    public List<ScaleBarcodeRule> ScaleRules { get; set; } = new List<ScaleBarcodeRule>();
    public static int Ean13Check(string first12)
    {
        if (first12 == null || first12.Length != 12 || first12.Any(c => c < '0' || c > '9')) throw new ArgumentException("EAN-13 için 12 rakam gerekli.");
        // EAN-13 weights the digits alternately 1,3,1,3… from the left. For "400638133393" the sum
        // is 89, so the check digit is (10 - 9) % 10 = 1.
        int sum = 0; for (int i = 0; i < 12; i++) sum += (first12[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - sum % 10) % 10;
    }

    public void AddScaleRule(string prefix, string name, int divisor)
    {
        // A prefix that starts a 13-character item barcode would turn that item into a scale code,
        // because the 13-character scale check in DecodeBarcode runs before the item lookup.
        if (prefix == null || prefix.Length != 2 || prefix.Any(c => c < '0' || c > '9') || string.IsNullOrWhiteSpace(name) || name.Length > 100 || Array.IndexOf(new[] { 1, 10, 100 }, divisor) < 0 || ScaleRules.Any(x => x.Prefix == prefix) || ClashesWithItemBarcode(prefix)) throw new ArgumentException("İki rakamlı boş bir önek, ad ve 1/10/100 böleni seçin. Önek normal ürün barkoduyla çakışamaz.");
        ScaleRules.Add(new ScaleBarcodeRule { Prefix = prefix, Name = name, Divisor = divisor });
    }

    // The barcode rule of AddScaleRule, which ValidateScaleRules applies to stored rules too.
    bool ClashesWithItemBarcode(string prefix)
    {
        return Items.Any(x => x.Barcode == prefix || (x.Barcode != null && x.Barcode.Length == 13 && x.Barcode.StartsWith(prefix, StringComparison.Ordinal)));
    }

    public void MapScaleProduct(string prefix, string code, string item)
    {
        var r = ScaleRules.First(x => x.Prefix == prefix);
        if (code == null || code.Length != 5 || code.Any(c => c < '0' || c > '9') || !Items.Any(x => x.Id == item)) throw new ArgumentException("Beş rakamlı ürün kodu ve stok kartı gerekli.");
        r.Products[code] = item;
    }
    public ScannedItem DecodeBarcode(string barcode)
    {
        if (string.IsNullOrWhiteSpace(barcode)) throw new ArgumentException("Barkod boş."); barcode = barcode.Trim();
        // Scale rules are matched only for 13-character codes. Any other length falls back to an
        // exact item-barcode lookup with quantity 1.
        var sr = ScaleRules.FirstOrDefault(x => barcode.Length == 13 && barcode.StartsWith(x.Prefix, StringComparison.Ordinal));
        if (sr == null) { var card = Items.FirstOrDefault(x => x.Barcode == barcode); if (card == null) throw new ArgumentException("Barkod bulunamadı."); return new ScannedItem { Item = card.Id, Qty = 1 }; }
        if (barcode.Length != 13 || barcode.Any(c => c < '0' || c > '9') || Ean13Check(barcode.Substring(0, 12)) != barcode[12] - '0') throw new ArgumentException("Terazi barkodu EAN-13 uzunluk/kontrol basamağı hatalı.");
        string item;
        // The layout is 2 prefix digits, 5 product-code digits, 5 quantity digits and 1 check
        // digit.
        if (!sr.Products.TryGetValue(barcode.Substring(2, 5), out item)) throw new ArgumentException("Terazi ürün kodu eşleştirilmemiş.");
        // The divisor sets the decimal places. For example, "01250" with divisor 100 gives 12.50,
        // and with divisor 1 it gives 1250.
        decimal qty = decimal.Parse(barcode.Substring(7, 5), CultureInfo.InvariantCulture) / sr.Divisor;
        if (qty <= 0 || qty != Math.Round(qty, 2)) throw new ArgumentException("Terazi miktarı pozitif ve en çok iki ondalık olmalı.");
        return new ScannedItem { Item = item, Qty = qty, Encoded = true };
    }

    public void ValidateScaleRules()
    {
        // Checks rules loaded from storage with the same limits AddScaleRule applies, and also
        // rejects duplicate prefixes and mappings to items that no longer exist.
        if (ScaleRules == null || ScaleRules.Any(x => x == null) || ScaleRules.Select(x => x.Prefix).Distinct().Count() != ScaleRules.Count) throw new InvalidDataException("Terazi tanımları geçersiz.");
        foreach (var r in ScaleRules) { if (r.Prefix == null || r.Prefix.Length != 2 || r.Prefix.Any(c => c < '0' || c > '9') || string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 100 || Array.IndexOf(new[] { 1, 10, 100 }, r.Divisor) < 0 || r.Products == null || ClashesWithItemBarcode(r.Prefix) || r.Products.Any(x => x.Key == null || x.Key.Length != 5 || x.Key.Any(c => c < '0' || c > '9') || !Items.Any(c => c.Id == x.Value))) throw new InvalidDataException("Terazi önek/bölen/ürün eşleştirmesi hatalı veya normal barkodla çakışıyor."); }
    }

    public static void ValidateScaleChanges(BusinessData old, BusinessData next, bool admin)
    {
        // Compares the serialized rule lists, so any change by a non-admin is refused, including a
        // change in order.
        if (!admin && WireJson.Encode(old.ScaleRules) != WireJson.Encode(next.ScaleRules)) throw new UnauthorizedAccessException("Terazi ayarları yönetici gerektirir.");
    }

    public List<ServiceCase> ServiceCases { get; set; } = new List<ServiceCase>();

    public ServiceCase ServiceCaseFor(string id)
    {
        var card = Services.FirstOrDefault(x => x.Id == id); if (card == null) throw new ArgumentException("Servis kaydı bulunamadı.");
        var c = ServiceCases.FirstOrDefault(x => x.Card == id);
        // Creates the case the first time it is looked up, seeding its history with the card's
        // current status, or "Kabul edildi" when the status is null.
        if (c == null) { c = new ServiceCase { Card = id }; c.History.Add(new ServiceEvent { Id = Guid.NewGuid().ToString("N"), Kind = "Kabul", State = card.Status ?? "Kabul edildi", Utc = DateTime.UtcNow, Note = "Servis takip başlangıcı" }); ServiceCases.Add(c); }
        return c;
    }

    public void AddServiceEvent(string id, string kind, string note)
    {
        if (string.IsNullOrWhiteSpace(note) || note.Length > 1000) throw new ArgumentException("1–1000 karakter açıklama gerekli.");
        var c = ServiceCaseFor(id); c.History.Add(new ServiceEvent { Id = Guid.NewGuid().ToString("N"), Kind = kind, State = Services.First(x => x.Id == id).Status, Note = note, Utc = DateTime.UtcNow });
    }

    static bool ServiceTransition(string from, string to)
    {
        // Finished or cancelled jobs are final. Delivery is only possible from "Teslime hazır",
        // "Teslime hazır" can only be reached from "İşlemde", and a job in "Teslime hazır" cannot
        // be cancelled.
        if (from == to) return false; if (from == "Teslim edildi" || from == "İptal") return false; if (to == "İptal") return from != "Teslime hazır"; if (to == "Teslim edildi") return from == "Teslime hazır"; if (to == "Teslime hazır") return from == "İşlemde";
        // From "Kabul edildi" the only step is "İncelemede". From any other open state the work
        // states are reachable in any order.
        if (from == "Kabul edildi") return to == "İncelemede"; return new[] { "İncelemede", "Onay bekliyor", "Parça bekliyor", "İşlemde" }.Contains(to);
    }
    public void SetServiceState(string id, string state, string note)
    {
        var card = Services.First(x => x.Id == id); ServiceCaseFor(id); if (!ServiceStates.Contains(state) || !ServiceTransition(card.Status, state)) throw new ArgumentException("Bu servis durum geçişi uygun değil.");
        if (state == "Teslim edildi") throw new ArgumentException("Teslim işlemini teslim alan bilgisiyle yapın.");
        // Work may start only after at least one quote version has been approved.
        if (state == "İşlemde" && !ServiceCaseFor(id).Quotes.Any(x => x.Approved)) throw new ArgumentException("İşlem öncesi müşteri teklif onayını kaydedin.");
        card.Status = state; AddServiceEvent(id, "Durum", note);
    }

    public ServiceQuote QuoteService(string id, List<DocumentLine> lines)
    {
        // No new quote is allowed once any entry points to this service, so the billed lines
        // always match the quote that was approved.
        var card = Services.First(x=>x.Id==id); var c = ServiceCaseFor(id); if (new[] { "Teslim edildi", "İptal" }.Contains(card.Status) || Entries.Any(x=>x.ServiceId==id)) throw new ArgumentException("Tamamlanan/faturalanan servis için yeni teklif oluşturulamaz.");
        if (lines == null || lines.Count == 0 || lines.Count > 100) throw new ArgumentException("1–100 teklif satırı gerekli.");
        if (lines.Any(l => l == null || !Items.Any(i => i.Id == l.Item) || l.Qty <= 0 || l.Qty > 1000000 || l.Qty != Math.Round(l.Qty, 2) || l.Total <= 0)) throw new ArgumentException("Teklif satırı geçersiz.");
        // Versions count up from 1 in insertion order. Lines are cloned so later edits by the
        // caller do not change a stored quote.
        var q = new ServiceQuote { Id = Guid.NewGuid().ToString("N"), Version = c.Quotes.Count + 1, Lines = WireJson.Clone(lines) }; c.Quotes.Add(q);
        AddServiceEvent(id, "Teklif", "Teklif sürümü " + q.Version); return q;
    }

    public void ApproveService(string id, string quoteId, string customer, string channel, string note)
    {
        // Only the latest quote can be approved, so a newer quote makes any older one
        // unapprovable.
        var c = ServiceCaseFor(id); var q = c.Quotes.LastOrDefault();
        if (q == null || q.Id != quoteId || q.Approved || string.IsNullOrWhiteSpace(customer) || string.IsNullOrWhiteSpace(channel) || string.IsNullOrWhiteSpace(note) || customer.Length > 200 || channel.Length > 100 || note.Length > 1000) throw new ArgumentException("Güncel teklif, müşteri, onay kanalı ve açıklama gerekli.");
        q.Approved = true; q.CustomerName = customer; q.Channel = channel; q.ConsentNote = note; q.ApprovedUtc = DateTime.UtcNow;
        AddServiceEvent(id, "Müşteri onayı", "Teklif " + q.Version + " / " + customer + " / " + channel + " / " + note);
    }

    public List<Entry> BillService(string id, string number, string depot, DateTime date)
    {
        var card = Services.First(x=>x.Id==id); var c = ServiceCaseFor(id); var q = c.Quotes.LastOrDefault();
        if (q == null || !q.Approved || Entries.Any(x=>x.ServiceId==id) || new[] { "Teslim edildi", "İptal" }.Contains(card.Status)) throw new ArgumentException("Onaylı teklif seçin; servis daha önce belgelenmemiş olmalı.");
        var result = PostDocument("Satış", number, card.Party, date, depot, "Servis " + id, q.Lines);
        foreach (var row in result) { row.ServiceId = id; row.ServiceQuoteId = q.Id; row.Group = q.Id; }
        AddServiceEvent(id, "Belgeleme", number); return result;
    }
    public void DeliverService(string id, string recipient, int warrantyMonths, bool allowCredit)
    {
        var card = Services.First(x=>x.Id==id); var c = ServiceCaseFor(id);
        if (card.Status != "Teslime hazır" || string.IsNullOrWhiteSpace(recipient) || recipient.Length > 200 || warrantyMonths < 0 || warrantyMonths > 36) throw new ArgumentException("Teslime hazır servis, teslim alan ve 0–36 ay garanti seçin.");
        var documents = Entries.Where(x => x.ServiceId == id).Select(DocumentKey).Distinct().ToList();
        if (documents.Count == 0) throw new ArgumentException("Önce servis parça/işçilik belgesini oluşturun.");
        // Unless credit is explicitly chosen, delivery requires that every document linked to the
        // service is fully settled.
        if (!allowCredit && documents.Sum(key => DocumentBalance(key)) > 0) throw new ArgumentException("Açık servis borcu var; ödeme alın veya açık hesap teslimini açıkça seçin.");
        c.DeliveredTo = recipient; c.DeliveredUtc = DateTime.UtcNow; c.WarrantyMonths = warrantyMonths; card.Status = "Teslim edildi";
        AddServiceEvent(id, "Teslim", recipient + " / " + warrantyMonths + " ay / " + (allowCredit ? "Açık hesap kabulü" : "Ödendi"));
    }

    public ServiceCard RepeatService(string id, string fault)
    {
        var original = Services.First(x => x.Id == id); var priorCase = ServiceCaseFor(id);
        if (original.Status != "Teslim edildi" || string.IsNullOrWhiteSpace(fault)) throw new ArgumentException("Teslim edilen servis ve yeni arıza gerekli.");
        // Warranty is counted in calendar months from the UTC delivery time. Zero months means no
        // warranty.
        bool underWarranty = priorCase.WarrantyMonths > 0 && DateTime.UtcNow <= priorCase.DeliveredUtc.AddMonths(priorCase.WarrantyMonths);
        // The repeat job is a new card linked by ParentService. Warranty status is only written
        // into the note, and coverage is left for manual review.
        var card = new ServiceCard { Id = "SRV-" + Guid.NewGuid().ToString("N"), Party = original.Party, Device = original.Device, Serial = original.Serial, Brand = original.Brand, Model = original.Model, Date = DateTime.Now, Status = "Kabul edildi", Fault = fault, ParentService = id, Note = underWarranty ? "Önceki servis garantisi içinde; kapsam incelemesi gerekir." : "Garanti süresi dışında / kapsam incelemesi" }; Services.Add(card); ServiceCaseFor(card.Id); return card;
    }

    public void AddServicePhoto(string id, string name, byte[] jpeg)
    {
        if (jpeg == null || jpeg.Length == 0 || jpeg.Length > 250000) throw new ArgumentException("Fotoğraf en fazla 250 KB olmalı.");
        using (var ms = new MemoryStream(jpeg)) using (var img = Image.FromStream(ms)) if (img.Width > 1920 || img.Height > 1920 || img.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid) throw new ArgumentException("1920 piksele kadar JPEG fotoğraf gerekli.");
        // There is a limit of 8 photos per case and 4,000,000 base64 characters across all cases.
        // Each image grows by about a third when encoded as base64.
        var c = ServiceCaseFor(id); if (c.Photos.Count >= 8 || ServiceCases.SelectMany(x => x.Photos).Sum(x => x.Base64.Length) + Convert.ToBase64String(jpeg).Length > 4000000) throw new ArgumentException("Bu kaydın 8 fotoğraf veya işletmenin 4 MB fotoğraf kotası doldu. Eski fotoğraflar yedekle korunur.");
        c.Photos.Add(new ServicePhoto { Id = Guid.NewGuid().ToString("N"), Name = Path.GetFileName(name), Base64 = Convert.ToBase64String(jpeg), Sha256 = WireJson.Hash(Convert.ToBase64String(jpeg)) }); AddServiceEvent(id, "Fotoğraf", Path.GetFileName(name));
    }
    public static readonly string[] ServiceStates = new[] { "Kabul edildi", "İncelemede", "Teklif bekliyor", "Onay bekliyor", "Parça bekliyor", "İşlemde", "Testte", "Teslime hazır", "Teslim edildi", "İptal" };
}
