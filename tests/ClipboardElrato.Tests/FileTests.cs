// Files between the phone and this PC: PhoneFileInbox -> BridgePhoneFiles -> ClipboardBridge -> a paired phone stand-in.
using ClipboardElrato.App.Localization;
using ClipboardElrato.App.ViewModels;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Transport;
using Xunit;

namespace ClipboardElrato.Tests;

/// <summary>
/// Each test pairs a new phone and gives the PC two fresh temporary folders: _pc for files the test
/// makes and _saved for files received from the phone. PhoneFileInbox runs on BridgePhoneFiles over
/// a ClipboardBridge, with an explain function that returns the bare failure code, so Note can be
/// matched against codes.
/// </summary>
public sealed class FileTests : IAsyncLifetime
{
    /// <summary>
    /// Created in the constructor, which xUnit runs once per test, so no two tests share a folder.
    /// </summary>
    private readonly string _pc = Directory.CreateTempSubdirectory("pc-").FullName;
    private readonly string _saved = Directory.CreateTempSubdirectory("saved-").FullName;
    private PhoneHarness _harness = null!;
    private ClipboardBridge _bridge = null!;
    private PhoneFileInbox _inbox = null!;
    /// <summary>
    /// The inbox clock's counter, incremented on every reading, so no two readings are the same
    /// minute.
    /// </summary>
    private int _minutes;

    public async Task InitializeAsync()
    {
        _harness = await PhoneHarness.PairAsync();
        _bridge = Bridge(_harness.Transport);
        // Each poll is a minute after the last, so every PollIfDueAsync asks the phone; notes end with the code.
        _inbox = new PhoneFileInbox(new BridgePhoneFiles(_bridge), _saved, false,
            () => DateTimeOffset.UnixEpoch.AddMinutes(++_minutes), explain: (code, _) => code);
    }

    public async Task DisposeAsync()
    {
        await _harness.DisposeAsync();
        // Deletes both folders recursively, with whatever the test left in them.
        foreach (var folder in new[] { _pc, _saved })
            Directory.Delete(folder, true);
    }

    // File calls never look for the phone elsewhere, so no discovery is needed.
    private ClipboardBridge Bridge(ITransport transport) => new(transport, _harness.Store, null!);

    private (string Path, byte[] Bytes) Make(string name, int size)
    {
        var bytes = new byte[size];
        // Random content, so the byte comparisons prove the file came across intact, not just
        // under the right name.
        Random.Shared.NextBytes(bytes);
        var path = Path.Combine(_pc, name);
        File.WriteAllBytes(path, bytes);
        return (path, bytes);
    }

    private async Task<IReadOnlyList<PhoneFileRow>> OfferAsync(params string[] paths)
    {
        foreach (var path in paths)
            Assert.StartsWith("offered", _harness.Phone.Run("offer " + path));
        // The poll is always due because of the advancing clock, so this one poll brings the
        // phone's offers into Offers.
        await _inbox.PollIfDueAsync();
        return _inbox.Offers;
    }

    private byte[] OnPhone(string name) => File.ReadAllBytes(Path.Combine(_harness.Phone.Folder, name));

    [Fact]
    public async Task OfferedFileIsReceivedByteForByteWithoutOverwritingAndLeavesTheList()
    {
        var (path, bytes) = Make("photo.jpg", 300_000);
        var offer = Assert.Single(await OfferAsync(path)).Offer;
        // The offer carries the file's name and size as the phone gives them.
        Assert.Equal(("photo.jpg", 300_000L), (offer.Name, offer.Bytes));

        await _inbox.AcceptAsync(offer);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_saved, "photo.jpg")));
        Assert.Empty(_inbox.Offers);
        // Polling again does not bring the offer back, so accepting also removed it on the phone.
        await _inbox.PollIfDueAsync();
        Assert.Empty(_inbox.Offers);

        // The same name again is kept beside the first, which stays as it was.
        File.WriteAllText(path, "second");
        await _inbox.AcceptAsync(Assert.Single(await OfferAsync(path)).Offer);
        // The second file under the same name is saved as "photo (1).jpg".
        Assert.Equal("second", File.ReadAllText(Path.Combine(_saved, "photo (1).jpg")));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_saved, "photo.jpg")));
    }

    [Fact]
    public async Task AcceptAllTakesBoth()
    {
        Assert.Equal(2, (await OfferAsync(Make("a.txt", 10).Path, Make("b.txt", 20).Path)).Count);
        await _inbox.AcceptAllAsync();
        Assert.Empty(_inbox.Offers);
        Assert.Equal(["a.txt", "b.txt"], Directory.GetFiles(_saved).Select(Path.GetFileName).Order());
        // Kept for comparison: the note after the next AcceptAll must be a different one.
        var allReceived = _inbox.Note;

        // A batch whose only file left the phone saved nothing: no all-received note.
        var gone = Make("c.txt", 5).Path;
        await OfferAsync(gone);
        // Deleting the file on the PC side is how it leaves the phone in this test, as its own
        // comment puts it.
        File.Delete(gone);
        await _inbox.AcceptAllAsync();
        Assert.NotEqual(allReceived, _inbox.Note);
    }

    [Fact]
    public async Task DeclineRemovesTheOfferOnBothSidesAndAGoneFileIsSaidSo()
    {
        var rows = await OfferAsync(Make("a.txt", 10).Path, Make("b.txt", 20).Path);
        var (declined, kept) = (rows[0].Offer, rows[1].Offer);
        // Declining removes the row here and the offer on the phone, whose list the bridge then
        // reads directly.
        await _inbox.DeclineAsync(declined);
        Assert.Equal(kept, Assert.Single(_inbox.Offers).Offer);
        Assert.Equal(kept, Assert.Single(await _bridge.FileOffersAsync(CancellationToken.None)));

        // Receiving what the phone no longer has: null from the bridge, the row goes, nothing is saved.
        Assert.Null(await _bridge.ReceiveFileAsync(declined.Id, _saved, new Progress<long>(), CancellationToken.None));
        // As before, deleting the file on the PC side is how it leaves the phone.
        File.Delete(Path.Combine(_pc, "b.txt"));
        await _inbox.AcceptAsync(kept);
        Assert.Empty(_inbox.Offers);
        // The note is the localized text for a file the phone no longer has.
        Assert.Equal(Strings.Instance.Text("휴대폰에 더 이상 없는 파일입니다."), _inbox.Note);
        Assert.Empty(Directory.GetFiles(_saved));
    }

    [Fact]
    public async Task CopiedAndChosenFilesReachThePhone()
    {
        var small = Make("small.bin", 200_000);
        await _inbox.CopiedFilesAsync([small.Path], true);
        Assert.Equal(small.Bytes, OnPhone("small.bin"));
        Assert.Contains("file: small.bin", _harness.Phone.Run("show"));

        // Several are held for a yes.
        string[] both = [Make("one.txt", 5).Path, Make("two.txt", 6).Path];
        // Two copied files are held in Outgoing; the phone's folder still has only small.bin.
        await _inbox.CopiedFilesAsync(both, true);
        Assert.Equal(2, _inbox.Outgoing.Count);
        Assert.Single(Directory.GetFiles(_harness.Phone.Folder));
        await _inbox.SendOutgoingAsync();
        Assert.Empty(_inbox.Outgoing);
        Assert.Equal(6, OnPhone("two.txt").Length);

        // A held file deleted before the yes is told, not thrown.
        string[] held = [Make("held.txt", 1).Path, Make("gone.txt", 1).Path];
        await _inbox.CopiedFilesAsync(held, true);
        File.Delete(held[1]);
        // The deleted file ends as FILE_READ_FAILED in the note, without SendOutgoingAsync
        // throwing; held.txt still reaches the phone.
        await _inbox.SendOutgoingAsync();
        Assert.EndsWith("FILE_READ_FAILED", _inbox.Note);

        await _inbox.CopiedFilesAsync([Make("x.txt", 1).Path, Make("y.txt", 1).Path], true);
        _inbox.CancelOutgoing();
        Assert.Empty(_inbox.Outgoing);
        // Four files on the phone: small.bin, one.txt, two.txt and held.txt; the cancelled x.txt
        // and y.txt never arrived.
        Assert.Equal(4, Directory.GetFiles(_harness.Phone.Folder).Length);

        // Chosen from the panel; the same name again does not overwrite on the phone either.
        await _inbox.ChosenFilesAsync([small.Path], true);
        // small.bin is already on the phone, so this copy arrives as "small (1).bin".
        Assert.Equal(small.Bytes, OnPhone("small (1).bin"));
    }

    [Fact]
    public async Task DigestMismatchIsReportedAndNothingIsKept()
    {
        var (path, _) = Make("report.pdf", 50_000);
        var offer = Assert.Single(await OfferAsync(path)).Offer;
        // The file changes on the phone after it was offered: its bytes no longer match the digest it sends.
        Make("report.pdf", 50_000);
        await _inbox.AcceptAsync(offer);
        Assert.EndsWith("FILE_DIGEST_MISMATCH", _inbox.Note);
        // Neither the file nor any leftover entry, file or folder, remains in _saved.
        Assert.Empty(Directory.GetFileSystemEntries(_saved));
    }

    [Fact]
    public async Task ReceiveAndSendRefusals()
    {
        // A folder that does not exist is refused as FILE_FOLDER_UNAVAILABLE.
        var none = Path.Combine(_saved, "gone");
        var refused = await Assert.ThrowsAsync<BridgeException>(() =>
            _bridge.ReceiveFileAsync("x", none, new Progress<long>(), CancellationToken.None));
        Assert.Equal("FILE_FOLDER_UNAVAILABLE", refused.Code);

        var huge = Path.Combine(_pc, "huge.iso");
        using (var file = File.Create(huge))
            file.SetLength((2L << 30) + 1);
        await _inbox.ChosenFilesAsync([huge], true);
        Assert.EndsWith("FILE_NOT_SENDABLE", _inbox.Note);
        // Nothing reached the phone.
        Assert.Empty(Directory.GetFiles(_harness.Phone.Folder));
    }

    [Fact]
    public async Task ChangedWhileReadAndLostAnswerAreTold()
    {
        var (path, _) = Make("log.txt", 300_000);
        // Each call builds a bridge over LostAnswer, so the upload is read in full and then fails.
        async Task<string> SendAsync(Action beforeBody) => (await Assert.ThrowsAsync<BridgeException>(() =>
            Bridge(new LostAnswer(_harness.Transport, beforeBody)).SendFileAsync(path, new Progress<long>(), CancellationToken.None))).Code;

        // The file did not change, yet the answer was lost, so the bridge reports
        // FILE_DELIVERY_UNKNOWN.
        Assert.Equal("FILE_DELIVERY_UNKNOWN", await SendAsync(() => { }));
        // The file grows before the body is read, and the bridge reports FILE_CHANGED instead.
        Assert.Equal("FILE_CHANGED", await SendAsync(() => File.AppendAllText(path, "more")));
    }

    /// <summary>Reads the whole upload, then loses the phone's answer.</summary>
    private sealed class LostAnswer(ITransport inner, Action beforeBody) : ITransport
    {
        /// <summary>
        /// Plain calls and downloads go straight to the harness transport.
        /// </summary>
        public Task<T> CallAsync<T>(TransportEndpoint endpoint, string name, object? body, string? token,
            Func<string, string, Exception> refuse, CancellationToken cancellationToken) =>
            inner.CallAsync<T>(endpoint, name, body, token, refuse, cancellationToken);

        public async Task<T> UploadAsync<T>(TransportEndpoint endpoint, string name, Stream content, IReadOnlyDictionary<string, string> headers,
            string? token, IProgress<long>? progress, Func<string, string, Exception> refuse, CancellationToken cancellationToken)
        {
            // Runs the test's change before the upload stream is read.
            beforeBody();
            try
            {
                // Reads the upload stream to its end, as a real upload would, before the answer is
                // lost.
                await content.CopyToAsync(Stream.Null, cancellationToken);
            }
            catch (IOException error)
            {
                // A read error becomes NETWORK_ERROR, keeping the IOException as the inner
                // exception.
                throw new TransportFailure("NETWORK_ERROR", "request", "unknown", error.Message, error);
            }
            // However much was read, the phone's answer is then lost as a TIMEOUT.
            throw new TransportFailure("TIMEOUT", "request", "unknown", "The phone did not answer in time.");
        }

        public Task<HttpResponseMessage> DownloadAsync(TransportEndpoint endpoint, string name, object? body, string? token,
            Func<string, string, Exception> refuse, CancellationToken cancellationToken) =>
            inner.DownloadAsync(endpoint, name, body, token, refuse, cancellationToken);
    }
}
