using System.Net;

namespace ClipboardElrato.Platform.System;

/// <summary>This PC's default gateways.</summary>
public interface IDefaultGateways
{
    IReadOnlyList<IPAddress> Current();
    bool IsOnLocalNetwork(string host);
}

public sealed class SystemDefaultGateways : IDefaultGateways
{
    public IReadOnlyList<IPAddress> Current() => throw new global::System.NotImplementedException();
    public bool IsOnLocalNetwork(string host) => throw new global::System.NotImplementedException();
}

public enum NetworkPath { SameNetwork, PhoneHotspot, Bluetooth }

public static class NetworkPaths
{
    public static Task<NetworkPath> ClassifyAsync(ClipboardTransport transport, string? host, IReadOnlyList<IPAddress> gateways,
        Func<string, Task<bool>> isPhoneAt) => throw new global::System.NotImplementedException();
}

/// <summary>Raised when an address or the network's availability changes.</summary>
public sealed class NetworkChanges : IDisposable
{
    public event EventHandler? Changed;
    public void Dispose() => throw new global::System.NotImplementedException();
}
