using System.Collections.Generic;
using System.Net;

namespace EvvoVik.WebRequest
{
    /// <summary>
    /// 此接口用于http请求封装
    /// </summary>
    public interface IWebRequestAgent
    {
        /// <summary>
        /// 网络是否可用
        /// </summary>
        /// <returns></returns>
        bool IsNetworkAvailable();

        /// <summary>
        /// 发送请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="postParameters"></param>
        /// <returns></returns>
        string PostSynchronously(string url, Dictionary<string, string> postParameters);

        /// <summary>
        /// 网络错误
        /// </summary>
        /// <returns></returns>
        bool IsInternetError();

        /// <summary>
        /// 请求发送成功，但状态码非200
        /// </summary>
        /// <returns></returns>
        bool IsHttpStatusError();

        /// <summary>
        /// 没有收到相应内容
        /// </summary>
        /// <returns></returns>
        bool IsHttpConnectionFailed();

        /// <summary>
        /// 请求过程中出现了异常
        /// </summary>
        /// <returns></returns>
        bool IsException();

        /// <summary>
        /// 请求发送成功，状态码是200
        /// </summary>
        /// <returns></returns>
        bool IsOk();

        /// <summary>
        /// 状态码
        /// </summary>
        /// <returns></returns>
        HttpStatusCode GetStatusCode();
    }
}
