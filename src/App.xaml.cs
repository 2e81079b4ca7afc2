using System.Diagnostics;
using System.Windows;
using ClipboardElrato.App.Localization;
using ClipboardElrato.App.Services;
using ClipboardElrato.App.ViewModels;
using ClipboardElrato.App.Views;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App;

/// <summary>
/// 시스템 트레이에 사는 앱. 화면으로 점령하지 않고 트레이와 우리가 그리는 패널로 동작한다.
/// </summary>
public partial class App : Application
{
    /// <summary>시작 프로그램으로 실행됐음을 나타낸다. 시작과 함께 창을 띄우지 않는 데 쓴다.</summary>
    public const string StartupArgument = "--startup";

    private SingleInstance? _instance;
    private AppServices? _services;
    private ShellViewModel? _model;
    private TrayIcon? _tray;
    private FlyoutWindow? _window;
    private TrayPanel? _panel;
    private System.Windows.Threading.DispatcherTimer? _heartbeat;
    private NetworkChanges? _network;
    private ThemeSwitcher? _theme;
    private CancellationTokenSource? _loops;

    /// <summary>실행을 시작한다.</summary>
    /// <param name="e">실행 인수.</param>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // 두 번째 실행은 설치 파일을 다시 펼친다. 그러니 새로 실행한 쪽을 살리고, 이미 돌던 창은 내가 닫는다.
        // 다만 새것이 옛것보다 앞선 버전일 때만 그렇다. 예전 실행 파일이 하는 업데이트와 이름이 같은데,
        // 그것마저 받으면 새로 짠 것이 옛것에 밀리는 일이 생긴다.
        _instance = SingleInstance.Acquire();
        // A second launch replaces the running copy only when it is a newer version and the old
        // copy exits within 15 seconds. In every other case it signals the running copy and quits.
        if (!_instance.IsFirst)
        {
            if (!_instance.ShouldReplaceRunningCopy(AppServices.AppVersion) ||
                !_instance.TakeOver(TimeSpan.FromSeconds(15)))
            {
                _instance.SignalRunningCopy();
                // The handle is released and cleared here, so OnExit, which Shutdown still
                // triggers, does not dispose it again.
                _instance.Dispose();
                _instance = null;
                // OnExit also runs on this early path, with the services, model and tray still
                // null. This is why OnExit null-checks every field.
                Shutdown();
                return;
            }
        }

        // The version is announced only once this copy owns the instance, so a later launch
        // compares itself against it.
        _instance.AnnounceVersion(AppServices.AppVersion);

        _services = new AppServices();

        // 설정에 적힌 언어로 화면 글을 고른다.
        Strings.Instance.Use(_services.Settings.Language);

        // 앱과 기기가 빛 따로 등록정보 따로여도 바로 지금의 테마를 입는다.
        _theme = new ThemeSwitcher(this);
        _theme.Apply(_services.Settings.Theme);

        _model = new ShellViewModel(_services);
        _window = new FlyoutWindow(_model);

        // 폴더 고르기에는 창이 필요하다 — 어느 창 앞에 띄우는지 알려 줘야 포커스가 제대로 간다.
        _model.Files.ChooseFolder = start =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = start, Multiselect = false };
            return dialog.ShowDialog(_window) == true ? dialog.FolderName : null;
        };

        // 파일 탐색기를 연다. 단 받아 온 파일이면 그 파일을 고른 채로 띄운다.
        _model.Files.OpenFolder = (folder, selected) =>
        {
            // The file is selected only if it exists and sits directly in the folder. The
            // comparison ignores case and a trailing backslash: folder "C:\Down\" with
            // "C:\Down\a.png" selects a.png.
            bool received = selected is not null && File.Exists(selected) &&
                            string.Equals(Path.GetDirectoryName(selected), folder.TrimEnd('\\'),
                                StringComparison.OrdinalIgnoreCase);
            try
            {
                Process.Start(new ProcessStartInfo(
                    "explorer.exe",
                    received ? "/select,\"" + selected + "\"" : $"\"{folder}\"")
                {
                    UseShellExecute = true,
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // 탐색기가 못 켜질 일은 거의 없다 — 그래도 예외가 새지는 않게 둔다.
            }
        };

        // 설정에서 테마를 바꾸면 곧바로 새 테마를 입힌다.
        _model.SettingsChanged += (_, settings) => _theme.Apply(settings.Theme);

        // '시스템 테마 따르기'에서 시스템 빛이 바뀌면 글로벌 테마를 다시 입혀서 설정된 글로벌 테마를 따른다.
        _services.SystemTheme.SystemThemeChanged += (_, _) =>
            Dispatcher.Invoke(() => _theme.Apply(_services.Settings.Theme));
        _tray = new TrayIcon(AppServices.AssetDirectory);
        _tray.Activated += (_, _) => _window.Toggle();

        _panel = new TrayPanel(_model);
        _panel.OpenWindowRequested += (_, settings) =>
        {
            if (settings) _model.IsSettingsTab = true; else _model.IsConnectionTab = true;
            _window.ShowNearTray();
        };

        // The panel is queued on the dispatcher instead of being shown inside the tray callback.
        _tray.MenuRequested += (_, _) => Dispatcher.BeginInvoke(() => _panel.ShowNearTray());
        _tray.Show(TrayStatus.Idle, "clipboard-elrato");
        _model.TrayStateChanged += (_, state) => _tray.Show(state.Status, state.Title);
        _model.NotificationRequested += (_, notice) => _tray.Notify(notice.Title, notice.Body);
        _services.ClipboardChanged += OnClipboardChanged;

        // 연결 상태는 5초마다 확인한다.
        _heartbeat = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The handler is async void, so a tick can start a new check while the previous one is
        // still awaiting.
        _heartbeat.Tick += async (_, _) => await _model.CheckConnectionAsync();
        _heartbeat.Start();

        _network = new NetworkChanges();
        _network.Changed += (_, _) => Dispatcher.BeginInvoke(() => _model.NetworkChangedAsync());

        _loops = new CancellationTokenSource();
        // These loops are not awaited. Each runs until _loops is cancelled in OnExit.
        RunAutomaticReceiveAsync(_model, _loops.Token);
        _model.RunAutomaticSendingAsync(_loops.Token);
        RunPairingPollAsync(_model, _loops.Token);
        _model.NoteStartedVersion();
        _model.RunAutomaticUpdatesAsync(_loops.Token);

        _instance.ShowRequested += (_, _) => Dispatcher.Invoke(() => _window.ShowNearTray());

        // 새로 켜진 쪽이 받아 둔 업데이트를 조용히 설치하려 닫기를 보낸다.
        _instance.QuitRequested += (_, _) => Dispatcher.BeginInvoke(() => Shutdown());
        // Listening starts only after the show and quit handlers are attached, so no request
        // arrives with nobody subscribed.
        _instance.ListenForOtherCopies();

        // --startup 은 로그온 때 실행되는 바로가기가 붙인다. 그때는 트레이에만 조용히 남고 창을 띄우지 않는다.
        if (!e.Args.Contains(StartupArgument, StringComparer.OrdinalIgnoreCase))
            _window.ShowNearTray();

        // The first check runs now instead of waiting 5 seconds for the first tick.
        _model.CheckConnectionAsync();
    }

    /// <summary>클립보드가 바뀌면, 자동 보내기가 켜져 있고 짝이 맺어져 있을 때 새 내용을 보낼 줄에 올린다.</summary>
    /// <param name="sender">보낸 이.</param>
    /// <param name="e">인수.</param>
    private void OnClipboardChanged(object? sender, EventArgs e)
    {
        // The clipboard event can arrive outside the startup-to-exit window, and then the fields
        // are null.
        if (_services is null || _model is null || !_model.AutoSend || !_model.IsPaired)
        {
            return;
        }

        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // 묶인 파일은 글로 받지 않는다 — 경로 글을 실으면 PC 안에서만 통하는 자료가 섞이고 원본은 옮겨지지 않는다.
                var files = _services.LocalClipboard.ReadFileDrop();
                // Files are checked first, then text, then an image. Only the first kind found is
                // sent.
                if (files is { Count: > 0 })
                {
                    _ = _model.CopiedFilesAsync(files);
                    return;
                }

                var text = _services.LocalClipboard.ReadText();
                // Whitespace-only text is skipped and falls through to the image check.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    _model.QueueForSending(text);
                    return;
                }

                var image = _services.LocalClipboard.ReadImagePng();
                if (image is not null)
                {
                    _model.QueueForSending(image);
                }
            }
            catch (Exception)
            {
                // 클립보드는 다른 프로그램이 잠근 채 돌려주지 않는 일이 있다. 한 번 거른 것이지 앱을 세울 일은 아니다.
            }
        });
    }

    /// <summary>설정한 주기로 연결된 기기에서 새 글을 받아 온다.</summary>
    /// <param name="model">받아 온 글을 쌓을 곳.</param>
    /// <param name="cancellationToken">앱이 끝날 때 멈추는 표지.</param>
    private static async Task RunAutomaticReceiveAsync(ShellViewModel model, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // While receiving is stopped, the loop wakes every 30 seconds only to re-check. A
                // zero delay polls back to back.
                var delay = model.AutomaticReceiveStopped ? TimeSpan.FromSeconds(30) : model.AutomaticReceiveDelay;
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, cancellationToken);
                }

                // 자동 받기가 멈춰 있는 동안은 받지 않고 다시 기다린다.
                if (model.AutomaticReceiveStopped)
                {
                    continue;
                }

                var result = await model.ReceiveAutomaticallyOnceAsync(cancellationToken);
                model.RecordAutomaticReceive(result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the delay or from the receive call ends the loop. It is not
                // recorded as a failure.
                break;
            }
            catch (Exception)
            {
                // 한 번 못 받았다고 그 다음을 끊지 않는다.
                model.RecordAutomaticReceive(ReceiveOutcome.Unreachable);
            }
        }
    }

    /// <summary>짝 맺기가 진행되는 동안 1.2초마다 답을 묻는다.</summary>
    /// <param name="model">잇는 코드를 쥔 그릇.</param>
    /// <param name="cancellationToken">앱이 끝날 때 멈추는 표지.</param>
    private static async Task RunPairingPollAsync(ShellViewModel model, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // 기다리는 사이에 앱이 끝나면 즉시 빠져나가야 한다(외곽 try에서 OperationCanceledException으로 처리).
                await Task.Delay(TimeSpan.FromMilliseconds(1200), cancellationToken);

                // 짝 맺기 중일 때만 묻는다.
                if (model.IsPairing)
                {
                    // The poll is awaited, so polls never overlap. The next 1.2-second wait starts
                    // after the reply.
                    await model.PollPairingAsync();
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // 다음 차례에 다시 묻는다.
            }
        }
    }

    /// <summary>실행을 마치며 열린 파일과 클립보드 받아쓰기를 닫는다.</summary>
    /// <param name="e">종료 인수.</param>
    protected override void OnExit(ExitEventArgs e)
    {
        // The loops are cancelled before the model shuts down, so no loop uses it afterwards. The
        // token source is disposed last.
        _loops?.Cancel();
        _heartbeat?.Stop();
        _network?.Dispose();
        _model?.Shutdown();
        if (_services is not null)
        {
            // The handler is unhooked before the services are disposed, so no late clipboard event
            // reaches this handler once the services are gone.
            _services.ClipboardChanged -= OnClipboardChanged;
        }

        _tray?.Dispose();
        _services?.Dispose();
        _instance?.Dispose();
        _loops?.Dispose();
        base.OnExit(e);
    }
}
