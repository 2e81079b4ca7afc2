/*
 * Tests the Windows platform layer on real files in a temporary folder. xUnit builds a new
 * instance for each test, so every test gets its own folder, and Dispose deletes it. The settings
 * tests save and reload AppSettingsStore and check the defaults for missing or broken files. The
 * NetworkPaths tests feed gateways and a phone probe to ClassifyAsync, and the gateway test reads
 * the machine's real adapters. The pairing store tests run WindowsPairingStore with a
 * WindowsCredentialVault.
 */
using System.Net;
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Platform.Credentials;
using ClipboardElrato.Platform.System;
using Xunit;

namespace ClipboardElrato.Tests;

public sealed class PlatformTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory appends a random suffix to the prefix, so concurrent tests get
    /// separate folders.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("elrato-platform").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string FileIn(string name) => Path.Combine(_folder, name);

    [Fact]
    public void Settings_RoundTrip_StoreEnumsByName()
    {
        var store = new AppSettingsStore(_folder);
        // Loading from an empty folder gives the defaults; the with expression changes only the
        // listed fields.
        var settings = store.Load() with
        {
            Transport = ClipboardTransport.Bluetooth,
            Theme = ThemePreference.Dark,
            AutoSend = false,
            LastManualHost = "127.0.0.1",
        };
        store.Save(settings);

        // A fresh store reads back an equal record, and the JSON holds enum names rather than
        // numbers.
        Assert.Equal(settings, new AppSettingsStore(_folder).Load());
        string json = File.ReadAllText(FileIn("settings.json"));
        Assert.Contains("\"Bluetooth\"", json);
        Assert.Contains("\"Dark\"", json);
    }

    /// <summary>
    /// Covers no file, truncated JSON, an unknown enum name and a JSON null; each must load the
    /// defaults rather than throw.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"AutoSend\": ")]
    [InlineData("{ \"Transport\": \"Carrier pigeon\" }")]
    [InlineData("null")]
    public void Settings_MissingOrBrokenFile_GivesDefaults(string? content)
    {
        if (content is not null)
            File.WriteAllText(FileIn("settings.json"), content);

        var settings = new AppSettingsStore(_folder).Load();

        Assert.Equal(new AppSettings(), settings);
        Assert.True(settings is { AutoSend: true, AutoReceive: true, AutoUpdate: true, ShowNotifications: true });
        Assert.Equal(ClipboardTransport.Wifi, settings.Transport);
        Assert.Equal(ThemePreference.System, settings.Theme);
        Assert.Equal(AppLanguage.System, settings.Language);
    }

    [Fact]
    public async Task NetworkPaths_Bluetooth_Hotspot_SameNetwork()
    {
        // Gateways are probed in order: the probe throws for the first and answers yes for the
        // second.
        IPAddress[] gateways = [IPAddress.Parse("127.0.0.2"), IPAddress.Parse("127.0.0.1")];
        var asked = new List<string>();
        Task<bool> PhoneAtSecond(string gateway)
        {
            asked.Add(gateway);
            // The first gateway's check fails: it counts as not the phone.
            return gateway == "127.0.0.1" ? Task.FromResult(true) : throw new HttpRequestException("refused");
        }

        // A Bluetooth transport is classified without probing any gateway.
        Assert.Equal(NetworkPath.Bluetooth,
            await NetworkPaths.ClassifyAsync(ClipboardTransport.Bluetooth, "127.0.0.1", gateways, PhoneAtSecond));
        Assert.Empty(asked);
        // With Wi-Fi both gateways are asked in order. The failed first probe is not the phone,
        // and the second gives PhoneHotspot.
        Assert.Equal(NetworkPath.PhoneHotspot,
            await NetworkPaths.ClassifyAsync(ClipboardTransport.Wifi, "127.0.0.1", gateways, PhoneAtSecond));
        Assert.Equal(["127.0.0.2", "127.0.0.1"], asked);
        // With no gateway answering yes, Automatic gives SameNetwork.
        Assert.Equal(NetworkPath.SameNetwork,
            await NetworkPaths.ClassifyAsync(ClipboardTransport.Automatic, "127.0.0.1", gateways, _ => Task.FromResult(false)));
    }

    [Fact]
    public async Task NetworkPaths_Cancellation_IsNotSwallowed()
    {
        // Unlike other probe failures, cancellation propagates; ThrowsAnyAsync also accepts
        // derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NetworkPaths.ClassifyAsync(
            ClipboardTransport.Wifi, "127.0.0.1", [IPAddress.Loopback], _ => throw new OperationCanceledException()));
    }

    [Fact]
    public void Gateways_LocalNetwork_AcceptsOnlyAttachedAddresses()
    {
        var gateways = new SystemDefaultGateways();

        // Loopback counts as local, also in its IPv4-mapped IPv6 form. A documentation-range
        // address and a host name do not. Current must list only IPv4 gateways, whatever adapters
        // the machine has.
        Assert.True(gateways.IsOnLocalNetwork("127.0.0.1"));
        Assert.True(gateways.IsOnLocalNetwork("::ffff:127.0.0.1"));
        Assert.False(gateways.IsOnLocalNetwork("203.0.113.5"));
        Assert.False(gateways.IsOnLocalNetwork("phone.example"));
        Assert.All(gateways.Current(), gateway => Assert.Equal(System.Net.Sockets.AddressFamily.InterNetwork, gateway.AddressFamily));
    }

    /// <summary>
    /// Each call builds a new store over the same folder, so a reload shows what was written.
    /// </summary>
    private WindowsPairingStore Store() => new(_folder, new WindowsCredentialVault("elrato-test"));

    [Fact]
    public void PairingStore_FilesRoundTrip_AndHoldNoToken()
    {
        var store = Store();
        var device = new PairedDevice("phone-1", "pc-1", "binding-1", "grant-1", 2, 3, "Phone", "127.0.0.1", 8443, "AB:CD");
        var attempt = new PairingAttempt("credentials_stored", "12345678") { GrantId = "grant-2" };

        store.SavePairing(device);
        store.SaveAttempt(attempt);

        Assert.Equal(device, Store().LoadPairing());
        Assert.Equal(attempt, Store().LoadAttempt());
        // No letter case of the word token may appear in pairing.json.
        Assert.DoesNotContain("token", File.ReadAllText(FileIn("pairing.json")), StringComparison.OrdinalIgnoreCase);

        // Deleting twice must not throw, and removing the attempt leaves the pairing in place.
        store.DeleteAttempt();
        store.DeleteAttempt();
        Assert.Null(store.LoadAttempt());
        Assert.Equal(device, store.LoadPairing());
    }

    /// <summary>
    /// Truncated JSON and an empty object must both read as no pairing and no attempt.
    /// </summary>
    [Theory]
    [InlineData("{")]
    [InlineData("{}")]
    public void PairingStore_BrokenFiles_ReadAsNothing(string content)
    {
        File.WriteAllText(FileIn("pairing.json"), content);
        File.WriteAllText(FileIn("attempt.json"), content);

        Assert.Null(Store().LoadPairing());
        Assert.Null(Store().LoadAttempt());
    }

    [Fact]
    public void PairingStore_MissingFolder_ReadsNothingAndDeletesNothing()
    {
        // Reading and deleting over a folder that does not exist must neither fail nor create it.
        var store = new WindowsPairingStore(FileIn("absent"), new WindowsCredentialVault("elrato-test"));

        Assert.Null(store.LoadPairing());
        store.DeleteAttempt();
        store.DeletePairing();
        Assert.False(Directory.Exists(FileIn("absent")));
    }
}
