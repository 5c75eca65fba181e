using System;
using System.Collections.Generic;
using System.Security.Cryptography;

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
