using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// EndsUtc null means the license does not expire. A MaxActiveUsers of 0 sets no user limit, as the
/// form shows.
/// </summary>
public class LicenseGrant { public string Id; public string Tenant; public string IssuedTo; public DateTime StartsUtc; public DateTime? EndsUtc; public int MaxActiveUsers; public List<string> Modules = new List<string>(); }
/// <summary>
/// Payload and Signature are kept as separate strings so the signature can be checked against the
/// exact payload.
/// </summary>
public class SignedLicense { public string Payload, Signature; }
public class LicenseInfo
{
    public string IssuerFingerprint, Mode, Status, MaskedId, IssuedTo;
    public int IssuerKeyBits;
    public DateTime? EndsUtc;
    public int MaxActiveUsers;
    public List<string> Modules;
    public bool CanUse;
}

/// <summary>
/// The program's licence rules. A licence is the owner's RSA-SHA256 signature over the exact payload
/// text, checked with the pinned issuer key; without a pinned key no licence verifies. A tenant may
/// work while its licence is inside its dates or while the trial recorded on the tenant runs.
/// </summary>
public class LicensePolicy
{
    /// <summary>Module names a licence can grant; BusinessServer asks for these in CheckModule.</summary>
    public static readonly ReadOnlyCollection<string> Modules = Array.AsReadOnly(new[] { "ticari", "perakende", "servis" });
    public readonly string PinnedPublicKey, IssuerFingerprint;
    readonly bool requireIssuer;
    readonly int issuerBits;
    /// <summary>
    /// The key pinned in the server store wins; the issuer-public.xml seed in the data folder is read
    /// only while nothing is pinned yet. With no key at all nothing verifies, whatever requireIssuer
    /// says.
    /// </summary>
    public LicensePolicy(string root, string issuerXml, bool requireIssuer)
    {
        this.requireIssuer = requireIssuer;
        if (issuerXml == null && root != null)
        {
            string path = Path.Combine(root, "issuer-public.xml");
            if (File.Exists(path)) { if (new FileInfo(path).Length > 20000) throw new InvalidDataException("Yayıncı anahtarı geçersiz."); issuerXml = File.ReadAllText(path, Encoding.UTF8); }
        }
        if (issuerXml == null) return;
        PinnedPublicKey = NormalizePublicKey(issuerXml); IssuerFingerprint = Fingerprint(PinnedPublicKey);
        using (var key = RSA.Create()) { key.FromXmlString(PinnedPublicKey); issuerBits = key.KeySize; }
    }
    /// <summary>The payload is the exact WireJson text of the grant and the signature covers its UTF-8 bytes.</summary>
    public static SignedLicense Sign(LicenseGrant grant, RSA key)
    {
        CheckGrant(grant);
        var payload = WireJson.Encode(grant);
        return new SignedLicense { Payload = payload, Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
    }
    /// <summary>Hex SHA-256 of the normalised public key, so the same key always gives the same 64 characters.</summary>
    public static string Fingerprint(string publicKeyXml)
    {
        using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(NormalizePublicKey(publicKeyXml)))).Replace("-", "");
    }
    /// <summary>
    /// Parses an RSA key and returns it in the one standard public form. Private keys, keys under
    /// 2048 bits and anything that does not parse are refused.
    /// </summary>
    public static string NormalizePublicKey(string xml)
    {
        try
        {
            using (var key = new RSACryptoServiceProvider())
            {
                key.FromXmlString(xml);
                if (!key.PublicOnly) throw new InvalidDataException("Yayıncı anahtarı özel anahtar içeriyor; müşteriye yalnız açık anahtar verilir.");
                if (key.KeySize < 2048) throw new InvalidDataException("Yayıncı anahtarı en az 2048 bit olmalı.");
                return key.ToXmlString(false);
            }
        }
        catch (InvalidDataException) { throw; }
        catch (Exception) { throw new InvalidDataException("Yayıncı anahtarı geçersiz."); }
    }
    /// <summary>
    /// Checks the signature, the form of the grant and that it names this tenant. Dates are not
    /// checked here, so an expired licence still verifies (for example inside a migration package);
    /// Info decides whether it can be used now.
    /// </summary>
    public LicenseGrant Verify(SignedLicense license, string tenant)
    {
        if (PinnedPublicKey == null) throw new InvalidDataException("Lisans yayıncı anahtarı yapılandırılmadı; imzalı lisans doğrulanamaz.");
        if (license == null || String.IsNullOrEmpty(license.Payload) || license.Payload.Length > 80000 || String.IsNullOrEmpty(license.Signature) || license.Signature.Length > 2000) throw new InvalidDataException("Lisans geçersiz: dosya eksik veya bozuk.");
        byte[] signature;
        try { signature = Convert.FromBase64String(license.Signature); } catch (FormatException) { throw new InvalidDataException("Lisans geçersiz: imza bozuk."); }
        using (var key = RSA.Create())
        {
            key.FromXmlString(PinnedPublicKey);
            if (signature.Length != (key.KeySize + 7) / 8 || !key.VerifyData(Encoding.UTF8.GetBytes(license.Payload), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Lisans geçersiz: yayıncı imzası doğrulanamadı.");
        }
        LicenseGrant grant;
        try { grant = WireJson.Decode<LicenseGrant>(license.Payload); } catch (Exception) { throw new InvalidDataException("Lisans geçersiz: içerik okunamadı."); }
        CheckGrant(grant);
        if (grant.Tenant != tenant) throw new InvalidDataException("Lisans bu işletme kodu için verilmemiş. Lisanstaki işletme kodu: " + grant.Tenant);
        return grant;
    }
    static void CheckGrant(LicenseGrant g)
    {
        if (g == null || String.IsNullOrWhiteSpace(g.Id) || String.IsNullOrWhiteSpace(g.Tenant) || g.Modules == null || g.MaxActiveUsers < 0 || g.StartsUtc == default(DateTime) || (g.EndsUtc.HasValue && g.EndsUtc.Value <= g.StartsUtc)) throw new InvalidDataException("Lisans geçersiz: işletme kodu, lisans kimliği, tarihler, kullanıcı hakkı veya modül listesi hatalı.");
    }
    /// <summary>
    /// A verified licence inside its dates wins; otherwise a running trial (all modules, no user
    /// limit) is used. A licence that does not verify shows as invalid and cannot be used.
    /// </summary>
    public LicenseInfo Info(TenantRecord tenant)
    {
        var now = DateTime.UtcNow;
        var info = new LicenseInfo { IssuerFingerprint = IssuerFingerprint, IssuerKeyBits = issuerBits, Mode = PinnedPublicKey == null && !requireIssuer ? "Geliştirme" : "Lisanssız", Status = "Etkin değil", Modules = new List<string>() };
        LicenseGrant grant = null;
        if (tenant.License != null) { info.Mode = "Lisanslı"; info.Status = "Geçersiz"; try { grant = Verify(tenant.License, tenant.Id); } catch (Exception) { } }
        if (grant != null)
        {
            info.MaskedId = grant.Id.Length <= 8 ? "••••" : grant.Id.Substring(0, 4) + "••••" + grant.Id.Substring(grant.Id.Length - 4);
            info.IssuedTo = grant.IssuedTo; info.EndsUtc = grant.EndsUtc; info.MaxActiveUsers = grant.MaxActiveUsers; info.Modules = new List<string>(grant.Modules);
            info.CanUse = grant.StartsUtc <= now && (!grant.EndsUtc.HasValue || now < grant.EndsUtc.Value);
            info.Status = info.CanUse ? "Etkin" : now < grant.StartsUtc ? "Henüz başlamadı" : "Süresi doldu";
        }
        // The trial shows only when it runs or when there is no licence to show instead.
        if (!info.CanUse && tenant.TrialStartsUtc.HasValue && tenant.TrialEndsUtc.HasValue)
        {
            bool running = tenant.TrialStartsUtc.Value <= now && now < tenant.TrialEndsUtc.Value;
            if (running || tenant.License == null)
            {
                info.Mode = "Deneme"; info.Status = running ? "Etkin" : now < tenant.TrialStartsUtc.Value ? "Henüz başlamadı" : "Süresi doldu"; info.CanUse = running;
                info.MaskedId = null; info.IssuedTo = null; info.EndsUtc = tenant.TrialEndsUtc; info.MaxActiveUsers = 0; info.Modules = Modules.ToList();
            }
        }
        return info;
    }
    public void CheckModule(TenantRecord tenant, int activeUsers, string module) { RequireModule(CheckUsable(tenant, activeUsers), module); }
    /// <summary>activeUsers is the count of active users after the change being made.</summary>
    public void CheckUsers(TenantRecord tenant, int activeUsers) { CheckUsable(tenant, activeUsers); }
    /// <summary>
    /// Service cards and cases need "servis", cash shifts and entries booked in a shift need
    /// "perakende", and any other change to the business data needs "ticari".
    /// </summary>
    public void CheckChanges(TenantRecord tenant, BusinessData proposed, int activeUsers)
    {
        var info = CheckUsable(tenant, activeUsers); var old = tenant.Data;
        var known = new HashSet<string>(old.Entries.Select(x => x.Id)); var added = proposed.Entries.Where(x => !known.Contains(x.Id)).ToList();
        if (WireJson.Encode(old.Services) != WireJson.Encode(proposed.Services) || WireJson.Encode(old.ServiceCases) != WireJson.Encode(proposed.ServiceCases) || added.Any(x => !String.IsNullOrEmpty(x.ServiceId) || x.IsServisAvans)) RequireModule(info, "servis");
        if (WireJson.Encode(old.CashShifts) != WireJson.Encode(proposed.CashShifts) || added.Any(x => !String.IsNullOrEmpty(x.CashShift))) RequireModule(info, "perakende");
        if (Commercial(old) != Commercial(proposed)) RequireModule(info, "ticari");
    }
    static string Commercial(BusinessData data)
    {
        var serializer = new JavaScriptSerializer { MaxJsonLength = 12000000, RecursionLimit = 100 };
        var value = (Dictionary<string, object>)serializer.DeserializeObject(WireJson.Encode(data));
        value.Remove("Services"); value.Remove("ServiceCases"); value.Remove("CashShifts");
        return serializer.Serialize(value);
    }
    LicenseInfo CheckUsable(TenantRecord tenant, int activeUsers)
    {
        var info = Info(tenant);
        if (!info.CanUse) throw new InvalidOperationException("Lisans süresi doldu veya henüz etkin değil. Yenileme için lisans@yazilim.example ile iletişime geçin.");
        if (info.MaxActiveUsers > 0 && activeUsers > info.MaxActiveUsers) throw new InvalidOperationException("Etkin kullanıcı sayısı (" + activeUsers + ") lisanstaki kullanıcı hakkını (" + info.MaxActiveUsers + ") aşıyor. Fazla kullanıcıları kapatın veya lisansı yenileyin.");
        return info;
    }
    static void RequireModule(LicenseInfo info, string module)
    {
        if (!info.Modules.Contains(module)) throw new InvalidOperationException("Lisans bu modülü kapsamıyor: " + module + ". Modül hakkı için lisansınızı yenileyin.");
    }
}
