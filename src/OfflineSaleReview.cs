using System.Linq;

/// <summary>
/// Snapshot of an offline cart checked against the catalog, plus its computed effects, used to
/// confirm nothing changed before queuing.
/// </summary>
public sealed class OfflineSaleReview
{
    public OfflineSale Sale;
    public TradeReview Effects;
    string saleHash;
    public static OfflineSaleReview Prepare(BusinessData data, string role, OfflineSale sale)
    {
        if (sale == null) throw new System.ArgumentException("Yerel kuyruk sepeti gerekli.");
        // Checks and hashes a copy, so edits to the caller's cart after preparation are detected
        // by Matches.
        OfflineSale copy = WireJson.Clone<OfflineSale>(sale);
        copy.CheckCatalog(data);
        // Paid amount is passed as 0, so card payments never enter this review.
        TradeReview effects = TradeReview.Sale(data, role, copy.Id, copy.Party, copy.Lines, copy.Discount, copy.Cash, 0m, copy.Tender, copy.AllowCredit);
        effects.Title = "Çevrimdışı sepet — yalnız yerel kuyruğa alınacak";
        return new OfflineSaleReview { Sale = copy, Effects = effects, saleHash = WireJson.Hash(WireJson.Encode(copy)) };
    }
    /// <summary>
    /// Valid only for the same role, unchanged business data and a sale whose encoded hash is still
    /// the same as when prepared.
    /// </summary>
    public bool Matches(BusinessData data, string role) { return Effects != null && Effects.Role == role && Effects.Matches(data) && Sale != null && saleHash == WireJson.Hash(WireJson.Encode(Sale)); }
}

public class OfflineSale
{
    public string Id;
    public string Party;
    public string Shift;
    public System.DateTime CapturedUtc;
    public decimal Discount;
    public decimal Cash;
    public decimal Tender;
    public bool AllowCredit;
    public System.Collections.Generic.List<CartLine> Lines = new System.Collections.Generic.List<CartLine>();
    /// <summary>
    /// Each line's gross after the sale-wide discount percentage; for example price 10, qty 3 and
    /// 10 discount gives the gross of 30 less 10 percent, with VAT per line.
    /// </summary>
    public decimal Total { get { return Lines.Sum(x => TaxMath.Calculate(x.Price * x.Qty, Discount, x.VatRate, x.TaxIncluded).Gross); } }
    public void Validate()
    {
        System.Guid guid;
        // The id must be OFF- followed by 32 hex digits, 4 plus 32 being 36; money has at most two
        // decimals; cash may be below total only when credit is allowed; lines with tracking are
        // refused.
        if (Id == null || !Id.StartsWith("OFF-") || Id.Length != 36 || !System.Guid.TryParseExact(Id.Substring(4), "N", out guid) || string.IsNullOrWhiteSpace(Party) || Party.Length > 100 || CapturedUtc == default(System.DateTime) || CapturedUtc.ToUniversalTime() > System.DateTime.UtcNow.AddMinutes(2) || Discount < 0 || Discount > 100 || Discount != System.Math.Round(Discount, 2) || Cash < 0 || Cash > 1000000000 || Cash != System.Math.Round(Cash, 2) || Tender < Cash || Tender > 1000000000 || Tender != System.Math.Round(Tender, 2) || Lines == null || Lines.Count == 0 || Lines.Count > 100 || Lines.Any(delegate(CartLine x) { return x == null || string.IsNullOrWhiteSpace(x.Item) || x.Item.Length > 100 || x.Qty <= 0 || x.Qty > 1000000 || x.Qty != System.Math.Round(x.Qty, 2) || x.Price < 0 || x.Price > 100000000 || x.VatRate < 0 || x.VatRate > 100 || x.VatRate != System.Math.Round(x.VatRate, 2) || x.Tracking != null; }) || Total <= 0 || Total > 1000000000 || Cash > Total || (!AllowCredit && Cash != Total)) throw new System.ArgumentException("Çevrimdışı sıra: geçerli kimlik, zaman, ürünler ve nakit/veresiye dağılımı gerekli. Seri/lot ve kart ödemesi bu kuyruğa alınmaz.");
    }
    public void CheckCatalog(BusinessData d)
    {
        Validate();
        if (!d.Parties.Any(delegate(PartyCard x) { return x.Id == Party; })) throw new System.ArgumentException("Kuyruktaki müşteri sunucuda bulunamadı.");
        foreach (CartLine line in Lines)
        {
            ItemCard item = d.Items.FirstOrDefault(delegate(ItemCard x) { return x.Id == line.Item; });
            // Only untracked physical goods are allowed, since serial or lot choices cannot be
            // made offline.
            if (item == null || item.ServiceOnly || d.TrackingMode(line.Item) != "Yok") throw new System.ArgumentException("Kuyruk yalnız seri/lot takipsiz fiziksel ürünlerde kullanılır.");
            // Any change in price or tax since capture stops the sale instead of recalculating it.
            if (item.Price != line.Price || item.VatRate != line.VatRate || item.TaxIncluded != line.TaxIncluded) throw new System.ArgumentException("Fiyat veya vergi değişmiş. Kuyruktaki tutar sessizce değiştirilemez; işlemi inceleyin.");
        }
    }
}
