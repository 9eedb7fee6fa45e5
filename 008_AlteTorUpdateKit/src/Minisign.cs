using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace AlteTor.UpdateKit;

/// <summary>One channel's minisign public key (<c>spec/build-format.md §4</c>): an
/// <b>Ed25519</b> key and its eight-byte id, verifiable fully offline.</summary>
public sealed class MinisignPublicKey
{
    /// <summary>The two algorithm bytes, the id bytes and the key itself.</summary>
    private const int EncodedLength = 2 + KeyIdLength + KeyLength;

    internal const int KeyIdLength = 8;
    internal const int KeyLength = 32;

    private MinisignPublicKey(byte[] keyId, byte[] key)
    {
        KeyIdBytes = keyId;
        Key = key;
    }

    /// <summary>The key's id: the bytes reversed, hex.</summary>
    public string KeyId => Minisign.FormatKeyId(KeyIdBytes);

    /// <summary>The key's line — base64 of two algorithm bytes, the 8-byte id and the 32-byte
    /// key — with no comment.</summary>
    public string Line
    {
        get
        {
            // 2 + 8 + 32 = 42 bytes, which base64-encode to 56 characters.
            var encoded = new byte[EncodedLength];
            encoded[0] = (byte)'E'; //nosemgrep: trailofbits.csharp-v2.semgrep.primitive-types-in-security-critical-assembly
            encoded[1] = (byte)'d'; //nosemgrep: trailofbits.csharp-v2.semgrep.primitive-types-in-security-critical-assembly
            KeyIdBytes.CopyTo(encoded, 2);
            Key.CopyTo(encoded, 2 + KeyIdLength);
            return Convert.ToBase64String(encoded);
        }
    }

    internal byte[] KeyIdBytes { get; }

    internal byte[] Key { get; }

    /// <summary>The bare key line, or a minisign key file — a comment line, then the key line.
    /// Throws <see cref="FormatException"/> on anything else.</summary>
    public static MinisignPublicKey Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        string line;
        // Unwrap accepts a key file either as text or as one base64 line of the whole file.
        string? file = Minisign.Unwrap(text);
        line = file is not null ? FirstPayloadLine(file) : text.Trim();

        var bytes = Minisign.FromBase64(line);
        // Exactly 42 bytes starting with "Ed". Any other length or algorithm is refused.
        if (bytes is not { Length: EncodedLength } || bytes[0] != (byte)'E'
            || bytes[1] != (byte)'d')
        {
            throw new FormatException("Not a minisign public key.");
        }
        // Bytes 2..9 are the id and 10..41 the 32-byte key.
        return new MinisignPublicKey(bytes[2..10], bytes[10..]);
    }

    /// <summary>The key line of a file with minisign's two lines — a comment, then the key.</summary>
    private static string FirstPayloadLine(string file)
    {
        var lines = Minisign.Lines(file);
        if (lines.Length < 2)
        {
            throw new FormatException("A minisign key file has a comment line and a key line.");
        }
        // Lines has already dropped blank lines, so this is the first non-empty line after the
        // comment. Any later lines are ignored.
        return lines[1];
    }
}

/// <summary>Verification of a <b>minisign</b> signature against a <see cref="MinisignPublicKey"/>.</summary>
public static class Minisign
{
    private const string UntrustedPrefix = "untrusted comment:";
    private const string TrustedPrefix = "trusted comment: ";
    private const int SignatureLength = 64;

    /// <summary>Verifies <paramref name="signature"/> over exactly <paramref name="message"/>.
    /// Returns only when it is valid: the signature's key id is the key's own, the signature is
    /// Ed25519 over the message itself for an <c>Ed</c> signature, or over <b>BLAKE2b-512 of the
    /// message</b> for an <c>ED</c> one; then its global signature over that signature and the
    /// trusted comment.</summary>
    /// <exception cref="PackageRejectedException">With <see cref="PackageProblem.Signature"/>, on
    /// every way one fails.</exception>
    public static void Verify(MinisignPublicKey key, ReadOnlySpan<byte> message, string signature)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(signature);

        var text = Unwrap(signature) ?? "";
        var lines = Lines(text);
        // Blank lines are already removed, so they may sit between the four lines. Lines after the
        // fourth are ignored.
        if (lines.Length < 4 || !lines[0].StartsWith(UntrustedPrefix, StringComparison.Ordinal)
            || !lines[2].StartsWith(TrustedPrefix, StringComparison.Ordinal))
        {
            throw Refused("The signature is not a minisign signature file.");
        }

        var encoded = FromBase64(lines[1]);
        var globalSignature = FromBase64(lines[3]);
        // 74 = 2 algorithm bytes + 8 id bytes + 64 signature bytes.
        if (encoded is not { Length: 74 } || globalSignature is not { Length: SignatureLength })
        {
            throw Refused("The signature's lines are not minisign's.");
        }

        var keyId = encoded.AsSpan(2, MinisignPublicKey.KeyIdLength);
        // The id is checked before the algorithm, so a signature from another key reports both
        // ids.
        if (!keyId.SequenceEqual(key.KeyIdBytes))
        {
            throw Refused($"Signed by key {FormatKeyId(keyId)}, not by the channel key {key.KeyId}.");
        }

        byte[] signed;
        byte[] signatureBytes;
        byte[] publicKey;
        // Both algorithms verify with the same Ed25519 key. Only the signed bytes differ.
        switch (encoded[0], encoded[1])
        {
            case ((byte)'E', (byte)'d'):
                (signed, signatureBytes, publicKey) =
                    (message.ToArray(), encoded[10..], key.Key);
                break;
            case ((byte)'E', (byte)'D'):
                (signed, signatureBytes, publicKey) =
                    (Blake2b(message), encoded[10..], key.Key);
                break;
            default:
                throw Refused("The signature's algorithm is neither Ed nor ED.");
        }

        if (!Ed25519.Verify(signatureBytes, 0, publicKey, 0, signed, 0, signed.Length))
        {
            throw Refused("The signature does not match the manifest.");
        }

        // The trusted comment is signed together with the signature, the way `minisign -S` signs it.
        var trusted = Encoding.UTF8.GetBytes(lines[2][TrustedPrefix.Length..]);
        // The global message is the 64-byte signature followed by the comment's UTF-8 bytes after
        // the prefix, including its space. Lines has already removed a trailing \r.
        var globalMessage = new byte[SignatureLength + trusted.Length];
        signatureBytes.CopyTo(globalMessage, 0);
        trusted.CopyTo(globalMessage, SignatureLength);
        if (!Ed25519.Verify(globalSignature, 0, publicKey, 0, globalMessage, 0, globalMessage.Length))
        {
            throw Refused("The signature of the trusted comment does not match.");
        }
    }

    /// <summary>The id bytes as minisign writes one: reversed, and in upper-case hex.</summary>
    internal static string FormatKeyId(ReadOnlySpan<byte> keyId)
    {
        // Minisign shows the id reversed. For example, stored bytes 01 02 … 08 display as 08…01 in
        // hex.
        Span<byte> reversed = stackalloc byte[keyId.Length];
        keyId.CopyTo(reversed);
        reversed.Reverse();
        return Convert.ToHexString(reversed);
    }

    /// <summary>The text of a minisign file: the text itself when it opens with minisign's
    /// untrusted comment, or what a base64 line decodes to when that does; <c>null</c>
    /// otherwise.</summary>
    internal static string? Unwrap(string text)
    {
        // Leading whitespace is tolerated before the untrusted comment.
        var trimmed = text.TrimStart();
        if (trimmed.StartsWith(UntrustedPrefix, StringComparison.Ordinal))
        {
            return trimmed;
        }

        var bytes = FromBase64(text.Trim());
        if (bytes is not null)
        {
            try
            {
                // Strict UTF-8: invalid bytes throw, so random base64 never passes as a file.
                var decoded = new UTF8Encoding(false, true).GetString(bytes);
                return decoded.StartsWith(UntrustedPrefix, StringComparison.Ordinal) ? decoded : null;
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>The file's non-empty lines, with a trailing <c>\r</c> dropped.</summary>
    internal static string[] Lines(string file)
    {
        var lines = file.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            lines[i] = lines[i].TrimEnd('\r');
        }
        return Array.FindAll(lines, line => line.Length > 0);
    }

    /// <summary>Base64 decoding into a buffer sized on the text's length; <c>null</c> when the
    /// text is not valid base64.</summary>
    internal static byte[]? FromBase64(string text)
    {
        // The buffer never falls short of the decoded length. For example, 56 characters give 42 +
        // 3 = 45 bytes, of which 42 are written.
        var destination = new byte[(text.Length * 3 / 4) + 3];
        return Convert.TryFromBase64String(text, destination, out var written)
            ? destination[..written]
            : null;
    }

    private static byte[] Blake2b(ReadOnlySpan<byte> message)
    {
        // BLAKE2b-512 yields 64 bytes, the same size as SignatureLength, which is why that
        // constant sizes the result.
        var digest = new Blake2bDigest(512); //nosemgrep: trailofbits.csharp-v2.semgrep.primitive-types-in-security-critical-assembly
        digest.BlockUpdate(message);
        var result = new byte[SignatureLength];
        digest.DoFinal(result, 0);
        return result;
    }

    /// <summary>
    /// Every verification failure is reported as the same PackageProblem.Signature kind.
    /// </summary>
    private static PackageRejectedException Refused(string reason) =>
        new(PackageProblem.Signature, reason);
}
