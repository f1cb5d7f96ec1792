using System;
using CommonModel.Models;
using EvvoVik.WebRequest;

namespace EvvoVik.EvritraAccountUKI
{
    /// <summary>
    /// Per-login-type access to the user's cloud app data and token lifetime. Instances come from
    /// UKIHelper.GetUKI.
    /// </summary>
    public interface IUKI
    {
        /// <summary>
        /// fire event when password changed.
        /// </summary>
        event Action<string> FireTokenRefreshEvent;

        /// <summary>
        /// if exist create will not do anything
        /// </summary>
        /// <returns></returns>
        bool CreateUKIData();



        /// <summary>
        /// read out uki data, mainly read out app data
        /// </summary>
        /// <returns></returns>
        EvritraUKIData GetUKIData();

        /// <summary>
        /// supports multi data transfer with in one appdata
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        string GetAppData(string key);

        /// <summary>
        /// every, create/update counter as 1,
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        bool UpdateAppData(string key, string value);

        /// <summary>
        /// if ssotoken exist, refresh token will refresh server side ssotoken exrite time,  return false when the device was not register. 
        /// IMPORTANT, only refresh ssotoken for evritra sso,  and scheduled task has 1 seconds interval time.
        /// </summary>
        /// <returns></returns>
        bool RefreshToken();

        /// <summary>
        /// check if local data token expired  at server side, cause uki valid duration was only 1 hour, if user hasno interact with service in one hour, token will expired.
        /// </summary>
        /// <param name="TokenCreated">token create time</param>
        /// <returns></returns>
        bool IsTokenExpired(long TokenCreated);
    }
}
