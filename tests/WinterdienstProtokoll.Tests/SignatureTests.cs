/*
 * Tests protocol signatures. ProtocolSignature.Verify and FindFor run on a protocol signed through
 * storage with a TestSigner, on one without a companion file and on damaged companion files. The
 * last test checks how SignatureFindings weighs each verdict.
 */
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Tests;

/// <summary>C7: the protocol signature.</summary>
public sealed class SignatureTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void SignedProtocolVerifiesAsValid_AndAsTamperedAfterOneByteChanged()
    {
        var signer = new TestSigner();
        var path = Tour.Record(new ProtocolStorage(_folder.Path, signer));

        var check = ProtocolSignature.Verify(path);
        Assert.Equal(SignatureVerdict.Valid, check.Verdict);
        Assert.True(check.IsIntact);
        // The check also returns the signing key and a device name.
        Assert.Equal(signer.PublicKey, check.PublicKey);
        Assert.Equal("Streufahrzeug 3", check.Device);

        var bytes = File.ReadAllBytes(path);
        // Flipping the lowest bit of the third-to-last byte is enough to turn the verdict to
        // Tampered.
        bytes[^3] ^= 0x01;
        File.WriteAllBytes(path, bytes);

        Assert.Equal(SignatureVerdict.Tampered, ProtocolSignature.Verify(path).Verdict);
    }

    [Fact]
    public void WithoutCompanionFile_VerdictIsMissing()
    {
        var path = _folder["Strecke_F3_20260115_0500.csv"];
        // A header-only protocol with no companion file at all.
        File.WriteAllText(path, CsvProtocol.Header + CsvProtocol.NewLine);

        Assert.Equal(SignatureVerdict.Missing, ProtocolSignature.Verify(path).Verdict);
        Assert.Null(ProtocolSignature.FindFor(path));
    }

    /// <summary>
    /// An RSA method is not accepted, an empty key is reported as missing, and a key that is not
    /// Base64 is reported as damaged.
    /// </summary>
    [Theory]
    [InlineData("Verfahren=SHA256withRSA\nSchluessel=AAAA\nSignatur=AAAA\n", "Verfahren")]
    [InlineData("Verfahren=SHA256withECDSA-P256\nSchluessel=\nSignatur=AAAA\n", "keinen Schlüssel")]
    [InlineData("Verfahren=SHA256withECDSA-P256\nSchluessel=%%%\nSignatur=AAAA\n", "beschädigt")]
    public void DamagedOrForeignCompanionFile_IsUnreadable(string companion, string messagePart)
    {
        var path = _folder["tour.csv"];
        File.WriteAllText(path, "x");
        // The ".txt" variant that a mail program may append is found as well.
        File.WriteAllText(path + ".sig.txt", companion);

        Assert.Equal(path + ".sig.txt", ProtocolSignature.FindFor(path));
        var check = ProtocolSignature.Verify(path);
        Assert.Equal(SignatureVerdict.Unreadable, check.Verdict);
        Assert.Contains(messagePart, check.Message);
    }

    [Theory]
    [InlineData(SignatureVerdict.Valid, "Gerät 7", FindingWeight.Good, "Von Gerät 7 signiert")]
    [InlineData(SignatureVerdict.Valid, " ", FindingWeight.Warning, "nicht in der Geräteliste")]
    [InlineData(SignatureVerdict.Tampered, "Gerät 7", FindingWeight.Bad, "VERÄNDERT")]
    [InlineData(SignatureVerdict.Unreadable, "Gerät 7", FindingWeight.Warning, "nicht prüfbar: kaputt")]
    [InlineData(SignatureVerdict.Missing, "Gerät 7", FindingWeight.Warning, "Keine Signatur")]
    public void FindingsWeighEachVerdict(SignatureVerdict verdict, string device, FindingWeight weight, string text)
    {
        // Valid with a known device is good, but with a blank device only a warning. Tampered is
        // bad, and an Unreadable finding quotes the check's message.
        var finding = SignatureFindings.Describe(new SignatureCheck { Verdict = verdict, Message = "kaputt" }, device);

        Assert.Equal(weight, finding.Weight);
        Assert.Contains(text, finding.Text);
    }
}
