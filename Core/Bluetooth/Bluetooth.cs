using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ClipboardElrato.Core.Bluetooth;

/// <summary>The radio: finds the paired phone, exchanges a frame, disconnects.</summary>
public interface IBluetoothCentral
{
    /// <summary>Finds the paired phone by its device id and connects. Fails with a BridgeException
    /// BLUETOOTH_UNAVAILABLE, _POWERED_OFF or _NOT_FOUND, or anything else when the radio fails.</summary>
    Task ConnectAsync(string phoneDeviceId, CancellationToken cancellationToken);

    /// <summary>Writes one frame's payload and returns the payload of the phone's answer frame.</summary>
    Task<byte[]> ExchangeAsync(byte[] payload, CancellationToken cancellationToken);

    /// <summary>Drops the connection; an exchange in progress fails. Safe at any time, from any thread.</summary>
    Task DisconnectAsync();
}

public sealed class BluetoothLinkOptions
{
    /// <summary>Read on every call: false means the link answers Disabled.</summary>
    public Func<bool> Enabled { get; init; } = () => true;
}

public enum BluetoothLinkState
{
    Ready, Disabled, NotPaired, Unavailable, PoweredOff, NotFound, AuthenticationFailed, Busy, ApprovalChanged, Failed,
    Authenticated = Ready,
}

/// <summary>The link's state, and what it showed of this PC's adapter (Unknown when it showed nothing).</summary>
public sealed record BluetoothLinkStatus(BluetoothLinkState State, BleCentralAvailability Availability = BleCentralAvailability.Unknown);

public enum BleCentralAvailability { Unknown, Available, Unsupported, PoweredOff, Unauthorized }

public static class BleCentral
{
    /// <summary>What this PC's Bluetooth offers the phone: the adapter's state while Bluetooth is the
    /// chosen route, otherwise nothing (Unknown).</summary>
    public static BleCentralAvailability ForPhone(BleCentralAvailability availability, bool chosen)
        => chosen ? availability : BleCentralAvailability.Unknown;
}

/// <summary>The phone's GATT service: the PC writes request frames to <see cref="Write"/>, the phone
/// notifies answer frames on <see cref="Notify"/>. Its advertisement names the phone by
/// <see cref="Tag"/> in manufacturer data under <see cref="CompanyId"/>.</summary>
public static class BluetoothGatt
{
    public static readonly Guid Service = new("feba8d3c-2366-4c88-87a5-783ec796e0c0");
    public static readonly Guid Write = new("28b9833b-d716-4e15-9d08-d9767bfea4a7");
    public static readonly Guid Notify = new("57415c13-36dc-45a2-8679-ce29697e9461");
    /// <summary>The Bluetooth SIG's company id for tests and internal use.</summary>
    public const ushort CompanyId = 0xFFFF;

    /// <summary>First 6 bytes of SHA-256 of the phone's device id.</summary>
    public static byte[] Tag(string phoneDeviceId) => SHA256.HashData(Encoding.UTF8.GetBytes(phoneDeviceId))[..6];
}

/// <summary>Frames on the Bluetooth link: a 4-byte big-endian length, then that many bytes of UTF-8 JSON.</summary>
public static class BluetoothFrame
{
    /// <summary>Room for an 8 MB image in base64 with its JSON.</summary>
    private const int MaxLength = 16 << 20;

    public static byte[] Prefixed(byte[] payload)
    {
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>The payload length a frame's first 4 bytes announce.</summary>
    public static int Length(ReadOnlySpan<byte> head)
    {
        int length = BinaryPrimitives.ReadInt32BigEndian(head);
        return length is >= 0 and <= MaxLength ? length : throw new InvalidDataException($"Frame length {length}.");
    }

    /// <summary>The next frame's payload, or null when the stream ends before one starts.</summary>
    public static async Task<byte[]?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var head = new byte[4];
        if (await stream.ReadAtLeastAsync(head, 4, false, cancellationToken) < 4)
            return null;
        var payload = new byte[Length(head)];
        await stream.ReadExactlyAsync(payload, cancellationToken);
        return payload;
    }

    /// <summary>The answer to the phone's challenge: HMAC-SHA256 of the nonce keyed by the pairing's token, hex.</summary>
    public static string Proof(string token, string nonce)
        => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(nonce)));
}
