using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal partial class App : Form
{
  private sealed class AccountRecoveryScope
  {
    public ConnectionProfile profile; public TextBox user, next, again; public Label info; public Form dialog;
    public void BeginRecovery()
    {
        if (next.Text != again.Text) { info.Text = "Yeni parolalar eşleşmiyor."; return; }
        try
        {
            // The server receives the new password now and returns a challenge; only the challenge
            // is saved to the request file, never the password.
            ApiResponse response = new BusinessClient(profile).Require(new ApiRequest { Op = "account-recovery-begin", Name = user.Text.Trim(), Password = next.Text });
            using (var file = new SaveFileDialog { Filter = "Yetkili kurtarma talebi|*.ytreq", FileName = "hesap-kurtarma.ytreq" })
            {
                if (file.ShowDialog(dialog) == DialogResult.OK)
                {
                    ArchiveCrypto.AtomicWrite(file.FileName, Encoding.UTF8.GetBytes(WireJson.Encode(response.RecoveryChallenge)));
                    info.Text = "Talep kaydedildi. Yetkili destek sahibi imzaladıktan sonra izin dosyasını burada yükleyin. Yeni parolanız dosyaya yazılmadı.";
                }
            }
        }
        catch (Exception ex) { info.Text = ex.Message; }
    }

    /// <summary>
    /// The dialog closes only after the server accepts the permit; any failure leaves it open with
    /// the message shown.
    /// </summary>
    public void CompleteRecovery()
    {
        using (var open = new OpenFileDialog { Filter = "İmzalı kurtarma izni|*.ytreset" })
        {
            if (open.ShowDialog(dialog) != DialogResult.OK) return;
            try
            {
                // Permit files over 12000 bytes are rejected before they are read into memory.
                if (new FileInfo(open.FileName).Length > 12000) throw new InvalidDataException("İzin dosyası çok büyük.");
                var authorization = BackupCompatibility.Decode<RecoveryAuthorization>(File.ReadAllText(open.FileName, Encoding.UTF8));
                var client = new BusinessClient(profile);
                // Completion sends only the user name and the signed permit; the new password was
                // already given at the begin step.
                client.Require(new ApiRequest { Op = "account-recovery-complete", Name = user.Text.Trim(), RecoveryAuthorization = authorization });
                MessageBox.Show("Parola yenilendi. İşletme verileri ve rolünüz korundu. Seçtiğiniz yeni parolayla giriş yapın; MFA açıksa kodunuz yine gerekir.");
                dialog.Close();
            }
            catch (Exception ex) { info.Text = ex.Message; }
        }
    }
  }
}
