/*
 * Saves, reads, lists and deletes sign-ins through the advapi32 credential functions. Each
 * StoredCredential is serialized to JSON and stored as the credential blob under a lower-cased
 * target name. Reading copies the blob into a managed array, deserializes it and zeroes the array.
 * Native buffers returned by Windows are released with CredFree. Listing uses a wildcard on the
 * prefix and skips entries whose blob is not a StoredCredential, and the most recent LastWritten
 * decides which sign-in is "last".
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Windows;

/// <summary>
/// Keeps each account's sign-in as a generic credential of Windows Credential Manager ("E-Mail Janitor:" + address),
/// for the current Windows user. The last saved credential is the one Windows wrote most recently.
/// </summary>
public sealed class WindowsCredentialManagerVault : ICredentialVault
{
    /// <summary>
    /// Type 1 is a generic credential and persist 2 keeps it on this machine for the user. Error
    /// 1168 is the not-found code; each operation treats it as "nothing there", not as a failure.
    /// </summary>
    private const string TargetPrefix = "E-Mail Janitor:";
    private const uint GenericCredential = 1;
    private const uint PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public Task SaveAsync(StoredCredential credential, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.EmailAddress);
        cancellationToken.ThrowIfCancellationRequested();
        // Only the address is trimmed. The JSON blob keeps every other field of the record as it
        // was given.
        var normalized = credential with { EmailAddress = credential.EmailAddress.Trim() };
        var blob = JsonSerializer.SerializeToUtf8Bytes(normalized);
        // The target is lower-cased but the user name keeps the address's case. Lookups are
        // therefore case-insensitive while the stored address is shown as typed.
        var target = Marshal.StringToCoTaskMemUni(CreateTarget(normalized.EmailAddress));
        var userName = Marshal.StringToCoTaskMemUni(normalized.EmailAddress);
        var blobPointer = Marshal.AllocCoTaskMem(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, blobPointer, blob.Length);
            var native = new NativeCredential
            {
                Type = GenericCredential,
                TargetName = target,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = blobPointer,
                Persist = PersistLocalMachine,
                UserName = userName
            };
            // CredWrite replaces an existing credential with the same target and type, so saving
            // an account again overwrites its earlier sign-in.
            if (!CredWrite(ref native, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows Credential Manager could not save the sign-in.");
            }
        }
        finally
        {
            // The serialized sign-in is wiped from the managed array before the native buffers are
            // freed.
            CryptographicOperations.ZeroMemory(blob);
            Marshal.FreeCoTaskMem(blobPointer);
            Marshal.FreeCoTaskMem(userName);
            Marshal.FreeCoTaskMem(target);
        }

        return Task.CompletedTask;
    }

    public Task<StoredCredential?> LoadLastAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With no entries, FirstOrDefault returns the default tuple, whose Credential is null, so
        // the result is null.
        return Task.FromResult(Enumerate().OrderByDescending(entry => entry.LastWritten).FirstOrDefault().Credential);
    }

    public Task<StoredCredential?> LoadAsync(string emailAddress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(emailAddress);
        cancellationToken.ThrowIfCancellationRequested();
        if (!CredRead(CreateTarget(emailAddress), GenericCredential, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            return error == ErrorNotFound
                ? Task.FromResult<StoredCredential?>(null)
                : throw new Win32Exception(error, "Windows Credential Manager could not read the sign-in.");
        }

        try
        {
            return Task.FromResult(Read(pointer).Credential);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public Task<IReadOnlyList<StoredCredential>> LoadAllAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The null-forgiving operator holds because Enumerate drops entries with no credential.
        // Sorting ignores case, so "b@x" and "B@y" sort together.
        IReadOnlyList<StoredCredential> all = Enumerate()
            .Select(entry => entry.Credential!)
            .OrderBy(credential => credential.EmailAddress, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Task.FromResult(all);
    }

    public Task DeleteAsync(string emailAddress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(emailAddress);
        cancellationToken.ThrowIfCancellationRequested();
        // Deleting an account that has no credential succeeds, so the call can be repeated.
        if (!CredDelete(CreateTarget(emailAddress), GenericCredential, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound)
            {
                throw new Win32Exception(error, "Windows Credential Manager could not remove the sign-in.");
            }
        }

        return Task.CompletedTask;
    }

    private static string CreateTarget(string emailAddress) => TargetPrefix + emailAddress.Trim().ToLowerInvariant();

    private static List<(StoredCredential? Credential, long LastWritten)> Enumerate()
    {
        // CredEnumerate reports not-found when no credential matches the filter; that case returns
        // an empty list.
        if (!CredEnumerate(TargetPrefix + "*", 0, out var count, out var list))
        {
            var error = Marshal.GetLastWin32Error();
            return error == ErrorNotFound
                ? []
                : throw new Win32Exception(error, "Windows Credential Manager could not list the saved sign-ins.");
        }

        try
        {
            var entries = new List<(StoredCredential? Credential, long LastWritten)>();
            for (var index = 0; index < count; index++)
            {
                // The list is a native array of pointers, one per credential, read at index times
                // pointer size.
                var entry = Read(Marshal.ReadIntPtr(list, index * IntPtr.Size));
                if (entry.Credential is not null) entries.Add(entry);
            }

            return entries;
        }
        finally
        {
            CredFree(list);
        }
    }

    /// <summary>
    /// Called while the native buffer is still allocated; the caller frees it afterwards.
    /// </summary>
    private static (StoredCredential? Credential, long LastWritten) Read(IntPtr pointer)
    {
        var native = Marshal.PtrToStructure<NativeCredential>(pointer);
        var blob = new byte[native.CredentialBlobSize];
        Marshal.Copy(native.CredentialBlob, blob, 0, blob.Length);
        try
        {
            // A blob holding the JSON literal null also deserializes to a null credential and is
            // skipped by Enumerate.
            return (JsonSerializer.Deserialize<StoredCredential>(blob), native.LastWritten);
        }
        catch (JsonException)
        {
            // A credential under our prefix that another program wrote is not ours to read.
            return (null, native.LastWritten);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(blob);
        }
    }

    /// <summary>
    /// Must keep the field order and sizes of the Win32 CREDENTIALW structure. LastWritten holds
    /// its FILETIME as one 64-bit value, and the string fields are pointers to UTF-16 text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    /// <summary>
    /// No CharSet is needed here because every string travels inside the struct as a pointer
    /// already allocated as UTF-16.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string filter, uint flags, out int count, out IntPtr credentials);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
