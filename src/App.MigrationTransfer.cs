using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;

internal partial class App : Form
{
  private sealed partial class MigrationScope
  {
    public async void MigrationExport(object s, EventArgs e)
    {
        // Export is refused until the synced box is ticked, and again while a pending record file
        // exists, so the backup does not leave out unsettled work.
        if (!synced.Checked) { status.Text = "Önce tüm terminallerin işlemlerini eşitleyin."; return; }
        if (password.Text != repeat.Text) { status.Text = "Taşıma parolaları eşleşmiyor."; return; }
        if (System.IO.File.Exists(app.pendingFile)) { status.Text = "Önce İşlemi doğrula üzerinden bekleyen kaydı çözün."; return; }
        using (var save = new SaveFileDialog { Filter = "Tam işletme taşıma yedeği|*.ytmove", FileName = "SysaNix-Tam-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".ytmove" })
        {
            if (save.ShowDialog(app) != DialogResult.OK) return;
            // The button stays disabled during the await so a second click cannot start a parallel
            // export; finally re-enables it unless the form was already disposed.
            this.save.Enabled = false;
            try
            {
                // The server builds the archive with the archive password and receives the local
                // preferences snapshot so they travel inside the backup; the blocking Require call
                // runs off the UI thread.
                System.Collections.Generic.Dictionary<string, string> snapshot = app.Preferences.Snapshot(); var request = new ApiRequest { Op = "migration-export", Password = current.Text, MfaCode = mfa.Text.Trim(), ArchivePassword = password.Text, ClientPreferences = snapshot }; var client = app.remote; var response = await Task.Run(() => client.Require(request));
                // The returned blob is decrypted locally with the same password before anything is
                // written, so a wrong password or a corrupt blob fails here and no file is
                // produced.
                byte[] blob = Convert.FromBase64String(response.MigrationBlob); var parsed = MigrationCrypto.Read(blob, password.Text);
                // The hash read back from the decrypted blob must equal the hash the server
                // reported; any mismatch aborts before the file is written.
                if (parsed.BusinessHash != response.MigrationSummary.BusinessHash) throw new System.IO.InvalidDataException("İçerik karşılaştırması başarısız.");
                // The file is written only after the read-back check passes, and the status claims
                // verification only on this path.
                ArchiveCrypto.AtomicWrite(save.FileName, blob); status.Text = "Tam yedek yazıldı, yeniden okundu ve doğrulandı. Dosyayı ve parolayı formatlanacak diskin dışında koruyun.";
            }
            catch (Exception ex) { status.Text = "Tam yedek tamamlanamadı: " + ex.Message; }
            finally { if (!this.save.IsDisposed) this.save.Enabled = true; }
        }
    }
    public async void MigrationImport(object s, EventArgs e)
    {
        if (System.IO.File.Exists(app.pendingFile)) { status.Text = "Önce bekleyen işlemi doğrulayın."; return; }
        using (var open = new OpenFileDialog { Filter = "Tam işletme taşıma yedeği|*.ytmove" })
        {
            if (open.ShowDialog(app) != DialogResult.OK) return;
            load.Enabled = false;
            try
            {
                // Decrypting locally first rejects a wrong password before any request reaches the
                // server, and it yields the business name and hash shown in the confirmation.
                byte[] bytes = ArchiveCrypto.ReadFile(open.FileName); var parsed = MigrationCrypto.Read(bytes, password.Text);
                if (MessageBox.Show("Yalnız yeni/boş işletmede devam edilir.\nİşletme: " + parsed.Tenant.Data.Business + " / kod: " + parsed.Tenant.Id + "\nKullanıcılar eski ad/parolalarıyla geri gelir. Bu geçici kurulum hesabından çıkış yapılır.\nWindows yazıcıları ve yeni bağlantı profili ayrıca kontrol edilir.\nİçerik: " + parsed.BusinessHash + "\nDevam?", "Tam yedeği yükle", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                var request = new ApiRequest { Op = "migration-import", Password = current.Text, MfaCode = mfa.Text.Trim(), ArchivePassword = password.Text, MigrationBlob = Convert.ToBase64String(bytes) }; var client = app.remote; var response = await Task.Run(() => client.Require(request));
                var personal = response.MigrationSummary;
                // The preference file name hashes profile fingerprint, tenant and upper-cased
                // export user, so each user on each connection gets its own preference file.
                string configRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); string path = System.IO.Path.Combine(configRoot, "SysaNix", "Client012", "Tercihler", App.HashPreference(client.Profile.Fingerprint + "|" + client.Profile.Tenant + "|" + personal.ExportUser.ToUpperInvariant()) + ".bin"); string importError = null;
                // A preference write failure is kept rather than thrown, because the server import
                // has already succeeded by this point and should not be reported as failed.
                try { new PreferenceStore(path).ReplaceAll(personal.Preferences); }
                catch (Exception ex) { importError = ex.Message; }
                // The session is dropped and the login shown again, since the temporary setup
                // account is logged out after import.
                app.StopLicenseTimer(); app.remote = null; app.ClearRemoteTabs(); app.SecureLogin();
                MessageBox.Show("İşletme içeriği, hesaplar ve lisans yüklendi. Eski kullanıcı adınız ve parolanızla giriş yapın.\nİçerik: " + response.MigrationSummary.BusinessHash + (importError == null ? "" : "\nKayıtlar yüklendi; yerel tercihler uygulanamadı: " + importError), "Taşıma tamamlandı");
            }
            catch (Exception ex) { status.Text = "Yükleme tamamlanamadı: " + ex.Message; }
            finally { if (!this.load.IsDisposed) this.load.Enabled = true; }
        }
    }
  }
}
