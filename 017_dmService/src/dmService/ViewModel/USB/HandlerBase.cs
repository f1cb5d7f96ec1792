using DMigration.NamedPipeProtocol;

namespace dmService.ViewModel.USB
{
    /// <summary>
    /// A USB message handler: USBRouter hands it the pipe messages it is registered for, and
    /// relays messages between handlers by ID.
    /// </summary>
    public abstract class HandlerBase
    {
        public string ID { get; private set; }

        protected HandlerBase(string id)
        {
            ID = id;
        }

        public abstract void Invoke(TransDataType messageType, object args);

        public virtual void ReceivedFromHandle(string handleID, params object[] obj)
        {
        }

        protected void SendMsgToHandle(string toHandleID, params object[] obj)
        {
            USBRouter.Instance.TransferMsg(ID, toHandleID, obj);
        }
    }
}
