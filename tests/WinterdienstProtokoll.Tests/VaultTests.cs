/*
 * Tests ProtocolVault with a cipher handed in by the test: outbox files are encrypted in place
 * behind a marker line, and the reader, checksum, signature check and Materialize must still see
 * the plain bytes. Because Cipher and KlartextWurzel are static, the class runs in a collection
 * without parallel execution, points KlartextWurzel at its own temp folder in the constructor and
 * restores both in Dispose. Materialize hands out disposable plaintext copies under that root, and
 * CleanupMaterialized removes copies no holder has claimed.
 */
using System.Security.Cryptography;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Tests;

/// <summary>ProtocolVault.Cipher is process-wide: these tests run alone.</summary>
[CollectionDefinition(nameof(VaultCollection), DisableParallelization = true)]
public sealed class VaultCollection;

/// <summary>C5: the protocol vault, with a cipher that the test hands in as the caller does.</summary>
[Collection(nameof(VaultCollection))]
public sealed class VaultTests : IDisposable
{
    private readonly TempFolder _folder = new();
    /// <summary>
    /// The previous root is kept so Dispose can restore it for code outside this class.
    /// </summary>
    private readonly string _root = ProtocolVault.KlartextWurzel;

    public VaultTests() => ProtocolVault.KlartextWurzel = _folder["temp"];

    public void Dispose()
    {
        // Clearing the static cipher keeps later tests from silently encrypting their files.
        ProtocolVault.Cipher = null;
        ProtocolVault.KlartextWurzel = _root;
        _folder.Dispose();
    }

    /// <summary>The caller's part: any reversible transform will do for the vault.</summary>
    private sealed class XorCipher : IProtocolCipher
    {
        /// <summary>
        /// XOR with one constant is its own inverse, so Unprotect reuses Protect.
        /// </summary>
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ 0x5A)).ToArray();

        public byte[] Unprotect(byte[] ciphertext) => Protect(ciphertext);
    }

    [Fact]
    public void ProtectedOutboxFile_StillReadsChecksumsVerifiesAndMaterializes()
    {
        // Set before recording, so the file that Tour.Record writes ends up protected, as the next
        // assertions confirm.
        ProtocolVault.Cipher = new XorCipher();
        var path = Tour.Record(new ProtocolStorage(_folder["geraet"], new TestSigner()));
        var plain = ProtocolVault.ReadAllBytes(path);

        Assert.True(ProtocolVault.IsProtected(path));
        // The protected file begins with the vault's marker line, which IsProtected relies on.
        Assert.StartsWith("ZENVETEC-WD-VERSCHLUESSELT-1\n", File.ReadAllText(path));
        // Protecting an already protected file still returns true and does not encrypt it a second
        // time; the plain bytes read back unchanged.
        Assert.True(ProtocolVault.Protect(path));
        Assert.Equal(plain, ProtocolVault.ReadAllBytes(path));
        Assert.Equal(9, ProtocolReader.ReadAll(path).Count);
        // The checksum is taken over the plain bytes, not over the encrypted file.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(plain)), ProtocolChecksum.Of(path));
        Assert.Equal(SignatureVerdict.Valid, ProtocolSignature.Verify(path).Verdict);

        string copy;
        // The plaintext copy keeps the protocol's file name and is deleted when disposed.
        using (var klartext = ProtocolVault.Materialize(path))
        {
            copy = klartext.Path;
            Assert.Equal(Path.GetFileName(path), Path.GetFileName(copy));
            Assert.Equal(plain, File.ReadAllBytes(copy));
        }

        Assert.False(File.Exists(copy));
    }

    [Fact]
    public void WithoutCipher_PlainFilesStayPlain_AndProtectedOnesCannotBeRead()
    {
        var plainPath = _folder["tour.csv"];
        File.WriteAllText(plainPath, "Zeitstempel\r\n");
        // Without a cipher, Protect leaves the file plain and returns false.
        Assert.False(ProtocolVault.Protect(plainPath));
        using (var klartext = ProtocolVault.Materialize(plainPath))
        {
            // A plain file needs no copy: Materialize returns its own path, and disposing it keeps
            // the original.
            Assert.Equal(plainPath, klartext.Path);
        }

        Assert.True(File.Exists(plainPath));

        // The file is encrypted and the cipher then removed, producing a protected file that
        // cannot be read.
        ProtocolVault.Cipher = new XorCipher();
        ProtocolVault.Protect(plainPath);
        ProtocolVault.Cipher = null;

        // Reading fails with InvalidOperationException naming the file, both directly and through
        // ProtocolReader.
        var exception = Assert.Throws<InvalidOperationException>(() => ProtocolVault.ReadAllBytes(plainPath));
        Assert.Contains("„tour.csv“ ist verschlüsselt", exception.Message);
        Assert.Throws<InvalidOperationException>(() => ProtocolReader.ReadAll(plainPath));
    }

    [Fact]
    public void CopiesHandedOutTwice_AreDeletedByTheLastHolder_AndCleanupRemovesLeftovers()
    {
        ProtocolVault.Cipher = new XorCipher();
        var path = _folder["tour.csv"];
        File.WriteAllText(path, "Zeitstempel\r\n");
        ProtocolVault.Protect(path);
        // A file under the plaintext folder that no Materialize call handed out, standing in for a
        // leftover.
        var leftover = Path.Combine(_folder["temp"], ProtocolVault.KlartextOrdner, "alt.csv");

        var first = ProtocolVault.Materialize(path);
        var second = ProtocolVault.Materialize(path);
        // Written after Materialize, when the plaintext folder already exists.
        File.WriteAllText(leftover, "x");
        // Cleanup deletes the leftover but leaves the copy that second still holds.
        ProtocolVault.CleanupMaterialized();
        // Disposing first twice must not delete the copy second still holds.
        first.Dispose();
        first.Dispose();

        Assert.False(File.Exists(leftover));
        Assert.True(File.Exists(second.Path));
        second.Dispose();
        Assert.False(File.Exists(second.Path));

        // A protocol of the same name in another folder gets a copy of its own.
        var other = Path.Combine(Directory.CreateDirectory(_folder["andere"]).FullName, "tour.csv");
        File.WriteAllText(other, "Zeitstempel;Fahrer\r\n");
        ProtocolVault.Protect(other);
        using var mine = ProtocolVault.Materialize(path);
        using var theirs = ProtocolVault.Materialize(other);
        // Each protocol reads its own content, so copies of same-named files from different
        // folders do not overwrite each other.
        Assert.Equal("Zeitstempel\r\n", File.ReadAllText(mine.Path));
        Assert.Equal("tour.csv", Path.GetFileName(theirs.Path));
    }
}
