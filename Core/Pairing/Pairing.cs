using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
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

    /// <summary>The pairing with its token, or null without either.</summary>
    (PairedDevice Device, string Token)? LoadPaired()
        => LoadPairing() is { } device && LoadToken(device.GrantId) is { } token ? (device, token) : null;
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
public sealed record PairingBinding(string Comparison, bool PhoneApproved, bool ClientApproved, PairingWindow? Window)
{
    /// <summary>The binding both sides derive: SHA-256 of number | fingerprint | client id | phone id | client nonce | phone nonce, as hex.</summary>
    public static string Derive(string number, string fingerprint, string clientId, string phoneId, string clientNonce, string phoneNonce) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join('|', number, fingerprint, clientId, phoneId, clientNonce, phoneNonce))));

    /// <summary>8 groups of 4 decimal digits, one from each 4 bytes of the binding.</summary>
    public static string ComparisonOf(string bindingId)
    {
        byte[] bytes = Convert.FromHexString(bindingId);
        return string.Join(' ', Enumerable.Range(0, 8).Select(i =>
            (BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(i * 4)) % 10000).ToString("D4", CultureInfo.InvariantCulture)));
    }
}

/// <summary>A pairing in progress. Past <c>credentials_stored</c> its token is in the vault under <see cref="GrantId"/>.</summary>
public sealed record PairingAttempt(string Stage, string ConnectionNumber)
{
    public string? GrantId { get; init; }
    public string SessionId { get; init; } = "";
    public TransportEndpoint? Endpoint { get; init; }
    public string PhoneDeviceId { get; init; } = "";
    public string PhoneName { get; init; } = "";
    public string BindingId { get; init; } = "";
    public long PairingGeneration { get; init; }
    public long CredentialGeneration { get; init; }
}

/// <summary>This PC as the phone sees it.</summary>
public sealed record ClientIdentity(string DeviceId, string DeviceName)
{
    public static ClientIdentity Create() =>
        new(Guid.NewGuid().ToString("D"), Pairing.DeviceName.Sanitize(Environment.MachineName, "Windows PC"));
}

public static class DeviceName
{
    /// <summary>Control and format characters dropped, spaces collapsed, at most 64 characters; else <paramref name="fallback"/>.</summary>
    public static string Sanitize(string? name, string fallback)
    {
        var kept = new StringBuilder();
        foreach (char c in name ?? "")
        {
            var category = char.GetUnicodeCategory(c);
            if (char.IsWhiteSpace(c))
            {
                if (kept.Length > 0 && kept[^1] != ' ')
                    kept.Append(' ');
            }
            else if (category is not (UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.OtherNotAssigned))
                kept.Append(c);
        }
        string text = kept.ToString().Trim();
        if (text.Length > 64)
            text = text[..(char.IsHighSurrogate(text[63]) ? 63 : 64)].TrimEnd();
        return text.Length > 0 ? text : fallback;
    }
}

public enum PairingOutcome { Continue, KeepVisible, RateLimited, Abort }

/// <summary>Why the verification stopped. Unless <see cref="AlreadyLocalized"/>, the reason is a Korean key.</summary>
public sealed record PairingHalt(string Reason, bool AlreadyLocalized);
