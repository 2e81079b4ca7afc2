using ClipboardElrato.Core.Discovery;

namespace ClipboardElrato.Platform.Discovery;

/// <summary>DNS-SD browse for <c>_clipboard-elrato._tcp</c>.</summary>
public sealed class MdnsPhoneDiscovery : IPhoneDiscovery
{
    public Task<IReadOnlyList<AdvertisedPhone>> BrowseAsync(TimeSpan duration, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();
}
