namespace AlteTor.UpdateKit;

using System;

/// <summary>
///     The package's manifest as it arrived: the bytes the signature is of,
///     the signature, and the manifest parsed from those bytes.
/// </summary>
public sealed record SignedManifest(
    PackageManifest Manifest,
    byte[]          Bytes,
    string          Signature)
{
    /// <summary>
    ///     Verifies <paramref name="bytes"/> against <paramref name="key"/> and
    ///     parses them. The signature is checked <i>before</i> the bytes are
    ///     parsed: a file not signed by the key is not worth the parser's attention.
    /// </summary>
    public static SignedManifest Read(
        byte[]              bytes,
        string              signature,
        MinisignPublicKey   key)
    {
        // Checked here so a null array fails before it reaches the verifier.
        ArgumentNullException.ThrowIfNull(bytes);

        Minisign.Verify(key, bytes, signature);

        // Bytes keeps the exact signed bytes, because re-serializing Manifest need not reproduce
        // what the signature covers.
        return new SignedManifest(PackageManifest.Parse(bytes), bytes, signature);
    }
}
