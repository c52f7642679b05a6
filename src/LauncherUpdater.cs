/*
 * Checks the remote client version against the local version file and downloads and installs the
 * client archive. Progress is split into two bands: 0–94 for the download and 94–100 for
 * extraction. The client must not be running, which is checked before and after the download.
 * Archive entries under the protected player folders are skipped, so files there on disk are left
 * as they are.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace OTLauncher;

public sealed class LauncherUpdater
{
    /// <summary>
    /// An entry is protected when its path is exactly one of these names, starts with it as a
    /// folder, or contains it as a folder at any depth. Matching ignores case.
    /// </summary>
    private static readonly string[] ProtectedFolders =
    [
        "minimap",
        "conf",
        "config",
        "settings",
        "hotkeys",
        "bot",
        "bots"
    ];

    private readonly LauncherConfig _config;
    private readonly HttpClient _httpClient;

    public LauncherUpdater(LauncherConfig config)
    {
        _config = config;
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30)
        };
        // The no-cache header plus the query-string cache bust on every URL keep intermediate
        // caches from serving a stale version or archive.
        _httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true
        };
    }

    /// <summary>
    /// Any textual difference counts as an update, including a lower remote version, since versions
    /// are compared case-insensitively and not ordered. A missing install folder or missing version
    /// file also forces one. Network errors propagate to the caller.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        if (!IsConfiguredUrl(_config.RemoteVersionUrl))
        {
            return new UpdateCheckResult(false, "", ReadLocalVersion(), "URL de version.txt nao configurada.");
        }

        var remoteVersion = (await _httpClient.GetStringAsync(AddCacheBust(_config.RemoteVersionUrl), cancellationToken)).Trim();
        var localVersion = ReadLocalVersion();
        var needsUpdate = !Directory.Exists(_config.InstallPath) ||
                          !File.Exists(_config.LocalVersionPath) ||
                          !string.Equals(remoteVersion, localVersion, StringComparison.OrdinalIgnoreCase);

        return new UpdateCheckResult(needsUpdate, remoteVersion, localVersion, "");
    }

    /// <summary>
    /// Reinstalls without consulting versions.
    /// </summary>
    public async Task RepairAsync(IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        await DownloadAndInstallAsync(progress, cancellationToken);
    }

    /// <summary>
    /// Nothing here writes version.txt, so the local version changes only if the archive supplies
    /// that file at its root.
    /// </summary>
    public async Task DownloadAndInstallAsync(IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        if (!IsConfiguredUrl(_config.ClientZipUrl))
        {
            throw new InvalidOperationException("URL do client.zip nao configurada.");
        }

        EnsureClientIsClosed();
        Directory.CreateDirectory(_config.InstallPath);

        var tempZip = Path.Combine(Path.GetTempPath(), $"FenneLin-{Guid.NewGuid():N}.zip");
        try
        {
            progress.Report(new UpdateProgress(0, "Iniciando download do client..."));
            await DownloadFileAsync(_config.ClientZipUrl, tempZip, progress, cancellationToken);
            // Checked again because the download can take minutes, and a client started meanwhile
            // would have its files overwritten.
            EnsureClientIsClosed();

            progress.Report(new UpdateProgress(94, "Instalando arquivos..."));
            // Extraction is synchronous, so it runs on the thread pool to keep the caller's thread
            // free.
            await Task.Run(() => ExtractZipToInstallFolder(tempZip, _config.InstallPath, progress, cancellationToken), cancellationToken);
            progress.Report(new UpdateProgress(100, "Client atualizado. Pronto para jogar."));
        }
        finally
        {
            // The uniquely named temp archive is removed whether the install succeeds, fails or is
            // cancelled.
            TryDeleteFile(tempZip);
        }
    }

    public bool IsClientInstalled()
    {
        return File.Exists(Path.Combine(_config.InstallPath, _config.OpenGlExecutable))
               || File.Exists(Path.Combine(_config.InstallPath, _config.DirectXExecutable));
    }

    /// <summary>
    /// Any mode other than OpenGL selects the DirectX executable.
    /// </summary>
    public string GetExecutablePath(RendererMode renderer)
    {
        var executable = renderer == RendererMode.OpenGL ? _config.OpenGlExecutable : _config.DirectXExecutable;
        return Path.Combine(_config.InstallPath, executable);
    }

    private async Task DownloadFileAsync(string url, string destination, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead streams the body instead of buffering the whole archive in memory.
        // Non-success status codes throw.
        using var response = await _httpClient.GetAsync(AddCacheBust(url), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength ?? -1;
        await using var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var fileStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);

        var buffer = new byte[128 * 1024];
        long totalRead = 0;
        int read;
        while ((read = await remoteStream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            totalRead += read;
            if (totalBytes > 0)
            {
                // The download fills 0–94. For example, 50 MB of 100 MB reports 47.
                var percent = Math.Min(94, totalRead * 94.0 / totalBytes);
                progress.Report(new UpdateProgress(percent, $"Baixando client... {percent:0}% ({ToMegabytes(totalRead)} MB / {ToMegabytes(totalBytes)} MB)"));
            }
            else
            {
                // Without a Content-Length the bar sits at a fixed 30 and only the megabyte count
                // moves.
                progress.Report(new UpdateProgress(30, $"Baixando client... {ToMegabytes(totalRead)} MB"));
            }
        }
    }

    private static void ExtractZipToInstallFolder(string zipPath, string destination, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(zipPath);
        // Entries with an empty Name are directory entries and are skipped. Their folders are
        // created from file paths instead.
        var entries = archive.Entries.Where(entry => !string.IsNullOrWhiteSpace(entry.Name)).Where(entry => !IsProtectedPlayerFile(entry.FullName)).ToList();
        // Uncompressed sizes drive progress. The floor of 1 avoids dividing by zero for an empty
        // archive.
        var totalBytes = Math.Max(entries.Sum(entry => entry.Length), 1);
        long totalRead = 0;
        var entryIndex = 0;
        var buffer = new byte[1024 * 1024];

        foreach (var entry in entries)
        {
            // Cancellation is checked per entry and per chunk. Files already written stay on disk.
            cancellationToken.ThrowIfCancellationRequested();
            entryIndex++;
            var destinationPath = GetSafeDestinationPath(destination, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            using var input = entry.Open();
            using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length);

            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
                totalRead += read;
                // Extraction fills 94–100, so half of the total bytes written reports 97.
                var percent = 94 + (totalRead * 6.0 / totalBytes);
                progress.Report(new UpdateProgress(Math.Min(100, percent), $"Instalando arquivos... {entryIndex}/{entries.Count} ({ToMegabytes(totalRead)} MB / {ToMegabytes(totalBytes)} MB)"));
            }
        }

        progress.Report(new UpdateProgress(100, "Instalacao concluida."));
    }

    private void EnsureClientIsClosed()
    {
        var processNames = new[]
        {
            _config.OpenGlExecutable,
            _config.DirectXExecutable
        };

        foreach (var executable in processNames)
        {
            // Process names have no extension, so "otclient_gl.exe" is looked up as "otclient_gl".
            // Blank names are skipped.
            var processName = Path.GetFileNameWithoutExtension(executable);
            if (string.IsNullOrWhiteSpace(processName))
            {
                continue;
            }

            if (Process.GetProcessesByName(processName).Length > 0)
            {
                throw new ClientRunningException("Feche o client antes de atualizar. Depois clique em Reparar Client ou abra o launcher novamente.");
            }
        }
    }

    private string ReadLocalVersion()
    {
        // Returns an empty string when the file is absent, which never equals a non-empty remote
        // version.
        return File.Exists(_config.LocalVersionPath) ? File.ReadAllText(_config.LocalVersionPath).Trim() : "";
    }

    private static bool IsProtectedPlayerFile(string relativePath)
    {
        // "Settings\profile.json" becomes "settings/profile.json" and is protected. "botany/x" is
        // not, because the folder must be followed by "/".
        var normalized = relativePath.Replace('\\', '/').ToLowerInvariant();
        return ProtectedFolders.Any(folder =>
            normalized.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("/" + folder + "/", StringComparison.OrdinalIgnoreCase));
    }

    private static string GetSafeDestinationPath(string root, string relativePath)
    {
        // GetFullPath resolves "..", so an entry like "../evil.dll" lands outside the root and
        // aborts the whole extraction.
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
        var rootFullPath = Path.GetFullPath(root);
        if (!fullPath.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Arquivo invalido no ZIP: " + relativePath);
        }

        return fullPath;
    }

    /// <summary>
    /// Appends "t=" plus the current Unix seconds, joined with "&amp;" when the URL already has a
    /// query string and "?" otherwise.
    /// </summary>
    private static string AddCacheBust(string url) => url + (url.Contains('?') ? "&" : "?") + "t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Empty, relative and non-HTTP(S) URLs fail, so the default empty ClientZipUrl makes
    /// installation throw.
    /// </summary>
    private static bool IsConfiguredUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Integer division truncates, so 1.9 MB shows as 1.
    /// </summary>
    private static long ToMegabytes(long bytes) => bytes / 1024 / 1024;

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Temporary file cleanup is best-effort.
        }
    }
}

/// <summary>
/// A distinct type, so callers can catch the running-client case apart from download and file
/// errors.
/// </summary>
public sealed class ClientRunningException(string message) : Exception(message);
