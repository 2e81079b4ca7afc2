using ClipboardElrato.Core.Pairing;

namespace ClipboardElrato.App.Services;

/// <summary>
/// 쌍 하나를 가리키는 값. 쌍의 네 식별자에 갱신 세대를 더해 옛 판을
/// 새 판과 가른다.
/// </summary>
public readonly record struct PairingStamp(
    string Phone,
    string Client,
    string Binding,
    string Grant,
    long PairingGeneration,
    long CredentialGeneration)
{
    public static PairingStamp Of(PairedDevice device) => new(
        device.PhoneDeviceId, device.ClientDeviceId, device.BindingId, device.GrantId,
        device.PairingGeneration, device.CredentialGeneration);

    /// <summary>
    /// A null device never matches. Record equality compares all six fields, so a bump in either
    /// generation makes an older stamp stale.
    /// </summary>
    public bool Matches(PairedDevice device) => device is not null && this == Of(device);
}

/// <summary>
/// 전송을 시작할 때 잰 계기 판. 끝났을 때 판이 이어 가던 판이 아니면
/// 갈 곳이 지워진 것이다.
/// </summary>
public sealed record TransferTicket(
    TransferKind Kind,
    PairingStamp Pairing,
    long PairingEpoch,
    long DirectionEpoch,
    long RouteEpoch);

/// <summary>
/// 전송 하나의 시작 때 잰 판과 취소 토큰을 함께 쥐는 손잡이.
/// </summary>
public sealed class TransferScope : IDisposable
{
    readonly CancellationTokenSource _linked;

    internal TransferScope(TransferTicket ticket, CancellationTokenSource linked)
    {
        Ticket = ticket;
        _linked = linked;
    }

    public TransferTicket Ticket { get; }
    public CancellationToken Token => _linked.Token;

    public void Dispose() => _linked.Dispose();
}

/// <summary>
/// 쌍, 자동 보내기, 자동 받기, 경로 네 흐름의 계기 판.
///
/// 흐름을 놓으면 그 판을 올려 앞서 시작한 전송이 더는 현재가 아니게 한다.
/// 자동 받기와 검사 (check) 전송은 흐름을 놓을 때 취소도 된다.
/// </summary>
public sealed class TransferEpochs
{
    readonly object _lock = new();
    readonly CancellationTokenSource _lifetime = new();

    long _pairing;
    long _automaticSend;
    long _automaticReceiveEpoch;
    long _route;

    // 자동 받기 전송을 한꺼번에 끊는 원천. 받기 방향을 놓을 때마다 새로 만든다.
    CancellationTokenSource _automaticReceive = new();

    /// <summary>
    /// Swapped for a new source on each route or pairing release, so only checks that began earlier
    /// are canceled.
    /// </summary>
    CancellationTokenSource _checks = new();
    bool _closed;

    public bool Closed { get { lock (_lock) return _closed; } }

    /// <summary>닫혔거나 기기가 없으면 null 이다.</summary>
    public TransferScope? Begin(
        TransferKind kind,
        PairedDevice device,
        CancellationToken outer = default)
    {
        lock (_lock)
        {
            if (_closed || device is null) return null;
            // Kinds other than automatic send and receive get 0, which IsCurrent never compares.
            long direction = kind switch
            {
                TransferKind.AutomaticSend => _automaticSend,
                TransferKind.AutomaticReceive => _automaticReceiveEpoch,
                _ => 0,
            };
            var ticket = new TransferTicket(kind, PairingStamp.Of(device), _pairing, direction, _route);
            CancellationTokenSource linked;
            // Links to the receive source as it stands now. A later release renews it, so scopes
            // begun afterwards are unaffected.
            if (kind == TransferKind.AutomaticReceive)
                linked = CancellationTokenSource.CreateLinkedTokenSource(outer, _lifetime.Token, _automaticReceive.Token);
            else if (kind == TransferKind.Check)
                linked = CancellationTokenSource.CreateLinkedTokenSource(outer, _lifetime.Token, _checks.Token);
            else
                linked = CancellationTokenSource.CreateLinkedTokenSource(outer, _lifetime.Token);
            return new TransferScope(ticket, linked);
        }
    }

    public bool IsCurrent(TransferTicket ticket, PairedDevice device)
    {
        lock (_lock)
        {
            // Every kind must still match the pairing epoch and the device stamp.
            if (_closed || ticket.PairingEpoch != _pairing || !ticket.Pairing.Matches(device)) return false;
            return ticket.Kind switch
            {
                TransferKind.AutomaticSend => ticket.DirectionEpoch == _automaticSend,
                TransferKind.AutomaticReceive => ticket.DirectionEpoch == _automaticReceiveEpoch,
                TransferKind.Check => ticket.RouteEpoch == _route,
                _ => true,
            };
        }
    }

    /// <summary>쌍이 바뀌었거나 지워졌다. 해당 쌍의 모든 경로를 버린다.</summary>
    public void ReleasePairing()
    {
        CancellationTokenSource receive, checks;
        lock (_lock)
        {
            _pairing++;
            _automaticSend++;
            _route++;
            // Old sources are swapped under the lock but canceled outside it, so token callbacks
            // never run while the lock is held.
            receive = RenewAutomaticReceiveLocked();
            checks = RenewChecksLocked();
        }
        receive.Cancel(); checks.Cancel();
    }

    public void ReleaseAutomaticSend()
    {
        // Automatic send has no cancel source. Sends in flight keep running and only fail
        // IsCurrent.
        lock (_lock) { _automaticSend++; }
    }

    public void ReleaseAutomaticReceive()
    {
        CancellationTokenSource receive;
        lock (_lock) { receive = RenewAutomaticReceiveLocked(); }
        receive.Cancel();
    }

    public void ReleaseRoute()
    {
        CancellationTokenSource checks;
        lock (_lock) { _route++; checks = RenewChecksLocked(); }
        checks.Cancel();
    }

    public void Close()
    {
        CancellationTokenSource receive;
        lock (_lock)
        {
            _closed = true;
            _pairing++;
            _automaticSend++;
            _route++;
            receive = RenewAutomaticReceiveLocked();
        }
        // _lifetime is linked into every scope, so all open transfers, checks included, are
        // canceled.
        _lifetime.Cancel();
        receive.Cancel();
    }

    CancellationTokenSource RenewChecksLocked()
    {
        var old = _checks;
        _checks = new();
        return old;
    }

    CancellationTokenSource RenewAutomaticReceiveLocked()
    {
        // The epoch and the source change together under the caller's lock.
        _automaticReceiveEpoch++;
        var old = _automaticReceive;
        _automaticReceive = new();
        return old;
    }
}

/// <summary>What a transfer ticket is for.</summary>
public enum TransferKind { Check, ManualSend, ManualReceive, Report, AutomaticReceive, AutomaticSend }
