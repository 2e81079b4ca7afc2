/*
 * Exercises the pinned transport, the certificate probe and manual address parsing against a
 * PhoneStandIn on loopback, a closed port and an address the policy rejects. The PinnedTransport
 * field, the probe and the parser all use the LocalOrAhead policy. An error envelope from the
 * phone surfaces as a Refused exception carrying the envelope's code. Failures before the phone
 * answers surface as TransportFailure with a code and a retry flag, and the tests tell the two
 * apart by exception type.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ClipboardElrato.Core.Discovery;
using ClipboardElrato.Core.Security;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Phone;
using Xunit;

namespace ClipboardElrato.Tests;

public class TransportTests
{
    /// <summary>
    /// Lets the transport turn an error envelope into an exception whose Code the tests can check;
    /// Refuse is the factory handed to every call.
    /// </summary>
    private sealed class Refused(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }

    private static readonly Func<string, string, Exception> Refuse = (code, message) => new Refused(code, message);
    private readonly PinnedTransport _transport = new(AddressPolicy.LocalOrAhead);

    /// <summary>
    /// Defaults to a call name the phone answers, with an empty payload, so tests vary only the
    /// endpoint or the name.
    /// </summary>
    private Task<JsonElement> Call(TransportEndpoint endpoint, string name = "device/check") =>
        _transport.CallAsync<JsonElement>(endpoint, name, new { }, null, Refuse, CancellationToken.None);

    [Fact]
    public async Task Probe_reads_the_stand_ins_fingerprint_and_shows_it_grouped()
    {
        await using var phone = await PhoneStandIn.StartAsync();

        string read = await CertificateProbe.FetchFingerprintAsync("127.0.0.1", phone.Port, AddressPolicy.LocalOrAhead);

        Assert.Equal(phone.Fingerprint, read);
        Assert.True(CertificateFingerprint.IsWellFormed(read));
        // ForDisplay splits the fingerprint into space-separated groups of four: a well-formed
        // fingerprint gives 16 groups, so it has 64 characters, and removing the spaces restores
        // it exactly.
        string shown = CertificateProbe.ForDisplay(read);
        Assert.Equal(16, shown.Split(' ').Length);
        Assert.Equal(read, shown.Replace(" ", ""));
        Assert.Equal("", CertificateProbe.ForDisplay(""));
        // A length not divisible by four leaves a shorter last group, so six characters become
        // four plus two.
        Assert.Equal("abcd ef", CertificateProbe.ForDisplay("abcdef"));
    }

    [Fact]
    public async Task An_error_envelope_reaches_the_caller_with_its_code()
    {
        await using var phone = await PhoneStandIn.StartAsync();

        // A typed fingerprint with separators and capitals pins the same certificate.
        string typed = CertificateProbe.ForDisplay(phone.Fingerprint.ToUpperInvariant());
        // The pin matches, so the connection succeeds and the phone itself rejects the unknown
        // call name; that comes back as Refused, not TransportFailure.
        var refused = await Assert.ThrowsAsync<Refused>(() => Call(new("127.0.0.1", phone.Port, typed), "no/such/call"));

        Assert.Equal("UNKNOWN_CALL", refused.Code);
    }

    [Fact]
    public async Task A_call_pinned_to_another_certificate_fails_with_pin_mismatch()
    {
        await using var phone = await PhoneStandIn.StartAsync();
        // A well-formed pin that is not the phone's certificate.
        var endpoint = new TransportEndpoint("127.0.0.1", phone.Port, new string('0', 64));

        var failure = await Assert.ThrowsAsync<TransportFailure>(() => Call(endpoint));

        Assert.Equal("CERTIFICATE_PIN_MISMATCH", failure.Code);
        Assert.True(failure.IsSafeToRetry);
    }

    [Fact]
    public async Task A_refused_connection_is_a_safe_to_retry_network_error()
    {
        // Port 0 lets the OS choose a free port; stopping the listener at once leaves nothing
        // accepting there, so connecting is refused.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var failure = await Assert.ThrowsAsync<TransportFailure>(() => Call(new("127.0.0.1", port, new string('0', 64))));
        var probe = await Assert.ThrowsAsync<TransportFailure>(() =>
            CertificateProbe.FetchFingerprintAsync("127.0.0.1", port, AddressPolicy.LocalOrAhead));

        Assert.Equal(("NETWORK_ERROR", true), (failure.Code, failure.IsSafeToRetry));
        Assert.Equal("NETWORK_ERROR", probe.Code);
    }

    [Fact]
    public async Task A_public_address_is_refused_before_connecting()
    {
        var clock = Stopwatch.StartNew();

        var call = await Assert.ThrowsAsync<TransportFailure>(() => Call(new("203.0.113.5", 48620, new string('0', 64))));
        var probe = await Assert.ThrowsAsync<TransportFailure>(() =>
            CertificateProbe.FetchFingerprintAsync("203.0.113.5", 48620, AddressPolicy.LocalOrAhead));

        Assert.Equal(("SAME_NETWORK_REQUIRED", true), (call.Code, call.IsSafeToRetry));
        Assert.Equal("SAME_NETWORK_REQUIRED", probe.Code);
        // The one-second bound shows the policy rejects the address before any connection attempt
        // could wait on the network.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Surrounding spaces are trimmed and a missing port takes DefaultPort; a bare IPv6 address
    /// with a trailing ":48621" gives port 48621, while "fe80::1" alone keeps the default, and
    /// brackets separate host and port explicitly.
    /// </summary>
    [Theory]
    [InlineData("192.168.0.7:48621", "192.168.0.7", 48621)]
    [InlineData(" 10.1.2.3 ", "10.1.2.3", ManualEndpointEntry.DefaultPort)]
    [InlineData("172.20.0.1", "172.20.0.1", ManualEndpointEntry.DefaultPort)]
    [InlineData("127.0.0.1:5000", "127.0.0.1", 5000)]
    [InlineData("169.254.3.4:1", "169.254.3.4", 1)]
    [InlineData("Phone.local:48620", "Phone.local", 48620)]
    [InlineData("fe80::1", "fe80::1", ManualEndpointEntry.DefaultPort)]
    [InlineData("fe80::1:48621", "fe80::1", 48621)]
    [InlineData("[fd00::5]:7000", "fd00::5", 7000)]
    public void Typed_addresses_parse(string text, string host, int port)
    {
        Assert.True(ManualEndpointEntry.TryParse(text, out var endpoint, out var failure, AddressPolicy.LocalOrAhead));
        Assert.Equal(new DiscoveryEndpoint(host, port), endpoint);
        Assert.Null(failure);
    }

    [Theory]
    [InlineData(null, "ADDRESS_REQUIRED")]
    [InlineData("   ", "ADDRESS_REQUIRED")]
    [InlineData("192.168.0.7:0", "ADDRESS_INVALID")]
    [InlineData("192.168.0.7:http", "ADDRESS_INVALID")]
    [InlineData("phone local", "ADDRESS_INVALID")]
    [InlineData("203.0.113.5", "SAME_NETWORK_REQUIRED")]
    [InlineData("172.32.0.1", "SAME_NETWORK_REQUIRED")]
    [InlineData("example.com:48620", "SAME_NETWORK_REQUIRED")]
    public void Blank_malformed_and_distant_addresses_do_not_parse(string? text, string code)
    {
        Assert.False(ManualEndpointEntry.TryParse(text, out var endpoint, out var failure, AddressPolicy.LocalOrAhead));
        // On failure the endpoint is null and the code is set; on success it is the reverse.
        Assert.Null(endpoint);
        Assert.Equal(code, failure);
    }
}
