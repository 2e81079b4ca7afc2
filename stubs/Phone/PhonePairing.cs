// The phone stand-in's pairing: the connection number, the comparison it shows, both approvals, the grant and its commit.
using System.Security.Cryptography;
using System.Text.Json;
using ClipboardElrato.Core.Pairing;

namespace ClipboardElrato.Phone;

public sealed partial class PhoneStandIn
{
    private static readonly TimeSpan RequestWindow = TimeSpan.FromMinutes(2), SessionWindow = TimeSpan.FromMinutes(5);
    /// <summary>Wrong numbers in a row before joins are refused for a minute.</summary>
    private const int WrongNumbersAllowed = 5;

    private sealed class PairingSession(string id, string bindingId)
    {
        public string Id { get; } = id;
        public string BindingId { get; } = bindingId;
        public DateTimeOffset RequestEnds { get; } = DateTimeOffset.UtcNow + RequestWindow;
        public DateTimeOffset SessionEnds { get; } = DateTimeOffset.UtcNow + SessionWindow;
        public bool PhoneApproved, ClientApproved, Committed;
        public string? GrantId, Token;
    }

    private PairingSession? _pairingSession;
    private int _wrongNumbers;
    private DateTimeOffset _joinsRefusedUntil;
    private long _pairingGeneration;

    partial void AddPairing()
    {
        Open("pairing/join", body =>
        {
            string number = RequiredField(body, "connection_number");
            if (number.Length != 8 || !number.All(char.IsAsciiDigit))
                throw new PhoneError("PAIRING_INVALID_NUMBER", "The connection number has 8 digits.");
            if (DateTimeOffset.UtcNow < _joinsRefusedUntil)
                throw new PhoneError("PAIRING_RATE_LIMITED", "Too many wrong numbers; try again later.", 429);
            if (number != ConnectionNumber)
            {
                if (++_wrongNumbers >= WrongNumbersAllowed)
                    (_wrongNumbers, _joinsRefusedUntil) = (0, DateTimeOffset.UtcNow.AddMinutes(1));
                throw new PhoneError("WIFI_NUMBER_MISMATCH", "The connection number does not match.");
            }
            _wrongNumbers = 0;
            string phoneNonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            _pairingSession = new PairingSession(Guid.NewGuid().ToString("N"), PairingBinding.Derive(number, Fingerprint,
                RequiredField(body, "client_device_id"), DeviceId, RequiredField(body, "client_nonce"), phoneNonce));
            return new
            {
                session_id = _pairingSession.Id, phone_device_id = DeviceId, phone_name = Name, phone_nonce = phoneNonce,
                request_remaining_ms = (long)RequestWindow.TotalMilliseconds, session_remaining_ms = (long)SessionWindow.TotalMilliseconds,
            };
        });
        Open("pairing/approve", body =>
        {
            var session = BoundSession(body);
            session.ClientApproved = true;
            return PairingStatus(session);
        });
        Open("pairing/status", body => PairingStatus(PendingSession(body)));
        Open("pairing/complete", body =>
        {
            var session = BoundSession(body);
            if (!session.PhoneApproved || !session.ClientApproved)
                throw new PhoneError("PAIRING_PENDING", "Both sides have not approved yet.", 409);
            if (session.GrantId is null)
            {
                (session.GrantId, session.Token) = (Guid.NewGuid().ToString("N"), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                _pairingGeneration++;
            }
            return new { grant_id = session.GrantId, token = session.Token, pairing_generation = _pairingGeneration, credential_generation = 1L };
        });
        Open("pairing/commit", body =>
        {
            var session = _pairingSession is { Committed: true } done && done.Id == RequiredField(body, "session_id") ? done : PendingSession(body);
            if (session.GrantId is null || session.GrantId != RequiredField(body, "grant_id"))
                throw new PhoneError("PAIRING_INVALID_GRANT", "The phone issued no such grant.");
            session.Committed = true;
            _tokens.Add(session.Token!);
            return new { };
        });
        Open("pairing/cancel", body =>
        {
            if (_pairingSession?.Id == RequiredField(body, "session_id") && !_pairingSession.Committed)
                _pairingSession = null;
            return new { };
        });

        _commands["approve"] = _ =>
        {
            lock (_lock)
            {
                if (_pairingSession is not { Committed: false } session || DateTimeOffset.UtcNow > session.RequestEnds)
                    return "no pairing request";
                session.PhoneApproved = true;
                return "approved";
            }
        };
        _commands["comparison"] = _ =>
        {
            lock (_lock)
                return _pairingSession is { Committed: false } session ? PairingBinding.ComparisonOf(session.BindingId) : "no pairing request";
        };

        void Open(string name, Func<JsonElement, object> answer)
        {
            _open.Add(name);
            _calls[name] = (body, _) =>
            {
                lock (_lock)
                    return Task.FromResult(answer(body));
            };
        }
    }

    /// <summary>The open session the call names, within its windows.</summary>
    private PairingSession PendingSession(JsonElement body)
    {
        if (_pairingSession is not { Committed: false } session || session.Id != RequiredField(body, "session_id"))
            throw new PhoneError("PAIRING_CLOSED", "The phone has no such pairing request.", 404);
        if (DateTimeOffset.UtcNow > session.SessionEnds)
            throw new PhoneError("PAIRING_SESSION_EXPIRED", "The pairing session expired.", 410);
        if (!(session.PhoneApproved && session.ClientApproved) && DateTimeOffset.UtcNow > session.RequestEnds)
            throw new PhoneError("PAIRING_EXPIRED", "The pairing request expired.", 410);
        return session;
    }

    /// <summary>As <see cref="PendingSession"/>, and the PC's binding must be the phone's.</summary>
    private PairingSession BoundSession(JsonElement body)
    {
        var session = PendingSession(body);
        if (RequiredField(body, "binding_id") != session.BindingId)
            throw new PhoneError("WIFI_PAIRING_BINDING_MISMATCH", "The comparison values differ.", 409);
        return session;
    }

    private static object PairingStatus(PairingSession session)
    {
        var now = DateTimeOffset.UtcNow;
        long sessionLeft = (long)(session.SessionEnds - now).TotalMilliseconds;
        bool both = session.PhoneApproved && session.ClientApproved;
        return new
        {
            phone_approved = session.PhoneApproved, client_approved = session.ClientApproved,
            request_remaining_ms = both ? sessionLeft : Math.Min(sessionLeft, (long)(session.RequestEnds - now).TotalMilliseconds),
            session_remaining_ms = sessionLeft,
        };
    }
}
