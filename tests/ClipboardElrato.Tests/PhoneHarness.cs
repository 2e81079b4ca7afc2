// Test double of the pairing store, and a phone stand-in paired through the real PairingEngine and PinnedTransport.
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Phone;

namespace ClipboardElrato.Tests;

/// <summary>The pairing store in memory.</summary>
public sealed class MemoryPairingStore : IPairingStore
{
    public PairedDevice? Pairing { get; set; }
    public PairingAttempt? Attempt { get; set; }
    public Dictionary<string, string> Tokens { get; } = new();

    public PairedDevice? LoadPairing() => Pairing;
    public void SavePairing(PairedDevice device) => Pairing = device;
    public void DeletePairing() => Pairing = null;
    public PairingAttempt? LoadAttempt() => Attempt;
    public void SaveAttempt(PairingAttempt attempt) => Attempt = attempt;
    public void DeleteAttempt() => Attempt = null;
    public string? LoadToken(string grantId) => Tokens.GetValueOrDefault(grantId);
    public void SaveToken(string grantId, string token) => Tokens[grantId] = token;
}

/// <summary>A running phone stand-in and a client paired with it; disposing stops the phone.</summary>
public sealed class PhoneHarness : IAsyncDisposable
{
    private PhoneHarness(PhoneStandIn phone, MemoryPairingStore store, PinnedTransport transport, PairedDevice device) =>
        (Phone, Store, Transport, Device) = (phone, store, transport, device);

    public PhoneStandIn Phone { get; }
    public MemoryPairingStore Store { get; }
    public PinnedTransport Transport { get; }
    public PairedDevice Device { get; }
    public string Token => Store.Tokens[Device.GrantId];

    /// <summary>Starts the stand-in and pairs: join with its number, approve on both sides, complete.</summary>
    public static async Task<PhoneHarness> PairAsync()
    {
        var phone = await PhoneStandIn.StartAsync();
        var store = new MemoryPairingStore();
        var transport = new PinnedTransport(AddressPolicy.LocalOrAhead);
        var engine = new PairingEngine(transport, store, ClientIdentity.Create());
        try
        {
            await engine.JoinAsync(phone.ConnectionNumber, new TransportEndpoint("127.0.0.1", phone.Port, phone.Fingerprint),
                false, CancellationToken.None);
            await engine.ApproveAsync(CancellationToken.None);
            phone.Run("approve");
            return new PhoneHarness(phone, store, transport, await engine.CompleteAsync());
        }
        catch
        {
            await phone.DisposeAsync();
            throw;
        }
    }

    public ValueTask DisposeAsync() => Phone.DisposeAsync();
}
