using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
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
