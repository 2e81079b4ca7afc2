using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ClipboardElrato.Core.Support;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.App.Services;

/// <summary>A downloaded release that has been unpacked and authenticated, ready to install.</summary>
public sealed record PreparedUpdate(string Version, string Stage);

/// <summary>
/// Downloads a release, proves it came from the publisher this build was signed for, and unpacks it where the existing
/// installer can take it from.
/// </summary>
public sealed class AutomaticUpdate
{
    /// <summary>
    /// An absolute path under the system folder, so the interpreter is not looked up through PATH.
    /// </summary>
    private static readonly string PowerShell = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        "WindowsPowerShell", "v1.0", "powershell.exe");

    private readonly string _workRoot;
    private readonly string? _publisher;
    private readonly string? _installRoot;
    private readonly Func<string, string, SignatureVerdict> _verify;
    private readonly Func<ProcessStartInfo, bool> _start;
    private readonly Func<HttpClient> _client;

    public AutomaticUpdate(
        string workRoot,
        string? publisher,
        string? installRoot,
        Func<string, string, SignatureVerdict>? verify = null,
        Func<ProcessStartInfo, bool>? start = null,
        Func<HttpClient>? client = null)
    {
        _workRoot = workRoot;
        // A blank publisher counts as none, which makes CanInstall false.
        _publisher = string.IsNullOrWhiteSpace(publisher) ? null : publisher;
        _installRoot = installRoot;
        // By default a signature only passes with a trusted chain, not merely a matching name.
        _verify = verify ?? ((path, expected) => Authenticode.Check(path, expected, requireTrustedChain: true));
        _start = start ?? (info => Process.Start(info) is not null);
        // A new client for each download, disposed after it. Redirects are off, and 10 minutes
        // allows for a large package.
        _client = client ?? (() => new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(10),
        });
    }

    /// <summary>The publisher this build trusts. Absent on a development build, so nothing here installs.</summary>
    public static string? CompiledPublisher =>
        typeof(AutomaticUpdate).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "UpdatePublisher")?.Value is { Length: > 0 } value
            ? value
            : null;

    /// <summary>
    /// The installation to replace, when this build runs from one.
    /// </summary>
    public static string? InstalledRoot()
    {
        // BaseDirectory ends with a separator. Without the trim, GetFileName would return "" and
        // never match.
        string directory = AppContext.BaseDirectory.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(Path.GetFileName(directory), "clipboard-elrato", StringComparison.OrdinalIgnoreCase)
            ? directory
            : null;
    }

    /// <summary>Whether an installation exists to receive a download at all.</summary>
    public bool CanInstall => _publisher is not null && _installRoot is not null;

    /// <summary>
    /// Fetches and authenticates the release a check has just reported.
    /// <b>Nothing is installed</b> even when it returns <see cref="UpdatePreparation.Ready"/>: taking the prepared
    /// release is a separate, deliberate step.
    /// </summary>
    public async Task<(UpdatePreparation Outcome, PreparedUpdate? Prepared)> PrepareAsync(
        UpdateResult result, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A missing install target, package or version all report NotSigned.
        if (!CanInstall || result.Package is not { } package || result.Version is not { } version)
        {
            return (UpdatePreparation.NotSigned, null);
        }

        string folder = Path.Combine(_workRoot, version);
        // Clears any earlier attempt at the same version. If the delete fails, leftovers make the
        // extraction below refuse to overwrite, and the package is reported as damaged.
        TryDelete(folder);
        Directory.CreateDirectory(folder);
        string zip = Path.Combine(folder, "package.zip");
        using (HttpClient client = _client())
        {
            if (!await UpdateDownload.FetchAsync(package, zip, client, cancellationToken))
            {
                return (UpdatePreparation.DownloadFailed, null);
            }
        }

        string stage = Path.Combine(folder, "stage");
        if (!TryUnpack(zip, stage))
        {
            return (UpdatePreparation.DamagedPackage, null);
        }
        string executable = Path.Combine(stage, "app", "clipboard-elrato.exe");
        string installer = Path.Combine(stage, "install.ps1");
        if (!File.Exists(executable) || !File.Exists(installer))
        {
            return (UpdatePreparation.DamagedPackage, null);
        }

        // Both, not the executable alone: the installer is what acts with the user's rights.
        foreach (string file in new[] { executable, installer })
        {
            // _publisher is non-null here because CanInstall was checked above.
            if (_verify(file, _publisher!) is var verdict && verdict != SignatureVerdict.Trusted)
            {
                // Any verdict other than Trusted or Unsigned is reported as OtherPublisher.
                return (verdict == SignatureVerdict.Unsigned
                    ? UpdatePreparation.NotSigned
                    : UpdatePreparation.OtherPublisher, null);
            }
        }

        // Build metadata after '+' is ignored: "1.4.2+abc" is compared as "1.4.2". A missing
        // ProductVersion never matches.
        if (FileVersionInfo.GetVersionInfo(executable).ProductVersion?.Split('+')[0] != version)
        {
            return (UpdatePreparation.WrongVersion, null);
        }

        return (UpdatePreparation.Ready, new PreparedUpdate(version, stage));
    }

    /// <summary>
    /// Starts the installer the prepared release ships and reports whether it is running.
    /// </summary>
    public bool Install(PreparedUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (!CanInstall)
        {
            return false;
        }

        // ArgumentList is used only with UseShellExecute off. Each item is passed as one argument,
        // even with spaces in the path.
        ProcessStartInfo info = new(PowerShell)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = update.Stage,
        };
        foreach (string argument in new[]
        {
            "-NoProfile", "-ExecutionPolicy", "Bypass", "-File",
            Path.Combine(update.Stage, "install.ps1"), "-Quiet", "-Launch", "-InstallRoot", _installRoot!,
        })
        {
            info.ArgumentList.Add(argument);
        }
        try
        {
            // Not awaited: the installer replaces this very process, so waiting would wait for nothing.
            return _start(info);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Discards staged releases.</summary>
    public void CleanUp() => TryDelete(_workRoot);

    private static bool TryUnpack(string zip, string stage)
    {
        try
        {
            TryDelete(stage);
            // Every entry is contained within the stage: an archive is never trusted to choose where it lands.
            string root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            using ZipArchive archive = ZipFile.OpenRead(zip);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // GetFullPath resolves ".." segments. A rooted entry name replaces root in Combine
                // and then fails the check.
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    // One escaping entry rejects the whole archive. Files already extracted stay
                    // until the next TryDelete.
                    return false;
                }
                // Names ending in a separator are directory entries and carry no data.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // overwrite is false, so a duplicate entry name throws IOException and the package
                // counts as damaged.
                entry.ExtractToFile(target, overwrite: false);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Best effort: a locked or denied folder is left in place without an error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
