/*
 * Two access directions; Read is zero, so it is the default.
 */
namespace dmService.USBEncryption
{
    internal enum USBFileAccess
    {
        Read,
        Write
    }
}
