using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web.Script.Serialization;

public class ServerUser
{
    public string Id, Tenant, Name, Role, Salt, Hash;
    public string MfaSecret;
    /// <summary>
    /// -1 lets step 0 pass Verify's greater-than-last check.
    /// </summary>
    public long MfaLastCounter = -1;
    public List<string> RecoveryHashes = new List<string>();
    public bool Active = true;
    public DateTime? AccessUntilUtc;
    public int Version;
    public int Failures;
    public DateTime LockedUntil;
    public static readonly string[] Roles = new[] { "Yönetici", "İşlem görevlisi", "Salt okunur", "Teknisyen", "Muhasebe" };
    public void SetPassword(string password)
    {
        if (password == null || password.Length < 6 || password.Length > 128) throw new ArgumentException("Parola 6–128 karakter olmalı.");
        Salt = WireJson.Random();
        using (var derive = new Rfc2898DeriveBytes(password, Convert.FromBase64String(Salt), 210000, HashAlgorithmName.SHA256)) Hash = Convert.ToBase64String(derive.GetBytes(32));
        // Version changes with every new password.
        Version++;
        // A new password clears the failure count and any lockout.
        Failures = 0; LockedUntil = DateTime.MinValue;
    }
    public bool Verify(string password)
    {
        if (password == null || password.Length > 128) return false;
        // Comparing all 32 bytes without breaking early keeps the time the same wherever the first
        // mismatch is.
        byte[] wanted = Convert.FromBase64String(Hash), actual;
        using (var derive = new Rfc2898DeriveBytes(password, Convert.FromBase64String(Salt), 210000, HashAlgorithmName.SHA256)) actual = derive.GetBytes(32);
        int diff = 0; for (int i = 0; i < wanted.Length; i++) diff |= wanted[i] ^ actual[i];
        return diff == 0;
    }
    /// <summary>
    /// Copies only fields without secrets; salt, hash, MFA data and recovery hashes stay out.
    /// </summary>
    public UserInfo Public()
    {
        return new UserInfo { Id = Id, Name = Name, Role = Role, Active = Active, AccessUntilUtc = AccessUntilUtc };
    }
}
