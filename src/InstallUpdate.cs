using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Copies an extracted package over an installation folder and keeps what it replaced, so a failed
/// install or update can be undone. Every file it replaces, and the service data saved before it,
/// goes to the backup folder; that folder stays after Complete as the rollback copy shown to the
/// user.
/// </summary>
public sealed class InstallUpdate {
    public readonly string Target;
    public readonly bool Owner;
    public readonly string Backup;
    readonly List<string> replaced = new List<string>(), created = new List<string>(), createdFolders = new List<string>(), temporary = new List<string>();
    string data;

    public InstallUpdate(string target, bool owner) {
        Target = Path.GetFullPath(target); Owner = owner;
        Backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaNix", "Updates",
            (owner ? "Yedek-LisansSahibi-" : "Yedek-") + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Backup);
    }

    /// <summary>
    /// A customer installation holds both the client and the server program; the owner edition holds
    /// the licence owner program.
    /// </summary>
    public static bool Recognized(string dir, bool owner) {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
        return owner ? File.Exists(Path.Combine(dir, "SysaNix-LisansSahibi.exe"))
            : File.Exists(Path.Combine(dir, "SysaNix-0.23.exe")) && File.Exists(Path.Combine(dir, "SysaNix-Sunucu.exe"));
    }

    /// <summary>
    /// Unpacks the package into dir. An entry whose path leaves dir stops the extraction; what the
    /// package must contain is checked by the caller through Recognized.
    /// </summary>
    public static void Extract(string zip, string dir, bool owner) {
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        using (var archive = ZipFile.OpenRead(zip)) {
            foreach (var entry in archive.Entries) {
                string path = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Kurulum paketinde geçersiz dosya yolu: " + entry.FullName);
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                entry.ExtractToFile(path, true);
            }
        }
    }

    /// <summary>
    /// Copies the service data folder into the backup while the service is stopped. A folder that
    /// does not exist yet has nothing to save. The data counts as saved only once the whole copy
    /// succeeded, so a rollback after a partial copy never writes it back.
    /// </summary>
    public void SaveData(string dir) {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        dir = Path.GetFullPath(dir);
        string copy = Path.Combine(Backup, "data");
        foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
            string to = Path.Combine(copy, Relative(dir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(file, to, true);
        }
        Directory.CreateDirectory(copy); data = dir;
    }

    /// <summary>
    /// Copies every file of the extracted package over the target. All files about to be replaced
    /// are backed up first, so a failure during the backup leaves the target untouched. Each file
    /// is then written to a temporary name beside its destination and moved into place. Files in the
    /// target that the package does not contain (data, settings) are left alone.
    /// </summary>
    public void Apply(string dir, Action<string> progress) {
        string source = Path.GetFullPath(dir);
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
        var names = new List<string>();
        foreach (string file in files) names.Add(Relative(source, file));
        foreach (string name in names) {
            string existing = Path.Combine(Target, name);
            if (!File.Exists(existing)) continue;
            string to = Path.Combine(Backup, "program", name);
            Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(existing, to, true);
        }
        foreach (string name in names) {
            string to = Path.Combine(Target, name), folder = Path.GetDirectoryName(to);
            CreateFolder(folder);
            bool exists = File.Exists(to);
            string temp = to + "." + Guid.NewGuid().ToString("N") + ".tmp";
            temporary.Add(temp);
            File.Copy(Path.Combine(source, name), temp, true);
            if (exists) replaced.Add(name); else created.Add(name);
            Place(temp, to);
            if (progress != null) progress(name);
        }
    }

    /// <summary>
    /// Ends the update: leftover temporary files are removed and the rollback lists are cleared. The
    /// backup folder is kept as the rollback copy unless nothing was put in it.
    /// </summary>
    public void Complete() {
        RemoveTemporary();
        replaced.Clear(); created.Clear(); createdFolders.Clear(); data = null;
        try { if (Directory.Exists(Backup) && Directory.GetFileSystemEntries(Backup).Length == 0) Directory.Delete(Backup); } catch { }
    }

    /// <summary>
    /// Puts back every replaced file from the backup, removes the files and folders the update
    /// added, and writes the saved service data back over its folder. Every step is tried; the
    /// first failure is reported at the end with the backup path still intact.
    /// </summary>
    public void Rollback() {
        Exception first = null;
        RemoveTemporary();
        foreach (string name in created) {
            try { string file = Path.Combine(Target, name); if (File.Exists(file)) File.Delete(file); } catch (Exception e) { if (first == null) first = e; }
        }
        foreach (string name in replaced) {
            try {
                string to = Path.Combine(Target, name), temp = to + "." + Guid.NewGuid().ToString("N") + ".tmp";
                temporary.Add(temp); File.Copy(Path.Combine(Backup, "program", name), temp, true); Place(temp, to);
            } catch (Exception e) { if (first == null) first = e; }
        }
        for (int i = createdFolders.Count - 1; i >= 0; i--)
            try { if (Directory.Exists(createdFolders[i]) && Directory.GetFileSystemEntries(createdFolders[i]).Length == 0) Directory.Delete(createdFolders[i]); } catch { }
        if (data != null) {
            // The data folder is made equal to the saved copy; a file written after the save, such
            // as a database journal from a briefly started service, would not match the restored
            // database.
            string copy = Path.Combine(Backup, "data");
            try {
                var saved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string file in Directory.GetFiles(copy, "*", SearchOption.AllDirectories)) saved.Add(Relative(copy, file));
                if (Directory.Exists(data))
                    foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
                        if (!saved.Contains(Relative(data, file))) File.Delete(file);
                foreach (string name in saved) {
                    string to = Path.Combine(data, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(Path.Combine(copy, name), to, true);
                }
            } catch (Exception e) { if (first == null) first = e; }
        }
        RemoveTemporary();
        if (first != null) throw new IOException("Önceki sürüm tam geri yüklenemedi: " + first.Message, first);
        replaced.Clear(); created.Clear(); createdFolders.Clear(); data = null;
    }

    void CreateFolder(string folder) {
        if (Directory.Exists(folder)) return;
        string parent = Path.GetDirectoryName(folder);
        if (!string.IsNullOrEmpty(parent)) CreateFolder(parent);
        Directory.CreateDirectory(folder); createdFolders.Add(folder);
    }

    void RemoveTemporary() {
        foreach (string temp in temporary) try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        temporary.Clear();
    }

    static void Place(string temp, string to) {
        if (File.Exists(to)) File.Replace(temp, to, null); else File.Move(temp, to);
    }

    static string Relative(string root, string file) {
        return Path.GetFullPath(file).Substring(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar);
    }
}
