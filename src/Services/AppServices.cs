/*
 * Builds every service the app uses and owns the ones it must close at exit. The constructor opens
 * the pairing store and cleans up leftover tokens first. Identity and settings load before the
 * pairing engine, the bridge and the links that use them. The clipboard host starts listening
 * last. The Bluetooth link and the router get delegates that read Settings on each call rather
 * than a copy of it. Dispose closes the router under a time limit, then the theme, the clipboard
 * and the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Discovery;
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Core.Support;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Platform.Bluetooth;
using ClipboardElrato.Platform.Clipboard;
using ClipboardElrato.Platform.Credentials;
using ClipboardElrato.Platform.Discovery;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App.Services;

public sealed class AppServices : IDisposable
{
    private readonly ClipboardHost _clipboardHost = new();

    public AppServices(
        string? storageDirectory = null,
        AddressPolicy addressPolicy = AddressPolicy.LocalOrAhead,
        string credentialPrefix = "clipboard-elrato",
        IPhoneDiscovery? discovery = null,
        ILanClipboardLink? lan = null,
        IBluetoothClipboardLink? bluetooth = null,
        ILocalClipboard? clipboard = null,
        IDefaultGateways? gateways = null,
        AutomaticUpdate? updates = null)
    {
        AddressPolicy = addressPolicy;
        // Tokens are kept in the credential vault under credentialPrefix. The store is built first
        // because the cleanup below, the pairing engine and the Bluetooth link all use it.
        Store = new WindowsPairingStore(storageDirectory, new WindowsCredentialVault(credentialPrefix));
        // A failure must not stop startup: a token left behind is inert.
        try
        {
            Store.ForgetOrphanedTokens();
        }
        catch (Exception)
        {
        }
        Transport = new PinnedTransport(addressPolicy);
        Discovery = discovery ?? new MdnsPhoneDiscovery();
        Clipboard = new WindowsClipboard(_clipboardHost);
        // Only the local-clipboard view can be injected. Clipboard itself is always the Windows
        // one built on the shared host, which is also the object Dispose closes.
        LocalClipboard = clipboard ?? new WindowsLocalClipboard(Clipboard);
        Startup = new StartupRegistration("ClipboardElrato");
        Gateways = gateways ?? new SystemDefaultGateways();
        Bluetooth = new BluetoothCapabilityProbe();
        Reminder = new PurchaseReminder();
        SettingsStore = new AppSettingsStore(storageDirectory);
        // Settings must be loaded before the links are built. The lambdas passed to the Bluetooth
        // options and to the router read the Settings property when they are called, so assigning
        // new settings through the setter changes routing without rebuilding anything.
        Settings = SettingsStore.Load();
        SystemTheme = new WindowsTheme();
        EchoGuard = new EchoGuard();
        Watchdog = new ConnectionWatchdog();
        // The identity has to exist before the pairing engine on the next line, which is given it.
        Identity = LoadOrCreateIdentity(storageDirectory);
        Pairing = new PairingEngine(Transport, Store, Identity);
        Bridge = new ClipboardBridge(
            Transport,
            Store,
            Discovery,
            gateways: () => Gateways.Current().Select(gateway => gateway.ToString()).ToList(),
            isLocalNetwork: host => Gateways.IsOnLocalNetwork(host));
        // With no storage directory, staged releases go under LocalApplicationData in
        // clipboard-elrato-updates; otherwise they go in an updates folder inside the storage
        // directory.
        Updates = updates ?? new AutomaticUpdate(
            storageDirectory is null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clipboard-elrato-updates")
                : Path.Combine(storageDirectory, "updates"),
            AutomaticUpdate.CompiledPublisher,
            AutomaticUpdate.InstalledRoot());
        // The default LAN link wraps Bridge. An injected link is used instead, and the router then
        // never reaches Bridge through it.
        var lanLink = lan ?? new LanClipboardLink(Bridge);
        var bluetoothLink = bluetooth ?? new BluetoothClipboardLink(new BluetoothLink(
            new WindowsBluetoothCentral(Bluetooth),
            Store,
            new BluetoothLinkOptions
            {
                Enabled = () => Settings.Transport is ClipboardTransport.Bluetooth or ClipboardTransport.Automatic,
            }));
        Router = new ClipboardRouter(
            lanLink,
            bluetoothLink,
            chosen: () => Settings.Transport);
        // If any step above throws, the host never starts listening.
        _clipboardHost.StartListening();
    }

    public AddressPolicy AddressPolicy { get; }
    public WindowsPairingStore Store { get; }
    public ITransport Transport { get; }
    public IPhoneDiscovery Discovery { get; }
    public WindowsClipboard Clipboard { get; }
    public ILocalClipboard LocalClipboard { get; }
    public StartupRegistration Startup { get; }
    public IDefaultGateways Gateways { get; }
    public BluetoothCapabilityProbe Bluetooth { get; }
    public PurchaseReminder Reminder { get; }

    /// <summary>Looks for a newer release. It changes nothing on its own.</summary>
    public async Task<UpdateResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        // Redirects are off, so a reply pointing elsewhere cannot move the check to another host.
        // The client is disposed even on timeout or cancellation.
        using HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            // Fifteen seconds limits the whole request, so a feed that hangs cannot keep a check
            // waiting forever.
            Timeout = TimeSpan.FromSeconds(15),
        };
        return await UpdateFeed.CheckAsync(UpdateAddress, AppVersion, client, cancellationToken);
    }

    /// <summary>Where this build looks for updates, as set when it was built.</summary>
    public static Uri? UpdateAddress => UpdateFeed.ConfiguredAddress(
        typeof(AppServices).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "UpdateFeedUrl")?.Value);

    /// <summary>The release number of this build.</summary>
    public static string AppVersion
    {
        get
        {
            Version? version = typeof(AppServices).Assembly.GetName().Version;
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public AppSettingsStore SettingsStore { get; }
    public AppSettings Settings { get; set; }
    public WindowsTheme SystemTheme { get; }

    /// <summary>Remembers what this machine wrote.</summary>
    public EchoGuard EchoGuard { get; }

    public ConnectionWatchdog Watchdog { get; }
    public ClientIdentity Identity { get; }
    public PairingEngine Pairing { get; }
    public ClipboardBridge Bridge { get; }
    public AutomaticUpdate Updates { get; }
    public ClipboardRouter Router { get; }

    /// <summary>Raised when the local clipboard changes, whether or not this app wrote it.</summary>
    public event EventHandler ClipboardChanged
    {
        add => _clipboardHost.ClipboardChanged += value;
        remove => _clipboardHost.ClipboardChanged -= value;
    }

    /// <summary>The folder of assets shipped beside the executable.</summary>
    public static string AssetDirectory => Path.Combine(AppContext.BaseDirectory, "Assets");

    private static ClientIdentity LoadOrCreateIdentity(string? storageDirectory)
    {
        // The same default folder is used when no storage directory is given; CreateDirectory does
        // nothing if it already exists.
        var directory = storageDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "clipboard-elrato");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "client-identity.txt");
        if (File.Exists(path))
        {
            var existing = File.ReadAllText(path).Trim();
            // Content that is not a canonical UUID, such as an empty or edited file, falls
            // through. A new identity is then created and written over the file, so the device id
            // changes.
            if (DiscoveryAdvertisement.IsCanonicalUuid(existing))
            {
                // Only the id is stored on disk. The device name is worked out again from the
                // machine name at each start, with "Windows PC" handed to Sanitize as the
                // fallback.
                return new ClientIdentity(existing, DeviceName.Sanitize(Environment.MachineName, "Windows PC"));
            }
        }
        var identity = ClientIdentity.Create();
        File.WriteAllText(path, identity.DeviceId);
        return identity;
    }

    public void Dispose()
    {
        try
        {
            // The wait is capped at six seconds. If the router takes longer, Wait returns false
            // and shutdown goes on anyway, while the close keeps running in the background.
            Router.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(6));
        }
        catch (Exception)
        {
            // Shutdown must proceed even when a link cannot close itself.
        }
        // The clipboard is disposed before the host it was built on.
        SystemTheme.Dispose();
        Clipboard.Dispose();
        _clipboardHost.Dispose();
    }
}
