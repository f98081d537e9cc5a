/*
 * Signs ReleaseManifest instances with a fresh P-256 ECDsa key and checks ManifestSigner,
 * Paketpruefung's judgement of a package offer and its minimum-version check, and UpdateCheck for
 * app packages. Token builds a signed token with a fixed release version, one component under
 * Package and an optional minimum version; passing the public PEM of this key lets the offer code
 * verify against it instead of the key it ships with. Tests cover newer, equal, older and
 * below-minimum builds, tokens that are tampered, split wrongly or signed with another key, and
 * inputs that cannot be judged, which must yield an unknown state with a German message rather
 * than an exception.
 */
using System.Security.Cryptography;
using DaltaNo.Shared.Update;
using WinterdienstProtokoll.Core.Updating;

namespace WinterdienstProtokoll.Tests;

/// <summary>U1, U2 and C15: signed release manifests and the offers judged from them.</summary>
public sealed class UpdateTests : IDisposable
{
    private const string Package = "winterdienst-app";

    /// <summary>
    /// A new key for each test instance, disposed in Dispose; a second key created inside a test
    /// stands in for a wrong signer.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose() => _key.Dispose();

    private string PublicPem => _key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// The release version and timestamp are fixed, and all files are listed under Package; minimum
    /// becomes the manifest's MinimumVersion.
    /// </summary>
    private string Token(string? minimum = null, params UpdateFileEntry[] files) =>
        ManifestSigner.Sign(new ReleaseManifest("2026.01.20.0630", new DateTimeOffset(2026, 1, 20, 6, 30, 0, TimeSpan.Zero),
            new Dictionary<string, IReadOnlyList<UpdateFileEntry>> { [Package] = files }, minimum), _key);

    /// <summary>
    /// Hides System.IO.File inside this class, which is why file writes below spell it out. The
    /// default size, 1,572,864 bytes, is 1.5 × 1,048,576 and shows up as 1,5 MB in offer messages.
    /// </summary>
    private static UpdateFileEntry File(string path, long size = 1_572_864) => new(path, "ABCDEF0123", size);

    [Fact]
    public void SignedManifestVerifiesWithBothOverloads_AndHashFileIsLowercaseSha256()
    {
        var token = Token("2025.12.01.0000", File("pakete/winterdienst-2026.01.20.0630.zip"));

        // Both overloads must accept the same token: one takes the key object, the other its
        // public PEM text.
        Assert.True(ManifestSigner.TryVerify(token, _key, out var manifest));
        Assert.True(ManifestSigner.TryVerify(token, PublicPem, out var viaPem));
        Assert.Equal("2025.12.01.0000", manifest!.MinimumVersion);
        Assert.Equal("pakete/winterdienst-2026.01.20.0630.zip", Assert.Single(viaPem!.Components[Package]).Path);

        using var folder = new TempFolder();
        System.IO.File.WriteAllText(folder["a.bin"], "abc");
        // WriteAllText writes UTF-8 without a byte order mark, so the hashed bytes are exactly abc
        // and the expected value is the standard SHA-256 digest of that input in lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", ManifestSigner.HashFile(folder["a.bin"]));
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("wrong key")]
    [InlineData("two parts")]
    [InlineData("four parts")]
    [InlineData("bad base64")]
    public void UntrustworthyTokens_AreRefusedWithoutThrowing(string fault)
    {
        var token = Token(null, File("winterdienst-2026.01.20.0630.zip"));
        // A token has three dot-separated parts; the cases below damage one part each.
        var parts = token.Split('.');
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var (candidate, key) = fault switch
        {
            "tampered" => (parts[0] + "." + parts[1][..^2] + "AA." + parts[2], _key),
            "wrong key" => (token, otherKey),
            "two parts" => (parts[0] + "." + parts[1], _key),
            "four parts" => (token + ".AAAA", _key),
            _ => (parts[0] + "." + parts[1] + ".A", _key),
        };

        // Every case must return false with a null manifest and must not throw.
        Assert.False(ManifestSigner.TryVerify(candidate, key, out var manifest));
        Assert.Null(manifest);
    }

    [Fact]
    public void NewerBuild_IsOfferedWithFileData()
    {
        var offer = Paketpruefung.Beurteile(Token(null, File("pakete/winterdienst-2026.01.20.0630.zip")),
            "2026.01.15.0600", Package, PublicPem);

        Assert.Equal(Aktualisierungsstand.Verfuegbar, offer.Stand);
        Assert.True(offer.LiegtVor);
        // The hash from the manifest is handed out in lowercase.
        Assert.Equal(("2026.01.20.0630", "pakete/winterdienst-2026.01.20.0630.zip", "abcdef0123", 1_572_864L),
            (offer.Version, offer.Pfad, offer.Sha256, offer.Bytes));
        Assert.Equal("Fassung 2026.01.20.0630 liegt bereit (1,5 MB). Auf diesem Gerät läuft 2026.01.15.0600.", offer.Meldung);
    }

    [Theory]
    [InlineData("2026.01.20.0630")]
    [InlineData("2026.02.01.0000")]
    public void SameOrOlderBuild_IsCurrent_AndNeverADowngrade(string own)
    {
        // An own build equal to or newer than the release is current: no path, no size, but the
        // release version is still reported.
        var offer = Paketpruefung.Beurteile(Token(null, File("winterdienst-2026.01.20.0630.zip")), own, Package, PublicPem);

        Assert.Equal(Aktualisierungsstand.Aktuell, offer.Stand);
        Assert.Equal(("2026.01.20.0630", "", 0L), (offer.Version, offer.Pfad, offer.Bytes));
    }

    [Fact]
    public void OwnBuildBelowTheMinimum_IsFlagged()
    {
        // 2048 bytes is shown as 2 KB in the message.
        var offer = Paketpruefung.Beurteile(Token("2026.01.10.0000", File("winterdienst-2026.01.20.0630.zip", 2048)),
            "2026.01.01.0000", Package, PublicPem);

        Assert.True(offer.UnterMindestfassung);
        Assert.Equal("2026.01.10.0000", offer.Mindestfassung);
        Assert.Contains("(2 KB)", offer.Meldung);
        Assert.Contains("gefordert ist mindestens 2026.01.10.0000", offer.Meldung);
    }

    [Theory]
    [InlineData("blank", "nicht feststellen")]
    [InlineData("shipped key", "nicht gültig unterschrieben")]
    [InlineData("no file", "keine Fassung")]
    [InlineData("two files", "2 Dateien")]
    [InlineData("unreadable path", "lässt sich keine Fassung lesen")]
    [InlineData("unreadable own", "eigene Fassung")]
    public void WhatCannotBeJudged_IsUnknown(string situation, string message)
    {
        var good = File("winterdienst-2026.01.20.0630.zip");
        // The cases are a blank token, no PEM so the shipped key must verify, a component with no
        // files, one with two files, a file name without a readable version, and an own version
        // not in the four-part form.
        var (token, own, pem) = situation switch
        {
            "blank" => ("  ", "2026.01.15.0600", PublicPem),
            "shipped key" => (Token(null, good), "2026.01.15.0600", null),
            "no file" => (Token(null), "2026.01.15.0600", PublicPem),
            "two files" => (Token(null, good, File("winterdienst-2026.01.21.0630.zip")), "2026.01.15.0600", PublicPem),
            "unreadable path" => (Token(null, File("winterdienst-neu.zip")), "2026.01.15.0600", PublicPem),
            _ => (Token(null, good), "2026.1.15", PublicPem),
        };

        var offer = Paketpruefung.Beurteile(token, own, Package, pem);

        Assert.Equal(Aktualisierungsstand.Unbekannt, offer.Stand);
        Assert.Contains(message, offer.Meldung);
        // Whatever cannot be judged reports no version.
        Assert.Equal("", offer.Version);
    }

    [Theory]
    [InlineData("2026.01.20.0630", "2026.01.20.0630", null)]
    [InlineData("2026.02.01.0000", "2026.01.20.0630", "liegt ÜBER")]
    [InlineData("2026-01-20", "2026.01.20.0630", "Mindestfassung „2026-01-20“")]
    [InlineData("2026.01.01.0000", "neu", "ausgelieferte Fassung „neu“")]
    public void MinimumCheck_RefusesOnlyWhatCannotWork(string minimum, string release, string? problem)
    {
        // Returns null when minimum and release are compatible, and otherwise a message naming the
        // problem.
        var result = Paketpruefung.PruefeMindestfassung(minimum, release);

        if (problem is null)
        {
            Assert.Null(result);
        }
        else
        {
            Assert.Contains(problem, result);
        }
    }

    [Theory]
    [InlineData("apps/WinterdienstApp-1.2026.720.0600.apk", "1.2026.719.1200", UpdateState.Available)]
    [InlineData("apps/WinterdienstApp-1.2026.719.1200.apk", "1.2026.719.1200", UpdateState.UpToDate)]
    [InlineData("apps/app-v1.2026.720.0600.apk", "1.2026.719.1200", UpdateState.Available)]
    [InlineData(@"apps\WinterdienstApp-1.2026.apk", "1.2026.719.1200", UpdateState.Unknown)]
    public void AppUpdateCheck_ComparesTheApkVersion(string apk, string own, UpdateState state)
    {
        // The release version in the manifest is irrelevant here; the version is read from the APK
        // file name, so 720.0600 is newer than 719.1200, while the name with only two numeric
        // parts behind a backslash path yields Unknown.
        var token = ManifestSigner.Sign(new ReleaseManifest("x", DateTimeOffset.UnixEpoch,
            new Dictionary<string, IReadOnlyList<UpdateFileEntry>> { ["app"] = [new(apk, "FF", 2_097_152)] }), _key);

        var offer = UpdateCheck.Evaluate(token, own, "app", PublicPem);

        Assert.Equal(state, offer.State);
        Assert.Equal(state == UpdateState.Available, offer.HasUpdate);
        if (offer.HasUpdate)
        {
            // The first version segment is padded to four digits, 1 becoming 0001, the hash is
            // lowercased, and 2,097,152 bytes is shown as 2,0 MB.
            Assert.Equal((apk, "ff", "Fassung 0001.2026.720.0600 liegt bereit (2,0 MB). Auf diesem Gerät läuft 1.2026.719.1200."),
                (offer.Path, offer.Sha256, offer.Message));
        }
    }

    [Fact]
    public void AppUpdateCheck_RefusesWhatTheShippedKeyDidNotSign()
    {
        var token = Token(null, File("winterdienst-2026.01.20.0630.zip"));

        // Without a PEM the check falls back to the shipped key, which did not sign this token; an
        // empty token is also Unknown.
        Assert.Equal(UpdateState.Unknown, UpdateCheck.Evaluate(token, "2026.01.15.0600", Package).State);
        Assert.Equal(UpdateState.Unknown, UpdateCheck.Evaluate("", "2026.01.15.0600", Package).State);
    }
}
