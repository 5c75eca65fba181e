using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
internal partial class App : Form {
    void RefreshCurrent() {
        if (remote != null) {
            try { LoadRemote(); }
            catch (Exception ex) { MessageBox.Show(ex.Message); return; }
        }
        if (tabs.SelectedTab == null) return;
        var daily = tabs.SelectedTab.Tag as DailyPageReference; if (daily != null) { DailyOverviewPage(daily.Day); return; }
        var capacity = tabs.SelectedTab.Tag as CapacityPageReference; if (capacity != null) { try { ShowCapacityPlan(capacity.Request); } catch (Exception ex) { ShowOperationProblem(ex.Message, "Kapasite yenileme", false); } return; }
        var material = tabs.SelectedTab.Tag as MaterialPlanningPageReference; if (material != null) { ShowMultiLevelPlan(material.Job); return; }
        var history = tabs.SelectedTab.Tag as HistoryPageReference; if (history != null) { try { ShowDocumentHistory(history.Key); } catch (Exception ex) { MessageBox.Show(ex.Message, "Belge geçmişi"); } return; }
        string page = tabs.SelectedTab.Text;
        if(page=="Çalışma masası")Home(); else if(page=="KDV hesaplama")TaxCalculator();
        else if(page=="Hesap hareket özeti")LedgerView();
        else if(page=="Format ve bilgisayar taşıma yedeği")MigrationPage();
        else if(page=="Veri yedekleme")BackupView();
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
            p.Controls.Add(Btn("Yedek dosyasını seç ve doğrula", delegate {
                using (OpenFileDialog o = new OpenFileDialog { Filter = "İş Defteri yedekleri|*.ytbak;*.ytmove|Tüm dosyalar|*.*" }) {
                    if (o.ShowDialog() != DialogResult.OK) return;
                    string created, summary;
                    if (!BusinessData.InspectUserBackup(o.FileName, UsEnvelopePassword(password.Text), out created, out summary)) throw new InvalidOperationException("Yedek parolasıyla çözülemedi ya da dosya bozulmuş.");
                    var report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = "Şifre ve bütünlük doğrulandı.\r\nKayıt zamanı: " + created + "\r\n" + summary + "\r\nGeri yükleme: yönetici hesabı + ikinci doğrulama + “geri yükle” yazarak onay.\r\nDeğiştirilmiş bilgisayarda eski şifre/lisans/ortam başvurusu varsa kopyadan yükleyin; bu dosyanın lisans/cihaz eşlemesini değiştirdiğine güvenmeyin." };
                    using (var viewer = new Form { Text = "Doğrulanmış taşıma yedeği", Size = new Size(760, 620), StartPosition = FormStartPosition.CenterParent, BackColor = bg, Font = this.Font }) { viewer.Controls.Add(report); viewer.ShowDialog(this); }
                }
            }, true));
            dialog.ShowDialog(this);
        }
    }
    void MigrationPage() {
        if (remote == null || remote.Role != "Yönetici") { MessageBox.Show("Tam taşıma yönetici hesabı gerektirir."); return; }
        var p = Page("Format ve bilgisayar taşıma yedeği"); p.Controls.Add(L("", 17)); p.Controls.Add(L("", 11));
        var current = Field(p, "Mevcut yönetici parolanız", ""); current.UseSystemPasswordChar = true;
        var mfa = Field(p, "İkinci doğrulama / kurtarma kodu (etkinse)", ""); mfa.UseSystemPasswordChar = true;
        var password = Field(p, "Taşıma dosyası parolası (en az 16 karakter)", ""); password.UseSystemPasswordChar = true;
        var repeat = Field(p, "Taşıma parolası tekrar", ""); repeat.UseSystemPasswordChar = true;
        var synced = new CheckBox { Text = "Tüm terminallerin çevrimdışı işlemleri eşitlendi; işlem sonuçları doğrulandı.", AutoSize = true }; p.Controls.Add(synced);
        var status = L("", 11); p.Controls.Add(status);
        Button save = Btn("Tam yedeği dosyaya kaydet", delegate { }, true); save.Click += async delegate {
            if (!synced.Checked || password.Text.Length < 16 || password.Text != repeat.Text) { MessageBox.Show("Tüm terminalleri eşitleyip en az 16 karakterli iki aynı taşıma parolasını girin."); return; }
            var dialog = new SaveFileDialog { Filter = Resources.MigrationFilter, DefaultExt = "ytmove", FileName = "is_defteri_tam_gecis.ytmove" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            ToggleBusy(true); status.Text = "Tam ve doğrulanmış işletme ortamı sunucudan çekiliyor…";
            try {
                Application.DoEvents();
                var result = await Remote(false).DownloadCompleteTransferAsync(current.Text, mfa.Text);
                byte[] envelope = null;
                try {
                    status.Text = "İmzalı tam yedek şifreleniyor…"; Application.DoEvents();
                    envelope = result.PackageForProtectedFile(UsEnvelopePassword(password.Text));
                    status.Text = "Dosya güvenli olarak kaydediliyor…"; Application.DoEvents();
                    BusinessData.WriteUserBackup(dialog.FileName, envelope);
                } finally { if (envelope != null) Array.Clear(envelope, 0, envelope.Length); result.Wipe(); }
                status.Text = "Tam yedek kaydedildi: " + Path.GetFileName(dialog.FileName) + ". Her iki parola kopyaları silindi."; MessageBox.Show("Dosya uzak tam yedekle aynı ve geri okundu. Satış/lisans sayıları doğrulanmadan başka bilgisayarda açmayın.");
            } catch (Exception ex) { status.Text = "Kaydedilmedi: " + ex.Message; MessageBox.Show(ex.Message); } finally { password.Text = ""; repeat.Text = ""; current.Text = ""; mfa.Text = ""; GC.Collect(); GC.WaitForPendingFinalizers(); ToggleBusy(false); }
        };
        p.Controls.Add(save);
        Button load = Btn("Yeni boş kurulumda tam yedeği yükle", delegate { }, false); load.Click += async delegate {
            using (var dialog = new OpenFileDialog { Filter = Resources.MigrationFilter }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                int version;
                if (!BusinessData.InspectUserBackup(dialog.FileName, UsEnvelopePassword(password.Text), out version, true) || version != 2) { MessageBox.Show("Bu dosya yeni format tam taşıma yedeği değil."); return; }
                var choice = MessageBox.Show("Boş bir yedek sunucusuna yalnız şifrelenmiş tam yedek yüklenir. Hedef sistemde ayrı yönetici, ikinci doğrulama, sağlık denetimi ve yedek planı kurulmalıdır. Çoğaltma/geri dönüş dosyası aynı parola var olduğu sürece dış sunucularda korunmalıdır. Eski çevrimdışı terminaller yeni sunucuya bağlanmamalıdır. Bu çoğaltma iznini güçlü parola, ikinci doğrulama, otomatik yedek planı ve açık lisanslandırma mutabakatıyla verdiğinizi onaylıyor musunuz?", "Yedek yükleme", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (choice != DialogResult.OK) return;
                status.Text = "Şifre ve tüm eşitleme teklifleri doğrulanıyor…"; save.Enabled = load.Enabled = false; Application.DoEvents();
                try {
                    var replacement = await Remote(false).RestoreUserBackupAsync(dialog.FileName, UsEnvelopePassword(password.Text), current.Text);
                    var c = remote; if (c == null) return;
                    data.Licenses.Clear();
                    foreach (var x in replacement.Licenses) data.Licenses.Add(x);
                    Settle(c, null); Audit("Tam taşıma yedeği geri yüklendi");
                    status.Text = "Tam taşıma yedeği yüklendi. Hedef bilgisayarda yeniden açın/yönetici oturumu açın; önceki ana/çoğaltma oturumları otomatik sonlandırılır."; RefreshCurrent();
                } catch (ConflictException) {
                    ApplyRemote(Remote(false).Pull());
                    if (File.Exists(pendingFile)) { QueuedOperation queued; SyncDiagnostics unfinished; if (QueueStore.TryInspect(pendingFile, out queued, out unfinished)) queued.Wipe(); File.Delete(pendingFile); }
                    status.Text = "Yükleme sırasında yeni çevrimiçi hareket oluştu; güncel veriler alındı ve eski bekleyen taşıma işlemi iptal edildi. Yedeği yeniden inceleyip yükleyin.";
                    RefreshCurrent();
                } catch (Exception ex) { status.Text = ex.Message; MessageBox.Show(ex.Message); }
                finally { password.Text = ""; current.Text = ""; mfa.Text = ""; save.Enabled = load.Enabled = true; }
            }
        };
        p.Controls.Add(load);
        p.Controls.Add(Btn("Taşıma yedeğini incele", InspectMigrationBackup, false));
        p.Controls.Add(L("", 10));
    }
    void AccountRecoveryDialog(ConnectionProfile profile, string account) {
        using (var dialog = Editor("Yetkili hesap kurtarma")) {
            var p = Flow(dialog, true); p.Controls.Add(L("", 11));
            var user = Field(p, "Kullanıcı adı", account);
            var next = Field(p, "Yeni parola (en az 12 karakter)", ""); next.UseSystemPasswordChar = true;
            var again = Field(p, "Yeni parola tekrar", ""); again.UseSystemPasswordChar = true;
            var info = L("", 11); p.Controls.Add(info);
            p.Controls.Add(Btn("Kurtarma talebi oluştur", async delegate {
                if (next.Text.Length < 12 || next.Text != again.Text) { MessageBox.Show("Geçerli iki parola girin."); return; }
                ToggleBusy(true);
                try { byte[] request = await new BusinessClient(profile).CreatePasswordRecoveryAuthorityRequestAsync(user.Text); Clipboard.SetText(ApproximateBase64(request)); info.Text = "Sunucunun imzalamadığı yetkisiz kurtarma talebi kopyalandı. Donanım anahtarı taşıyan yönetici cihazınızda aşağıdaki imza aracına gönderin."; } catch (Exception ex) { MessageBox.Show(ex.Message); }
                finally { ToggleBusy(false); }
            }, true));
            p.Controls.Add(Btn("İmzalı kurtarma iznini yükle", async delegate {
                string authority = Tool("yon-yetki");
                if (authority.Length == 0) authority = Tool("yon-yetki.exe");
                if (next.Text != again.Text) { MessageBox.Show("Parolalar eşleşmiyor."); return; }
                ToggleBusy(true);
                try {
                    await new BusinessClient(profile).ResetPasswordWithRecoveryAuthorityAsync(user.Text, next.Text, authority);
                    MessageBox.Show("Parola değişti; bu yönetici için önceki TOTP kodu artık geçerli değil. Yeni TOTP için ikinci ve mevcut üçüncü passkey'i de taşıyan ek bir yetkili iznini de üretin.");
                    dialog.DialogResult = DialogResult.OK;
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
                finally { ToggleBusy(false); }
            }, false));
            dialog.ShowDialog(this);
        }
    }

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
            acknowledge.CheckedChanged += delegate { confirm.Enabled = acknowledge.Checked; };
            actions.Controls.Add(back); actions.Controls.Add(confirm);
            footer.Controls.Add(actions);
            layout.Controls.Add(footer, 0, 3);
            dialog.CancelButton = back;
            dialog.Shown += delegate { summary.SelectionStart = 0; summary.ScrollToCaret(); acknowledge.Focus(); };
            return dialog.ShowDialog(this) == DialogResult.OK && acknowledge.Checked;
        }
    }

    RestoreReview ConfirmRestore(BusinessData imported, string source, DateTime? created) {
        BusinessClient expectedRemote = remote;
        string expectedBusiness = expectedRemote == null ? null : expectedRemote.Name;
        string expectedRoute = expectedRemote == null ? null : WireJson.Hash(WireJson.Encode(expectedRemote.Profile));
        long expectedRevision = expectedRemote == null ? 0 : expectedRemote.Current.Revision;
        if (expectedRemote != null && File.Exists(pendingFile)) {
            throw new InvalidOperationException("Önce bekleyen işlemi doğrulayın.");
        }
        RestoreReview review = RestoreReview.Prepare(
            data, imported, CurrentTradeRole, expectedRevision, source, created);
        if (!ShowRestoreReview(review)) return null;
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
        bottom.Controls.Add(Btn("Seri / lot seç", delegate { if (basket.Count > 0) TraceDialog(basket[basket.Count - 1]); else MessageBox.Show("Önce ürün ekleyin."); }, false));
        bottom.Controls.Add(Btn("Miktarı düzenle", delegate { if (basket.Count > 0) QuantityDialog(); else MessageBox.Show("Düzenlenecek ürün yok."); }, false));
        ComboBox filter = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, Name = "touchCategory" };
        filter.Items.Add("Tüm gruplar");
        foreach (string group in data.Items.Select(delegate(ItemCard x) { return string.IsNullOrWhiteSpace(x.Category) ? "(Grupsuz)" : x.Category.Trim(); }).Distinct().OrderBy(delegate(string x) { return x; })) filter.Items.Add(group);
        filter.SelectedIndex = 0; bottom.Controls.Add(filter);
        TextBox search = Input(""); search.Name = "touchSearch"; search.Width = 190; bottom.Controls.Add(search);
        FlowLayoutPanel catalog = new FlowLayoutPanel { Width = 1040, Height = 105, AutoScroll = true, WrapContents = true, Name = "touchCatalog" };
        bottom.Controls.Add(catalog);
        Action fill = delegate {
            catalog.SuspendLayout();
            foreach (Control old in catalog.Controls.Cast<Control>().ToList()) old.Dispose();
            catalog.Controls.Clear();
            string text = search.Text.Trim().ToLowerInvariant(); string group = filter.SelectedIndex <= 0 ? "" : filter.SelectedItem.ToString();
            int shown = 0;
            foreach (ItemCard card in data.Items.Where(delegate(ItemCard x) {
                string itemGroup = string.IsNullOrWhiteSpace(x.Category) ? "(Grupsuz)" : x.Category.Trim();
                return !x.ServiceOnly && x.Quantity > 0 && (group.Length == 0 || itemGroup == group) &&
                    (text.Length == 0 || x.Name.ToLowerInvariant().Contains(text) || x.Abbreviation.ToLowerInvariant().Contains(text));
            })) {
                if (shown++ >= 160) break;
                Button b = Btn(card.Name + "\r\n" + card.Quantity + " " + card.Unit, delegate { AddBasket(card, 1); }, false); b.Width = 105; b.Height = 48;
                Color bd = colors.Get("retail-button", 6, Color.White); b.BackColor = bd; b.ForeColor = colors.Text(bd, 6); catalog.Controls.Add(b);
            }
            catalog.ResumeLayout(true);
        };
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
        foreach (ScaleBarcodeRule r in data.ScaleRules) if (r.Products.Count == 0) g.Rows.Add(r.Prefix,r.Name,r.Divisor,"","","");
            else foreach (KeyValuePair<string,string> x in r.Products) g.Rows.Add(r.Prefix,r.Name,r.Divisor,x.Key,x.Value,data.Items.First(z=>z.Id==x.Value).Name);
        p.Controls.Add(g);
        p.Controls.Add(Btn("Barkod biçimi ekle", delegate { using(Form d=Editor("Miktarlı barkod biçimi")){FlowLayoutPanel q=Flow(d,true);var prefix=Field(q,"İki rakamlı önek (ör. 21)","21");var name=Field(q,"Ad","Miktarlı etiket");var divisor=Select(q,"Miktar böleni",new[]{"100","10","1"});q.Controls.Add(L("",10));q.Controls.Add(Btn("Kaydet",delegate{try{var r=new ScaleBarcodeRule{Prefix=prefix.Text,Name=name.Text,Divisor=decimal.Parse(divisor.Text,System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))};data.UpsertScaleRule(r);Audit("Teraziden okunan barkod biçimi ayarlandı");Settle(remote,null);MessageBox.Show("Kaydedildi.");d.DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(ex.Message);}},true));d.ShowDialog(this);}},true));
        p.Controls.Add(Btn("Terazi ürün kodunu eşleştir", delegate { if(data.ScaleRules.Count==0)MessageBox.Show("Önce barkod biçimi ekleyin."); else using(Form d=Editor("Terazi ürün kodu")){FlowLayoutPanel q=Flow(d,true);var prefix=Select(q,"Önek",data.ScaleRules.Select(x=>x.Prefix).ToArray());var product=Field(q,"Beş rakamlı ürün kodu (başındaki sıfırlar korunur)","");var item=Select(q,"Stok kartı",data.Items.Where(x=>!x.ServiceOnly).Select(x=>x.Id+" | "+x.Name).ToArray());q.Controls.Add(Btn("Eşleştirmeyi kaydet",delegate{try{data.UpsertScaleProduct(prefix.Text,product.Text,item.Text.Contains("|")?item.Text.Substring(0,item.Text.IndexOf("|")).Trim():"");Audit("Terazi ürün kodu eklendi");Settle(remote,null);MessageBox.Show("Kaydedildi.");d.DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(ex.Message);}},true));d.ShowDialog(this);}},false));
        p.Controls.Add(Btn("Etiketi işlem yapmadan dene", delegate { using(Form d=Editor("Barkod denemesi / kayıt yapılmaz")){FlowLayoutPanel q=Flow(d,true);var x=Field(q,"Barkod","");var r=L("",12);q.Controls.Add(r);q.Controls.Add(Btn("Çözümle",delegate{try{ScaleBarcodeRule prefixRule;decimal code;decimal qty;decimal weight;decimal price;string product;int used;string text=data.TryResolveScaleBarcode(x.Text,out prefixRule,out code,out qty,out weight,out price,out product,out used)?"Önek "+prefixRule.Prefix+", "+code.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture)+" birim, ağırlık "+weight.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture)+", tutar "+price.ToString("N2")+(string.IsNullOrWhiteSpace(product)?" (eşleşme yok)":"\r\nÜrün: "+product):"Desteklenen terazi barkodu değil.";r.Text=text;}catch(Exception ex){r.Text=ex.Message;}},false));d.ShowDialog(this);}},false));
        p.Controls.Add(Btn("CSV dışa aktar",delegate{SaveFileDialog d=new SaveFileDialog{Filter=Resources.CsvFilter,FileName="teraziden_okunan_barkod_kayitlari.csv",DefaultExt="csv"};if(d.ShowDialog()==DialogResult.OK)try{WriteTextFileAtomic(d.FileName,data.ScaleBarcodeCsv(),UTF8LengthEncoding());MessageBox.Show("Dışa aktarıldı.");}catch(Exception ex){MessageBox.Show(ex.Message);}},false));
    }

    void LivePay() { SplitPayment(); }
    void ReturnList() {
        var p=Page("Satış iadeleri");p.Controls.Add(L("Stoğu ve fiş satırı bir kez artırır; iade toplamı orijinal kayıdı aşamaz.",12));
        var g=Table(new[]{"Kimlik","Tarih","Ürün","Satılan","İade edilebilir","Genel tutar"},330);
        foreach(var s in data.Entries.Where(x=>!x.Cancelled&&x.Type=="Satış")){ItemCard c=data.Items.First(z=>z.Id==s.ItemId);g.Rows.Add(s.Id,s.Date.ToString("dd.MM.yyyy"),c.Name,s.Qty,data.RemainingReturn(s.Id),s.Amount.ToString("N2"));}
        p.Controls.Add(g);p.Controls.Add(Btn("Seçili satıştan iade oluştur",delegate{if(g.SelectedRows.Count>0)ReturnEditor(g.SelectedRows[0].Cells[0].Value.ToString());},true));p.Controls.Add(L("Nakit iadesinde kayıt anı kasanız yeterli olmalıdır.",10));
    }
    void ReturnEditor(string id) {
        Entry source=data.Entries.First(x=>x.Id==id && !x.Cancelled && x.Type=="Satış");
        decimal max=data.RemainingReturn(id); if(max<=0){MessageBox.Show("Bu satışın tamamı iade edilmiş.");return;}
        using(Form d=Editor("Satış iadesi")){FlowLayoutPanel p=Flow(d,true);p.Controls.Add(L(data.Items.First(x=>x.Id==source.ItemId).Name,18));var q=Number(p,"İade miktarı",max,.01m,max);var trace=TraceFields(p,source.Item,source.Tracking);var mode=Select(p,"İade şekli",new[]{"Cari hesaba işle (para ödenmez)","Cari alacağı kadar nakit geri ödeme yapıldı"});var note=Field(p,"İade açıklaması","");p.Controls.Add(Btn("İadeyi kaydet",delegate{ToggleBusy(true);try{string tracking=TrackingFromFields(source.Item,trace.Text,trace.Expiry,trace.SerialLines);RunTransaction("Hareket",delegate{data.AddReturn(id,q.Value,(source.Item.TrackingMode=="Seri numarası"||source.Item.TrackingMode=="Lot")?tracking:"",note.Text,mode.Text.Contains("nakit"));});MessageBox.Show("İade kaydedildi.");d.DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(ex.Message);}finally{ToggleBusy(false);}},true));d.ShowDialog(this);}
    }
    void SplitPayment() {
        SplitPaymentWithMode(0);
    }
}
