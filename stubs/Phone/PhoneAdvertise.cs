// The phone stand-in's DNS-SD advertisement (started with --advertise), as the phone app announces itself.
using System.Net;
using ClipboardElrato.Core.Discovery;
using Makaretu.Dns;

namespace ClipboardElrato.Phone;

public sealed partial class PhoneStandIn
{
    /// <summary>Answers DNS-SD queries for <c>_clipboard-elrato._tcp</c>: instance = device id, TXT id and fp,
    /// at 127.0.0.1 where it listens. Disposing stops it.</summary>
    public ServiceDiscovery Advertise()
    {
        var profile = new ServiceProfile(DeviceId, DiscoveryAdvertisement.ServiceType, (ushort)Port, [IPAddress.Loopback]);
        profile.AddProperty("id", DeviceId);
        profile.AddProperty("fp", Fingerprint);
        var discovery = new ServiceDiscovery();
        discovery.Advertise(profile);
        return discovery;
    }
}
