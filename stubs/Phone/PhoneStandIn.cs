// The phone stand-in: plays the phone app's side of the protocol for real, in memory, on 127.0.0.1.
// The phone app is a device that can't be had here; tests and trials on this machine talk to this instead.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Phone;

/// <summary>A refusal the phone answers with: <c>{"code","message"}</c> and an HTTP status.</summary>
public sealed class PhoneError(string code, string message, int status = 400) : Exception(message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
}

public sealed partial class PhoneStandIn : IAsyncDisposable
{
    /// <summary>JSON calls by name: (body, bearer token) to the answer. Served over HTTPS and the Bluetooth port alike.</summary>
    private readonly Dictionary<string, Func<JsonElement, string?, Task<object>>> _calls = new();
    /// <summary>Calls that need no pairing token.</summary>
    private readonly HashSet<string> _open = new();
    /// <summary>Calls that read or write the raw HTTP body (files).</summary>
    private readonly Dictionary<string, Func<HttpContext, Task>> _streams = new();
    /// <summary>The phone user's commands: first word to action(rest of the line), returning what to print.</summary>
    private readonly Dictionary<string, Func<string, string>> _commands = new();
    /// <summary>Tokens of paired computers.</summary>
    private readonly HashSet<string> _tokens = new();
    /// <summary>Guards the phone's state in every part.</summary>
    private readonly Lock _lock = new();
    private readonly X509Certificate2 _certificate;
    private WebApplication? _app;

    private PhoneStandIn()
    {
        Folder = Directory.CreateTempSubdirectory("phone-").FullName;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=clipboard-elrato phone", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        _certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        Fingerprint = Convert.ToHexStringLower(SHA256.HashData(_certificate.RawData));
        ConnectionNumber = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
        AddPairing();
        AddClipboard();
        AddFiles();
        AddBluetooth();
    }

    public string DeviceId { get; } = Guid.NewGuid().ToString("D");
    public string Name { get; } = "Test phone";
    /// <summary>Where files the PC sends are saved; deleted on dispose.</summary>
    public string Folder { get; }
    public string Fingerprint { get; }
    public string ConnectionNumber { get; }
    public int Port { get; private set; }

    partial void AddPairing();
    partial void AddClipboard();
    partial void AddFiles();
    partial void AddBluetooth();

    /// <summary>Listens with HTTPS on 127.0.0.1:<paramref name="port"/> (0 picks a free one).</summary>
    public static async Task<PhoneStandIn> StartAsync(int port = 0)
    {
        var phone = new PhoneStandIn();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(phone._certificate)));
        var app = builder.Build();
        app.MapPost("/v1/{**name}", (HttpContext context, string name) => phone.ServeAsync(context, name));
        await app.StartAsync();
        phone._app = app;
        phone.Port = new Uri(app.Urls.First()).Port;
        return phone;
    }

    private async Task ServeAsync(HttpContext context, string name)
    {
        string? token = context.Request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ")
            ? header["Bearer ".Length..] : null;
        try
        {
            if (_streams.TryGetValue(name, out var stream))
            {
                Authorize(name, token);
                await stream(context);
                return;
            }
            var body = _calls.ContainsKey(name) && (context.Request.ContentLength is > 0 || context.Request.ContentType is not null)
                ? await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body)
                : default;
            await context.Response.WriteAsJsonAsync(await CallAsync(name, body, token), WireJson.Options);
        }
        catch (PhoneError error)
        {
            context.Response.StatusCode = error.Status;
            await context.Response.WriteAsJsonAsync(new { code = error.Code, message = error.Message });
        }
    }

    /// <summary>One JSON call as the phone app answers it, whichever way it arrived.</summary>
    private Task<object> CallAsync(string name, JsonElement body, string? token)
    {
        if (!_calls.TryGetValue(name, out var call))
            throw new PhoneError("UNKNOWN_CALL", $"The phone has no call {name}.", 404);
        Authorize(name, token);
        return call(body, token);
    }

    private void Authorize(string name, string? token)
    {
        lock (_lock)
        {
            if (!_open.Contains(name) && (token is null || !_tokens.Contains(token)))
                throw new PhoneError("NOT_PAIRED", "This computer is not paired with the phone.", 401);
        }
    }

    /// <summary>The body's string field <paramref name="name"/>, else null.</summary>
    private static string? Field(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static string RequiredField(JsonElement body, string name) =>
        Field(body, name) ?? throw new PhoneError("BAD_REQUEST", $"{name} is missing.");

    /// <summary>Runs one line the phone's user typed and returns what the phone shows.</summary>
    public string Run(string line)
    {
        var parts = line.Trim().Split(' ', 2);
        return _commands.TryGetValue(parts[0], out var command)
            ? command(parts.Length > 1 ? parts[1] : "")
            : $"commands: {string.Join(", ", _commands.Keys)}";
    }

    public async ValueTask DisposeAsync()
    {
        StopBluetooth();
        if (_app is not null)
            await _app.DisposeAsync();
        _certificate.Dispose();
        try { Directory.Delete(Folder, true); }
        catch (IOException) { }
    }
}
