using System.Net.Http.Json;

namespace ClipboardElrato.Core.Support;

public enum UpdateState { NotConfigured, UpToDate, Available, Failed }

/// <summary>What an update check found. Version, Package and Page are set when a newer release is Available.</summary>
public sealed record UpdateResult(UpdateState State, string? Version = null, Uri? Package = null, Uri? Page = null)
{
    public static UpdateResult NotConfigured { get; } = new(UpdateState.NotConfigured);
}

/// <summary>Why a downloaded release can or cannot be installed.</summary>
public enum UpdatePreparation { Ready, NotSigned, DownloadFailed, DamagedPackage, OtherPublisher, WrongVersion }

/// <summary>Reads the release feed: JSON <c>{version, package, page}</c> at an absolute https address.</summary>
public static class UpdateFeed
{
    private sealed record Feed(string? Version, string? Package, string? Page);

    /// <summary>The build-time feed address, or null unless it is an absolute https address.</summary>
    public static Uri? ConfiguredAddress(string? configured) =>
        Uri.TryCreate(configured?.Trim(), UriKind.Absolute, out var address) && address.Scheme == Uri.UriSchemeHttps
            ? address
            : null;

    /// <summary>Never throws except on cancellation: any other failure is <see cref="UpdateState.Failed"/>.</summary>
    public static async Task<UpdateResult> CheckAsync(
        Uri? address, string currentVersion, HttpClient client, CancellationToken cancellationToken)
    {
        if (address is null)
            return UpdateResult.NotConfigured;
        try
        {
            using var response = await client.GetAsync(address, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Only a plain x.y.z version is taken: it becomes a folder name later.
            if (await response.Content.ReadFromJsonAsync<Feed>(cancellationToken) is not { Version: { } text } feed
                || ReleaseVersion.Parse(text) is not { } offered)
                return new(UpdateState.Failed);
            return ReleaseVersion.Parse(currentVersion) is { } current && !(offered > current)
                ? new(UpdateState.UpToDate)
                : new(UpdateState.Available, text, ConfiguredAddress(feed.Package), ConfiguredAddress(feed.Page));
        }
        catch (Exception e) when (IsFailure(e, cancellationToken))
        {
            return new(UpdateState.Failed);
        }
    }

    /// <summary>Every exception but the caller's own cancellation (a client timeout is a failure).</summary>
    internal static bool IsFailure(Exception e, CancellationToken cancellationToken) =>
        !(e is OperationCanceledException && cancellationToken.IsCancellationRequested);
}

public static class UpdateDownload
{
    /// <summary>Saves the package to <paramref name="destinationPath"/>; false, not a throw, when that fails.</summary>
    public static async Task<bool> FetchAsync(
        Uri package, string destinationPath, HttpClient client, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetAsync(package, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return false;
            await using var file = File.Create(destinationPath);
            await response.Content.CopyToAsync(file, cancellationToken);
            return true;
        }
        catch (Exception e) when (UpdateFeed.IsFailure(e, cancellationToken))
        {
            return false;
        }
    }
}
