/*
 * Backs the main window as a bindable view model: property setters and commands pass user actions
 * to the core pairing, routing, watchdog and transfer services, and each outcome returns as change
 * notifications, a status message, tray state or a notification event. Pairing runs through
 * ConnectAsync and ApproveAsync, then repeated PollPairingAsync rounds, until both sides approve
 * and CompletePairingAsync stores the device. Connection checks, manual transfers, automatic
 * receives and queued automatic sends each claim a scope from _epochs before their first await,
 * and test StillCurrent after awaiting, so a newer transfer or an unpair makes older work drop its
 * result. Settings changes all go through UpdateSettings, which saves the whole record and raises
 * the toggles bound to it.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Media;
using ClipboardElrato.App.Localization;
using ClipboardElrato.App.Services;
using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Discovery;
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Core.Protocol;
using ClipboardElrato.Core.Security;
using ClipboardElrato.Core.Support;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App.ViewModels;

/// <summary>
/// The Windows client. Thin on purpose: every rule of connecting and
/// transporting lives in ClipboardElrato.Core, and this class only turns the
/// user's actions and the outcomes into a window that says what happened.
///
/// A window drives it and reads it; a tray or a test could do the same
/// without opening a window.
/// </summary>
public sealed class ShellViewModel : Observable
{
    /// <summary>
    /// Gives access to every core service and to the mutable settings record. Within this class,
    /// UpdateSettings is the only code that replaces and saves that record.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Tracks the open pairing verification: its deadlines, pause state, halt reason and poll
    /// exclusivity. Begin and Invalidate return the generation kept in _pairingGeneration, and
    /// IsCurrent(generation) lets an await that outlived a cancel or forget discard its result.
    /// </summary>
    private readonly PairingProgress _progress;
    /// <summary>
    /// Each poll copies this into a local before its first await, so later checks compare against
    /// the pairing that was current when that poll started.
    /// </summary>
    private long _pairingGeneration;

    private ShellTab _tab;

    /// <summary>Status and approval colours. Frozen, so any thread may read them.</summary>
    private static readonly SolidColorBrush SuccessBrush = Freeze("#FF30D158");
    private static readonly SolidColorBrush WarningBrush = Freeze("#FFFFB800");
    private static readonly SolidColorBrush ErrorBrush = Freeze("#FFFF453A");

    /// <summary>
    /// How old the phone plan answer may get before a successful connection check asks again.
    /// PlanTabFloor is the shorter limit used when the Information tab opens, so quick tab
    /// switching asks at most once per ten seconds.
    /// </summary>
    private static readonly TimeSpan PlanRefresh = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PlanTabFloor = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Lower bound on the automatic receive delay while Bluetooth is the chosen transport.
    /// AutomaticReceiveDelay raises any positive delay below it. A zero delay stays zero.
    /// </summary>
    public static readonly TimeSpan BluetoothReceiveFloor = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Parses ARGB hex text through ColorConverter. Every caller is a static field initialiser, so
    /// malformed text would fail when the type is first used.
    /// </summary>
    private static SolidColorBrush Freeze(string hex)
    {
        var brush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private bool _busy;
    private string? _message;
    /// <summary>
    /// Starts as Checking, so the window shows a waiting state until a watchdog tick reports a
    /// result. SelectTransport and Forget put it back to Checking.
    /// </summary>
    private ConnectionState _connection = ConnectionState.Checking;
    /// <summary>
    /// The last completed link check, kept to tell whether the current state came from a Bluetooth
    /// check. Cleared on a transport change and on forget.
    /// </summary>
    private LinkCheck? _lastCheck;
    private NetworkPath _path;
    /// <summary>
    /// The transport, host and gateway combination that _path was classified for. UpdatePathAsync
    /// skips classification while the combination is unchanged.
    /// </summary>
    private string? _pathKey;
    /// <summary>
    /// When the phone plan was last requested. It is compared against PlanRefresh after checks and
    /// against PlanTabFloor on tab opening, and forget clears it.
    /// </summary>
    private DateTimeOffset? _planAskedAt;
    private readonly AutomaticReceiveSchedule _receiveSchedule = new();
    private readonly OutgoingClipboardQueue _outgoing = new();
    private readonly AutomaticSendSchedule _sendSchedule = new();
    /// <summary>
    /// Arbitrates transfers. Begin returns a scope, or null when the requested kind may not run
    /// now. The Release methods release scopes, after which StillCurrent reports false for them.
    /// </summary>
    private readonly TransferEpochs _epochs = new();
    /// <summary>
    /// Serialises Reminder.Record calls, which can come from the UI and from the background loops.
    /// _signalLock guards reads and swaps of _outgoingSignal.
    /// </summary>
    private readonly object _countLock = new();
    private readonly object _signalLock = new();
    /// <summary>
    /// Completed when an item is queued. It is replaced by a fresh, incomplete source only after it
    /// completed and the queue is empty, so a queued item always leaves the waiter able to wake.
    /// </summary>
    private TaskCompletionSource _outgoingSignal = NewSignal();
    private BleCentralAvailability _bluetoothReport = BleCentralAvailability.Unknown;
    /// <summary>
    /// Set once capabilities have been reported for the current connection. It is cleared on
    /// transport change, forget and completed pairing, so each of those causes one new report.
    /// </summary>
    private bool _capabilitiesOffered;
    private UpdateResult _update = UpdateResult.NotConfigured;
    /// <summary>
    /// When set, replaces the state-based update label with a progress or failure note formatted
    /// with a version. Every finished check clears it first.
    /// </summary>
    private (string Korean, string Version)? _updateNote;
    /// <summary>
    /// A 0 or 1 flag taken with Interlocked.Exchange, so at most one update check runs at a time.
    /// </summary>
    private int _updating;
    private PairedDevice? _device;
    /// <summary>
    /// Non-null exactly while a pairing verification is open. IsPairing, the comparison lines and
    /// the approval labels all read it.
    /// </summary>
    private PairingBinding? _binding;
    private string? _lastFailure;
    private bool _runAtLogin;
    private bool _fingerprintConfirmed;
    private bool _advancedOpen;
    /// <summary>
    /// True when the fingerprint field holds a value read from the phone rather than typed.
    /// TypedFingerprint ignores such a value.
    /// </summary>
    private bool _fingerprintIsAutomatic;
    private string _connectionNumber = string.Empty;
    private string _manualHost = string.Empty;
    private string _manualFingerprint = string.Empty;

    /// <summary>
    /// Loads any stored pairing before creating the commands, because predicates and properties
    /// such as IsPaired read _device. The file inbox gets the saved folder, or the Downloads
    /// fallback, plus the current ask-each-time choice.
    /// </summary>
    public ShellViewModel(AppServices services, TimeProvider? time = null)
    {
        _services = services;
        _progress = new PairingProgress(time);
        _device = services.Store.LoadPairing();
        Premium = new PremiumViewModel(Open);
        Files = new PhoneFileInbox(
            new BridgePhoneFiles(services.Bridge),
            services.Settings.PhoneFileFolder ?? DownloadsFolder(),
            services.Settings.AskWhereToSaveEachTime,
            null,
            body =>
            {
                // ShowNotifications is read when the callback runs, not when the inbox is built,
                // so later toggles take effect.
                if (ShowNotifications)
                    NotificationRequested?.Invoke(this, ("clipboard-elrato", body));
            },
            Explain);

        ChangePhoneFileFolderCommand = new RelayCommand(ChangePhoneFileFolder);
        // A command's predicate is re-evaluated only when RefreshCommands or that command's
        // RaiseCanExecuteChanged runs. Any state change that affects these conditions must call
        // one of them.
        ConnectCommand = new AsyncCommand(ConnectAsync, () => !IsPairing && !Busy);
        ApproveCommand = new AsyncCommand(ApproveAsync, () => IsPairing && !Busy && !ClientApproved);
        CancelPairingCommand = new AsyncCommand(CancelPairingAsync, () => IsPairing);
        RefreshCommand = new AsyncCommand(RefreshAsync);
        SendNowCommand = new AsyncCommand(SendNowAsync, () => IsPaired);
        ReceiveNowCommand = new AsyncCommand(ReceiveNowAsync, () => IsPaired);
        ForgetCommand = new RelayCommand(Forget, () => IsPaired);
        SelectTabCommand = new RelayCommand(() => { });
        FindPhoneCommand = new AsyncCommand(FindPhoneAsync, () => !IsPaired && !IsPairing && !Busy);
        ResumePollingCommand = new RelayCommand(ResumePolling, () => PollingPaused);
        CopyFailureCommand = new RelayCommand(CopyFailure, () => HasLastFailure);
        // Update checks have no CanExecute gate. Overlapping presses are absorbed by the _updating
        // flag in UpdateOnceAsync.
        CheckUpdateCommand = new RelayCommand(async () => await CheckUpdateAsync());
        OpenReleasePageCommand = new RelayCommand(OpenReleasePage, () => HasUpdate);
        OpenHomepageCommand = new RelayCommand(() => Open(ProductPage.Home));
        OpenGuideCommand = new RelayCommand(() => Open(ProductPage.Guide(Strings.Instance.Resolved)));
        FetchFingerprintCommand = new AsyncCommand(FetchFingerprintAsync, () => !IsPaired && !IsPairing && !Busy);
        CheckBluetoothCommand = new AsyncCommand(CheckBluetoothAsync, () => IsBluetoothChosen && IsPaired && !Busy);

        // Reads the real startup registration rather than a saved setting. Going through the
        // setter means an enabled registration is written again with the current process path. A
        // disabled one leaves _runAtLogin false, so Set reports no change and nothing runs.
        RunAtLogin = services.Startup.IsEnabled();
        // The ManualHost setter clears _hostIsAutomatic, so a remembered host counts as typed.
        ManualHost = services.Settings.LastManualHost ?? string.Empty;
        AdvancedOpen = false;
    }

    /// <summary>
    /// A pending note wins over the check state. For example, while a download runs the label shows
    /// the download note even though _update.State is Available.
    /// </summary>
    public string UpdateLabel =>
        _updateNote is var (korean, version) ? Text(korean, version)
        : _update.State switch
        {
            UpdateState.NotConfigured => Text("업데이트 확인 주소가 아직 설정되지 않았습니다."),
            UpdateState.UpToDate => Text("최신 버전입니다."),
            UpdateState.Available => Text("새 버전이 있습니다: {0}", _update.Version!),
            _ => Text("확인하지 못했습니다. 연결을 확인하고 다시 시도해 주세요."),
        };

    public bool HasUpdate => _update.State == UpdateState.Available;

    /// <summary>A person asked.</summary>
    private Task CheckUpdateAsync() =>
        UpdateOnceAsync(waitForIdle: false, CancellationToken.None);

    /// <summary>
    /// The background loop: a minute after start, then every six hours.
    /// Installing waits until the window is idle, so a transfer that is under
    /// way finishes first: the window is about to close.
    /// </summary>
    public async Task RunAutomaticUpdatesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Both delays honour the token, so cancellation during either wait ends the loop
            // through the catch below.
            await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
            while (!cancellationToken.IsCancellationRequested)
            {
                await UpdateOnceAsync(waitForIdle: true, cancellationToken);
                await Task.Delay(TimeSpan.FromHours(6), cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The process is going down.
        }
    }

    /// <summary>
    /// Checks for an update, then may download and install it. The result is recorded and any old
    /// note cleared. The method stops unless an installable version with a package exists,
    /// auto-update is on and the updater can install. Otherwise it prepares the package, optionally
    /// waits for idle, and installs, posting a note at each step so the label follows progress.
    /// </summary>
    private async Task UpdateOnceAsync(bool waitForIdle, CancellationToken cancellationToken)
    {
        // A check that is already running is the answer someone is waiting
        // for, and two concurrent checks would only announce twice.
        if (Interlocked.Exchange(ref _updating, 1) == 1)
            return;

        try
        {
            // Exceptions other than cancellation propagate to the caller, after finally has
            // released the flag.
            var result = await _services.CheckForUpdateAsync(cancellationToken);
            _update = result;
            _updateNote = null;
            RaiseUpdate();

            var version = result.Version;
            // The property pattern checks for a non-null Version and Package in one test. If any
            // condition fails, only the plain state label remains.
            if (result is not { State: UpdateState.Available, Version: not null,
                    Package: not null }
                || !_services.Settings.AutoUpdate || !_services.Updates.CanInstall)
                return;

            SetUpdateNote("새 버전 {0}을 내려받는 중입니다…", version);
            // A preparation result other than Ready, or a null package, ends with the
            // manual-download note.
            var (prepared, package) = await _services.Updates.PrepareAsync(result, cancellationToken);
            if (prepared != UpdatePreparation.Ready || package is null)
            {
                SetUpdateNote(
                    "새 버전 {0}을 자동으로 설치하지 못했습니다. 받는 곳에서 직접 받아 주세요.",
                    version);
                return;
            }

            // Polls Busy every five seconds rather than awaiting a signal. A manual check passes
            // waitForIdle false and installs at once.
            while (waitForIdle && Busy)
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

            SetUpdateNote("새 버전 {0}을 설치합니다. 앱이 잠시 닫혔다가 다시 열립니다.", version);
            // When Install returns false, the installing note is replaced by the same
            // manual-download note used for a failed preparation.
            if (!_services.Updates.Install(package))
                SetUpdateNote(
                    "새 버전 {0}을 자동으로 설치하지 못했습니다. 받는 곳에서 직접 받아 주세요.",
                    version);
        }
        catch (OperationCanceledException)
        {
            // The process is going down, or the next tick will try again.
        }
        finally
        {
            // Released in finally, so a cancelled or failed check never leaves the flag set, which
            // would silently skip every later check.
            Volatile.Write(ref _updating, 0);
        }
    }

    /// <summary>
    /// Stores the note and raises the label in one step, so the label is never left showing an
    /// older note.
    /// </summary>
    private void SetUpdateNote(string korean, string version)
    {
        _updateNote = (korean, version);
        RaiseUpdate();
    }

    /// <summary>
    /// HasUpdate also governs the release-page command, so its CanExecute is raised with the label.
    /// </summary>
    private void RaiseUpdate()
    {
        Raise(nameof(UpdateLabel));
        Raise(nameof(HasUpdate));
        OpenReleasePageCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Remember what started this time, and clean up after the last one — but
    /// only once the start proved itself, so a build that will not run cannot
    /// take a working install's fallback with it.
    /// </summary>
    public void NoteStartedVersion()
    {
        // Returns at once when this version already ran, so cleanup and the notification happen
        // once per version change. The new version is saved before CleanUp runs.
        var current = AppServices.AppVersion;
        var previous = _services.Settings.LastRunVersion;
        if (previous == current)
            return;

        UpdateSettings(_services.Settings with { LastRunVersion = current });
        _services.Updates.CleanUp();
        // The very first run has nothing to compare against.
        if (previous is not null)
            NotificationRequested?.Invoke(this, ("clipboard-elrato", Text("업데이트했습니다: {0}", current)));
    }

    /// <summary>
    /// The auto-update flag lives only in settings. UpdateOnceAsync reads it at check time, so a
    /// change applies from the next check.
    /// </summary>
    public bool AutoUpdate
    {
        get => _services.Settings.AutoUpdate;
        set => UpdateSettings(_services.Settings with { AutoUpdate = value });
    }

    private void OpenReleasePage()
    {
        if (_update.Page is { } address)
            Open(address);
    }

    /// <summary>
    /// UseShellExecute hands the address to the system's default handler. Any failure to start it
    /// becomes a message instead of an exception.
    /// </summary>
    private void Open(Uri address)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(address.ToString()) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            Message = Text("페이지를 열지 못했습니다. {0}", exception.Message);
        }
    }

    /// <summary>
    /// Remember one arrival once. Callers say what they learned; the tracker
    /// decides whether a re-read is the same arrival and whether it was the
    /// first one today.
    /// </summary>
    private void RecordTransfer(Guid id)
    {
        // The platform's clock and culture, never the core's.
        lock (_countLock)
        {
            // Each re-read of one arrival passes the same id to Record, which is how the tracker
            // tells duplicates apart. The lock serialises calls from the UI and the background
            // loops.
            _services.Reminder.Record(id, PurchaseReminder.Today(DateTimeOffset.Now));
        }

        // Raised after the lock is released, so property-changed handlers never run while it is
        // held.
        Raise(nameof(TransferSummary));
    }

    /// <summary>
    /// Records an arrival identified by its wire clip_id. An empty id is dropped rather than
    /// recorded.
    /// </summary>
    private void RecordTransfer(string clipId)
    {
        if (string.IsNullOrEmpty(clipId))
            return;

        // The wire clip_id is an opaque non-empty text, not necessarily a
        // GUID. When it is not, hash it: every file of one arrival still
        // shares the identifier, which is the only property the tracker
        // needs.
        Guid id = Guid.TryParse(clipId, out var parsed)
            ? parsed
            : new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(clipId))[..16]);
        // For example, a clip_id such as "clip-7" is not a GUID, so the first 16 bytes of its
        // SHA-256 digest become the id. A GUID-formatted id is used as parsed.
        RecordTransfer(id);
    }

    /// <summary>
    /// Read from the reminder on every raise, so it follows both recordings and language changes.
    /// </summary>
    public string TransferSummary => Text("오늘 {0}건을 주고받았습니다.", _services.Reminder.Count);

    private static string Text(string korean) => Strings.Instance.Text(korean);
    private static string Text(string korean, params object[] values) => Strings.Instance.Format(korean, values);

    public ShellTab Tab
    {
        get => _tab;
        set
        {
            // Set returns false for the same tab, which skips the dependent raises and the plan
            // request.
            if (!Set(ref _tab, value))
                return;

            Raise(nameof(IsConnectionTab));
            Raise(nameof(IsSettingsTab));
            Raise(nameof(IsInformationTab));
            Raise(nameof(ShowConnectSection));

            // Opening Information while connected asks for the phone plan, unless the last ask was
            // within PlanTabFloor. For example, an ask 4 s ago is skipped and one 12 s ago runs.
            // The task is not awaited, so the setter returns at once.
            if (value == ShellTab.Information && IsConnected
                && (_planAskedAt is not { } asked || DateTimeOffset.UtcNow - asked > PlanTabFloor))
                _ = RefreshPlanFromTabAsync();
        }
    }

    /// <summary>
    /// Radio-style binding: true selects the tab, and false is ignored, so unchecking the previous
    /// button cannot clear the selection.
    /// </summary>
    public bool IsConnectionTab
    {
        get => Tab == ShellTab.Connection;
        set { if (value) Tab = ShellTab.Connection; }
    }

    public bool IsSettingsTab
    {
        get => Tab == ShellTab.Settings;
        set { if (value) Tab = ShellTab.Settings; }
    }

    public bool IsInformationTab
    {
        get => Tab == ShellTab.Information;
        set { if (value) Tab = ShellTab.Information; }
    }

    public bool IsPaired => _device is not null;
    public bool IsPairing => _binding is not null;
    public bool IsConnected => _connection == ConnectionState.Connected;
    /// <summary>
    /// Changing Busy re-evaluates every command predicate and the hero text, since most commands
    /// are disabled while an action runs.
    /// </summary>
    public bool Busy
    {
        get => _busy;
        private set
        {
            if (Set(ref _busy, value))
            {
                RefreshCommands();
                RaiseHeroState();
            }
        }
    }

    public string? Message
    {
        get => _message;
        // HasMessage is raised only when the text actually changes.
        private set { if (Set(ref _message, value)) Raise(nameof(HasMessage)); }
    }
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    /// <summary>
    /// Any path other than hotspot or Bluetooth, including the default before any classification,
    /// shows the same-network text.
    /// </summary>
    public string LinkLabel =>
        _path switch
        {
            NetworkPath.PhoneHotspot => Text("휴대폰 핫스팟"),
            NetworkPath.Bluetooth => "Bluetooth",
            _ => Text("같은 네트워크"),
        };

    /// <summary>
    /// Runs the plan request inside a Check scope, so it is cancelled by, and cannot overlap with,
    /// other transfers. A null scope means the gate refused, and nothing is asked.
    /// </summary>
    private async Task RefreshPlanFromTabAsync()
    {
        var scope = _epochs.Begin(TransferKind.Check, CurrentDevice);
        try
        {
            if (scope is null) return;
            await RefreshPlanAsync(scope.Token);
        }
        finally
        {
            scope?.Dispose();
        }
    }

    private async Task RefreshPlanAsync(CancellationToken cancellationToken)
    {
        // The time is stamped before the await, so a second trigger during the request sees a
        // recent ask and does not repeat it.
        _planAskedAt = DateTimeOffset.UtcNow;
        try
        {
            PhonePlanAnswer answer = await _services.Router.AskPlanAsync(cancellationToken);
            // A Failed answer leaves the previous plan shown instead of clearing it. Cancellation
            // is swallowed because a superseding transfer owns the outcome.
            if (answer.Status != PhonePlanStatus.Failed)
                Premium.PhonePlan = answer.Plan;
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Keeps <see cref="LinkLabel"/> true for the path in use. Only a gateway
    /// that answers as this phone counts as the phone's own hotspot.
    /// </summary>
    private async Task UpdatePathAsync(ClipboardTransport transport, CancellationToken cancellationToken)
    {
        string? host = CurrentDevice?.Host;
        var gateways = _services.Gateways.Current();
        var key = $"{transport}|{host}|{string.Join(',', gateways)}";
        if (key == _pathKey)
            return;

        try
        {
            // Each gateway is asked through the router whether the phone answers there, which is
            // how a hotspot gateway is told apart from an ordinary router.
            _path = await NetworkPaths.ClassifyAsync(
                transport,
                host,
                gateways,
                gateway => _services.Router.IsPhoneAtAsync(gateway, cancellationToken));
            // _pathKey is stored only after classification succeeds, so a cancelled classification
            // is retried on the next check.
            _pathKey = key;
        }
        catch (OperationCanceledException)
        {
            // The re-check was superseded; the next one classifies.
        }
    }

    /// <summary>
    /// Nothing is paired, no pairing is open and no action is running: the idle, phone-less state.
    /// </summary>
    private bool NoPhone => !IsPaired && !IsPairing && !Busy;

    /// <summary>
    /// Order matters: a live connection or a confirmed disconnection outranks pairing, and only
    /// after those does the phone-less or checking text apply.
    /// </summary>
    public string StatusLabel =>
        IsConnected ? Text("연결됨")
        : _connection == ConnectionState.Disconnected ? Text("연결 안 됨")
        : IsPairing ? Text("승인 대기")
        : NoPhone ? Text("연결 없음")
        : Text("확인 중");

    /// <summary>
    /// Disconnected and phone-less both use the error brush. Every other state, pairing included,
    /// uses the warning brush.
    /// </summary>
    public Brush StatusBrush =>
        IsConnected ? SuccessBrush
        : _connection == ConnectionState.Disconnected || NoPhone ? ErrorBrush
        : WarningBrush;

    public bool PanelShowsPhone => IsPaired && !IsPairing;

    /// <summary>
    /// A paired phone shows its name with the link when connected, or with the status otherwise. An
    /// open pairing shows just the status.
    /// </summary>
    public string PanelSubtitle =>
        PanelShowsPhone
            ? IsConnected
                ? $"{DeviceName} · {LinkLabel}"
                : $"{DeviceName} · {StatusLabel}"
            : IsPairing
                ? StatusLabel
                : Text("연결된 휴대폰이 없습니다");

    /// Connect action belongs to the visible phone card.
    public bool PanelOffersReconnect => PanelShowsPhone && !IsConnected;

    public string PanelVersion => "v" + AppServices.AppVersion;

    /// <summary>
    /// Conditions are tested in priority order, and the first match picks the text.
    /// </summary>
    public string Headline
    {
        get
        {
            if (IsConnected)
                return Text("클립보드가 연결됐습니다");
            if (IsPairing)
                return Text("두 화면의 값을 비교하세요");
            if (_connection == ConnectionState.Disconnected)
                return CheckedOverBluetooth
                    ? Text("Bluetooth로 휴대폰에 닿지 않습니다")
                    : Text("연결을 확인해 주세요");
            if (IsPaired)
                return Text("휴대폰을 확인하고 있습니다");
            return NoPhone ? Text("휴대폰을 연결해 주세요") : Text("휴대폰 찾는 중");
        }
    }

    /// <summary>
    /// Follows the same priority as Headline, with pairing split by whether this PC has already
    /// approved.
    /// </summary>
    public string Detail
    {
        get
        {
            if (IsConnected)
                return CheckedOverBluetooth
                    ? Text("Bluetooth로 연결되어 텍스트·이미지를 주고받습니다")
                    : Text("연결되어 텍스트·이미지 자동 연결");
            if (IsPairing && ClientApproved)
                return Text("이제 휴대폰에서 승인해 주세요. 승인하면 자동으로 연결됩니다.");
            if (IsPairing)
                return Text("아래 확인값이 양쪽에서 모두 같은지 확인하세요.");
            if (_connection == ConnectionState.Disconnected)
                return CheckedOverBluetooth
                    ? BluetoothStateText(_lastCheck!.Bluetooth ?? BluetoothLinkState.Failed)
                    : Text("승인 유지 · 휴대폰에서 공유를 시작하세요.");
            if (!IsPaired)
                return Text("휴대폰의 연결 번호를 입력하세요.");
            return IsBluetoothChosen
                ? Text("Bluetooth로 휴대폰을 확인하고 있습니다.")
                : Text("같은 Wi-Fi에 있는지 확인하고 있습니다.");
        }
    }

    /// <summary>
    /// True only when the last completed check went over Bluetooth, whatever transport is chosen
    /// now.
    /// </summary>
    private bool CheckedOverBluetooth =>
        _lastCheck is { } check && check.Transport == ClipboardTransport.Bluetooth;

    public string DeviceName => _device?.PhoneName ?? Text("휴대폰");

    public string DeviceNote => Text("승인 유지 · 자격증명 관리자 보호");

    public string DeviceStatus => IsConnected ? Text("사용 가능") : Text("대기");

    public string ConnectionNumber
    {
        get => _connectionNumber;
        set
        {
            // Keeps only ASCII digits, and at most eight. For example, pasting "12-34 56789"
            // stores "12345678".
            string digits = new((value ?? string.Empty).Where(char.IsAsciiDigit).Take(8).ToArray());
            if (Set(ref _connectionNumber, digits))
            {
                Raise(nameof(ConnectionNumberIsComplete));
                RaiseConnectHint();
                RefreshCommands();
            }
        }
    }

    public bool ConnectionNumberIsComplete => _connectionNumber.Length == 8;

    /// <summary>
    /// The hint shows only while neither paired nor pairing and the number is still short of eight
    /// digits.
    /// </summary>
    public string? ConnectHint =>
        IsPaired || IsPairing || ConnectionNumberIsComplete ? null
        : Text("휴대폰에 표시된 8자리 번호를 입력하면 나머지는 자동으로 진행됩니다.");

    public bool HasConnectHint => ConnectHint is not null;

    /// <summary>
    /// Strips separators and lowercases. For example, "AB:cd:01" becomes "abcd01", so
    /// colon-separated and plain forms compare equal.
    /// </summary>
    private string NormalisedFingerprint =>
        new string((ManualFingerprint ?? string.Empty).Where(char.IsAsciiLetterOrDigit).ToArray())
            .ToLowerInvariant();

    public bool ShowConnectSection => IsConnectionTab && !IsPaired && !IsPairing;

    /// <summary>
    /// Each line shows four space-separated groups of the comparison value: the first line groups 1
    /// to 4, the second groups 5 to 8.
    /// </summary>
    public string ComparisonFirstLine => _binding is not null ? Line(_binding.Comparison, 0) : string.Empty;
    public string ComparisonSecondLine => _binding is not null ? Line(_binding.Comparison, 4) : string.Empty;

    /// <summary>
    /// Both flags read false when no binding is open.
    /// </summary>
    public bool PhoneApproved => _binding?.PhoneApproved ?? false;
    public bool ClientApproved => _binding?.ClientApproved ?? false;

    public string PhoneApprovalLabel => PhoneApproved ? Text("휴대폰 승인") : Text("휴대폰 대기");
    public string ClientApprovalLabel => ClientApproved ? Text("PC 승인") : Text("PC 대기");

    public Brush PhoneApprovalBrush => PhoneApproved ? SuccessBrush : WarningBrush;
    public Brush ClientApprovalBrush => ClientApproved ? SuccessBrush : WarningBrush;

    /// <summary>
    /// Turning it on resets the receive schedule so polling resumes promptly. Turning it off
    /// releases the automatic receive scope, so a receive in flight stops being current.
    /// </summary>
    public bool AutoReceive
    {
        get => _services.Settings.AutoReceive;
        set
        {
            UpdateSettings(_services.Settings with { AutoReceive = value });
            if (value)
                StartAutomaticReceive();
            else
                _epochs.ReleaseAutomaticReceive();
        }
    }

    /// <summary>
    /// Turning it off also empties the queue, so items copied earlier are not sent if auto-send is
    /// switched back on.
    /// </summary>
    public bool AutoSend
    {
        get => _services.Settings.AutoSend;
        set
        {
            UpdateSettings(_services.Settings with { AutoSend = value });
            if (!value)
            {
                _epochs.ReleaseAutomaticSend();
                DropOutgoing();
            }
        }
    }

    public bool IsBluetoothChosen => _services.Settings.Transport == ClipboardTransport.Bluetooth;

    /// <summary>
    /// Setting false is ignored. The transport changes only when a radio button becomes checked.
    /// </summary>
    public bool TransportIsWiFi
    {
        get => !IsBluetoothChosen;
        set { if (value) SelectTransport(ClipboardTransport.Wifi); }
    }

    public bool TransportIsBluetooth
    {
        get => IsBluetoothChosen;
        set { if (value) SelectTransport(ClipboardTransport.Bluetooth); }
    }

    /// <summary>
    /// Reflects the last adapter report, which may come from RefreshBluetoothReportAsync, a
    /// Bluetooth check or a capabilities offer.
    /// </summary>
    public string BluetoothAdapterLabel =>
        _bluetoothReport switch
        {
            BleCentralAvailability.Available => Text("Windows는 이 PC에서 Bluetooth를 쓸 수 있다고 알립니다."),
            BleCentralAvailability.Unsupported => Text("Bluetooth 미지원: 이 PC에 Bluetooth 어댑터가 없거나 Windows가 지원하지 않습니다."),
            BleCentralAvailability.PoweredOff => Text("이 PC의 Bluetooth가 꺼져 있습니다."),
            BleCentralAvailability.Unauthorized => Text("이 앱이 Bluetooth를 쓸 권한이 없습니다."),
            _ => Text("Windows가 Bluetooth 상태를 아직 알려 주지 않았습니다."),
        };

    /// <summary>
    /// Without a Bluetooth check since the last reset, no link state is claimed. A check with no
    /// Bluetooth state shows as Failed.
    /// </summary>
    public string BluetoothLinkLabel
    {
        get
        {
            if (!IsBluetoothChosen)
                return Text("Wi-Fi를 쓰고 있어 Bluetooth는 사용하지 않습니다.");
            if (_lastCheck is not { Transport: ClipboardTransport.Bluetooth } check)
                return Text("아직 Bluetooth로 확인하지 않았습니다.");
            return BluetoothStateText(check.Bluetooth ?? BluetoothLinkState.Failed);
        }
    }

    /// <summary>
    /// Switching route discards what was learned over the old one. Capabilities must be offered
    /// again, the route scope is released, the connection returns to Checking and the watchdog is
    /// asked to check at once.
    /// </summary>
    private void SelectTransport(ClipboardTransport transport)
    {
        // Choosing the route already in use changes nothing, so none of the resets below run.
        if (_services.Settings.Transport == transport)
            return;

        UpdateSettings(_services.Settings with { Transport = transport });
        _capabilitiesOffered = false;
        _epochs.ReleaseRoute();
        _connection = ConnectionState.Checking;
        _lastCheck = null;
        _services.Watchdog.RequestImmediateCheck();
        // Leaving Bluetooth interrupts it without awaiting. Choosing Bluetooth refreshes the
        // adapter report in the background.
        if (transport == ClipboardTransport.Wifi)
            _services.Router.InterruptBluetoothAsync();
        else
            _ = RefreshBluetoothReportAsync();

        Raise(nameof(TransportIsWiFi));
        Raise(nameof(TransportIsBluetooth));
        Raise(nameof(IsBluetoothChosen));
        Raise(nameof(BluetoothLinkLabel));
        RaiseHeroState();
        PublishTrayState();
        RefreshCommands();
    }

    /// <summary>
    /// Any failure of the adapter query is shown as Unknown rather than as an error.
    /// </summary>
    private async Task RefreshBluetoothReportAsync()
    {
        try
        {
            _bluetoothReport = await _services.Bluetooth.CheckAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            _bluetoothReport = BleCentralAvailability.Unknown;
        }
        Raise(nameof(BluetoothAdapterLabel));
    }

    /// <summary>
    /// Shared by the link label, the disconnected detail and Explain, so a Bluetooth error code and
    /// the link state show the same wording.
    /// </summary>
    private static string BluetoothStateText(BluetoothLinkState state) =>
        state switch
        {
            BluetoothLinkState.Authenticated => Text("Bluetooth로 휴대폰과 인증했습니다."),
            BluetoothLinkState.Disabled => Text("이 PC에는 Bluetooth가 선택되어 있지 않습니다."),
            BluetoothLinkState.NotPaired => Text("먼저 Wi-Fi로 휴대폰과 연결해 주세요."),
            BluetoothLinkState.Unavailable => Text("이 PC에서는 Bluetooth를 쓸 수 없습니다. 어댑터가 없거나 Windows가 지원하지 않습니다."),
            BluetoothLinkState.PoweredOff => Text("이 PC의 Bluetooth가 꺼져 있습니다."),
            BluetoothLinkState.NotFound => Text("Bluetooth로 휴대폰을 찾지 못했습니다. 가까이 있는지, 휴대폰에서 이 PC를 Bluetooth 컴퓨터로 선택했는지 확인하세요."),
            BluetoothLinkState.AuthenticationFailed => Text("Bluetooth 인증에 실패했습니다. 휴대폰에서 이 PC를 Bluetooth 컴퓨터로 선택했는지 확인하세요."),
            BluetoothLinkState.Busy => Text("이전 Bluetooth 작업이 아직 끝나지 않았습니다. 잠시 뒤 다시 확인하세요."),
            BluetoothLinkState.ApprovalChanged => Text("확인하는 동안 연결 정보가 바뀌어 멈췄습니다."),
            _ => Text("Bluetooth 연결을 확인하지 못했습니다."),
        };

    public bool ShowNotifications
    {
        get => _services.Settings.ShowNotifications;
        set => UpdateSettings(_services.Settings with { ShowNotifications = value });
    }

    public PhoneFileInbox Files { get; }

    public string PhoneFileFolder => Files.SaveFolder;

    public RelayCommand ChangePhoneFileFolderCommand { get; }

    /// <summary>
    /// The inbox is updated before the setting is saved. UpdateSettings does not raise this
    /// property, hence the explicit Raise.
    /// </summary>
    public bool AskWhereToSaveEachTime
    {
        get => _services.Settings.AskWhereToSaveEachTime;
        set
        {
            Files.AskEachTime = value;
            UpdateSettings(_services.Settings with { AskWhereToSaveEachTime = value });
            Raise(nameof(AskWhereToSaveEachTime));
        }
    }

    private void ChangePhoneFileFolder()
    {
        // ChooseFolder is an optional callback on the inbox. When it is not set, or the user
        // cancels, the folder stays as it was.
        string? folder = Files.ChooseFolder?.Invoke(Files.SaveFolder);
        if (folder is null)
            return;

        Files.SaveFolder = folder;
        UpdateSettings(_services.Settings with { PhoneFileFolder = folder });
        Raise(nameof(PhoneFileFolder));
    }

    /// <summary>
    /// Files are offered as connected only over a Wi-Fi link. The flag is false when there is no
    /// connection or the last check went over Bluetooth.
    /// </summary>
    public Task CopiedFilesAsync(IReadOnlyList<string> paths) =>
        Files.CopiedFilesAsync(paths, IsConnected && !CheckedOverBluetooth);

    public Task ChosenFilesAsync(IReadOnlyList<string> paths) =>
        Files.ChosenFilesAsync(paths, IsConnected && !CheckedOverBluetooth);

    /// <summary>
    /// Falls back to Documents when the profile has no Downloads folder.
    /// </summary>
    private static string DownloadsFolder()
    {
        string downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return Directory.Exists(downloads)
            ? downloads
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// <summary>
    /// Switches the string table, then raises every localised property, since the text getters read
    /// Strings.Instance when called.
    /// </summary>
    public AppLanguage Language
    {
        get => _services.Settings.Language;
        set
        {
            if (value == _services.Settings.Language)
                return;

            UpdateSettings(_services.Settings with { Language = value });
            Strings.Instance.Use(value);
            RaiseAllText();
        }
    }

    /// <summary>
    /// Radio-style binding like the tab flags: only true changes the language.
    /// </summary>
    public bool LanguageFollowsSystem
    {
        get => Language == AppLanguage.System;
        set { if (value) Language = AppLanguage.System; }
    }

    public bool LanguageIsKorean
    {
        get => Language == AppLanguage.Korean;
        set { if (value) Language = AppLanguage.Korean; }
    }

    public bool LanguageIsEnglish
    {
        get => Language == AppLanguage.English;
        set { if (value) Language = AppLanguage.English; }
    }

    public bool LanguageIsJapanese
    {
        get => Language == AppLanguage.Japanese;
        set { if (value) Language = AppLanguage.Japanese; }
    }

    /// <summary>
    /// Premium and the tray have their own text, so they are refreshed here along with the
    /// window's.
    /// </summary>
    private void RaiseAllText()
    {
        Raise(nameof(Language));
        Raise(nameof(LanguageFollowsSystem));
        Raise(nameof(LanguageIsKorean));
        Raise(nameof(LanguageIsEnglish));
        Raise(nameof(LanguageIsJapanese));
        Raise(nameof(BluetoothAdapterLabel));
        Raise(nameof(BluetoothLinkLabel));
        Raise(nameof(DeviceNote));
        Raise(nameof(TransferSummary));
        RaiseHeroState();
        RaiseDeviceState();
        RaisePairingState();
        RaiseUpdate();
        Premium.RaiseAllText();
        PublishTrayState();
    }

    /// <summary>
    /// Only true changes the theme. UpdateSettings then raises all three theme flags so the other
    /// buttons uncheck.
    /// </summary>
    public bool ThemeFollowsSystem
    {
        get => _services.Settings.Theme == ThemePreference.System;
        set { if (value) UpdateSettings(_services.Settings with { Theme = ThemePreference.System }); }
    }

    public bool ThemeIsLight
    {
        get => _services.Settings.Theme == ThemePreference.Light;
        set { if (value) UpdateSettings(_services.Settings with { Theme = ThemePreference.Light }); }
    }

    public bool ThemeIsDark
    {
        get => _services.Settings.Theme == ThemePreference.Dark;
        set { if (value) UpdateSettings(_services.Settings with { Theme = ThemePreference.Dark }); }
    }

    public event EventHandler<AppSettings>? SettingsChanged;

    /// <summary>
    /// Replaces the in-memory record first, so getters read the new value when raised, and then
    /// persists it. Transport, language, folder and auto-update properties are raised by their own
    /// callers where needed.
    /// </summary>
    private void UpdateSettings(AppSettings settings)
    {
        _services.Settings = settings;
        _services.SettingsStore.Save(settings);
        Raise(nameof(AutoReceive));
        Raise(nameof(AutoSend));
        Raise(nameof(ShowNotifications));
        Raise(nameof(ThemeFollowsSystem));
        Raise(nameof(ThemeIsLight));
        Raise(nameof(ThemeIsDark));
        SettingsChanged?.Invoke(this, settings);
    }

    public bool RunAtLogin
    {
        get => _runAtLogin;
        set
        {
            if (!Set(ref _runAtLogin, value))
                return;

            try
            {
                // An empty path is passed when the process path cannot be determined.
                if (value)
                    _services.Startup.Enable(Environment.ProcessPath ?? string.Empty, App.StartupArgument);
                else
                    _services.Startup.Disable();
            }
            catch (Exception exception)
            {
                Message = Text("자동 실행 설정을 바꾸지 못했습니다. {0}", exception.Message);
            }
        }
    }

    /// <summary>
    /// The protocol versions in this label are fixed text, independent of what the phone reports.
    /// </summary>
    public string VersionLabel => "Windows " + AppServices.AppVersion + " · pairing v3 / clipboard v1";

    public string HeaderSubtitle => "Windows · v" + AppServices.AppVersion;

    public PremiumViewModel Premium { get; }

    /// <summary>
    /// The name the identity service gives this PC.
    /// </summary>
    public string ClientName => _services.Identity.DeviceName;

    public AsyncCommand ConnectCommand { get; }
    public AsyncCommand ApproveCommand { get; }
    public AsyncCommand CancelPairingCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand SendNowCommand { get; }
    public AsyncCommand ReceiveNowCommand { get; }
    public RelayCommand ForgetCommand { get; }
    public RelayCommand SelectTabCommand { get; }
    public AsyncCommand FindPhoneCommand { get; }
    public RelayCommand ResumePollingCommand { get; }
    public AsyncCommand FetchFingerprintCommand { get; }
    public AsyncCommand CheckBluetoothCommand { get; }
    public RelayCommand CopyFailureCommand { get; }
    public RelayCommand CheckUpdateCommand { get; }
    public RelayCommand OpenReleasePageCommand { get; }
    public RelayCommand OpenHomepageCommand { get; }
    public RelayCommand OpenGuideCommand { get; }

    private void CopyFailure()
    {
        string? failure = LastFailure;
        if (failure is null)
            return;

        try
        {
            // Recorded with the echo guard before the write, so the clipboard watcher does not
            // queue the error text for sending to the phone.
            _services.EchoGuard.RecordRemoteWrite(failure);
            _services.LocalClipboard.WriteText(failure);
            Message = Text("오류 내용을 클립보드에 복사했습니다.");
        }
        catch (Exception exception)
        {
            Message = Text("복사하지 못했습니다. {0}", exception.Message);
        }
    }

    public event EventHandler<(TrayStatus Status, string Title)>? TrayStateChanged;
    public event EventHandler<(string Title, string Body)>? NotificationRequested;

    /// <summary>
    /// Form values are captured before RunAsync, so edits made during the awaits cannot change this
    /// attempt. The number is checked locally first. Then the endpoint is resolved, an abandoned
    /// attempt may be cancelled, a new pairing generation begins and the phone is joined.
    /// </summary>
    private async Task ConnectAsync()
    {
        string number = ConnectionNumber;
        string formHost = ManualHost;
        string? typedFingerprint = TypedFingerprint;
        if (number.Length != 8)
        {
            Message = Text("연결 번호는 8자리입니다. 휴대폰 화면의 숫자를 확인해 주세요.");
            return;
        }

        await RunAsync(async () =>
        {
            // The stored pairing is read again rather than taken from _device. A null endpoint
            // means discovery or pinning failed and already set a message, so the advanced form is
            // opened for manual entry.
            var endpoint = await ResolveEndpointAsync(_services.Store.LoadPairing(), formHost, typedFingerprint);
            if (endpoint is null)
            {
                AdvancedOpen = true;
                return;
            }

            await DiscardAbandonedAttemptAsync(number);
            // A new generation is taken before joining, so polls from any earlier attempt no
            // longer count as current.
            _pairingGeneration = _progress.Begin();
            var binding = await _services.Pairing.JoinAsync(number, endpoint, false, CancellationToken.None);
            _binding = binding;
            ApplyWindow(binding);
            RaisePairingState();
            // TypedHost is null for a discovered address, which clears the remembered host instead
            // of saving the discovered one.
            UpdateSettings(_services.Settings with { LastManualHost = TypedHost });
            AdvancedOpen = false;
            Message = Text("번호와 확인값 8개 묶음을 휴대폰과 비교한 뒤, 양쪽에서 각각 승인하세요.");
        });
    }

    /// <summary>
    /// An attempt left behind with another number is cancelled before a new
    /// one begins; one that already stored credentials, or uses the same
    /// number, is kept.
    /// </summary>
    private async Task DiscardAbandonedAttemptAsync(string number)
    {
        // An open binding in this session is the current attempt, not an abandoned one, so nothing
        // is cancelled.
        if (_binding is not null)
            return;

        // For example, a stored attempt for 11112222 at an earlier stage is cancelled when
        // 33334444 is entered. The same number, or the credentials_stored stage, keeps it.
        var attempt = _services.Store.LoadAttempt();
        if (attempt is null
            || attempt.Stage == "credentials_stored"
            || string.Equals(attempt.ConnectionNumber, number, StringComparison.Ordinal))
            return;

        await _services.Pairing.CancelAsync(CancellationToken.None);
    }

    /// <summary>
    /// Polls once right after approving, outside RunAsync, because PollPairingAsync does nothing
    /// while Busy. If the phone had already approved, this poll completes the pairing.
    /// </summary>
    private async Task ApproveAsync()
    {
        await RunAsync(async () =>
        {
            var binding = await _services.Pairing.ApproveAsync(CancellationToken.None);
            _binding = binding;
            ApplyWindow(binding);
            RaisePairingState();
            Message = PhoneApproved ? null : Text("휴대폰에서 승인하면 바로 연결됩니다.");
        });
        await PollPairingAsync();
    }

    private async Task CancelPairingAsync()
    {
        await RunAsync(async () =>
        {
            // Local state is cleared and the generation invalidated before the cancel request, so
            // a poll finishing during the request is discarded.
            _pairingGeneration = _progress.Invalidate();
            _binding = null;
            ConnectionNumber = string.Empty;
            ReleaseFoundEndpoint();
            LastFailure = null;
            RaisePairingState();
            await _services.Pairing.CancelAsync(CancellationToken.None);
        });
    }

    private async Task FindPhoneAsync()
    {
        await RunAsync(async () =>
        {
            Message = Text("휴대폰을 찾는 중입니다...");
            // Browsing runs first. The bootstrap then reads certificates through
            // ReadFingerprintAsync and reports whether the candidates agree.
            var result = await PhoneBootstrap.ResolveAsync(
                await BrowseAsync(), ReadFingerprintAsync, CancellationToken.None);
            ApplyBootstrap(result);
        });
    }

    private async Task RefreshAsync()
    {
        await RunAsync(async () =>
        {
            // Asks the watchdog to skip its wait, so the following tick probes instead of possibly
            // reporting Checked false.
            _services.Watchdog.RequestImmediateCheck();
            await CheckConnectionAsync();
        });
    }

    private async Task CheckBluetoothAsync()
    {
        await RunAsync(async () =>
        {
            // The adapter report is refreshed before the check, so the labels it raises describe
            // the current adapter.
            await RefreshBluetoothReportAsync();
            _services.Watchdog.RequestImmediateCheck();
            await CheckConnectionAsync();
        });
    }

    private async Task SendNowAsync()
    {
        await RunAsync(async () =>
        {
            // A ManualSend scope makes this send the current transfer. A null scope means the gate
            // refused it, and nothing is sent.
            var scope = _epochs.Begin(TransferKind.ManualSend, CurrentDevice);
            try
            {
                if (scope is null)
                    return;

                string? text = _services.LocalClipboard.ReadText();
                // Text wins: the image is read only when the clipboard text is empty or
                // whitespace.
                byte[]? image = string.IsNullOrWhiteSpace(text) ? _services.LocalClipboard.ReadImagePng() : null;
                if (string.IsNullOrWhiteSpace(text) && image is null)
                {
                    Message = Text("보낼 내용이 클립보드에 없습니다.");
                    return;
                }

                // A fresh id per manual send, so each press counts as a separate transfer in
                // today's total.
                Guid id = Guid.NewGuid();
                try
                {
                    SendDisposition disposition = image is null
                        ? await _services.Router.SendTextAsync(text!, scope.Token)
                        : await _services.Router.SendImageAsync(image, scope.Token);
                    // A send that finished after another transfer or an unpair took over is
                    // neither counted nor reported.
                    if (!StillCurrent(scope))
                        return;

                    RecordTransfer(id);
                    // For example, a 350,000-byte image appends "(341KB)" to the sent text, using
                    // integer division by 1024.
                    Report(disposition, TransferWords(
                        true, image is not null, image is null ? "" : $" ({Kilobytes(image.Length)})"));
                }
                catch (Exception) when (!StillCurrent(scope))
                {
                    // Pairing, unpairing, or another transfer took over.
                }
            }
            finally
            {
                // Disposing releases the scope's claim on the gate. The null check covers a
                // refused Begin.
                scope?.Dispose();
            }
        });
    }

    private void Report(SendDisposition disposition, string sent)
    {
        // A locked phone replaces the sent text with the unlock request. Other dispositions keep
        // the sent text.
        Message = disposition == SendDisposition.Locked ? Text("스마트폰 잠금을 해제하고 사용하세요") : sent;
    }

    private string TransferWords(bool sent, bool image, string detail)
    {
        string kind = image ? Text("이미지") : Text("텍스트");
        // The wording names the chosen transport, not the transport of the last check.
        return (sent, IsBluetoothChosen) switch
        {
            (true, false) => Text("{0} · Wi-Fi로 보냈습니다{1}", kind, detail),
            (true, true) => Text("{0} · Bluetooth로 보냈습니다{1}", kind, detail),
            (false, false) => Text("{0} · Wi-Fi로 받았습니다{1}", kind, detail),
            (false, true) => Text("{0} · Bluetooth로 받았습니다{1}", kind, detail),
        };
    }

    /// <summary>
    /// Below one mebibyte, whole kilobytes and never less than 1KB; above it, one decimal of
    /// megabytes. For example, 500 bytes gives 1KB and 1,572,864 bytes gives 1.5MB.
    /// </summary>
    internal static string Kilobytes(int bytes) =>
        bytes < 1024 * 1024
            ? $"{Math.Max(1, bytes / 1024)}KB"
            : $"{bytes / (1024.0 * 1024.0):0.0}MB";

    private async Task ReceiveNowAsync()
    {
        await RunAsync(async () =>
        {
            var scope = _epochs.Begin(TransferKind.ManualReceive, CurrentDevice);
            try
            {
                if (scope is null)
                    return;

                ReceiveResult result;
                try
                {
                    // A failure is swallowed only when this receive is no longer current. A
                    // current one lets RunAsync turn it into a message.
                    result = await PullFromPhoneAsync(scope);
                }
                catch (Exception) when (!StillCurrent(scope))
                {
                    return;
                }

                if (!StillCurrent(scope))
                    return;
                // An empty pull is not an error. It only tells the user the phone had nothing to
                // give.
                if (!result.HasText && !result.HasImage)
                {
                    Message = Text("휴대폰에 가져올 항목이 없습니다.");
                    return;
                }

                // Only a confirmed write counts toward today's total. An unconfirmed one is
                // reported, because the same item may still be on the phone.
                if (IsConfirmed(result))
                {
                    RecordTransfer(result.ClipId);
                    Message = TransferWords(false, result.HasImage, "");
                }
                else
                {
                    Message = Text("받았습니다. 휴대폰이 확인하지 못해 같은 항목이 남아 있을 수 있습니다.");
                }

                // The notification is sent for confirmed and unconfirmed arrivals alike.
                if (ShowNotifications)
                    NotificationRequested?.Invoke(this, ("clipboard-elrato", DescribeArrival(result)));
            }
            finally
            {
                scope?.Dispose();
            }
        });
    }

    /// <summary>
    /// The router calls back once per arriving item. Each callback checks the scope again, so
    /// nothing is written to the clipboard after this transfer was cancelled or superseded.
    /// </summary>
    private Task<ReceiveResult> PullFromPhoneAsync(TransferScope scope) => _services.Router.ReceiveAsync(
        (text, token) =>
        {
            RequireCurrent(scope, token);
            // Marked before the write, so the watcher does not send back what
            // the phone just sent.
            _services.EchoGuard.RecordRemoteWrite(text);
            _services.LocalClipboard.WriteText(text);
            return Task.CompletedTask;
        },
        (png, token) =>
        {
            // The image path follows the same order as text: check the scope, mark the echo, then
            // write.
            RequireCurrent(scope, token);
            _services.EchoGuard.RecordRemoteWrite(png);
            _services.LocalClipboard.WriteImage(png);
            return Task.CompletedTask;
        },
        scope.Token);

    /// <summary>
    /// A written arrival counts only when the phone confirmed it.
    /// </summary>
    private static bool IsConfirmed(ReceiveResult result) =>
            result.Status is "clipboard_written" or "clipboard_written_newer_pending";

    /// <summary>What to call a phone-sent clipboard. Text is counted by
    ///      characters; an image is named as such.</summary>
    private string DescribeArrival(ReceiveResult result)
    {
        // Text length counts UTF-16 units, so a character outside the basic plane counts as two.
        return result.HasImage
            ? Text("{0}에서 이미지를 받았습니다", DeviceName)
            : Text("{0}에서 텍스트 {1}자를 받았습니다", DeviceName, result.Text.Length);
    }

    /// <summary>
    /// Deletes the stored pairing and resets every piece of per-phone state before releasing
    /// transfers, so any await resuming afterwards sees a different device and fails StillCurrent.
    /// Automatic receive is then restarted and a check requested, so the window settles on the
    /// phone-less state.
    /// </summary>
    private void Forget()
    {
        // Kept so that typed endpoints naming this phone can still be matched after _device is
        // cleared.
        var released = _device;
        _services.Store.DeletePairing();
        _device = null;
        _binding = null;
        _connection = ConnectionState.Checking;
        _lastCheck = null;
        _planAskedAt = null;
        _pathKey = null;
        Premium.PhonePlan = null;
        _pairingGeneration = _progress.Invalidate();
        ReleaseFoundEndpoint();

        // Only the endpoint this pairing found itself is released. One the
        // user typed in Advanced is a deliberate choice, unless it points at
        // the phone being forgotten.
        ReleaseTypedEndpointOf(released);

        ReleaseTransfers();
        _capabilitiesOffered = false;
        StartAutomaticReceive();
        _services.Watchdog.RequestImmediateCheck();
        RaiseDeviceState();
        RaisePairingState();
        Message = Text("이 휴대폰의 저장된 연결을 해제했습니다. 휴대폰에서도 연결 해제를 눌러 주세요.");
    }

    /// <summary>
    /// A user keeps any endpoint it typed. Only an address the bootstrap
    /// filled in is cleared; the fingerprint always goes.
    /// </summary>
    private void ReleaseFoundEndpoint()
    {
        // The ManualHost setter clears the flag only on a real change. The explicit reset keeps it
        // false even when Set reported no change.
        if (_hostIsAutomatic)
        {
            ManualHost = string.Empty;
            _hostIsAutomatic = false;
        }

        // The fingerprint is cleared whether it was typed or found, since it belonged to the
        // released pairing.
        ManualFingerprint = string.Empty;
        _fingerprintIsAutomatic = false;
    }

    private void ReleaseTypedEndpointOf(PairedDevice? released)
    {
        if (released is null)
            return;

        if (NamesTheSamePlace(_manualHost, released))
        {
            ManualHost = string.Empty;
            _hostIsAutomatic = false;
        }

        // The remembered host in settings is cleared too, so the next start does not refill the
        // form with the forgotten phone's address.
        if (NamesTheSamePlace(_services.Settings.LastManualHost, released))
            UpdateSettings(_services.Settings with { LastManualHost = null });
    }

    /// <summary>
    /// The user may have typed the address without a port, so this asks where
    /// the two entries point, not how they are spelled.
    /// </summary>
    private bool NamesTheSamePlace(string? address, PairedDevice released)
    {
        // An entry that fails to parse, or parses to no endpoint, counts as a different place.
        // Hosts compare ordinally, so a host spelled differently does not match even when it names
        // the same machine.
        if (!ManualEndpointEntry.TryParse(address, out var endpoint, out _,
                _services.AddressPolicy) || endpoint is null)
            return false;

        return string.Equals(endpoint.Host, released.Host, StringComparison.Ordinal)
            && endpoint.Port == released.Port;
    }

    /// <summary>
    /// One watchdog tick. While pairing it only advances the verification. Otherwise it claims a
    /// Check scope and lets the watchdog decide whether to probe. It then updates path, plan,
    /// Bluetooth report, connection state and tray, and offers capabilities once connected.
    /// </summary>
    public async Task CheckConnectionAsync()
    {
        if (IsPairing)
        {
            // While a verification is open this tick only watches it.
            await PollPairingAsync();
            return;
        }

        // The gate is claimed synchronously, before any await, so the
        // watchdog and a manual transfer cancel and supersede each other
        // instead of interleaving.
        var scope = _epochs.Begin(TransferKind.Check, CurrentDevice);
        try
        {
            if (scope is null)
            {
                // The tray is still republished when the gate refuses the check, so it reflects
                // the current state even when no probe runs.
                PublishTrayState();
                return;
            }

            LinkCheck? found = null;
            WatchdogTick tick;
            try
            {
                tick = await _services.Watchdog.TickAsync(
                    async token =>
                    {
                        // Linking both tokens lets either the watchdog's token or a superseding
                        // transfer cancel the probe.
                        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, scope.Token);
                        found = await _services.Router.CheckAsync(linked.Token);
                        // The full check is captured in found for use after the tick. The watchdog
                        // sees only reachability.
                        return found.Reachable;
                    },
                    scope.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancelled only by a superseding transfer, whose message is
                // the one worth keeping.
                return;
            }

            // Checked false means the watchdog did not probe this time. A stale scope discards the
            // result so a newer transfer's state is not overwritten.
            if (!tick.Checked || found is null || !StillCurrent(scope))
                return;
            _lastCheck = found;
            if (found.Reachable)
            {
                await UpdatePathAsync(found.Transport, scope.Token);
                // For example, a plan asked 11 minutes ago is refreshed, and one asked 9 minutes
                // ago is not.
                if (_planAskedAt is not { } asked || DateTimeOffset.UtcNow - asked > PlanRefresh)
                    await RefreshPlanAsync(scope.Token);
            }

            // Unknown availability is not copied, so a check that could not tell does not erase a
            // known adapter report.
            if (found.Transport == ClipboardTransport.Bluetooth
                && found.Availability != BleCentralAvailability.Unknown)
            {
                _bluetoothReport = found.Availability;
                Raise(nameof(BluetoothAdapterLabel));
            }
            // The connection state is set after the awaits above, so the labels raised next
            // describe this tick.
            _connection = tick.State;
            Raise(nameof(BluetoothLinkLabel));
            RaiseHeroState();
            PublishTrayState();

            if (_connection == ConnectionState.Connected)
                await OfferCapabilitiesAsync();
        }
        finally
        {
            scope?.Dispose();
        }
    }

    /// <summary>
    /// Tiny and sent once per connection: tells the phone what Bluetooth this
    /// PC has and whether it is the chosen route.
    /// </summary>
    private async Task OfferCapabilitiesAsync()
    {
        // The flag is set before any await, so a second connected tick during the report does not
        // send again. It is not cleared on failure, so a failed report waits for the next reset.
        if (_capabilitiesOffered) return;
        _capabilitiesOffered = true;

        // A refused scope still leaves the flag set, so this connection makes no further offer.
        var scope = _epochs.Begin(TransferKind.Report, CurrentDevice);
        if (scope is null) return;
        try
        {
            var availability = await _services.Bluetooth.CheckAsync(scope.Token);
            if (!StillCurrent(scope)) return;
            _bluetoothReport = availability;
            Raise(nameof(BluetoothAdapterLabel));
            // The phone receives both the adapter availability and whether Bluetooth is the chosen
            // route.
            await _services.Router.ReportCapabilitiesAsync(
                BleCentral.ForPhone(availability, IsBluetoothChosen), scope.Token);
        }
        catch (Exception exception)
            when (exception is BridgeException or TransportFailure
                or OperationCanceledException)
        {
            // The report is best-effort: the phone learns again next connection,
            // and nothing here should turn a working clipboard into a failure.
        }
        finally
        {
            // The scope is non-null here, since a null one returned before the try.
            scope.Dispose();
        }
    }

    /// <summary>
    /// One status round of an open verification. The tracker decides whether
    /// the outcome halts it; this method only does the I/O around it.
    /// </summary>
    public async Task PollPairingAsync()
    {
        // Skips the round when no pairing is open, an action is running, or another poll holds the
        // tracker.
        if (!IsPairing || Busy || !_progress.TryBeginPoll())
        {
            // A halt found meanwhile still has to be reported.
            if (_progress.Halt is not null) ReportHalt();
            return;
        }

        // Captured before the await, so every later check refers to the pairing this poll began
        // under.
        long generation = _pairingGeneration;
        PairingOutcome outcome;

        try
        {
            var binding = await _services.Pairing.StatusAsync();
            // An unpair can arrive during the await above; the tracker's
            // generation says whether this pairing is still current.
            if (!_progress.IsCurrent(generation)) return;
            _binding = binding;
            ApplyWindow(binding);
            RaisePairingState();
            outcome = PairingOutcome.Continue;
        }
        catch (PairingProtocolException exception)
        {
            // Classify maps a code to RateLimited, Abort for fatal codes, or KeepVisible for
            // everything else. Only Abort stops the verification here.
            outcome = Classify(exception.Code);
            if (outcome == PairingOutcome.Abort && _progress.IsCurrent(generation))
                _progress.Stop(Explain(exception.Code, exception.Message), true);
        }
        catch (TransportFailure)
        {
            // A transport failure counts as transient: the pairing stays on screen and the tracker
            // decides whether polling continues.
            outcome = PairingOutcome.KeepVisible;
        }
        catch (Exception exception)
        {
            if (_progress.IsCurrent(generation))
            {
                // Unexpected errors keep the full text for the copy button and halt the
                // verification.
                LastFailure = exception.ToString();
                _progress.Stop(Text("연결 확인 중 오류가 났습니다. {0}", exception.Message), true);
                ReportHalt();
            }
            return;
        }
        finally
        {
            // EndPoll releases the poll slot on every path, including the early returns above.
            _progress.EndPoll(generation);
        }

        // RecordStatus returns false when the tracker halts the verification, and the reason is
        // then shown. A stale generation also leads here, refreshing the halt display.
        if (!_progress.IsCurrent(generation) || !_progress.RecordStatus(outcome))
        {
            ReportHalt();
            return;
        }

        // The countdown is raised each round, so the remaining seconds stay current while polling.
        Raise(nameof(PairingRemainingSeconds));

        // Pairing completes only when both devices have approved.
        if (!PhoneApproved || !ClientApproved)
            return;

        // The same generation is passed on, so completion is discarded if the pairing was
        // cancelled during this poll.
        await CompletePairingAsync(generation);
    }

    /// <summary>End the verification and store the paired phone.</summary>
    private async Task CompletePairingAsync(long generation)
    {
        // Assigned only on classified failure paths. Success and PAIRING_PENDING return before it
        // is read.
        PairingOutcome completion;

        try
        {
            var device = await _services.Pairing.CompleteAsync();
            // A cancel or forget during the await leaves the device unstored.
            if (!_progress.IsCurrent(generation)) return;
            _device = device;
            _binding = null;
            Message = Text("연결됐습니다.");
            _capabilitiesOffered = false;
            RaisePairingState();
            RaiseDeviceState();
            // Receive starts and transfers are released after _device is set, so new scopes bind
            // to the new phone and any older ones stop being current.
            StartAutomaticReceive();
            ReleaseTransfers();
            _services.Watchdog.RequestImmediateCheck();
            return;
        }
        catch (PairingProtocolException exception) when (exception.Code == "PAIRING_PENDING")
        {
            // Not an error and not a completion: the next status poll decides.
            return;
        }
        catch (PairingProtocolException exception)
        {
            completion = Classify(exception.Code);
            if (completion == PairingOutcome.Abort && _progress.IsCurrent(generation))
                _progress.Stop(Explain(exception.Code, exception.Message), true);
        }
        catch (TransportFailure)
        {
            completion = PairingOutcome.KeepVisible;
        }
        catch (Exception exception)
        {
            if (_progress.IsCurrent(generation))
            {
                LastFailure = exception.ToString();
                _progress.Stop(Text("연결을 저장하지 못했습니다. {0}", exception.Message), true);
                ReportHalt();
                // Clearing the binding closes the verification, since the device could not be
                // stored.
                _binding = null;
                RaisePairingState();
            }
            return;
        }

        // A completion failure that the tracker decides to halt on is reported like a halted poll.
        if (_progress.IsCurrent(generation) && !_progress.RecordCompletion(completion))
            ReportHalt();
    }

    /// <summary>Fetch the phone's certificate fingerprint once, for comparison.</summary>
    private async Task FetchFingerprintAsync()
    {
        await RunAsync(async () =>
        {
            // The form host must parse under the address policy before any certificate is read.
            if (!ManualEndpointEntry.TryParse(ManualHost, out var endpoint, out var failure,
                    _services.AddressPolicy) || endpoint is null)
            {
                Message = Text("먼저 휴대폰 주소를 넣어 주세요. 휴대폰 찾기를 눌러도 됩니다.");
                return;
            }

            Message = Text("휴대폰의 인증서를 읽는 중입니다...");
            // Reading the certificate contacts the phone. A failure here becomes a message through
            // RunAsync.
            string fingerprint = await ReadFingerprintAsync(endpoint.Host, endpoint.Port, CancellationToken.None);
            FillFingerprint(fingerprint);
            Message = Text("휴대폰 화면의 인증서 지문과 아래 값이 같은지 확인한 뒤, 확인 토글을 켜 주세요.");
        });
    }

    /// <summary>
    /// HasFingerprintToCheck is true whenever this formatted value is non-empty.
    /// </summary>
    public string FingerprintDisplay => CertificateProbe.ForDisplay(NormalisedFingerprint);

    public bool HasFingerprintToCheck => FingerprintDisplay.Length > 0;

    /// <summary>
    /// One automatic receive round. The returned outcome goes to RecordAutomaticReceive and the
    /// schedule. It is Idle whenever nothing ran or nothing arrived, so quiet rounds are told apart
    /// from failures and confirmation prompts.
    /// </summary>
    public async Task<ReceiveOutcome> ReceiveAutomaticallyOnceAsync(
        CancellationToken cancellationToken = default)
    {
        if (!AutoReceive || !IsPaired || IsPairing || Busy)
            return ReceiveOutcome.Idle;

        // Files are polled before claiming the receive epoch, and only over
        // Wi-Fi.
        if (IsConnected && !CheckedOverBluetooth)
            await Files.PollIfDueAsync(cancellationToken);

        // The caller's token is passed to Begin along with the device.
        var scope = _epochs.Begin(TransferKind.AutomaticReceive, CurrentDevice, cancellationToken);
        try
        {
            if (scope is null)
                return ReceiveOutcome.Idle;
            try
            {
                // Uses the same callbacks as a manual receive, so echo marking and scope checks
                // apply equally.
                var result = await PullFromPhoneAsync(scope);
                if (!StillCurrent(scope))
                    return ReceiveOutcome.Idle;
                if (!result.HasText && !result.HasImage)
                    return ReceiveOutcome.Idle;

                if (IsConfirmed(result))
                    RecordTransfer(result.ClipId);
                if (ShowNotifications)
                    NotificationRequested?.Invoke(this, ("clipboard-elrato", DescribeArrival(result)));
                // A written item with status clipboard_written_newer_pending maps to
                // NewerPendingWritten. Any other non-empty result maps to Received.
                return result.Status == "clipboard_written_newer_pending"
                    ? ReceiveOutcome.NewerPendingWritten
                    : ReceiveOutcome.Received;
            }
            catch (TransferReleasedException)
            {
                // Raised by RequireCurrent inside a write callback when the scope was superseded
                // without being cancelled.
                return ReceiveOutcome.Idle;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A transfer, pairing change, or shutdown took over.
                return ReceiveOutcome.Idle;
            }
            catch (Exception) when (!StillCurrent(scope))
            {
                // Pairing, unpairing, or manual transfer moved to another epoch.
                return ReceiveOutcome.Idle;
            }
            catch (BridgeException exception) when (exception.Code is "RECEIVER_UNAUTHORIZED"
                or "RECEIVER_SESSION_EXPIRED")
            {
                // Authorisation codes are reached only after the stale-scope filter, so a
                // superseded receive never shows them.
                Message = Explain(exception.Code, exception.Message);
                return ReceiveOutcome.ConfirmationRequired;
            }
            catch (Exception exception) when (exception is BridgeException or TransportFailure)
            {
                // Other bridge and transport failures show no message. The caller receives Failed
                // to record.
                return ReceiveOutcome.Failed;
            }
        }
        finally
        {
            scope?.Dispose();
        }
    }

    public TimeSpan AutomaticReceiveDelay
    {
        get
        {
            // For example, a 2-second schedule delay over Bluetooth becomes 5 seconds. Zero,
            // delays of 5 seconds or more, and any delay over Wi-Fi pass through unchanged.
            var delay = _receiveSchedule.NextDelay;
            return IsBluetoothChosen && delay > TimeSpan.Zero && delay < BluetoothReceiveFloor
                ? BluetoothReceiveFloor
                : delay;
        }
    }

    public bool AutomaticReceiveStopped => _receiveSchedule.Stopped;

    public void RecordAutomaticReceive(ReceiveOutcome outcome) => _receiveSchedule.Record(outcome);

    public void StartAutomaticReceive() => _receiveSchedule.Reset();

    /// <summary>
    /// A network change restarts receive polling unless the schedule has stopped. An unpaired
    /// client has nothing to check.
    /// </summary>
    public Task NetworkChangedAsync()
    {
        if (!AutomaticReceiveStopped)
            StartAutomaticReceive();
        if (!IsPaired)
            return Task.CompletedTask;

        _services.Watchdog.RequestImmediateCheck();
        return CheckConnectionAsync();
    }

    public void QueueForSending(string text)
    {
        // Called with clipboard text. Whitespace-only text, auto-send off or no pairing drop it.
        // Text the echo guard recognises as just written from the phone is never queued.
        if (string.IsNullOrWhiteSpace(text) || !MayQueue())
            return;
        if (_services.EchoGuard.ShouldIgnore(text))
            return;

        Hold(OutgoingClipboard.OfText(text));
    }

    public void QueueForSending(byte[]? png)
    {
        // Null or empty image bytes are dropped under the same rules as text.
        if (png is null || png.Length <= 0 || !MayQueue())
            return;
        if (_services.EchoGuard.ShouldIgnore(png))
            return;

        Hold(OutgoingClipboard.OfImage(png));
    }

    private bool MayQueue() => AutoSend && IsPaired;

    private void Hold(OutgoingClipboard item)
    {
        // The schedule is reset, so a new item does not wait out an old backoff, and the signal
        // wakes RunAutomaticSendingAsync.
        _outgoing.Offer(item);
        _sendSchedule.Reset();
        SignalOutgoing();
    }

    public bool HasOutgoing => _outgoing.HasPending;

    public TimeSpan AutomaticSendDelay => _sendSchedule.NextDelay;

    public int OutgoingAttempts => _sendSchedule.Attempts;

    /// <summary>
    /// Waits for the signal, then sends one item at a time, sleeping the schedule's delay between
    /// attempts. An unexpected error pauses one second and the loop continues. Only cancellation
    /// ends it.
    /// </summary>
    public async Task RunAutomaticSendingAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await WaitForOutgoingAsync(cancellationToken);
                while (HasOutgoing && !cancellationToken.IsCancellationRequested)
                {
                    await SendPendingOnceAsync(cancellationToken);
                    var delay = AutomaticSendDelay;
                    if (delay > TimeSpan.Zero)
                        await Task.Delay(delay, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
            }
        }
    }

    public Task WaitForOutgoingAsync(CancellationToken cancellationToken)
    {
        Task signal;
        // Rearming and reading the task under the same lock means a wakeup cannot be lost. With
        // items still pending, the completed task is returned and the wait finishes at once.
        lock (_signalLock)
        {
            RearmOutgoingSignalLocked();
            signal = _outgoingSignal.Task;
        }
        return signal.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// One send attempt whose outcome is both recorded in the schedule and returned. The checks run
    /// cheapest first: empty queue, cancellation, then whether sending is allowed now. A held item
    /// stays queued.
    /// </summary>
    public async Task<AutomaticSendOutcome> SendPendingOnceAsync(CancellationToken cancellationToken = default)
    {
        if (!HasOutgoing)
        {
            // Rearming here turns the signal back to waiting once the queue is drained.
            ArmOutgoingSignal();
            _sendSchedule.Record(AutomaticSendOutcome.Idle);
            return AutomaticSendOutcome.Idle;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            _sendSchedule.Record(AutomaticSendOutcome.Cancelled);
            return AutomaticSendOutcome.Cancelled;
        }

        if (!AutoSend || !IsPaired || IsPairing || Busy)
        {
            _sendSchedule.Record(AutomaticSendOutcome.Held);
            return AutomaticSendOutcome.Held;
        }

        // A refused scope empties the queue and reports Abandoned.
        var scope = _epochs.Begin(TransferKind.AutomaticSend, CurrentDevice, cancellationToken);
        try
        {
            if (scope is null)
            {
                DropOutgoing();
                return AutomaticSendOutcome.Abandoned;
            }

            // Take removes the item. Only a retryable failure can put it back, through TryRestore.
            var item = _outgoing.Take();
            if (item is null)
            {
                ArmOutgoingSignal();
                return AutomaticSendOutcome.Idle;
            }

            // Checked again at send time, because the echo guard may have recorded the same
            // content after the item was queued.
            if (IsEcho(item))
            {
                _sendSchedule.Record(AutomaticSendOutcome.Ignored);
                return AutomaticSendOutcome.Ignored;
            }

            try
            {
                SendDisposition disposition = item.Text is { } text
                    ? await _services.Router.SendTextAsync(text, scope.Token)
                    : await _services.Router.SendImageAsync(item.Image, scope.Token);
                if (!StillCurrent(scope))
                    return Abandon();

                // A locked phone is recorded as Locked. The id is still recorded toward today's
                // total.
                var outcome = disposition == SendDisposition.Locked
                    ? AutomaticSendOutcome.Locked
                    : AutomaticSendOutcome.Sent;
                _sendSchedule.Record(outcome);
                // A restored item keeps its id, so one copied item counts once even after retries.
                RecordTransfer(item.Id);
                return outcome;
            }
            catch (OperationCanceledException)
            {
                // Cancellation records Cancelled, and the item is not restored.
                _sendSchedule.Record(AutomaticSendOutcome.Cancelled);
                return AutomaticSendOutcome.Cancelled;
            }
            catch (TransferReleasedException)
            {
                return Abandon();
            }
            catch (BridgeException exception) when (IsRefusal(exception.Code))
            {
                // A refusal on a stale scope is abandoned silently, so it does not overwrite a
                // newer transfer's message.
                if (!StillCurrent(scope))
                    return Abandon();

                Message = Explain(exception.Code, exception.Message);
                _sendSchedule.Record(AutomaticSendOutcome.Refused);
                return AutomaticSendOutcome.Refused;
            }
            catch (TransportFailure failure)
            {
                // Only a failure the transport marks safe to retry is retried. Anything else might
                // have reached the phone, and sending it again could paste twice.
                return failure.IsSafeToRetry
                    ? AfterFailedSend(item, scope, failure)
                    : AfterUncertainSend(scope, failure);
            }
            catch (BridgeException exception)
            {
                return AfterUncertainSend(scope, exception);
            }
        }
        finally
        {
            scope?.Dispose();
        }
    }

    /// <summary>
    /// Counts the failure. While the schedule allows more attempts it puts the item back, and if
    /// TryRestore refuses, the schedule is reset. Once attempts are exhausted the item is dropped
    /// and the failure kept for copying.
    /// </summary>
    private AutomaticSendOutcome AfterFailedSend(OutgoingClipboard item, TransferScope scope, Exception error)
    {
        if (!StillCurrent(scope))
            return Abandon();

        _sendSchedule.Record(AutomaticSendOutcome.Failed);
        if (!_sendSchedule.Exhausted)
        {
            if (!_outgoing.TryRestore(item, () => StillCurrent(scope)))
                _sendSchedule.Reset();
            SignalOutgoing();
            return AutomaticSendOutcome.Failed;
        }

        LastFailure = error.ToString();
        Message = Text("휴대폰에 닿지 않아 마지막으로 복사한 내용을 보내지 못했습니다.");
        _sendSchedule.Reset();
        return AutomaticSendOutcome.GaveUp;
    }

    /// <summary>
    /// The item is not restored: the phone may already have it. The error is kept for copying.
    /// </summary>
    private AutomaticSendOutcome AfterUncertainSend(TransferScope scope, Exception error)
    {
        if (!StillCurrent(scope))
            return Abandon();

        LastFailure = error.ToString();
        Message = Text("휴대폰이 받았는지 확인하지 못했습니다. 두 번 붙여넣지 않도록 다시 보내지 않았습니다.");
        _sendSchedule.Record(AutomaticSendOutcome.Unconfirmed);
        return AutomaticSendOutcome.Unconfirmed;
    }

    /// <summary>
    /// Resets the schedule, so the next item starts without backoff.
    /// </summary>
    private AutomaticSendOutcome Abandon()
    {
        _sendSchedule.Reset();
        return AutomaticSendOutcome.Abandoned;
    }

    private bool IsEcho(OutgoingClipboard item) =>
        item.Text is { } text
            ? _services.EchoGuard.ShouldIgnore(text)
            : _services.EchoGuard.ShouldIgnore(item.Image);

    /// <summary>
    /// Codes where the phone answered definitively, so the item is not retried and the message
    /// explains why.
    /// </summary>
    private static bool IsRefusal(string code) =>
        code is "CLIPBOARD_EMPTY"
            or "CLIPBOARD_TOO_LARGE"
            or "CLIPBOARD_CONTAINS_NUL"
            or "CLIPBOARD_IMAGE_TOO_LARGE"
            or "CLIPBOARD_IMAGE_INVALID"
            or "RECEIVER_UNAUTHORIZED"
            or "RECEIVER_SESSION_EXPIRED"
            or "NOT_PAIRED";

    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting send loop from running inline inside
    /// SignalOutgoing's lock.
    /// </summary>
    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void SignalOutgoing()
    {
        lock (_signalLock)
        {
            _outgoingSignal.TrySetResult();
        }
    }

    private void ArmOutgoingSignal()
    {
        lock (_signalLock)
        {
            RearmOutgoingSignalLocked();
        }
    }

    private void RearmOutgoingSignalLocked()
    {
        // Only a completed signal with an empty queue is replaced. An incomplete one is still
        // waiting, and a completed one with items pending must stay completed so the waiter wakes
        // at once.
        if (_outgoingSignal.Task.IsCompleted && !_outgoing.HasPending)
            _outgoingSignal = NewSignal();
    }

    private void DropOutgoing()
    {
        // The schedule is reset with the queue, so a later item does not inherit backoff from
        // dropped ones.
        _outgoing.Clear();
        _sendSchedule.Reset();
    }

    private void ReleaseTransfers()
    {
        // Releasing the pairing epoch makes transfers bound to the old device stale. The queue and
        // the file inbox are emptied with it.
        _epochs.ReleasePairing();
        DropOutgoing();
        Files.Reset();
    }

    public void Shutdown()
    {
        // Closes the transfer gate, empties the queue and invalidates the pairing generation, so
        // late completions of any pending await are discarded.
        _epochs.Close();
        DropOutgoing();
        _pairingGeneration = _progress.Invalidate();
    }

    /// <summary>
    /// A volatile read, because background loops read the device that UI-side actions replace.
    /// </summary>
    private PairedDevice? CurrentDevice => Volatile.Read(ref _device);

    /// <summary>
    /// Stale when the scope was cancelled, or when the epochs no longer accept its ticket for the
    /// current device.
    /// </summary>
    private bool StillCurrent(TransferScope scope) =>
        !scope.Token.IsCancellationRequested && _epochs.IsCurrent(scope.Ticket, CurrentDevice);

    private void RequireCurrent(TransferScope scope, CancellationToken linkToken)
    {
        // Throws OperationCanceledException for either token, and TransferReleasedException when
        // the scope was superseded without cancellation.
        linkToken.ThrowIfCancellationRequested();
        scope.Token.ThrowIfCancellationRequested();
        if (!StillCurrent(scope))
            throw new TransferReleasedException();
    }

    public int PairingRemainingSeconds => _progress.RemainingSeconds;

    public bool HasPairingCountdown => PairingRemainingSeconds > 0;

    public bool PollingPaused => _progress.Paused;

    public void ResumePolling()
    {
        // Message and the pause flag update only when the tracker actually resumed.
        if (_progress.Resume())
        {
            Message = null;
            Raise(nameof(PollingPaused));
        }
    }

    private void ReportHalt()
    {
        // A halt reason already in the user's language is shown as is. Any other reason goes
        // through the string table.
        if (_progress.Halt is { } halt)
            Message = halt.AlreadyLocalized ? halt.Reason : Text(halt.Reason);
        Raise(nameof(PollingPaused));
        ResumePollingCommand.RaiseCanExecuteChanged();
        FetchFingerprintCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Codes after which the verification cannot continue, so Classify turns them into Abort.
    /// </summary>
    private static bool IsFatal(string code) =>
        code is "PAIRING_CLOSED"
            or "PAIRING_EXPIRED"
            or "PAIRING_SESSION_EXPIRED"
            or "PAIRING_INVALID_GRANT"
            or "WIFI_PAIRING_BINDING_MISMATCH"
            or "CERTIFICATE_PIN_MISMATCH"
            or "PAIRING_RATE_LIMITED";

    /// <summary>
    /// For example, PAIRING_STATUS_RATE_LIMITED gives RateLimited, PAIRING_EXPIRED gives Abort, and
    /// an unrecognised code gives KeepVisible.
    /// </summary>
    private static PairingOutcome Classify(string code) =>
        code == "PAIRING_STATUS_RATE_LIMITED" ? PairingOutcome.RateLimited
        : IsFatal(code) ? PairingOutcome.Abort
        : PairingOutcome.KeepVisible;

    private void ApplyWindow(PairingBinding binding)
    {
        // A binding without a window leaves the previous deadlines in place.
        if (binding.Window is { } window)
            _progress.SetDeadlines(window.RequestRemainingMs, window.SessionRemainingMs);
        Raise(nameof(PairingRemainingSeconds));
        Raise(nameof(HasPairingCountdown));
    }

    private async Task<TransportEndpoint?> ResolveEndpointAsync(
        PairedDevice? device,
        string? formHost,
        string? typedFingerprint)
    {
        // Reconnecting an existing pairing never needs the form: the host and
        // fingerprint are the ones the pairing stored.
        if (device is not null)
            return device.Endpoint;

        // A typed address is pinned to its certificate before anything else.
        if (ManualEndpointEntry.TryParse(formHost, out var typed, out _,
                _services.AddressPolicy) && typed is not null)
            return await PinAsync(typed, typedFingerprint);

        // Otherwise find the phone, reading its certificate along the way.
        Message = Text("휴대폰을 찾는 중입니다...");
        // Reached only with no stored pairing and no parsable typed host.
        var result = await PhoneBootstrap.ResolveAsync(
            await BrowseAsync(), ReadFingerprintAsync, CancellationToken.None);
        return ApplyBootstrap(result);
    }

    private async Task<TransportEndpoint?> PinAsync(DiscoveryEndpoint address, string? typedFingerprint)
    {
        // A typed fingerprint is used as given, without contacting the phone.
        if (typedFingerprint is not null)
            return new TransportEndpoint(address.Host, address.Port, typedFingerprint);

        // Without a typed fingerprint, a typed connection reads the phone's
        // certificate itself.
        try
        {
            Message = Text("휴대폰의 인증서를 읽는 중입니다...");
            var pinned = await ReadFingerprintAsync(address.Host, address.Port, CancellationToken.None);
            // The fingerprint that was read is shown in the form and marked automatic, so
            // TypedFingerprint does not report it as typed.
            FillFingerprint(pinned);
            return new TransportEndpoint(address.Host, address.Port, pinned);
        }
        catch (TransportFailure exception)
        {
            // A transport failure leaves the endpoint unresolved, and ConnectAsync opens the
            // advanced form.
            Message = Explain(exception.Code, exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Turns a bootstrap outcome into what the form and the user are told. Only a
    /// unanimous answer fills the form; everything else leaves the address field
    /// for the user, and says why.
    /// </summary>
    private TransportEndpoint? ApplyBootstrap(PhoneBootstrapResult result)
    {
        if (result.Status == PhoneBootstrapStatus.Found
            && result.Endpoint is { } endpoint)
        {
            // The form gets host:port, which ManualEndpointEntry parses back on the next connect.
            FillHost($"{endpoint.Host}:{endpoint.Port}");
            FillFingerprint(endpoint.Fingerprint);
            Message = Text("휴대폰을 찾았습니다: {0}. 인증서까지 읽었으니 8자리 번호만 있으면 됩니다.", endpoint.Host);
            return endpoint;
        }

        // Each non-found status sets its own explanation. Ambiguity lists every advertised host so
        // the user can type one.
        Message = result.Status switch
        {
            PhoneBootstrapStatus.AmbiguousDevices =>
                Text("휴대폰이 여러 대 보입니다. 연결할 휴대폰의 주소를 아래에 직접 입력해 주세요: ")
                     + string.Join(", ", (result.Candidates ?? [])
                         .SelectMany(phone => phone.Endpoints)
                         .Select(entry => entry.Host)),
            PhoneBootstrapStatus.FingerprintMismatch =>
                Text("휴대폰이 알린 인증서와 실제 인증서가 다릅니다. 다른 기기가 응답했을 수 있으니 휴대폰 주소를 직접 확인해 주세요."),
            PhoneBootstrapStatus.CertificateUnavailable =>
                Text("같은 휴대폰을 두고 서로 다른 인증서가 광고되고 있습니다. 자동으로 찾지 않고 멈췄습니다. 휴대폰 주소를 직접 입력해 주세요."),
            PhoneBootstrapStatus.Failed =>
                Explain(result.FailureCode ?? "SAME_NETWORK_REQUIRED", Text("찾은 주소로 연결되지 않았습니다. 아래에 주소를 직접 입력해 주세요.")),
            _ => Text("휴대폰을 찾지 못했습니다. 휴대폰 앱에서 클립보드 연결을 시작했는지 확인하거나, 아래에 주소를 직접 입력하세요."),
        };
        // A search that failed or found nothing leaves the address field the only
        // way left, so say so instead of leaving the entry collapsed.
        AdvancedOpen = true;
        return null;
    }

    /// <summary>
    /// Reads the phone's certificate fingerprint under the same address policy used to parse typed
    /// hosts.
    /// </summary>
    private Task<string> ReadFingerprintAsync(string host, int port, CancellationToken cancellationToken) =>
        CertificateProbe.FetchFingerprintAsync(host, port, _services.AddressPolicy, cancellationToken: cancellationToken);

    /// <summary>Absent networking is an ordinary answer here, not an error to show.</summary>
    private async Task<IReadOnlyList<AdvertisedPhone>> BrowseAsync()
    {
        try
        {
            // Browses for four seconds. Any exception yields an empty list, which the bootstrap
            // treats as nothing found.
            return await _services.Discovery.BrowseAsync(TimeSpan.FromSeconds(4));
        }
        catch
        {
            return Array.Empty<AdvertisedPhone>();
        }
    }

    /// <summary>Set by the bootstrap. A user editing the field, or "searching the
    /// phone" landing on nothing, releases a found address — never one the user
    /// typed deliberately.</summary>
    private bool _hostIsAutomatic;

    public string ManualHost
    {
        get => _manualHost;
        set
        {
            if (Set(ref _manualHost, value ?? string.Empty))
            {
                // Any real edit marks the host as typed. FillHost sets the flag back to true right
                // after its assignment.
                _hostIsAutomatic = false;
                RaiseConnectHint();
                RefreshCommands();
            }
        }
    }

    private void FillHost(string host)
    {
        // The setter clears the flag first, so it is set to true only after the assignment.
        ManualHost = host;
        _hostIsAutomatic = true;
    }

    /// <summary>
    /// The address the user typed, or null when the form holds one the
    /// bootstrap filled in or is blank.
    /// </summary>
    private string? TypedHost => _hostIsAutomatic || string.IsNullOrWhiteSpace(_manualHost) ? null : _manualHost;

    public string ManualFingerprint
    {
        get => _manualFingerprint;
        set
        {
            if (Set(ref _manualFingerprint, value ?? string.Empty))
            {
                // Any edit marks the value as typed, so a changed fingerprint is sent when
                // connecting.
                _fingerprintIsAutomatic = false;
                // Newly typed text must be examined again; an unchanging
                // toggle proves nothing about the string it is attached to.
                FingerprintConfirmed = false;
                Raise(nameof(FingerprintDisplay));
                Raise(nameof(HasFingerprintToCheck));
                RaiseConnectHint();
                RefreshCommands();
            }
        }
    }

    private void FillFingerprint(string fingerprint)
    {
        ManualFingerprint = fingerprint;
        // Marked automatic after the setter, which would otherwise leave it false.
        _fingerprintIsAutomatic = true;

        // Raised unconditionally, because setting the same text raises nothing
        // from the setter.
        Raise(nameof(FingerprintDisplay));
        Raise(nameof(HasFingerprintToCheck));
    }

    /// <summary>
    /// The fingerprint a user typed, or null when the field holds one found
    /// moments ago or one that is not well formed.
    /// </summary>
    private string? TypedFingerprint
    {
        get
        {
            // A found value reads as null, so connecting to a typed host reads the certificate
            // from the phone again through PinAsync.
            if (_fingerprintIsAutomatic
                || !CertificateFingerprint.IsWellFormed(NormalisedFingerprint))
                return null;

            return NormalisedFingerprint;
        }
    }

    public bool FingerprintConfirmed
    {
        get => _fingerprintConfirmed;
        set
        {
            if (Set(ref _fingerprintConfirmed, value))
            {
                RaiseConnectHint();
                RefreshCommands();
            }
        }
    }

    public bool AdvancedOpen
    {
        get => _advancedOpen;
        // Opened when discovery or pinning cannot produce an endpoint, and closed after a
        // successful join.
        set => Set(ref _advancedOpen, value);
    }

    /// <summary>
    /// Runs one user action with the window marked busy, and turns its
    /// failure into a message.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        // Message is cleared at the start, so an old outcome never sits next to a new action.
        Busy = true;
        Message = null;
        try
        {
            await work();
        }
        catch (PairingProtocolException exception)
        {
            // Known failure types show a mapped message. Only unexpected ones keep the full
            // exception text for copying.
            Message = Explain(exception.Code, exception.Message);
        }
        catch (BridgeException exception)
        {
            Message = Explain(exception.Code, exception.Message);
        }
        catch (TransportFailure exception)
        {
            Message = Explain(exception.Code, exception.Message);
        }
        catch (Exception exception)
        {
            LastFailure = exception.ToString();
            Message = Text("예상하지 못한 오류가 났습니다. {0}", exception.Message);
        }
        finally
        {
            // Cleared in finally, so commands re-enable even after a failure.
            Busy = false;
        }
    }

    /// <summary>
    /// The details of the last unexpected failure, kept so they can be copied
    /// onto the clipboard with one button. The next one replaces it.
    /// </summary>
    public string? LastFailure
    {
        get => _lastFailure;
        private set
        {
            // The copy command's availability follows this value, so it is raised here.
            if (Set(ref _lastFailure, value))
            {
                Raise(nameof(HasLastFailure));
                CopyFailureCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasLastFailure => !string.IsNullOrEmpty(LastFailure);

    private static string Explain(string code, string fallback)
    {
        // Unrecognised codes fall back to the caller's text, usually the exception message.
        return code switch
        {
            "CERTIFICATE_PIN_MISMATCH"
                => Text("인증서가 저장된 것과 다릅니다. 연결을 중단했습니다."),
            "RECEIVER_APP_START_REQUIRED"
                => Text("휴대폰에서 앱을 열어 주세요."),
            "SAME_NETWORK_REQUIRED"
                => Text("두 기기가 같은 Wi-Fi에 있어야 합니다."),
            "TIMEOUT"
                => Text("휴대폰이 제때 답하지 않았습니다."),
            "CLIPBOARD_TOO_LARGE"
                => Text("복사한 내용이 너무 깁니다. 4,096바이트까지 보낼 수 있습니다."),
            "CLIPBOARD_EMPTY"
                => Text("보낼 텍스트가 클립보드에 없습니다."),
            "CLIPBOARD_IMAGE_TOO_LARGE"
                => Text("이미지가 너무 큽니다. 8MB까지 보낼 수 있습니다."),
            "WIFI_NUMBER_MISMATCH"
                => Text("번호가 맞지 않습니다. 휴대폰 화면을 다시 확인하세요."),
            "PAIRING_INVALID_NUMBER"
                => Text("연결 번호는 8자리입니다."),
            "WIFI_PAIRING_BINDING_MISMATCH"
                => Text("휴대폰이 보낸 확인값이 맞지 않습니다. 연결을 중단했습니다."),
            "PAIRING_COMMIT_UNCONFIRMED"
                => Text("저장은 됐지만 확정하지 못했습니다. 이어서 진행하세요."),
            "RECEIVER_UNAUTHORIZED"
                => Text("승인이 만료된 것 같습니다. 다시 연결해 주세요."),
            "NOT_PAIRED"
                => Text("먼저 휴대폰과 연결해 주세요."),

            "BLUETOOTH_DISABLED"
                => BluetoothStateText(BluetoothLinkState.Disabled),
            "BLUETOOTH_NOT_PAIRED"
                => BluetoothStateText(BluetoothLinkState.NotPaired),
            "BLUETOOTH_UNAVAILABLE"
                => BluetoothStateText(BluetoothLinkState.Unavailable),
            "BLUETOOTH_POWERED_OFF"
                => BluetoothStateText(BluetoothLinkState.PoweredOff),
            "BLUETOOTH_OTHER_PHONE" or "BLUETOOTH_NOT_FOUND"
                => BluetoothStateText(BluetoothLinkState.NotFound),
            "BLUETOOTH_AUTHENTICATION_FAILED"
                => BluetoothStateText(BluetoothLinkState.AuthenticationFailed),
            "BLUETOOTH_BUSY"
                => BluetoothStateText(BluetoothLinkState.Busy),
            "BLUETOOTH_APPROVAL_CHANGED"
                => BluetoothStateText(BluetoothLinkState.ApprovalChanged),
            "BLUETOOTH_DISCONNECTED" or "BLUETOOTH_INVALID_RESPONSE"
                or "BLUETOOTH_TIMEOUT" or "BLUETOOTH_SHUTTING_DOWN"
                => BluetoothStateText(BluetoothLinkState.Failed),

            "FILE_DIGEST_MISMATCH" or "FILE_NOT_SAVED_ON_PHONE"
                => Text("파일이 원본과 달라 저장하지 않았습니다. 다시 시도해 주세요."),
            "FILE_WRITE_FAILED" or "FILE_FOLDER_UNAVAILABLE"
                => Text("저장 폴더에 쓸 수 없습니다. 설정에서 저장 위치를 확인해 주세요."),
            "PHONE_STORAGE_FULL"
                => Text("휴대폰 저장 공간이 부족합니다."),
            "FILE_DELIVERY_UNKNOWN"
                => Text("휴대폰이 받았는지 확인하지 못했습니다. 휴대폰의 다운로드/클립보드잇다 폴더를 확인해 주세요."),
            "FILE_UNSUPPORTED"
                => Text("휴대폰 앱을 최신 버전으로 업데이트하면 파일을 주고받을 수 있습니다."),
            "FILE_NOT_SENDABLE" or "FILE_READ_FAILED" or "FILE_CHANGED"
                => Text("파일을 읽지 못했습니다. 2GB 이하의 파일인지 확인해 주세요."),

            "NETWORK_ERROR"
                => Text("휴대폰과의 연결이 끊겼습니다."),

            _ => fallback,
        };
    }

    private void PublishTrayState()
    {
        // Unpaired wins first, then connected, then disconnected. Any other paired state is
        // Waiting.
        var status = !IsPaired ? TrayStatus.NotConnected
            : IsConnected ? TrayStatus.Connected
            : _connection == ConnectionState.Disconnected ? TrayStatus.Disconnected
            : TrayStatus.Waiting;

        // The same words the footer shows, so the tray cannot drift from the
        // window. A phone is always named.
        string title = IsPaired
            ? $"clipboard-elrato · {DeviceName} · {StatusLabel}"
            : Text("clipboard-elrato · 연결된 기기 없음");

        TrayStateChanged?.Invoke(this, (status, title));
    }

    /// <summary>
    /// The hero frame's shape changes with <see cref="IsConnected"/> and its
    /// headline, detail, chip and card text all move with the mode, so they
    /// are raised together.
    /// </summary>
    private void RaiseHeroState()
    {
        // Called after any change of connection, pairing, busy or transport state.
        Raise(nameof(IsConnected));
        Raise(nameof(LinkLabel));
        Raise(nameof(StatusLabel));
        Raise(nameof(StatusBrush));
        Raise(nameof(Headline));
        Raise(nameof(Detail));
        Raise(nameof(DeviceStatus));
        Raise(nameof(PanelShowsPhone));
        Raise(nameof(PanelSubtitle));
        Raise(nameof(PanelOffersReconnect));
    }

    private void RaisePairingState()
    {
        // Pairing changes also alter the hero text, so RaiseHeroState and RefreshCommands run as
        // part of this.
        Raise(nameof(IsPairing));
        Raise(nameof(ShowConnectSection));
        RaiseConnectHint();
        Raise(nameof(ComparisonFirstLine));
        Raise(nameof(ComparisonSecondLine));
        Raise(nameof(PhoneApproved));
        Raise(nameof(ClientApproved));
        Raise(nameof(PhoneApprovalLabel));
        Raise(nameof(ClientApprovalLabel));
        Raise(nameof(PhoneApprovalBrush));
        Raise(nameof(ClientApprovalBrush));
        Raise(nameof(PairingRemainingSeconds));
        Raise(nameof(HasPairingCountdown));
        Raise(nameof(PollingPaused));
        RaiseHeroState();
        RefreshCommands();
    }

    private void RaiseDeviceState()
    {
        // Pairing and forgetting change the tray title, so the tray is republished here as well.
        Raise(nameof(IsPaired));
        Raise(nameof(ShowConnectSection));
        Raise(nameof(DeviceName));
        RaiseHeroState();
        PublishTrayState();
        RefreshCommands();
    }

    private void RaiseConnectHint()
    {
        Raise(nameof(ConnectHint));
        Raise(nameof(HasConnectHint));
    }

    private void RefreshCommands()
    {
        // OpenReleasePageCommand and CopyFailureCommand are raised where their own conditions
        // change, not here.
        ConnectCommand.RaiseCanExecuteChanged();
        FindPhoneCommand.RaiseCanExecuteChanged();
        FetchFingerprintCommand.RaiseCanExecuteChanged();
        ResumePollingCommand.RaiseCanExecuteChanged();
        ApproveCommand.RaiseCanExecuteChanged();
        CancelPairingCommand.RaiseCanExecuteChanged();
        SendNowCommand.RaiseCanExecuteChanged();
        ReceiveNowCommand.RaiseCanExecuteChanged();
        ForgetCommand.RaiseCanExecuteChanged();
        CheckBluetoothCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// For example, "a b c d e f g h" with skip 4 gives "e f g h". A value with fewer groups gives
    /// a shorter or empty line.
    /// </summary>
    private static string Line(string comparison, int skip) =>
        string.Join(' ', comparison.Split(' ').Skip(skip).Take(4));
}

/// <summary>창의 탭.</summary>
public enum ShellTab { Connection, Settings, Information }
