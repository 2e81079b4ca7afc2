using System;
using System.Threading;
using System.Threading.Tasks;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;

namespace ClipboardElrato.App.Services;

/// <summary>The clipboard exchange that every link to the phone offers.</summary>
public interface IClipboardLink
{
    Task<bool> CheckDeviceAsync(CancellationToken cancellationToken = default);
    Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default);
    Task<SendDisposition> SendImageAsync(ReadOnlyMemory<byte> png, CancellationToken cancellationToken = default);
    Task<ReceiveResult> ReceiveClipboardAsync(
        Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage,
        CancellationToken cancellationToken = default);
}

/// <summary>The Wi-Fi link, which alone also carries capabilities, the hotspot probe and the plan.</summary>
public interface ILanClipboardLink : IClipboardLink
{
    Task<CapabilityOutcome> ShareCapabilitiesAsync(BleCentralAvailability bleCentral, CancellationToken cancellationToken = default);
    Task<bool> IsPairedPhoneAtAsync(string host, CancellationToken cancellationToken = default);
    Task<PhonePlanAnswer> AskPlanAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Presents the existing LAN exchange through the common link shape.
/// <para>It adds no clipboard behavior of its own.</para>
/// </summary>
public sealed class LanClipboardLink(ClipboardBridge bridge) : ILanClipboardLink
{
    /// <summary>
    /// Each member returns the bridge's task directly, so results, faults and cancellation reach
    /// the caller unchanged.
    /// </summary>
    public Task<bool> CheckDeviceAsync(CancellationToken cancellationToken = default)
        => bridge.CheckDeviceAsync(cancellationToken);

    public Task<SendDisposition> SendTextAsync(string text, CancellationToken cancellationToken = default)
        => bridge.SendTextAsync(text, cancellationToken);

    public Task<SendDisposition> SendImageAsync(
        ReadOnlyMemory<byte> png,
        CancellationToken cancellationToken = default)
        => bridge.SendImageAsync(png, cancellationToken);

    /// <summary>
    /// The write callbacks go to the bridge as they are. This link never touches the clipboard
    /// itself.
    /// </summary>
    public Task<ReceiveResult> ReceiveClipboardAsync(
        Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage,
        CancellationToken cancellationToken = default)
        => bridge.ReceiveClipboardAsync(writeText, writeImage, cancellationToken);

    /// <summary>Passes through the bridge's capability exchange.</summary>
    public Task<CapabilityOutcome> ShareCapabilitiesAsync(
        BleCentralAvailability bleCentral,
        CancellationToken cancellationToken = default)
        => bridge.ShareCapabilitiesAsync(bleCentral, cancellationToken);

    public Task<bool> IsPairedPhoneAtAsync(string host, CancellationToken cancellationToken = default)
        => bridge.IsPairedPhoneAtAsync(host, cancellationToken);

    /// <summary>Passes through the bridge's narrow selected-device plan query.</summary>
    public Task<PhonePlanAnswer> AskPlanAsync(CancellationToken cancellationToken = default)
        => bridge.AskPlanAsync(cancellationToken);
}
