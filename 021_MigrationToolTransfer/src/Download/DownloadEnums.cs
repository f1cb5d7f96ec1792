namespace MigrationTool.Transfer.Download
{
    public enum DownloadPriority
    {
        High,
        Normal,
        Low,
    }

    public enum SessionType
    {
        Files,
    }

    public enum ControlStatus
    {
        Continue,
        Paused,
    }

    /// <summary>
    /// A package of small files: its content and where it lies (memory or a file).
    /// </summary>
    public class CompressionStreamProfile
    {
        public System.IO.Stream ContentStream { get; set; }

        public bool IsMemory { get; set; }

        public string FullName { get; set; }
    }
}
