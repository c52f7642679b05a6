/*
 * Tests how LauncherConfig writes default settings when its local file is missing and how it
 * merges a remote config fetched from a TestServer. xUnit builds a new class instance for each
 * test, so the constructor and Dispose delete the local file around every test. Remote tests first
 * save a local config pointing at the server, then check which values came from which side.
 */
namespace OTLauncher.Tests;

public sealed class LauncherConfigTests : IDisposable
{
    private readonly TestServer _server = new();

    public LauncherConfigTests() => File.Delete(LauncherConfig.ConfigPath);

    [Fact]
    public void Load_WritesDefaultsWhenMissing()
    {
        var config = LauncherConfig.Load();

        Assert.Equal("FenneLin", config.ServerName);
        Assert.Contains("\"serverName\": \"FenneLin\"", File.ReadAllText(LauncherConfig.ConfigPath));
    }

    [Fact]
    public async Task LoadWithRemoteAsync_AppliesRemoteValuesAndSkipsBlankOnes()
    {
        // The remote body has a comment and a trailing comma, so loading has to accept both; the
        // blank discordUrl and zero serverPort are expected to keep the local values.
        SaveLocal(_server.Add("remote.json", """
            // remote launcher config
            {
              "serverName": "Remote",
              "siteUrl": "http://localhost:8000/",
              "discordUrl": "  ",
              "serverPort": 0,
            }
            """));

        var config = await LauncherConfig.LoadWithRemoteAsync(CancellationToken.None);

        Assert.Equal("Remote", config.ServerName);
        Assert.Equal("http://localhost:8000/", config.SiteUrl);
        Assert.Equal("http://local/discord", config.DiscordUrl);
        Assert.Equal(7172, config.ServerPort);
    }

    [Theory]
    [InlineData("no-site.json")]
    [InlineData("unreachable.json")]
    public async Task LoadWithRemoteAsync_KeepsLocalValuesTheRemoteDoesNotGive(string remotePath)
    {
        _server.Add("no-site.json", """{ "serverName": "Remote" }""");
        // unreachable.json is never added, so the server answers 404, and the local SiteUrl and
        // ServerPort must survive exactly as when the remote JSON leaves them out.
        SaveLocal(_server.BaseUrl + remotePath);

        var config = await LauncherConfig.LoadWithRemoteAsync(CancellationToken.None);

        Assert.Equal("http://local/site", config.SiteUrl);
        Assert.Equal(7172, config.ServerPort);
    }

    /// <summary>
    /// Local values differ from every remote value, so each assertion shows which side won.
    /// </summary>
    private static void SaveLocal(string remoteConfigUrl) => new LauncherConfig
    {
        RemoteConfigUrl = remoteConfigUrl,
        SiteUrl = "http://local/site",
        DiscordUrl = "http://local/discord",
        ServerPort = 7172
    }.Save();

    public void Dispose()
    {
        _server.Dispose();
        File.Delete(LauncherConfig.ConfigPath);
    }
}
