using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Drawing.Text;
using System.IO;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;
using System.Web.Script.Serialization;

public sealed class ImportReview {
    public BusinessData Candidate;
    public bool Products;
    public string Culture;
    public string Role;
    public int Count;
    string sourceHash;
    string candidateHash;
    public List<ItemCard> Items = new List<ItemCard>();
    public List<PartyCard> Parties = new List<PartyCard>();

    public static ImportReview Prepare(BusinessData current, ImportTable table,
        Dictionary<string, int> map, bool products, System.Globalization.CultureInfo culture, string role) {
        if (role != "Yönetici") throw new System.UnauthorizedAccessException("Kart aktarımı yönetici yetkisi gerektirir.");
        if (current == null || table == null || map == null || culture == null) throw new ArgumentException("İşletme, dosya, sütun eşleştirmesi ve sayı biçimi gerekli.");
        if (culture.Name != "tr-TR" && culture.Name != "en-US") throw new ArgumentException("Aktarım sayı biçimi Türkçe veya uluslararası olmalı.");
        // Row zero is the header, so 2 to 10001 rows means 1 to 10000 data rows; a row may be
        // shorter than the header but never longer.
        if (table.Rows == null || table.Rows.Count < 2 || table.Rows.Count > 10001 || table.Headers.Length == 0 || table.Headers.Length > 100
            || System.Linq.Enumerable.Any(table.Rows, x => x == null || x.Length > table.Headers.Length)) throw new ArgumentException("Başlık ve en az bir geçerli veri satırı gerekli; 10000 satır sınırı vardır.");
        string[] required = products ? new[] { "Ad", "Barkod" } : new[] { "Ad" };
        foreach (string name in required) {
            int column;
            if (!map.TryGetValue(name, out column) || column < 0 || column >= table.Headers.Length) throw new ArgumentException(name + " sütunu eşleştirilmeli.");
        }
        // A value of -1 marks an unmapped column; any other value must point at an existing
        // header.
        if (System.Linq.Enumerable.Any(map.Values, x => x < -1 || x >= table.Headers.Length)) throw new ArgumentException("Sütun eşleştirmesi dosya başlıklarıyla uyuşmuyor.");
        // The table and map are cloned so the import engine cannot alter the caller's objects; the
        // candidate is built beside current, which stays untouched until the review is accepted.
        BusinessData candidate = ImportEngine.Apply(current, WireJson.Clone(table), new Dictionary<string, int>(map), products, culture);
        BusinessServer.ValidateChange(current, candidate, role);
        var prepared = new ImportReview {
            Candidate = candidate, Products = products, Culture = culture.Name, Role = role,
            sourceHash = WireJson.Hash(WireJson.Encode(current)), candidateHash = WireJson.Hash(WireJson.Encode(candidate))
        };
        // Only cards whose Id is absent from the current data count as imported, and they are
        // cloned so later edits to the candidate do not reach the preview lists.
        prepared.Items = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(candidate.Items,
            x => !System.Linq.Enumerable.Any(current.Items, y => y.Id == x.Id)), WireJson.Clone<ItemCard>));
        prepared.Parties = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(candidate.Parties,
            x => !System.Linq.Enumerable.Any(current.Parties, y => y.Id == x.Id)), WireJson.Clone<PartyCard>));
        prepared.Count = products ? prepared.Items.Count : prepared.Parties.Count;
        // Every data row after the header must yield exactly one new card; for example 11 rows
        // give 10 cards, so a skipped or merged row rejects the whole import.
        if (prepared.Count != table.Rows.Count - 1) throw new ArgumentException("Aktarılan kart sayısı kaynak satırlarıyla uyuşmuyor.");
        return prepared;
    }

    /// <summary>
    /// A review is only usable while the business data still hashes to what it was when prepared,
    /// the role is unchanged and the candidate has not been edited since.
    /// </summary>
    public bool Matches(BusinessData data, string role) {
        return data != null && Candidate != null && Role == role && sourceHash == WireJson.Hash(WireJson.Encode(data))
            && candidateHash == WireJson.Hash(WireJson.Encode(Candidate));
    }
}

public static class ImportTemplates {
    public static string Csv(bool products) {
        return products
            ? "Ad;Barkod;Fiyat;Açılış stok;KDV;KDV dahil;Birim;Kategori\r\n"
            : "Ad;Tür;Telefon;E-posta;Vergi no;Adres\r\n";
    }
}

public static class InstalledUpdateHost {
    public static string ServiceCommand() {
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SysaNix"))
            return key == null ? null : Environment.ExpandEnvironmentVariables(Convert.ToString(key.GetValue("ImagePath")));
    }

    public static string ServiceFolder() {
        string command = ServiceCommand();
        if (string.IsNullOrEmpty(command)) return null;
        // Only a quoted executable path at the start of the service command is accepted; an
        // unquoted path throws rather than guessing where the folder ends.
        var path = System.Text.RegularExpressions.Regex.Match(command, @"^""([^""]+\.exe)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!path.Success) throw new InvalidOperationException("Kurulu hizmet yolu tanınamadı; hizmet yapılandırması korunarak durduruldu.");
        return System.IO.Path.GetDirectoryName(path.Groups[1].Value);
    }

    public static string ServiceData() {
        string command = ServiceCommand();
        if (string.IsNullOrEmpty(command)) return null;
        // The data root must appear as a quoted --root argument, otherwise the update stops before
        // touching files.
        var match = Regex.Match(command, @"--root\s+""([^""]+)""", RegexOptions.IgnoreCase);
        if (!match.Success) throw new InvalidOperationException("Hizmet veri yolu doğrulanamadı. Güncelleme yapılmadı.");
        return match.Groups[1].Value;
    }

    /// <summary>
    /// The customer edition first prefers the folder the registered service runs from; failing
    /// that, both editions fall back to the desktop shortcut target, and null means no recognized
    /// installation was found.
    /// </summary>
    public static string Find(bool owner) {
        if (!owner) {
            try {
                var service = ServiceFolder();
                if (service != null && InstallUpdate.Recognized(service, false)) return service;
            } catch { }
        }
        string link = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            owner ? "SysaNix Lisans Sahibi.lnk" : "SysaNix.lnk");
        try {
            if (System.IO.File.Exists(link)) {
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                object shortcut = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { link });
                string target = (string)shortcut.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, shortcut, new object[0]);
                string folder = System.IO.Path.GetDirectoryName(target);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                if (InstallUpdate.Recognized(folder, owner)) return folder;
            }
        } catch { }
        return null;
    }

    public static void RequireClosed(string target) {
        foreach (var process in System.Diagnostics.Process.GetProcesses()) {
            using (process) {
                // Processes whose module path cannot be read are skipped, so only accessible
                // program instances block the update.
                string path; try { path = process.MainModule.FileName; } catch { continue; }
                if (string.Equals(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFullPath(target).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    && (System.IO.Path.GetFileName(path) == "SysaNix-0.23.exe"
                    || System.IO.Path.GetFileName(path) == "SysaNix-LisansSahibi.exe"))
                    throw new InvalidOperationException("Açık SysaNix programında işlemlerinizi kaydedip programı kapatın, ardından yeniden Kurulumu başlat düğmesine basın. Verileriniz değiştirilmedi.");
            }
        }
    }

    public static bool Stop() {
        using (var service = new ServiceController("SysaNix")) {
            // True only when this call had to stop the service, so the caller restarts it only if
            // it was running before.
            bool stopped = service.Status != ServiceControllerStatus.Stopped;
            if (stopped) {
                if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            return stopped;
        }
    }

    public static void Start() {
        using (var service = new ServiceController("SysaNix")) {
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            // The short wait after reaching Running catches a service that starts and then exits
            // at once.
            Thread.Sleep(1500); service.Refresh();
            if (service.Status != ServiceControllerStatus.Running) throw new InvalidOperationException("Yeni hizmet çalışır durumda kalamadı.");
        }
    }

    public static int RunEmbedded(System.Reflection.Assembly assembly, bool owner) {
        InstallUpdate updater = null; bool serviceCopy = false, serviceStopped = false; string extract = null, zip = null;
        string log = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SysaNix", "Updates", owner ? "owner-update.log" : "customer-update.log");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(log));
        try {
            // A --target argument overrides discovery; it must still be a recognized installation.
            var args = Environment.GetCommandLineArgs(); int t = Array.IndexOf(args, "--target");
            string target = t >= 0 && t + 1 < args.Length ? args[t + 1] : Find(owner);
            if (string.IsNullOrEmpty(target) || !InstallUpdate.Recognized(target, owner)) throw new InvalidOperationException("Güncellenecek mevcut kurulum bulunamadı.");
            RequireClosed(target);
            string service = owner ? null : ServiceFolder();
            // The service is only stopped when it runs from the same folder being updated; paths
            // are compared case-insensitively without a trailing backslash.
            serviceCopy = service != null && string.Equals(System.IO.Path.GetFullPath(service).TrimEnd('\\'),
                System.IO.Path.GetFullPath(target).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            extract = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ValvitorUpdate-" + Guid.NewGuid().ToString("N"));
            zip = extract + ".zip";
            using (var package = assembly.GetManifestResourceStream(owner ? "OwnerPackage.zip" : "CustomerPackage.zip")) {
                if (package == null) throw new InvalidDataException("Gömülü kurulum paketi yok.");
                using (var output = System.IO.File.Create(zip)) package.CopyTo(output);
            }
            InstallUpdate.Extract(zip, extract, owner);
            if (!InstallUpdate.Recognized(extract, owner)) throw new InvalidDataException("Program dosyası eksik.");
            updater = new InstallUpdate(target, owner);
            if (serviceCopy) {
                // The service must be stopped before its data is saved and files are replaced,
                // since a running service may hold them open.
                serviceStopped = Stop();
                updater.SaveData(ServiceData());
            }
            updater.Apply(extract, null);
            // Restart comes before Complete so a service that fails to start still triggers
            // rollback through the catch block.
            if (serviceCopy && serviceStopped) Start();
            updater.Complete();
            System.IO.File.WriteAllText(log, "OK\r\nTarget: " + target + "\r\nBackup: " + updater.Backup);
            return 0;
        } catch (Exception error) {
            string message = error.Message;
            if (updater != null) {
                try {
                    // The service is stopped again before rollback because a failed restart may
                    // have left it partly running.
                    if (serviceCopy) Stop();
                    updater.Rollback();
                    if (serviceCopy && serviceStopped) Start();
                    message += " Önceki sürüm geri yüklendi.";
                } catch (Exception rollback) { message += " Geri dönüş tamamlanamadı: " + rollback.Message + " Yedek: " + updater.Backup; }
            }
            System.IO.File.WriteAllText(log, "ERROR\r\n" + message);
            return 1;
        } finally {
            // Temporary package and extraction folder are removed on every path; failures here are
            // ignored so they never hide the update result.
            if (zip != null && System.IO.File.Exists(zip)) try { System.IO.File.Delete(zip); } catch { }
            if (extract != null && System.IO.Directory.Exists(extract)) try { System.IO.Directory.Delete(extract, true); } catch { }
        }
    }
}
