using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

public static class OwnerRecoveryUI
{
    public static void Open(IWin32Window parent)
    {
        using (var dialog = new Form { Text = "Yayıncı / yetkili hesap kurtarma", Size = new Size(720, 620), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10) })
        {
            var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(25) };
            dialog.Controls.Add(p);
            p.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(630, 0), Text = "Müşterinin .ytreq dosyasını seçin. İşletme ve kullanıcı kimliğini müşteriyle doğrulayın. İzin, yalnız o talepte seçilmiş yeni parola için çalışır; eski parolayı göstermez, rol veya MFA değiştirmez." });
            // Holds only a request that passed validation; any failure while opening sets it back
            // to null so nothing stale can be signed.
            RecoveryChallenge challenge = null;
            TextBox summary = new TextBox { ReadOnly = true, Multiline = true, Width = 630, Height = 200 };
            p.Controls.Add(summary);
            var open = new Button { Text = "Müşterinin talebini aç", AutoSize = true }; p.Controls.Add(open);
            var confirm = new CheckBox { Text = "Müşterinin kimliğini ve bu hesap için kurtarma yetkisini doğruladım.", AutoSize = true }; p.Controls.Add(confirm);
            var sign = new Button { Text = "Tek kullanımlık kurtarma izni imzala", AutoSize = true }; p.Controls.Add(sign);
            open.Click += (s, e) => {
                using (var d = new OpenFileDialog { Filter = "Kurtarma talebi|*.ytreq" })
                {
                    if (d.ShowDialog(dialog) != DialogResult.OK) return;
                    try
                    {
                        // Files over 5000 bytes are refused before they are read.
                        if (new FileInfo(d.FileName).Length > 5000) throw new InvalidDataException("Talep dosyası çok büyük.");
                        challenge = BackupCompatibility.Decode<RecoveryChallenge>(File.ReadAllText(d.FileName, Encoding.UTF8)); RecoverySignatures.Validate(challenge);
                        // The tenant, user, server and issuer are shown so they can be checked
                        // with the customer before signing.
                        summary.Text = "İşletme kodu: " + challenge.Tenant + "\r\nKullanıcı: " + challenge.Account + "\r\nSunucu kimliği: " + challenge.Instance + "\r\nBitiş: " + challenge.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + "\r\nYayıncı: " + challenge.IssuerFingerprint;
                    }
                    catch (Exception ex) { challenge = null; MessageBox.Show(ex.Message); }
                }
            };
            sign.Click += (s, e) => {
                // Signing needs both a validated request and the confirmation box ticked.
                if (challenge == null || !confirm.Checked) { MessageBox.Show("Talebi ve müşteri yetkisini doğrulayın."); return; }
                try
                {
                    // The signing key is disposed right after use, and only the signed permit is
                    // written to the file.
                    using (var key = OwnerSigningKey.OpenOrCreate(LicenseOwnerForm.KeyFolder()))
                    {
                        var auth = RecoverySignatures.Sign(challenge, key);
                        using (var d = new SaveFileDialog { Filter = "İmzalı kurtarma izni|*.ytreset", FileName = "hesap-kurtarma.ytreset" })
                            if (d.ShowDialog(dialog) == DialogResult.OK) { ArchiveCrypto.AtomicWrite(d.FileName, Encoding.UTF8.GetBytes(WireJson.Encode(auth))); MessageBox.Show("İzin imzalandı. Özel anahtar bu dosyaya konulmadı."); }
                    }
                }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            };
            dialog.ShowDialog(parent);
        }
    }
}
