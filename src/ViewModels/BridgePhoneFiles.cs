using ClipboardElrato.Core.Bridge;

namespace ClipboardElrato.App.ViewModels;

/// <summary>기기와 주고받는 파일.</summary>
public interface IPhoneFiles
{
    Task<IReadOnlyList<PhoneFileOffer>> OffersAsync(CancellationToken cancellationToken);
    Task<FileReceived?> ReceiveAsync(string id, string folder, IProgress<long> progress, CancellationToken cancellationToken);
    Task DeclineAsync(string id, CancellationToken cancellationToken);
    Task<FileSent> SendAsync(string path, IProgress<long> progress, CancellationToken cancellationToken);
}

/// <summary>
/// <see cref="IPhoneFiles"/>를 실제 다리(<see cref="ClipboardBridge"/>)에 잇는다.
/// </summary>
public sealed class BridgePhoneFiles(ClipboardBridge bridge) : IPhoneFiles
{
    /// <summary>기기가 올려 둔 파일 목록을 받는다.</summary>
    public Task<IReadOnlyList<PhoneFileOffer>> OffersAsync(CancellationToken cancellationToken) =>
        bridge.FileOffersAsync(cancellationToken);

    /// <summary>파일 하나를 폴더에 받는다.</summary>
    public Task<FileReceived?> ReceiveAsync(
        string id, string folder, IProgress<long> progress, CancellationToken cancellationToken) =>
        bridge.ReceiveFileAsync(id, folder, new Progress<long>(progress.Report), cancellationToken);

    /// <summary>파일 하나를 받지 않고 돌려보낸다.</summary>
    public Task DeclineAsync(string id, CancellationToken cancellationToken) =>
        bridge.DeclineFileAsync(id, cancellationToken);

    /// <summary>파일 하나를 <see cref="ClipboardBridge.SendFileAsync"/>로 기기에 보낸다.</summary>
    /// <param name="path">보낼 파일 경로.</param>
    /// <param name="progress">보낸 바이트 수.</param>
    /// <param name="cancellationToken">끼어들기 표지.</param>
    public Task<FileSent> SendAsync(string path, IProgress<long> progress, CancellationToken cancellationToken) =>
        bridge.SendFileAsync(path, new Progress<long>(progress.Report), cancellationToken);
}
