namespace MigrationTool.Transfer.Channels.UnsecureProtocol
{
    /// <summary>
    /// Remote-view control commands; values below 50 are responses.
    /// </summary>
    public enum Command
    {
        RESPOND_PERMIT = 1,
        REQUEST_PERMIT = 51,
    }

    /// <summary>
    /// Why an item failed, sent as "error_code".
    /// </summary>
    public enum ErrorType
    {
        None,
        DownloadError,
        Skipped,
    }

    public enum PresenceStatus
    {
        SEND,
        RECEIVE,
    }
}
