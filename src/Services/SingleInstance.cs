using System.IO.MemoryMappedFiles;
using System.Text;

namespace ClipboardElrato.App.Services;

/// <summary>
/// 실행 인스턴스.
///
/// 한 세션에서 첫 실행 파일만 기능을 맡는다. 나중 실행 파일은 보여 달라는
/// 요청만 전달한 뒤 끝나거나, 더 새 판이면 실행 중인 사본에게 물러나라 하고
/// 자리를 이어받는다.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    const string MutexName = @"Local\clipboard-elrato.instance";
    const string SignalName = @"Local\clipboard-elrato.show";
    const string VersionName = @"Local\clipboard-elrato.version";
    const int VersionBytes = 64;

    readonly Mutex _mutex;
    readonly EventWaitHandle _signal;
    readonly EventWaitHandle _quit;
    readonly string _suffix;              // 범위 표시 (scope) 는 시험용이라 본체와 숨은 실행 파일이 뒤섞이지 않는다
    MemoryMappedFile? _version;            // 실행 중인 사본이 켤 때 적은 판 번호
    Thread? _listener;
    readonly CancellationTokenSource _stop = new();

    SingleInstance(Mutex mutex, EventWaitHandle signal, EventWaitHandle quit, bool isFirst, string suffix)
    {
        _mutex = mutex;
        _signal = signal;
        _quit = quit;
        _suffix = suffix;
        IsFirst = isFirst;
    }

    /// <summary>이 세션에서 첫 실행 파일.</summary>
    public bool IsFirst { get; private set; }

    /// <summary>보여 달라는 요청이 왔다.</summary>
    public event EventHandler? ShowRequested;

    /// <summary>
    /// 나중 실행 파일이 끝내 달라 했다 — 더 새 판의 사본이 자리를 이어받으려 할 때
    /// 그 자리에서 물러나게 한다.
    /// </summary>
    public event EventHandler? QuitRequested;

    public static SingleInstance Acquire(string? scope = null)
    {
        // 시험 범위는 프로세스 수준 이름에 스며든다. 범위를 주면 이 창만의
        // 이름공간이 생겨, 설치되어 돌아가는 본체와 인스턴스 다툼 없이
        // 그 쪽만 시험할 수 있다.
        string suffix = string.IsNullOrEmpty(scope) ? string.Empty : "." + scope;
        // The calling thread owns the mutex only when this call created it. A later copy gets a
        // handle but no ownership.
        var mutex = new Mutex(true, MutexName + suffix, out bool isFirst);
        // Auto-reset, so each Set wakes one wait and raises ShowRequested once.
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName + suffix);
        var quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitSignalName + suffix);
        return new SingleInstance(mutex, signal, quit, isFirst, suffix);
    }

    /// <summary>
    /// 내가 돌고 있는 판을 알린다. 나중 실행 파일은 이것을 보고 자리를
    /// 이어받을지 정한다.
    /// </summary>
    public void AnnounceVersion(string version)
    {
        if (!IsFirst) return;
        var bytes = Encoding.ASCII.GetBytes(version);
        // At least one zero byte must remain at the end for the reader to find the end. A version
        // of 64 or more bytes is not written at all.
        if (bytes.Length >= VersionBytes) return;

        // The map stays alive while this handle is held, so later copies can open it as long as
        // this copy runs.
        _version ??= MemoryMappedFile.CreateOrOpen(VersionName + _suffix, VersionBytes);
        using var view = _version.CreateViewAccessor(0, VersionBytes);
        // The region is zero-filled first so a shorter version leaves no tail behind. Writing
        // "1.9.0" over "1.10.0" would otherwise read back as "1.9.00".
        view.WriteArray(0, new byte[VersionBytes], 0, VersionBytes);
        view.WriteArray(0, bytes, 0, bytes.Length);
    }

    /// <summary>실행 중인 사본이 알린 판. 아직 없으면 null.</summary>
    public string? RunningVersion()
    {
        try
        {
            using var file = MemoryMappedFile.OpenExisting(VersionName + _suffix, MemoryMappedFileRights.Read);
            using var view = file.CreateViewAccessor(0, VersionBytes, MemoryMappedFileAccess.Read);
            var bytes = new byte[VersionBytes];
            view.ReadArray(0, bytes, 0, VersionBytes);
            // Trailing zeros from the fill are trimmed. A region never written reads back as null.
            var text = Encoding.ASCII.GetString(bytes).TrimEnd('\0');
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// 이 사본이 실행 중인 사본을 끊고 자리를 잡아야 하는가.
    ///
    /// 실행 중인 사본보다 이 사본의 판이 높을 때만 그렇다.
    /// </summary>
    public bool ShouldReplaceRunningCopy(string version)
    {
        // The first copy never replaces itself. An own version that cannot be parsed never
        // replaces anything.
        if (IsFirst) return false;
        if (Core.Support.ReleaseVersion.Parse(version) is not { } ours) return false;

        var running = RunningVersion();
        // 판 번호를 알리도록 고쳐지기 전 사본은 알 길이 없다. 가만히 두면
        // 새 사본이 영원히 자리를 얻지 못하므로, 그런 사본은 바꾼다.
        if (running is null) return true;
        // A running version that cannot be parsed is left in place.
        return Core.Support.ReleaseVersion.Parse(running) is { } theirs && theirs < ours;
    }

    /// <summary>
    /// 실행 중인 사본에게 물러나라 한 뒤 이 사본이 첫 실행 파일이 된다.
    /// 사본이 받지 않아 wait 안에 비우지 못하면 이전 그대로다.
    /// </summary>
    public bool TakeOver(TimeSpan wait)
    {
        if (IsFirst) return true;

        // This wakes the running copy's listener, which raises QuitRequested there. The mutex only
        // comes free once that copy releases it or exits.
        _quit.Set();
        try
        {
            // If the wait times out, IsFirst stays false and nothing changes.
            IsFirst = _mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException)
        {
            // The holder exited without releasing the mutex. Ownership still passes to this
            // thread.
            IsFirst = true;
        }
        // Clears a quit signal no listener consumed, so this copy's own listener does not pick it
        // up later and quit.
        if (IsFirst) _quit.Reset();
        return IsFirst;
    }

    public void ListenForOtherCopies()
    {
        // Only the owner listens, and a second call does nothing.
        if (!IsFirst || _listener is not null) return;

        _listener = new Thread(() =>
        {
            // The order fixes the indexes below. When several handles are signaled, WaitAny
            // returns the lowest index.
            var handles = new WaitHandle[] { _signal, _quit, _stop.Token.WaitHandle };
            while (true)
            {
                int which = WaitHandle.WaitAny(handles);
                // Both events are raised on this listener thread, not the UI thread.
                if (which == 0) ShowRequested?.Invoke(this, EventArgs.Empty);
                else if (which == 1) QuitRequested?.Invoke(this, EventArgs.Empty);
                else break;
            }
        })
        {
            // A background thread does not keep the process alive.
            IsBackground = true,
            Name = "clipboard-elrato-instance",
        };
        _listener.Start();
    }

    /// <summary>끝내 달라는 요청 이름.</summary>
    public const string QuitSignalName = @"Local\clipboard-elrato.quit";

    public void SignalRunningCopy() => _signal.Set();

    /// <summary>실행 중인 사본에게 그만둬 달라 한다. 없으면 말없이 돌아온다.</summary>
    public static void SignalQuit(string? scope = null)
    {
        string suffix = string.IsNullOrEmpty(scope) ? string.Empty : "." + scope;
        // Needs no Acquire. If the event does not exist, no copy is running and nothing is
        // signaled.
        if (EventWaitHandle.TryOpenExisting(QuitSignalName + suffix, out var quit))
        {
            using (quit) quit.Set();
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The join is bounded at one second, so a handler that blocks cannot hold up shutdown
        // forever.
        _listener?.Join(TimeSpan.FromSeconds(1));
        if (IsFirst)
        {
            // ReleaseMutex throws ApplicationException when the calling thread is not the owner.
            // That is ignored so the handles below still close.
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        }
        _mutex.Dispose();
        _signal.Dispose();
        _quit.Dispose();
        _version?.Dispose();
        _stop.Dispose();
    }
}
