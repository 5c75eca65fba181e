using System;
using System.Linq;
using System.Text;

public partial class BusinessData
{
    /// <summary>
    /// Returns part of a sale line: the return takes the sale's price and VAT terms (PrepareReturn);
    /// with cashRefund the customer's credit from it, at most the returned amount, is paid back in
    /// cash under the same group.
    /// </summary>
    public void AddReturn(string sale, decimal qty, TraceSelection tracking, string note, bool cashRefund)
    {
        string group = Guid.NewGuid().ToString("N");
        var back = new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "Satış iadesi", ReturnOf = sale, Tracking = tracking, Qty = qty, Note = note };
        Post(back);
        // A customer who still owes more than the return gets no cash: the return only lowers the debt.
        decimal refund = Math.Min(back.Amount, Math.Max(0m, -PartyBalance(back.Party)));
        if (cashRefund && refund > 0m) Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "İade ödemesi", Production = back.Id, Party = back.Party, Amount = refund, Note = "Nakit satış iadesi" });
    }

    /// <summary>Local slip of one recorded movement; it is not an official document.</summary>
    public string FormatEntryDocument(string id)
    {
        var e = Entries.FirstOrDefault(x => x.Id == id); if (e == null) throw new ArgumentException("Kayıt bulunamadı.");
        var p = Parties.FirstOrDefault(x => x.Id == e.Party || x.Name == e.Party); var i = Items.FirstOrDefault(x => x.Id == e.Item);
        // A lot is shown in place of serials when both are present.
        return Business + "\r\nYEREL İŞLEM BELGESİ\r\nMALİ DEĞERİ YOKTUR\r\n\r\nKayıt: " + e.Id + "\r\nTarih: " + e.Date.ToString("dd.MM.yyyy HH:mm") + "\r\nTür: " + e.Type + (e.Cancelled ? " (İPTAL)" : "") + "\r\nCari: " + (p == null ? "—" : p.Name) + "\r\nÜrün: " + (i == null ? "—" : i.Name)
            + "\r\nSeri / lot: " + (e.Tracking == null ? "—" : !string.IsNullOrEmpty(e.Tracking.Lot) ? e.Tracking.Lot : string.Join(", ", e.Tracking.Serials ?? new System.Collections.Generic.List<string>())) + "\r\nMiktar: " + e.Qty + "\r\nMatrah: " + e.NetAmount.ToString("N2") + "\r\nKDV: " + e.VatAmount.ToString("N2") + "\r\nGenel toplam: " + e.Amount.ToString("N2") + " TL\r\n\r\n" + e.Note + "\r\n\r\nGirilen KDV oranı hesaplanır. Resmî belge değildir.";
    }

    /// <summary>
    /// Receipt of one till sale (its group): the lines, VAT per rate, the cash and card parts and
    /// what is left on the customer's account.
    /// </summary>
    public string SaleReceipt(string group)
    {
        var lines = Entries.Where(x => x.Group == group && x.Type == "Satış").ToList(); if (lines.Count == 0) throw new ArgumentException("Satış bulunamadı.");
        var first = lines[0]; var p = Parties.FirstOrDefault(x => x.Id == first.Party || x.Name == first.Party);
        var b = new StringBuilder(); b.AppendLine(Business); b.AppendLine("SATIŞ FİŞİ — BİLGİ AMAÇLI, MALİ DEĞERİ YOKTUR"); b.AppendLine();
        b.AppendLine("Tarih: " + first.Date.ToString("dd.MM.yyyy HH:mm")); b.AppendLine("Müşteri: " + (p == null ? first.Party : p.Name)); if (lines.All(x => x.Cancelled)) b.AppendLine("BU SATIŞ İPTAL EDİLDİ"); b.AppendLine();
        foreach (var e in lines) { var i = Items.FirstOrDefault(x => x.Id == e.Item); b.AppendLine((i == null ? e.Item : i.Name) + "\r\n   " + e.Qty.ToString("0.##") + " x " + e.Price.ToString("N2") + " = " + e.Amount.ToString("N2") + " TL" + (e.Cancelled ? " (iptal)" : "")); }
        var live = lines.Where(x => !x.Cancelled).ToList(); b.AppendLine();
        if (first.Discount != 0) b.AppendLine("Sepet indirimi: %" + first.Discount.ToString("0.##"));
        foreach (var rate in live.GroupBy(x => x.VatRate).OrderBy(x => x.Key)) b.AppendLine("KDV %" + rate.Key.ToString("0.##") + ": matrah " + rate.Sum(x => x.NetAmount).ToString("N2") + " / KDV " + rate.Sum(x => x.VatAmount).ToString("N2") + " TL");
        decimal total = live.Sum(x => x.Amount), cash = Entries.Where(x => x.Group == group && !x.Cancelled && x.Type == "Tahsilat").Sum(x => x.Amount), card = Entries.Where(x => x.Group == group && !x.Cancelled && x.Type == "Kart tahsilatı").Sum(x => x.Amount);
        b.AppendLine("GENEL TOPLAM: " + total.ToString("N2") + " TL"); b.AppendLine("Nakit: " + cash.ToString("N2") + " TL"); b.AppendLine("Kart kaydı (POS çekimi değildir): " + card.ToString("N2") + " TL");
        if (total - cash - card > 0) b.AppendLine("Cari hesaba kalan: " + (total - cash - card).ToString("N2") + " TL");
        b.AppendLine(); b.AppendLine("Resmî fatura / e-Arşiv değildir.");
        return b.ToString();
    }
}
