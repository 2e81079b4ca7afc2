using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Pairing;

/// <summary>Where the pairing, the attempt in progress and the tokens are kept.</summary>
public interface IPairingStore
{
    PairedDevice? LoadPairing();
    void SavePairing(PairedDevice device);
    void DeletePairing();
    PairingAttempt? LoadAttempt();
    void SaveAttempt(PairingAttempt attempt);
    void DeleteAttempt();
    string? LoadToken(string grantId);
    void SaveToken(string grantId, string token);
}

/// <summary>The paired phone and the certificate it was pinned to.</summary>
public sealed record PairedDevice(string PhoneDeviceId, string ClientDeviceId, string BindingId, string GrantId,
    long PairingGeneration, long CredentialGeneration, string PhoneName, string Host, int Port, string Fingerprint)
{
    public TransportEndpoint Endpoint => new(Host, Port, Fingerprint);
}

/// <summary>Milliseconds left of the phone's request and session.</summary>
public sealed record PairingWindow(long RequestRemainingMs, long SessionRemainingMs);

/// <summary>What both screens show: 8 comparison values, the two approvals and the window.</summary>
public sealed record PairingBinding(string Comparison, bool PhoneApproved, bool ClientApproved, PairingWindow? Window);

/// <summary>A pairing in progress. Past <c>credentials_stored</c> its token is in the vault under <see cref="GrantId"/>.</summary>
public sealed record PairingAttempt(string Stage, string ConnectionNumber)
{
    public string? GrantId { get; init; }
}

/// <summary>This PC as the phone sees it.</summary>
public sealed record ClientIdentity(string DeviceId, string DeviceName)
{
    public static ClientIdentity Create() =>
        new(Guid.NewGuid().ToString("D"), Pairing.DeviceName.Sanitize(Environment.MachineName, "Windows PC"));
}

public static class DeviceName
{
    public static string Sanitize(string? name, string fallback) => throw new NotImplementedException();
}

public enum PairingOutcome { Continue, KeepVisible, RateLimited, Abort }

/// <summary>Why the verification stopped. Unless <see cref="AlreadyLocalized"/>, the reason is a Korean key.</summary>
public sealed record PairingHalt(string Reason, bool AlreadyLocalized);
