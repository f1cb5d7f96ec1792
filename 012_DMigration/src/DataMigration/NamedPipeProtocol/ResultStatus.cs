namespace DataMigration.NamedPipeProtocol
{
    /// <summary>
    /// How a background task of the session database ended.
    /// </summary>
    public enum ResultStatus
    {
        success,
        error,
        cancel,
    }
}
