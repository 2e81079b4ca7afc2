using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ClipboardElrato.Platform.System;

/// <summary>This PC's default gateways.</summary>
public interface IDefaultGateways
{
    IReadOnlyList<IPAddress> Current();
    bool IsOnLocalNetwork(string host);
}

/// <summary>The gateways and subnets of the interfaces that are up. Never throws.</summary>
public sealed class SystemDefaultGateways : IDefaultGateways
{
    /// <summary>The IPv4 default gateways, each once.</summary>
    public IReadOnlyList<IPAddress> Current()
    {
        try
        {
            return Up().SelectMany(properties => properties.GatewayAddresses)
                .Select(gateway => gateway.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any))
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    /// <summary>True for loopback and for an address inside a subnet this PC is directly attached to; a name is not resolved.</summary>
    public bool IsOnLocalNetwork(string host)
    {
        if (!IPAddress.TryParse(host, out IPAddress? address))
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address))
            return true;
        try
        {
            return Up().SelectMany(properties => properties.UnicastAddresses)
                .Any(own => SameSubnet(own.Address, address, own.PrefixLength));
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    private static IEnumerable<IPInterfaceProperties> Up() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(network => network.OperationalStatus == OperationalStatus.Up)
        .Select(network => network.GetIPProperties());

    private static bool SameSubnet(IPAddress own, IPAddress other, int prefixLength)
    {
        if (own.AddressFamily != other.AddressFamily)
            return false;
        byte[] a = own.GetAddressBytes(), b = other.GetAddressBytes();
        for (int bit = 0; bit < prefixLength && bit < a.Length * 8; bit++)
        {
            int mask = 0x80 >> (bit % 8);
            if ((a[bit / 8] & mask) != (b[bit / 8] & mask))
                return false;
        }
        return true;
    }
}

public enum NetworkPath { SameNetwork, PhoneHotspot, Bluetooth }

public static class NetworkPaths
{
    /// <summary>
    /// Bluetooth when that is the transport; the phone's hotspot when a default gateway answers as the
    /// paired phone; else the same network. A gateway whose check fails counts as not the phone.
    /// </summary>
    public static async Task<NetworkPath> ClassifyAsync(ClipboardTransport transport, string? host, IReadOnlyList<IPAddress> gateways,
        Func<string, Task<bool>> isPhoneAt)
    {
        if (transport == ClipboardTransport.Bluetooth)
            return NetworkPath.Bluetooth;
        // No paired phone: there is nothing to ask the gateways about.
        if (host is null)
            return NetworkPath.SameNetwork;
        foreach (IPAddress gateway in gateways)
        {
            try
            {
                if (await isPhoneAt(gateway.ToString()))
                    return NetworkPath.PhoneHotspot;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
            }
        }
        return NetworkPath.SameNetwork;
    }
}

/// <summary>Raised when an address or the network's availability changes, on any thread.</summary>
public sealed class NetworkChanges : IDisposable
{
    public NetworkChanges()
    {
        NetworkChange.NetworkAddressChanged += OnChanged;
        NetworkChange.NetworkAvailabilityChanged += OnChanged;
    }

    public event EventHandler? Changed;

    private void OnChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnChanged;
    }
}
