/*
 * Tests the two steps that turn a DNS-SD answer into a trusted endpoint. MdnsPhoneDiscovery.Read
 * groups an answer's records into one AdvertisedPhone per device id and fingerprint.
 * PhoneBootstrap.ResolveAsync takes that list and a certificate reader, and returns a status with
 * an endpoint only when the certificate it read matches the advertised fingerprint. The
 * certificate tests use a real PhoneStandIn and the real probe; the last ResolveAsync test uses a
 * reader that only counts, to show when no certificate is read at all.
 */
using System.Net;
using System.Net.Sockets;
using ClipboardElrato.Core.Discovery;
using ClipboardElrato.Core.Security;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Phone;
using ClipboardElrato.Platform.Discovery;
using Makaretu.Dns;

namespace ClipboardElrato.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// One random id shared by the tests, so grouping by id can be checked across several records.
    /// </summary>
    private static readonly string Id = Guid.NewGuid().ToString("D");

    /// <summary>What ShellViewModel hands PhoneBootstrap: the real certificate read.</summary>
    private static Task<string> Read(string host, int port, CancellationToken token) =>
        CertificateProbe.FetchFingerprintAsync(host, port, AddressPolicy.LocalOrAhead, cancellationToken: token);

    /// <summary>
    /// Uses the id as both the device id and the name, with a single loopback endpoint.
    /// </summary>
    private static AdvertisedPhone Phone(string id, string fingerprint, int port) =>
        new(id, id, fingerprint, [new DiscoveryEndpoint("127.0.0.1", port)]);

    [Fact]
    public async Task One_phone_whose_certificate_matches_is_found_with_what_was_read()
    {
        await using var phone = await PhoneStandIn.StartAsync();
        // Advertised in another spelling (capitals, groups): compared in pinned form.
        string advertised = CertificateProbe.ForDisplay(phone.Fingerprint.ToUpperInvariant());

        // The advertised spelling differs from phone.Fingerprint, yet the result is Found.
        var result = await PhoneBootstrap.ResolveAsync([Phone(phone.DeviceId, advertised, phone.Port)], Read);

        Assert.Equal(PhoneBootstrapStatus.Found, result.Status);
        // The endpoint carries the fingerprint in pinned form, phone.Fingerprint, not the
        // advertised spelling.
        Assert.Equal(new TransportEndpoint("127.0.0.1", phone.Port, phone.Fingerprint), result.Endpoint);
    }

    [Fact]
    public async Task A_certificate_that_differs_or_cannot_be_read_fills_nothing()
    {
        await using var phone = await PhoneStandIn.StartAsync();

        // A 64-character fingerprint that is not the phone's: the read succeeds but the comparison
        // fails, so the result has no endpoint.
        var mismatch = await PhoneBootstrap.ResolveAsync([Phone(phone.DeviceId, new string('0', 64), phone.Port)], Read);
        Assert.Equal(PhoneBootstrapStatus.FingerprintMismatch, mismatch.Status);
        Assert.Null(mismatch.Endpoint);

        // Takes a free port from the OS and closes it again, so nothing listens there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The fingerprint matches but nothing answers, so the read fails; ResolveAsync reports
        // Failed with NETWORK_ERROR instead of throwing.
        var failed = await PhoneBootstrap.ResolveAsync([Phone(phone.DeviceId, phone.Fingerprint, closed)], Read);
        Assert.Equal(PhoneBootstrapStatus.Failed, failed.Status);
        Assert.Equal("NETWORK_ERROR", failed.FailureCode);
        Assert.Null(failed.Endpoint);
    }

    [Fact]
    public async Task Without_one_phone_and_one_certificate_no_certificate_is_read()
    {
        int reads = 0;
        // Counts its calls and would answer the advertised fingerprint, so any read it were given
        // would match.
        Task<string> Count(string host, int port, CancellationToken token)
        {
            reads++;
            return Task.FromResult(new string('a', 64));
        }
        string fingerprint = new('a', 64);

        // An empty list gives NotFound.
        Assert.Equal(PhoneBootstrapStatus.NotFound, (await PhoneBootstrap.ResolveAsync([], Count)).Status);

        AdvertisedPhone[] two = [Phone(Id, fingerprint, 1000), Phone(Guid.NewGuid().ToString("D"), fingerprint, 1001)];
        // Two device ids sharing one fingerprint give AmbiguousDevices, with the candidates handed
        // back as given.
        var ambiguous = await PhoneBootstrap.ResolveAsync(two, Count);
        Assert.Equal(PhoneBootstrapStatus.AmbiguousDevices, ambiguous.Status);
        Assert.Equal(two, ambiguous.Candidates);

        // The same phone id with two certificates: neither is trusted.
        var conflicting = await PhoneBootstrap.ResolveAsync(
            [Phone(Id, fingerprint, 1000), Phone(Id.ToUpperInvariant(), new string('b', 64), 1001)], Count);
        Assert.Equal(PhoneBootstrapStatus.CertificateUnavailable, conflicting.Status);
        // None of the three cases read a certificate.
        Assert.Equal(0, reads);
    }

    [Fact]
    public void A_dns_sd_answer_becomes_one_record_per_phone_and_certificate()
    {
        DomainName first = $"{Id}._clipboard-elrato._tcp.local", second = "second._clipboard-elrato._tcp.local",
            renewed = "renewed._clipboard-elrato._tcp.local", bare = "bare._clipboard-elrato._tcp.local",
            other = "printer._ipp._tcp.local", host = "phone.local", wifi = "wifi.local";
        // A response message (QR set), sent through ToByteArray and Read, so the parser sees what
        // would come off the wire.
        var sent = new Message { QR = true };
        sent.Answers.Add(new PTRRecord { Name = "_clipboard-elrato._tcp.local", DomainName = first });
        sent.AdditionalRecords.AddRange([
            new SRVRecord { Name = first, Target = host, Port = 48620 },
            new TXTRecord { Name = first, Strings = ["txtvers=1", $"id={Id}", "fp=f1"] },
            new AAAARecord { Name = host, Address = IPAddress.IPv6Loopback },
            new ARecord { Name = host, Address = IPAddress.Loopback },
            // Same phone and certificate under another instance and address: one record, both endpoints.
            new SRVRecord { Name = second, Target = wifi, Port = 48621 },
            new TXTRecord { Name = second, Strings = [$"id={Id}", "fp=f1"] },
            new ARecord { Name = wifi, Address = IPAddress.Loopback },
            // Same phone, another certificate: kept apart for PhoneBootstrap to refuse.
            new SRVRecord { Name = renewed, Target = host, Port = 48622 },
            new TXTRecord { Name = renewed, Strings = [$"ID={Id}", "fp=f2"] },
            // No fingerprint, or another service: not a phone.
            new SRVRecord { Name = bare, Target = host, Port = 48623 },
            new TXTRecord { Name = bare, Strings = [$"id={Id}"] },
            new SRVRecord { Name = other, Target = host, Port = 631 },
            new TXTRecord { Name = other, Strings = [$"id={Id}", "fp=f1"] },
        ]);
        var received = (Message)new Message().Read(sent.ToByteArray());

        var phones = MdnsPhoneDiscovery.Read(received);

        // Two records: first and second merge into one, renewed stands alone, bare lacks fp, and
        // other is another service type.
        Assert.Equal(2, phones.Count);
        Assert.Equal((Id, Id, "f1"), (phones[0].DeviceId, phones[0].Name, phones[0].Fingerprint));
        // Endpoints follow the order of the SRV records, and for one host the A address comes
        // before the AAAA address, though the AAAA record was added first.
        Assert.Equal([new DiscoveryEndpoint("127.0.0.1", 48620), new("::1", 48620), new("127.0.0.1", 48621)], phones[0].Endpoints);
        // The TXT key spelled ID in capitals is still read as the id.
        Assert.Equal((Id, "f2"), (phones[1].DeviceId, phones[1].Fingerprint));
        Assert.Equal([new DiscoveryEndpoint("127.0.0.1", 48622), new("::1", 48622)], phones[1].Endpoints);
    }
}
