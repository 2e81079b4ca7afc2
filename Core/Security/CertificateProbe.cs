using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Security;

/// <summary>The pinned form of a certificate: SHA-256 of its DER, 64 lowercase hex digits.</summary>
public static class CertificateFingerprint
{
    public static bool IsWellFormed(string? fingerprint) => throw new NotImplementedException();
}

/// <summary>Reads and shows a phone's certificate fingerprint.</summary>
public static class CertificateProbe
{
    /// <summary>Groups of 4 separated by spaces; never throws.</summary>
    public static string ForDisplay(string? fingerprint) => throw new NotImplementedException();

    public static Task<string> FetchFingerprintAsync(string host, int port, AddressPolicy policy,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
