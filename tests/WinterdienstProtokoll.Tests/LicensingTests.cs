/*
 * Covers the licensing pieces. It checks activation codes, signed licence tokens built with
 * LicenseTokenCodec and checked by LicenseTokenVerifier, lease and trial tokens with their
 * verifiers, and LicenseCheck deriving a licence state. Each instance makes its own P-256 key and
 * exposes its public key as trusted key "test-1" through Keys. Tokens signed here verify only
 * where _keys is passed; with the keys used by default, LicenseCheck and TrialCheck refuse them.
 * Now is fixed, so expiry expectations do not drift.
 */
using System.Security.Cryptography;
using System.Text;
using WinterdienstProtokoll.Core.Licensing;
using Zenvetec.Licensing;

namespace WinterdienstProtokoll.Tests;

/// <summary>L1 to L4 and C1: activation codes, licence, lease and trial tokens, and the licence state.</summary>
public sealed class LicensingTests : IDisposable
{
    private const string KeyId = "test-1";

    private static readonly DateTimeOffset Now = new(2026, 12, 14, 8, 0, 0, TimeSpan.FromHours(1));

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Keys _keys;

    /// <summary>
    /// The trusted key is the base64 SubjectPublicKeyInfo of the test key.
    /// </summary>
    public LicensingTests() => _keys = new Keys(KeyId, Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()));

    public void Dispose() => _key.Dispose();

    /// <summary>The test's own trusted keys, handed in where the methods take them.</summary>
    private sealed class Keys(string keyId, string spki) : ITrustedSigningKeys
    {
        /// <summary>
        /// Only "test-1" resolves, so any other key id finds no public key.
        /// </summary>
        public string? GetPublicKeySpkiBase64(string id) => id == keyId ? spki : null;
    }

    /// <summary>
    /// A null product lets the "no product" case through, and an empty fingerprint leaves the
    /// licence unbound. Passing another key gives a token whose header still names test-1 but whose
    /// signature does not match.
    /// </summary>
    private string Licence(string? product = "winterdienst", DateTimeOffset? expires = null, string fingerprint = "",
        ECDsa? key = null) =>
        LicenseTokenCodec.Encode(new LicensePayload
        {
            Subject = "Gemeinde Tannheim",
            LicenseId = "L-2026-0042",
            CustomerName = "Gemeinde Tannheim",
            Product = product!,
            HardwareFingerprint = fingerprint,
            ExpirationDate = expires ?? Now.AddDays(200),
        }, KeyId, 1, key ?? _key);

    /// <summary>
    /// The trial starts two days before Now and ends days − 2 days after it. With 14 it ends in 12
    /// days, with 4 in 2 days, with 1 it ended yesterday, and with 0 it ends at its start.
    /// </summary>
    private string Trial(string fingerprint = "GERAET-7", string product = "winterdienst", int days = 14) =>
        LicenseTokenCodec.Encode(new TrialPayload
        {
            Product = product,
            Fingerprint = fingerprint,
            StartedAt = Now.AddDays(-2),
            ExpiresAt = Now.AddDays(-2 + days),
            Claims = 1,
        }, KeyId, 1, _key);

    // ---------------------------------------------------------------- L1

    [Fact]
    public void ActivationCode_IsGeneratedNormalisedAndFormatted()
    {
        var code = Aktivierungscode.Erzeugen();

        Assert.True(Aktivierungscode.HatGueltigeForm(code));
        Assert.Equal("ABCDE-FGH1K-MNPQR-STVWX-YZ011",
            Aktivierungscode.Formatieren(" abcde fghik_mnpqr-stvwx\tyz0li "));
        Assert.Equal("0", Aktivierungscode.Normalisieren("o"));
        // Two spellings of the same code give the same lookup value.
        Assert.Equal(Aktivierungscode.Nachschlagewert("ABCDE-FGHJK-MNPQR-STVWX-YZ012"),
            Aktivierungscode.Nachschlagewert("abcde fghjk mnpqr stvwx yzol2"));
        // Short input is grouped only as far as it goes.
        Assert.Equal("ABCDE-FG", Aktivierungscode.Formatieren("abcdefg"));
        Assert.Equal(64, Aktivierungscode.Nachschlagewert(code).Length);
    }

    /// <summary>
    /// U is outside the alphabet, the next two are one character short and one too long, and the
    /// last is blank.
    /// </summary>
    [Theory]
    [InlineData("ABCDE-FGHJK-MNPQR-STVWX-YZ01U")]
    [InlineData("ABCDE-FGHJK-MNPQR-STVWX-YZ01")]
    [InlineData("ABCDE-FGHJK-MNPQR-STVWX-YZ0123")]
    [InlineData("   ")]
    public void ActivationCode_WithForeignCharacterOrWrongLength_HasNoValidForm(string input) =>
        Assert.False(Aktivierungscode.HatGueltigeForm(input));

    // ---------------------------------------------------------------- L2

    [Fact]
    public void LicenceToken_EncodedThenVerified_CarriesPayloadAndKeyId()
    {
        var result = new LicenseTokenVerifier(_keys, ProductIdentity.Winterdienst).Verify(Licence());

        Assert.True(result.IsValid);
        Assert.Equal(KeyId, result.KeyId);
        Assert.Equal("L-2026-0042", result.Payload!.LicenseId);
    }

    [Theory]
    [InlineData("unknown kid", "Unbekannter oder widerrufener Signaturschlüssel (kid=prod-1)")]
    [InlineData("other algorithm", "Nicht unterstützter Signaturalgorithmus: HS256")]
    [InlineData("forged", "Signaturprüfung fehlgeschlagen")]
    [InlineData("other product", "gilt für das Produkt 'postmappe'")]
    [InlineData("no product", "gilt für das Produkt 'platform'")]
    [InlineData("garbage", "ungültiges Format")]
    public void LicenceToken_IsRefused(string fault, string reason)
    {
        // Each case spoils one part. The "other algorithm" case swaps in an HS256 header but keeps
        // a real token's payload and signature from its first dot on. A null product is reported
        // as 'platform', and "kein.token" has no valid format.
        var token = fault switch
        {
            "unknown kid" => LicenseTokenCodec.Encode(new LicensePayload { Product = "winterdienst" }, "prod-1", 1, _key),
            "other algorithm" => LicenseTokenCodec.Base64UrlEncode(
                    Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"kid\":\"test-1\",\"ver\":1}"))
                + Licence()[Licence().IndexOf('.')..],
            "forged" => Licence(key: ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            "other product" => Licence("postmappe"),
            "no product" => Licence(null),
            _ => "kein.token",
        };

        var result = new LicenseTokenVerifier(_keys, "winterdienst").Verify(token);

        Assert.False(result.IsValid);
        Assert.Contains(reason, result.FailureReason);
    }

    [Fact]
    public void LicenceToken_ProductIsTrimmedAndCaseBlind_AndMissingProductMeansPlatform()
    {
        // Product matching is trimmed and case-blind, an empty product counts as platform, and a
        // blank expected product throws at construction.
        Assert.True(new LicenseTokenVerifier(_keys, " winterdienst ").Verify(Licence(" Winterdienst ")).IsValid);
        Assert.True(new LicenseTokenVerifier(_keys, ProductIdentity.Platform).Verify(Licence("")).IsValid);
        Assert.Throws<ArgumentException>(() => new LicenseTokenVerifier(_keys, " "));
    }

    [Theory]
    [InlineData("winterdienst", true)]
    [InlineData(" Bauhof ", true)]
    [InlineData("streckenplan", false)]
    [InlineData(null, false)]
    public void ProductIdentity_KnowsTheProducts(string? key, bool known) =>
        Assert.Equal(known, ProductIdentity.IstBekannt(key));

    // ---------------------------------------------------------------- L3 and L4

    [Fact]
    public void LeaseToken_VerifiesOnlyWithItsOwnKey()
    {
        var lease = LicenseTokenCodec.Encode(new LeasePayload
        {
            LicenseId = "L-2026-0042",
            Fingerprint = "GERAET-7",
            ExpiresAt = Now.AddDays(7),
        }, KeyId, 1, _key);

        // The lease verifies only with the test keys. The shipped lease keys, a changed signature
        // tail and blank input all give null rather than an exception.
        Assert.Equal("GERAET-7", new LeaseVerifier(_keys).Verify(lease)!.Fingerprint);
        Assert.Null(new LeaseVerifier(new ZenvetecLeaseKeys()).Verify(lease));
        Assert.Null(new LeaseVerifier(_keys).Verify(lease[..^4] + "AAAA"));
        Assert.Null(new LeaseVerifier(_keys).Verify(" "));
    }

    [Fact]
    public void TrialToken_VerifiesOnlyWithItsOwnKey()
    {
        Assert.Equal("GERAET-7", new TrialVerifier(_keys).Verify(Trial())!.Fingerprint);
        Assert.Null(new TrialVerifier(new ZenvetecLeaseKeys()).Verify(Trial()));
        Assert.Null(new TrialVerifier(_keys).Verify("a.b"));
    }

    // ---------------------------------------------------------------- C1

    [Fact]
    public void WithTheShippedKeys_NoLicenceIsMissing_AndEveryTokenMadeHereIsInvalid()
    {
        // A blank licence is Missing. A licence signed here is Invalid under the keys used when
        // none are passed, and the trial is refused likewise.
        var missing = LicenseCheck.Evaluate("  ", Now);
        var invalid = LicenseCheck.Evaluate(Licence(), Now);

        Assert.Equal(LicenseState.Missing, missing.State);
        Assert.Equal(LicenseState.Invalid, invalid.State);
        Assert.False(invalid.AllowsRecording);
        Assert.Null(TrialCheck.Verify(Trial(), "GERAET-7", "winterdienst"));
    }

    [Theory]
    [InlineData(0, LicenseState.Valid, true, true)]
    [InlineData(200, LicenseState.Valid, true, false)]
    [InlineData(-30, LicenseState.Grace, true, true)]
    [InlineData(-31, LicenseState.Expired, false, false)]
    public void Licence_IsValidUntilExpiry_ThenGraceForThirtyDays(int daysLeft, LicenseState state, bool records, bool runningOut)
    {
        // A trailing newline is accepted. Expiring today is Valid and running out, 200 days left
        // is Valid, 30 days past expiry is still Grace, and 31 days past is Expired.
        var status = LicenseCheck.Evaluate(Licence(expires: Now.AddDays(daysLeft)) + "\n", Now, keys: _keys);

        Assert.Equal(state, status.State);
        Assert.Equal(records, status.AllowsRecording);
        Assert.Equal(runningOut, status.IsRunningOut(Now));
        Assert.Equal("Gemeinde Tannheim", status.CustomerName);
    }

    [Fact]
    public void HardwareBoundLicence_IsInvalid()
    {
        // A licence bound to a device fingerprint is refused even though its signature checks out.
        var status = LicenseCheck.Evaluate(Licence(fingerprint: "GERAET-7"), Now, keys: _keys);

        Assert.Equal(LicenseState.Invalid, status.State);
        Assert.Contains("Hardware gebunden", status.Message);
    }

    [Theory]
    [InlineData(14, LicenseState.Trial, true)]
    [InlineData(4, LicenseState.Trial, true)]
    [InlineData(1, LicenseState.TrialExpired, false)]
    public void WithoutLicence_TheVerifiedTrialDecides(int days, LicenseState state, bool records)
    {
        // "geraet-7" matches "GERAET-7", so the device comparison ignores case.
        var trial = TrialCheck.Verify(Trial(days: days), "geraet-7", "winterdienst", _keys);

        var status = LicenseCheck.Evaluate(null, Now, trial, _keys);

        Assert.Equal(state, status.State);
        Assert.Equal(records, status.AllowsRecording);
        Assert.Equal(days == 4, status.IsRunningOut(Now));
    }

    [Theory]
    [InlineData("GERAET-8", "winterdienst", 14)]
    [InlineData("GERAET-7", "Winterdienst", 14)]
    [InlineData("GERAET-7", "winterdienst", 0)]
    public void Trial_ForAnotherDeviceOrProductOrWithoutPeriod_IsNoTrial(string fingerprint, string product, int days)
    {
        // A trial for another device, for "Winterdienst" when "winterdienst" is asked for, or with
        // no period gives null, so the trial's product must match exactly. No device fingerprint
        // gives null too.
        Assert.Null(TrialCheck.Verify(Trial(fingerprint, product, days), "GERAET-7", "winterdienst", _keys));
        Assert.Null(TrialCheck.Verify(Trial(), null, "winterdienst", _keys));
    }
}
