namespace ClipboardElrato.Core.Bridge;

public sealed partial class ClipboardBridge
{
    public Task<IReadOnlyList<PhoneFileOffer>> FileOffersAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<FileReceived?> ReceiveFileAsync(string id, string folder, IProgress<long> progress, CancellationToken cancellationToken)
        => throw new NotImplementedException();
    public Task DeclineFileAsync(string id, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<FileSent> SendFileAsync(string path, IProgress<long> progress, CancellationToken cancellationToken)
        => throw new NotImplementedException();
}
