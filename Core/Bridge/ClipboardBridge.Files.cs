using System.Security.Cryptography;
using System.Text.Json;
using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Bridge;

/// <summary>Files between the phone and this PC: <c>files/offers</c>, <c>files/receive</c>, <c>files/decline</c>, <c>files/send</c>.</summary>
public sealed partial class ClipboardBridge
{
    /// <summary>The largest file the phone takes (2 GiB).</summary>
    private const long MaxFileBytes = 2L << 30;

    /// <summary>The files the phone offers now.</summary>
    public async Task<IReadOnlyList<PhoneFileOffer>> FileOffersAsync(CancellationToken cancellationToken) =>
        await CallAsync<List<PhoneFileOffer>>("files/offers", null, cancellationToken);

    /// <summary>Streams an offered file into <paramref name="folder"/> under a name not yet taken; null when the phone no longer has it.</summary>
    public async Task<FileReceived?> ReceiveFileAsync(string id, string folder, IProgress<long> progress, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(folder))
            throw new BridgeException("FILE_FOLDER_UNAVAILABLE", $"The folder {folder} is not available.");
        var (device, token) = Paired();
        HttpResponseMessage answer;
        try
        {
            answer = await transport.DownloadAsync(device.Endpoint, "files/receive", new { id }, token, Refuse, cancellationToken);
        }
        catch (BridgeException gone) when (gone.Code == "FILE_GONE")
        {
            return null;
        }
        using (answer)
        {
            var name = SafeName(Uri.UnescapeDataString(Header(answer, "X-File-Name") ?? id));
            var part = Path.Combine(folder, $".{Guid.NewGuid():N}.part");
            try
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var body = await answer.Content.ReadAsStreamAsync(cancellationToken))
                await using (var file = Written(() => new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, true)))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    while (true)
                    {
                        int read;
                        try
                        {
                            read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                        }
                        catch (IOException lost)
                        {
                            throw new TransportFailure("NETWORK_ERROR", "receive", "unknown", "The phone stopped sending the file.", lost);
                        }
                        if (read == 0)
                            break;
                        hash.AppendData(buffer, 0, read);
                        try
                        {
                            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                        {
                            throw WriteFailed(error);
                        }
                        progress.Report(done += read);
                    }
                }
                if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), Header(answer, "X-Sha256"),
                        StringComparison.OrdinalIgnoreCase))
                    throw new BridgeException("FILE_DIGEST_MISMATCH", "The file arrived different from the phone's; nothing was kept.");
                for (int n = 0; ; n++)
                {
                    var kept = n == 0 ? name : $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
                    var path = Path.Combine(folder, kept);
                    try
                    {
                        File.Move(part, path);
                        return new FileReceived(path, kept);
                    }
                    catch (IOException) when (File.Exists(path) || Directory.Exists(path))
                    {
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        throw WriteFailed(error);
                    }
                }
            }
            finally
            {
                try { File.Delete(part); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Turns an offer down; the phone drops it.</summary>
    public async Task DeclineFileAsync(string id, CancellationToken cancellationToken) =>
        await CallAsync<JsonElement>("files/decline", new { id }, cancellationToken);

    /// <summary>Streams a file to the phone with its SHA-256, refusing one that changes while it is read.</summary>
    public async Task<FileSent> SendFileAsync(string path, IProgress<long> progress, CancellationToken cancellationToken)
    {
        var name = Path.GetFileName(path);
        FileStream file;
        try
        {
            file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, true);
        }
        catch (UnauthorizedAccessException denied)
        {
            throw new BridgeException("FILE_READ_FAILED", $"{name} cannot be read.", denied);
        }
        await using (file)
        {
            if (file.Length > MaxFileBytes)
                throw new BridgeException("FILE_NOT_SENDABLE", $"{name} is over 2 GB.");
            var digest = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, cancellationToken));
            var body = new CheckedRead(file, file.Position, digest);
            file.Position = 0;
            var headers = new Dictionary<string, string> { ["X-File-Name"] = Uri.EscapeDataString(name), ["X-Sha256"] = digest };
            var (device, token) = Paired();
            try
            {
                var sent = await transport.UploadAsync<FileSent?>(device.Endpoint, "files/send", body, headers, token, progress, Refuse, cancellationToken);
                return new FileSent(sent?.Name ?? name);
            }
            catch (Exception error) when (body.Changed && error is not OperationCanceledException)
            {
                throw new BridgeException("FILE_CHANGED", $"{name} changed while it was sent.", error);
            }
            catch (TransportFailure lost) when (body.Finished && !lost.IsSafeToRetry)
            {
                throw new BridgeException("FILE_DELIVERY_UNKNOWN", $"{name} was sent but the phone's answer was lost.", lost);
            }
        }
    }

    private static string? Header(HttpResponseMessage answer, string name) =>
        answer.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>The phone's name as a plain file name in this folder.</summary>
    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        name = new string(name.Select(c => c is '/' or '\\' || invalid.Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
        return name.Length == 0 ? "file" : name;
    }

    private static FileStream Written(Func<FileStream> open)
    {
        try
        {
            return open();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw WriteFailed(error);
        }
    }

    private static BridgeException WriteFailed(Exception error) =>
        new("FILE_WRITE_FAILED", "The file could not be written to the folder.", error);

    /// <summary>Reads exactly the bytes that were hashed; <see cref="Changed"/> when the file differs from them.</summary>
    private sealed class CheckedRead(FileStream file, long length, string digest) : Stream
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long _done;

        public bool Changed { get; private set; }
        public bool Finished { get; private set; }
        public override bool CanRead => true;
        /// <summary>Seekable only so the body goes with its Content-Length; it is never moved.</summary>
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => _done; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (Finished || buffer.Length == 0)
                return 0;
            var read = await file.ReadAsync(buffer[..(int)Math.Min(buffer.Length, length - _done)], cancellationToken).ConfigureAwait(false);
            _hash.AppendData(buffer.Span[..read]);
            _done += read;
            if (_done < length && read > 0)
                return read;
            if (_done < length || file.Length != length || Convert.ToHexStringLower(_hash.GetHashAndReset()) != digest)
            {
                Changed = true;
                throw new IOException("The file changed while it was read.");
            }
            Finished = true;
            return read;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _hash.Dispose();
            base.Dispose(disposing);
        }
    }
}
