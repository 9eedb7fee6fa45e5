/*
 * Makes a random Ed25519 key pair with a random eight-byte key id, and writes minisign public keys
 * and signature files with it, so UpdateKit's parsing and verification run without the minisign
 * tool. Each instance has its own key and id, so a signature from a second TestKey fails against
 * the first one's key.
 */
using System.Security.Cryptography;
using System.Text;
using AlteTor.UpdateKit;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace AlteTor.Tests.UpdateKit;

/// <summary>A minisign key the test makes, and signatures in minisign's own file form.</summary>
internal sealed class TestKey
{
    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(Ed25519.SecretKeySize);
    private readonly byte[] _public = new byte[Ed25519.PublicKeySize];
    private readonly byte[] _id = RandomNumberGenerator.GetBytes(8);

    public TestKey() => Ed25519.GeneratePublicKey(_secret, 0, _public, 0);

    /// <summary>
    /// The encoded key is the two algorithm bytes, then the id, then the public key.
    /// </summary>
    public MinisignPublicKey Key => MinisignPublicKey.Parse(Convert.ToBase64String([(byte)'E', (byte)'d', .. _id, .. _public]));

    /// <summary>What <c>minisign -S</c> writes: Ed over the message, or ED over its BLAKE2b-512.</summary>
    public string Sign(byte[] message, bool prehashed = false, string trusted = "timestamp:1700000000")
    {
        byte[] signature = Signature(prehashed ? Blake2b(message) : message);
        // The global signature covers the first signature followed by the trusted comment, so
        // editing that comment breaks verification.
        byte[] global = Signature([.. signature, .. Encoding.UTF8.GetBytes(trusted)]);
        // The second algorithm byte is 'D' when the message was hashed first and 'd' otherwise,
        // which tells the reader what the signature covers.
        return "untrusted comment: signature from a test key\n"
            + Convert.ToBase64String([(byte)'E', prehashed ? (byte)'D' : (byte)'d', .. _id, .. signature])
            + "\ntrusted comment: " + trusted + "\n" + Convert.ToBase64String(global) + "\n";
    }

    private byte[] Signature(byte[] message)
    {
        byte[] signature = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(_secret, 0, message, 0, message.Length, signature, 0);
        return signature;
    }

    private static byte[] Blake2b(byte[] message)
    {
        Blake2bDigest digest = new(512);
        digest.BlockUpdate(message, 0, message.Length);
        byte[] result = new byte[64];
        digest.DoFinal(result, 0);
        return result;
    }
}
