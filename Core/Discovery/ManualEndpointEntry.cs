using System.Diagnostics.CodeAnalysis;
using System.Net;
using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Discovery;

/// <summary>An address typed by hand: <c>host</c>, <c>host:port</c> or <c>[v6]:port</c>.</summary>
public static class ManualEndpointEntry
{
    public const int DefaultPort = 48620;

    /// <summary>False with <paramref name="failure"/> ADDRESS_REQUIRED, ADDRESS_INVALID or SAME_NETWORK_REQUIRED.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out DiscoveryEndpoint? endpoint, out string? failure, AddressPolicy policy)
    {
        endpoint = null;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            failure = "ADDRESS_REQUIRED";
            return false;
        }
        string host = text;
        int port = DefaultPort;
        // A bare IPv6 address has colons of its own; otherwise the last colon starts the port.
        int colon = text.LastIndexOf(':');
        if (colon >= 0 && (text[0] == '[' || !IPAddress.TryParse(text, out _)))
        {
            host = text[..colon].Trim('[', ']');
            if (!int.TryParse(text[(colon + 1)..], out port) || port is < 1 or > 65535)
                host = "";
        }
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
            failure = "ADDRESS_INVALID";
        else if (!AddressCheck.Allows(policy, host))
            failure = "SAME_NETWORK_REQUIRED";
        else
        {
            failure = null;
            endpoint = new DiscoveryEndpoint(host, port);
            return true;
        }
        return false;
    }
}
