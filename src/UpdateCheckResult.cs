namespace OTLauncher
{
    /// <summary>
    /// Represents the outcome of checking whether a newer client version is available on the remote server.
    /// </summary>
    public sealed record UpdateCheckResult(
        bool NeedsUpdate,

        string RemoteVersion,

        string LocalVersion,

        string Warning
    );
}
