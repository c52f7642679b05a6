/*
 * Tests ServerStatusService, which answers whether the game port accepts a TCP connection and how
 * many players the players-online URL reports. A loopback listener on a port chosen by the OS
 * plays the open game port, and a TestServer serves the player count. The tests cover plain-number
 * and JSON bodies and a refused or unset port.
 */
using System.Net;
using System.Net.Sockets;

namespace OTLauncher.Tests;

public sealed class ServerStatusServiceTests : IDisposable
{
    private readonly TestServer _server = new();
    /// <summary>
    /// Port 0 lets the OS pick a free port; once started, the listener's backlog completes
    /// connections without any accept call.
    /// </summary>
    private readonly TcpListener _gamePort = new(IPAddress.Loopback, 0);

    public ServerStatusServiceTests() => _gamePort.Start();

    [Fact]
    public async Task CheckAsync_SaysOnlineWithPlayersWhenPortAccepts()
    {
        // The body " 37\n" must parse as 37, so surrounding whitespace is ignored.
        var result = await Check("127.0.0.1", ((IPEndPoint)_gamePort.LocalEndpoint).Port, _server.Add("online.php", " 37\n"));

        Assert.Equal(new ServerStatusResult(true, 37), result);
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("", false)]
    public async Task CheckAsync_SaysOfflineWhenPortRefusesOrIsUnset(string host, bool refusingPort)
    {
        // FreePort returns a port with nothing listening, so the connection is refused; an empty
        // host with port 0 is the unset case.
        var result = await Check(host, refusingPort ? TestServer.FreePort() : 0, "");

        Assert.False(result.Online);
        Assert.Null(result.PlayersOnline);
    }

    [Theory]
    [InlineData("""{ "count": 3, "playersOnline": 12 }""", 12)]
    [InlineData("""{ "online": true, "count": 37 }""", 37)]
    [InlineData("n/a", null)]
    public async Task CheckAsync_ReadsPlayersFromJsonObject(string body, int? players)
    {
        // The port is unset, yet the player count is still expected, so both results are read
        // independently; playersOnline wins over count, count is used when it is the only number,
        // and a non-number gives null.
        var result = await Check("", 0, _server.Add("online.php", body));

        Assert.Equal(players, result.PlayersOnline);
    }

    private static Task<ServerStatusResult> Check(string host, int port, string playersOnlineUrl) =>
        new ServerStatusService(new LauncherConfig
        {
            ServerHost = host,
            ServerPort = port,
            PlayersOnlineUrl = playersOnlineUrl
        }).CheckAsync(CancellationToken.None);

    public void Dispose()
    {
        _server.Dispose();
        _gamePort.Stop();
    }
}
