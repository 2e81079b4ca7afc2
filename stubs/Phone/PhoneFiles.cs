// The phone stand-in's files: what its user offers to the PC (`offer FILE`), and what the PC sends, saved in its folder
// (which `show` lists).
using System.Security.Cryptography;
using System.Text.Json;
using ClipboardElrato.Core.Transport;
using Microsoft.AspNetCore.Http.Features;

namespace ClipboardElrato.Phone;

public sealed partial class PhoneStandIn
{
    /// <summary>An offered file: the digest is taken when offered; the bytes are read from its path when the PC asks.</summary>
    private sealed record Offered(string Id, string Path, string Name, long Bytes, string Sha256);

    private readonly List<Offered> _offered = new();

    partial void AddFiles()
    {
        _calls["files/offers"] = (_, _) =>
        {
            lock (_lock)
                return Task.FromResult<object>(_offered.Select(o => new { o.Id, o.Name, o.Bytes }).ToList());
        };
        _calls["files/decline"] = (body, _) =>
        {
            var id = Field(body, "id");
            lock (_lock)
                _offered.RemoveAll(o => o.Id == id);
            return Task.FromResult<object>(new { });
        };
        _streams["files/receive"] = ServeOfferAsync;
        _streams["files/send"] = SaveSentAsync;
        _commands["offer"] = path =>
        {
            if (!File.Exists(path))
                return $"no such file: {path}";
            using var file = File.OpenRead(path);
            var offer = new Offered(Guid.NewGuid().ToString("N"), Path.GetFullPath(path), Path.GetFileName(path),
                file.Length, Convert.ToHexStringLower(SHA256.HashData(file)));
            lock (_lock)
                _offered.Add(offer);
            return $"offered {offer.Name} ({offer.Bytes} bytes)";
        };
    }

    /// <summary><c>files/receive {id}</c>: the bytes with <c>X-Sha256</c> and <c>X-File-Name</c> (URI-escaped); once served the offer is gone.</summary>
    private async Task ServeOfferAsync(HttpContext context)
    {
        var id = Field(await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body), "id");
        Offered? offer;
        lock (_lock)
            offer = _offered.FirstOrDefault(o => o.Id == id);
        if (offer is null || !File.Exists(offer.Path))
            throw new PhoneError("FILE_GONE", "The phone no longer has this file.", 404);
        await using var file = File.OpenRead(offer.Path);
        context.Response.ContentType = "application/octet-stream";
        context.Response.ContentLength = file.Length;
        context.Response.Headers["X-Sha256"] = offer.Sha256;
        context.Response.Headers["X-File-Name"] = Uri.EscapeDataString(offer.Name);
        await file.CopyToAsync(context.Response.Body, context.RequestAborted);
        lock (_lock)
            _offered.Remove(offer);
    }

    /// <summary><c>files/send</c>: saves the body under <c>X-File-Name</c> (URI-escaped) if it matches <c>X-Sha256</c>.</summary>
    private async Task SaveSentAsync(HttpContext context)
    {
        context.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
        var name = Path.GetFileName(Uri.UnescapeDataString(context.Request.Headers["X-File-Name"].ToString()));
        if (name.Length == 0)
            throw new PhoneError("FILE_NOT_SAVED_ON_PHONE", "The file has no name.");
        var part = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            string digest;
            await using (var file = File.Create(part))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                for (int read; (read = await context.Request.Body.ReadAsync(buffer, context.RequestAborted)) > 0;)
                {
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), context.RequestAborted);
                }
                digest = Convert.ToHexStringLower(hash.GetHashAndReset());
            }
            if (!string.Equals(digest, context.Request.Headers["X-Sha256"].ToString(), StringComparison.OrdinalIgnoreCase))
                throw new PhoneError("FILE_NOT_SAVED_ON_PHONE", "The file arrived different from what was sent.");
            var saved = name;
            for (int n = 1; ; n++)
            {
                try
                {
                    File.Move(part, Path.Combine(Folder, saved));
                    break;
                }
                catch (IOException) when (File.Exists(Path.Combine(Folder, saved)))
                {
                    saved = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
                }
            }
            await context.Response.WriteAsJsonAsync(new { name = saved }, WireJson.Options);
        }
        finally
        {
            File.Delete(part);
        }
    }
}
