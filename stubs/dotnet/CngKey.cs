// Stand-in: Windows CNG key storage (CngKey, ECDsaCng) throws NotImplementedException on Mono.
// These global-namespace types (which win over System.Security.Cryptography for the callers) keep a
// named P-256 key as a file under the user's local application data, CngKeys/<key name>.key,
// holding the private key as PKCS#8 DER; on Unix the folder is made 0700 and the file 0600. The
// provider argument is accepted but not used: every named key lives in that one folder. Signing is
// ECDSA over SHA-256 with BouncyCastle, giving the DER (RFC 3279) signature .NET verifies.
// DSASignatureFormat is a .NET 5 enum that net48 lacks; only the member the client uses is here.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

public sealed class CngKey : IDisposable
{
    private readonly string path;

    private CngKey(string path, ECPrivateKeyParameters privateKey)
    {
        this.path = path;
        PrivateKey = privateKey;
    }

    internal ECPrivateKeyParameters PrivateKey { get; }

    public static bool Exists(string keyName, CngProvider provider) => File.Exists(KeyPath(keyName));

    public static CngKey Open(string keyName, CngProvider provider)
    {
        string path = KeyPath(keyName);
        if (!File.Exists(path))
        {
            throw new CryptographicException($"Key '{keyName}' does not exist.");
        }
        if (PrivateKeyFactory.CreateKey(File.ReadAllBytes(path)) is not ECPrivateKeyParameters privateKey)
        {
            throw new CryptographicException($"Key file for '{keyName}' does not hold an EC key.");
        }
        return new CngKey(path, privateKey);
    }

    public static CngKey Create(
        CngAlgorithm algorithm,
        string keyName,
        CngKeyCreationParameters creationParameters)
    {
        if (algorithm != CngAlgorithm.ECDsaP256)
        {
            throw new NotSupportedException("Only ECDsaP256 keys are supported by this stand-in.");
        }
        string path = KeyPath(keyName);
        bool overwrite = creationParameters is not null &&
            (creationParameters.KeyCreationOptions & CngKeyCreationOptions.OverwriteExistingKey) != 0;
        if (!overwrite && File.Exists(path))
        {
            throw new CryptographicException($"Key '{keyName}' already exists.");
        }

        ECKeyPairGenerator generator = new();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        ECPrivateKeyParameters privateKey = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private;
        byte[] encoded = PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey).GetDerEncoded();

        string folder = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(folder);
        SetUnixMode(folder, 0x1C0); // 0700
        // The new file is made 0600 before the key is written into it.
        using (FileStream file = new(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
        {
            SetUnixMode(path, 0x180); // 0600
            file.Write(encoded, 0, encoded.Length);
        }
        Array.Clear(encoded, 0, encoded.Length);
        return new CngKey(path, privateKey);
    }

    public void Delete()
    {
        File.Delete(path);
        Dispose();
    }

    public void Dispose()
    {
    }

    private static string KeyPath(string keyName)
    {
        if (string.IsNullOrEmpty(keyName) || keyName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            keyName is "." or "..")
        {
            throw new ArgumentException("The key name cannot be used as a file name.", nameof(keyName));
        }
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CngKeys",
            keyName + ".key");
    }

    private static void SetUnixMode(string path, int mode)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix && chmod(path, mode) != 0)
        {
            throw new IOException($"chmod failed on '{path}' (errno {Marshal.GetLastWin32Error()}).");
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int chmod(string path, int mode);
}

public sealed class ECDsaCng : IDisposable
{
    private ECPrivateKeyParameters? privateKey;

    public ECDsaCng(CngKey key)
    {
        if (key is null)
        {
            throw new ArgumentNullException(nameof(key));
        }
        privateKey = key.PrivateKey;
    }

    public CngAlgorithm HashAlgorithm { get; set; } = CngAlgorithm.Sha256;

    /// <summary>
    /// The public point is recomputed from the private scalar and encoded with the named curve.
    /// </summary>
    public byte[] ExportSubjectPublicKeyInfo()
    {
        ECPrivateKeyParameters key = Key();
        ECPublicKeyParameters publicKey = new(
            key.AlgorithmName,
            key.Parameters.G.Multiply(key.D).Normalize(),
            key.PublicKeyParamSet);
        return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded();
    }

    public byte[] SignData(
        ReadOnlySpan<byte> data,
        HashAlgorithmName hashAlgorithm,
        DSASignatureFormat signatureFormat)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256)
        {
            throw new NotSupportedException("Only SHA-256 is supported by this stand-in.");
        }
        if (signatureFormat != DSASignatureFormat.Rfc3279DerSequence)
        {
            throw new NotSupportedException("Only DER signatures are supported by this stand-in.");
        }
        // DsaDigestSigner hashes with SHA-256 and encodes (r, s) as a DER SEQUENCE.
        DsaDigestSigner signer = new(new ECDsaSigner(), new Sha256Digest());
        signer.Init(true, new ParametersWithRandom(Key(), new SecureRandom()));
        byte[] input = data.ToArray();
        signer.BlockUpdate(input, 0, input.Length);
        return signer.GenerateSignature();
    }

    public void Dispose() => privateKey = null;

    private ECPrivateKeyParameters Key() =>
        privateKey ?? throw new ObjectDisposedException(nameof(ECDsaCng));
}

namespace System.Security.Cryptography
{
    public enum DSASignatureFormat
    {
        Rfc3279DerSequence = 1,
    }
}
