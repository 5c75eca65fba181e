using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

internal partial class App : Form {
    private sealed partial class VoucherActions {
        public DataGridView vouchers;
        public App app;
        /// <summary>
        /// Opens a read-only view of the selected voucher's lines with native and TL amounts, which
        /// can be exported to CSV.
        /// </summary>
        public void ShowVoucher() {
            if (vouchers.CurrentRow == null) return;
            var voucher = app.data.Journals.First(x => x.Id == (string)vouchers.CurrentRow.Cells[0].Value);
            var panel = app.Page("Fiş / " + voucher.Number);
            var lines = app.Table(new[] { "Hesap", "Cari", "Merkez", "Döviz", "Kur", "Borç", "Alacak", "TL borç", "TL alacak" }, 320);
            foreach (var x in voucher.Lines) lines.Rows.Add(x.Account, x.Party, x.Center, x.Currency, x.Rate, x.Debit, x.Credit, x.TryDebit, x.TryCredit);
            panel.Controls.Add(lines);
            panel.Controls.Add(app.L(voucher.Note ?? "", 11));
            panel.Controls.Add(app.Btn("CSV dışa aktar", () => app.ExportGrid(lines, "muhasebe-fisi"), false));
        }

        /// <summary>
        /// Cancelling reverses the voucher's ledger, party and cash effect but keeps its history.
        /// The accounting page is rebuilt only when the commit succeeds.
        /// </summary>
        public void CancelVoucher() {
            if (vouchers.CurrentRow == null) return;
            if (MessageBox.Show("Fişin defter/cari/kasa etkisi geri alınacak; geçmiş korunacak. Devam?", "Fiş iptali", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                if (app.Commit(() => app.data.CancelJournal((string)vouchers.CurrentRow.Cells[0].Value))) app.AccountingPage();
            }
        }

        public void CancelSelected() { app.data.CancelJournal((string)vouchers.CurrentRow.Cells[0].Value); }
    }

    private sealed class CostCenterDialog {
        public Form d;

        public CostCenterDialog() {
        }
    }

    private sealed class CostCenterSave {
        public CostCenterDialog window;

        public TextBox name;

        public App app;

        public CostCenterSave() {
        }

        public void Save() {
            if (app.Commit(() => app.data.AddCostCenter(name.Text.Trim()))) {
                window.d.Close();
                app.AccountingPage();
            }
        }

        public void Add() { app.data.AddCostCenter(name.Text.Trim()); }
    }

    private sealed class LedgerAccountDialog {
        public Form d;
        public LedgerAccountDialog() { }
    }
    private sealed class LedgerAccountSave {
        public LedgerAccountDialog window;
        public TextBox code;
        public TextBox name;
        public ComboBox classification;
        public App app;
        public LedgerAccountSave() { }
        public void Save() { if (app.Commit(() => app.data.AddLedgerAccount(code.Text.Trim(), name.Text.Trim(), classification.Text))) { window.d.Close(); app.AccountingPage(); } }
        public void Add() { app.data.AddLedgerAccount(code.Text.Trim(), name.Text.Trim(), classification.Text); }
    }

    private sealed class JournalDialog {
        public Form d;
        public JournalDialog() {
        }
    }

    private sealed class JournalSave {
        public JournalDialog window;

        public TextBox number;

        public TurkishDateTimePicker date;

        public ComboBox account;

        public ComboBox party;

        public ComboBox center;

        public DataGridView g;

        public Label total;

        public Action update;

        public bool updating;

        public TextBox note;

        public App app;

        private static Func<JournalLine, decimal> totalDebit;

        private static Func<JournalLine, decimal> totalCredit;

        private static Func<JournalLine, decimal> differenceDebit;

        private static Func<JournalLine, decimal> differenceCredit;

        public JournalSave() {
        }

        /// <summary>
        /// A row that cannot be parsed shows its error text in the total label instead of throwing.
        /// </summary>
        public void UpdateTotals() {
            try {
                var lines = app.ReadJournalRows(g);
                total.Text = "TL borç: " + lines.Sum(x => x.TryDebit).ToString("N2") + " / TL alacak: " + lines.Sum(x => x.TryCredit).ToString("N2") + " / Fark: " + (lines.Sum(x => x.TryDebit) - lines.Sum(x => x.TryCredit)).ToString("N2");
            } catch (Exception ex) { total.Text = ex.Message; }
        }

        /// <summary>
        /// Recomputes totals only when a column from Currency through Credit (indexes 3 to 6)
        /// changes. The updating flag stops the recalculation from re-entering itself through the
        /// cell-change events it raises.
        /// </summary>
        public void CellChanged(object s, DataGridViewCellEventArgs e) {
            if (updating || e.ColumnIndex < 3 || e.ColumnIndex > 6) return;
            updating = true;
            try {
                update();
            } finally {
                updating = false;
            }
        }

        /// <summary>
        /// A party key is attached only for the 120 and 320 accounts; other lines carry no party.
        /// New lines start in TRY at rate 1 with zero amounts.
        /// </summary>
        public void AddLine() {
            var label = account.Text;
            g.Rows.Add(label, label == "120 Cari" || label == "320 Tedarikçi" ? app.Key(party) : null, app.Key(center), "TRY", 1m, 0m, 0m, 0m, 0m);
            update();
        }

        public void RemoveLine() {
            if (g.CurrentRow != null) g.Rows.Remove(g.CurrentRow);
            update();
        }

        /// <summary>
        /// EndEdit commits the cell still being edited, so the values typed last are included when
        /// the rows are read and posted.
        /// </summary>
        public void Save() {
            try {
                g.EndEdit();
                var lines = app.ReadJournalRows(g);
                if (app.Commit(() => app.data.PostJournal(number.Text.Trim(), date.Value.Date, note.Text, lines))) {
                    window.d.Close();
                    app.AccountingPage();
                }
            } catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        private static decimal TotalDebit(JournalLine x) {
            return x.TryDebit;
        }

        private static decimal TotalCredit(JournalLine x) {
            return x.TryCredit;
        }

        private static decimal DifferenceDebit(JournalLine x) {
            return x.TryDebit;
        }

        private static decimal DifferenceCredit(JournalLine x) {
            return x.TryCredit;
        }
    }

    private sealed class SubLedgerView {
        public ComboBox account;

        public ComboBox center;

        public TurkishDateTimePicker from;

        public TurkishDateTimePicker to;

        public DataGridView g;

        public Label summary;

        public Action fill;

        public App app;

        private static Func<BookRow, decimal> openingAmount;

        private static Func<BookRow, DateTime> dateOrder;

        private static Func<BookRow, decimal> periodDebit;

        private static Func<BookRow, decimal> periodCredit;

        private static Func<BookRow, decimal> periodNet;

        public SubLedgerView() {
        }

        /// <summary>
        /// Rebuilds the sub-ledger grid from all book rows. An empty account or centre key turns
        /// that filter off. The opening balance is the debit minus credit sum of every matching row
        /// whose business day falls before the start date. For example, 500 debit and 200 credit
        /// before the period give a carry-over of 300. Closing is that carry-over plus the period's
        /// net movement.
        /// </summary>
        public void Fill() {
            g.Rows.Clear();
            var rows = app.data.BookRows().Where(x => app.Key(account) == "" || x.Account == app.Key(account)).Where(x => app.Key(center) == "" || x.Center == app.Key(center)).ToList();
            // Dates are compared through BusinessDay rather than the raw timestamp, so the opening
            // and period windows must use the same mapping or rows would be counted twice or
            // dropped.
            var opening = rows.Where(x => BusinessData.BusinessDay(x.Date) < from.Value.Date).Sum(x => x.Debit - x.Credit);
            var period = rows.Where(x => BusinessData.BusinessDay(x.Date) >= from.Value.Date && BusinessData.BusinessDay(x.Date) <= to.Value.Date).OrderBy(x => x.Date).ToList();
            foreach (var x in period) g.Rows.Add(BusinessData.BusinessDay(x.Date).ToString("dd.MM.yyyy"), x.Number, x.Account, x.Party, x.Center, x.Currency, x.Rate, x.NativeDebit, x.NativeCredit, x.Debit, x.Credit);
            summary.Text = "TL devir: " + opening.ToString("N2") + " / Borç: " + period.Sum(x => x.Debit).ToString("N2") + " / Alacak: " + period.Sum(x => x.Credit).ToString("N2") + " / Kapanış: " + (opening + period.Sum(x => x.Debit - x.Credit)).ToString("N2");
        }

        public void AccountChanged(object s, EventArgs e) { fill(); }

        public void CenterChanged(object s, EventArgs e) { fill(); }

        public void FromChanged(object s, EventArgs e) { fill(); }

        public void ToChanged(object s, EventArgs e) { fill(); }

        public void Export() { app.ExportGrid(g, "muavin"); }

        public bool Matches(BookRow x) { return (app.Key(account) == "" || x.Account == app.Key(account)) && (app.Key(center) == "" || x.Center == app.Key(center)); }
    }

    private sealed class AccountClassView {
        public DataGridView g;

        public App app;

        public AccountClassView() {
        }

        public void Export() { app.ExportGrid(g, "hesap-siniflari"); }
    }

    private sealed class AccountClassFilter {
        public AccountClassView view;

        public string kind;

        public AccountClassFilter() {
        }

        /// <summary>
        /// Finance card accounts always count as assets. Other accounts are matched by their chart
        /// class.
        /// </summary>
        public bool Matches(BookRow row) {
            return view.app.data.FinanceCards.Any(x => x.Id == row.Account) ? kind == "Varlık" : view.app.data.Chart.Any(x => x.Id == row.Account && x.Class == kind);
        }
    }

    private sealed class DraftSave {
        public CartDraft draft;

        public App app;

        public DraftSave() {
        }

        /// <summary>
        /// The draft is validated before it is added, so a rejected draft never enters the list.
        /// </summary>
        public void Save() {
            app.data.ValidateDraft(draft, false);
            app.data.Drafts.Add(draft);
        }
    }

    private sealed class DraftRemove {
        public App app;

        public string id;

        public DraftRemove() {
        }

        public bool Matches(CartDraft x) {
            return x.Id == id;
        }

        public void Remove() { app.data.Drafts.RemoveAll(x => x.Id == id); }
    }

    private sealed class DraftLineMatch {
        public DraftRemove owner;

        public CartLine line;

        public DraftLineMatch() {
        }

        public bool Matches(ItemCard x) {
            return x.Id == line.Item;
        }
    }

    private sealed class DraftDialog {
        public Form d;

        public DraftDialog() {
        }
    }

    private sealed class DraftRestore {
        public DraftDialog window;

        public DataGridView g;

        public App app;

        public DraftRestore() {
        }

        /// <summary>
        /// The dialog closes only when the cart is restored; any failure is shown and the dialog
        /// stays open.
        /// </summary>
        public void Restore() {
            if (g.CurrentRow == null) return;
            try {
                app.RestoreCart((string)g.CurrentRow.Cells[0].Value);
                window.d.Close();
            } catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }

    private sealed class BackFocus {
        public Button back;

        public BackFocus() {
        }

        public void FocusBack(object s, EventArgs e) {
            back.Focus();
        }
    }

    private sealed class BackupDialog {
        public Form dialog;

        public BackupDialog() {
        }
    }

    private sealed class LockedBackupWork {
        public BackupDialog window;

        public TextBox password;

        public App owner;

        public LockedBackupWork() {
        }

        /// <summary>
        /// The backup password must be at least 12 characters. The snapshot comes from the remote
        /// service and is encrypted locally with this password.
        /// </summary>
        public void Create() {
            if (password.Text.Length < 12) {
                MessageBox.Show("Yedek parolası en az 12 karakter olmalı.");
                return;
            }
            using (var save = new SaveFileDialog { Filter = "Şifreli işletme yedeği|*.ytbackup", FileName = "SysaNix-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".ytbackup" }) {
                if (save.ShowDialog(window.dialog) != DialogResult.OK) return;
                try {
                    var snapshot = owner.remote.Require(new ApiRequest { Op = "backup" }).Snapshot;
                    BackupCrypto.Write(save.FileName, new BackupEnvelope { Tenant = snapshot.Tenant, Data = snapshot.Data, CreatedUtc = DateTime.UtcNow }, password.Text);
                    MessageBox.Show("Şifreli yedek oluşturuldu.");
                    window.dialog.Close();
                } catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        }
    }

    private sealed class MigrationDialog {
        public Form dialog;

        public MigrationDialog() {
        }
    }

    private sealed class LockedMigrationWork {
        public MigrationDialog window;

        public TextBox current;

        public TextBox password;

        public TextBox again;

        public TextBox mfa;

        public App owner;

        public LockedMigrationWork() {
        }

        /// <summary>
        /// The migration blob is decrypted once with the new archive password before it is written.
        /// A blob that the password cannot open is therefore never saved to disk.
        /// </summary>
        public void Create() {
            if (password.Text.Length < 16 || password.Text != again.Text) {
                MessageBox.Show("Taşıma yedeği parolası en az 16 karakter olmalı ve tekrarı eşleşmeli.");
                return;
            }
            using (var save = new SaveFileDialog { Filter = "Şifreli tam taşıma yedeği|*.ytmove", FileName = "SysaNix-Tam-Tasima-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".ytmove" }) {
                if (save.ShowDialog(window.dialog) != DialogResult.OK) return;
                try {
                    var response = owner.remote.Require(new ApiRequest { Op = "migration-export", Password = current.Text, ArchivePassword = password.Text, MfaCode = mfa.Text.Trim() });
                    var blob = Convert.FromBase64String(response.MigrationBlob);
                    // Read is called only for its check; an exception here skips the write and is
                    // reported to the user.
                    MigrationCrypto.Read(blob, password.Text);
                    ArchiveCrypto.AtomicWrite(save.FileName, blob);
                    MessageBox.Show("Tam taşıma yedeği oluşturulup doğrulandı.");
                    window.dialog.Close();
                } catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        }
    }

    /// <summary>The live scale dialog's own state (its other fields stand in Program.cs).</summary>
    sealed partial class LiveScaleSession {
        public LiveScaleConnection connection;

        public LiveScaleReading last;

        public string[] candidates;

        /// <summary>
        /// Repopulates the port list while keeping the user's choice if the port still exists.
        /// Otherwise it falls back to the saved port, then to the first port.
        /// </summary>
        public void RefreshPorts() {
            var current = ports.Text;
            var names = System.IO.Ports.SerialPort.GetPortNames().OrderBy(x => x).ToArray();
            ports.Items.Clear();
            ports.Items.AddRange(names);
            if (names.Contains(current)) ports.SelectedItem = current;
            else if (names.Contains(cfg.Port)) ports.SelectedItem = cfg.Port;
            else if (names.Length > 0) ports.SelectedIndex = 0;
        }

        /// <summary>
        /// Building the settings throws when a number field does not parse or Validate rejects the
        /// values. Callers catch this and show the message.
        /// </summary>
        public LiveScaleSettings ReadSettings() {
            var next = new LiveScaleSettings {
                Transport = transport.Text,
                Port = ports.Text,
                Address = ip.Text.Trim(),
                TcpPort = (int)tcp.Value,
                Baud = int.Parse(baud.Text),
                DataBits = int.Parse(bits.Text),
                Parity = parity.Text,
                StopBits = stops.Text,
                Profile = profile.Text,
                AutoConnect = auto.Checked
            };
            next.Validate();
            return next;
        }

        /// <summary>
        /// Clearing the last reading together with the connection keeps a stale weight from being
        /// shown or applied after a disconnect.
        /// </summary>
        public void Stop() {
            scanning = false;
            if (connection != null) { connection.Dispose(); connection = null; }
            last = null;
            weight.Text = "Bağlantı kapalı";
            message = "Bağlantı kapalı; önceki ölçüm kullanılamaz.";
        }

        /// <summary>
        /// Each connection handler checks that its connection is still the current one. Events that
        /// arrive late from a disposed connection therefore cannot overwrite the message or the
        /// last reading of the new one.
        /// </summary>
        public void Start(LiveScaleSettings c) {
            if (connection != null) connection.Dispose();
            // The last reading is cleared so nothing measured on the previous connection survives
            // a reconnect.
            last = null;
            var own = new LiveScaleConnection();
            connection = own;
            // A reading replaces only the connection's own message, not a refusal or confirmation.
            string shown = null;
            own.Status += s => { if (ReferenceEquals(connection, own)) message = shown = s; };
            own.Reading += r => { if (ReferenceEquals(connection, own)) { last = r; if (message == shown) message = shown = "Veri alınıyor; terazi ekranıyla karşılaştırın."; } };
            own.Start(c);
            message = shown = "Bağlanıyor: " + (c.Transport == "COM" ? c.Port : c.Address + ":" + c.TcpPort);
        }

        public void Connect() {
            try { scanning = false; start(read()); }
            catch (Exception ex) { stop(); message = ex.Message; }
        }

        /// <summary>
        /// Settings are stored per terminal and user. A failed save is reported through the
        /// preferences' last error.
        /// </summary>
        public void SaveSettings() {
            try {
                var c = read();
                if (!owner.Preferences.Set("live-scale:v1", c)) throw new Exception(owner.Preferences.LastError);
                message = "Bu terminal / kullanıcı için kaydedildi.";
            } catch (Exception ex) { message = ex.Message; }
        }

        /// <summary>
        /// Passive discovery only opens COM ports one after another, using the selected baud and
        /// profile. Ethernet is refused because no network scan is made.
        /// </summary>
        public void FindComScale() {
            try {
                var c = read();
                if (c.Transport != "COM") throw new ArgumentException("Ethernet’te IP/portu girip Bağlan seçin; ağ taraması yapılmaz.");
                if (MessageBox.Show(dialog, "COM portları seçili baud ve profille sırayla yalnız okunacak. Diğer cihazlar portu kullanıyor olabilir; kullanılan cihazı kapatmayın. Devam?", "Pasif terazi bulma", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // The port list is sorted, and at most 32 ports are tried.
                candidates = System.IO.Ports.SerialPort.GetPortNames().OrderBy(x => x).Take(32).ToArray();
                if (candidates.Length == 0) throw new Exception("COM portu yok. USB sanal COM sürücüsünü kontrol edin.");
                scanning = true; scanIndex = 0; c.Port = candidates[scanIndex++]; ports.SelectedItem = c.Port; start(c); scanStarted = DateTime.UtcNow;
            } catch (Exception ex) { stop(); message = ex.Message; }
        }

        /// <summary>
        /// Applies the scale weight only after a second stable reading taken after the confirmation
        /// dialog matches the one shown in it. A load change while the dialog is open aborts the
        /// apply instead of writing a weight the user never saw.
        /// </summary>
        public void ApplyStableWeight() {
            try {
                // A weight found during a port scan cannot be applied until scanning has ended and
                // the connection is the chosen one.
                if (scanning || connection == null) throw new Exception("Önce bağlantı ve kararlı tartımı doğrulayın.");
                var v = connection.Current();
                var q = v.Quantity(unit);
                if (MessageBox.Show(dialog, q.ToString("0.##") + " " + unit + " seçili satış satırına uygulanacak. Terazi ekranıyla karşılaştırdınız mı?", "Ağırlığı onayla", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                var current = connection.Current();
                if (current.Value != v.Value || current.Unit != v.Unit) throw new Exception("Ağırlık değişti; tekrar onaylayın.");
                apply(q); dialog.Close();
            } catch (Exception ex) { message = ex.Message; }
        }

        /// <summary>
        /// Timer tick that mirrors the connection state into the labels. When Current throws, the
        /// catch shows the latest unstable reading, or states that there is no stable reading.
        /// </summary>
        public void OnPoll(object s, EventArgs e) {
            status.Text = message;
            var r = last;
            raw.Text = r == null ? "" : "Ham veri: " + r.Raw;
            try {
                if (connection == null) throw new Exception();
                var c = connection.Current();
                weight.Text = c.Value.ToString("0.######") + " " + c.Unit + " · KARARLI";
                // The first stable reading during a scan ends the scan on the port that produced
                // it.
                if (scanning) { scanning = false; message = "Terazi verisi bulundu: " + ports.Text + ". Cihaz ekranıyla doğrulayın."; }
            } catch {
                weight.Text = r != null && !r.Stable ? r.Value.ToString("0.######") + " " + r.Unit + " · KARARSIZ" : "Geçerli / güncel kararlı ölçüm yok";
            }
            // During a scan, each port gets about three seconds to produce a stable reading before
            // the next candidate is tried.
            if (!scanning || (DateTime.UtcNow - scanStarted).TotalSeconds <= 3) return;
            try {
                // When every candidate has been tried without a stable reading, the connection is
                // stopped and the scan gives up.
                if (scanIndex >= candidates.Length) { stop(); message = "Uyumlu kararlı veri bulunamadı. Baud/profil/terazinin sürekli çıkış ayarını kontrol edin."; return; }
                var c = read(); c.Port = candidates[scanIndex++]; ports.SelectedItem = c.Port; start(c); scanStarted = DateTime.UtcNow;
            } catch (Exception ex) { stop(); message = ex.Message; }
        }

        /// <summary>
        /// The list is refreshed only when the set of ports has actually changed, so the selection
        /// is not reset on every tick.
        /// </summary>
        public void OnDiscover(object s, EventArgs e) {
            var names = System.IO.Ports.SerialPort.GetPortNames().OrderBy(x => x).ToArray();
            if (!names.SequenceEqual(ports.Items.Cast<string>())) refresh();
        }

        /// <summary>
        /// Timers start with the form. An auto-connect failure is shown as a message rather than
        /// closing the dialog.
        /// </summary>
        public void OnShown(object s, EventArgs e) {
            poll.Start(); discover.Start();
            if (cfg.AutoConnect) { try { start(read()); } catch (Exception ex) { message = ex.Message; } }
        }

        /// <summary>
        /// Timers are stopped before the connection is closed and the timers disposed, so no tick
        /// runs against a stopped connection.
        /// </summary>
        public void OnClosed(object s, FormClosedEventArgs e) {
            poll.Stop(); discover.Stop(); stop(); poll.Dispose(); discover.Dispose();
        }
    }

    /// <summary>The basket line a live scale weight goes to (its fields stand in Program.cs).</summary>
    sealed partial class ScaleBasketState {
        public bool IsLineItem(ItemCard x) {
            return x.Id == line.Product.Id;
        }

        public void Apply(decimal q) { owner.ApplyScaleQuantity(line, q); }
    }

    private sealed partial class PartyPicker {
        public TextBox search;

        public DataGridView g;

        public Action fill;

        public Func<PartyCard> selected;

        public App app;

        public PartyPicker() {
        }

        /// <summary>
        /// The search matches name and phone together, case-insensitively in the current culture.
        /// An empty search lists every party.
        /// </summary>
        public void Fill() {
            g.Rows.Clear();
            foreach (var x in app.data.Parties.Where(x => (x.Name + " " + x.Phone).IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0)) g.Rows.Add(x.Id, x.Name, x.Type, x.Phone, app.data.PartyBalance(x.Id).ToString("N2"));
        }

        public void SearchChanged(object s, EventArgs e) { fill(); }

        public void Export() { app.ExportGrid(g, "Tablo"); }

        /// <summary>
        /// Returns null when no row is selected.
        /// </summary>
        public PartyCard Selected() {
            return g.CurrentRow == null ? null : app.data.Parties.First(x => x.Id == (string)g.CurrentRow.Cells[0].Value);
        }
    }
}
