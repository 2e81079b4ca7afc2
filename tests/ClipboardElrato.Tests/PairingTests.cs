using ClipboardElrato.Core.Discovery;
using ClipboardElrato.Core.Pairing;
using ClipboardElrato.Core.Protocol;
using ClipboardElrato.Core.Transport;
using ClipboardElrato.Phone;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace ClipboardElrato.Tests;

public sealed class PairingTests
{
    /// <summary>The real transport, except that the first commit gets no answer.</summary>
    private sealed class CommitLost(ITransport inner) : ITransport
    {
        /// <summary>
        /// Set once, by the condition in CallAsync itself. The first pairing/commit call sets it
        /// and throws, and every later call, including a retried commit, goes to the inner
        /// transport. Other call names short-circuit before the flag is touched.
        /// </summary>
        private bool _lost;

        /// <summary>
        /// The TIMEOUT failure leaves the client not knowing whether the phone took the commit.
        /// </summary>
        public Task<T> CallAsync<T>(TransportEndpoint endpoint, string name, object? body, string? token,
            Func<string, string, Exception> refuse, CancellationToken cancellationToken) =>
            name == "pairing/commit" && !_lost && (_lost = true)
                ? throw new TransportFailure("TIMEOUT", "answer", "unknown", "no answer")
                : inner.CallAsync<T>(endpoint, name, body, token, refuse, cancellationToken);

        /// <summary>
        /// Pairing in these tests goes only through CallAsync, so uploads and downloads throw.
        /// </summary>
        public Task<T> UploadAsync<T>(TransportEndpoint endpoint, string name, Stream content, IReadOnlyDictionary<string, string> headers,
            string? token, IProgress<long>? progress, Func<string, string, Exception> refuse, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<HttpResponseMessage> DownloadAsync(TransportEndpoint endpoint, string name, object? body, string? token,
            Func<string, string, Exception> refuse, CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    private static TransportEndpoint EndpointOf(PhoneStandIn phone) => new("127.0.0.1", phone.Port, phone.Fingerprint);

    /// <summary>
    /// Awaits the call, requires a PairingProtocolException, and returns its Code.
    /// </summary>
    private static async Task<string> CodeOf(Func<Task> call) =>
        (await Assert.ThrowsAsync<PairingProtocolException>(call)).Code;

    [Fact]
    public async Task PairsWithThePhoneEndToEnd()
    {
        await using var phone = await PhoneStandIn.StartAsync();
        var store = new MemoryPairingStore();
        var engine = new PairingEngine(new PinnedTransport(AddressPolicy.LocalOrAhead), store, ClientIdentity.Create());
        var none = CancellationToken.None;

        // Joining with the phone's own number gives a comparison equal to the phone's, as eight
        // space-separated groups of four digits. The attempt is stored before any approval.
        var binding = await engine.JoinAsync(phone.ConnectionNumber, EndpointOf(phone), false, none);
        Assert.Equal(phone.Run("comparison"), binding.Comparison);
        Assert.Matches(@"^\d{4}( \d{4}){7}$", binding.Comparison);
        Assert.Equal(phone.ConnectionNumber, store.Attempt?.ConnectionNumber);
        // The join is expected to report a request deadline that is still running.
        Assert.True(binding.Window!.RequestRemainingMs > 0);

        // Client approval alone is not enough: CompleteAsync refuses with PAIRING_PENDING until
        // the phone approves as well.
        binding = await engine.ApproveAsync(none);
        Assert.True(binding.ClientApproved);
        Assert.False(binding.PhoneApproved);
        Assert.Equal("PAIRING_PENDING", await CodeOf(() => engine.CompleteAsync()));

        // The same number continues the attempt instead of starting another.
        var again = await engine.JoinAsync(phone.ConnectionNumber, EndpointOf(phone), false, none);
        // The continued attempt keeps the comparison and the approval already given.
        Assert.Equal((binding.Comparison, true), (again.Comparison, again.ClientApproved));

        Assert.Equal("approved", phone.Run("approve"));
        // After the phone approves, StatusAsync is expected to report both sides approved.
        binding = await engine.StatusAsync();
        Assert.True(binding.PhoneApproved && binding.ClientApproved);

        // Completing stores the device as the pairing, clears the attempt, and keeps a token under
        // the device's grant id. A first pairing gets generation 1.
        var device = await engine.CompleteAsync();
        Assert.Same(device, store.Pairing);
        Assert.Null(store.Attempt);
        Assert.Equal(EndpointOf(phone), device.Endpoint);
        Assert.Equal(phone.DeviceId, device.PhoneDeviceId);
        Assert.Equal(1, device.PairingGeneration);
        Assert.False(string.IsNullOrEmpty(store.LoadToken(device.GrantId)));
    }

    [Fact]
    public async Task AWrongNumberIsRefusedAndLeavesNoAttempt()
    {
        await using var phone = await PhoneStandIn.StartAsync();
        var store = new MemoryPairingStore();
        var engine = new PairingEngine(new PinnedTransport(AddressPolicy.LocalOrAhead), store, ClientIdentity.Create());
        // Adds one and wraps at 100 000 000, so 99999999 becomes 00000000. The wrong number always
        // differs and keeps eight digits.
        string wrong = ((int.Parse(phone.ConnectionNumber) + 1) % 100_000_000).ToString("D8");

        // The phone refuses the mismatched number, and no attempt is kept.
        Assert.Equal("WIFI_NUMBER_MISMATCH", await CodeOf(() => engine.JoinAsync(wrong, EndpointOf(phone), false, default)));
        Assert.Null(store.Attempt);
    }

    [Fact]
    public async Task CancelLeavesNoAttemptOnEitherSide()
    {
        await using var phone = await PhoneStandIn.StartAsync();
        var store = new MemoryPairingStore();
        var engine = new PairingEngine(new PinnedTransport(AddressPolicy.LocalOrAhead), store, ClientIdentity.Create());
        await engine.JoinAsync(phone.ConnectionNumber, EndpointOf(phone), false, default);

        await engine.CancelAsync(default);

        Assert.Null(store.Attempt);
        // After CancelAsync the phone has no request left to approve, as the Run answer shows.
        Assert.Equal("no pairing request", phone.Run("approve"));
    }

    [Fact]
    public async Task UnconfirmedCommitIsContinuedFromTheStoredCredentials()
    {
        await using var phone = await PhoneStandIn.StartAsync();
        var store = new MemoryPairingStore();
        var engine = new PairingEngine(new CommitLost(new PinnedTransport(AddressPolicy.LocalOrAhead)), store, ClientIdentity.Create());
        await engine.JoinAsync(phone.ConnectionNumber, EndpointOf(phone), false, default);
        await engine.ApproveAsync(default);
        phone.Run("approve");

        // The first CompleteAsync loses its commit answer and fails with
        // PAIRING_COMMIT_UNCONFIRMED. The attempt stays at stage credentials_stored, with its
        // grant id and token already saved.
        Assert.Equal("PAIRING_COMMIT_UNCONFIRMED", await CodeOf(() => engine.CompleteAsync()));
        Assert.Equal("credentials_stored", store.Attempt?.Stage);
        Assert.NotNull(store.LoadToken(store.Attempt!.GrantId!));

        // The second CompleteAsync reaches the inner transport and finishes from those stored
        // credentials.
        var device = await engine.CompleteAsync();
        Assert.Same(device, store.Pairing);
        Assert.Null(store.Attempt);
    }

    [Fact]
    public void ProgressKeepsOnePollPerGeneration()
    {
        var progress = new PairingProgress(new FakeTimeProvider());
        // Begin returns a generation, and only one poll may be open at a time.
        long first = progress.Begin();
        Assert.True(progress.TryBeginPoll());
        Assert.False(progress.TryBeginPoll());

        // Invalidate hands out a new generation and makes the old one stale.
        long second = progress.Invalidate();
        Assert.False(progress.IsCurrent(first));
        Assert.True(progress.IsCurrent(second));
        // The stale round still frees the slot.
        progress.EndPoll(first);
        // The slot reopens even though EndPoll got a stale generation, so a round that outlives
        // its generation cannot block polling.
        Assert.True(progress.TryBeginPoll());
    }

    [Fact]
    public void ProgressBacksOffWhenRateLimitedAndPausesWhenUnanswered()
    {
        var time = new FakeTimeProvider();
        var progress = new PairingProgress(time);
        long generation = progress.Begin();

        // RateLimited keeps pairing going but delays polls. The first wait is 5 s. After a second
        // rate limit, polling is still refused at 5 s and opens at 10 s, so the wait doubles.
        Assert.True(progress.RecordStatus(PairingOutcome.RateLimited));
        Assert.False(progress.TryBeginPoll());
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.True(progress.TryBeginPoll());
        progress.EndPoll(generation);
        Assert.True(progress.RecordStatus(PairingOutcome.RateLimited));
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.False(progress.TryBeginPoll());
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.True(progress.TryBeginPoll());
        progress.EndPoll(generation);

        // Four unanswered rounds in a row are tolerated, Continue resets the count, and the fifth
        // in a row returns false, pauses and sets the unanswered halt.
        for (int i = 0; i < 4; i++)
            Assert.True(progress.RecordStatus(PairingOutcome.KeepVisible));
        Assert.True(progress.RecordStatus(PairingOutcome.Continue));
        for (int i = 0; i < 4; i++)
            Assert.True(progress.RecordStatus(PairingOutcome.KeepVisible));
        Assert.False(progress.RecordStatus(PairingOutcome.KeepVisible));
        Assert.True(progress.Paused);
        Assert.Equal(new PairingHalt("휴대폰이 응답하지 않아 연결을 멈췄습니다.", false), progress.Halt);
        Assert.False(progress.TryBeginPoll());

        // Resume clears the halt and reopens polling; a second Resume with nothing paused returns
        // false.
        Assert.True(progress.Resume());
        Assert.False(progress.Resume());
        Assert.Null(progress.Halt);
        Assert.True(progress.TryBeginPoll());

        // After Stop, a completion outcome and Resume are both refused.
        progress.Stop("stopped", true);
        Assert.False(progress.RecordCompletion(PairingOutcome.Abort));
        Assert.False(progress.Resume());
    }

    [Fact]
    public void ProgressCountsDownToTheNearerDeadlineThenHalts()
    {
        var time = new FakeTimeProvider();
        var progress = new PairingProgress(time);
        progress.Begin();
        // Before SetDeadlines there is no countdown, so RemainingSeconds is 0.
        Assert.Equal(0, progress.RemainingSeconds);

        // Of 300 000 ms and 90 000 ms the nearer deadline wins, giving 90 s. At 89.5 s, 0.5 s
        // remain and the count shows 1, so it rounds up, and polling is still allowed.
        progress.SetDeadlines(300_000, 90_000);
        Assert.Equal(90, progress.RemainingSeconds);
        time.Advance(TimeSpan.FromSeconds(89.5));
        Assert.Equal(1, progress.RemainingSeconds);
        Assert.True(progress.TryBeginPoll());
        progress.EndPoll(0);

        time.Advance(TimeSpan.FromSeconds(0.5));
        // At 90 s the count reaches 0, polls are refused and the expiry halt is set.
        Assert.Equal(0, progress.RemainingSeconds);
        Assert.False(progress.TryBeginPoll());
        Assert.Equal(new PairingHalt("연결 요청이 만료되었습니다. 다시 연결해 주세요.", false), progress.Halt);
    }

    [Fact]
    public void IdentityIsACanonicalUuidAndASafeName()
    {
        var identity = ClientIdentity.Create();
        // The DeviceId must pass the canonical UUID check, which rejects the uppercase form and
        // the empty string.
        Assert.True(DiscoveryAdvertisement.IsCanonicalUuid(identity.DeviceId));
        Assert.False(DiscoveryAdvertisement.IsCanonicalUuid(identity.DeviceId.ToUpperInvariant()));
        Assert.False(DiscoveryAdvertisement.IsCanonicalUuid(""));

        // Tab, NUL and U+200B are dropped and spaces are collapsed and trimmed. A name with
        // nothing left, such as a lone bell character, falls back to the given default, and long
        // names are cut to 64 characters.
        Assert.Equal("Desk PC", DeviceName.Sanitize("  Desk\t\u0000\u200b  PC ", "Windows PC"));
        Assert.Equal("Windows PC", DeviceName.Sanitize(" \u0007 ", "Windows PC"));
        Assert.Equal(64, DeviceName.Sanitize(new string('x', 80), "Windows PC").Length);
    }
}
