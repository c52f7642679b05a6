/*
 * Holds the launcher's settings: server name, download and info URLs, install folder, client
 * executables, host, port and background image. Load reads them from a JSON file beside the
 * launcher, or writes defaults there when the file is absent. LoadWithRemoteAsync then overlays
 * values fetched from RemoteConfigUrl. The remote overlay only changes this in-memory instance,
 * because nothing on that path calls Save. Local and remote JSON are both read leniently, so
 * comments and trailing commas are accepted.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OTLauncher;

public sealed class LauncherConfig
{
    public string ServerName { get; set; } = "FenneLin";
    public string RemoteConfigUrl { get; set; } = "https://game-server.example/launcher/remote_launcher_config.json";
    public string RemoteVersionUrl { get; set; } = "https://game-server.example/launcher/version.txt";
    public string ClientZipUrl { get; set; } = "";
    public string PatchNotesUrl { get; set; } = "https://game-server.example/launcher/patch_notes.txt";
    public string SiteUrl { get; set; } = "https://game-server.example/";
    public string DiscordUrl { get; set; } = "";
    public string InstallFolder { get; set; } = "FenneLinC";
    public string OpenGlExecutable { get; set; } = "otclient_gl.exe";
    public string DirectXExecutable { get; set; } = "otclient_dx.exe";
    public string ServerHost { get; set; } = "game-server.example";
    public int ServerPort { get; set; } = 7171;
    public string PlayersOnlineUrl { get; set; } = "https://game-server.example/launcher/online.php";
    public string BackgroundImage { get; set; } = "Assets/background.png";

    /// <summary>
    /// Fixed next to the launcher binary, so the settings file lives with the executable and not in
    /// the working directory.
    /// </summary>
    public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "launcher_config.json");

    /// <summary>
    /// Path.Combine returns InstallFolder unchanged when it is absolute, so "C:\Games\Client"
    /// ignores the base directory, while the default relative folder resolves under it.
    /// </summary>
    public string InstallPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, InstallFolder));
    public string LocalVersionPath => Path.Combine(InstallPath, "version.txt");

    /// <summary>
    /// Keys missing from the file keep their initializer defaults. A JSON literal null yields a
    /// fresh default instance that is not saved. Malformed JSON throws out of this method.
    /// </summary>
    public static LauncherConfig Load()
    {
        if (!File.Exists(ConfigPath))
        {
            var defaults = new LauncherConfig();
            defaults.Save();
            return defaults;
        }

        var json = File.ReadAllText(ConfigPath);
        return JsonSerializer.Deserialize<LauncherConfig>(json, JsonOptions()) ?? new LauncherConfig();
    }

    /// <summary>
    /// The local file must load first so the remote fetch has a RemoteConfigUrl to use. A remote
    /// failure still returns the locally loaded values.
    /// </summary>
    public static async Task<LauncherConfig> LoadWithRemoteAsync(CancellationToken cancellationToken)
    {
        var config = Load();
        await config.ApplyRemoteConfigAsync(cancellationToken);
        return config;
    }

    public void Save()
    {
        // Uses the same camel-case options as reading, so the written file round-trips through
        // Load.
        var json = JsonSerializer.Serialize(this, JsonOptions());
        File.WriteAllText(ConfigPath, json);
    }

    private async Task ApplyRemoteConfigAsync(CancellationToken cancellationToken)
    {
        // An empty or relative URL skips the remote step silently, with nothing logged.
        if (!Uri.TryCreate(RemoteConfigUrl, UriKind.Absolute, out _))
        {
            return;
        }

        try
        {
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var json = await httpClient.GetStringAsync(RemoteConfigUrl, cancellationToken);
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });

            // Each field is set as soon as it is read. If a later step throws, for example on a
            // non-object root or a non-numeric serverPort, the catch below logs it and any fields
            // already applied stay changed.
            var root = document.RootElement;
            SetString(root, "serverName", value => ServerName = value);
            SetString(root, "remoteConfigUrl", value => RemoteConfigUrl = value);
            SetString(root, "remoteVersionUrl", value => RemoteVersionUrl = value);
            SetString(root, "clientZipUrl", value => ClientZipUrl = value);
            SetString(root, "patchNotesUrl", value => PatchNotesUrl = value);
            SetString(root, "siteUrl", value => SiteUrl = value);
            SetString(root, "discordUrl", value => DiscordUrl = value);
            SetString(root, "installFolder", value => InstallFolder = value);
            SetString(root, "openGlExecutable", value => OpenGlExecutable = value);
            SetString(root, "directXExecutable", value => DirectXExecutable = value);
            SetString(root, "serverHost", value => ServerHost = value);
            SetString(root, "playersOnlineUrl", value => PlayersOnlineUrl = value);
            SetString(root, "backgroundImage", value => BackgroundImage = value);

            if (root.TryGetProperty("serverPort", out var serverPort))
            {
                // TryGetInt32 throws on a non-number such as a quoted "7172", which ends up in the
                // catch. Zero and negative ports are ignored.
                if (serverPort.TryGetInt32(out var newServerPort) && newServerPort > 0)
                {
                    ServerPort = newServerPort;
                }
            }

            LauncherLog.Info("Configuracao remota carregada: " + RemoteConfigUrl);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Nao foi possivel carregar configuracao remota: " + RemoteConfigUrl, ex);
        }
    }

    /// <summary>
    /// Missing keys, non-string values and blank strings leave the current value in place.
    /// Otherwise the value is trimmed, so "  abc " becomes "abc".
    /// </summary>
    private static void SetString(JsonElement root, string propertyName, Action<string> setter)
    {
        if (!root.TryGetProperty(propertyName, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var value = element.GetString();
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        setter(value.Trim());
    }

    /// <summary>
    /// Built fresh per call. Camel case maps ServerPort to "serverPort", matching the keys read
    /// from the remote document.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}
