/*
 * Checks a JSON manifest for a newer release, downloads the matching package into the user's local
 * application data folder, verifies its byte size and SHA-256 hash, and hands it to a
 * self-replacing installer. CheckAsync has to run before DownloadAsync, because the download
 * trusts the URL, size and hash that the check returned. The downloaded executable is started with
 * the current process id and executable path. When it runs with those arguments, TryRun waits for
 * the old process to exit, backs up the old executable, copies itself over it and relaunches it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace ScreenSnipNext;

internal static class UpdateService
{
    // SCREENSNIPNEXT_UPDATE_MANIFEST points the check at another server, e.g. a local one for tries.
    private static readonly Uri ManifestUri = new(Environment.GetEnvironmentVariable("SCREENSNIPNEXT_UPDATE_MANIFEST") ?? "https://updates.example/screensnipnext/version.json");
    /// <summary>
    /// One client is reused for manifest and package requests. Its user agent is built from
    /// CurrentVersion once, when the class initialises.
    /// </summary>
    private static readonly HttpClient Client = CreateHttpClient();

    /// <summary>
    /// Recomputed through reflection on every read, not cached.
    /// </summary>
    internal static Version CurrentVersion => ReadCurrentVersion();

    internal static async Task<UpdateInfo?> CheckAsync(CancellationToken cancellationToken = default)
    {
        return await CheckAsync(ManifestUri, cancellationToken);
    }

    /// <summary>
    /// Returns null when the remote version is not newer, and throws InvalidDataException for a
    /// missing version or download entry. Version comparison counts parts, so a manifest "1.2"
    /// (build -1) is lower than a current 1.2.0 and yields null.
    /// </summary>
    internal static async Task<UpdateInfo?> CheckAsync(Uri manifestUri, CancellationToken cancellationToken = default)
    {
        using var response = await Client.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        if (!root.TryGetProperty("version", out var versionElement) ||
            !Version.TryParse(versionElement.GetString(), out var remoteVersion))
        {
            throw new InvalidDataException("更新清单缺少有效版本号。");
        }

        if (remoteVersion <= CurrentVersion)
        {
            return null;
        }

        // The manifest's downloads object must hold a key for each package flavour, chosen by
        // executable size.
        var package = IsPortableBuild() ? "portable" : "lightweight";
        Uri? packageUrl = null;
        // Each of url, sha256 and an integer size is required. The url resolves against the
        // manifest address, so a relative "pkg.exe" points next to version.json.
        if (!root.TryGetProperty("downloads", out var downloads) ||
            !downloads.TryGetProperty(package, out var selectedPackage) ||
            !selectedPackage.TryGetProperty("url", out var urlElement) ||
            !selectedPackage.TryGetProperty("sha256", out var shaElement) ||
            !selectedPackage.TryGetProperty("size", out var sizeElement) ||
            !sizeElement.TryGetInt64(out var size) ||
            !Uri.TryCreate(manifestUri, urlElement.GetString(), out packageUrl))
        {
            throw new InvalidDataException("更新清单缺少当前版本的下载信息。");
        }

        // Notes are read only when they form an array. Null and blank entries are dropped.
        var notes = root.TryGetProperty("notes", out var notesElement) && notesElement.ValueKind == JsonValueKind.Array
            ? notesElement.EnumerateArray().Select(item => item.GetString()).Where(item => !string.IsNullOrWhiteSpace(item)).Cast<string>().ToArray()
            : [];
        return new UpdateInfo(
            remoteVersion,
            root.TryGetProperty("publishedAt", out var publishedElement) ? publishedElement.GetString() ?? string.Empty : string.Empty,
            notes,
            new UpdatePackageInfo(packageUrl, shaElement.GetString() ?? string.Empty, size));
    }

    internal static async Task<string> DownloadAsync(
        UpdateInfo update,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenSnipNext", "updates");
        Directory.CreateDirectory(root);
        // The Guid suffix keeps repeated downloads of the same version apart. CreateNew would
        // otherwise throw on an existing file.
        var updatePath = Path.Combine(root, $"ScreenSnipNext-{update.Version}-{Guid.NewGuid():N}.exe");

        using var response = await Client.GetAsync(update.Package.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Falls back to the manifest size when no Content-Length is sent. Progress is a 0–1
        // fraction: 40 MiB of 80 MiB reports 0.5.
        var total = response.Content.Headers.ContentLength ?? update.Package.Size;
        using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new FileStream(updatePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        var buffer = new byte[81920];
        long read = 0;
        int bytes;
        while ((bytes = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, bytes), cancellationToken);
            read += bytes;
            if (total > 0)
            {
                progress?.Report((double)read / total);
            }
        }

        // The stream is flushed and closed before measuring and hashing. It was opened with
        // FileShare.None, so File.OpenRead would fail while it is still open.
        await output.FlushAsync(cancellationToken);
        output.Close();

        var actualSize = new FileInfo(updatePath).Length;
        // The size is checked first, so a truncated download is rejected without hashing it. Both
        // failures delete the file before throwing.
        if (actualSize != update.Package.Size)
        {
            File.Delete(updatePath);
            throw new InvalidDataException($"更新文件大小不一致。应为 {update.Package.Size} 字节，实际为 {actualSize} 字节。");
        }

        string hash;
        using (var file = File.OpenRead(updatePath))
        {
            // ToHexString produces uppercase hex, so the comparison below ignores case to accept a
            // lowercase manifest hash.
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
        }

        if (!hash.Equals(update.Package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(updatePath);
            throw new InvalidDataException("更新文件校验失败，已删除下载内容。");
        }

        return updatePath;
    }

    /// <summary>
    /// The current process keeps running. The launched installer waits up to 30 seconds for it to
    /// exit before overwriting its executable.
    /// </summary>
    internal static void StartInstaller(string updatePath)
    {
        UpdateInstaller.Start(updatePath);
    }

    /// <summary>
    /// Prefers the informational version without build metadata, so "2.3.1+abc" becomes 2.3.1. A
    /// suffix such as "-beta" fails parsing and falls back to the assembly version, then to 1.0.
    /// </summary>
    private static Version ReadCurrentVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational) &&
            Version.TryParse(informational.Split('+', 2)[0], out var informationalVersion))
        {
            return informationalVersion;
        }

        return assembly.GetName().Version ?? new Version(1, 0);
    }

    private static bool IsPortableBuild()
    {
        try
        {
            // Executables over 50 MiB (52,428,800 bytes) count as the portable build. If the size
            // can't be read, the portable build is assumed.
            return new FileInfo(Application.ExecutablePath).Length > 50L * 1024 * 1024;
        }
        catch
        {
            return true;
        }
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"ScreenSnipNext/{CurrentVersion}");
        return client;
    }
}

/// <summary>
/// Runs inside the freshly downloaded executable and replaces the installed one with it, using the
/// arguments that Start passes.
/// </summary>
internal static class UpdateInstaller
{
    private const string ArgumentName = "--apply-update";

    /// <summary>
    /// Expects [--apply-update, parentPid, targetPath]. Returns false only when args are not this
    /// command, so normal startup continues. It returns true after any update attempt, whether it
    /// succeeded or failed.
    /// </summary>
    internal static bool TryRun(string[] args)
    {
        if (args.Length < 3 || !string.Equals(args[0], ArgumentName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!int.TryParse(args[1], out var parentProcessId))
        {
            MessageBox.Show("更新参数无效。", "ScreenSnipNext", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return true;
        }

        // Only a target with an .exe extension is accepted, compared ignoring case.
        var targetPath = Path.GetFullPath(args[2]);
        if (!string.Equals(Path.GetExtension(targetPath), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("更新目标不是有效的 EXE 文件。", "ScreenSnipNext", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return true;
        }

        try
        {
            try
            {
                // GetProcessById throws ArgumentException when the parent has already exited,
                // which is ignored. After 30 seconds the copy proceeds anyway.
                using var parent = Process.GetProcessById(parentProcessId);
                parent.WaitForExit(30000);
            }
            catch (ArgumentException)
            {
            }

            Thread.Sleep(500);
            // The running executable is the downloaded, verified package.
            var updatePath = Application.ExecutablePath;
            // The backup sits beside the target, e.g. app.exe becomes app.exe.previous, and it
            // overwrites any earlier backup.
            var backupPath = targetPath + ".previous";
            try
            {
                if (File.Exists(targetPath))
                {
                    File.Copy(targetPath, backupPath, overwrite: true);
                }
            }
            catch
            {
                // A rollback copy is useful but should not block applying the verified update.
            }

            Exception? copyError = null;
            // Up to 12 attempts, 250 ms apart (about 3 seconds), allow for a target that is still
            // locked. A success clears the last error and stops.
            for (var attempt = 0; attempt < 12; attempt++)
            {
                try
                {
                    File.Copy(updatePath, targetPath, overwrite: true);
                    copyError = null;
                    break;
                }
                catch (Exception error)
                {
                    copyError = error;
                    Thread.Sleep(250);
                }
            }

            if (copyError is not null)
            {
                // The last copy error goes to the shared failure handler below.
                throw copyError;
            }

            Process.Start(new ProcessStartInfo(targetPath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(targetPath)
            });
        }
        catch (Exception error)
        {
            // A CopyFileW failure can still leave a complete EXE path behind. Launch it as a last
            // recovery attempt, then report the failure.
            try
            {
                if (File.Exists(targetPath))
                {
                    Process.Start(new ProcessStartInfo(targetPath)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(targetPath)
                    });
                }
            }
            catch
            {
            }

            // The message includes the exception text and suggests downloading the latest version
            // manually.
            MessageBox.Show(
                $"自动更新失败。\n\n{error.Message}\n\n可重新从官网下载最新版。",
                "ScreenSnipNext",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        return true;
    }

    internal static void Start(string updatePath)
    {
        var startInfo = new ProcessStartInfo(updatePath)
        {
            UseShellExecute = true
        };
        // Each argument is a separate ArgumentList entry, so a target path containing spaces
        // reaches TryRun as one argument.
        startInfo.ArgumentList.Add(ArgumentName);
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add(Application.ExecutablePath);
        Process.Start(startInfo);
    }
}

/// <summary>
/// Sha256 is a hex digest and Size is the exact byte length that DownloadAsync requires.
/// </summary>
internal sealed record UpdatePackageInfo(Uri Url, string Sha256, long Size);

/// <summary>
/// PublishedAt is the manifest's raw string, or empty when absent.
/// </summary>
internal sealed record UpdateInfo(Version Version, string PublishedAt, IReadOnlyList<string> Notes, UpdatePackageInfo Package);
