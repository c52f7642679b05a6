/*
 * Tests LauncherUpdater against a TestServer that serves a version file and an in-memory client
 * zip. Each test gets its own temporary install folder, which Dispose deletes. The tests cover the
 * version check, installing from the zip while keeping player folders, the refusals for a bad
 * archive, an unset URL and a running client, repair, and the choice of renderer executable.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace OTLauncher.Tests;

public sealed class LauncherUpdaterTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly LauncherConfig _config;
    private readonly LauncherUpdater _updater;

    public LauncherUpdaterTests()
    {
        // A Guid in the folder name keeps parallel or repeated runs from sharing an install.
        _config = new LauncherConfig
        {
            InstallFolder = Path.Combine(Path.GetTempPath(), "otlauncher-" + Guid.NewGuid().ToString("N")),
            RemoteVersionUrl = _server.Add("launcher/version.txt", "v1.1\n"),
            ClientZipUrl = _server.Add("launcher/client.zip", Zip(
                ("otclient_gl.exe", "gl"),
                ("version.txt", "v1.1"),
                ("conf/hotkeys.otml", "server"),
                ("data/minimap/map.bin", "server")))
        };
        _updater = new LauncherUpdater(_config);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("v1.0", true)]
    [InlineData("V1.1", false)]
    public async Task CheckForUpdateAsync_ComparesRemoteVersionWithInstalledOne(string? installed, bool needsUpdate)
    {
        // With installed null no version file exists, which must count as needing an update;
        // "V1.1" against the served "v1.1\n" must not, so the comparison ignores case and the
        // trailing newline.
        if (installed is not null)
        {
            Directory.CreateDirectory(_config.InstallPath);
            File.WriteAllText(_config.LocalVersionPath, installed);
        }

        var check = await _updater.CheckForUpdateAsync(CancellationToken.None);

        Assert.Equal(needsUpdate, check.NeedsUpdate);
        // The newline is expected to be trimmed from the reported remote version.
        Assert.Equal("v1.1", check.RemoteVersion);
        // A successful check reports an empty warning, not null.
        Assert.Equal("", check.Warning);
    }

    [Fact]
    public async Task CheckForUpdateAsync_WarnsWhenVersionUrlIsNotHttp()
    {
        // A non-HTTP address is treated as unset and gives a warning instead of an exception.
        _config.RemoteVersionUrl = "ftp://localhost/version.txt";

        var check = await _updater.CheckForUpdateAsync(CancellationToken.None);

        Assert.False(check.NeedsUpdate);
        Assert.Equal("URL de version.txt nao configurada.", check.Warning);
    }

    [Fact]
    public async Task DownloadAndInstallAsync_InstallsClientAndLeavesPlayerFolders()
    {
        // A player's own hotkeys file is written first, so the test can show the install does not
        // overwrite it.
        Directory.CreateDirectory(Path.Combine(_config.InstallPath, "conf"));
        File.WriteAllText(Path.Combine(_config.InstallPath, "conf", "hotkeys.otml"), "player");
        var progress = new ListProgress();

        await _updater.DownloadAndInstallAsync(progress, CancellationToken.None);

        Assert.Equal("gl", File.ReadAllText(Path.Combine(_config.InstallPath, "otclient_gl.exe")));
        Assert.Equal("player", File.ReadAllText(Path.Combine(_config.InstallPath, "conf", "hotkeys.otml")));
        // The zip holds conf/hotkeys.otml and data/minimap/map.bin, yet neither may reach the
        // install folder.
        Assert.False(File.Exists(Path.Combine(_config.InstallPath, "data", "minimap", "map.bin")));
        Assert.Equal(100, progress.Reports[^1].Percent);
        // The installed version.txt has to match the served version, so a second check finds
        // nothing to do.
        Assert.False((await _updater.CheckForUpdateAsync(CancellationToken.None)).NeedsUpdate);
    }

    [Fact]
    public async Task DownloadAndInstallAsync_RefusesBadZipUnsetUrlAndRunningClient()
    {
        // The entry name climbs out of the install folder; extraction must throw before writing
        // anything there.
        _config.ClientZipUrl = _server.Add("evil.zip", Zip(("../outside.txt", "x")));
        await Assert.ThrowsAsync<InvalidDataException>(() => _updater.DownloadAndInstallAsync(new ListProgress(), CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(_config.InstallPath, "..", "outside.txt")));

        _config.ClientZipUrl = "";
        await Assert.ThrowsAsync<InvalidOperationException>(() => _updater.DownloadAndInstallAsync(new ListProgress(), CancellationToken.None));

        // The valid zip URL is restored so that only the running-process check can fail.
        _config.ClientZipUrl = _server.BaseUrl + "launcher/client.zip";
        // Naming the test host's own process as the OpenGL executable makes the client appear to
        // be running.
        _config.OpenGlExecutable = Process.GetCurrentProcess().ProcessName + ".exe";
        await Assert.ThrowsAsync<ClientRunningException>(() => _updater.DownloadAndInstallAsync(new ListProgress(), CancellationToken.None));
    }

    [Fact]
    public async Task RepairAsync_RestoresDeletedExecutableWhenVersionMatches()
    {
        // After installing, the versions match, so repair has to restore files even when no update
        // is due.
        await _updater.DownloadAndInstallAsync(new ListProgress(), CancellationToken.None);
        File.Delete(Path.Combine(_config.InstallPath, "otclient_gl.exe"));
        Assert.False(_updater.IsClientInstalled());

        await _updater.RepairAsync(new ListProgress(), CancellationToken.None);

        Assert.True(_updater.IsClientInstalled());
    }

    [Fact]
    public void GetExecutablePath_PicksRendererExecutableAndEitherCountsAsInstalled()
    {
        Assert.Equal(Path.Combine(_config.InstallPath, "otclient_gl.exe"), _updater.GetExecutablePath(RendererMode.OpenGL));
        Assert.Equal(Path.Combine(_config.InstallPath, "otclient_dx.exe"), _updater.GetExecutablePath(RendererMode.DirectX));
        // Neither executable exists yet, so the client counts as not installed.
        Assert.False(_updater.IsClientInstalled());

        Directory.CreateDirectory(_config.InstallPath);
        File.WriteAllText(_updater.GetExecutablePath(RendererMode.DirectX), "dx");

        Assert.True(_updater.IsClientInstalled());
    }

    private static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray, because the zip's central directory is only
        // written on dispose; otherwise the bytes would not open as a zip.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Keeps every report so a test can check that the last one reaches 100 percent.
    /// </summary>
    private sealed class ListProgress : IProgress<UpdateProgress>
    {
        public List<UpdateProgress> Reports { get; } = [];

        public void Report(UpdateProgress value) => Reports.Add(value);
    }

    public void Dispose()
    {
        _server.Dispose();
        if (Directory.Exists(_config.InstallPath))
        {
            Directory.Delete(_config.InstallPath, true);
        }
    }
}
