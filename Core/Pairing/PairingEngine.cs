using System.Security.Cryptography;
using ClipboardElrato.Core.Protocol;
using ClipboardElrato.Core.Transport;

namespace ClipboardElrato.Core.Pairing;

/// <summary>Pairs this PC with a phone: join with its number, compare, approve, complete.</summary>
public sealed class PairingEngine(ITransport transport, IPairingStore store, ClientIdentity identity)
{
    private const string CredentialsStored = "credentials_stored";

    private sealed record Joined(string SessionId, string PhoneDeviceId, string PhoneName, string PhoneNonce,
        long RequestRemainingMs, long SessionRemainingMs);
    private sealed record Status(bool PhoneApproved, bool ClientApproved, long RequestRemainingMs, long SessionRemainingMs);
    private sealed record Granted(string GrantId, string Token, long PairingGeneration, long CredentialGeneration);

    /// <summary>Joins the phone's pairing with its 8-digit number, or continues the stored attempt with the same number
    /// (or one past <c>credentials_stored</c>). <paramref name="restart"/> is not used.</summary>
    public async Task<PairingBinding> JoinAsync(string connectionNumber, TransportEndpoint endpoint, bool restart, CancellationToken cancellationToken)
    {
        if (store.LoadAttempt() is { } attempt
            && (attempt.Stage == CredentialsStored || attempt.ConnectionNumber == connectionNumber))
        {
            try
            {
                return await StatusAsync(cancellationToken);
            }
            catch (PairingProtocolException)
            {
                // The phone no longer knows that session: start afresh.
                store.DeleteAttempt();
            }
        }

        string clientNonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var joined = await CallAsync<Joined>(endpoint, "pairing/join", new
        {
            connection_number = connectionNumber,
            client_device_id = identity.DeviceId,
            client_name = identity.DeviceName,
            client_nonce = clientNonce,
        }, cancellationToken);
        string bindingId = PairingBinding.Derive(connectionNumber, endpoint.Fingerprint, identity.DeviceId,
            joined.PhoneDeviceId, clientNonce, joined.PhoneNonce);
        store.SaveAttempt(new PairingAttempt("joined", connectionNumber)
        {
            SessionId = joined.SessionId,
            Endpoint = endpoint,
            PhoneDeviceId = joined.PhoneDeviceId,
            PhoneName = joined.PhoneName,
            BindingId = bindingId,
        });
        return new PairingBinding(PairingBinding.ComparisonOf(bindingId), false, false,
            new PairingWindow(joined.RequestRemainingMs, joined.SessionRemainingMs));
    }

    /// <summary>Records this PC's approval of the comparison.</summary>
    public async Task<PairingBinding> ApproveAsync(CancellationToken cancellationToken)
    {
        var attempt = Current();
        var status = await CallAsync<Status>(attempt.Endpoint!, "pairing/approve",
            new { session_id = attempt.SessionId, binding_id = attempt.BindingId }, cancellationToken);
        return Bind(attempt, status);
    }

    /// <summary>The phone's view of both approvals; past <c>credentials_stored</c> both have approved and the phone is not asked.</summary>
    public async Task<PairingBinding> StatusAsync(CancellationToken cancellationToken = default)
    {
        var attempt = Current();
        if (attempt.Stage == CredentialsStored)
            return new PairingBinding(PairingBinding.ComparisonOf(attempt.BindingId), true, true, null);
        var status = await CallAsync<Status>(attempt.Endpoint!, "pairing/status",
            new { session_id = attempt.SessionId }, cancellationToken);
        return Bind(attempt, status);
    }

    /// <summary>Takes the phone's grant, stores the token, commits, then saves the pairing and drops the attempt.
    /// PAIRING_PENDING until both approved; PAIRING_COMMIT_UNCONFIRMED when the commit got no answer or an unexpected one (the next call continues).</summary>
    public async Task<PairedDevice> CompleteAsync(CancellationToken cancellationToken = default)
    {
        var attempt = Current();
        if (attempt.Stage != CredentialsStored)
        {
            var grant = await CallAsync<Granted>(attempt.Endpoint!, "pairing/complete",
                new { session_id = attempt.SessionId, binding_id = attempt.BindingId }, cancellationToken);
            store.SaveToken(grant.GrantId, grant.Token);
            attempt = attempt with
            {
                Stage = CredentialsStored,
                GrantId = grant.GrantId,
                PairingGeneration = grant.PairingGeneration,
                CredentialGeneration = grant.CredentialGeneration,
            };
            store.SaveAttempt(attempt);
        }

        try
        {
            await CallAsync<object>(attempt.Endpoint!, "pairing/commit",
                new { session_id = attempt.SessionId, grant_id = attempt.GrantId }, cancellationToken);
        }
        catch (PairingProtocolException refused) when (refused.Code is "PAIRING_INVALID_GRANT" or "PAIRING_CLOSED" or "PAIRING_SESSION_EXPIRED")
        {
            // The phone says the grant or session is over: this attempt can never finish.
            store.DeleteAttempt();
            throw;
        }
        catch (Exception failure) when (failure is TransportFailure or PairingProtocolException)
        {
            throw new PairingProtocolException("PAIRING_COMMIT_UNCONFIRMED", failure.Message, failure);
        }

        var endpoint = attempt.Endpoint!;
        var device = new PairedDevice(attempt.PhoneDeviceId, identity.DeviceId, attempt.BindingId, attempt.GrantId!,
            attempt.PairingGeneration, attempt.CredentialGeneration, attempt.PhoneName, endpoint.Host, endpoint.Port, endpoint.Fingerprint);
        store.SavePairing(device);
        store.DeleteAttempt();
        return device;
    }

    /// <summary>Drops the attempt and tells the phone, which may already have forgotten it.</summary>
    public async Task CancelAsync(CancellationToken cancellationToken)
    {
        if (store.LoadAttempt() is not { } attempt)
            return;
        store.DeleteAttempt();
        try
        {
            await CallAsync<object>(attempt.Endpoint!, "pairing/cancel", new { session_id = attempt.SessionId }, cancellationToken);
        }
        catch (Exception exception) when (exception is PairingProtocolException or TransportFailure)
        {
            // The phone's session lapses on its own.
        }
    }

    private PairingAttempt Current() =>
        store.LoadAttempt() ?? throw new InvalidOperationException("No pairing is in progress.");

    private static PairingBinding Bind(PairingAttempt attempt, Status status) =>
        new(PairingBinding.ComparisonOf(attempt.BindingId), status.PhoneApproved, status.ClientApproved,
            new PairingWindow(status.RequestRemainingMs, status.SessionRemainingMs));

    private Task<T> CallAsync<T>(TransportEndpoint endpoint, string name, object body, CancellationToken cancellationToken) =>
        transport.CallAsync<T>(endpoint, name, body, null, (code, message) => new PairingProtocolException(code, message), cancellationToken);
}
