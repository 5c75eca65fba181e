using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

internal partial class App : Form
{
    void EditBasketTracking(TextBox barcode)
    {
        if (grid.CurrentRow == null) return;
        BasketRow row = basket[grid.CurrentRow.Index];
        using (Form d = Editor("Sepet satırı / seri ve lot"))
        {
            FlowLayoutPanel panel = Flow(d, true);
            Func<TraceSelection> trace = TraceFields(panel, row.Product.Id, row.Tracking);
            panel.Controls.Add(Btn("Seçimi uygula", () => { row.Tracking = trace(); d.Close(); barcode.Focus(); }, true));
            d.ShowDialog(this);
        }
    }

    void EditBasketQuantity(TextBox barcode)
    {
        if (grid.CurrentRow == null) return;
        BasketRow row = basket[grid.CurrentRow.Index];
        using (Form d = Editor("Satır miktarı"))
        {
            FlowLayoutPanel panel = Flow(d, true);
            // The spinner allows 0.01 up to the stock level, but never below 0.01, so the range
            // stays valid even when stock is zero or negative.
            NumericUpDown qty = Number(panel, "Miktar / ürünün ana birimi", row.Qty, 0.01m, Math.Max(0.01m, row.Product.Stock));
            panel.Controls.Add(Btn("Uygula", () =>
            {
                // The stock is checked again on apply, since the spinner maximum was fixed when
                // the dialog opened.
                if (qty.Value > row.Product.Stock) { MessageBox.Show("Stok yetersiz."); return; }
                row.Qty = qty.Value;
                RefreshBasket();
                d.Close();
                barcode.Focus();
            }, true));
            d.ShowDialog(this);
        }
    }

    void FillCatalog(FlowLayoutPanel catalog, ComboBox filter, TextBox search, TextBox barcode)
    {
        catalog.SuspendLayout();
        // The old cards are disposed before Clear, because Clear only detaches controls and would
        // leak their handles.
        foreach (Control old in catalog.Controls.Cast<Control>().ToArray()) old.Dispose();
        catalog.Controls.Clear();
        string category = Convert.ToString(filter.SelectedItem);
        // Index 0 means all categories. A blank category matches the "(Grupsuz)" entry, and an
        // empty search matches everything. At most 100 cards are built.
        List<ItemCard> items = data.Items.Where(x => (filter.SelectedIndex == 0 || (string.IsNullOrWhiteSpace(x.Category) ? "(Grupsuz)" : x.Category.Trim()) == category) && (x.Name + " " + x.Barcode).IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0).Take(100).ToList();
        foreach (ItemCard item in items)
        {
            Product product = products.FirstOrDefault(x => x.Id == item.Id);
            // Catalogue entries with no matching product are skipped, since there would be no
            // price to show or add.
            if (product == null) continue;
            Button button = Btn(item.Name + " · " + product.Price.ToString("N2") + " ₺\nKDV %" + item.VatRate.ToString("0.##") + " · " + (item.TaxIncluded ? "dahil" : "hariç"), () => { Add(product); barcode.Focus(); }, false);
            button.Width = 170; button.Height = 68; button.AutoSize = false;
            catalog.Controls.Add(button);
        }
        catalog.ResumeLayout();
    }

    void ExportScaleMappings(DataGridView g) { ExportGrid(g, "terazi-barkod-eslestirmeleri"); }

    void SaveScaleRule(Form d, TextBox prefix, TextBox name, ComboBox divisor)
    {
        // int.Parse throws on a non-numeric divisor; the dialog closes and the page reloads only
        // when Commit reports success.
        if (Commit(() => data.AddScaleRule(prefix.Text.Trim(), name.Text.Trim(), int.Parse(divisor.Text))))
        {
            d.Close();
            ScaleBarcodePage();
        }
    }

    void SaveScaleProduct(Form d, ComboBox prefix, TextBox code, ComboBox item)
    {
        if (Commit(() => data.MapScaleProduct(prefix.Text, code.Text.Trim(), Key(item))))
        {
            d.Close();
            ScaleBarcodePage();
        }
    }

    void TestScaleBarcode(TextBox barcode, Label result)
    {
        try
        {
            ScannedItem decoded = data.DecodeBarcode(barcode.Text);
            // First throws when the decoded item is missing; the catch shows that message as the
            // test result.
            ItemCard item = data.Items.First(x => x.Id == decoded.Item);
            result.Text = item.Name + " / " + decoded.Qty.ToString("0.##") + " " + (item.Unit ?? "birim");
        }
        catch (Exception ex) { result.Text = ex.Message; }
    }

    void ReturnSelected(DataGridView g)
    {
        if (g.CurrentRow == null) return;
        ReturnEditor((string)g.CurrentRow.Cells[0].Value);
    }

    void PostSaleReturn(Form d, string id, NumericUpDown qty, Func<TraceSelection> trace, ComboBox mode, TextBox note)
    {
        string group = Guid.NewGuid().ToString("N");
        if (CommitTrade("Satış iadesi ve varsa nakit geri ödeme", next =>
        {
            Entry entry = new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "Satış iadesi", ReturnOf = id, Tracking = trace(), Qty = qty.Value, Note = note.Text };
            next.Post(entry);
            // The refund is capped at both the returned amount and what is owed to the party. For
            // example, with a return of 100 and a balance of -40, the refund is 40; with a
            // non-negative balance it is 0.
            decimal refund = Math.Min(entry.Amount, Math.Max(0m, -next.PartyBalance(entry.Party)));
            // A cash refund is booked only in mode 1 and only when the refund is positive. It
            // shares the group id with the return and points back to it.
            if (mode.SelectedIndex == 1 && refund > 0m) next.Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "İade ödemesi", ReturnOf = entry.Id, Party = entry.Party, Amount = refund, Note = "Nakit satış iadesi" });
        }))
        {
            d.Close();
            ReturnList();
        }
    }

    void ShowPaymentSummary(decimal due, NumericUpDown cash, NumericUpDown card, NumericUpDown tender, Label summary)
    {
        // A negative remainder means overpayment. Change is counted against cash only: a tender of
        // 200 on cash of 150 gives 50.
        summary.Text = "Cari hesaba kalacak: " + (due - cash.Value - card.Value).ToString("N2") + " ₺\nPara üstü: " + Math.Max(0m, tender.Value - cash.Value).ToString("N2") + " ₺";
    }

    void MatchTender(NumericUpDown cash, NumericUpDown tender, Action update)
    {
        tender.Value = cash.Value;
        update();
    }

    void ApplyPaymentMode(decimal due, ComboBox paymentMode, NumericUpDown cash, NumericUpDown card, NumericUpDown tender, CheckBox credit, Action update)
    {
        // Index 0 is all cash and index 1 is all card; index 3 books to the account with nothing
        // paid. Tender is reset to cash so the change shows zero.
        cash.Value = paymentMode.SelectedIndex == 0 ? due : 0m;
        card.Value = paymentMode.SelectedIndex == 1 ? due : 0m;
        credit.Checked = paymentMode.SelectedIndex == 3;
        tender.Value = cash.Value;
        update();
    }
}
