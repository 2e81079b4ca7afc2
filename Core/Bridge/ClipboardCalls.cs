using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Bridge;

/// <summary>One JSON call to the paired phone, whichever link carries it.</summary>
internal interface IPhoneCalls
{
    Task<T> CallAsync<T>(string name, object? body, CancellationToken cancellationToken);
}

/// <summary>The clipboard calls as both links make them.</summary>
internal static class ClipboardCalls
{
    internal static async Task<SendDisposition> SendAsync(IPhoneCalls phone, object body, CancellationToken cancellationToken)
        => (await phone.CallAsync<Sent>("clipboard/send", body, cancellationToken).ConfigureAwait(false)).Disposition == "locked"
            ? SendDisposition.Locked : SendDisposition.Delivered;

    /// <summary>Pulls the phone's item, writes it through the callbacks, then confirms it to the phone.</summary>
    internal static async Task<ReceiveResult> ReceiveAsync(IPhoneCalls phone, Func<string, CancellationToken, Task> writeText,
        Func<byte[], CancellationToken, Task> writeImage, CancellationToken cancellationToken)
    {
        var clip = await phone.CallAsync<Clip>("clipboard/pull", null, cancellationToken).ConfigureAwait(false);
        if (clip.ClipId is null || (clip.ImagePng is null && string.IsNullOrEmpty(clip.Text)))
            return new ReceiveResult("nothing_pending");
        if (clip.ImagePng is { } png)
            await writeImage(png, cancellationToken).ConfigureAwait(false);
        else
            await writeText(clip.Text!, cancellationToken).ConfigureAwait(false);
        string status;
        try
        {
            status = (await phone.CallAsync<Acked>("clipboard/ack", new { clip.ClipId }, cancellationToken).ConfigureAwait(false)).Status;
        }
        catch (Exception exception) when (exception is BridgeException or TransportFailure)
        {
            // Written here, but the phone may still hold it as pending.
            status = "clipboard_written_unconfirmed";
        }
        return new ReceiveResult(status, clip.ClipId, clip.ImagePng is null ? clip.Text! : "", clip.ImagePng);
    }

    private sealed record Sent(string Disposition);
    private sealed record Clip(string? ClipId = null, string? Text = null, byte[]? ImagePng = null);
    private sealed record Acked(string Status);
}
