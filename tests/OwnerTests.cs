using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

// The licence owner tool's jobs, through its own key and signing classes. The keys made here live
// in a temporary folder and no server is ever given them.
public class OwnerToolTests
{
    static string Folder() { return Path.Combine(Path.GetTempPath(), "sysanix-owner-" + Guid.NewGuid().ToString("N")); }

    [Fact]
    public void LicenceIsSignedForTheBusinessCodeWithSeatsAndModules()
    {
        string folder = Folder();
        using (var key = OwnerSigningKey.OpenOrCreate(folder))
        {
            var grant = new LicenseGrant { Id = WireJson.Random(), Tenant = "ornek", IssuedTo = "Örnek", StartsUtc = DateTime.UtcNow, EndsUtc = DateTime.UtcNow.AddYears(1), MaxActiveUsers = 3, Modules = LicensePolicy.Modules.Take(2).ToList() };
            var license = LicensePolicy.Sign(grant, key);
            var read = WireJson.Decode<LicenseGrant>(license.Payload);
            Assert.Equal("ornek", read.Tenant);
            Assert.Equal(3, read.MaxActiveUsers);
            Assert.Equal(2, read.Modules.Count);
            using (var check = new RSACryptoServiceProvider())
            {
                check.FromXmlString(File.ReadAllText(Path.Combine(folder, "issuer-public.xml")));
                Assert.True(check.VerifyData(Encoding.UTF8.GetBytes(license.Payload), Convert.FromBase64String(license.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Assert.False(check.VerifyData(Encoding.UTF8.GetBytes(license.Payload.Replace("ornek", "baska")), Convert.FromBase64String(license.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            Assert.False(File.ReadAllText(Path.Combine(folder, "issuer-public.xml")).Contains("<D>"));
            grant.Tenant = "";
            Assert.ThrowsAny<Exception>(() => LicensePolicy.Sign(grant, key));
        }
        using (var again = OwnerSigningKey.OpenOrCreate(folder)) Assert.Equal(File.ReadAllText(Path.Combine(folder, "issuer-public.xml")), again.ToXmlString(false));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RecoveryRequestIsSignedIntoAPermitTheServerVerifierReads()
    {
        string folder = Folder();
        using (var key = OwnerSigningKey.OpenOrCreate(folder))
        {
            string issuer = key.ToXmlString(false);
            var request = new RecoveryChallenge { Version = 1, Tenant = "ornek", Account = "yonetici", Nonce = new string('a', 64), Instance = "sunucu-1", ExpiresUtc = DateTime.UtcNow.AddHours(1), IssuerFingerprint = LicensePolicy.Fingerprint(issuer), CredentialDigest = new string('b', 64), UserState = new string('c', 64) };
            var permit = RecoverySignatures.Sign(request, key);
            var read = RecoverySignatures.Verify(permit, issuer);
            Assert.Equal("ornek", read.Tenant);
            Assert.Equal("yonetici", read.Account);
            request.ExpiresUtc = DateTime.UtcNow.AddMinutes(-1);
            Assert.Throws<ArgumentException>(() => RecoverySignatures.Sign(request, key));
            permit.Payload = permit.Payload.Replace("yonetici", "baskasi");
            Assert.ThrowsAny<Exception>(() => RecoverySignatures.Verify(permit, issuer));
        }
        Directory.Delete(folder, true);
    }
}

/// <summary>
/// Drives LicenseOwnerForm as its owner would, in a process of its own: Mono reads HOME (which is
/// Personal, where the tool keeps its key folder and reads the program zip) once a process, so the
/// test starts this driver with HOME in its temporary folder. It clicks through the tool, answers
/// the windows it opens in turn (save dialogs get a file of the output folder), and writes every
/// window as "caption: text" to the log, one a line.
/// </summary>
public static class OwnerToolDriver
{
    public static int Run(string[] args)
    {
        string output = args[0]; var log = new List<string>(); var answers = new Queue<Action<Form>>(); bool unanswered = false;
        Action<string> save = name => answers.Enqueue(f =>
        {
            Client.All(f).OfType<ComboBox>().First(x => x.GetType() == typeof(ComboBox) && x.DropDownStyle == ComboBoxStyle.DropDown).Text = Path.Combine(output, name);
            Client.Click(f, "Save");
        });
        Action ok = () => answers.Enqueue(f => Client.Close(f, DialogResult.OK));
        var form = new LicenseOwnerForm(); var seen = new HashSet<Form>();
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x != form && x.Visible && !x.IsDisposed);
            if (f == null || !seen.Add(f)) return;
            log.Add((f.Text + ": " + Client.TextOf(f)).Replace("\r", "").Replace("\n", "\\n"));
            var answer = answers.Count > 0 ? answers.Dequeue() : null;
            if (answer == null) { unanswered = true; log.Add("YANITSIZ"); Client.Close(f, DialogResult.Cancel); return; }
            f.BeginInvoke((Action)(() => answer(f)));
        };
        form.Shown += (s, e) => form.BeginInvoke((Action)(() =>
        {
            try
            {
                // An empty business code: both the licence and the trial package are refused.
                Client.Fill(form, "İşletme kodu", "");
                ok(); Client.Click(form, "İmzalı lisans oluştur");
                ok(); Client.Click(form, "3 aylık deneme paketi hazırla");
                // Code "ornek", 3 seats, the first two modules: the licence, then the trial package.
                Client.Fill(form, "İşletme kodu", "ornek"); Client.Fill(form, "Etkin kullanıcı hakkı (0: sınır atanmaz)", 3);
                var modules = (CheckedListBox)Client.Input(form, "Etkin modüller"); modules.SetItemChecked(modules.Items.Count - 1, false);
                save("ornek.ytlicense"); ok(); Client.Click(form, "İmzalı lisans oluştur");
                save("ornek-3-Aylik-Deneme.zip"); ok(); Client.Click(form, "3 aylık deneme paketi hazırla");
            }
            catch (Exception ex) { log.Add("HATA: " + ex); unanswered = true; }
            form.Close();
        }));
        timer.Start();
        Application.Run(form);
        timer.Dispose();
        File.WriteAllLines(Path.Combine(output, "pencereler.txt"), log, Encoding.UTF8);
        return unanswered ? 1 : 0;
    }
}

// Through the owner tool's own window (LicenseOwnerForm), run by OwnerToolDriver with its
// profile (HOME, so the key folder and the program zip) in a temporary folder; no server is given
// anything made here.
public class OwnerToolWindowTests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory, Out = Path.GetFullPath(Path.Combine(Bin, "..", "..", "out"));

    [Fact]
    public void TheTrialPackageIsBuiltFromTheProgramZipAndAnEmptyBusinessCodeIsRefused()
    {
        string home = Path.Combine(Path.GetTempPath(), "sysanix-owner-home-" + Guid.NewGuid().ToString("N")), output = Path.Combine(home, "cikti");
        Directory.CreateDirectory(output); Directory.CreateDirectory(Path.Combine(home, "SysaNix"));
        try
        {
            // The program zip as the README makes it from the build: the client, the server and their library (and an old issuer key, which the package replaces).
            var program = new[] { "SysaNix-0.23.exe", "SysaNix-0.23.exe.config", "SysaNix-Sunucu.exe", "SysaNix-Sunucu.exe.config", "BouncyCastle.Cryptography.dll" };
            using (var zip = ZipFile.Open(Path.Combine(home, "SysaNix", "SysaNix-0.23-Program.zip"), ZipArchiveMode.Create))
            {
                foreach (var name in program) zip.CreateEntryFromFile(Path.Combine(Out, name), name);
                using (var old = new StreamWriter(zip.CreateEntry("issuer-public.xml").Open())) old.Write("<RSAKeyValue>eski</RSAKeyValue>");
            }
            // The driver's entry point, a line of C# built with mcs against this test assembly.
            File.WriteAllText(Path.Combine(home, "Surucu.cs"), "static class Surucu { [System.STAThread] static int Main(string[] a) { return OwnerToolDriver.Run(a); } }");
            Assert.Equal("", Start("mcs", "-out:\"" + Path.Combine(home, "Surucu.exe") + "\" -r:\"" + Path.Combine(Bin, "SysaNix.Tests.dll") + "\" -r:System.Windows.Forms \"" + Path.Combine(home, "Surucu.cs") + "\"", null).Item2.Trim());
            var run = Start("mono", "\"" + Path.Combine(home, "Surucu.exe") + "\" \"" + output + "\"", home);
            var windows = File.ReadAllLines(Path.Combine(output, "pencereler.txt"));
            Assert.True(run.Item1 == 0, run.Item2 + "\n" + string.Join("\n", windows));
            Assert.Equal(": Lisans geçersiz: işletme kodu, lisans kimliği, tarihler, kullanıcı hakkı veya modül listesi hatalı.", windows[0]);
            Assert.Equal("Deneme paketi oluşturulamadı: İşletme kodu, müşteri adı ve en az bir modül girin.", windows[1]);
            Assert.StartsWith(": Lisans imzalandı.", windows[3]);
            Assert.StartsWith("Deneme paketi hazır: Müşteriye özel kurulum paketi hazır.", windows[5]);
            Assert.Equal(6, windows.Length);

            // The owner's key stayed in the temporary profile; its public half is the package's issuer.
            string keys = Path.Combine(home, "SysaNix", "Lisans-Sahibi"), issuer = File.ReadAllText(Path.Combine(keys, "issuer-public.xml"));
            Assert.True(File.Exists(Path.Combine(keys, "signing-key.bin")));
            using (var zip = ZipFile.OpenRead(Path.Combine(output, "ornek-3-Aylik-Deneme.zip")))
            {
                Func<string, string> text = name => { using (var r = new StreamReader(zip.GetEntry(name).Open(), Encoding.UTF8)) return r.ReadToEnd(); };
                Assert.Equal(program.Concat(new[] { "issuer-public.xml", "trial-license.ytlicense", "3-AY-DENEME.txt" }).OrderBy(x => x, StringComparer.Ordinal), zip.Entries.Select(x => x.FullName).OrderBy(x => x, StringComparer.Ordinal));
                Assert.Equal(new FileInfo(Path.Combine(Out, "SysaNix-0.23.exe")).Length, zip.GetEntry("SysaNix-0.23.exe").Length);
                Assert.Equal(issuer, text("issuer-public.xml"));
                Assert.Contains("3 AYLIK DENEME", text("3-AY-DENEME.txt")); Assert.Contains("İşletme kodu: ornek", text("3-AY-DENEME.txt"));
                var license = WireJson.Decode<SignedLicense>(text("trial-license.ytlicense"));
                var grant = WireJson.Decode<LicenseGrant>(license.Payload);
                Assert.Equal("ornek", grant.Tenant); Assert.Equal(3, grant.MaxActiveUsers); Assert.Equal(new[] { "ticari", "perakende" }, grant.Modules);
                Assert.Equal(grant.StartsUtc.AddMonths(3), grant.EndsUtc);
                using (var check = new RSACryptoServiceProvider())
                {
                    check.FromXmlString(issuer);
                    Assert.True(check.VerifyData(Encoding.UTF8.GetBytes(license.Payload), Convert.FromBase64String(license.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                }
            }
            var signed = WireJson.Decode<SignedLicense>(File.ReadAllText(Path.Combine(output, "ornek.ytlicense")));
            Assert.Equal(new[] { "ticari", "perakende" }, WireJson.Decode<LicenseGrant>(signed.Payload).Modules);
        }
        finally { try { Directory.Delete(home, true); } catch (IOException) { } }
    }

    /// <summary>Runs a program to its end (at most two minutes) and returns its exit code and output; with home, its profile is that folder.</summary>
    static Tuple<int, string> Start(string file, string args, string home)
    {
        var start = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (home != null)
        {
            start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "local"); start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            start.EnvironmentVariables["MONO_PATH"] = Bin;
        }
        using (var p = Process.Start(start))
        {
            var error = p.StandardError.ReadToEndAsync(); var text = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(120000)) { p.Kill(); p.WaitForExit(5000); throw new TimeoutException(file + " bitmedi."); }
            return Tuple.Create(p.ExitCode, text.Result + error.Result);
        }
    }
}
