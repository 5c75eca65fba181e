using System;
using System.Linq;

public static class RecoverySignatures {
    /// <summary>
    /// Prefixed to the signed bytes so this signature cannot be reused for another message kind
    /// signed with the same key.
    /// </summary>
    const string Domain="SysaNix.AccountRecovery.v1\n";
    /// <summary>
    /// The nonce and issuer fingerprint must be exactly 64 characters; the nonce must also be hex.
    /// Any failure gives one generic error.
    /// </summary>
    public static void Validate(RecoveryChallenge c){if(c==null||c.Version!=1||string.IsNullOrWhiteSpace(c.Tenant)||c.Tenant.Length>60||string.IsNullOrWhiteSpace(c.Account)||c.Account.Length>60||c.Nonce==null||c.Nonce.Length!=64||c.Nonce.Any(x=>!Uri.IsHexDigit(x))||string.IsNullOrWhiteSpace(c.Instance)||c.Instance.Length>100||c.ExpiresUtc==default(DateTime)||c.IssuerFingerprint==null||c.IssuerFingerprint.Length!=64||string.IsNullOrWhiteSpace(c.CredentialDigest)||string.IsNullOrWhiteSpace(c.UserState))throw new System.IO.InvalidDataException("Kurtarma talebi geçersiz.");}
    /// <summary>
    /// Signing requires an unexpired challenge and a key whose public-key fingerprint matches the
    /// issuer named in the challenge.
    /// </summary>
    public static RecoveryAuthorization Sign(RecoveryChallenge c,System.Security.Cryptography.RSA key){Validate(c);if(c.ExpiresUtc.ToUniversalTime()<DateTime.UtcNow)throw new ArgumentException("Kurtarma talebi süresi doldu; müşteri yeni talep oluşturmalı.");if(LicensePolicy.Fingerprint(key.ToXmlString(false))!=c.IssuerFingerprint)throw new ArgumentException("Bu talep başka bir yayıncının kurtarma anahtarını gerektiriyor.");var body=WireJson.Encode(c);var bytes=System.Text.Encoding.UTF8.GetBytes(Domain+body);return new RecoveryAuthorization{Payload=body,Signature=Convert.ToBase64String(key.SignData(bytes,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1))};}
    /// <summary>
    /// Size limits are checked before decoding. The signature length must equal the key size in
    /// bytes, for example 256 for a 2048-bit key. The payload is decoded and validated only after
    /// the signature verifies.
    /// </summary>
    public static RecoveryChallenge Verify(RecoveryAuthorization token,string publicKey){if(token==null||token.Payload==null||token.Payload.Length>4000||token.Signature==null||token.Signature.Length>2000)throw new ArgumentException("Kurtarma izni geçersiz.");using(var key=System.Security.Cryptography.RSA.Create()){key.FromXmlString(LicensePolicy.NormalizePublicKey(publicKey));var sig=Convert.FromBase64String(token.Signature);if(sig.Length!=key.KeySize/8||!key.VerifyData(System.Text.Encoding.UTF8.GetBytes(Domain+token.Payload),sig,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1))throw new ArgumentException("Yetkili kurtarma imzası doğrulanamadı.");}var c=BackupCompatibility.Decode<RecoveryChallenge>(token.Payload);Validate(c);return c;}
}
public class RecoveryChallenge{public int Version;public string Tenant,Account,Nonce,Instance,IssuerFingerprint,CredentialDigest,UserState;public System.DateTime ExpiresUtc;}
public class RecoveryPending{public RecoveryChallenge Challenge;public string Salt,Hash;}
public class RecoveryAuthorization{public string Payload,Signature;}
