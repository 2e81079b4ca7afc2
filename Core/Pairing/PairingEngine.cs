using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Pairing;

/// <summary>Pairs this PC with a phone: join with its number, compare, approve, complete.</summary>
public sealed class PairingEngine(ITransport transport, IPairingStore store, ClientIdentity identity)
{
    public Task<PairingBinding> JoinAsync(string connectionNumber, TransportEndpoint endpoint, bool restart, CancellationToken cancellationToken)
        => throw new NotImplementedException();
    public Task<PairingBinding> ApproveAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PairingBinding> StatusAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<PairedDevice> CompleteAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task CancelAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}
