/*
 * String constants for metrics-related tokens. Each value is identical to the name of its
 * constant, so a token can be matched either through the constant or by its literal text.
 */
namespace MigrationTool.Transfer.Core
{
    public class CoreMetricsTokens
    {
        public const string SendFileToken = "SendFileToken";
        public const string ReceiveFileToken = "ReceiveFileToken";
        public const string FeedBackStatisticsToken = "FeedBackStatisticsToken";
        public const string DiscoverDeviceToken = "DiscoverDeviceToken";
        public const string WayOfConnection = "WayOfConnection";
        public const string SendSessionToken = "SendSessionToken";
        public const string ReceiveSessionToken = "ReceiveSessionToken";
        public const string ConnectFailureToken = "ConnectFailureToken";
    }
}
