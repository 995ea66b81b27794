/*
 * Reads, writes and deletes one generic credential per target name through the advapi32 credential
 * functions. Write encodes the key as UTF-16 into a temporary unmanaged buffer and stores it with
 * the Session ID as the user name. Read decodes the same UTF-16 bytes back, so the two methods
 * must keep the same encoding. Read reports a missing credential as null and Delete ignores one;
 * every other failure becomes a CredentialException carrying the Win32 error code.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace CountdownPresenter.Windows;

/// <summary>
/// Keeps the viewer key as a generic credential in Windows Credential Manager: the Session ID as
/// its user name and the key as its secret.
/// </summary>
internal static class CredentialStore
{
    private const uint GenericCredential = 1;
    private const uint PersistLocalMachine = 2;
    private const int NotFound = 1168;
    /// <summary>
    /// 2560 bytes, which is 1280 UTF-16 characters of key.
    /// </summary>
    private const int MaximumSecretBytes = 5 * 512;

    internal sealed record SavedCredential(string SessionId, string ApiKey);

    internal sealed class CredentialException(int errorCode)
        : Exception($"Windows Credential Manager failed with error {errorCode}.")
    {
        public int ErrorCode { get; } = errorCode;
    }

    public static SavedCredential Read(string target)
    {
        // SetLastError on the import is what lets GetLastWin32Error return CredRead's own error
        // here.
        if (!CredRead(target, GenericCredential, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == NotFound) return null;
            throw new CredentialException(error);
        }
        try
        {
            // Only the fixed fields are copied into the managed struct; the secret stays behind
            // CredentialBlob and is copied out before CredFree releases the block.
            var credential = Marshal.PtrToStructure<NativeCredential>(pointer);
            var secret = new byte[credential.CredentialBlobSize];
            // A zero-length secret skips the copy and decodes to an empty key, and a null user
            // name becomes an empty Session ID.
            if (secret.Length > 0) Marshal.Copy(credential.CredentialBlob, secret, 0, secret.Length);
            return new SavedCredential(credential.UserName ?? "", Encoding.Unicode.GetString(secret));
        }
        finally
        {
            // The pointer came from CredRead, so it is released with CredFree even when decoding
            // throws.
            CredFree(pointer);
        }
    }

    public static void Write(string sessionId, string apiKey, string target)
    {
        var secret = Encoding.Unicode.GetBytes(apiKey);
        // The limit applies to the encoded bytes, not the characters: a 1281-character key gives
        // 2562 bytes and is refused before any native call.
        if (secret.Length > MaximumSecretBytes)
            throw new ArgumentOutOfRangeException(nameof(apiKey), "The key is too long for Windows Credential Manager.");
        // At least one byte is allocated, so an empty key still gets a real buffer pointer, with
        // CredentialBlobSize set to 0.
        var blob = Marshal.AllocHGlobal(Math.Max(1, secret.Length));
        try
        {
            Marshal.Copy(secret, 0, blob, secret.Length);
            var credential = new NativeCredential
            {
                Type = GenericCredential,
                TargetName = target,
                CredentialBlobSize = (uint)secret.Length,
                CredentialBlob = blob,
                Persist = PersistLocalMachine,
                UserName = sessionId,
            };
            // A failure throws while the buffer is still allocated; the finally block frees it on
            // both paths.
            if (!CredWrite(ref credential, 0)) throw new CredentialException(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>
    /// A credential that is already missing is no error.
    /// </summary>
    public static void Delete(string target)
    {
        // The pattern reads the last error only when CredDelete fails, so a success never reads
        // it.
        if (!CredDelete(target, GenericCredential, 0) && Marshal.GetLastWin32Error() is var error && error != NotFound)
            throw new CredentialException(error);
    }

    /// <summary>
    /// The field order and types follow the native CREDENTIALW layout, because Read maps the
    /// returned block onto this struct and Write passes it by reference. The Unicode char set
    /// marshals the strings as UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
