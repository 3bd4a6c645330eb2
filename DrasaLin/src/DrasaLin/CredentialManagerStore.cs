using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace DrasaLin;

sealed record EnrollmentStartRequest([property: JsonPropertyName("devicePublicKey")] string DevicePublicKey, [property: JsonPropertyName("clientVersion")] string ClientVersion);
sealed record EnrollmentStartResponse([property: JsonPropertyName("schemaVersion")] int SchemaVersion, [property: JsonPropertyName("enrollmentId")] string EnrollmentId, [property: JsonPropertyName("pollSecret")] string PollSecret, [property: JsonPropertyName("challenge")] string Challenge, [property: JsonPropertyName("activationUrl")] string ActivationUrl, [property: JsonPropertyName("expiresAtUnix")] long ExpiresAtUnix);
sealed record EnrollmentPollRequest([property: JsonPropertyName("enrollmentId")] string EnrollmentId, [property: JsonPropertyName("pollSecret")] string PollSecret, [property: JsonPropertyName("signature")] string Signature);

/// <summary>
/// Base64url without padding. Example: the bytes FB FF give "+/8=" in standard Base64 and "-_8"
/// here.
/// </summary>
static class VoiceBase64Url
{
    public static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// Generic credentials in the Windows Credential Manager, each named "DrasaLin/" plus its name.
/// Values come back as byte arrays so that callers can zero them.
/// </summary>
sealed class CredentialManagerStore
{
    /// <summary>
    /// Every name gets this prefix, so Read, Write and Delete with the same name reach the same
    /// credential.
    /// </summary>
    private const string Prefix = "DrasaLin/";
    /// <summary>
    /// The Win32 generic credential type, used in all three calls; a credential of another type
    /// with the same target is not seen.
    /// </summary>
    private const int GenericType = 1;
    /// <summary>
    /// Keeps the credential for this user on this machine across logon sessions.
    /// </summary>
    private const int PersistLocalMachine = 2;
    /// <summary>
    /// ERROR_NOT_FOUND, the only failure that Read and Delete treat as absence.
    /// </summary>
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// Field order and sizes follow the native CREDENTIALW layout. Strings and the blob stay raw
    /// pointers so their memory is allocated, zeroed and freed here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    /// <summary>
    /// Null when no such credential exists; any other failure throws.
    /// </summary>
    public byte[]? Read(string name)
    {
        if (!CredRead(Prefix + name, GenericType, 0, out IntPtr pointer))
        {
            // Read straight after the failed call, before any other interop can overwrite the last
            // error.
            int error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound) return null;
            throw new System.ComponentModel.Win32Exception(error);
        }
        try
        {
            // CredRead allocated this structure, and the finally frees it even when the copy
            // throws. Only the blob is copied out, and the returned array is the caller's to zero.
            Credential credential = Marshal.PtrToStructure<Credential>(pointer);
            byte[] value = new byte[credential.CredentialBlobSize];
            // An empty credential has no blob to copy, so the result is then a zero-length array,
            // not null.
            if (value.Length > 0) Marshal.Copy(credential.CredentialBlob, value, 0, value.Length);
            return value;
        }
        finally { CredFree(pointer); }
    }

    public void Write(string name, byte[] value)
    {
        IntPtr target = Marshal.StringToHGlobalUni(Prefix + name);
        IntPtr userName = Marshal.StringToHGlobalUni(Environment.UserName);
        // At least one byte, so an empty value still gets a valid allocation.
        IntPtr blob = Marshal.AllocHGlobal(Math.Max(1, value.Length));
        try
        {
            Marshal.Copy(value, 0, blob, value.Length);
            Credential credential = new()
            {
                Type = GenericType,
                TargetName = target,
                CredentialBlobSize = value.Length,
                CredentialBlob = blob,
                Persist = PersistLocalMachine,
                UserName = userName
            };
            // CredWrite creates the credential or replaces one with the same target and type.
            if (!CredWrite(ref credential, 0)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // The unmanaged copy of the secret is zeroed before it is freed.
            for (int index = 0; index < value.Length; index++) Marshal.WriteByte(blob, index, 0);
            Marshal.FreeHGlobal(blob);
            Marshal.FreeHGlobal(target);
            Marshal.FreeHGlobal(userName);
        }
    }

    /// <summary>
    /// Deleting a credential that does not exist is not an error.
    /// </summary>
    public void Delete(string name)
    {
        if (!CredDelete(Prefix + name, GenericType, 0))
        {
            // Read at once, as in Read.
            int error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound) throw new System.ComponentModel.Win32Exception(error);
        }
    }
}
