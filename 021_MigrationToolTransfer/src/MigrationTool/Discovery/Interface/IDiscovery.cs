namespace MigrationTool.Discovery.Interface
{
    /// <summary>
    /// Finding peers on the network.
    /// </summary>
    public interface IDiscovery
    {
        void Reset();
    }

    /// <summary>
    /// Telling the network that this PC is there.
    /// </summary>
    public interface IBroadcastable
    {
        void StartBroadcast();
        void StopBroadcasting();
    }

    /// <summary>
    /// Asking the network for peers.
    /// </summary>
    public interface ISearchable
    {
        void StartSearch();
        void StopSearching();
    }

    /// <summary>
    /// Answering peers that ask.
    /// </summary>
    public interface IListenable
    {
        void StartListen();
        void StopListening();
    }
}
