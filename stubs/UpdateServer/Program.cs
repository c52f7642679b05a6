// Stand-in for the FenneLin update server and game port, so the launcher can be started against this machine.
// At start it zips client/ into wwwroot/launcher/client.zip, serves wwwroot/ on http://localhost:8000
// and accepts and closes TCP connections on localhost port 7171 as the game port. It runs no game.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://localhost:8000");
var app = builder.Build();

var clientZip = Path.Combine(app.Environment.WebRootPath, "launcher", "client.zip");
File.Delete(clientZip);
ZipFile.CreateFromDirectory(Path.Combine(app.Environment.ContentRootPath, "client"), clientZip);

// online.php has no known file type, so unknown types are served too.
app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });

var gamePort = new TcpListener(IPAddress.Loopback, 7171);
gamePort.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        using var connection = await gamePort.AcceptTcpClientAsync();
    }
});

app.Run();
