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
    }
}
