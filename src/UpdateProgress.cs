namespace OTLauncher
{
    /// <summary>
    /// Reports how far a client download and install has come, as a percentage with a message for the player.
    /// </summary>
    public sealed record UpdateProgress(
        double Percent,

        string Message
    );
}
