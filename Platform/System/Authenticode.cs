using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ClipboardElrato.Platform.System;

/// <summary>The answer of <see cref="Authenticode.Check"/>.</summary>
public enum SignatureVerdict
{
    Trusted,
    Unsigned,
    /// <summary>A valid signature by another subject.</summary>
    OtherPublisher,
    /// <summary>A valid signature whose chain Windows does not trust.</summary>
    Untrusted,
    /// <summary>A broken, revoked or unreadable signature.</summary>
    Invalid,
}

/// <summary>Checks a file's Authenticode signature (WinVerifyTrust) and its signer's subject.</summary>
public static class Authenticode
{
    /// <summary>
    /// The first three codes mean there is no readable signature. The last three are chain-only
    /// failures, which are tolerated unless a trusted chain is required.
    /// </summary>
    private const int NoSignature = unchecked((int)0x800B0100), SubjectFormUnknown = unchecked((int)0x800B0003),
        ProviderUnknown = unchecked((int)0x800B0001), UntrustedRoot = unchecked((int)0x800B0109),
        Chaining = unchecked((int)0x800B010A), UntrustedTestRoot = unchecked((int)0x800B010D);

    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Trusted when the signature is intact and the signer's subject equals <paramref name="expected"/>
    /// (e.g. "CN=Name, O=Name, C=KR"); with <paramref name="requireTrustedChain"/> its chain must also be trusted.
    /// Never throws.
    /// </summary>
    public static SignatureVerdict Check(string path, string expected, bool requireTrustedChain)
    {
        IntPtr name = Marshal.StringToHGlobalUni(path);
        // WinVerifyTrust reads the file info through this pointer, so it stays allocated until the
        // finally block.
        IntPtr file = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(),
            UiChoice = 2,           // WTD_UI_NONE
            RevocationChecks = 1,   // WTD_REVOKE_WHOLECHAIN
            UnionChoice = 1,        // WTD_CHOICE_FILE
            File = file,
            StateAction = 1,        // WTD_STATEACTION_VERIFY
        };
        Guid action = GenericVerifyV2;
        try
        {
            Marshal.StructureToPtr(new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = name }, file, false);
            int status = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            if (status is NoSignature or SubjectFormUnknown or ProviderUnknown)
                return SignatureVerdict.Unsigned;
            bool chainOnly = status is UntrustedRoot or Chaining or UntrustedTestRoot;
            // Example: an untrusted root with requireTrustedChain false goes on to the subject
            // check. With it true, the result is Untrusted. Any other non-zero status is Invalid.
            if (status != 0 && (requireTrustedChain || !chainOnly))
                return chainOnly ? SignatureVerdict.Untrusted : SignatureVerdict.Invalid;

            // The signer's certificate as WinVerifyTrust read it: CRYPT_PROVIDER_CERT.pCert.
            IntPtr provider = data.State == IntPtr.Zero ? IntPtr.Zero : WTHelperProvDataFromStateData(data.State);
            IntPtr signer = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            IntPtr providerCert = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
            if (providerCert == IntPtr.Zero)
                return SignatureVerdict.Invalid;
            // In CRYPT_PROVIDER_CERT, pCert follows a DWORD size field and is pointer-aligned, so
            // it sits at IntPtr.Size: offset 8 on 64-bit and 4 on 32-bit.
            using var certificate = new X509Certificate(Marshal.ReadIntPtr(providerCert, IntPtr.Size));
            // The whole subject string is compared, ignoring case only. Component order and
            // spacing in expected must match what X509Certificate.Subject produces.
            return string.Equals(certificate.Subject, expected, StringComparison.OrdinalIgnoreCase)
                ? SignatureVerdict.Trusted
                : SignatureVerdict.OtherPublisher;
        }
        catch (Exception)
        {
            // Any exception, including a failed read of the signer, becomes Invalid, so Check
            // keeps its promise never to throw.
            return SignatureVerdict.Invalid;
        }
        finally
        {
            try
            {
                // State is only set after a VERIFY call, so CLOSE runs only then. Errors here are
                // swallowed so the memory below is still freed.
                data.StateAction = 2;   // WTD_STATEACTION_CLOSE
                if (data.State != IntPtr.Zero)
                    WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            }
            catch (Exception)
            {
            }
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
    }

    // WINTRUST_FILE_INFO
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustFile
    {
        public uint Size;
        public IntPtr Path;
        public IntPtr Handle;
        public IntPtr KnownSubject;
    }

    // WINTRUST_DATA
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        /// <summary>
        /// The layout must stay as in WINTRUST_DATA. Size tells WinVerifyTrust which fields it may
        /// read.
        /// </summary>
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr State;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// The status comes back as the return value, so no last error is needed.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr providerData, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certificateIndex);
}
