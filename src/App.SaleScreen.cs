/*
 * Builds the cashier's barcode sale tab, the payment dialog that splits a basket total across
 * cash, card record and customer credit, and the secure server login and first host setup screens
 * of the main form. ProSale lays out a four-row table, sends scans to a SalePage helper, and calls
 * SalePage.Fit on resize with the function returned by InstallFixedSaleTools. SplitPaymentWithMode
 * takes the total from Due() and gives its live controls to a SplitPaymentSave object, whose Queue
 * and Commit methods back the dialog's buttons. SecureLogin reads a stored connection profile and
 * logs in on a background task. It writes the profile only after a successful login, then loads
 * the business data and opens the shell. FirstServerSetup provisions a server folder and then
 * rebuilds the login screen.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Linq;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.IO.Compression;

partial class App : Form
{
    /// <summary>
    /// initialMode indexes the mode list built below: 0 Nakit, 1 Kart kaydı, 2 Parçalı ödeme, 3
    /// Veresiye. The handlers below compare the selected text with these exact strings, so renaming
    /// an entry changes the behaviour.
    /// </summary>
    void SplitPaymentWithMode(int initialMode)
	{
#pragma warning disable 1998
		// Kasiyer tek noktada ödeme akışına girebilsin diye her kısayoldan gelen
		// mevcut dağılım ekranı için ayrıldı.
        if (basket.Count == 0) { MessageBox.Show("Önce sepete ürün ekleyin."); return; }
        decimal due = Due();
        // The upper bound is the same 1000000000 passed as Maximum to the three number fields, so
        // due can be used as their starting value.
        if (due <= 0 || due > 1000000000m) { MessageBox.Show("Toplam tutar geçersiz."); return; }
        using (Form f = Editor("Satışı tamamla / ödeme dağılımı"))
        {
            FlowLayoutPanel p = Flow(f, true);
            p.Controls.Add(L("Genel toplam: " + due.ToString("N2") + " ₺", 22));
            ComboBox paymentMode = Select(p, "Ödeme şekli",
                new[] { "Nakit", "Kart kaydı", "Parçalı ödeme", "Veresiye" });
            ComboBox party = Select(p, "Müşteri / cari hesap",
                data.Parties.Select(x => x.Id + " | " + x.Name).ToArray());
            // Defaults: cash share and received cash both start at the full total, and the card
            // share starts at 0.
            NumericUpDown cash = Number(p, "Nakit ödeme payı", due, 0, 1000000000), card = Number(p, "Kart ödeme kaydı (POS çekimi yapmaz)", 0, 0, 1000000000), tender = Number(p, "Alınan nakit (para üstü için)", due, 0, 1000000000);
            CheckBox credit = new CheckBox { Text = "Kalan tutarı müşteriye borç bırak (veresiye)", AutoSize = true };
            p.Controls.Add(credit);
            Label summary = L("", 13); p.Controls.Add(summary);
            // Recomputes the summary from the current fields. Every mode except Kart kaydı counts
            // as cash, so the received cash is compared with the amount due. For example, with due
            // 100 in Nakit and 150 received, change is 50, 100 is applied and 0 is credited. In
            // Veresiye the mode handler zeroes cash and tender, so nothing is applied and all 100
            // is credited. In split mode with cash 60 and card 40, 60 is applied and change is 0.
            Action update = delegate
            {
                decimal mixedDue = Mid(paymentMode) == "Parçalı ödeme" ? cash.Value + card.Value : due;
                bool cashMode = Mid(paymentMode) != "Kart kaydı", creditActive = Mid(paymentMode) == "Veresiye" || credit.Checked;
                decimal paper = cashMode ? tender.Value : card.Value, change = cashMode ? Math.Max(0, paper - mixedDue) : 0,
                        applied = cashMode ? Math.Min(mixedDue, paper) : 0, credited = creditActive ? Math.Max(0, mixedDue - applied) : 0;
                summary.Text = "Ödeme şekli: " + Mid(paymentMode) +
                    "\n" + (cashMode ? "Alınan nakit: " : "Kart kaydı: ") + paper.ToString("N2") + " ₺" + "\nDüşülecek tutar: " +
                    applied.ToString("N2") + " ₺" + "\nPara üstü: " + change.ToString("N2") + " ₺" +
                    "\nMüşteriye kalan bakiye: " + credited.ToString("N2") + " ₺";
            };
            // Shows the cash share field only in split mode, the card field in split or card mode,
            // and the received cash field only in Nakit. Veresiye forces the credit box on, card
            // and split modes clear it, and Nakit leaves it as it is.
            paymentMode.SelectedIndexChanged += delegate { bool mixed = Mid(paymentMode) == "Parçalı ödeme", cashOnly = Mid(paymentMode) == "Nakit", cardOnly = Mid(paymentMode) == "Kart kaydı", credited = Mid(paymentMode) == "Veresiye"; cash.Enabled = cash.Visible = mixed; card.Enabled = card.Visible = mixed || cardOnly; tender.Enabled = tender.Visible = cashOnly; if (credited) credit.Checked = true; else if (cardOnly || mixed) credit.Checked = false;
                // Nakit: hepsi nakit; kart: hepsi kart; veresiye: hepsi cariye. Parçalıda kart payı kalanı tamamlar.
                if (!mixed) { cash.Value = cashOnly ? due : 0; card.Value = cardOnly ? due : 0; tender.Value = cash.Value; } else { card.Value = Math.Max(0, due - cash.Value); tender.Value = cash.Value; } update(); };
            // In split mode the card share always takes the rest of the total. For example, with
            // due 100 and cash set to 70, card becomes 30 and received cash becomes 70.
            cash.ValueChanged += delegate { if (Mid(paymentMode) == "Parçalı ödeme") { card.Value = Math.Max(0, due - cash.Value); tender.Value = cash.Value; update(); } };
            // This handler and the cash handler set each other. The chain stops because
            // NumericUpDown raises ValueChanged only when the value actually changes: after 70/30,
            // setting cash back to 100 − 30 = 70 raises no further event.
            card.ValueChanged += delegate { if (Mid(paymentMode) == "Parçalı ödeme") cash.Value = Math.Max(0, due - card.Value); update(); };
            // Nakitte veresiye seçiliyse alınan nakit kadarı ödenir, kalanı cariye kalır.
            EventHandler cashShare = delegate { if (Mid(paymentMode) == "Nakit") cash.Value = credit.Checked ? Math.Min(due, tender.Value) : due; update(); };
            tender.ValueChanged += cashShare; credit.CheckedChanged += cashShare;
            // SelectedIndex starts at -1, so setting it always raises the mode handler, which sets
            // visibility and values before the summary is drawn.
            paymentMode.SelectedIndex = initialMode; update();
            p.Controls.Add(L("", 10));
            // One identifier per opened dialog, 32 hex digits without dashes. Both buttons share
            // it, so a queued attempt and a committed attempt from the same dialog carry the same
            // value.
            string batch = Guid.NewGuid().ToString("N");
            SplitPaymentSave save = new SplitPaymentSave { owner = new SplitPaymentSave.Owner { app = this }, window = new SplitPaymentSave.Window { d = f }, batch = batch, party = party, cash = cash, card = card, tender = tender, credit = credit };
            // The queue button is added only while a server connection is set. The sandbox session
            // has remote null and gets only the save button.
            if (remote != null) p.Controls.Add(Btn("Bağlantı yok: yerel kuyruğa al", save.Queue, false));
            p.Controls.Add(Btn("Satışı kaydet", save.Commit, true));
            // Modal call: the method returns only after the dialog closes, and the using block
            // then disposes the form and the controls that save holds.
            f.ShowDialog(this);
        }
#pragma warning restore 1998
    }
    /// <summary>The state the save and queue buttons of SplitPaymentWithMode work on (App.SalePayment holds their bodies).</summary>
    private sealed partial class SplitPaymentSave
    {
        public sealed class Owner { public App app; }
        public sealed class Window { public Form d; }
        /// <summary>
        /// The fields refer to the dialog's live controls and are read when a button is clicked, so
        /// they are meaningful only while the dialog is open.
        /// </summary>
        public Owner owner; public Window window; public string batch; public ComboBox party; public NumericUpDown cash, card, tender; public CheckBox credit;
    }
	void FitSaleNavigation(Control page)
	{
        // Satış sekmesi açıkken dar pencerede menü ikon şeridine iner (App.SalePayment CompactLayout).
        CompactLayout compact = new CompactLayout { owner = this, page = page as TabPage };
        // The delegates are stored in fields so that the same instances subscribed here are
        // available to the Detach handler that runs when the page is disposed.
        compact.adjust = compact.Adjust; compact.resized = compact.OnResized;
        SizeChanged += compact.resized; tabs.SelectedIndexChanged += compact.resized;
        // adjust runs once now so the current window size applies before the first resize or tab
        // change.
        page.Disposed += compact.Detach; compact.adjust();
	}
	/// <summary>
	/// Rebuilds the bottom panel. Its existing buttons go into a grid, the category and search
	/// controls go into a two-column filter row, and the catalog is added hidden. Returns FitTools
	/// for the resize path in ProSale. The three named controls must already exist (ProSale calls
	/// InstallTouchCatalog first). Single throws if a name matches no control or several controls.
	/// </summary>
	Action InstallFixedSaleTools(FlowLayoutPanel bottom)
	{
        // Only direct child buttons are collected, and this happens before the panel is emptied.
        // Controls.Find below also searches nested children.
        System.Collections.Generic.List<Button> buttons = bottom.Controls.OfType<Button>().ToList();
        Control category = bottom.Controls.Find("touchCategory", true).Single();
		Control search = bottom.Controls.Find("touchSearch", true).Single();
		Control catalog = bottom.Controls.Find("touchCatalog", true).Single();
		// Sabit bölge tam içerik görünüm alanıdır; ürün listesi ile araçlar
		// üst üste aynı dikdörtgeni paylaşmaz.
		bottom.AutoScroll = false; bottom.WrapContents = false; bottom.FlowDirection = FlowDirection.TopDown;
		bottom.Padding = Padding.Empty; bottom.Name = "saleFixedTools";
		// The array snapshot is needed because removing controls while enumerating the live
		// ControlCollection would break the loop.
		foreach (Control child in bottom.Controls.Cast<Control>().ToArray()) bottom.Controls.Remove(child);
		TableLayoutPanel buttonGrid = new TableLayoutPanel { Name = "saleFrequentButtons",
			Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false };
		ToolButtons tools = new ToolButtons { buttons = buttons, catalog = catalog, table = buttonGrid, owner = this, bottom = bottom };
		Button productList = Btn("Ürün listesi", tools.ShowCatalog, false);
		buttons.Add(productList);
        // The two labels are matched by exact text, so a button whose text differs keeps its
        // single-line label. Dock Fill makes each button take its grid cell.
        foreach (Button button in buttons)
		{ if (button.Text == "Canlı teraziden miktar al") button.Text = "Canlı teraziden\nmiktar al";
			if (button.Text == "Çevrimdışı kuyruk") button.Text = "Çevrimdışı\nkuyruk";
			button.AutoSize = false; button.MinimumSize = Size.Empty;
			button.Margin = new Padding(3); button.Padding = new Padding(2);
			button.Font = new Font("Segoe UI", 9F); button.Dock = DockStyle.Fill;
		}
		TableLayoutPanel productFilters = new TableLayoutPanel { Name = "saleProductFilters",
			ColumnCount = 2, RowCount = 1, Height = 30, Margin = Padding.Empty };
		// The category filter gets 45 % of the row and the search box 55 %.
		productFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
		productFilters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
		category.Dock = DockStyle.Fill; search.Dock = DockStyle.Fill;
		category.Margin = new Padding(3); search.Margin = new Padding(3);
		productFilters.Controls.Add(category, 0, 0); productFilters.Controls.Add(search, 1, 0);
		search.AccessibleName = "Ürün adı / barkod ara — F4";
		bottom.Controls.Add(buttonGrid); bottom.Controls.Add(productFilters);
		// The catalog stays hidden until the "Ürün listesi" button, which was added to the grid
		// buttons, calls ShowCatalog.
		catalog.Visible = false;
		bottom.Controls.Add(catalog);
		tools.filters = productFilters;
		return tools.FitTools;
	}
    /// <summary>
    /// Returns early before ProSale has created the label or after the sale screen is disposed.
    /// Each sum passes line amount, discount, VAT rate and the tax-included flag to
    /// TaxMath.Calculate. The first sum uses zero discount, so subtracting the discounted net gives
    /// the discount excluding VAT. Per-rate lines are ordered by rate and formatted with "0.##", so
    /// 20 prints as "20" and 1.5 as "1.5".
    /// </summary>
    void RefreshSaleTaxBreakdown()
    {
        if (saleTaxBreakdown == null || saleTaxBreakdown.IsDisposed) return;
        decimal grossProducts = basket.Sum(r => TaxMath.Calculate(r.Qty * r.Product.Price, 0,
            r.Product.VatRate, r.Product.TaxIncluded).Net);
        decimal lineDiscounted = basket.Sum(r => TaxMath.Calculate(r.Qty * r.Product.Price,
            discount.Value, r.Product.VatRate, r.Product.TaxIncluded).Net);
        decimal tax = basket.Sum(r => TaxMath.Calculate(r.Qty * r.Product.Price, discount.Value,
            r.Product.VatRate, r.Product.TaxIncluded).Vat);
        saleTaxBreakdown.Text = "Ürün bedeli (KDV hariç): " + grossProducts.ToString("N2") +
            " ₺\nSepet indirimi (KDV hariç): " + (grossProducts - lineDiscounted).ToString("N2") +
            " ₺\nKDV tutarı: " + tax.ToString("N2") + " ₺" + string.Concat(basket.GroupBy(r => r.Product.VatRate).OrderBy(g => g.Key)
            .Select(g => "\n   KDV %" + g.Key.ToString("0.##") + ": " + g.Sum(r => TaxMath.Calculate(r.Qty * r.Product.Price, discount.Value,
            r.Product.VatRate, r.Product.TaxIncluded).Vat).ToString("N2") + " ₺"));
    }
    /// <summary>Bir satışın fişini gösterir; print ile Windows yazdırma ayarı "Satış fişi" profilini kullanır.</summary>
    void ReceiptView(string title, string group, bool print)
    {
        // Any exception from building the receipt text or opening the window is shown with the
        // title as caption. A null profile means the window is opened without the print profile.
        try { DocumentWindow(title + "\r\n\r\n" + data.SaleReceipt(group), print ? "Satış fişi" : null); }
        catch (Exception ex) { MessageBox.Show(ex.Message, title); }
    }
    /// <summary>F1 / F2: sepet doluysa ödeme penceresini nakit veya kart kaydı seçili açar.</summary>
    bool SalePayDialog(bool card)
    {
        // An empty basket returns false and opens nothing, so the F1/F2 caller knows the key did
        // nothing.
        if (basket.Count == 0) return false;
        // card true selects index 1 (Kart kaydı), otherwise index 0 (Nakit).
        SplitPaymentWithMode(card ? 1 : 0); return true;
    }
    /// <summary>Stok kartında %0 KDV'nin bilerek seçildiğini gösteren seçim; işaretlenince oran 0 olur.</summary>
    void InstallZeroVatChoice(TableLayoutPanel prices, NumericUpDown vat)
    {
        // The starting state follows the current rate, so a card already at 0 % opens with the box
        // checked.
        CheckBox zero = new CheckBox { Name = "zeroVatChoice", Text = "%0 KDV (istisna / muaf ürün)", AutoSize = true, Checked = vat.Value == 0 };
        Cell(prices, "KDV %0 seçimi", zero);
        // Unchecking leaves the rate as it is; only checking writes 0.
        zero.CheckedChanged += delegate { if (zero.Checked) vat.Value = 0; };
        // Any change of the rate re-evaluates the box, so typing 0 checks it and any other value
        // clears it.
        vat.ValueChanged += delegate { zero.Checked = vat.Value == 0; };
    }
    /// <summary>Belge satırı için seri / lot seçimi; vazgeçilirse null döner.</summary>
    TraceSelection AskTraceSelection(BusinessData source, string item, string kind, decimal qty)
    {
        // Stays null when the dialog is closed without the apply button, which is how the caller
        // sees a cancel.
        TraceSelection chosen = null;
        using (Form d = Editor(kind + " satırı / seri ve lot"))
        {
            FlowLayoutPanel f = Flow(d, true); f.Controls.Add(L("Miktar: " + qty.ToString("0.##"), 11));
            // TraceFields returns a reader that is called only when the button is clicked, so it
            // picks up what the user entered.
            Func<TraceSelection> trace = TraceFields(f, item, null);
            f.Controls.Add(Btn("Seçimi uygula", delegate { chosen = trace(); d.Close(); }, true));
            d.ShowDialog(this);
        }
        return chosen;
    }
    /// <summary>"Kimlik | Ad" biçimli depo seçiminin kimliği.</summary>
    string DepotId(string text) { return (text ?? "").Split('|')[0].Trim(); }
    /// <summary>
    /// Rebuilds the "Barkodlu satış" tab from scratch on each call. The order of the steps matters:
    /// InstallTouchCatalog must run before InstallFixedSaleTools, and the fit function is installed
    /// before the first explicit fit.
    /// </summary>
    void ProSale()
    {
        this.MinimumSize = new Size(900, 600); // satış ekranı için asgari pencere boyutu
        var page = OpenTab("Barkodlu satış");
        // Disposing before Clear releases the old controls and their handles; Clear alone would
        // only detach them. Disposing the old barcode box also removes the old page.Enter handler.
        foreach (Control old in page.Controls.Cast<Control>().ToArray()) old.Dispose();
        page.Controls.Clear();
        // TableLayout sekmenin çalışılabilir genişliğini doldurur; sol ürün alanı
        // büyürken barkod satırı, sepet, ödeme ve alt kontroller aynı satıra taşınmaz.
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill,
            Padding = new Padding(16), ColumnCount = 2, RowCount = 4, BackColor = bg };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 116));
        page.Controls.Add(layout);
        // A null remote is the sandbox session, so its header shows the separate test-area text
        // instead of the business name.
        Label l = new Label { Text = "Barkodlu satış\n" + (remote == null ? "AYRI DENEME ALANI" : data.Business) + " / Merkez depo", Dock=DockStyle.Fill, Font=new Font("Segoe UI Semibold",14), ForeColor=ink };
        layout.Controls.Add(l, 0, 0); layout.SetColumnSpan(l, 1);
		BarcodeInput barcode = new BarcodeInput { Name = "saleBarcode",
			AccessibleName = "Satış barkodu — okuyucu Enter veya Tab", Dock = DockStyle.Fill,
			Font = new Font("Consolas", 19), Margin = new Padding(0, 2, 12, 2) };
		layout.Controls.Add(barcode, 0, 1);
		// Okunan barkod (terazi barkodu dahil) BusinessData.DecodeBarcode ile çözülür (App.SalePayment SalePage).
		SalePage sale = new SalePage { owner = this, page = page, layout = layout, barcode = barcode };
		// The same delegate instance serves the scanner's ScanCompleted event and the add button,
		// and is also stored in sale.scan.
		Action scan = sale.Scan; sale.scan = scan;
		barcode.ScanCompleted += delegate { scan(); };
		Button addScan = Btn("Barkodu ekle (Enter / Tab)", delegate { scan(); }, true); addScan.MinimumSize = Size.Empty;
		addScan.Dock = DockStyle.Fill; layout.Controls.Add(addScan, 1, 1);
		grid = Table(new[] { "Ürün", "Adet", "Birim fiyat (₺)", "Tutar (₺)" }, 250);
		grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True; grid.RowTemplate.Height = 39;
		grid.Dock = DockStyle.Fill; grid.Margin = new Padding(0, 0, 15, 12);
		layout.Controls.Add(grid, 0, 2);
		TableLayoutPanel paymentPanel = new TableLayoutPanel { Name = "salePaymentPanel", Dock = DockStyle.Fill,
			BackColor = Color.White, Padding = new Padding(6), ColumnCount = 1, RowCount = 2,
			Margin = Padding.Empty };
		paymentPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		paymentPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		// The tax text fills the top of the payment column. The pinned actions get a fixed 216 px,
		// which holds their rows of 64 + 64 + 44 = 172 px. Spanning two rows lets the column reach
		// the bottom of the layout.
		paymentPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 216));
		layout.Controls.Add(paymentPanel, 1, 2);
		layout.SetRowSpan(paymentPanel, 2);
		// Ödeme bileşenleri scroll'lenebilir, nav/finansal düğmeler sabittir.
		// Böylece küçük pencerede ödeme yüksekliği düzenin bütün satırını tüketmez.
		FlowLayoutPanel attachWidgets = new FlowLayoutPanel { Name = "salePaymentSettings", Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
			Padding = Padding.Empty, Margin = Padding.Empty };
		// The top-right cell (row 0, 64 px) scrolls, so the mode labels and the discount field can
		// exceed its height without growing the row.
		layout.Controls.Add(attachWidgets, 1, 0);
		Label barcodeModeLabel = L("", 10); barcodeModeLabel.Margin = new Padding(2, 2, 2, 3);
		attachWidgets.Controls.Add(barcodeModeLabel);
		Label touchModeLabel = L("", 10); touchModeLabel.Margin = new Padding(2, 2, 2, 3);
		touchModeLabel.Visible = false;
		attachWidgets.Controls.Add(touchModeLabel);
		// Discount is a 0–100 value with two decimals. It starts from retainedDiscount, so
		// rebuilding the tab keeps it; a successful login resets retainedDiscount to 0.
		discount = new NumericUpDown { Minimum = 0, Maximum = 100, DecimalPlaces = 2, Width = 220, Value = retainedDiscount,
			Margin = new Padding(2) };
        discount.ValueChanged += delegate { retainedDiscount = discount.Value; RefreshBasket(); };
		attachWidgets.Controls.Add(discount);
		TableLayoutPanel actions = new TableLayoutPanel { Name = "salePinnedActions", Dock = DockStyle.Fill,
			ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
		actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		foreach (float height in new[] { 64F, 64F, 44F })
			actions.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
		paymentPanel.Controls.Add(actions, 0, 1);
		sum = new Label { Name = "saleTotal", Dock = DockStyle.Fill, AutoSize = false,
			TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
			Font = new Font("Segoe UI", 17), ForeColor = teal, Margin = new Padding(2) };
		actions.Controls.Add(sum, 0, 0);
		TableLayoutPanel quickPayments = new TableLayoutPanel { Name = "quickSalePayments",
			Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
		quickPayments.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		quickPayments.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		quickPayments.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		var cashSale = Btn("Peşin sat", delegate { SplitPaymentWithMode(0); }, true);
		cashSale.Name = "cashSaleButton";
		// Ödeme ekranını kart kaydı seçili olarak açar; POS çekimi yapılmaz.
		var cardSale = Btn("Kredi kartıyla\nsat", delegate
		{ SplitPaymentWithMode(1); }, true);
		cardSale.Name = "cardSaleButton";
		foreach (Button quickButton in new[] { cashSale, cardSale })
		{
			quickButton.AutoSize = false; quickButton.AutoEllipsis = false;
			quickButton.Dock = DockStyle.Fill; quickButton.MinimumSize = Size.Empty;
			quickButton.Margin = new Padding(3); quickButton.Padding = new Padding(5);
			quickButton.TextAlign = ContentAlignment.MiddleCenter;
		}
		quickPayments.Controls.Add(cashSale, 0, 0);
		quickPayments.Controls.Add(cardSale, 1, 0);
		actions.Controls.Add(quickPayments, 0, 1);
		var pay = Btn("Diğer ödeme / veresiye", Pay, false);
		pay.Name = "otherPaymentButton";
		pay.AutoSize = false; pay.AutoEllipsis = false; pay.MinimumSize = Size.Empty;
		pay.Dock = DockStyle.Fill; pay.Margin = new Padding(3);
		actions.Controls.Add(pay, 0, 2);
		Label taxInfo = new Label { Text = "KDV ürün kartından hesaplanır.\nKart kaydı POS çekimi yapmaz.",
			Dock = DockStyle.Fill, AutoSize = false, Font = new Font("Segoe UI", 9), ForeColor = ink,
			Margin = new Padding(2) };
		// Keeping this label in saleTaxBreakdown lets RefreshSaleTaxBreakdown replace its starting
		// text.
		saleTaxBreakdown = taxInfo;
		taxInfo.Name = "saleTaxBreakdown"; taxInfo.Dock = DockStyle.Fill; taxInfo.AutoSize = false;
		taxInfo.MaximumSize = new Size(270, 0);
		paymentPanel.Controls.Add(taxInfo, 0, 0);
		FlowLayoutPanel bottom = new FlowLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(0,5,0,0), AutoScroll=true };
		bottom.Controls.Add(Btn("Adet +", delegate { Adjust(1); }, false));
		bottom.Controls.Add(Btn("Adet −", delegate { Adjust(-1); }, false));
		// The grid row index is used directly as the basket index, so this relies on the grid rows
		// being in basket order; RefreshBasket then redraws the grid.
		bottom.Controls.Add(Btn("Satırı kaldır", delegate { if (grid.CurrentRow != null) { basket.RemoveAt(grid.CurrentRow.Index); RefreshBasket(); } }, false));
		bottom.Controls.Add(Btn("Beklet", delegate { HoldCart(); }, false));
		bottom.Controls.Add(Btn("Bekleyenler", delegate { HeldCartList(); }, false));
		bottom.Controls.Add(Btn("Çevrimdışı kuyruk", delegate { OfflineQueuePage(); }, false));
		bottom.Controls.Add(Btn("Yeni müşteri", delegate { PartyEditor(null, true); }, false));
		bottom.Controls.Add(Btn("Yeni ürün", delegate { ItemEditor(null, true); }, false));
		// Must run before InstallFixedSaleTools, which looks up the touchCategory, touchSearch and
		// touchCatalog controls that this adds.
		InstallTouchCatalog(bottom, barcode);
		layout.Controls.Add(bottom, 0, 3); layout.SetColumnSpan(bottom, 1);
		// Runs after InstallTouchCatalog, so the buttons it added also return focus to the barcode
		// box.
		foreach (Button b in FindButtons(bottom)) b.Click += sale.RefocusBarcode;
		pay.Click += sale.FocusBarcode;
		// fixedToolsFit is captured by the delegates below and read at call time, so a fit that
		// runs before it is assigned passes null to sale.fitTools.
		Action fixedToolsFit = null; bool saleLayoutFitting = false;
		sale.payment = paymentPanel; sale.actions = actions; sale.cardSale = cardSale; sale.pay = pay; sale.bottom = bottom;
		Action saleLayoutFit = delegate { sale.fitTools = fixedToolsFit; sale.Fit(); };
		Action resumeSaleLayout = delegate
		{
			// Fits only while this tab is shown. The flag stops re-entry when Fit resizes the
			// layout and raises SizeChanged again from inside the call.
			if (tabs.SelectedTab != page || saleLayoutFitting) return;
			saleLayoutFitting = true;
			try { saleLayoutFit(); } finally { saleLayoutFitting = false; }
		};
		layout.SizeChanged += delegate { resumeSaleLayout(); };
		cardSale.FontChanged += delegate { cardSale.AutoSize = false; cardSale.Padding = new Padding(5); };
        // The total label has AutoSize off, so a new total forces a layout pass explicitly.
        sum.TextChanged += delegate { layout.PerformLayout(); };
        InstallCashierShortcuts(page, barcode, cashSale, cardSale, pay, bottom);
		fixedToolsFit = InstallFixedSaleTools(bottom);
		FitSaleNavigation(page);
		RefreshBasket();
		// Called directly rather than through resumeSaleLayout, so the first fit happens even
		// before the tab-selection check would pass.
		saleLayoutFit();
		EventHandler ready = sale.OnReady;
		page.Enter += ready;
		// The barcode box is disposed when the tab is rebuilt, so this unsubscribes the old
		// SalePage from page.Enter and it does not stay on the page.
		barcode.Disposed += delegate { page.Enter -= ready; };
		barcode.Focus();
	}
    string pendingFile
    {
        // Stored in the same folder as the connection profile.
        get { return Path.Combine(Path.GetDirectoryName(profileFile), "pending.bin"); }
    }
    bool sandbox
    {
        // Contains checks every argument, including the program path at index 0.
        get { return Environment.GetCommandLineArgs().Contains("--demo"); }
    }
    string InstalledServerRoot()
	{
		string[] args = Environment.GetCommandLineArgs();
		// The bound of Length-1 ensures a value follows the flag. The first occurrence wins, and a
		// relative path is resolved against the current directory.
		for (int i=1; i<args.Length-1; i++) if (args[i] == "--server-root") return Path.GetFullPath(args[i+1]);
		// Without the flag, the server data lives under the common application data folder in
		// SysaNix\Server012.
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SysaNix", "Server012");
	}
    string SessionCaption()
    {
        return remote == null ? "AYRI DENEME ALANI" : business + "  /  " + remote.Name + "  /  " + remote.Role;
    }
    ConnectionProfile ReadLoginProfile()
    {
        // The user's own profile is tried first, then the connection.json in the server folder.
        // Any read, decode or validation failure moves on to the next file, and null means neither
        // file was usable.
        foreach (string file in new[] { profileFile, Path.Combine(InstalledServerRoot(), "connection.json") })
        {
            try
            {
                if (File.Exists(file))
                {
                    ConnectionProfile profile = WireJson.Decode<ConnectionProfile>(File.ReadAllText(file));
                    // İstemci kurucusu profili doğrular; geçersiz dosya atlanır.
                    new BusinessClient(profile);
                    return profile;
                }
            }
            catch { }
        }
        return null;
    }
	void SecureLogin()
	{
        dailySummaryVisible = false;
        // The old screen is disposed once the click that replaced it has returned; a control left
        // undisposed breaks Mono's finalizer at exit.
        var old = Controls.Cast<Control>().ToArray(); Controls.Clear(); tabs = null; AcceptButton = null; if (IsHandleCreated) BeginInvoke((Action)(() => { foreach (var c in old) c.Dispose(); })); else foreach (var c in old) c.Dispose();
        FlowLayoutPanel p = Flow(this, true); p.Padding = new Padding(60, 30, 25, 20);
        p.Controls.Add(L("SysaNix - Güvenli Sunucu Girişi", 29));
        p.Controls.Add(L("Bu sürüm gerçek hesap ve oturum doğrulaması kullanır.", 18));
        ConnectionProfile remoteProfile = ReadLoginProfile();
		FlowLayoutPanel advanced = new FlowLayoutPanel { Name = "loginConnectionSettings",
			AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
			FlowDirection = FlowDirection.TopDown, WrapContents = false,
			Padding = Padding.Empty, Visible = remoteProfile == null };
		TextBox host = Field(advanced, "Ana bilgisayar adı / IP", remoteProfile == null ? "127.0.0.1" : remoteProfile.Host);
		NumericUpDown port = Number(advanced, "Bağlantı noktası", remoteProfile == null ? 47120 : remoteProfile.Port, 1, 65535);
        port.DecimalPlaces = 0;
		TextBox tenant = Field(advanced, "İşletme kodu", remoteProfile == null ? "" : remoteProfile.Tenant);
		TextBox pin = Field(advanced, "Sunucu kimliği (bağlantı profilinden)",
			remoteProfile == null ? "" : remoteProfile.Fingerprint);
		pin.MaxLength = 64;
		TextBox user = Field(p, "Kullanıcı adı", ""); user.Name = "loginUsername";
		TextBox password = Field(p, "Parola", ""); password.Name = "loginPassword"; password.UseSystemPasswordChar = true;
		Label status = L(
			remoteProfile == null
				? "İlk kullanım için bağlantı ayarlarını tamamlayın."
				: "Hesabınızla giriş yapın. Bağlantı ayarlarınız hazır.", 10);
		p.Controls.Add(status);
		CheckBox mfaToggle = new CheckBox { Name = "loginMfaToggle",
			Text = "İki aşamalı doğrulama kodu gir", AutoSize = true,
			Margin = new Padding(6, 8, 6, 4) };
		p.Controls.Add(mfaToggle);
		// MFA alanı varsayılan olarak gizlidir; bu özelliği etkin olmayan
		// hesaplar ikinci doğrulama adımına zorlanmaz.
		TextBox mfa = Field(p, "Doğrulama / kurtarma kodu (etkinse)", "");
		mfa.Name = "loginMfaCode"; mfa.UseSystemPasswordChar = true;
		// This takes the label that Field added just before the text box, so it relies on Field
		// adding a label followed by the box.
		Control mfaLabel = p.Controls[p.Controls.Count - 2];
		mfa.Visible = mfaLabel.Visible = false;
		mfaToggle.CheckedChanged += new EventHandler(delegate(Object s,EventArgs ev)
		{
			// Hiding the field also clears it, so a code typed earlier is not sent after the box
			// is unchecked.
			mfa.Visible = mfaLabel.Visible = mfaToggle.Checked; if (!mfaToggle.Checked) mfa.Clear();
		} );
		// The button is created with an empty handler and the async handler is attached
		// separately, so the click can await the login.
		Button login = Btn("Giriş yap", delegate { }, true);
		login.Click += async delegate
		{
			// Girişe ikinci tıklama, süren giriş bitene kadar yok sayılır.
			if (networkBusy) return;
			// networkBusy is a form-wide flag, and the finally block below always clears it, even
			// when login fails.
			networkBusy = true; login.Enabled = false; status.Text = "Sunucuya bağlanılıyor…";
			try
			{
				ConnectionProfile profile = new ConnectionProfile { Host = host.Text.Trim(), Port = (int)port.Value, Tenant = tenant.Text.Trim(), Fingerprint = pin.Text.Trim() };
				// Alanlar arka plan işinden önce okunur; giriş denetimlere dokunmaz.
				BusinessClient c = new BusinessClient(profile); string username = user.Text.Trim(), secret = password.Text, second = mfa.Text.Trim();
				await System.Threading.Tasks.Task.Run(() => c.Login(username, secret, second));
				// Profil yalnız başarılı girişten sonra yazılır.
				password.Clear(); Directory.CreateDirectory(Path.GetDirectoryName(profileFile)); File.WriteAllText(profileFile, WireJson.Encode(profile), System.Text.Encoding.UTF8);
				remote = c; role = "Sunucu bağlantısı";
				// Kullanılamayan lisans işletme ekranlarını açmadan kilit sayfasına götürür.
				if (c.License != null && !c.License.CanUse) { LicenseLockedPage(c.License); return; }
				data = c.Current.Data; business = data.Business; basket.Clear(); retainedDiscount = 0; SyncItems(); Shell(); ArmLicenseTimer();
				// The warning is shown only after the shell is open, so the user sees it on the
				// working screen.
				if (File.Exists(pendingFile)) MessageBox.Show("Önceki oturumdan doğrulanacak işlem var. 'İşlemi doğrula' ile sunucu sonucunu alın. Yeni kayıt bu doğrulama tamamlanana kadar açılmaz.", "İşlem doğrulaması");
			}
			catch (Exception ex) { status.Text = "Bağlantı kurulamadı: " + ex.Message; }
			finally { networkBusy = false; if (!login.IsDisposed) login.Enabled = true; }
		};
		p.Controls.Add(login); AcceptButton = login;
		advanced.Controls.Add(Btn("Bağlantı profilini içe aktar", delegate
		{
			using (OpenFileDialog d = new OpenFileDialog { Filter = "SysaNix bağlantı profili (*.json)|*.json", CheckFileExists = true })
				if (d.ShowDialog() == DialogResult.OK) try {
					ConnectionProfile profile = WireJson.Decode<ConnectionProfile>(File.ReadAllText(d.FileName));
					// The constructor validates the profile before any field is overwritten. A
					// port outside 1–65535 makes the assignment throw and ends in the same error
					// message.
					new BusinessClient(profile); host.Text = profile.Host; port.Value = profile.Port;
					tenant.Text = profile.Tenant; pin.Text = profile.Fingerprint; MessageBox.Show("Bağlantı profili alındı.");
				} catch (Exception) { MessageBox.Show("Profil okunamadı veya güvenlik değeri geçersiz."); }
		}, false));
		p.Controls.Add(Btn("Parolamı unuttum / yetkili kurtarma", delegate
		{
			// The recovery dialog uses whatever the connection fields hold at the time of the
			// click, not the saved profile.
			try { AccountRecoveryDialog(new ConnectionProfile { Host = host.Text.Trim(), Port = (int)port.Value, Tenant = tenant.Text.Trim(), Fingerprint = pin.Text.Trim() }, user.Text.Trim()); }
			catch (Exception ex) { MessageBox.Show(ex.Message); }
		}, false));
		advanced.Controls.Add(Btn("Taşıma yedeğini incele", InspectMigrationBackup, false));
		advanced.Controls.Add(Btn("İlk ana bilgisayar kurulumu", FirstServerSetup, false));
		advanced.Controls.Add(L(
			"Farklı ana bilgisayar için üç güvenlik değerini girip hesabınızla tekrar giriş yapın.\n" +
			"Bu seçenek yalnız ağ/bağlantı bilgisini saklar; parola veya oturum kimliği saklamaz.", 10));
		// Bu alan yalnız teknik personele gösterilir; normal kullanıcı
		// operasyonundan kapalıdır.
		p.Controls.Add(Btn("Bağlantı ayarları", delegate
		{
			advanced.Visible = !advanced.Visible;
		}, false));
		p.Controls.Add(advanced);
		p.Controls.Add(Btn("Adım adım rehber", GuidedHelp, false));
		user.Select();
	}
	void FirstServerSetup()
	{
		using (Form f = Editor("Ana bilgisayar / ilk kurulum"))
		{
			FlowLayoutPanel p = Flow(f, true);
			p.Controls.Add(L("İlk kurulum ve veri klasörü", 21));
			TextBox businessName = Field(p, "İşletme adı", ""), businessCode = Field(p, "İşletme kodu (ör. valvitor)", ""),
			adminUser = Field(p, "Yönetici kullanıcı adı", ""),
			password = Field(p, "Parola (en az 6 karakter)", ""); password.UseSystemPasswordChar=true;
			TextBox passwordRepeat = Field(p, "Parola tekrar", ""); passwordRepeat.UseSystemPasswordChar=true;
			TextBox root = Field(p, "Sunucu veri klasörü", InstalledServerRoot());
			// Windows hizmeti çalışırken hizmetin kök klasörü kilitlenir;
			// değiştirilirse sunucu yanlış veri dizininden devam eder.
			if (SysaNixServiceInstalled()) root.ReadOnly = true;
			NumericUpDown port = Number(p, "Bağlantı noktası", 47120, 1024, 65535); port.DecimalPlaces = 0;
			CheckBox lan = new CheckBox { Text = "Bu ana bilgisayara yerel ağdan da bağlanılacak", AutoSize = true, Checked = true };
			p.Controls.Add(lan); p.Controls.Add(L("", 10));
			Label info = L("", 10); p.Controls.Add(info);
			Button create = Btn("Kurulumu oluştur", delegate { }, true);
			create.Click += async delegate
			{
				// Parola tekrarı uyuşmazsa düğme açık kalır; alanlar düzeltilip yeniden denenir.
				if (password.Text != passwordRepeat.Text) { info.Text = "Parola tekrarı eşleşmiyor."; return; }
				create.Enabled = false;
				try
				{
					// All inputs are copied on the UI thread before the background task.
					// GetFullPath throws on an invalid folder, and that error ends up in the info
					// label.
					string folder = Path.GetFullPath(root.Text), t = businessCode.Text.Trim(), b = businessName.Text.Trim(), u = adminUser.Text.Trim(), pw = password.Text; int n = (int)port.Value; bool network = lan.Checked;
					ConnectionProfile profile = await System.Threading.Tasks.Task.Run(() => ServiceProvision.Create(folder, t, b, u, pw, n, network));
					Directory.CreateDirectory(Path.GetDirectoryName(profileFile)); File.WriteAllText(profileFile, WireJson.Encode(profile), System.Text.Encoding.UTF8);
					// Kurulu "SysaNix" hizmeti yoksa sunucu bu oturum için arka planda başlatılır;
					// hizmet ile ikinci bir sunucu birlikte çalıştırılmaz.
					if (!SysaNixServiceInstalled()) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysaNix-Sunucu.exe"), "--root \"" + folder + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
					password.Text = ""; passwordRepeat.Text = "";
					MessageBox.Show("Kurulum oluşturuldu. Belirlediğiniz kullanıcıyla giriş yapın.\n\nWindows hizmeti kuruluysa sunucu otomatik başlar; kurulu değilse bu oturum için arka planda başlatılır.\n\nDiğer bilgisayarlara verilecek profil: " + Path.Combine(folder, "connection.json"));
					// The setup dialog closes and the main form is rebuilt as a new login screen,
					// which reads the profile just written.
					f.Close(); SecureLogin();
				}
				catch (Exception ex) { info.Text = ex.Message; }
				finally { if (!create.IsDisposed) create.Enabled = true; }
			};
			p.Controls.Add(create); f.ShowDialog(this);
		}
	}
	// Mono'da ServiceController.GetServices() desteklenmez: orada kurulu hizmet yok sayılır.
	static bool SysaNixServiceInstalled()
	{
		// The service name must match "SysaNix" exactly. Only NotImplementedException is turned
		// into false; other errors reach the caller.
		try { return ServiceController.GetServices().Any(x => x.ServiceName == "SysaNix"); }
		catch (NotImplementedException) { return false; }
	}
}
