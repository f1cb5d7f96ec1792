/*
 * String tokens passed to the MvvmLight Messenger so that only recipients registered with an equal
 * token receive a message. CoreItemInfo sends progress under BytesTransferredToken and rate
 * updates under ItemTransferRateToken.
 */
namespace MigrationTool.Transfer.Core
{
    public class CoreMessageTokens
    {
        public const string BytesTransferredToken = "BytesTransferredToken";
        public const string ItemStatusToken = "ItemStatusToken";
        public const string ItemTransferRateToken = "ItemTransferRateToken";
        /// <summary>
        /// The value is not the same as the constant's name. Matching uses the string value, so any
        /// registration must use this constant rather than retype its name.
        /// </summary>
        public const string PeerRequestedToken = "PeerRequestToken";
        public const string RemoteViewRequestedToken = "RemoteViewRequestToken";
        public const string RemoteViewPhoneCancelToken = "RemoteViewPhoneCancelToken";
        public const string BrowseImagesRequestedToken = "BrowseImagesRequestedToken";
        public const string BrowseImagesIndexChangedToken = "BrowseImagesIndexChangedToken";
        public const string ErrorToken = "ErrorToken";
        public const string MetricsToken = "MetricsToken";
        public const string RegisterOnLineToken = "RegisterOnLineToken";
        public const string CryptoAcceptDirectly = "CryptoAcceptDirectly";
        public const string RecoverCommandChannelToken = "RecoverCommandChannelToken";
        public const string TCPListenerPortOccupiedToken = "TCPListenerPortOccupiedToken";
    }
}
