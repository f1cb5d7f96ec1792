/*
 * Gives a USB transfer's six states, from Init at zero to Complete at five; the client's names, in
 * either letter case, alias these values.
 */
namespace DMigration.NamedPipeProtocol
{
    public enum USBTransferStatus
    {
        Init,
        Transfer,
        Pause,
        Disconnect,
        Cancel,
        Complete,

        // The client's names of the same states.
        Idle = Init,
        uninit = Init,
        Transferring = Transfer,
        started = Transfer,
        Paused = Pause,
        paused = Pause,
        Canceled = Cancel,
        canceled = Cancel,
        Completed = Complete,
        finished = Complete,
    }
}
