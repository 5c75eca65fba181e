/*
 * Builds several of the main form's dialogs and screens. An import is prepared, shown for review
 * and then re-checked against the session before it is returned. A licence timer polls the server
 * and, once the licence is no longer usable, replaces the whole window with a locked page offering
 * renewal, backups and logout. A live scale dialog keeps its controls, settings and timers in one
 * session object, and a chosen basket line can take a weighed quantity. Small state objects carry
 * the controls each button handler needs, so the handlers can run after the building method has
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

internal partial class App : Form
{
    sealed partial class ImportReviewState
    {
        /// <summary>
        /// Set before the dialog is shown, because the Shown handler focuses it.
        /// </summary>
        internal Button back;
        /// <summary>
        /// Focuses the back button when the dialog opens, so a stray Enter or Space goes back to
        /// mapping instead of adding cards.
        /// </summary>
        internal void OnShown(object sender, EventArgs e) { back.Focus(); }
    }

    sealed partial class LockedBackupState
    {
        /// <summary>
        /// The form whose helpers the backup work uses; set when the state is built.
        /// </summary>
        internal App owner;
        internal Form dialog;
        /// <summary>
        /// The backup password box, read when the create button is pressed.
        /// </summary>
        internal TextBox password;

        // The body is the closure App.LockedBackupWork.
        internal void Create() { new LockedBackupWork { window = new BackupDialog { dialog = dialog }, password = password, owner = owner }.Create(); }
    }

    sealed partial class LockedMigrationState
    {
        internal App owner;
        internal Form dialog;
        /// <summary>
        /// Admin password, new backup password, its repeat and the two-step code, all handed
        /// unchanged to the migration work object.
        /// </summary>
        internal TextBox current, password, again, mfa;

        // The body is the closure App.LockedMigrationWork.
        internal void Create() { new LockedMigrationWork { window = new MigrationDialog { dialog = dialog }, current = current, password = password, again = again, mfa = mfa, owner = owner }.Create(); }
    }

    sealed partial class LiveScaleSession
    {
        internal App owner;
        /// <summary>
        /// Receives the accepted weight; when null the dialog only shows readings and offers no
        /// apply button.
        /// </summary>
        internal Action<decimal> apply;
        /// <summary>
        /// Unit of the product being weighed, used for the kg/g conversion described in the dialog
        /// text.
        /// </summary>
        internal string unit;
        internal Form dialog;
        internal LiveScaleSettings cfg;
        internal ComboBox transport, ports, baud, bits, parity, stops, profile;
        internal TextBox ip;
        internal NumericUpDown tcp;
        internal CheckBox auto;
        internal Label weight, status, raw;
        /// <summary>
        /// Text of the connection state; starts as the "connection closed" message.
        /// </summary>
        internal string message;
        internal bool scanning;
        /// <summary>
        /// Scan position and start time used while searching COM ports for a scale.
        /// </summary>
        internal int scanIndex;
        internal DateTime scanStarted;
        /// <summary>
        /// The poll timer runs every 250 ms and the discover timer every 2000 ms; both are created
        /// and wired in CreateLiveScaleDialog.
        /// </summary>
        internal Timer poll, discover;
        internal Action refresh, stop;
        internal Func<LiveScaleSettings> read;
        internal Action<LiveScaleSettings> start;
    }

    sealed partial class ScaleBasketState
    {
        internal App owner;
        /// <summary>
        /// The basket row that a weighed quantity will be written to.
        /// </summary>
        internal BasketRow line;
    }

    /// <summary>
    /// Shows the prepared cards read-only and returns true only when the user presses the confirm
    /// button. Closing the window or pressing Escape returns false, and nothing is added.
    /// </summary>
    private bool ShowImportReview(ImportReview review)
    {
        using (Form dialog = new Form { Text = "Eklenecek kartları kontrol edin", Size = new Size(1100, 760), MinimumSize = new Size(860, 650), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg })
        {
            ImportReviewState state = new ImportReviewState();
            // Four rows: summary, card grid, notice and buttons. Only the grid row stretches with
            // the window.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            dialog.Controls.Add(layout);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 105f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45f));

            TextBox summary = new TextBox();
            summary.Name = "importReviewSummary";
            summary.ReadOnly = true;
            summary.Multiline = true;
            summary.Dock = DockStyle.Fill;
            // Names the card kind and the number format used to read the file. When more than 1000
            // cards were validated it says that only the first 1000 are listed but all will be
            // added.
            summary.Text = review.Count + " yeni " + (review.Products ? "ürün/hizmet" : "cari")
                + " kartı doğrulandı. Henüz kaydedilmedi.\r\nOkuma sayı biçimi: "
                + (review.Culture == "tr-TR" ? "Türkçe (150,50)" : "Uluslararası / Excel (150.50)")
                + ". Ekrandaki sayılar Türkçe gösterilir.\r\nBu liste kaynak sütunları değil, eşleştirmeden sonra eklenecek kartları gösterir.\r\n"
                + (review.Count > 1000 ? "İlk 1000 kart gösteriliyor; toplam " + review.Count + " kart doğrulandı ve onaylanırsa tamamı eklenir." : "Doğrulanan bütün kartlar gösteriliyor.");
            layout.Controls.Add(summary, 0, 0);

            // Column order must match the value order in the Rows.Add calls below.
            string[] columns = review.Products
                ? new[] { "Ad", "Barkod", "Fiyat TL", "Açılış stok", "KDV %", "KDV dahil", "Birim", "Kategori" }
                : new[] { "Ad", "Tür", "Telefon", "E-posta", "Vergi no", "Adres" };
            DataGridView cards = Table(columns, 300);
            cards.Name = "importReviewCards";
            cards.Dock = DockStyle.Fill;
            cards.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            foreach (DataGridViewColumn column in cards.Columns)
            {
                column.Width = column.Index == 0 ? 220 : 140;
                // Every column is shown with Turkish formatting, whatever culture was used to read
                // the file.
                column.DefaultCellStyle.FormatProvider = CultureInfo.GetCultureInfo("tr-TR");
            }
            if (review.Products)
            {
                // Price with two decimals; opening stock and VAT show up to two decimals with no
                // trailing zeros, so 18.00 shows as 18.
                cards.Columns[2].DefaultCellStyle.Format = "N2";
                cards.Columns[3].DefaultCellStyle.Format = "0.##";
                cards.Columns[4].DefaultCellStyle.Format = "0.##";
                // Caps the grid at 1000 rows to keep the dialog responsive; the review itself
                // still holds every card.
                foreach (ItemCard item in review.Items.Take(1000))
                    cards.Rows.Add(item.Name, item.Barcode, item.Price, item.Opening, item.VatRate, item.TaxIncluded ? "Evet" : "Hayır", item.Unit, item.Category);
            }
            else
            {
                foreach (PartyCard party in review.Parties.Take(1000))
                    cards.Rows.Add(party.Name, party.Type, party.Phone, party.Email, party.TaxNumber, party.Address);
            }
            layout.Controls.Add(cards, 0, 1);

            layout.Controls.Add(new TextBox
            {
                Name = "importReviewNotice",
                ReadOnly = true,
                Multiline = true,
                Dock = DockStyle.Fill,
                ScrollBars = ScrollBars.Vertical,
                Text = "Mevcut kartlar değiştirilmez veya otomatik birleştirilmez. Bu işlem geçmiş satış/alış/ödeme belgelerini taşımaz. Ürün açılış stoku, seçilen birime göre başlangıç stokudur; yeni mal alışı için alış belgesi kullanılır.\r\nAd, baştaki sıfırlar, fiyat, KDV, birim ve açılış miktarını yatay kaydırarak kontrol edin. Yanlış sayı biçimi yanlış tutar üretebilir. Geri dönerseniz dosya ve eşleştirme korunur; hiçbir kart eklenmez. Kaynak dosyanın yüklenmiş anlık içeriği esas alınır."
            }, 0, 2);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            state.back = new Button { Text = "Eşleştirmeye dön", AutoSize = true, DialogResult = DialogResult.Cancel };
            Button confirm = new Button { Text = "Onayla ve kartları ekle", AutoSize = true, DialogResult = DialogResult.OK };
            buttons.Controls.Add(state.back);
            buttons.Controls.Add(confirm);
            layout.Controls.Add(buttons, 0, 3);
            // Escape maps to the back button, which returns Cancel.
            dialog.CancelButton = state.back;
            dialog.Shown += state.OnShown;
            return dialog.ShowDialog(this) == DialogResult.OK;
        }
    }

    /// <summary>
    /// Records the session name, a hash of the encoded profile and the data revision before the
    /// review is shown. It then checks after the dialog closes that none of these changed, that no
    /// pending file appeared and that the review still matches the data. This keeps a review made
    /// against old data from being applied. Returns null when the user goes back, and throws when
    /// anything changed.
    /// </summary>
    private ImportReview ConfirmImport(ImportTable table, Dictionary<string, int> map, bool products, CultureInfo culture)
    {
        // Copies the field so the later check can tell whether the session object itself was
        // replaced while the dialog was open.
        BusinessClient client = remote;
        string name = client == null ? null : client.Name;
        string profileHash = client == null ? null : WireJson.Hash(WireJson.Encode(client.Profile));
        long revision = client == null ? 0L : client.Current.Revision;
        // With a session open, a pending operation must be resolved before any import can be
        // reviewed.
        if (client != null && File.Exists(pendingFile)) throw new InvalidOperationException("Önce bekleyen işlemi doğrulayın.");
        ImportReview review = ImportReview.Prepare(data, table, map, products, culture, CurrentTradeRole);
        if (!ShowImportReview(review)) return null;
        // The object casts force a reference comparison, so only a different session instance
        // counts as a change.
        if ((object)remote != (object)client
            || client != null && (name != client.Name || profileHash != WireJson.Hash(WireJson.Encode(client.Profile)) || revision != client.Current.Revision || File.Exists(pendingFile))
            || !review.Matches(data, CurrentTradeRole))
            throw new InvalidOperationException("Aktarım özeti sonrasında kayıtlar veya oturum değişti. Güncel verilerle yeniden inceleyin.");
        return review;
    }

    /// <summary>
    /// Writes the header-only CSV template for products or parties, wherever the user chooses.
    /// </summary>
    private void SaveImportTemplate(bool products)
    {
        using (SaveFileDialog dialog = new SaveFileDialog { Filter = "UTF-8 CSV şablonu|*.csv", FileName = products ? "Urun-Aktarim-Sablonu.csv" : "Cari-Aktarim-Sablonu.csv" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // UTF8Encoding(true) writes a byte-order mark, which lets Excel recognise the file
                // as UTF-8.
                File.WriteAllText(dialog.FileName, ImportTemplates.Csv(products), new UTF8Encoding(true));
                MessageBox.Show("Boş başlık şablonu kaydedildi. Başlıkları koruyarak verilerinizi alt satırlara yazın. CSV UTF-8 ve noktalı virgül kullanın. Barkod/telefon/vergi no sütunlarını metin olarak tutun; Excel baştaki sıfırları silebilir. Sayı biçimini aktarım ekranında seçin. Şablon örnek müşteri/ürün eklemez.", "Aktarım şablonu");
            }
            catch (Exception e)
            {
                // Write failures such as a locked file or a denied path are shown to the user
                // instead of being thrown.
                ShowOperationProblem(e.Message, "Şablon kaydedilemedi", false);
            }
        }
    }

    /// <summary>
    /// Creates the 30-second timer once and disposes it together with the form. Later calls only
    /// restart it, so calling again is harmless.
    /// </summary>
    private void ArmLicenseTimer()
    {
        if (licenseTimer == null)
        {
            licenseTimer = new Timer { Interval = 30000 };
            licenseTimer.Tick += LicenseTimerTick;
            Disposed += (s, e) => licenseTimer.Dispose();
        }
        licenseTimer.Start();
    }

    // Every tick re-reads the licence; a licence that can no longer be used locks the shell.
    // A failed read (network, ended session) leaves the screen as it is until the next tick.
    private void LicenseTimerTick(object sender, EventArgs e)
    {
        // With no session there is nothing to check, so polling stops until the timer is armed
        // again.
        if (remote == null) { StopLicenseTimer(); return; }
        // Skips this tick while another network call is running, so requests do not overlap.
        if (networkBusy) return;
        try
        {
            LicenseInfo info = remote.Require(new ApiRequest { Op = "license-info" }).License;
            // The fresh licence is stored even when it is still usable, so later checks see
            // current data.
            remote.License = info;
            if (info != null && !info.CanUse) LicenseLockedPage(info);
        }
        catch { }
    }

    private void StopLicenseTimer()
    {
        if (licenseTimer != null) licenseTimer.Stop();
    }

    /// <summary>
    /// Removes every control and shows a page that only renews the licence, takes backups or logs
    /// out. The timer is stopped first so a later tick cannot rebuild this page while the user is
    /// working on it.
    /// </summary>
    private void LicenseLockedPage(LicenseInfo info)
    {
        StopLicenseTimer();
        Controls.Clear();
        // The tab control was cleared with the other controls, so its reference is dropped as
        // well.
        tabs = null;
        AcceptButton = null;
        FlowLayoutPanel page = Flow(this, true);
        page.Padding = new Padding(60, 45, 25, 25);
        page.Controls.Add(L("", 29));
        page.Controls.Add(L("", 23));
        page.Controls.Add(L("Bu lisans " + info.Status.ToLowerInvariant() + ". İşletme ekranları lisans yenilenene kadar kilitlendi.\nLisansı yenilemek için Örnek Destek ile iletişime geçin: destek@vendor.example\nKayıtlarınız korunur. Şifreli yedek ve bilgisayar taşıma dosyası alabilirsiniz.", 13));
        page.Controls.Add(Btn("Adım adım rehber", GuidedHelp, false));
        Button renew = Btn("Yenileme lisansı yükle", RenewalLicense, true);
        page.Controls.Add(renew);
        page.Controls.Add(Btn("Şifreli işletme yedeği al", LockedBackup, false));
        page.Controls.Add(Btn("Bilgisayar taşıma tam yedeği al", LockedMigration, false));
        page.Controls.Add(Btn("Oturumu kapat", LogoutRemote, false));
    }

    private void RenewalLicense()
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "İmzalı lisans|*.ytlicense" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Rejects files over 80000 bytes before reading them into memory.
                if (new FileInfo(dialog.FileName).Length > 80000L) throw new InvalidDataException("Lisans dosyası sınırı aşıldı.");
                SignedLicense license = WireJson.Decode<SignedLicense>(File.ReadAllText(dialog.FileName, Encoding.UTF8));
                // Installs the licence, then asks for its state again. Only the server's answer
                // decides whether the screens unlock.
                remote.Require(new ApiRequest { Op = "license-install", License = license });
                LicenseInfo info = remote.Require(new ApiRequest { Op = "license-info" }).License;
                if (info.CanUse)
                {
                    remote.License = info;
                    // Reloads the session data, then rebuilds the item list and the main shell
                    // from it. Polling is armed again because the locked page stopped it.
                    remote.Read();
                    data = remote.Current.Data;
                    business = data.Business;
                    SyncItems();
                    Shell();
                    ArmLicenseTimer();
                    MessageBox.Show("Lisans yenilendi; işletme ekranları açıldı.");
                }
                else LicenseLockedPage(info);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Lisans yüklenemedi");
            }
        }
    }

    /// <summary>
    /// Opens a small modal dialog for an encrypted backup. The state object keeps the dialog and
    /// the password box for the create button, and the dialog is disposed once it closes.
    /// </summary>
    private void LockedBackup()
    {
        LockedBackupState state = new LockedBackupState { owner = this };
        state.dialog = new Form { Text = "Şifreli işletme yedeği", Size = new Size(540, 280), StartPosition = FormStartPosition.CenterParent, Font = Font };
        using (state.dialog)
        {
            FlowLayoutPanel panel = Flow(state.dialog, true);
            state.password = Field(panel, "Yedek parolası (en az 12 karakter)", "");
            state.password.UseSystemPasswordChar = true;
            panel.Controls.Add(Btn("Yedek oluştur", state.Create, true));
            state.dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Like LockedBackup, but with four fields for the full migration backup. The two-step code
    /// field is the only one left unmasked.
    /// </summary>
    private void LockedMigration()
    {
        LockedMigrationState state = new LockedMigrationState { owner = this };
        state.dialog = new Form { Text = "Tam bilgisayar taşıma yedeği", Size = new Size(560, 420), StartPosition = FormStartPosition.CenterParent, Font = Font };
        using (state.dialog)
        {
            FlowLayoutPanel panel = Flow(state.dialog, true);
            state.current = Field(panel, "Yönetici parolası (doğrulama için)", "");
            state.current.UseSystemPasswordChar = true;
            state.password = Field(panel, "Yedek parolası (en az 16 karakter)", "");
            state.password.UseSystemPasswordChar = true;
            state.again = Field(panel, "Yedek parolası tekrar", "");
            state.again.UseSystemPasswordChar = true;
            state.mfa = Field(panel, "İki aşamalı kod (etkinse)", "");
            Button create = Btn("Tam taşıma yedeği oluştur", state.Create, true);
            panel.Controls.Add(create);
            state.dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Shows the licence details. Any failure, including the first licence-info call, ends in a
    /// message box and the page is not built.
    /// </summary>
    private void LicensePage()
    {
        try
        {
            LicenseInfo info = remote.Require(new ApiRequest { Op = "license-info" }).License;
            FlowLayoutPanel page = Page("Lisans ve modüller");
            page.Controls.Add(L(info.Mode + " / " + info.Status, 18));
            // The end date is shown in local time; a missing date is shown as open-ended.
            string ends = info.EndsUtc.HasValue ? info.EndsUtc.Value.ToLocalTime().ToString("dd.MM.yyyy") : "Süresiz / tarih atanmadı";
            page.Controls.Add(L("Lisans: " + (info.MaskedId ?? "—")
                + "\nİlgili: " + (info.IssuedTo ?? "—")
                + "\nBitiş: " + ends
                + "\nEtkin kullanıcı hakkı: " + (info.MaxActiveUsers == 0 ? "Sınır atanmadı" : info.MaxActiveUsers.ToString()), 11));
            page.Controls.Add(L("Modüller: " + string.Join(", ", info.Modules ?? new List<string>()), 12));
            page.Controls.Add(L("İmza anahtarı: RSA " + info.IssuerKeyBits + " bit / SHA-256\nYayıncı parmak izi: " + (info.IssuerFingerprint ?? "Henüz yapılandırılmadı"), 10));
            page.Controls.Add(L("", 10));
            // Only the admin role is given the install button.
            if (remote.Role == "Yönetici")
            {
                page.Controls.Add(Btn("İmzalı lisans yükle", () =>
                {
                    using (OpenFileDialog dialog = new OpenFileDialog { Filter = "İmzalı lisans|*.ytlicense" })
                    {
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                        try
                        {
                            if (new FileInfo(dialog.FileName).Length > 80000L) throw new InvalidDataException("Lisans dosyası sınırı aşıldı.");
                            SignedLicense license = WireJson.Decode<SignedLicense>(File.ReadAllText(dialog.FileName));
                            remote.Require(new ApiRequest { Op = "license-install", License = license });
                            LicenseInfo installed = remote.Require(new ApiRequest { Op = "license-info" }).License;
                            // A usable licence reloads the data and rebuilds the shell; otherwise
                            // this page is rebuilt to show the new status.
                            if (installed.CanUse)
                            {
                                remote.License = installed;
                                remote.Read();
                                data = remote.Current.Data;
                                business = data.Business;
                                SyncItems();
                                Shell();
                            }
                            else LicensePage();
                            MessageBox.Show("Lisans imzası ve işletme kimliği doğrulandı.");
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);
                        }
                    }
                }, true));
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(e.Message);
        }
    }

    /// <summary>
    /// Both arguments are optional. With no apply action the dialog only displays weights.
    /// </summary>
    private void ShowLiveScale(Action<decimal> apply = null, string unit = null)
    {
        // The dialog is built undisposed by CreateLiveScaleDialog and disposed here after its
        // modal loop ends.
        using (Form dialog = CreateLiveScaleDialog(apply, unit))
        {
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Builds the scale dialog around one session object, which holds every control, the saved
    /// settings, the state flags and both timers. Buttons and events call methods on the session,
    /// so the session must be complete before the dialog is shown. The timers are only created
    /// here, not started.
    /// </summary>
    private Form CreateLiveScaleDialog(Action<decimal> apply, string unit)
    {
        LiveScaleSession session = new LiveScaleSession { apply = apply, unit = unit, owner = this };
        session.dialog = new Form { Text = "Canlı terazi — USB/COM ve Ethernet", Width = 980, Height = 850, MinimumSize = new Size(850, 650), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg };
        FlowLayoutPanel main = Flow(session.dialog, true);
        // Falls back to default settings when nothing has been saved under this key.
        session.cfg = Preferences.Get<LiveScaleSettings>("live-scale:v1") ?? new LiveScaleSettings();
        main.Controls.Add(L("", 17));
        main.Controls.Add(L("", 10));

        FlowLayoutPanel connectionRow = new FlowLayoutPanel { Width = 860, Height = 88 };
        main.Controls.Add(connectionRow);
        session.transport = Select(connectionRow, "Bağlantı", new[] { "COM", "TCP" });
        session.transport.Width = 90;
        session.transport.SelectedItem = session.cfg.Transport;
        session.ports = new ComboBox { Width = 155, DropDownStyle = ComboBoxStyle.DropDownList, Name = "scalePorts" };
        connectionRow.Controls.Add(session.ports);
        // Stored as a delegate so the same refresh serves the first fill and the refresh button.
        session.refresh = session.RefreshPorts;
        // Fills the port list before the button is added, so the list is populated when the dialog
        // opens.
        session.refresh();
        connectionRow.Controls.Add(Btn("Portları yenile", session.refresh, false));

        FlowLayoutPanel networkRow = new FlowLayoutPanel { Width = 860, Height = 88 };
        main.Controls.Add(networkRow);
        session.ip = Field(networkRow, "Terazi IP adresi", session.cfg.Address);
        session.ip.Width = 220;
        // The port range is limited to 1–65535, the valid TCP range, and shown without decimals.
        session.tcp = Number(networkRow, "TCP portu (üretici ayarı)", (decimal)session.cfg.TcpPort, 1m, 65535m);
        session.tcp.Width = 120;
        session.tcp.DecimalPlaces = 0;

        FlowLayoutPanel serialRow = new FlowLayoutPanel { Width = 860, Height = 88 };
        main.Controls.Add(serialRow);
        session.baud = Select(serialRow, "Baud", new[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
        // The saved numbers are matched as text against the list items; a value not in the list
        // leaves nothing selected.
        session.baud.SelectedItem = session.cfg.Baud.ToString();
        session.bits = Select(serialRow, "Veri biti", new[] { "7", "8" });
        session.bits.SelectedItem = session.cfg.DataBits.ToString();
        session.parity = Select(serialRow, "Parite", new[] { "None", "Even", "Odd" });
        session.parity.SelectedItem = session.cfg.Parity;
        session.stops = Select(serialRow, "Dur biti", new[] { "One", "Two" });
        session.stops.SelectedItem = session.cfg.StopBits;
        foreach (ComboBox combo in serialRow.Controls.OfType<ComboBox>()) combo.Width = 120;

        session.profile = Select(main, "Veri profili (terazinin çıkışıyla aynı)", new[] { "ST", "SICS" });
        session.profile.SelectedItem = session.cfg.Profile;
        session.auto = new CheckBox { Text = "Bu ekran açıldığında kayıtlı cihaza otomatik bağlan", AutoSize = true, Checked = session.cfg.AutoConnect, Margin = new Padding(6) };
        main.Controls.Add(session.auto);
        main.Controls.Add(L("", 10));
        session.weight = L("", 26);
        session.weight.Name = "liveWeight";
        main.Controls.Add(session.weight);
        session.status = L("", 10);
        session.status.MaximumSize = new Size(840, 0);
        main.Controls.Add(session.status);
        session.raw = L("", 10);
        session.raw.MaximumSize = new Size(840, 0);
        main.Controls.Add(session.raw);

        // Resets the session to a closed, not scanning state before any handler can run.
        session.connection = null;
        session.last = null;
        session.message = "Bağlantı kapalı.";
        session.scanning = false;
        session.candidates = null;
        session.scanIndex = 0;
        session.scanStarted = DateTime.MinValue;
        session.poll = new Timer { Interval = 250 };
        session.discover = new Timer { Interval = 2000 };
        // Settings are read back from the controls through this delegate when connecting or
        // saving.
        session.read = session.ReadSettings;
        session.stop = session.Stop;
        session.start = session.Start;

        FlowLayoutPanel actions = new FlowLayoutPanel { Width = 860, Height = 100 };
        main.Controls.Add(actions);
        actions.Controls.Add(Btn("Bağlan / yeniden bağlan", session.Connect, true));
        actions.Controls.Add(Btn("Bağlantıyı kes", session.stop, false));
        actions.Controls.Add(Btn("Terazi bağlantı rehberi", () => GuidedHelpFor("TERAZI-01"), false));
        actions.Controls.Add(Btn("Ayarları kaydet", session.SaveSettings, false));
        actions.Controls.Add(Btn("COM teraziyi bul", session.FindComScale, false));
        // The apply button appears only when the caller supplied an apply action.
        if (session.apply != null) actions.Controls.Add(Btn("Kararlı ağırlığı satıra uygula", session.ApplyStableWeight, true));
        main.Controls.Add(L(session.apply == null ? "Bu ekran yalnız ölçüm gösterir; stok, satış veya ödeme kaydı oluşturmaz." : "Miktar yalnız seçtiğiniz satıra onayla uygulanır. kg/g dönüşümü yapılır; iki ondalığı aşan satış miktarı yuvarlanmadan reddedilir.", 10));

        // Events are wired last, after every session field is set, so no handler sees a half-built
        // session.
        session.poll.Tick += session.OnPoll;
        session.discover.Tick += session.OnDiscover;
        session.dialog.Shown += session.OnShown;
        session.dialog.FormClosed += session.OnClosed;
        return session.dialog;
    }

    /// <summary>
    /// Checks the line again, because the basket may have changed while the scale dialog was open.
    /// Quantities are not rounded: 0.125 is rejected because Math.Round gives 0.12, while 0.12
    /// passes. A quantity larger than the product's stock is refused. The basket view is refreshed
    /// only after a valid write.
    /// </summary>
    private void ApplyScaleQuantity(BasketRow line, decimal q)
    {
        if (!basket.Contains(line)) throw new ArgumentException("Satır artık sepette değil.");
        if (q <= 0 || q != Math.Round(q, 2)) throw new ArgumentException("Miktar pozitif ve en çok iki ondalık olmalı.");
        if (q > line.Product.Stock) throw new ArgumentException("Stok yetersiz.");
        line.Qty = q;
        RefreshBasket();
    }

    private void ScaleBasketWeight()
    {
        ScaleBasketState state = new ScaleBasketState { owner = this };
        // The grid can have more rows than the basket, so an index at or past the basket count is
        // treated as no selection.
        if (grid.CurrentRow == null || grid.CurrentRow.Index >= basket.Count)
        {
            MessageBox.Show("Önce sepette tartılacak ürün satırını seçin.");
            return;
        }
        state.line = basket[grid.CurrentRow.Index];
        // Looks up the product card for the selected line, so its unit can be passed to the scale
        // dialog.
        ItemCard item = data.Items.FirstOrDefault(state.IsLineItem);
        if (item == null)
        {
            MessageBox.Show("Ürün kartı bulunamadı.");
            return;
        }
        ShowLiveScale(state.Apply, item.Unit);
    }

    /// <summary>
    /// Outside sandbox mode the data starts empty and no file is read. In sandbox mode a "--data"
    /// argument chooses the file; if several are given, the last one wins.
    /// </summary>
    private void InitData()
    {
        if (!sandbox)
        {
            data = new BusinessData();
            return;
        }
        string[] args = Environment.GetCommandLineArgs();
        // The loop stops one before the end, so args[i + 1] always exists.
        for (int i = 1; i < args.Length - 1; i++)
            if (args[i] == "--data") dataFile = Path.GetFullPath(args[i + 1]);
        try
        {
            data = BusinessData.Load(dataFile);
            business = data.Business;
            if (args.Contains("--show-cari"))
                Shown += (sender, eventArgs) => BeginInvoke(new Action(() => PartyEditor(data.Parties.FirstOrDefault(), false)));
        }
        catch (Exception e)
        {
            MessageBox.Show("Kayıt dosyası okunamadı. Üzerine yazılmayacak.\n" + e.Message);
            // The program exits instead of running with empty data, which keeps the unreadable
            // file from being overwritten.
            Environment.Exit(1);
        }
    }
}
