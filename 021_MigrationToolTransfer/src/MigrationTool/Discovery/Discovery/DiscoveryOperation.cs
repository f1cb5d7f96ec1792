namespace MigrationTool.Discovery.Discovery
{
    /// <summary>
    /// What a discovery datagram says; sent by name.
    /// </summary>
    public enum DiscoveryOperation
    {
        Online,
        Offline,
        Query,
    }
}
