namespace OTLauncher
{
    /// <summary>
    /// Represents whether the game port answers and how many players are online, when the server says.
    /// </summary>
    public sealed record ServerStatusResult(
        bool Online,

        int? PlayersOnline
    );
}
