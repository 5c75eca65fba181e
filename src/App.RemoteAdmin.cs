/*
 * Adds a session and administration menu for a server-backed session, and builds the pages for
 * users, audit log, backups and restores, and the technical-service list. Every server write goes
 * through one recovery protocol. The request is encrypted with ProtectedData for the current
 * Windows user and written to pendingFile before the call. The file is deleted only once the
 * outcome is known. While that file exists, new commits, imports and restores are refused until
 * ResolvePendingUI asks the server about the request's RequestId and either confirms it or resends
 * it. After each write, the shared fields remote, data and business are replaced from the server
 * snapshot and SyncItems runs, usually followed by ClearRemoteTabs and Home.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

partial class App : Form
{
    private void InstallSessionTools()
    {
        // With no remote session no menu is built, so none of these tools appear.
        if (remote == null) return;
        var session = new ToolStripDropDownButton("Oturum / Yönetim"); tools.Items.Add(session);
        var userItems = new[] { "Kullanıcılar", "İşlem günlüğü", "Yedekleme", "Excel / CSV aktarım", "Lisans", "Parolam", "Çıkış" };
        // handlers is matched to userItems by index, so both arrays must keep the same order and
        // length. The first four entries are the ones limited to the "Yönetici" role below.
        var handlers = new Action[] { UsersPage, AuditPage, BackupView, ImportPage, LicensePage, ChangePassword, LogoutRemote };
        for (int i = 0; i < userItems.Length; i++)
        { Action handler = handlers[i]; var item = new ToolStripMenuItem(userItems[i]); if (i < 4) item.Enabled = remote.Role == "Yönetici"; item.Click += (s, e) => handler(); session.DropDownItems.Add(item); }
        var sessions = new ToolStripMenuItem("Açık oturumlar") { Enabled = remote.Role == "Yönetici" };
        sessions.Click += (s, e) => SessionsPage();
        session.DropDownItems.Add(sessions);
        var twoFactor = new ToolStripMenuItem("İki aşamalı doğrulama");
        twoFactor.Click += (s, e) => MultiFactorPage();
        session.DropDownItems.Add(twoFactor);
        Tool("İşlemi doğrula", ResolvePendingUI);
    }

    /// <summary>
    /// The server read replaces data wholesale, discarding any local changes not yet committed, and
    /// business and the item lists are refreshed from it.
    /// </summary>
    private void LoadRemote() { data = remote.Read().Data; business = data.Business; SyncItems(); }
    private void LogoutRemote()
    { StopLicenseTimer(); try { remote.Logout(); } catch { } remote = null; data = new BusinessData(); basket.Clear(); retainedDiscount = 0; SecureLogin(); }
    private void ChangePassword()
    {
        using (var d = Editor("Parola değiştir")) { var f = Flow(d, true); var old = Field(f, "Mevcut parola", ""); old.UseSystemPasswordChar = true; var next = Field(f, "Yeni parola (6–128 karakter)", ""); next.UseSystemPasswordChar = true; var again = Field(f, "Yeni parola tekrar", ""); again.UseSystemPasswordChar = true;
            // Only the 6-character minimum and the match between the two new fields are checked
            // here, and the current password travels in the request's Name field. Because the
            // success message says all sessions are closed, LogoutRemote follows at once.
            f.Controls.Add(Btn("Parolayı değiştir", delegate { try { if (next.Text.Length < 6 || next.Text != again.Text) throw new InvalidOperationException("Yeni parolayı iki kez aynı yazın; en az 6 karakter."); remote.Require(new ApiRequest { Op = "password", Name = old.Text, Password = next.Text }); MessageBox.Show("Parola değiştirildi; tüm oturumlar kapatıldı. Yeni parolanızla giriş yapın."); d.Close(); LogoutRemote(); } catch (Exception ex) { MessageBox.Show(ex.Message); } }, true)); d.ShowDialog(this); }
    }
    private void UsersPage()
    {
        try
        {
            var users = remote.Require(new ApiRequest { Op = "users" }).Users;
            var p = Page("Kullanıcılar ve roller");
            p.Controls.Add(L("", 10));
            var g = Table(new[] { "Kimlik", "Kullanıcı", "Rol", "Durum", "Erişim bitişi" }, 300);
            // Status is chosen in order. An inactive user shows "Kapalı". An active user whose
            // AccessUntilUtc is at or before now shows "Süresi doldu", for example one expiring
            // yesterday. Everyone else shows "Etkin". A null expiry shows "Süresiz" in the last
            // column.
            foreach (UserInfo u in users)
                g.Rows.Add(u.Id, u.Name, u.Role, !u.Active ? "Kapalı" : u.AccessUntilUtc.HasValue && u.AccessUntilUtc.Value <= DateTime.UtcNow ? "Süresi doldu" : "Etkin",
                    u.AccessUntilUtc.HasValue ? u.AccessUntilUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "Süresiz");
            p.Controls.Add(g);
            p.Controls.Add(Btn("Kullanıcı ekle", delegate { UserEditor(null); }, true));
            // The selected row is matched by the Id in column 0 against the list fetched when the
            // page was built. With no current row, null is passed, which opens the editor in add
            // mode.
            p.Controls.Add(Btn("Kullanıcı / rol / parola düzenle", delegate { var selected = g.CurrentRow == null ? null : users.SingleOrDefault(u => u.Id == Convert.ToString(g.CurrentRow.Cells[0].Value)); UserEditor(selected); }, false));
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }
    private void UserEditor(UserInfo target)
    {
        using (var d = Editor("Kullanıcı"))
        {
            // A null target means a new user: the name starts empty and the role keeps the list's
            // default selection.
            var f = Flow(d, true); var name = Field(f, "Kullanıcı adı", target == null ? "" : target.Name); var type = Select(f, "Rol", ServerUser.Roles); if (target != null) type.SelectedItem = target.Role;
            var password = Field(f, target == null ? "Parola (6–128 karakter)" : "Yeni parola (değişmeyecekse boş bırak)", ""); password.UseSystemPasswordChar = true;
            var active = new CheckBox { Text = "Etkin kullanıcı", Checked = target == null || target.Active, AutoSize = true }; f.Controls.Add(active);
            var expiry = AccessExpiryFields(f, target);
            // SetAccessExpiry is always true, so every save sends whatever the expiry delegate
            // returns, including null. A null UserId marks a new user. After success the page is
            // rebuilt from a fresh server read.
            f.Controls.Add(Btn("Kaydet", delegate { try { remote.Require(new ApiRequest { Op = "user-save", Name = name.Text.Trim(), Password = password.Text, Role = (string)type.SelectedItem, Active = active.Checked, UserId = target == null ? null : target.Id, SetAccessExpiry = true, AccessUntilUtc = expiry() }); d.Close(); UsersPage(); } catch (Exception ex) { MessageBox.Show(ex.Message); } }, true));
            d.ShowDialog(this);
        }
    }
    private void AuditPage()
    {
        try
        {
            var records = remote.Require(new ApiRequest { Op = "audit" }).Audit;
            var p = Page("İşlem günlüğü"); p.Controls.Add(L("", 10));
            var g = Table(new[] { "Zaman", "Kullanıcı kimliği", "İşlem", "Açıklama", "Veri sürümü" }, 460);
            // Times are stored in UTC and shown in local time to the second.
            foreach (var x in records) g.Rows.Add(x.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), x.User, x.Action, x.Detail, x.Revision);
            p.Controls.Add(g);
            p.Controls.Add(Btn("CSV dışa aktar", () => ExportGrid(g, "islem-gunlugu"), false));
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }
    /// <summary>
    /// The record binds the request to the user name, tenant and profile fingerprint, which
    /// ReadPending checks before the request may be resolved.
    /// </summary>
    private void StorePending(ApiRequest q)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pendingFile));
        string json = WireJson.Encode(new PendingWrite { User = remote.Name, Tenant = remote.Profile.Tenant, Fingerprint = remote.Profile.Fingerprint, Request = q });
        // With no extra entropy and CurrentUser scope, only the same Windows account can decrypt
        // the file.
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        // The data is written to a .tmp file and then swapped in with Replace or Move, so an
        // existing pending file is not overwritten in place.
        string temp = pendingFile + ".tmp"; File.WriteAllBytes(temp, cipher);
        if (File.Exists(pendingFile)) File.Replace(temp, pendingFile, null); else File.Move(temp, pendingFile);
    }
    private ApiRequest ReadPending()
    {
        var cipher = File.ReadAllBytes(pendingFile);
        var p = WireJson.Decode<PendingWrite>(Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser)));
        // && binds tighter than ||, so this reads as (different user and not "Yönetici") or
        // different tenant or different fingerprint. A "Yönetici" may therefore handle another
        // user's pending write, but only for the same tenant and fingerprint.
        if (p.User != remote.Name && remote.Role != "Yönetici" || p.Tenant != remote.Profile.Tenant || p.Fingerprint != remote.Profile.Fingerprint) throw new InvalidOperationException("Bekleyen işlem başka kullanıcı/işletmeye ait; o hesapla doğrulayın.");
        return p.Request;
    }
    private bool CommitRemote(Action action)
    {
        // An unresolved earlier write blocks every new commit, so two requests with unknown
        // outcomes can never be pending at once.
        if (File.Exists(pendingFile)) { ShowOperationProblem("Önce 'İşlemi doğrula' ile bekleyen kaydın sonucunu alın. Yeni işlem gönderilmedi.", "Bekleyen işlem", true); return false; }
        // The state is serialized before action mutates data, so it can be rolled back.
        string snapshot = WireJson.Encode(data);
        try
        {
            // action edits data in place, and Validate must pass before anything is stored or
            // sent.
            action();
            data.Validate();
            // A fresh RequestId identifies this write for operation-status queries. Revision
            // carries the server revision the edit was based on.
            var q = new ApiRequest { Op = "commit", Data = WireJson.Clone(data), RequestId = Guid.NewGuid().ToString("N"), Revision = remote.Current.Revision };
            // The request is stored before the call, so if Call throws, the request survives for
            // later verification.
            StorePending(q);
            var response = remote.Call(q);
            if (!response.Ok)
            {
                // A not-ok reply is a definite outcome, so the pending file goes and data rolls
                // back. On CONFLICT the server copy is reloaded and open tabs are closed instead
                // of throwing.
                File.Delete(pendingFile); data = WireJson.Decode<BusinessData>(snapshot);
                if (response.Code == "CONFLICT") { LoadRemote(); ClearRemoteTabs(); Home(); ShowOperationProblem(response.Error, "Kayıtlar güncellendi", false); return false; }
                throw new InvalidOperationException(response.Error);
            }
            File.Delete(pendingFile);
            remote.Current = response.Snapshot; data = response.Snapshot.Data; business = data.Business; SyncItems(); return true;
        }
        catch (Exception ex)
        {
            // If the pending file still exists, the call's outcome is unknown, so the edited data
            // is kept and the problem is shown as pending. Otherwise the failure happened in
            // action, in Validate or after a definite reply, and data is restored from the
            // snapshot.
            if (!File.Exists(pendingFile)) data = WireJson.Decode<BusinessData>(snapshot);
            SyncItems(); ShowOperationProblem(ex.Message, "İşlem sonucu", File.Exists(pendingFile)); return false;
        }
    }
    private void ClearRemoteTabs()
    { basket.Clear(); retainedDiscount = 0; if (tabs == null) return; while (tabs.TabCount > 0) { var p = tabs.TabPages[0]; tabs.TabPages.Remove(p); p.Dispose(); } }
    private void ImportLegacy()
    {
        if (File.Exists(pendingFile)) { MessageBox.Show("Önce bekleyen işlemi doğrulayın."); return; }
        using (var picker = new OpenFileDialog { Filter = "0.11 işletme kaydı / yedek|*.json;*.bak" })
        {
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Files over 10,000,000 bytes are rejected before any parsing.
                if (new FileInfo(picker.FileName).Length > 10000000) throw new InvalidDataException("Dosya sınırı aşıldı.");
                // Server data is refreshed just before review, and a null review means the user
                // cancelled, so nothing is sent.
                var import = BusinessData.Load(picker.FileName); LoadRemote();
                var review = ConfirmRestore(import, Path.GetFileName(picker.FileName), null); if (review == null) return;
                var response = SubmitRestore(new ApiRequest { Op = "restore", Revision = review.Revision, Data = review.Candidate });
                remote.Current = response.Snapshot; data = response.Snapshot.Data; business = data.Business; SyncItems(); ClearRemoteTabs(); Home();
                MessageBox.Show("Yerel kayıt doğrulanarak sunucuya aktarıldı. Eski dosya değiştirilmedi.");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
    private void RecoverRestore()
    { if (File.Exists(pendingFile)) { MessageBox.Show("Önce bekleyen işlemi doğrulayın."); return; } try { LoadRemote(); if (MessageBox.Show("Kayıtlar son geri yükleme öncesi kurtarma kopyasına dönecek. Devam?", "Kurtarma", MessageBoxButtons.YesNo) != DialogResult.Yes) return; var response = SubmitRestore(new ApiRequest { Op = "recover", Revision = remote.Current.Revision }); remote.Current = response.Snapshot; data = response.Snapshot.Data; business = data.Business; SyncItems(); ClearRemoteTabs(); Home(); MessageBox.Show("Geri yükleme öncesi kayıtlar kurtarıldı."); } catch (Exception ex) { MessageBox.Show(ex.Message); } }
    private void ResolvePendingUI()
    {
        try
        {
            // With nothing pending, the button only refreshes from the server.
            if (!File.Exists(pendingFile)) { LoadRemote(); MessageBox.Show("Bekleyen işlem yok. Sunucu kayıtları güncellendi."); return; }
            var q = ReadPending();
            var r = remote.Require(new ApiRequest { Op = "operation-status", RequestId = q.RequestId });
            // "APPLIED" means the server already holds this RequestId, so it is not resent.
            bool committed = r.Code == "APPLIED";
            if (!committed)
            {
                // The raw record is decrypted again to check its user, because ReadPending also
                // admits a "Yönetici" for someone else's write. Only the original user resends.
                // For any other user an unapplied record is simply discarded.
                byte[] cipher = File.ReadAllBytes(pendingFile);
                var saved = WireJson.Decode<PendingWrite>(Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser)));
                if (saved.User == remote.Name)
                { r = remote.Call(q); if (!r.Ok && r.Code != "CONFLICT") throw new InvalidOperationException(r.Error); committed = r.Ok; }
            }
            // The pending file is deleted only after the reload succeeds, so any exception up to
            // here keeps it.
            LoadRemote(); File.Delete(pendingFile); ClearRemoteTabs(); Home(); MessageBox.Show(committed ? "İşlem sunucuda doğrulandı; yalnızca bir kez kaydedildi." : "İşlem sunucuya kaydedilmemiş. Güncel kayıtlar alındı; işlemi yeniden hazırlayabilirsiniz.");
        }
        catch (Exception ex) { ShowOperationProblem("Doğrulama tamamlanmadı. Bekleyen işlem korunuyor.\n" + ex.Message, "İşlem doğrulama", true); }
    }
    private ApiResponse SubmitRestore(ApiRequest q)
    {
        // A restore follows the same protocol as a commit. A not-ok reply clears the file and
        // throws. An exception from Call leaves the file for ResolvePendingUI.
        q.RequestId = Guid.NewGuid().ToString("N"); StorePending(q); var r = remote.Call(q); if (!r.Ok) { File.Delete(pendingFile); throw new InvalidOperationException(r.Error); } File.Delete(pendingFile); return r;
    }
    private void ServerBackupPage()
    {
        var p = Page("Veri yedekleme");
        p.Controls.Add(Btn("Format / bilgisayar taşıma tam yedeği", MigrationPage, true));
        p.Controls.Add(L("", 20));
        p.Controls.Add(L("", 10));
        var pass = Field(p, "Yedek parolası (en az 12 karakter)", ""); pass.UseSystemPasswordChar = true;
        p.Controls.Add(Btn("0.11 yerel kaydını içe aktar", ImportLegacy, false));
        p.Controls.Add(Btn("Son geri yüklemeyi geri al", RecoverRestore, false));
        // The password must be at least 12 characters, and the file name is stamped with local
        // time. The envelope takes tenant, data, delivery archives and numbers from a server
        // backup reply, with the creation time in UTC.
        p.Controls.Add(Btn("Şifreli yedek al", delegate { if (pass.Text.Length < 12) { MessageBox.Show("Yedek parolası en az 12 karakter olmalı."); return; } using (var save = new SaveFileDialog { Filter = "Şifreli işletme yedeği|*.ytbackup", FileName = "SysaNix-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".ytbackup" }) if (save.ShowDialog(this) == DialogResult.OK) try { var r = remote.Require(new ApiRequest { Op = "backup" }); BackupCrypto.Write(save.FileName, new BackupEnvelope { Tenant = r.Snapshot.Tenant, Data = r.Snapshot.Data, DeliveryArchives = r.DeliveryArchives, DeliveryNumbers = r.DeliveryNumbers, CreatedUtc = DateTime.UtcNow }, pass.Text); MessageBox.Show("Şifreli yedek oluşturuldu."); } catch (Exception ex) { MessageBox.Show(ex.Message); } }, true));
        // The backup is read with the same password field, and its CreatedUtc goes to the review.
        // Delivery archives and numbers are sent along with the reviewed data.
        p.Controls.Add(Btn("Şifreli yedeği geri yükle", delegate { if (File.Exists(pendingFile)) { MessageBox.Show("Önce bekleyen işlemi doğrulayın."); return; } using (var picker = new OpenFileDialog { Filter = "Şifreli işletme yedeği|*.ytbackup" }) if (picker.ShowDialog(this) == DialogResult.OK) try { var backup = BackupCrypto.Read(picker.FileName, pass.Text); LoadRemote(); var review = ConfirmRestore(backup.Data, Path.GetFileName(picker.FileName), backup.CreatedUtc); if (review == null) return; var response = SubmitRestore(new ApiRequest { Op = "restore", Revision = review.Revision, Data = review.Candidate, DeliveryArchives = backup.DeliveryArchives, DeliveryNumbers = backup.DeliveryNumbers }); remote.Current = response.Snapshot; data = response.Snapshot.Data; business = data.Business; SyncItems(); ClearRemoteTabs(); Home(); MessageBox.Show("Yedek sunucuda güvenli şekilde geri yüklendi."); } catch (Exception ex) { MessageBox.Show(ex.Message); } }, false));
    }
    private string CurrentDeliveryDocument(string id)
    {
        // The document is built from the in-memory data at the current UTC time.
        return ServiceDeliveryDocument.Build(data, id, CurrentTradeRole, DateTime.UtcNow);
    }
    private void ShowServiceDeliveryDocument(string id)
    {
        try { DocumentWindow(CurrentDeliveryDocument(id), null); }
        catch (Exception ex) { ShowOperationProblem(ex.Message, "Servis teslim belgesi", false); }
    }
    private void SaveServiceDeliveryDocument(string id)
    {
        try
        {
            string document = CurrentDeliveryDocument(id);
            using (var save = new SaveFileDialog { Filter = "Teslim belgesi metni|*.txt", FileName = "Servis-Teslim-Belgesi.txt" })
                if (save.ShowDialog(this) == DialogResult.OK) File.WriteAllText(save.FileName, document, new UTF8Encoding(true));
        }
        catch (Exception ex) { ShowOperationProblem(ex.Message, "Teslim belgesi kaydedilemedi", false); }
    }

    private void ServiceEditor(ServiceCard card)
    {
        LegacyServiceEditor(card);
    }
    private void Service()
    {
        var p = Page("Teknik servis");
        var search = Input(""); search.Width = 700; p.Controls.Add(search);
        var g = Table(new[] { "Kayıt", "Tarih", "Müşteri", "Cihaz", "Seri / IMEI", "Teknisyen", "Durum", "Önceki servis" }, 330);
        Action fill = delegate
        {
            // The table is rebuilt on every keystroke, newest service first, with the query
            // compared in lowercase invariant form.
            g.Rows.Clear(); string q = search.Text.ToLowerInvariant();
            foreach (ServiceCard c in data.Services.OrderByDescending(x => x.Date))
            {
                // First requires each service's Party to exist in data.Parties, or it throws and
                // the list is not filled.
                string name = data.Parties.First(x => x.Id == c.Party).Name;
                ServiceCard previous = string.IsNullOrWhiteSpace(c.ParentService) ? null : data.Services.FirstOrDefault(x => x.Id == c.ParentService);
                // A parent that is found shows "Bağlı: " plus its Id. A missing or unfound parent
                // shows "Seri/IMEI eşleşmesi yok" when a serial exists, and an empty string
                // otherwise.
                string history = previous == null ? (string.IsNullOrWhiteSpace(c.Serial) ? "" : "Seri/IMEI eşleşmesi yok") : "Bağlı: " + previous.Id;
                // The query is matched as a substring of the joined fields, including the history
                // text.
                if (q.Length > 0 && !(c.Id + name + c.Device + c.Serial + c.Technician + c.Status + history).ToLowerInvariant().Contains(q)) continue;
                g.Rows.Add(c.Id, BusinessData.BusinessDay(c.Date).ToString("dd.MM.yyyy"), name, c.Device, c.Serial, c.Technician, c.Status, history);
            }
        };
        search.TextChanged += delegate { fill(); }; fill(); p.Controls.Add(g);
        var actions = new FlowLayoutPanel { Width = 1020, Height = 110 };
        actions.Controls.Add(Btn("Cihaz kabul", delegate { ServiceEditor(null); }, true));
        actions.Controls.Add(Btn("Kabul bilgilerini düzenle", delegate { if (g.CurrentRow != null) ServiceInfoEditor(Convert.ToString(g.CurrentRow.Cells[0].Value)); }, false));
        actions.Controls.Add(Btn("Servis işlemleri / geçmiş", delegate { if (g.CurrentRow != null) OpenServiceCase(Convert.ToString(g.CurrentRow.Cells[0].Value)); }, false));
        actions.Controls.Add(Btn("CSV dışa aktar", delegate { ExportGrid(g, "servisler"); }, false));
        // For technicians every button is disabled except the two named here. The match is by
        // button text, so renaming either label changes who can use it.
        if (IsTechnician) foreach (Button b in actions.Controls.OfType<Button>().Where(b => b.Text != "Servis işlemleri / geçmiş" && b.Text != "CSV dışa aktar")) b.Enabled = false;
        p.Controls.Add(actions); p.Controls.Add(L("", 11));
    }
}
