/*
 * Implements the same UKI operations over HTTPS instead of a local SSO component. Each read or
 * write posts a form holding the stored lpsust token and a fixed realm to one of three endpoints,
 * and the agent's IsOk decides success. Reads deserialize the whole profile into EvritraUKIData,
 * and app-data updates fetch the list, pick one entry and post only that entry back. RefreshToken
 * gets a new lpsust from the cached main token and raises FireTokenRefreshEvent with it.
 */
using System;
using System.Collections.Generic;
using EvvoVik.WebRequest;
using Newtonsoft.Json;
using CommonModel.Models;
using DataMigration.Utilities;
using EvvoVik.Utils;
using EvvoVik.EvritraID;
using EvvoVik;

namespace EvvoVik.EvritraAccountUKI
{
    public class EvritraIDUKI :IUKI
    {
        /// <summary>
        /// used for useruadtoken exchange server to get ukidata encrypted. 
        /// </summary>
        private static readonly string URL_GETUSERPROFILE = @"https://passport.example:443/userkeyinfo/1.1/get";
        /// <summary>
        /// created for created userkeyinfo(UKI)
        /// </summary>
        private static readonly string URL_SETUSERPROFILE = @"https://passport.example:443/userkeyinfo/1.1/set";
        /// <summary>
        /// used for create userkeyinfo/Appdata.
        /// </summary>
        private static readonly string URL_SETUSERAPPDATA = @"https://passport.example:443/userAppdata/1.1/set";

        /// <summary>
        /// Sent as the realm field with every request; RefreshToken passes the same literal when
        /// asking for a new token.
        /// </summary>
        private static readonly string mRealm = @"uki.lps.example";
        /// <summary>
        /// Stores the token as given; an empty value makes CreateUKIData and SetAppData return
        /// false without sending a request.
        /// </summary>
        public EvritraIDUKI(string lpsust)
        {
            _lpsust = lpsust;
        }



        #region IUKI

        /// <summary>
        /// Creates the profile by posting "{}" as the info field to the set-profile endpoint; the
        /// response body is only logged on failure.
        /// </summary>
        public bool  CreateUKIData()
        {
            bool bRet = false;
            IWebRequestAgent agent = null;
            var parameters = new Dictionary<String, String>();
            string response = String.Empty;
            if (String.IsNullOrEmpty(_lpsust ))
            {
                return bRet;
            }
            parameters.Add(@"lpsust", _lpsust);
            parameters.Add(@"realm", mRealm);
            var ukiDataStr = "{}";
                
            parameters.Add(@"info", ukiDataStr);
            agent = new WebRequestAgent();
            response = agent.PostSynchronously(URL_SETUSERPROFILE, parameters);
            if (agent.IsOk())
            {
                bRet = true;
            }
            else
            {
                LogHelper.LogDebug("CreateUKIData failed, response:{0}", response);
            }
            return bRet;
           
        }
        /// <summary>
        /// Posts the token and realm without checking them first. Returns the deserialized body on
        /// success, or logs the response and returns null.
        /// </summary>
        public EvritraUKIData  GetUKIData()
        {
            IWebRequestAgent webRequest = new WebRequestAgent();
            var parameters = new Dictionary<String, String>();
            parameters.Add(@"lpsust", _lpsust);
            parameters.Add(@"realm", mRealm);
            string response = webRequest.PostSynchronously(URL_GETUSERPROFILE, parameters);

            if (webRequest.IsOk())
            {
                return JsonConvert.DeserializeObject<EvritraUKIData>(response);
            }
            else
            {
                LogHelper.LogDebug("failed to get UKI data:{0}", response);
                return null;
            }
        }

        /// <summary>
        /// The first matching key wins, in list order. String.Empty is returned for an empty key, a
        /// failed fetch or no match.
        /// </summary>
        public string GetAppData(string key)
        {
            string value = String.Empty;
            List<UKIAppData > appDataList;
            if (String.IsNullOrEmpty(key))
            {
                return value;
            }

            appDataList = new List<UKIAppData>();
            if (GetAppData(ref appDataList))
            {
                foreach (UKIAppData appdata in appDataList)
                {
                    if (key == appdata.key)
                    {
                        value = appdata.value;
                        break;
                    }
                }
            }
            return value;
        }


        /// <summary>
        /// Fetches all entries, keeps the one with this key and the highest numeric sourceAppId,
        /// sets its value and posts a list holding only that entry. For example, sourceAppIds "2"
        /// and "10" for the key select "10", and no match creates a new entry with only key and
        /// value. A non-numeric sourceAppId makes long.Parse throw out of the method.
        /// </summary>
        public bool UpdateAppData(string key, string value)
        {
            LogHelper.LogTrace("Evritra ID UpdateAppData enter");
            bool bRet = false;

            UKIAppData curAppData = null;
            if (String.IsNullOrEmpty(key))
            {
                LogHelper.LogWarn("app data kay can not be null");
            }
            else
            {
                List<UKIAppData> appDataList = new List<UKIAppData>();
                if (!GetAppData(ref appDataList))
                {
                    LogHelper.LogWarn("cannot get appdata.");
                }
                else
                {
                    foreach (UKIAppData appdata in appDataList)
                    {
                        if (appdata.key == key)
                        {
                            //取最新appData
                            if((curAppData == null) || ( long.Parse (curAppData.sourceAppId) < long.Parse( appdata.sourceAppId)) )
                            {
                                curAppData = appdata;
                            }
                        }
                    }

                    if (curAppData != null)
                    {
                        curAppData.value = value;
                    }
                    else
                    {
                        curAppData = new UKIAppData();
                        curAppData.key = key;
                        curAppData.value = value;
                    }

                    // The posted list carries just the updated entry, not everything that was
                    // fetched.
                    appDataList = new List<UKIAppData>();
                    appDataList.Add(curAppData);

                    if (SetAppData(appDataList))
                    {
                        bRet = true;
                    }
                    else
                    {
                        LogHelper.LogTrace("evritra ID UpdateAppData failed");
                    }
                }
            }
            LogHelper.LogTrace("Evritra ID UpdateAppData leave");
            return bRet;
        }


        /// <summary>
        /// Needs a main token in CacheMgr and exchanges it through EvritraIdMgr for a token scoped
        /// to the realm, then replaces _lpsust and raises the event. Any error type other than
        /// ERROR_NONE leaves _lpsust unchanged and returns false.
        /// </summary>
        public bool RefreshToken()
        {
            LogHelper.LogInfo("Refresh token raise.");
            string mainToken = CacheMgr.GetInstance().GetToken();
            if (mainToken == null)
            {
                LogHelper.LogError("Refresh token failed, no main token was found in cache");
                return false;
            }
            IDictionary<String, Object> result = EvritraIdMgr.GetInstance().GetAuthUST(mainToken, "uki.lps.example");
            EErrorType err = EvritraIdMgr.GetInstance().GetEErrorTypeFromDictionary(result);
            if (err == EErrorType.ERROR_NONE)
            {
                _lpsust = EvritraIdMgr.GetInstance().GetUSTFromDictionary(result) ;

                FireTokenRefreshEvent?.Invoke(_lpsust);
                return true;
            }
            else
            {
                LogHelper.LogError("Refresh token failed");
                return false;
            }
        }

        /// <summary>
        /// Delegates to UKIHelper.IsTokenExpired with the same fixed value 43200 as the SSO-based
        /// class.
        /// </summary>
        public bool IsTokenExpired(long TokenCreated)
        {
            return UKIHelper.IsTokenExpired(TokenCreated, 43200L); 
        }

        /// <summary>
        /// Raised by RefreshToken with the new lpsust.
        /// </summary>
        public event Action<string> FireTokenRefreshEvent;

        #endregion

        #region Variable and constructur
        /// <summary>
        /// The class's only state: set by the constructor, replaced by RefreshToken, and sent as
        /// the lpsust form field on every request.
        /// </summary>
        private string _lpsust = string.Empty;
        #endregion

        #region Private Method

        /// <summary>
        /// Serializes the entries to a JSON array and posts it as the info field to the app-data
        /// endpoint. Returns false without a request when the token is empty or the list is null.
        /// </summary>
        private  bool SetAppData(List<UKIAppData> appDataList)
        {
            bool bRet = false;
            IWebRequestAgent webRequest = null;
            Dictionary<String, String> parameters = null;
            if ( String.IsNullOrEmpty (_lpsust) || appDataList == null )
            {
                return bRet;
            }
            var appdataStr = JsonConvert.SerializeObject(appDataList);
            if (String.IsNullOrEmpty(appdataStr))
            {
                return false;
            }
            parameters = new Dictionary<String, String>();
            parameters.Add(@"lpsust", _lpsust);
            parameters.Add(@"realm", mRealm);
            parameters.Add(@"info", appdataStr);
            webRequest = new WebRequestAgent();
            string response = webRequest.PostSynchronously(URL_SETUSERAPPDATA, parameters);
            if (webRequest.IsOk())
            {
                bRet = true;
            }
            else
            {
                LogHelper.LogDebug("evritra id SetAppData failed, server response:{0}", response);
            }
            return bRet;
        }
        /// <summary>
        /// A null list is replaced with an empty one first, so callers always get a non-null list
        /// back. The result is true whenever the HTTP call succeeds, even if the body holds no
        /// appDataList, in which case the list stays as passed.
        /// </summary>
        private  bool GetAppData(ref List<UKIAppData>  appDataList)
        {
            bool result = false;
            appDataList = appDataList ?? new List<UKIAppData>();
            var parameters = new Dictionary<String, String>();

            parameters.Add(@"lpsust", _lpsust);
            parameters.Add(@"realm", mRealm);
            IWebRequestAgent webRequest = new WebRequestAgent();
            var response = webRequest.PostSynchronously(URL_GETUSERPROFILE, parameters);

            if (webRequest.IsOk())
            {

                result = true;
                EvritraUKIData userData = JsonConvert.DeserializeObject<EvritraUKIData>(response);
                if (userData != null && userData.appDataList != null)
                {
                    appDataList = userData.appDataList;
                }
            }
            else
            {
                LogHelper.LogDebug("Evritra ID get appdata failed, response:{0}", response);
            }

            return result;
        }
        #endregion
    }
}
