/*
 * Tests the update path without a network: UpdateFeed reads a JSON feed through an HttpClient
 * whose handler answers in-process, and AutomaticUpdate downloads the offered package, unpacks it
 * under a work directory and runs a signature callback on its files. Packages are zips built in
 * memory whose executable entry is a copy of a managed assembly, so the staged file's
 * ProductVersion can be compared with the offered version. Each test instance owns a fresh
 * temporary directory, removed in Dispose. The last tests cover ReleaseVersion ordering and
 * parsing and PurchaseReminder's per-day counting.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using ClipboardElrato.App.Services;
using ClipboardElrato.Core.Support;
using ClipboardElrato.Platform.System;
using Xunit;

namespace ClipboardElrato.Tests;

public sealed class UpdateTests : IDisposable
{
    private static readonly Uri Feed = new("https://updates.test/feed.json");
    private static readonly Uri Package = new("https://updates.test/clipboard-elrato.zip");
    private readonly string _root = Directory.CreateTempSubdirectory("elrato-update").FullName;

    /// <summary>
    /// Removes everything a test staged, including the work directory AutomaticUpdate writes into.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    // Serves the feed and the package in-process: no network.
    private sealed class Served(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Checking the token before answering lets a pre-cancelled token fail the request,
            // which the cancellation test relies on.
            token.ThrowIfCancellationRequested();
            return Task.FromResult(answer(request));
        }
    }

    private static HttpClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer) => new(new Served(answer));

    private static HttpResponseMessage Ok(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json) };

    private static Task<UpdateResult> Check(string current, Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        UpdateFeed.CheckAsync(Feed, current, Client(answer), CancellationToken.None);

    [Fact]
    public async Task Check_reads_the_served_feed()
    {
        // With no feed address the shared NotConfigured instance is returned.
        Assert.Same(UpdateResult.NotConfigured,
            await UpdateFeed.CheckAsync(null, "1.0.0", Client(_ => Ok("{}")), CancellationToken.None));
        // Versions compare part by part as numbers: 1.10.0 is newer than 1.9.0 though it sorts
        // earlier as text, so a running 1.10.0 is UpToDate against a 1.9.0 feed; an equal version
        // is UpToDate too.
        Assert.Equal(UpdateState.UpToDate, (await Check("1.10.0", _ => Ok("""{"version":"1.9.0"}"""))).State);
        Assert.Equal(UpdateState.UpToDate, (await Check("1.9.0", _ => Ok("""{"version":"1.9.0"}"""))).State);

        // A newer version yields Available carrying the version, package address and notes page
        // from the feed.
        var found = await Check("1.9.0",
            _ => Ok($$"""{"version":"1.10.0","package":"{{Package}}","page":"https://updates.test/notes"}"""));
        Assert.Equal(new UpdateResult(UpdateState.Available, "1.10.0", Package, new Uri("https://updates.test/notes")), found);
    }

    [Fact]
    public async Task Check_reports_failures_without_throwing_but_honours_cancel()
    {
        // A server error, a non-JSON body, a feed without a version, a version with trailing
        // characters, an unreachable host and a client timeout all become Failed instead of
        // throwing.
        Func<HttpRequestMessage, HttpResponseMessage>[] answers =
        [
            _ => new(HttpStatusCode.InternalServerError),
            _ => Ok("<html>"),
            _ => Ok("{}"),
            _ => Ok("""{"version":"2.0.0/../x"}"""),
            _ => throw new HttpRequestException("unreachable"),
            _ => throw new TaskCanceledException("client timeout"),
        ];
        foreach (var answer in answers)
            Assert.Equal(UpdateState.Failed, (await Check("1.0.0", answer)).State);

        // A TaskCanceledException from the client counts as a failure, but a cancelled caller
        // token propagates as an exception.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            UpdateFeed.CheckAsync(Feed, "1.0.0", Client(_ => Ok("{}")), new CancellationToken(true)));
    }

    [Fact]
    public void Only_an_absolute_https_address_is_configured()
    {
        // Surrounding spaces are trimmed; plain http, a relative address, empty and null all give
        // null.
        Assert.Equal(Feed, UpdateFeed.ConfiguredAddress(" https://updates.test/feed.json "));
        foreach (var text in new[] { null, "", "http://updates.test/feed.json", "updates.test/feed.json" })
            Assert.Null(UpdateFeed.ConfiguredAddress(text));
    }

    // A managed assembly stands in for the executable: its ProductVersion is readable on any OS.
    private static readonly string Executable = typeof(UpdateFeed).Assembly.Location;
    /// <summary>
    /// Build metadata after "+" is dropped so the value has the plain form a feed version takes.
    /// </summary>
    private static readonly string ExecutableVersion =
        FileVersionInfo.GetVersionInfo(Executable).ProductVersion!.Split('+')[0];

    /// <summary>
    /// Each entry is closed by its own using before the next is created, since a ZipArchive in
    /// Create mode allows one open entry at a time; the archive is disposed before ToArray so the
    /// central directory is written and the zip is readable.
    /// </summary>
    private static byte[] Zip(params string[] names)
    {
        using var bytes = new MemoryStream();
        using (var archive = new ZipArchive(bytes, ZipArchiveMode.Create))
        {
            foreach (var name in names)
            {
                using var entry = archive.CreateEntry(name).Open();
                // Only .exe entries get the assembly's bytes and so a readable version; other
                // entries hold short text.
                if (name.EndsWith(".exe"))
                    using (var exe = File.OpenRead(Executable)) exe.CopyTo(entry);
                else
                    entry.Write("# signed"u8);
            }
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// The executable under app/ plus install.ps1 at the top level; a zip lacking install.ps1
    /// counts as damaged.
    /// </summary>
    private static readonly byte[] Good = Zip("app/clipboard-elrato.exe", "install.ps1");

    private async Task<(UpdatePreparation, PreparedUpdate?)> Prepare(
        UpdateResult result, byte[]? package, SignatureVerdict verdict = SignatureVerdict.Trusted, List<string>? seen = null)
    {
        // The verify callback records each file name with the expected publisher and returns the
        // chosen verdict; the client serves the package only at the package address, so a null
        // package turns the download into a 404.
        var update = new AutomaticUpdate(Path.Combine(_root, "work"), "CN=Elrato", _root,
            verify: (path, publisher) =>
            {
                seen?.Add($"{Path.GetFileName(path)} {publisher}");
                return verdict;
            },
            client: () => Client(request => package is not null && request.RequestUri == Package
                ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(package) }
                : new(HttpStatusCode.NotFound)));
        return await update.PrepareAsync(result);
    }

    private static UpdateResult Offer(string version) => new(UpdateState.Available, version, Package);

    [Fact]
    public async Task Prepare_stages_a_good_package_from_the_served_feed()
    {
        // The feed offers exactly the executable's own version, so the staged exe matches the
        // offer.
        var result = await Check("0.0.1", _ => Ok($$"""{"version":"{{ExecutableVersion}}","package":"{{Package}}"}"""));
        var seen = new List<string>();

        var (outcome, prepared) = await Prepare(result, Good, seen: seen);

        Assert.Equal(UpdatePreparation.Ready, outcome);
        Assert.Equal(ExecutableVersion, prepared!.Version);
        // Both staged files are verified against the configured publisher, the executable first.
        Assert.Equal(["clipboard-elrato.exe CN=Elrato", "install.ps1 CN=Elrato"], seen);
    }

    [Fact]
    public async Task Prepare_refuses_bad_packages()
    {
        // A missing package is a failed download; non-zip bytes or a zip without install.ps1 are
        // damaged; an offer whose version differs from the staged executable's is WrongVersion;
        // each non-trusted verdict maps to its own outcome.
        Assert.Equal(UpdatePreparation.DownloadFailed, (await Prepare(Offer(ExecutableVersion), null)).Item1);
        Assert.Equal(UpdatePreparation.DamagedPackage, (await Prepare(Offer(ExecutableVersion), "not a zip"u8.ToArray())).Item1);
        Assert.Equal(UpdatePreparation.DamagedPackage,
            (await Prepare(Offer(ExecutableVersion), Zip("app/clipboard-elrato.exe"))).Item1);
        Assert.Equal(UpdatePreparation.WrongVersion, (await Prepare(Offer("99.0.0"), Good)).Item1);
        Assert.Equal(UpdatePreparation.OtherPublisher,
            (await Prepare(Offer(ExecutableVersion), Good, SignatureVerdict.OtherPublisher)).Item1);
        Assert.Equal(UpdatePreparation.NotSigned,
            (await Prepare(Offer(ExecutableVersion), Good, SignatureVerdict.Unsigned)).Item1);
    }

    [Fact]
    public async Task Prepare_refuses_an_entry_that_escapes_the_stage()
    {
        // The third entry's name climbs out of the extraction directory, so the whole package is
        // rejected as damaged.
        var package = Zip("app/clipboard-elrato.exe", "install.ps1", "../escaped.ps1");

        Assert.Equal(UpdatePreparation.DamagedPackage, (await Prepare(Offer(ExecutableVersion), package)).Item1);
        Assert.False(File.Exists(Path.Combine(_root, "work", ExecutableVersion, "escaped.ps1")));
    }

    [Fact]
    public void A_later_copy_replaces_only_an_older_running_copy()
    {
        // SingleInstance.ShouldReplaceRunningCopy: Parse(running) is { } theirs && theirs < ours.
        static bool Replaces(string ours, string running) =>
            ReleaseVersion.Parse(running) is { } theirs && theirs < ReleaseVersion.Parse(ours)!;

        // Only a strictly older running copy is replaced, never an equal or newer one.
        Assert.True(Replaces("1.10.0", "1.9.0"));
        Assert.False(Replaces("1.9.0", "1.10.0"));
        Assert.False(Replaces("1.9.0", "1.9.0"));
        // Parse rejects two or four parts, a prerelease suffix, a prefix, a leading space, a minus
        // sign and an empty part.
        foreach (var text in new[] { "", "1.2", "1.2.3.4", "1.2.3-beta", "v1.2.3", " 1.2.3", "1.-2.3", "1..3" })
            Assert.Null(ReleaseVersion.Parse(text));
    }

    [Fact]
    public void Reminder_counts_each_arrival_once_a_day()
    {
        var reminder = new PurchaseReminder();
        // Today reduces the timestamp to a DateOnly; the assert below shows it keeps the
        // timestamp's own calendar day at 23:30.
        var late = PurchaseReminder.Today(new DateTimeOffset(2025, 3, 1, 23, 30, 0, TimeSpan.FromHours(9)));
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();

        // Recording the same arrival twice on one day counts once, and a second Guid adds one, for
        // 2.
        reminder.Record(first, late);
        reminder.Record(first, late);
        reminder.Record(second, late);
        Assert.Equal(new DateOnly(2025, 3, 1), late);
        Assert.Equal(2, reminder.Count);

        // A record on the next day starts a fresh count, so only that arrival counts.
        reminder.Record(first, late.AddDays(1));
        Assert.Equal(1, reminder.Count);
    }
}
