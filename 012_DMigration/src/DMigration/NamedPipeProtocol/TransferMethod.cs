/*
 * Names the link a transfer uses; None, at zero, means no link.
 */
namespace DMigration.NamedPipeProtocol
{
    public enum TransferMethod
    {
        None = 0,
        WiFi,
        USB,

        // The client's name.
        WLAN = WiFi,
    }
}
