using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClipboardElrato.App.Localization;
using ClipboardElrato.Core.Bridge;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App.ViewModels;

/// Shows the files a paired phone has offered, and offers copied files to the phone.
public sealed class PhoneFileInbox : Observable
{
    /// A copied file of this size or under goes across on its own; anything larger asks
    /// first, because one stray paste should not upload gigabytes without anyone noticing.
    public const long AutomaticBytes = 50L * 1024 * 1024;

    /// How often the offered-file list is refreshed while the Phone tab is open. The screen
    /// calls <see cref="PollIfDueAsync"/> on its own clock; nothing here runs in the
    /// background while another tab is showing.
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    private readonly IPhoneFiles _files;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<string> _notify;
    private readonly Func<string, string, string> _explain;
    /// Offer ids already announced, so the same file not yet taken does not notify on every
    /// poll.
    private readonly HashSet<string> _announced = new();
    private IReadOnlyList<PhoneFileRow> _offers = Array.Empty<PhoneFileRow>();
    private IReadOnlyList<string> _outgoing = Array.Empty<string>();
    private PhoneFileOffer? _receiving;
    private string? _sending;
    private string _note = "";
    private string _saveFolder = "";
    private string? _lastSaved;
    private DateTimeOffset? _lastPoll;
    private bool _polling;
    // Bumped by Reset; a call that no longer matches it belongs to a connection already gone.
    private long _epoch;
    // Bytes moved on the one transfer in flight, as a whole percent; null before the first
    // tick, which is what keeps a short file from flashing "0%".
    private int? _percent;
    // The offer row being received, so its card can show its own bar instead of every card's.
    private PhoneFileRow? _progressRow;
    // Counts transfers, so a tick from one already ended is ignored.
    private long _progressFile;

    public PhoneFileInbox(
        IPhoneFiles files,
        string saveFolder,
        bool askEachTime,
        Func<DateTimeOffset>? now = null,
        Action<string>? notify = null,
        Func<string, string, string>? explain = null)
    {
        _files = files;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _notify = notify ?? (_ => { });
        _explain = explain ?? ((_, fallback) => fallback);
        SaveFolder = saveFolder;
        AskEachTime = askEachTime;
        AcceptAllCommand = new AsyncCommand(
            () => AcceptAllAsync(ChooseFolderIfAsked()),
            () => _offers.Count > 1 && _receiving == null);
        SendOutgoingCommand = new AsyncCommand(
            SendOutgoingAsync,
            () => _outgoing.Count > 0 && _sending == null);
        CancelOutgoingCommand = new RelayCommand(CancelOutgoing, () => _outgoing.Count > 0);
        OpenFolderCommand = new RelayCommand(() => OpenFolder?.Invoke(SaveFolder, _lastSaved));
    }

    public string SaveFolder
    {
        get => _saveFolder;
        set => Set(ref _saveFolder, value);
    }

    /// True when the home screen has "ask where to save" on. The choice then comes from
    /// <see cref="ChooseFolder"/>, which the screen wires to its folder picker.
    public bool AskEachTime { get; set; }

    public Func<string, string?>? ChooseFolder { get; set; }

    /// Opens a received file's folder, selecting the file when one is named.
    public Action<string, string?>? OpenFolder { get; set; }

    public AsyncCommand AcceptAllCommand { get; }
    public AsyncCommand SendOutgoingCommand { get; }
    public RelayCommand CancelOutgoingCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    public IReadOnlyList<PhoneFileRow> Offers
    {
        get => _offers;
        private set { if (Set(ref _offers, value)) { Raise(nameof(ShowAcceptAll)); AcceptAllCommand.RaiseCanExecuteChanged(); } }
    }

    /// Taking everything at once is for a batch of two or more; with one there is nothing
    /// to save the extra clicks for, and the row's own buttons already say so.
    public bool ShowAcceptAll => _offers.Count > 1 && _receiving == null;

    public IReadOnlyList<string> Outgoing
    {
        get => _outgoing;
        private set
        {
            if (!Set(ref _outgoing, value)) return;
            Raise(nameof(HasOutgoing));
            Raise(nameof(OutgoingTitle));
            SendOutgoingCommand.RaiseCanExecuteChanged();
            CancelOutgoingCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasOutgoing => _outgoing.Count > 0;

    public string OutgoingTitle => Text("폰으로 보낼 파일 {0}개", _outgoing.Count);

    /// One sentence saying what happened, for whoever is holding the controls rather than
    /// the phone. Empty while nothing has happened yet.
    public string Note
    {
        get => _note;
        private set { if (Set(ref _note, value)) { Raise(nameof(HasNote)); Raise(nameof(SendingNote)); } }
    }

    public bool HasNote => _note.Length > 0;

    /// Whole percent of the transfer in flight, or null before its first tick.
    public int? Percent
    {
        get => _percent;
        private set
        {
            if (Set(ref _percent, value))
            {
                Raise("HasPercent");
                Raise(nameof(PercentUnknown));
                Raise(nameof(PercentValue));
                Raise(nameof(PercentText));
                Raise(nameof(SendingNote));
            }
            // The row is updated even when the value has not changed, so a row newly attached at
            // null is reset along with the inbox.
            if (_progressRow is not null)
            {
                _progressRow.Percent = value;
            }
        }
    }

    public bool PercentUnknown => _percent is null;

    public double PercentValue => _percent ?? 0;

    public string PercentText => _percent is int value ? $"{value}%" : "";

    /// What is being sent right now: the name and how far along it is.
    public string SendingNote => _note + (_percent is int value ? $" · {value}%" : "");

    public bool IsSending => _sending is not null;

    /// Sending is refused while another send is running.
    public bool CanPickFiles => _sending is null;

    /// True while either direction has a transfer underway, so one cannot start over it.
    public bool IsTransferring => _receiving is not null || _sending is not null;

    /// Refreshes the offer list when it is due. Held back while a file is being received.
    public async Task PollIfDueAsync(CancellationToken cancellationToken = default)
    {
        // A second poll is refused while one is awaiting, and polling waits during a receive,
        // because rebuilding the rows mid-transfer would lose the receiving row's progress.
        if (_polling || _receiving is not null) return;
        var now = _now();
        if (_lastPoll is DateTimeOffset last && now - last < PollInterval) return;
        _polling = true;
        // Stamped before the call, so a failing poll still waits a full interval instead of
        // retrying on every tick of the screen's clock.
        _lastPoll = now;
        var started = _epoch;
        try
        {
            var offers = await _files.OffersAsync(cancellationToken) ?? Array.Empty<PhoneFileOffer>();
            // A Reset while the list was loading means these offers belong to the old connection
            // and are discarded.
            if (started != _epoch) return;
            // The same phone offers them again on every poll, so the rows already shown are
            // carried over rather than rebuilt, and nothing visibly flickers.
            Offers = offers.Select(offer =>
                _offers.FirstOrDefault(row => row.Offer == offer) ?? new PhoneFileRow(offer, this)).ToList();
            // HashSet.Add is true only the first time an id is seen, so each offer notifies once
            // until Reset clears the set.
            foreach (var fresh in offers.Where(offer => _announced.Add(offer.Id)))
            {
                _notify(Text("파일이 왔습니다 · {0} ({1})", fresh.Name, SizeText(fresh.Bytes)));
            }
        }
        // Swallowed because the list is a bonus the Phone tab does not depend on.
        catch (Exception caught) when (caught is BridgeException or TransportFailure) { }
        finally { _polling = false; }
    }

    /// Receives an offered file: into the configured folder, asking for one first when
    /// that setting is on.
    public Task ReceiveAsync(PhoneFileOffer offer)
    {
        var folder = ChooseFolderIfAsked();
        // With ask-each-time on, a cancelled picker returns null and nothing is received; with it
        // off, null falls through to SaveFolder.
        return folder is null && AskEachTime ? Task.CompletedTask : AcceptAsync(offer, folder);
    }

    public async Task AcceptAsync(PhoneFileOffer offer, string? folder = null)
    {
        // Only one receive runs at a time; a second call while one is in flight returns at once
        // rather than queueing, and AcceptAll stops its batch on the file that stays listed.
        if (_receiving is not null) return;
        var target = folder ?? SaveFolder;
        SetReceiving(offer);
        Note = Text("받는 중 · {0} ({1})", offer.Name, SizeText(offer.Bytes));
        // Captured before the await so that a Reset during the transfer makes the result land
        // nowhere: no list change, no note, no notification for a connection already gone.
        var started = _epoch;
        var progress = StartProgress(offer.Bytes, _offers.FirstOrDefault(row => row.Offer.Id == offer.Id));
        try
        {
            var received = await _files.ReceiveAsync(offer.Id, target, progress, CancellationToken.None);
            if (started != _epoch) return;
            // The row is dropped whether the file arrived or the phone no longer had it, since
            // either way there is nothing left to take.
            Offers = _offers.Where(row => row.Offer.Id != offer.Id).ToList();
            if (received is null)
            {
                Note = Text("휴대폰에 더 이상 없는 파일입니다.");
                return;
            }
            _lastSaved = received.Path;
            Note = Text("{0} · Wi-Fi로 받았습니다{1}", Text("파일"), " · " + received.Name);
            _notify(Note);
        }
        catch (Exception caught) when (caught is BridgeException or TransportFailure)
        {
            if (started == _epoch)
            {
                Note = Text("파일을 받지 못했습니다. 다시 받기를 눌러 주세요.") + " " + Explain(caught);
            }
        }
        finally
        {
            // EndProgress comes before clearing the receiving state so a late tick from this
            // transfer finds a new counter and is ignored rather than painting a bar on the next
            // one.
            EndProgress();
            SetReceiving(null);
        }
    }

    public async Task AcceptAllAsync(string? folder = null)
    {
        // A cancelled picker aborts the whole batch before any file is touched.
        if (folder is null && AskEachTime) return;
        var savedBefore = _lastSaved;
        // A snapshot, because each AcceptAsync takes its file off the list as it finishes.
        foreach (var row in _offers.ToList())
        {
            await AcceptAsync(row.Offer, folder);
            // A failure leaves the file on the list, and another attempt at it right away
            // would not do better; the rest of the batch waits for the next chance.
            if (_offers.Any(each => each.Offer.Id == row.Offer.Id)) return;
        }
        // The all-received note appears only when the list emptied and at least one file was
        // saved, not when every offer had already disappeared from the phone.
        if (_offers.Count == 0 && _lastSaved != savedBefore)
        {
            Note = Text("휴대폰 파일을 모두 받았습니다 · {0}", folder ?? SaveFolder);
        }
    }

    /// Removes the file from the offered list without receiving it.
    public async Task DeclineAsync(PhoneFileOffer offer)
    {
        // The file being received cannot be declined out from under its own transfer.
        if (_receiving?.Id == offer.Id) return;
        var started = _epoch;
        try
        {
            await _files.DeclineAsync(offer.Id, CancellationToken.None);
            if (started == _epoch)
            {
                Offers = _offers.Where(row => row.Offer.Id != offer.Id).ToList();
                Note = Text("파일을 받지 않았습니다 · {0}", offer.Name);
            }
        }
        catch (Exception caught) when (caught is BridgeException or TransportFailure)
        {
            if (started == _epoch) Note = Explain(caught);
        }
    }

    /// Files copied on the computer. A single small one goes across Wi-Fi without asking;
    /// anything else is held for a yes after showing the count and size.
    public async Task CopiedFilesAsync(IReadOnlyList<string> paths, bool overWiFi)
    {
        var files = Sendable(paths, overWiFi);
        if (files is null) return;
        // Sizes are read once the files are confirmed to exist; a file removed in between would
        // throw here.
        var total = files.Sum(path => new FileInfo(path).Length);
        // Several files, even small ones, are always held for a yes; only a lone file up to 50 MB
        // goes straight across.
        if (files.Count == 1 && total <= AutomaticBytes)
        {
            await SendAsync(files);
            return;
        }
        Outgoing = files;
        Note = Text("폰으로 보낼까요? 파일 {0}개 · {1}", files.Count, SizeText(total));
        _notify(Note);
    }

    /// Files chosen from the computer go across without asking.
    public async Task ChosenFilesAsync(IReadOnlyList<string> paths, bool overWiFi)
    {
        var files = Sendable(paths, overWiFi);
        if (files is null) return;
        // A chosen send replaces any pending copied batch, so the two never both wait for
        // confirmation.
        Outgoing = Array.Empty<string>();
        await SendAsync(files);
    }

    private List<string>? Sendable(IReadOnlyList<string> paths, bool overWiFi)
    {
        // Folders and missing paths are dropped silently; the folder note appears only when
        // nothing sendable is left.
        var files = paths.Where(File.Exists).ToList();
        if (files.Count == 0)
        {
            if (paths.Any(Directory.Exists)) Note = Text("폴더는 보내지 않습니다. 파일을 골라 복사해 주세요.");
            return null;
        }
        if (!overWiFi)
        {
            Note = Text("파일은 Wi-Fi로 연결됐을 때 폰에 보냅니다.");
            return null;
        }
        return files;
    }

    public async Task SendOutgoingAsync()
    {
        // Taken before clearing, so the list the user agreed to is what is sent even though the
        // pending state empties right away.
        var files = _outgoing;
        Outgoing = Array.Empty<string>();
        await SendAsync(files);
    }

    public void CancelOutgoing()
    {
        Outgoing = Array.Empty<string>();
        Note = "";
    }

    /// Called when the Phone connection ends: what was offered belongs to a connection
    /// that is gone.
    public void Reset()
    {
        // Incrementing the epoch is what makes every transfer and poll already awaiting discard
        // its result instead of writing into the new connection's state.
        _epoch++;
        Offers = Array.Empty<PhoneFileRow>();
        Outgoing = Array.Empty<string>();
        // Clearing the stamp and the announced ids makes the next connection poll at once and
        // announce everything it offers afresh.
        _lastPoll = null;
        _announced.Clear();
    }

    private async Task SendAsync(IReadOnlyList<string> paths)
    {
        // A send already running swallows the new request; those files are not queued.
        if (_sending is not null) return;
        var started = _epoch;
        try
        {
            foreach (var path in paths)
            {
                var name = Path.GetFileName(path);
                SetSending(name);
                try
                {
                    var length = new FileInfo(path).Length;
                    Note = Text("폰으로 보내는 중 · {0} ({1})", name, SizeText(length));
                    var progress = StartProgress(length);
                    var sent = await _files.SendAsync(path, progress, CancellationToken.None);
                    // After a Reset the rest of the batch is abandoned too, not only this file's
                    // note.
                    if (started != _epoch) return;
                    Note = Text("{0} · Wi-Fi로 보냈습니다{1}", Text("파일"), " · " + sent.Name);
                }
                catch (Exception caught) when (
                    caught is BridgeException or TransportFailure or IOException)
                {
                    if (started == _epoch)
                    {
                        Note = Text("파일을 보내지 못했습니다 · {0}", name) + " " + Explain(caught);
                    }
                    // The first failure ends the batch; files after it in the list are not
                    // attempted.
                    return;
                }
                finally
                {
                    EndProgress();
                }
            }
        }
        finally
        {
            SetSending(null);
        }
    }

    /// A fresh bar for one transfer.
    private IProgress<long> StartProgress(long total, PhoneFileRow? row = null)
    {
        // Each transfer gets a new number, and the closure remembers it, which is how Report tells
        // its own ticks from a finished transfer's.
        var file = ++_progressFile;
        Percent = null;
        _progressRow = row;
        return new ProgressReport(done => Report(done, total, file));
    }

    private void EndProgress()
    {
        _progressFile++;
        Percent = null;
        _progressRow = null;
    }

    private void Report(long done, long total, long file)
    {
        // A tick from a transfer that has ended carries an old counter and is dropped; a zero or
        // negative total would divide by zero, so such a file shows no percent at all.
        if (file != _progressFile || total <= 0) return;
        // For example 30 MB done of 120 MB gives 25; clamping keeps a report past the total, or a
        // negative one, within 0 to 100.
        var value = (int)Math.Clamp(done * 100 / total, 0, 100);
        // Only forward movement is shown, so an out-of-order or repeated tick never makes the bar
        // jump back; the first tick of 0 still shows, because null counts as -1.
        if (value > (_percent ?? -1)) Percent = value;
    }

    private string? ChooseFolderIfAsked() => AskEachTime ? ChooseFolder?.Invoke(SaveFolder) : null;

    private void SetReceiving(PhoneFileOffer? offer)
    {
        _receiving = offer;
        foreach (var row in _offers) row.Receiving = row.Offer.Id == offer?.Id;
        Raise(nameof(ShowAcceptAll));
        Raise(nameof(IsTransferring));
        AcceptAllCommand.RaiseCanExecuteChanged();
    }

    private void SetSending(string? name)
    {
        _sending = name;
        Raise(nameof(IsSending));
        Raise(nameof(CanPickFiles));
        Raise(nameof(IsTransferring));
        SendOutgoingCommand.RaiseCanExecuteChanged();
    }

    /// A refusal already says why, with its own wording; anything else the file or the
    /// server raised becomes the same sentence rather than leaking through.
    private string Explain(Exception error) => error switch
    {
        BridgeException bridge => _explain(bridge.Code, bridge.Message),
        TransportFailure failure => _explain(failure.Code, failure.Message),
        _ => _explain("FILE_READ_FAILED", error.Message),
    };

    private static string Text(string korean) => Strings.Instance.Text(korean);
    private static string Text(string korean, params object[] values) => Strings.Instance.Format(korean, values);

    private sealed class ProgressReport : IProgress<long>
    {
        private readonly Action<long> report;
        public ProgressReport(Action<long> report) => this.report = report;
        public void Report(long value) => report(value);
    }

    /// <summary>
    /// Decimal units, 1000 not 1024: 1,500,000 bytes reads as 1.5MB and 52,428,800 (the automatic
    /// limit) as 52.4MB.
    /// </summary>
    public static string SizeText(long bytes) => bytes switch
    {
        < 1000 => Text("{0}바이트", bytes),
        < 1_000_000 => $"{Math.Round(bytes / 1000.0)}KB",
        < 1_000_000_000 => $"{bytes / 1e6:0.#}MB",
        _ => $"{bytes / 1e9:0.##}GB",
    };
}
