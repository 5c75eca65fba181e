using System;
using System.IO;
using System.Text;
using Xunit;

public class TotpTests
{
    static readonly byte[] Secret = Encoding.ASCII.GetBytes("12345678901234567890");

    [Fact]
    public void CodeMatchesTheRfcVector()
    {
        // 59 seconds past the epoch still falls in counter 1, so the code for that instant is the
        // code for step 1.
        var at = new DateTime(1970, 1, 1, 0, 0, 59, DateTimeKind.Utc);
        Assert.Equal(1, Totp.Counter(at));
        Assert.Equal("94287082", Totp.Code(Secret, 1, 8));
        // Without a length the code has six digits, the last six of the eight-digit code for the
        // same step.
        Assert.Equal("287082", Totp.Code(Secret, 1));
    }

    [Fact]
    public void VerifyAcceptsTheCurrentCodeOnceAndRefusesWrongOrStaleCodes()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        long step = Totp.Counter(now);
        string code = Totp.Code(Secret, step);
        // -1 stands for no step used yet. A match returns the step it matched, and the caller
        // passes that step on the next call.
        Assert.Equal(step, Totp.Verify(Secret, code, now, -1));
        // Passing the matched step as the last one used refuses the same code again, so a code
        // works only once.
        Assert.Null(Totp.Verify(Secret, code, now, step));
        Assert.Null(Totp.Verify(Secret, code == "000000" ? "000001" : "000000", now, -1));
        // Two minutes later the code's step is no longer accepted.
        Assert.Null(Totp.Verify(Secret, code, now.AddMinutes(2), -1));
        Assert.Null(Totp.Verify(Secret, "12a456", now, -1));
    }
}

public class SchemaGateTests
{
    [Fact]
    public void DocumentIsCheckedAgainstTheGivenSchema()
    {
        string dir = Path.Combine(Path.GetTempPath(), "sysanix-xsd-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string xsd = Path.Combine(dir, "fatura.xsd");
        File.WriteAllText(xsd, "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:deneme' elementFormDefault='qualified'><xs:element name='Fatura'><xs:complexType><xs:sequence><xs:element name='No' type='xs:string'/><xs:element name='Tutar' type='xs:decimal'/></xs:sequence></xs:complexType></xs:element></xs:schema>");
        EDocumentSchemaGate.Validate("<Fatura xmlns='urn:deneme'><No>A1</No><Tutar>10.50</Tutar></Fatura>", new[] { xsd });
        Assert.Throws<InvalidDataException>(() => EDocumentSchemaGate.Validate("<Fatura xmlns='urn:deneme'><No>A1</No><Tutar>on</Tutar></Fatura>", new[] { xsd }));
        // An empty schema list raises a different exception from a document that breaks its
        // schema.
        Assert.Throws<InvalidOperationException>(() => EDocumentSchemaGate.Validate("<Fatura/>", new string[0]));
        Directory.Delete(dir, true);
    }
}
