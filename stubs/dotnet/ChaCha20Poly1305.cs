// Stand-in: .NET Framework 4.8 (and so Mono) has no System.Security.Cryptography.ChaCha20Poly1305.
// This class keeps the shape of the .NET one that the client calls (IsSupported, a 32-byte key,
// Encrypt and Decrypt with a 12-byte nonce and a 16-byte tag kept apart from the ciphertext) and
// does the RFC 8439 AEAD with BouncyCastle. A tag that does not match throws CryptographicException,
// which is what the client catches (AuthenticationTagMismatchException does not exist on net48).
// The Span parameters also take the byte arrays that some callers pass.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using BcChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace System.Security.Cryptography;

public sealed class ChaCha20Poly1305 : IDisposable
{
    private const int KeyBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private readonly byte[] key;
    private bool disposed;

    public ChaCha20Poly1305(byte[] key)
    {
        if (key is null)
        {
            throw new ArgumentNullException(nameof(key));
        }
        if (key.Length != KeyBytes)
        {
            throw new CryptographicException("ChaCha20-Poly1305 needs a 32-byte key.");
        }
        this.key = (byte[])key.Clone();
    }

    public static bool IsSupported => true;

    public void Encrypt(
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> plaintext,
        Span<byte> ciphertext,
        Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        CheckArguments(nonce, plaintext.Length, ciphertext.Length, tag.Length);
        BcChaCha20Poly1305 cipher = CreateCipher(true, nonce, associatedData);
        byte[] input = plaintext.ToArray();
        // BouncyCastle writes the ciphertext with the tag appended; the two are split afterwards.
        byte[] output = new byte[input.Length + TagBytes];
        try
        {
            int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, written);
            output.AsSpan(0, input.Length).CopyTo(ciphertext);
            output.AsSpan(input.Length, TagBytes).CopyTo(tag);
        }
        finally
        {
            Array.Clear(input, 0, input.Length);
            Array.Clear(output, 0, output.Length);
        }
    }

    public void Decrypt(
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> ciphertext,
        ReadOnlySpan<byte> tag,
        Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        CheckArguments(nonce, plaintext.Length, ciphertext.Length, tag.Length);
        BcChaCha20Poly1305 cipher = CreateCipher(false, nonce, associatedData);
        byte[] input = new byte[ciphertext.Length + TagBytes];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        // The plaintext is decrypted into a private buffer and only copied out once the tag has
        // been checked, so the caller never sees unauthenticated bytes.
        byte[] output = new byte[ciphertext.Length];
        try
        {
            int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, written);
            output.CopyTo(plaintext);
        }
        catch (InvalidCipherTextException exception)
        {
            plaintext.Clear();
            throw new CryptographicException(
                "The computed authentication tag did not match the input authentication tag.",
                exception);
        }
        finally
        {
            Array.Clear(output, 0, output.Length);
        }
    }

    public void Dispose()
    {
        disposed = true;
        Array.Clear(key, 0, key.Length);
    }

    private BcChaCha20Poly1305 CreateCipher(
        bool forEncryption,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> associatedData)
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(ChaCha20Poly1305));
        }
        // A fresh cipher per call: BouncyCastle refuses to encrypt twice with one key and nonce on
        // the same instance, and a new one keeps concurrent calls apart.
        BcChaCha20Poly1305 cipher = new();
        cipher.Init(forEncryption, new AeadParameters(
            new KeyParameter(key),
            TagBytes * 8,
            nonce.ToArray(),
            associatedData.ToArray()));
        return cipher;
    }

    private static void CheckArguments(
        ReadOnlySpan<byte> nonce,
        int plaintextLength,
        int ciphertextLength,
        int tagLength)
    {
        if (nonce.Length != NonceBytes)
        {
            throw new ArgumentException("The nonce must be 12 bytes.", nameof(nonce));
        }
        if (plaintextLength != ciphertextLength)
        {
            throw new ArgumentException("Plaintext and ciphertext must be the same length.");
        }
        if (tagLength != TagBytes)
        {
            throw new ArgumentException("The tag must be 16 bytes.", "tag");
        }
    }
}
