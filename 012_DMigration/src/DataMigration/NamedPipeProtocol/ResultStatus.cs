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
        // Loaded in part.
        PartialCompleted,

        // The service's names of the same results.
        Success = success,
        OK = success,
        Error = error,
        Fail = error,
        Cancel = cancel,
    }
}
