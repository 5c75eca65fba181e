using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

public static class LicenseOwnerProgram
{
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LicenseOwnerForm());
    }
}

public class LicenseOwnerForm : Form
{
    TextBox tenant = new TextBox { Width = 530 };
    TextBox issued = new TextBox { Width = 530, Text = "owner@mail.example" };
    NumericUpDown users = new NumericUpDown { Width = 250, Minimum = 0, Maximum = 1000000, Value = 3 };
    DateTimePicker until = new TurkishDateTimePicker { Width = 250, Value = DateTime.Today.AddYears(1), Format = DateTimePickerFormat.Short };
    CheckBox forever = new CheckBox { Text = "Süresiz", AutoSize = true };
    CheckedListBox modules = new CheckedListBox { Width = 530, Height = 140, CheckOnClick = true };
    public LicenseOwnerForm()
    {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "SysaNix — Ana Yönetici"; Size = new Size(720, 850); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 10);
        var f = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(30) }; Controls.Add(f);
        Add(f, "Lisans sahibi: owner@mail.example"); Add(f, "Bu araç bağımsız çalışır. Özel imza anahtarı bu Windows kullanıcısında korunur.");
        Add(f, "İşletme kodu"); f.Controls.Add(tenant);
        Add(f, "Lisansın verildiği kişi / işletme"); f.Controls.Add(issued);
        Add(f, "Etkin kullanıcı hakkı (0: sınır atanmaz)"); f.Controls.Add(users);
        Add(f, "Bitiş tarihi"); f.Controls.Add(until); f.Controls.Add(forever);
        forever.CheckedChanged += (s, e) => until.Enabled = !forever.Checked;
        Add(f, "Etkin modüller");
        foreach (var m in LicensePolicy.Modules) modules.Items.Add(m, true);
        f.Controls.Add(modules);
        var create = new Button { Text = "İmzalı lisans oluştur", AutoSize = true, Height = 42 }; f.Controls.Add(create);
        create.Click += (s, e) =>
        {
            try
            {
                // Start time is set 5 minutes in the past to allow for clock skew. The end date is
                // the start of the day after the chosen date, so the chosen day itself is fully
                // valid. A null end date means the license has no expiry.
                var grant = new LicenseGrant { Id = WireJson.Random(), Tenant = tenant.Text.Trim(), IssuedTo = issued.Text.Trim(), StartsUtc = DateTime.UtcNow.AddMinutes(-5), EndsUtc = forever.Checked ? (DateTime?)null : until.Value.Date.AddDays(1).ToUniversalTime(), MaxActiveUsers = (int)users.Value, Modules = modules.CheckedItems.Cast<string>().ToList() };
                using (var key = OwnerSigningKey.OpenOrCreate(KeyFolder()))
                {
                    var license = LicensePolicy.Sign(grant, key);
                    using (var sfd = new SaveFileDialog { Filter = "İmzalı lisans|*.ytlicense", FileName = SafeFile(grant.Tenant) + ".ytlicense" })
                        if (sfd.ShowDialog(this) == DialogResult.OK)
                        {
                            File.WriteAllText(sfd.FileName, WireJson.Encode(license), Encoding.UTF8);
                            MessageBox.Show("Lisans imzalandı. Müşteri ana bilgisayarında Lisans ve modüller ekranından yüklenebilir.\nÖzel anahtar lisans dosyasına konulmadı.");
                        }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        };
        var prepareTrial = new Button { Text = "3 aylık deneme paketi hazırla", AutoSize = true, Height = 42 };
        f.Controls.Add(prepareTrial);
        prepareTrial.Click += (s, e) => CreateTrialPackage();
        var recovery = new Button { Text = "Yetkili hesap kurtarma", AutoSize = true };
        f.Controls.Add(recovery); recovery.Click += (s, e) => OwnerRecoveryUI.Open(this);
        Add(f, "Anahtar klasörü: " + KeyFolder()); Add(f, "Müşteriye yalnız issuer-public.xml ve imzalı lisans verilir. signing-key.bin özel anahtardır.");
    }
    /// <summary>
    /// Builds a customer setup zip from the prepared program package. It adds the issuer public key
    /// and a freshly signed three-month license, and the trial period starts counting at this call.
    /// </summary>
    void CreateTrialPackage()
    {
        try
        {
            var code = tenant.Text.Trim(); var customer = issued.Text.Trim();
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(customer) || modules.CheckedItems.Count == 0) throw new InvalidOperationException("İşletme kodu, müşteri adı ve en az bir modül girin.");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SysaNix");
            string programPackage = Path.Combine(folder, "SysaNix-0.23-Program.zip");
            if (!File.Exists(programPackage)) throw new FileNotFoundException("Müşteri program paketi bulunamadı. Önce SysaNix 0.23 Program paketini hazırlayın.", programPackage);
            var now = DateTime.UtcNow;
            var grant = new LicenseGrant { Id = WireJson.Random(), Tenant = code, IssuedTo = customer, StartsUtc = now, EndsUtc = now.AddMonths(3), MaxActiveUsers = (int)users.Value, Modules = modules.CheckedItems.Cast<string>().ToList() };
            SignedLicense license; string issuerXml;
            // Only the public half of the key is exported into the package. The private key stays
            // in the key folder.
            using (var key = OwnerSigningKey.OpenOrCreate(KeyFolder()))
            {
                license = LicensePolicy.Sign(grant, key);
                issuerXml = key.ToXmlString(false);
            }
            using (var save = new SaveFileDialog { Filter = "Müşteri 3 aylık deneme paketi|*.zip", InitialDirectory = folder, FileName = SafeFile(code) + "-3-Aylik-Deneme.zip" })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                // The archive is written to a temporary file and moved into place only when
                // complete, so a failure never leaves a partial zip under the chosen name.
                string temp = save.FileName + ".tmp";
                try
                {
                    if (File.Exists(temp)) File.Delete(temp);
                    using (var source = ZipFile.OpenRead(programPackage))
                    using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                    {
                        foreach (var entry in source.Entries)
                        {
                            // Any issuer key or trial license already in the program package is
                            // skipped, so the zip never holds two entries with the same name.
                            if (entry.FullName == "issuer-public.xml" || entry.FullName == "trial-license.ytlicense") continue;
                            var copy = archive.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                            using (var input = entry.Open()) using (var output = copy.Open()) input.CopyTo(output);
                        }
                        AddZipText(archive, "issuer-public.xml", issuerXml);
                        AddZipText(archive, "trial-license.ytlicense", WireJson.Encode(license));
                        AddZipText(archive, "3-AY-DENEME.txt", "RALVOTO — 3 AYLIK DENEME\r\nİşletme kodu: " + code + "\r\nLisans oluşturulma zamanı: " + grant.StartsUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + "\r\nLisans bitişi: " + grant.EndsUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + "\r\n\r\nBu paketi müşteriye kurulum sırasında verin. Lisans, ilk ana bilgisayar kurulumu sırasında otomatik yüklenir. Süre lisansın hazırlanmasıyla başlar; üç ayın tamamı için paketi teslim gününde hazırlayın.\r\n");
                    }
                    // File.Move fails if the target exists, so an existing file the user chose to
                    // overwrite is deleted first.
                    if (File.Exists(save.FileName)) File.Delete(save.FileName);
                    File.Move(temp, save.FileName);
                    MessageBox.Show("Müşteriye özel kurulum paketi hazır. Lisans ilk ana bilgisayar kurulumunda otomatik yüklenir. Üç aylık süre şimdi başladı.\n\nPaket: " + save.FileName + "\n\nPaket yalnız işletme kodu " + code + " için geçerlidir.", "Deneme paketi hazır");
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        catch (Exception exc) { MessageBox.Show(exc.Message, "Deneme paketi oluşturulamadı"); }
    }
    static void AddZipText(ZipArchive archive, String name, String text)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using (var stream = entry.Open()) { var b = Encoding.UTF8.GetBytes(text); stream.Write(b, 0, b.Length); }
    }
    /// <summary>
    /// Keeps only letters, digits, '-' and '_' for a file name. An empty result gives a name made
    /// of the extension alone.
    /// </summary>
    static string SafeFile(string value) { return new string(value.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray()); }
    static void Add(FlowLayoutPanel f, string text) { f.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(600, 0), Margin = new Padding(4, 9, 4, 5) }); }
    public static string KeyFolder() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SysaNix", "Lisans-Sahibi"); }
}
