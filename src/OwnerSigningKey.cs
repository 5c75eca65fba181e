using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The licence owner's RSA signing key. It lives in signing-key.bin in the key folder, sealed with
/// DPAPI for the current Windows user, and is made (RSA 3072) on first use. Its public half is kept
/// next to it as issuer-public.xml, the only key file a customer receives. It is an RSA itself, so
/// it can be passed straight to LicensePolicy.Sign and RecoverySignatures.Sign.
/// </summary>
public sealed class OwnerSigningKey : RSA
{
    readonly RSACryptoServiceProvider key;
    OwnerSigningKey(RSACryptoServiceProvider key) { this.key = key; KeySizeValue = key.KeySize; LegalKeySizesValue = key.LegalKeySizes; }
    public string PublicKeyXml { get { return ToXmlString(false); } }
    public static OwnerSigningKey OpenOrCreate(string folder)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "signing-key.bin");
        if (!File.Exists(path))
        {
            // The new key goes to a temporary file first; File.Move refuses an existing target, so a
            // key made at the same moment by another window is never overwritten.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var fresh = new RSACryptoServiceProvider(3072))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(fresh.ToXmlString(true));
                    try { File.WriteAllBytes(temp, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); } finally { Array.Clear(plain, 0, plain.Length); }
                }
                File.Move(temp, path);
            }
            catch (IOException) when (File.Exists(path)) { }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        var rsa = new RSACryptoServiceProvider();
        try
        {
            byte[] sealedKey = File.ReadAllBytes(path), plain;
            try { plain = ProtectedData.Unprotect(sealedKey, null, DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { throw new InvalidDataException("İmza anahtarı bu Windows kullanıcısında açılamadı. Anahtar başka kullanıcıya ait veya bozuk; dosya değiştirilmedi."); }
            try { rsa.FromXmlString(Encoding.UTF8.GetString(plain)); } finally { Array.Clear(plain, 0, plain.Length); }
            if (rsa.PublicOnly) throw new InvalidDataException("İmza anahtarı dosyasında özel anahtar yok.");
            var owner = new OwnerSigningKey(rsa);
            // issuer-public.xml is rewritten only when missing or different from the key's public half.
            string publicPath = Path.Combine(folder, "issuer-public.xml"), publicXml = owner.PublicKeyXml;
            if (!File.Exists(publicPath) || File.ReadAllText(publicPath, Encoding.UTF8) != publicXml) File.WriteAllText(publicPath, publicXml, new UTF8Encoding(false));
            return owner;
        }
        catch { rsa.Dispose(); throw; }
    }
    public override RSAParameters ExportParameters(bool includePrivateParameters) { return key.ExportParameters(includePrivateParameters); }
    /// <summary>The owner key is fixed once opened; loading another key into it is refused.</summary>
    public override void ImportParameters(RSAParameters parameters) { throw new NotSupportedException("İmza anahtarı değiştirilemez."); }
    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) { return key.SignHash(hash, hashAlgorithm, padding); }
    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) { return key.VerifyHash(hash, signature, hashAlgorithm, padding); }
    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm) { using (var h = Hasher(hashAlgorithm)) return h.ComputeHash(data, offset, count); }
    protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm) { using (var h = Hasher(hashAlgorithm)) return h.ComputeHash(data); }
    static HashAlgorithm Hasher(HashAlgorithmName name)
    {
        if (name == HashAlgorithmName.SHA256) return SHA256.Create();
        if (name == HashAlgorithmName.SHA384) return SHA384.Create();
        if (name == HashAlgorithmName.SHA512) return SHA512.Create();
        throw new CryptographicException("Desteklenmeyen özet algoritması: " + name.Name);
    }
    protected override void Dispose(bool disposing) { if (disposing) key.Dispose(); base.Dispose(disposing); }
}
