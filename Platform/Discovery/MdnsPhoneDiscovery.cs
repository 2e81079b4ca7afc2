using System.Net.Sockets;
using ClipboardElrato.Core.Discovery;
using Makaretu.Dns;
using Message = Makaretu.Dns.Message;

namespace ClipboardElrato.Platform.Discovery;

/// <summary>DNS-SD browse for <c>_clipboard-elrato._tcp</c>.</summary>
public sealed class MdnsPhoneDiscovery : IPhoneDiscovery
{
    /// <summary>
    /// SRV instance names have the form "instance.service.local". Read compares each name's parent
    /// with this value.
    /// </summary>
    private static readonly DomainName Service = new(DiscoveryAdvertisement.ServiceType + ".local");

    /// <summary>Asks on every network interface, keeps every answer heard for <paramref name="duration"/>.</summary>
    public async Task<IReadOnlyList<AdvertisedPhone>> BrowseAsync(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        var heard = new Message();
        try
        {
            using var mdns = new MulticastService();
            using var discovery = new ServiceDiscovery(mdns);
            // A query goes out on each interface as it is found, so interfaces that appear during
            // the window are asked too.
            mdns.NetworkInterfaceDiscovered += (_, _) => discovery.QueryServiceInstances(DiscoveryAdvertisement.ServiceType);
            mdns.AnswerReceived += (_, answer) =>
            {
                // Answers can arrive on other threads, so every access to heard takes its lock.
                lock (heard)
                {
                    heard.Answers.AddRange(answer.Message.Answers);
                    heard.AdditionalRecords.AddRange(answer.Message.AdditionalRecords);
                }
            };
            mdns.Start();
            // Cancellation still propagates. Any other failure is swallowed, so the result is
            // whatever was heard before it, possibly nothing.
            await Task.Delay(duration, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }
        lock (heard)
            return Read(heard);
    }

    /// <summary>The phones a DNS-SD answer names: SRV instances of the service with TXT <c>id</c> and <c>fp</c>,
    /// at their A/AAAA addresses (IPv4 first). One record per id and fingerprint.</summary>
    public static IReadOnlyList<AdvertisedPhone> Read(Message message)
    {
        var records = message.Answers.Concat(message.AdditionalRecords).ToList();
        var phones = new List<AdvertisedPhone>();
        foreach (var service in records.OfType<SRVRecord>().Where(srv => srv.Name.Parent() == Service))
        {
            // Entries without "=" are dropped, and a value may itself contain "=". Keys are
            // matched case-insensitively, and for a repeated key the first value wins.
            var text = records.OfType<TXTRecord>().Where(txt => txt.Name == service.Name)
                .SelectMany(txt => txt.Strings).Select(entry => entry.Split('=', 2)).Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0].ToLowerInvariant()).ToDictionary(group => group.Key, group => group.First()[1]);
            var endpoints = records.OfType<AddressRecord>().Where(address => address.Name == service.Target)
                .Select(address => address.Address).Distinct()
                .OrderBy(address => address.AddressFamily != AddressFamily.InterNetwork)
                .Select(address => new DiscoveryEndpoint(address.ToString(), service.Port));
            // Instances missing either id or fp are ignored.
            if (!text.TryGetValue("id", out var id) || !text.TryGetValue("fp", out var fingerprint))
                continue;
            // The same phone heard under several instance names is merged: its endpoints are
            // united, and the name of the first instance is kept.
            int same = phones.FindIndex(phone => phone.DeviceId == id && phone.Fingerprint == fingerprint);
            if (same < 0)
                phones.Add(new(id, service.Name.Labels[0], fingerprint, [.. endpoints]));
            else
                phones[same] = phones[same] with { Endpoints = [.. phones[same].Endpoints.Union(endpoints)] };
        }
        // A phone with no address record for its SRV target is dropped.
        return [.. phones.Where(phone => phone.Endpoints.Count > 0)];
    }
}
