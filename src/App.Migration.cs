/*
 * Rebuilds the active tab, runs the migration backup pages and the account recovery dialog,
 * confirms backup restores, fills the touch catalog for the sales basket, edits scale barcode
 * rules and records sales returns. RefreshCurrent picks the page to redraw from the selected tab's
 * Tag object or, failing that, its title text. The migration and recovery dialogs keep their input
 * controls in scope objects, whose handlers read the field values when a button is clicked.
 * ConfirmRestore records the session and data state before showing ShowRestoreReview and compares
 * it again after the user confirms. Catalog, scale and return screens read data.Items, products
 * and data.Entries and save changes through Commit or CommitTrade.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
internal partial class App : Form {
    /// <summary>
    /// With a remote session, data is reloaded first; if that fails the error is shown and the
    /// method returns, so no page is redrawn from the old data.
    /// </summary>
    void RefreshCurrent() {
        if (remote != null) {
            try { LoadRemote(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); return; }
        }
        if (tabs.SelectedTab == null) return;
        // Typed Tag references are tested before the title text, and each match returns, so
        // exactly one page is rebuilt; daily and material pages are not wrapped in try, so their
        // exceptions reach the caller.
        var daily = tabs.SelectedTab.Tag as DailyPageReference; if (daily != null) { DailyOverviewPage(daily.Day); return; }
        // Capacity errors go through ShowOperationProblem and history errors through a captioned
        // MessageBox, and either way the method then returns.
        var capacity = tabs.SelectedTab.Tag as CapacityPageReference; if (capacity != null) { try { ShowCapacityPlan(capacity.Request); } catch (Exception ex) { ShowOperationProblem(ex.Message, "Kapasite yenileme", false); } return; }
        var material = tabs.SelectedTab.Tag as MaterialPlanningPageReference; if (material != null) { ShowMultiLevelPlan(material.Job); return; }
        var history = tabs.SelectedTab.Tag as HistoryPageReference; if (history != null) { try { ShowDocumentHistory(history.Key); } catch (Exception ex) { MessageBox.Show(ex.Message, "Belge geçmişi"); } return; }
        string page = tabs.SelectedTab.Text;
        // Title matches are exact, case-sensitive string comparisons against the fixed page
        // titles.
        if(page=="Çalışma masası")Home(); else if(page=="KDV hesaplama")TaxCalculator();
        else if(page=="Hesap hareket özeti")LedgerView();
        else if(page=="Format ve bilgisayar taşıma yedeği")MigrationPage();
        else if(page=="Veri yedekleme")BackupView();
        else if(page=="E-belge gönderim kuyruğu")EDeliveryServerPage();
        else if(page=="Kayıtlı işlem belgeleri")RecordedDocuments();
        else if(page=="Yazıcı ve belge ayarları")Devices();
        else if(page=="İşletme ayarları")LiveSetup();
        else if(page.StartsWith("Servis / ")){string id=page.Substring("Servis / ".Length);if(data.Services.Any(x=>x.Id==id))ServiceDetails(id);else Service();}
        else if(page.StartsWith("Malzeme ihtiyacı / ")){string id=page.Substring("Malzeme ihtiyacı / ".Length);if(data.ProductionJobs.Any(x=>x.Id==id))ProductionNeeds(id);else ProductionPage();}
        else if(page.StartsWith("Ekstre / ")){string id=page.Substring("Ekstre / ".Length);PartyCard c=data.Parties.Find(x=>x.Id==id);if(c!=null)PartyStatement(c);}
        else LiveNavigate(page);
    }
    void InspectMigrationBackup() {
        using (var dialog = Editor("Taşıma yedeğini incele")) {
            var p = Flow(dialog, true); var password = Field(p, "Taşıma yedeği parolası", ""); password.UseSystemPasswordChar = true;
            p.Controls.Add(L("", 11));
            // The scope holds the password TextBox itself, not its text, so VerifyBackup reads
            // whatever was typed at click time.
            var verify = new BackupVerifyScope { dialogScope = new BackupDialogScope { dialog = dialog }, password = password };
            p.Controls.Add(Btn("Yedek dosyasını seç ve doğrula", verify.VerifyBackup, true));
            dialog.ShowDialog(this);
        }
    }
    void MigrationPage() {
        // Only a remote session whose role is exactly "Yönetici" may open this page; local use or
        // any other role gets a message and no page.
        if (remote == null || remote.Role != "Yönetici") { MessageBox.Show("Tam taşıma yönetici hesabı gerektirir."); return; }
        var p = Page("Format ve bilgisayar taşıma yedeği"); p.Controls.Add(L("", 17)); p.Controls.Add(L("", 11));
        var current = Field(p, "Mevcut yönetici parolanız", ""); current.UseSystemPasswordChar = true;
        var mfa = Field(p, "İkinci doğrulama / kurtarma kodu (etkinse)", ""); mfa.UseSystemPasswordChar = true;
        var password = Field(p, "Taşıma dosyası parolası (en az 16 karakter)", ""); password.UseSystemPasswordChar = true;
        var repeat = Field(p, "Taşıma parolası tekrar", ""); repeat.UseSystemPasswordChar = true;
        var synced = new CheckBox { Text = "Tüm terminallerin çevrimdışı işlemleri eşitlendi; işlem sonuçları doğrulandı.", AutoSize = true }; p.Controls.Add(synced);
        var status = L("", 11); p.Controls.Add(status);
        // All inputs go into one MigrationScope, so export and import read the same password,
        // repeat, MFA and checkbox controls and write to the same status label.
        var scope = new MigrationScope { app = this, current = current, mfa = mfa, password = password, repeat = repeat, synced = synced, status = status };
        // The empty delegate given to Btn does nothing; the real handler is attached only after
        // the button is stored in scope.save, so the scope already holds its own button when a
        // click arrives.
        Button save = Btn("Tam yedeği dosyaya kaydet", delegate { }, true); scope.save = save; save.Click += scope.MigrationExport;
        p.Controls.Add(save);
        // Same order as the save button: store the button in scope.load, then attach
        // MigrationImport.
        Button load = Btn("Yeni boş kurulumda tam yedeği yükle", delegate { }, false); scope.load = load; load.Click += scope.MigrationImport;
        p.Controls.Add(load);
        p.Controls.Add(Btn("Taşıma yedeğini incele", InspectMigrationBackup, false));
        p.Controls.Add(L("", 10));
    }
    void AccountRecoveryDialog(ConnectionProfile profile, string account) {
        using (var dialog = Editor("Yetkili hesap kurtarma")) {
            var p = Flow(dialog, true); p.Controls.Add(L("", 11));
            // The user field starts with the given account name but can be edited before a request
            // is made.
            var user = Field(p, "Kullanıcı adı", account);
            var next = Field(p, "Yeni parola (en az 12 karakter)", ""); next.UseSystemPasswordChar = true;
            var again = Field(p, "Yeni parola tekrar", ""); again.UseSystemPasswordChar = true;
            var info = L("", 11); p.Controls.Add(info);
            // Both recovery buttons share this one scope, so creating the request and loading the
            // signed permit use the same profile, fields, info label and dialog.
            var scope = new AccountRecoveryScope { profile = profile, user = user, next = next, again = again, info = info, dialog = dialog };
            p.Controls.Add(Btn("Kurtarma talebi oluştur", scope.BeginRecovery, true));
            p.Controls.Add(Btn("İmzalı kurtarma iznini yükle", scope.CompleteRecovery, false));
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Returns true only when the dialog closes with OK and the acknowledgement box is still
    /// checked; closing, Escape or "Geri dön" return false.
    /// </summary>
    bool ShowRestoreReview(RestoreReview review) {
        using (Form dialog = new Form {
            Text = "Yedeği geri yüklemeden önce kontrol edin", Size = new Size(930, 760),
            MinimumSize = new Size(800, 680), StartPosition = FormStartPosition.CenterParent,
            Font = Font, BackColor = bg
        }) {
            TableLayoutPanel layout = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18)
            };
            dialog.Controls.Add(layout);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Rows: summary at a fixed 125 px, counts grid taking all remaining height, notice at
            // 150 px and footer at 75 px.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 125f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 75f));

            TextBox summary = new TextBox {
                Name = "restoreReviewSummary", ReadOnly = true, Multiline = true,
                Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical,
                Text = "Kaynak: " + review.Source
                    + "\r\nŞimdiki işletme: " + review.BusinessBefore
                    + "\r\nYedekteki işletme: " + review.BusinessAfter
                    + "\r\nYedek zamanı: " + (review.CreatedUtc.HasValue
                        ? review.CreatedUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR"))
                        : "Bu dosyada belirtilmemiş — dosyanın değiştirilme tarihi yedek zamanı sayılmaz.")
                    + "\r\nBu işlem birleştirme yapmaz; mevcut işletme içeriğini seçilen yedeğe döndürür."
            };
            layout.Controls.Add(summary, 0, 0);

            DataGridView counts = Table(new[] { "Kayıt grubu", "Şimdi", "Yedekte / yüklemeden sonra" }, 300);
            counts.Name = "restoreReviewCounts"; counts.Dock = DockStyle.Fill;
            // One grid row per count group, showing the current value beside the value after
            // restore.
            foreach (RestoreReviewCount count in review.Counts) counts.Rows.Add(count.Name, count.Before, count.After);
            layout.Controls.Add(counts, 0, 1);

            TextBox notice = new TextBox {
                Name = "restoreReviewNotice", ReadOnly = true, Multiline = true, Dock = DockStyle.Fill,
                ScrollBars = ScrollBars.Vertical,
                Text = "Henüz geri yükleme yapılmadı. Sayıların aynı olması içeriğin aynı olduğu anlamına gelmez. Yedekte olmayan sonraki kayıtlar bu işletme görünümünden çıkar; yedekle mevcut kayıtlar birleştirilmez. Açık sepet kapanır.\r\nSunucuda geri yükleme öncesi kurtarma kopyası, yerel denemede mevcut dosyanın .bak kopyası korunur. Harici doğrulanmış tam yedeğin yerini tutmaz.\r\nBu işletme yedeği kullanıcı/parola/MFA/lisansı taşımaz; yeni bilgisayara tam geçiş için .ytmove kullanın. Diğer terminallerdeki çevrimdışı kuyruklar bu dosyada yoktur: bekleyen işlemleri önce eşitleyin/doğrulayın. Gerçek banka/POS ödemeleri geri alınmaz."
            };
            layout.Controls.Add(notice, 0, 2);

            FlowLayoutPanel footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            CheckBox acknowledge = new CheckBox {
                Name = "restoreReviewAcknowledge", Text = "Yedekte olmayan sonraki kayıtların değişeceğini anladım; tüm terminallerin bekleyen işlemlerini kontrol ettim.",
                AutoSize = true, MaximumSize = new Size(730, 0)
            };
            footer.Controls.Add(acknowledge);
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true };
            Button back = new Button { Text = "Geri dön", AutoSize = true, DialogResult = DialogResult.Cancel };
            Button confirm = new Button { Text = "Onayla ve yedeği geri yükle", AutoSize = true, Enabled = false, DialogResult = DialogResult.OK };
            // Confirm starts disabled and follows the checkbox both ways, so unchecking it
            // disables confirm again.
            acknowledge.CheckedChanged += delegate { confirm.Enabled = acknowledge.Checked; };
            actions.Controls.Add(back); actions.Controls.Add(confirm);
            footer.Controls.Add(actions);
            layout.Controls.Add(footer, 0, 3);
            // CancelButton maps Escape to "Geri dön", which returns Cancel.
            dialog.CancelButton = back;
            // Once shown, the summary is scrolled to its first line and focus goes to the checkbox
            // rather than the confirm button.
            dialog.Shown += delegate { summary.SelectionStart = 0; summary.ScrollToCaret(); acknowledge.Focus(); };
            // The checkbox is tested again here, so OK alone is not enough for a true result.
            return dialog.ShowDialog(this) == DialogResult.OK && acknowledge.Checked;
        }
    }

    /// <summary>
    /// Returns null when the user backs out, the accepted review when nothing changed meanwhile,
    /// and throws when a pending operation exists or the session or data changed during review.
    /// </summary>
    RestoreReview ConfirmRestore(BusinessData imported, string source, DateTime? created) {
        // The session reference, business name, hash of the encoded profile and revision are
        // recorded before the dialog so they can be compared after it; without a session the
        // revision is 0.
        BusinessClient expectedRemote = remote;
        string expectedBusiness = expectedRemote == null ? null : expectedRemote.Name;
        string expectedRoute = expectedRemote == null ? null : WireJson.Hash(WireJson.Encode(expectedRemote.Profile));
        long expectedRevision = expectedRemote == null ? 0 : expectedRemote.Current.Revision;
        // A waiting pending file blocks restore only when a remote session exists.
        if (expectedRemote != null && File.Exists(pendingFile)) {
            throw new InvalidOperationException("Önce bekleyen işlemi doğrulayın.");
        }
        RestoreReview review = RestoreReview.Prepare(
            data, imported, CurrentTradeRole, expectedRevision, source, created);
        if (!ShowRestoreReview(review)) return null;
        // The review waits on the user, so every recorded value is checked again: same session
        // object, name, profile hash, no pending file, and review.Matches against current data,
        // role and revision.
        if (!ReferenceEquals(remote, expectedRemote)
            || (expectedRemote != null && (expectedBusiness != expectedRemote.Name
                || expectedRoute != WireJson.Hash(WireJson.Encode(expectedRemote.Profile))
                || File.Exists(pendingFile)))
            || !review.Matches(data, CurrentTradeRole,
                expectedRemote == null ? 0 : expectedRemote.Current.Revision))
            throw new InvalidOperationException(
                "Yedek özeti sonrasında kayıtlar veya oturum değişti. Güncel verilerle yeniden inceleyin.");
        return review;
    }
    void InstallTouchCatalog(FlowLayoutPanel bottom, TextBox barcode) {
        bottom.Controls.Add(Btn("Canlı teraziden miktar al", ScaleBasketWeight, false));
        bottom.Controls.Add(Btn("Seri / lot seç", delegate { if (basket.Count > 0) EditBasketTracking(barcode); else MessageBox.Show("Önce ürün ekleyin."); }, false));
        bottom.Controls.Add(Btn("Miktarı düzenle", delegate { if (basket.Count > 0) EditBasketQuantity(barcode); else MessageBox.Show("Düzenlenecek ürün yok."); }, false));
        ComboBox filter = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, Name = "touchCategory" };
        filter.Items.Add("Tüm gruplar");
        // Blank categories become "(Grupsuz)", others are trimmed; the distinct names are sorted
        // and listed after "Tüm gruplar".
        foreach (string group in data.Items.Select(delegate(ItemCard x) { return string.IsNullOrWhiteSpace(x.Category) ? "(Grupsuz)" : x.Category.Trim(); }).Distinct().OrderBy(delegate(string x) { return x; })) filter.Items.Add(group);
        filter.SelectedIndex = 0; bottom.Controls.Add(filter);
        TextBox search = Input(""); search.Name = "touchSearch"; search.Width = 190; bottom.Controls.Add(search);
        FlowLayoutPanel catalog = new FlowLayoutPanel { Width = 1040, Height = 105, AutoScroll = true, WrapContents = true, Name = "touchCatalog" };
        bottom.Controls.Add(catalog);
        // Dokunmatik katalog, satış ekranının Merkez stoğunu (products) gösterir.
        Func<ItemCard, decimal> onHand = delegate(ItemCard x) { Product p = products.FirstOrDefault(y => y.Id == x.Id); return p == null ? 0 : p.Stock; };
        Action fill = delegate {
            catalog.SuspendLayout();
            // Old buttons are disposed before Clear, because Clear only removes them from the
            // panel.
            foreach (Control old in catalog.Controls.Cast<Control>().ToList()) old.Dispose();
            catalog.Controls.Clear();
            // Index 0 ("Tüm gruplar") gives an empty group, meaning no group filter; the search is
            // trimmed and lower-cased with invariant culture.
            string text = search.Text.Trim().ToLowerInvariant(); string group = filter.SelectedIndex <= 0 ? "" : filter.SelectedItem.ToString();
            int shown = 0;
            foreach (ItemCard card in data.Items.Where(delegate(ItemCard x) {
                string itemGroup = string.IsNullOrWhiteSpace(x.Category) ? "(Grupsuz)" : x.Category.Trim();
                // Shown items are not service-only, have stock above 0, match the group and
                // contain the search text in the name or the barcode, with a null barcode treated
                // as empty.
                return !x.ServiceOnly && onHand(x) > 0 && (group.Length == 0 || itemGroup == group) &&
                    (text.Length == 0 || x.Name.ToLowerInvariant().Contains(text) || (x.Barcode ?? "").ToLowerInvariant().Contains(text));
            })) {
                // The check runs before each button is built, so at most 160 buttons appear: the
                // 161st match sees shown at 160 and stops the loop.
                if (shown++ >= 160) break;
                // Each button finds its product by id when clicked and adds a quantity of 1 to the
                // basket.
                Button b = Btn(card.Name + "\r\n" + onHand(card).ToString("0.##") + " " + card.Unit, delegate { AddQuantity(products.First(x => x.Id == card.Id), 1); }, false); b.Width = 105; b.Height = 48;
                catalog.Controls.Add(b);
            }
            catalog.ResumeLayout(true);
        };
        // Filter and search changes both rebuild the catalog, and fill runs once here so it is
        // filled before any change.
        filter.SelectedIndexChanged += delegate { fill(); }; search.TextChanged += delegate { fill(); }; fill();
        RememberChoice("retail-category", filter); RememberText("retail-search", search);
        bottom.Controls.Add(L("", 9));
    }
    void ScaleBarcodePage() {
        var p = Page("Terazi barkod ayarları");
        p.Controls.Add(Btn("Canlı terazi bağlantısı", delegate { ShowLiveScale(null, null); }, true));
        p.Controls.Add(L("Sahte ağırlık yok; okunamayan barkod kaydedilmez.", 12));
        p.Controls.Add(L("Örnek: 21 + 00123 + 02500 + kontrol rakamı, 250 gram ve ürün 00123.", 10));
        DataGridView g = Table(new[]{"Önek","Ad","Miktar böleni","Ürün kodu","Stok kodu","Ürün"}, 320);
        // A rule with no product mappings gets one row with empty code columns; otherwise one row
        // per mapping, with the key as product code and the value as stock id.
        foreach (ScaleBarcodeRule r in data.ScaleRules) if (r.Products.Count == 0) g.Rows.Add(r.Prefix,r.Name,r.Divisor,"","","");
            else foreach (KeyValuePair<string,string> x in r.Products) g.Rows.Add(r.Prefix,r.Name,r.Divisor,x.Key,x.Value,data.Items.First(z=>z.Id==x.Value).Name);
        p.Controls.Add(g);
        // The divisor comes from the fixed choices 100, 10 or 1, parsed with invariant culture;
        // after a successful Commit the dialog returns OK and the page is rebuilt to show the new
        // rule.
        p.Controls.Add(Btn("Barkod biçimi ekle", delegate { using(Form d=Editor("Miktarlı barkod biçimi")){FlowLayoutPanel q=Flow(d,true);var prefix=Field(q,"İki rakamlı önek (ör. 21)","21");var name=Field(q,"Ad","Miktarlı etiket");var divisor=Select(q,"Miktar böleni",new[]{"100","10","1"});q.Controls.Add(L("",10));q.Controls.Add(Btn("Kaydet",delegate{if(Commit(()=>data.AddScaleRule(prefix.Text.Trim(),name.Text.Trim(),int.Parse(divisor.Text,System.Globalization.CultureInfo.InvariantCulture)))){MessageBox.Show("Kaydedildi.");d.DialogResult=DialogResult.OK;}},true));if(d.ShowDialog(this)==DialogResult.OK)ScaleBarcodePage();}},true));
        // Mapping needs at least one rule. The product code is trimmed but stays a string, so
        // leading zeros are kept, and only items that are not service-only are offered.
        p.Controls.Add(Btn("Terazi ürün kodunu eşleştir", delegate { if(data.ScaleRules.Count==0)MessageBox.Show("Önce barkod biçimi ekleyin."); else using(Form d=Editor("Terazi ürün kodu")){FlowLayoutPanel q=Flow(d,true);var prefix=Select(q,"Önek",data.ScaleRules.Select(x=>x.Prefix).ToArray());var product=Field(q,"Beş rakamlı ürün kodu (başındaki sıfırlar korunur)","");var item=Select(q,"Stok kartı",data.Items.Where(x=>!x.ServiceOnly).Select(x=>x.Id+" | "+x.Name).ToArray());q.Controls.Add(Btn("Eşleştirmeyi kaydet",delegate{if(Commit(()=>data.MapScaleProduct(prefix.Text,product.Text.Trim(),Key(item)))){MessageBox.Show("Kaydedildi.");d.DialogResult=DialogResult.OK;}},true));if(d.ShowDialog(this)==DialogResult.OK)ScaleBarcodePage();}},false));
        // Only decodes and looks up the item, with no Commit; decode errors and unknown items are
        // caught and shown in the result label, and a missing unit shows as "Adet".
        p.Controls.Add(Btn("Etiketi işlem yapmadan dene", delegate { using(Form d=Editor("Barkod denemesi / kayıt yapılmaz")){FlowLayoutPanel q=Flow(d,true);var x=Field(q,"Barkod","");var r=L("",12);q.Controls.Add(r);q.Controls.Add(Btn("Çözümle",delegate{try{var scanned=data.DecodeBarcode(x.Text);var it=data.Items.First(z=>z.Id==scanned.Item);r.Text=(scanned.Encoded?"Terazi barkodu":"Ürün barkodu")+"\r\nÜrün: "+it.Name+" ("+it.Id+")\r\nMiktar: "+scanned.Qty.ToString("0.##")+" "+(it.Unit??"Adet");}catch(Exception ex){r.Text=ex.Message;}},false));d.ShowDialog(this);}},false));
        // The CSV is written with a UTF-8 byte order mark, and write errors are shown in a message
        // box.
        p.Controls.Add(Btn("CSV dışa aktar",delegate{SaveFileDialog d=new SaveFileDialog{Filter=Resources.CsvFilter,FileName="teraziden_okunan_barkod_kayitlari.csv",DefaultExt="csv"};if(d.ShowDialog()==DialogResult.OK)try{WriteTextFileAtomic(d.FileName,data.ScaleBarcodeCsv(),new System.Text.UTF8Encoding(true));MessageBox.Show("Dışa aktarıldı.");}catch(Exception ex){MessageBox.Show(ex.Message);}},false));
    }

    /// <summary>
    /// LivePay and SplitPayment both end in SplitPaymentWithMode with mode 0.
    /// </summary>
    void LivePay() { SplitPayment(); }
    void ReturnList() {
        var p=Page("Satış iadeleri");p.Controls.Add(L("Stoğu ve fiş satırı bir kez artırır; iade toplamı orijinal kayıdı aşamaz.",12));
        var g=Table(new[]{"Kimlik","Tarih","Ürün","Satılan","İade edilebilir","Genel tutar"},330);
        // Only sales that are not cancelled are listed, each with its remaining returnable
        // quantity; the first column holds the id used by the return button.
        foreach(var s in data.Entries.Where(x=>!x.Cancelled&&x.Type=="Satış")){ItemCard c=data.Items.First(z=>z.Id==s.Item);g.Rows.Add(s.Id,s.Date.ToString("dd.MM.yyyy"),c.Name,s.Qty,data.RemainingReturn(s.Id),s.Amount.ToString("N2"));}
        // With no row selected the button does nothing.
        p.Controls.Add(g);p.Controls.Add(Btn("Seçili satıştan iade oluştur",delegate{if(g.SelectedRows.Count>0)ReturnEditor(g.SelectedRows[0].Cells[0].Value.ToString());},true));p.Controls.Add(L("Nakit iadesinde kayıt anı kasanız yeterli olmalıdır.",10));
    }
    void ReturnEditor(string id) {
        // First throws if the id is missing, cancelled or not a sale, so a stale list row cannot
        // open the editor.
        Entry source=data.Entries.First(x=>x.Id==id && !x.Cancelled && x.Type=="Satış");
        // A sale that is already fully returned (remaining 0 or less) stops here with a message.
        decimal max=data.RemainingReturn(id); if(max<=0){MessageBox.Show("Bu satışın tamamı iade edilmiş.");return;}
        // Quantity is limited to 0.01 up to the remaining amount and starts at that maximum; a
        // mode text containing "nakit" sets the cash refund flag. If CommitTrade fails the dialog
        // stays open; on success the list is rebuilt before the dialog closes.
        using(Form d=Editor("Satış iadesi")){FlowLayoutPanel p=Flow(d,true);p.Controls.Add(L(data.Items.First(x=>x.Id==source.Item).Name,18));var q=Number(p,"İade miktarı",max,.01m,max);var trace=TraceFields(p,source.Item,source.Tracking);var mode=Select(p,"İade şekli",new[]{"Cari hesaba işle (para ödenmez)","Cari alacağı kadar nakit geri ödeme yapıldı"});var note=Field(p,"İade açıklaması","");p.Controls.Add(Btn("İadeyi kaydet",delegate{if(!CommitTrade("Satış iadesi ve varsa nakit geri ödeme",next=>next.AddReturn(id,q.Value,trace(),note.Text,mode.Text.Contains("nakit"))))return;MessageBox.Show("İade kaydedildi.");d.DialogResult=DialogResult.OK;ReturnList();},true));d.ShowDialog(this);}
    }
    void SplitPayment() {
        SplitPaymentWithMode(0);
    }
}
