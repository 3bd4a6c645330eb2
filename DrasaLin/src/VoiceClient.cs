/*
 * Holds the voice service endpoint and polling intervals, and a persistent ECDSA P-256 signing key
 * kept in the Windows software key storage provider. DeviceIdentity opens that key if it exists
 * and otherwise creates it. It exposes the public half as SubjectPublicKeyInfo bytes and signs
 * data with SHA-256. Delete removes the stored key.
 */
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.Wave;

internal static class VoiceProductConfiguration
{
	public const string ClientVersion = "0.17.0";

	public static readonly Uri VoiceApiBase = new("https://voice-service.example/api/voice/v1/");
	public static readonly TimeSpan EnrollmentPollInterval = TimeSpan.FromSeconds(2);
	public static readonly TimeSpan SessionPollInterval = TimeSpan.FromSeconds(3);
}

internal sealed class DeviceIdentity : IDisposable
{
	private const string KeyName = "TheBoneyard-Voice-Device-v1";
	private readonly ECDsaCng key;

	private DeviceIdentity(ECDsaCng value) { key = value; }

	public static DeviceIdentity OpenOrCreate()
	{
		CngKey native;
		if (CngKey.Exists(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
		{
			native = CngKey.Open(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
		}
		else
		{
			var parameters = new CngKeyCreationParameters
			{
				Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
				KeyUsage = CngKeyUsages.Signing,
				ExportPolicy = CngExportPolicies.None,
				KeyCreationOptions = CngKeyCreationOptions.None,
			};
			// The 256-bit length matches the P-256 curve chosen on the next line.
			parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(256), CngPropertyOptions.None));
			native = CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, parameters);
		}

		return new DeviceIdentity(new ECDsaCng(native) { HashAlgorithm = CngAlgorithm.Sha256 });
	}

	public byte[] ExportPublicSpki() => key.ExportSubjectPublicKeyInfo();
	/// <summary>
	/// Signatures are returned as an ASN.1 DER sequence of r and s, not as fixed-length
	/// concatenated values.
	/// </summary>
	public byte[] Sign(ReadOnlySpan<byte> value) => key.SignData(value, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

	public static void Delete()
	{
		// Delete does nothing when no stored key exists.
		if (!CngKey.Exists(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider)) return;
		using var native = CngKey.Open(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
		native.Delete();
	}

	public void Dispose() => key.Dispose();
}
