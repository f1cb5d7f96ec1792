namespace DataMigration.Model
{
    /// <summary>
    /// Explicit numbers keep stored states stable; append new states rather than renumbering
    /// existing ones.
    /// </summary>
    public enum TransferStatus
    {
        UnKnown = 0,
        ReadyToTransfer = 1,
        Transferring = 2,
        ReadyToInsatll = 3,
        Installing = 4,        //includes downloading
        Finished = 5,
        Error = 6,
        Paused = 7,
        Canceled = 8,
        ToResume = 9
        ,

        // The client's names (its transfer pages' states); the link lost and being
        // re-established have no state of the service.
        Init = UnKnown,
        Transfering = Transferring,
        Pause = Paused,
        Complete = Finished,
        Disconnect = 10,
        Reconnect = 11,
    }
}
