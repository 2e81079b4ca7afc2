using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.Platform.Credentials;

/// <summary>Tokens in Windows Credential Manager: generic credentials named "prefix:grantId".</summary>
public sealed class WindowsCredentialVault(string prefix)
{
    /// <summary>
    /// Win32 values: a generic credential, persisted for this user on this machine across logons.
    /// 1168 is the error code for "element not found".
    /// </summary>
    private const uint Generic = 1, PersistLocalMachine = 2;
    private const int NotFound = 1168;

    /// <summary>
    /// GrantIds relies on this exact shape. Example: prefix "ce", grant "42" gives "ce:42", and
    /// GrantIds cuts 3 characters to get "42" back.
    /// </summary>
    private string Target(string grantId) => prefix + ":" + grantId;

    internal string? Read(string grantId)
    {
        // Only a missing credential reads as null. Any other failure throws, and Win32Exception
        // picks up the last error because the import sets SetLastError.
        if (!CredRead(Target(grantId), Generic, 0, out IntPtr found))
            return Marshal.GetLastPInvokeError() == NotFound ? null : throw new Win32Exception();
        try
        {
            // The struct points into the block CredRead allocated, so the blob must be turned into
            // a string before CredFree runs.
            var credential = Marshal.PtrToStructure<Credential>(found);
            // Decoded as UTF-8 over exactly BlobSize bytes, to match Write. No terminator is
            // stored.
            return Marshal.PtrToStringUTF8(credential.Blob, (int)credential.BlobSize);
        }
        finally
        {
            CredFree(found);
        }
    }

    internal void Write(string grantId, string token)
    {
        byte[] blob = Encoding.UTF8.GetBytes(token);
        // An empty token still gets a one-byte allocation. BlobSize stays 0, so that byte is never
        // stored.
        IntPtr buffer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = Generic,
                TargetName = Target(grantId),
                BlobSize = (uint)blob.Length,
                Blob = buffer,
                Persist = PersistLocalMachine,
            };
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception();
        }
        finally
        {
            // Freed whether CredWrite succeeded or threw.
            Marshal.FreeHGlobal(buffer);
        }
    }

    internal void Delete(string grantId)
    {
        // Deleting a token that is not there is not an error, so Delete can be repeated.
        if (!CredDelete(Target(grantId), Generic, 0) && Marshal.GetLastPInvokeError() != NotFound)
            throw new Win32Exception();
    }

    /// <summary>The grant ids of every token under the prefix.</summary>
    internal List<string> GrantIds()
    {
        // The wildcard matches every target that starts with "prefix:". Matching nothing reports
        // not found, which becomes an empty list.
        if (!CredEnumerate(prefix + ":*", 0, out int count, out IntPtr list))
            return Marshal.GetLastPInvokeError() == NotFound ? [] : throw new Win32Exception();
        try
        {
            var ids = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // The result is an array of pointers to credentials. Entry i is at offset i *
                // IntPtr.Size.
                var credential = Marshal.PtrToStructure<Credential>(Marshal.ReadIntPtr(list, i * IntPtr.Size));
                // Other credential types with a matching name are skipped. The slice drops
                // "prefix:".
                if (credential.Type == Generic)
                    ids.Add(credential.TargetName[(prefix.Length + 1)..]);
            }
            return ids;
        }
        finally
        {
            // One CredFree releases the array and every entry it points to.
            CredFree(list);
        }
    }

    // CREDENTIALW
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        /// <summary>
        /// Field order and types must stay as in CREDENTIALW. The strings marshal as UTF-16
        /// pointers because of CharSet.Unicode.
        /// </summary>
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public global::System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint BlobSize;
        public IntPtr Blob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerateW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string filter, uint flags, out int count, out IntPtr credentials);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}

/// <summary>pairing.json and attempt.json in the storage folder, no secrets; tokens in the vault by grant id.</summary>
public sealed class WindowsPairingStore(string? storageDirectory, WindowsCredentialVault vault) : IPairingStore
{
    private readonly string _pairing = JsonFile.In(storageDirectory, "pairing.json");
    private readonly string _attempt = JsonFile.In(storageDirectory, "attempt.json");

    /// <summary>Deletes every token but the pairing's and that of an attempt whose token is stored.</summary>
    public void ForgetOrphanedTokens()
    {
        // Either entry may be null, when there is no pairing or no attempt with a stored token.
        // Vault ids are never null, so a null entry keeps nothing.
        var kept = new HashSet<string?>
        {
            LoadPairing()?.GrantId,
            LoadAttempt() is { Stage: "credentials_stored" } attempt ? attempt.GrantId : null,
        };
        // A failed delete other than not found throws out of this loop, so the remaining tokens
        // are left for a later run.
        foreach (string grantId in vault.GrantIds())
        {
            if (!kept.Contains(grantId))
                vault.Delete(grantId);
        }
    }

    public PairedDevice? LoadPairing() => JsonFile.Read<PairedDevice>(_pairing);

    public void SavePairing(PairedDevice device) => JsonFile.Write(_pairing, device);

    /// <summary>Forgets the phone on this PC only, with its token.</summary>
    public void DeletePairing()
    {
        // The grant id is read before the file goes, since it cannot be recovered afterwards.
        string? grantId = LoadPairing()?.GrantId;
        // The pairing file is removed first, so the phone is forgotten even if the vault delete
        // then fails.
        JsonFile.Delete(_pairing);
        if (grantId is null)
            return;
        try
        {
            vault.Delete(grantId);
        }
        catch (Win32Exception)
        {
            // A token left behind is inert; the next start forgets it.
        }
    }

    public PairingAttempt? LoadAttempt() => JsonFile.Read<PairingAttempt>(_attempt);

    public void SaveAttempt(PairingAttempt attempt) => JsonFile.Write(_attempt, attempt);

    public void DeleteAttempt() => JsonFile.Delete(_attempt);

    public string? LoadToken(string grantId) => vault.Read(grantId);

    public void SaveToken(string grantId, string token) => vault.Write(grantId, token);
}
