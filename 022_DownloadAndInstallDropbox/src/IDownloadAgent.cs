/*
 * Declares a WCF contract whose single operation is reachable by HTTP GET.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace DownloadAndInstallDropbox
{
    [ServiceContract]
    internal interface IDownloadAgent
    {
        /// <summary>
        /// The path segment after /download/ fills json, and the returned string is sent as JSON.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "/download/{json}")]
        string GetDownloadUrl(string json);
    }
}
