using ClipboardElrato.Core.Security;
using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Discovery;

/// <summary>Finds phones that advertise themselves on the local network.</summary>
public interface IPhoneDiscovery
{
    Task<IReadOnlyList<AdvertisedPhone>> BrowseAsync(TimeSpan duration, CancellationToken cancellationToken = default);
}

/// <summary>One phone as advertised: its id, name, fingerprint and addresses.</summary>
public sealed record AdvertisedPhone(string DeviceId, string Name, string Fingerprint, IReadOnlyList<DiscoveryEndpoint> Endpoints);

/// <summary>A host and port to reach.</summary>
public sealed record DiscoveryEndpoint(string Host, int Port);

public static class DiscoveryAdvertisement
{
    /// <summary>The DNS-SD service the phone advertises.</summary>
    public const string ServiceType = "_clipboard-elrato._tcp";

    /// <summary>True for the 8-4-4-4-12 lowercase form that <see cref="Guid.ToString()"/> writes.</summary>
    public static bool IsCanonicalUuid(string? value) =>
        Guid.TryParseExact(value, "D", out var id) && id.ToString("D") == value;
}

public enum PhoneBootstrapStatus { NotFound, Found, AmbiguousDevices, FingerprintMismatch, CertificateUnavailable, Failed }

public sealed record PhoneBootstrapResult(PhoneBootstrapStatus Status, TransportEndpoint? Endpoint = null,
    IReadOnlyList<AdvertisedPhone>? Candidates = null, string? FailureCode = null);

/// <summary>Turns browse results into one endpoint to pin, only when the answer is unanimous.</summary>
public static class PhoneBootstrap
{
    public static async Task<PhoneBootstrapResult> ResolveAsync(IReadOnlyList<AdvertisedPhone> phones,
        Func<string, int, CancellationToken, Task<string>> readFingerprint, CancellationToken cancellationToken = default)
    {
        if (phones.Count == 0)
            return new(PhoneBootstrapStatus.NotFound);
        if (phones.Select(phone => phone.DeviceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            return new(PhoneBootstrapStatus.AmbiguousDevices, Candidates: phones);
        if (phones.Select(phone => CertificateFingerprint.Normalise(phone.Fingerprint)).Distinct().Count() > 1)
            return new(PhoneBootstrapStatus.CertificateUnavailable);

        var at = phones[0].Endpoints[0];
        string read;
        try
        {
            read = await readFingerprint(at.Host, at.Port, cancellationToken);
        }
        catch (TransportFailure failure)
        {
            return new(PhoneBootstrapStatus.Failed, FailureCode: failure.Code);
        }
        return CertificateFingerprint.Normalise(read) == CertificateFingerprint.Normalise(phones[0].Fingerprint)
            ? new(PhoneBootstrapStatus.Found, new TransportEndpoint(at.Host, at.Port, read))
            : new(PhoneBootstrapStatus.FingerprintMismatch);
    }
}
