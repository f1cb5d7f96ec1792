namespace MigrationTool.Transfer.Servlets
{
    /// <summary>
    /// Running is the default: HttpServerStarter's constructor already starts its server.
    /// </summary>
    public enum HttpServerStatus
    {
        Running,
        Stopped,
    }
}
