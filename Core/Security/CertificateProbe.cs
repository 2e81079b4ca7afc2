/*
 * Computes the pinned form of a certificate and reads it live from a phone over TLS, so it can be
 * compared with an advertised or stored fingerprint. FetchFingerprintAsync checks the host against
 * the address policy, bounds connect and handshake by one shared 10-second limit linked to the
 * caller's token, and turns timeouts and socket, IO or authentication errors into
 * TransportFailure. Normalise makes fingerprints written with separators or uppercase compare
 * equal.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Security;

/// <summary>The pinned form of a certificate: SHA-256 of its DER, 64 lowercase hex digits.</summary>
public static class CertificateFingerprint
{
    /// <summary>
    /// Only the exact pinned form passes; unlike Normalise, uppercase digits or separators make
    /// this false.
    /// </summary>
    public static bool IsWellFormed(string? fingerprint) =>
        fingerprint is { Length: 64 } && fingerprint.All(char.IsAsciiHexDigitLower);

    internal static string Of(X509Certificate certificate) => Convert.ToHexStringLower(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>Lowercase, with everything but letters and digits dropped.</summary>
    internal static string Normalise(string fingerprint) =>
        new string(fingerprint.Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
}

/// <summary>Reads and shows a phone's certificate fingerprint.</summary>
public static class CertificateProbe
{
    /// <summary>Groups of 4 separated by spaces; never throws.</summary>
    public static string ForDisplay(string? fingerprint) =>
        string.Join(' ', (fingerprint ?? "").Chunk(4).Select(group => new string(group)));

    /// <summary>Connects with TLS, trusting any certificate, and returns the one the phone shows in pinned form.</summary>
    public static async Task<string> FetchFingerprintAsync(string host, int port, AddressPolicy policy, CancellationToken cancellationToken = default)
    {
        // The policy check comes before any socket is opened.
        AddressCheck.Ensure(policy, host);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The limit covers connect and TLS handshake together, not each step separately.
        limit.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var tcp = new TcpClient();
            // An IPv6 literal such as "[fe80::1]" loses its brackets for both the socket and the
            // TLS target name.
            string bare = host.Trim('[', ']');
            await tcp.ConnectAsync(bare, port, limit.Token);
            await using var tls = new SslStream(tcp.GetStream());
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = bare,
                RemoteCertificateValidationCallback = (_, _, _, _) => true,
            }, limit.Token);
            return tls.RemoteCertificate is { } certificate
                ? CertificateFingerprint.Of(certificate)
                : throw new TransportFailure("NETWORK_ERROR", "tls", "not_sent", "The phone showed no certificate.");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation escapes as OperationCanceledException; when just
            // the internal limit fires, the next catch reports TIMEOUT instead.
            throw;
        }
        catch (OperationCanceledException exception)
        {
            throw new TransportFailure("TIMEOUT", "connect", "not_sent", "The phone did not answer in time.", exception);
        }
        catch (Exception exception) when (exception is SocketException or IOException or System.Security.Authentication.AuthenticationException)
        {
            throw new TransportFailure("NETWORK_ERROR", "connect", "not_sent", exception.Message, exception);
        }
    }
}
