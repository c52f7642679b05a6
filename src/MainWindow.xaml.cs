/*
 * Loads the launcher configuration, local merged with remote, then builds an updater and a
 * server-status probe from it and fills the window. After that it runs the server status refresh,
 * the patch-notes download and the update check at the same time. Whether Play is allowed is set
 * through SetReady, mainly after update checks. Play starts the executable for the chosen renderer
 * and then shuts the launcher down. The window's Closing event cancels one shared token, and every
 * network request and the install receive that token. ServerStatusService combines a TCP connect
 * probe with an optional player-count endpoint that may return a bare integer or JSON.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace OTLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts as a default instance so the error dialog in the load handler can still read
    /// ServerName when loading the configuration throws.
    /// </summary>
    private LauncherConfig _config = new();
    /// <summary>
    /// Stays null until the load handler assigns it. Every later use dereferences it with the
    /// null-forgiving operator, so those uses depend on that load having got this far.
    /// </summary>
    private LauncherUpdater? _updater;
    /// <summary>
    /// Cancelled from the Closing event. Its token is handed to the config load, the update check,
    /// the install, the patch-notes request and the status probe.
    /// </summary>
    private readonly CancellationTokenSource _shutdownToken = new();
    private ServerStatusService? _serverStatus;
    /// <summary>
    /// Play_Click checks this flag before doing anything, and it changes only through SetReady.
    /// </summary>
    private bool _readyToPlay;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        Closing += (_, _) => _shutdownToken.Cancel();
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            SetStatus("Carregando configuracao...", false);
            // The configuration has to finish loading before the updater and the status service
            // are built, because both take it in their constructors.
            _config = await LauncherConfig.LoadWithRemoteAsync(_shutdownToken.Token);
            _updater = new LauncherUpdater(_config);
            _serverStatus = new ServerStatusService(_config);

            ApplyConfigToUi();
            // The three tasks run concurrently and each catches failures inside itself. A slow or
            // failing status probe therefore does not hold up the update check, and the outer
            // catch mostly handles errors from config loading and construction.
            await Task.WhenAll(
                RefreshServerStatusAsync(),
                LoadPatchNotesAsync(),
                CheckAndUpdateAsync(forceRepair: false)
            );
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Erro ao iniciar o launcher.", ex);
            SetStatus("Nao foi possivel iniciar o launcher. Veja launcher.log.", false);
            MessageBox.Show("Nao foi possivel iniciar o launcher:\n" + ex.Message, _config.ServerName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ApplyConfigToUi()
    {
        Title = _config.ServerName + " Launcher";
        InstallPathText.Text = _config.InstallPath;
        // Reads the local version file directly. Because RunInstallAsync calls this method again
        // after installing, the text then shows the newly written version.
        VersionText.Text = File.Exists(_config.LocalVersionPath)
            ? "Versao local: " + File.ReadAllText(_config.LocalVersionPath).Trim()
            : "Versao local: nao instalada";

        // The image path is resolved against the application's base directory. If the file is
        // missing, the window keeps its current background.
        var backgroundPath = Path.Combine(AppContext.BaseDirectory, _config.BackgroundImage);
        if (File.Exists(backgroundPath))
        {
            Background = new System.Windows.Media.ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri(backgroundPath)))
            {
                Stretch = System.Windows.Media.Stretch.UniformToFill
            };
        }
    }

    private async Task CheckAndUpdateAsync(bool forceRepair)
    {
        // Play stays disabled for the whole check. The ClientRunningException and generic-error
        // paths never re-enable it, so after those errors only a later check can turn Play back
        // on.
        SetReady(false);

        try
        {
            if (forceRepair)
            {
                SetStatus("Reparando client...", false);
                await RunInstallAsync();
                // A repair skips the version comparison and always runs the full install, then
                // decides readiness from whether the client is now present.
                SetReady(_updater!.IsClientInstalled());
                return;
            }

            SetStatus("Verificando atualizacao...", false);
            var check = await _updater!.CheckForUpdateAsync(_shutdownToken.Token);

            if (!string.IsNullOrWhiteSpace(check.Warning))
            {
                // Passing "installed" as the ready flag raises the bar to 100 when a local client
                // exists, so the warning path still lets the player launch.
                SetStatus(check.Warning, _updater.IsClientInstalled());
                SetReady(_updater.IsClientInstalled());
                return;
            }

            // With a local version of "1.2" and a remote version of "1.3", this shows "Versao
            // local: 1.2 | Remota: 1.3". With no local version, only the remote one is shown.
            VersionText.Text = string.IsNullOrWhiteSpace(check.LocalVersion)
                ? "Versao remota: " + check.RemoteVersion
                : "Versao local: " + check.LocalVersion + " | Remota: " + check.RemoteVersion;

            if (check.NeedsUpdate)
            {
                SetStatus("Atualizacao encontrada.", false);
                await RunInstallAsync();
            }
            else
            {
                SetStatus("Client atualizado. Pronto para jogar.", true);
                UpdateProgressBar.Value = 100;
            }

            SetReady(_updater.IsClientInstalled());
        }
        catch (ClientRunningException ex)
        {
            LauncherLog.Info(ex.Message);
            SetStatus(ex.Message, false);
            MessageBox.Show(ex.Message, _config.ServerName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (HttpRequestException ex)
        {
            LauncherLog.Error("Falha de conexao durante update.", ex);
            var hasLocalClient = _updater!.IsClientInstalled();
            // When the update server cannot be reached, the launcher falls back to an existing
            // local install, and Play is enabled only if a client is found.
            SetStatus(hasLocalClient ? "Sem conexao com update. Client local liberado." : "Sem conexao e client nao instalado.", hasLocalClient);
            SetReady(hasLocalClient);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Falha durante update.", ex);
            SetStatus("Erro ao atualizar. Veja launcher.log.", false);
            MessageBox.Show("Erro ao atualizar:\n" + ex.Message, _config.ServerName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task RunInstallAsync()
    {
        // Progress<T> is created on the UI thread here, so its callbacks are posted back to that
        // thread and can touch controls. Percent is clamped, so 130 becomes 100 and -5 becomes 0.
        var progress = new Progress<UpdateProgress>(value =>
        {
            UpdateProgressBar.Value = Math.Max(0, Math.Min(100, value.Percent));
            SetStatus(value.Message, ready: false);
        });

        await _updater!.DownloadAndInstallAsync(progress, _shutdownToken.Token);
        ApplyConfigToUi();
        SetStatus("Client atualizado. Pronto para jogar.", true);
    }

    private async Task RefreshServerStatusAsync()
    {
        try
        {
            var result = await _serverStatus!.CheckAsync(_shutdownToken.Token);
            // Green means the TCP probe connected and red means it did not. Grey, set in the catch
            // below, means the check itself failed.
            StatusLight.Fill = result.Online
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(41, 215, 101))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(207, 64, 55));
            ServerStatusText.Text = result.Online ? "Online" : "Offline";
            PlayersText.Text = result.PlayersOnline is null ? "Players online: N/A" : "Players online: " + result.PlayersOnline;
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Falha ao verificar status do servidor.", ex);
            StatusLight.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(119, 119, 119));
            ServerStatusText.Text = "Indisponivel";
            PlayersText.Text = "Players online: N/A";
        }
    }

    private async Task LoadPatchNotesAsync()
    {
        // When the URL is missing or not absolute, a placeholder text is shown and no request is
        // made.
        if (!Uri.TryCreate(_config.PatchNotesUrl, UriKind.Absolute, out var uri))
        {
            SetPatchNotesText("Configure patchNotesUrl no launcher_config.json para exibir noticias do FenneLin.");
            return;
        }

        try
        {
            // A new client with a 12-second timeout is created for each call and disposed when the
            // method ends.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var content = await httpClient.GetStringAsync(uri, _shutdownToken.Token);
            SetPatchNotesText(content);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Falha ao carregar patch notes.", ex);
            SetPatchNotesText("Nao foi possivel carregar as patch notes no momento.");
        }
    }

    private void SetPatchNotesText(string text)
    {
        PatchNotesText.Text = text;
        // The full text goes to the patch page and a one-line teaser goes to the preview on the
        // home page.
        PatchNotesPreviewText.Text = ExtractPatchTitle(text);
    }

    /// <summary>
    /// Strips carriage returns, splits on line feeds, trims lines and drops empty ones, then takes
    /// the first line that does not start with "-", "*" or "•". For "\n- fix\nVersion 2\n" the
    /// title is "Version 2", followed by a blank line and the click hint. If every line is a
    /// bullet, the generic hint is returned instead.
    /// </summary>
    private static string ExtractPatchTitle(string text)
    {
        var firstLine = text.Replace("\r", "")
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line) &&
                                    !line.StartsWith("-") &&
                                    !line.StartsWith("*") &&
                                    !line.StartsWith("•"));

        return string.IsNullOrWhiteSpace(firstLine)
            ? "Clique para abrir as patch notes completas."
            : firstLine + Environment.NewLine + Environment.NewLine + "Clique para ler o patch completo.";
    }

    private void Home_Click(object sender, RoutedEventArgs e)
    {
        HomePage.Visibility = Visibility.Visible;
        PatchPage.Visibility = Visibility.Collapsed;
    }

    private void Patch_Click(object sender, RoutedEventArgs e)
    {
        HomePage.Visibility = Visibility.Collapsed;
        PatchPage.Visibility = Visibility.Visible;
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (!_readyToPlay)
        {
            return;
        }

        // OpenGL is used only when the radio button is checked. If it is unchecked or its state is
        // null, DirectX is chosen.
        var renderer = OpenGlRadio.IsChecked == true ? RendererMode.OpenGL : RendererMode.DirectX;
        var executable = _updater!.GetExecutablePath(renderer);

        // If the executable is missing, the user is offered a forced repair instead of a launch.
        // After the repair the user has to press Play again.
        if (!File.Exists(executable))
        {
            if (MessageBox.Show("Executavel do client nao encontrado. Deseja reparar o client agora?", _config.ServerName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await CheckAndUpdateAsync(forceRepair: true);
            }
            return;
        }

        try
        {
            var rendererArgument = renderer == RendererMode.OpenGL ? "--renderer gl" : "--renderer dx";
            // The renderer is passed as a command-line argument, and the working directory is set
            // to the install folder. The launcher shuts down only after Process.Start returns
            // without throwing.
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = _config.InstallPath,
                Arguments = rendererArgument,
                UseShellExecute = true
            });

            LauncherLog.Info("Client iniciado: " + executable);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Erro ao iniciar o client.", ex);
            MessageBox.Show("Erro ao iniciar o client:\n" + ex.Message, _config.ServerName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Deseja baixar o client completo novamente?", _config.ServerName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            await CheckAndUpdateAsync(forceRepair: true);
        }
    }

    private void Site_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(_config.SiteUrl);
    }

    private void Discord_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(_config.DiscordUrl);
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = LauncherConfig.ConfigPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Erro ao abrir configuracao.", ex);
            MessageBox.Show("Nao foi possivel abrir o arquivo de configuracao:\n" + LauncherConfig.ConfigPath, _config.ServerName, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            MessageBox.Show("URL nao configurada.", _config.ServerName, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Erro ao abrir URL: " + url, ex);
        }
    }

    /// <summary>
    /// A static entry that reads the configuration with LauncherConfig.Load and works without a
    /// MainWindow instance. It does not check the ready flag or whether the file exists.
    /// </summary>
    public static void StartClientStatic(string renderer)
    {
        try
        {
            var config = LauncherConfig.Load();
            // Any renderer text containing "gl", in any case, selects OpenGL, so "OpenGL" and "GL"
            // both do. Everything else, such as "dx", falls back to DirectX.
            var mode = renderer.Contains("gl", StringComparison.OrdinalIgnoreCase) ? RendererMode.OpenGL : RendererMode.DirectX;
            var executable = Path.Combine(config.InstallPath, mode == RendererMode.OpenGL ? config.OpenGlExecutable : config.DirectXExecutable);

            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = config.InstallPath,
                Arguments = mode == RendererMode.OpenGL ? "--renderer gl" : "--renderer dx",
                UseShellExecute = true
            });

            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Erro ao iniciar client pela janela de renderer.", ex);
            // This dialog has no title because no instance config is available in a static method.
            MessageBox.Show("Erro ao iniciar o client:\n" + ex.Message);
        }
    }

    private void SetReady(bool ready)
    {
        _readyToPlay = ready;
        PlayButton.IsEnabled = ready;
        PlayButton.Content = ready ? "JOGAR" : "AGUARDE";
    }

    /// <summary>
    /// The message always replaces the status text. When ready is true, the bar is raised to at
    /// least 100, and this method never lowers it.
    /// </summary>
    private void SetStatus(string message, bool ready)
    {
        ProgressText.Text = message;
        if (ready)
        {
            UpdateProgressBar.Value = Math.Max(UpdateProgressBar.Value, 100);
        }
    }
}

/// <summary>
/// Each value maps to the "--renderer gl" or "--renderer dx" argument and to the matching
/// executable name in the configuration.
/// </summary>
public enum RendererMode
{
    OpenGL,
    DirectX
}

public sealed class ServerStatusService
{
    private readonly LauncherConfig _config;
    /// <summary>
    /// One client with an 8-second timeout is reused for every player-count request made by this
    /// instance.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(8) };

    public ServerStatusService(LauncherConfig config)
    {
        _config = config;
    }

    public async Task<ServerStatusResult> CheckAsync(CancellationToken cancellationToken)
    {
        // The two checks run one after the other, and the player count is still requested even
        // when the TCP probe failed.
        var online = await CanConnectAsync(cancellationToken);
        var players = await TryGetPlayersAsync(cancellationToken);
        return new ServerStatusResult(online, players);
    }

    private async Task<bool> CanConnectAsync(CancellationToken cancellationToken)
    {
        // With no host or a non-positive port, the server is reported offline without touching the
        // network.
        if (string.IsNullOrWhiteSpace(_config.ServerHost) || _config.ServerPort <= 0)
        {
            return false;
        }

        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var connectTask = client.ConnectAsync(_config.ServerHost, _config.ServerPort, cancellationToken).AsTask();
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            // Whichever task finishes first wins, and if the 5-second delay wins the result is
            // offline. A faulted connect also finishes first but leaves Connected false. If the
            // token is cancelled, the delay completes as cancelled without throwing, which also
            // gives offline.
            var completed = await Task.WhenAny(connectTask, timeoutTask);
            return completed == connectTask && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private async Task<int?> TryGetPlayersAsync(CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(_config.PlayersOnlineUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        try
        {
            var content = (await _httpClient.GetStringAsync(uri, cancellationToken)).Trim();
            // A bare integer body such as "42" is accepted directly before the body is tried as
            // JSON.
            if (int.TryParse(content, out var simpleValue))
            {
                return simpleValue;
            }

            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            // Names are tried in order, and the first one holding a number that fits an Int32
            // wins. For {"online": true, "count": 17}, "online" is skipped because it is a
            // boolean, so the result is 17.
            foreach (var propertyName in new[] { "players", "playersOnline", "online", "count" })
            {
                if (root.TryGetProperty(propertyName, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var jsonValue))
                {
                    return jsonValue;
                }
            }
        }
        catch
        {
            // Show only connection status when the server does not expose a player count endpoint.
        }

        return null;
    }
}
