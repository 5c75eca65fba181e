using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Stock, item, plan and register helpers the stock, party and document pages call.</summary>
public partial class BusinessData
{
    /// <summary>Plan list search: number, kind, stage, status, party and note, case ignored; empty text matches all.</summary>
    public bool Match(TradePlan p, string text)
    {
        string q = (text ?? "").Trim(); if (q.Length == 0) return true;
        var party = Parties.FirstOrDefault(x => x.Id == p.Party);
        return (p.Number + " " + p.Kind + " " + p.Stage + " " + PlanStatus(p) + " " + (party == null ? p.Party : party.Name) + " " + p.Note).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }
    /// <summary>
    /// Rewrites an active draft from the editor. A follow-up draft keeps its kind, party and stage, and each
    /// line keeps the source line of the line with the same id.
    /// </summary>
    public void UpdatePlan(TradePlan plan)
    {
        var p = FindPlan(plan.Id); if (p.Approved || p.Cancelled) throw new ArgumentException("Yalnız etkin taslak düzenlenebilir.");
        var next = WireJson.Clone(p); next.Number = (plan.Number ?? "").Trim(); next.Note = plan.Note; next.Lines = WireJson.Clone(plan.Lines ?? new List<TradePlanLine>());
        if (p.Parent == null) { next.Kind = plan.Kind; next.Party = plan.Party; }
        foreach (var l in next.Lines) { if (string.IsNullOrWhiteSpace(l.Id)) l.Id = Guid.NewGuid().ToString("N"); var old = p.Lines.FirstOrDefault(x => x.Id == l.Id); l.SourceLine = old == null ? null : old.SourceLine; }
        ValidatePlan(next);
        if (Plans.Any(x => x.Id != p.Id && !x.Cancelled && x.Kind == next.Kind && x.Stage == next.Stage && x.Number == next.Number)) throw new ArgumentException("Bu türde belge numarası zaten var.");
        Plans[Plans.IndexOf(p)] = next;
    }
    /// <summary>True when the card has a minimum stock and the total over all depots is below it.</summary>
    public bool LowStock(string item)
    {
        var card = Items.First(x => x.Id == item);
        return card.MinimumStock > 0 && Warehouses.Sum(w => Stock(item, w.Id)) < card.MinimumStock;
    }
    /// <summary>The recorded fields of one entry as text for the register's "Kaydı incele".</summary>
    public string AuditText(string id)
    {
        var e = Entries.FirstOrDefault(x => x.Id == id); if (e == null) throw new ArgumentException("Kayıt bulunamadı.");
        var party = Parties.FirstOrDefault(x => x.Id == e.Party || x.Name == e.Party); var item = Items.FirstOrDefault(x => x.Id == e.Item);
        var rows = new List<string> { "Kayıt: " + e.Id, "Tür: " + e.Type, "Tarih: " + e.Date.ToString("dd.MM.yyyy HH:mm") };
        if (!string.IsNullOrEmpty(e.DocumentNo)) rows.Add("Belge no: " + e.DocumentNo);
        if (party != null) rows.Add("Cari: " + party.Id + " / " + party.Name);
        if (item != null) rows.Add("Ürün: " + item.Id + " / " + item.Name + " · Miktar: " + e.Qty.ToString("N2"));
        if (!string.IsNullOrEmpty(e.From) || !string.IsNullOrEmpty(e.To)) rows.Add("Depo: " + e.From + " → " + e.To);
        rows.Add("Tutar: " + e.Amount.ToString("N2") + " ₺ (matrah " + e.NetAmount.ToString("N2") + ", KDV " + e.VatAmount.ToString("N2") + ")");
        if (!string.IsNullOrEmpty(e.Debit) || !string.IsNullOrEmpty(e.Credit)) rows.Add("Borç / alacak hesabı: " + e.Debit + " / " + e.Credit);
        if (!string.IsNullOrEmpty(e.Note)) rows.Add("Açıklama: " + e.Note);
        if (!string.IsNullOrEmpty(e.Actor)) rows.Add("Kaydeden: " + e.Actor);
        if (e.CreatedUtc != default(DateTime)) rows.Add("Kayıt zamanı: " + e.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
        rows.Add("Durum: " + (e.Cancelled ? "İptal" + (string.IsNullOrEmpty(e.CancelReason) ? "" : " / " + e.CancelReason) : "Kayıtlı"));
        return string.Join(Environment.NewLine, rows);
    }
    /// <summary>Posts a money entry of the register editor; Post takes the finance account from debit or credit by type.</summary>
    public Entry AddEntry(string type, string party, string item, decimal amount, decimal qty, string note, decimal price, DateTime date, string debit, string credit)
    {
        var e = new Entry { Id = Guid.NewGuid().ToString("N"), Type = type, Party = party, Item = item, Amount = amount, Qty = qty, Note = note, Price = price, Date = date, Debit = debit, Credit = credit };
        Post(e); return e;
    }
    /// <summary>Posts a depot transfer between two depot ids.</summary>
    public Entry AddTransfer(string item, decimal qty, string from, string to, string type, string note, DateTime? date = null, TraceSelection tracking = null)
    {
        var e = new Entry { Id = Guid.NewGuid().ToString("N"), Type = type, Item = item, Qty = qty, From = from, To = to, Note = note, Date = date ?? DateTime.Now, Tracking = tracking };
        Post(e); return e;
    }
    /// <summary>Posts a single-material production: the product enters to, the material leaves from.</summary>
    public Entry AddProduction(string item, decimal qty, string from, string to, string material, decimal materialQty, string note, DateTime date, TraceSelection tracking, TraceSelection materialTracking)
    {
        var e = new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Üretim", Item = item, Qty = qty, From = from, To = to, Material = material, MaterialQty = materialQty, Note = note, Date = date, Tracking = tracking, MaterialTracking = materialTracking };
        Post(e); return e;
    }
    /// <summary>First free barcode of the form prefix + six digits, counted from the card count.</summary>
    public string NextBarcode(string prefix)
    {
        int n = Items.Count + 1; string code;
        do code = prefix + (n++).ToString("000000"); while (Items.Any(x => x.Barcode == code));
        return code;
    }
    /// <summary>The Merkez opening of a card: 0 to 1,000,000 with two decimals, none for a service card, fixed once the card has movements.</summary>
    public void ValidateStockOpening(ItemCard item, decimal opening)
    {
        if (opening < 0 || opening > 1000000 || opening != Math.Round(opening, 2) || (item.ServiceOnly && opening != 0)) throw new ArgumentException("Açılış stoğu 0 ile 1.000.000 arasında ve en çok iki ondalıklı olmalı; hizmet kartında açılış stoğu olmaz.");
        if (opening != item.Opening && Entries.Any(x => x.Item == item.Id || x.Material == item.Id)) throw new ArgumentException("Hareketi olan ürünün açılış stoğu değiştirilemez.");
    }
}
