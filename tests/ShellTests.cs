using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The client starts. Without --demo it opens the sign-in page, with --demo the shell on
// local data, whose module tree lists the pages and opens each of them.
[Collection("client")]
public class ShellTests
{
    static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out"));

    [Fact]
    public void TheProgramStartsAtTheSignInPage()
    {
        // The real program, as `xvfb-run -a mono SysaNix-0.23.exe` starts it (Main: mutex, tr-TR, icon), with its own profile folder.
        string home = Path.Combine(Path.GetTempPath(), "sysanix-home-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(home);
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, "SysaNix-0.23.exe") + "\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "local"); start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        using (var p = Process.Start(start))
            try { if (p.WaitForExit(4000)) Assert.Fail("İstemci kapandı: " + p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd()); }
            finally { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); try { Directory.Delete(home, true); } catch (IOException) { } }
        // The same start in this process shows the sign-in page, with no shell behind it.
        using (var c = new Client(demo: false))
            c.Do(() =>
            {
                Assert.Null(c.Get("tabs"));
                Assert.Contains(Client.All(c.App).OfType<Label>(), l => l.Text == "SysaNix - Güvenli Sunucu Girişi");
                Assert.NotNull(Client.Input(c.App, "Kullanıcı adı") as TextBox);
                Client.All(c.App).OfType<Button>().Single(b => b.Text == "Giriş yap");
            });
    }

    // xdotool (Debian's) on the test's own X display. Mono gives every control an X window named by its
    // text; its WM_NAME holds the UTF-8 bytes, so a pattern spells only the ASCII letters of a name.
    static string XdoTool(string arguments)
    {
        using (var p = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        { string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output.Trim(); }
    }
    static string Window(string pattern)
    {
        for (int i = 0; i < 100; i++) { string found = XdoTool("search --onlyvisible --name \"" + pattern + "\""); if (found.Length > 0) return found.Split('\n')[0]; Thread.Sleep(200); }
        return null;
    }

    [Fact]
    public void ARefusalThrownByAClickShowsItsWarningAndTheProgramGoesOn()
    {
        // A real click, whose exception reaches Mono's message loop (the harness would catch it).
        string home = Path.Combine(Path.GetTempPath(), "sysanix-home-" + Guid.NewGuid().ToString("N")), file = Path.Combine(home, "isletme.json");
        var data = BusinessData.Seed(); data.Parties.Clear(); data.Save(file);
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, "SysaNix-0.23.exe") + "\" --demo --data \"" + file + "\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "local"); start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        using (var p = Process.Start(start))
            try
            {
                // "Cari hesaplar" with no card, then "Düzenle": the page's own refusal "Cari kart seçiniz.".
                foreach (var button in new[] { "^Cari hesaplar$", "^D.*zenle$" })
                {
                    string id = Window(button); Assert.True(id != null, button + " yok; program: " + p.HasExited);
                    XdoTool("mousemove --window " + id + " 10 10 click 1");
                }
                // The warning "İşlem yapılmadı" is open over the main window, and the program goes on.
                Assert.True(Window("^.*lem yap.*lmad.*$") != null, "Uyarı açılmadı; program kapandı: " + p.HasExited);
                Assert.NotNull(Window("^SysaNix .* Deneme i.*letmesi$")); Assert.False(p.HasExited);
            }
            finally { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); try { Directory.Delete(home, true); } catch (IOException) { } }
    }

    [Fact]
    public void TheDemoShellOpensEveryPageOfItsTree()
    {
        using (var c = new Client())
        {
            var pages = c.Do(() =>
            {
                Assert.Equal("AYRI DENEME ALANI", c.Get<Label>("title").Text);
                var tree = c.Get<TreeView>("tree");
                var headings = tree.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                Assert.Equal(new[] { "Genel", "Satış", "Cari ve kasa", "Stok", "Üretim", "Teknik servis", "Muhasebe", "E-belge", "Ayarlar" }, headings);
                return tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Select(n => n.Text).ToList();
            });
            Assert.Contains("Barkodlu satış", pages); Assert.Contains("Veri yedekleme", pages); Assert.DoesNotContain("Otomatik yedek", pages);
            var failures = new List<string>();
            foreach (var page in pages)
            {
                try
                {
                    c.Do(() =>
                    {
                        c.Invoke("LiveNavigate", page);
                        if (!(c.Page is WorkspacePage) || c.Page.Controls.Count == 0) throw new InvalidOperationException("sayfa açılmadı");
                    });
                }
                catch (Exception ex) { failures.Add(page + ": " + ex.GetType().Name + " " + ex.Message); }
            }
            Assert.True(failures.Count == 0, string.Join("\n", failures));
        }
    }

    [Fact]
    public void AReasonIsRequiredAndAnUnsavedTabAsksBeforeClosing()
    {
        using (var c = new Client())
        {
            // DecisionDialog: an empty reason is refused with a warning, the written one is returned.
            c.Answer(d => Client.Click(d, "Tamam")).Answer(DialogResult.OK)
             .Answer(d => { Client.Fill(d, "Kalite durumu gerekçesi", "Numune bozuk"); Client.Click(d, "Tamam"); });
            Assert.Equal("Numune bozuk", c.Invoke("DecisionDialog", "Bloke et", "Kalite durumu gerekçesi"));
            Assert.Equal(2, c.Dialogs.Count); Assert.StartsWith("Bloke et: ", c.Dialogs[0]); Assert.EndsWith(": Gerekçe boş bırakılamaz.", c.Dialogs[1]);
            c.Answer(d => Client.Click(d, "Vazgeç"));
            Assert.Null(c.Invoke("DecisionDialog", "Bloke et", "Kalite durumu gerekçesi"));
            // A window nobody answers is closed and fails the step instead of hanging it.
            var left = Assert.ThrowsAny<Exception>(() => c.Invoke("DecisionDialog", "İptal", "Gerekçe"));
            Assert.Contains("Yanıtlanmayan pencere: İptal", left.Message);
            // A tab with a changed field asks before the toolbar closes it; No keeps it, Yes closes it.
            // (Focus goes back to the module tree first: under Mono, removing the last tab while a
            // control inside it has focus throws in TabControl.SelectedTab.)
            c.Do(() =>
            {
                c.Invoke("LiveNavigate", "KDV hesaplama");
                var page = c.Page; var tabs = c.Get<WorkspaceTabs>("tabs");
                var close = c.Get<ToolStrip>("tools").Items.Cast<ToolStripItem>().Single(i => i.Text == "Sekmeyi kapat");
                var amount = (NumericUpDown)Client.Input(page, "Tutar (₺)"); amount.Focus(); amount.Value = 125; c.Get<TreeView>("tree").Focus();
                c.Answer(DialogResult.No); close.PerformClick(); Assert.Contains(page, tabs.TabPages.Cast<TabPage>());
                Assert.EndsWith("\"KDV hesaplama\" sekmesinde kaydedilmemiş değişiklik var. Sekme kapatılsın mı?", c.Dialogs.Last());
                c.Answer(DialogResult.Yes); close.PerformClick(); Assert.DoesNotContain(page, tabs.TabPages.Cast<TabPage>());
                Assert.Equal(6, c.Dialogs.Count);
            });
        }
    }
}
