/*
 * Exercises UpdateService against a local HTTP server that serves a version manifest and, on any
 * other path, the program's own assembly as the package. CheckAsync reads the manifest and returns
 * an update only for a higher version; DownloadAsync stores the package after checking its
 * SHA-256. The first test then runs the download in installer mode and checks it replaces a target
 * file and keeps the old one beside it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ScreenSnipNext.Tests;

public sealed class UpdateTests
{
    // The package is the built program, so installing it runs the installer as a download does.
    private static readonly byte[] Package = File.ReadAllBytes(typeof(UpdateService).Assembly.Location);

    [Fact]
    public async Task HigherVersionDownloadsAPackageThatInstallsItselfFromItsFolder()
    {
        using var server = new ManifestServer("9.9.9", Sha256(Package));
        var update = await UpdateService.CheckAsync(server.ManifestUri);

        Assert.NotNull(update);
        Assert.Equal(new Version(9, 9, 9), update!.Version);
        // The manifest's relative url is resolved against the manifest's address, so the package
        // comes from the same server.
        Assert.Equal(new Uri(server.ManifestUri, "ScreenSnipNext.exe"), update.Package.Url);
        var path = await UpdateService.DownloadAsync(update);
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"update-test-{Guid.NewGuid():N}")).FullName;
        var target = Path.Combine(folder, "ScreenSnipNext.exe");
        File.WriteAllText(target, "MZ old build");
        try
        {
            // Started as UpdateInstaller.Start starts it, alone in the updates folder, with the id of
            // a tray that is about to exit.
            using var tray = Process.Start("sleep", "1");
            // The arguments are installer mode, the process id to wait for and the file to
            // replace.
            using var installer = Process.Start(new ProcessStartInfo(path, $"--apply-update {tray.Id} \"{target}\"") { UseShellExecute = true })!;

            Assert.True(installer.WaitForExit(60000), "the installer never finished");
            Assert.Equal(Package, File.ReadAllBytes(target));
            Assert.Equal("MZ old build", File.ReadAllText(target + ".previous"));
        }
        finally
        {
            File.Delete(path);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task WrongSha256ThrowsAndLeavesNoFile()
    {
        // The digest is well formed but does not match the package, so the download must fail its
        // check.
        using var server = new ManifestServer("9.9.8", new string('0', 64));
        var update = await UpdateService.CheckAsync(server.ManifestUri);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(update!));
        Assert.Contains("校验失败", error.Message);
        var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenSnipNext", "updates");
        // Any file left under this version's name in the updates folder, even a partial one, fails
        // the test.
        Assert.Empty(Directory.GetFiles(updates, "ScreenSnipNext-9.9.8-*"));
    }

    [Fact]
    public async Task RunningVersionYieldsNull()
    {
        using var server = new ManifestServer(UpdateService.CurrentVersion.ToString(), Sha256(Package));
        Assert.Null(await UpdateService.CheckAsync(server.ManifestUri));
    }

    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        // Lowercase hex, two characters per byte, 64 in all, the form the manifest carries.
        return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
    }

    /// <summary>Serves version.json and, for any other path, the package on a free loopback port.</summary>
    private sealed class ManifestServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        internal ManifestServer(string version, string sha256)
        {
            // Binding to port 0 lets the OS choose a free port, which is read back and released
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            ManifestUri = new Uri($"http://127.0.0.1:{port}/version.json");
            // Both package keys name the same file, so the test does not depend on the host's size.
            var download = $"{{\"url\": \"ScreenSnipNext.exe\", \"sha256\": \"{sha256}\", \"size\": {Package.Length}}}";
            var manifest = Encoding.UTF8.GetBytes(
                $"{{\"version\": \"{version}\", \"publishedAt\": \"2026-12-01\", \"notes\": [\"更稳定\"], " +
                $"\"downloads\": {{\"lightweight\": {download}, \"portable\": {download}}}}}");
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var body = context.Request.Url!.AbsolutePath == "/version.json" ? manifest : Package;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        internal Uri ManifestUri { get; }

        /// <summary>
        /// Closing the listener ends the serving loop and frees the port.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
