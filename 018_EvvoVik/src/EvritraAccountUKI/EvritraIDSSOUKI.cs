/*
 * Wraps an SSO component loaded by reflection to read and write a user's UKI profile and its
 * per-app key/value entries, and to refresh the token those calls use. The constructor loads the
 * assembly and builds one agent object. The data and token calls invoke agent methods by name,
 * passing the stored _UADToken, and judge the returned object by its success and status
 * properties. UpdateAppData and the public GetAppData both fetch the whole entry list through the
 * private GetAppData, and UpdateAppData writes back through SetAppData. RefreshToken replaces
 * _UADToken and raises FireTokenRefreshEvent with the new value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using CommonModel.Models;
using System.Reflection;
using System.IO;
using NLog;
using DataMigration.Utilities.Helper;
using DataMigration.Utilities;


namespace EvvoVik.EvritraAccountUKI
{
    public class EvritraIDSSOUKI : IUKI
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Any failure while loading the DLL, finding the type or creating the agent is caught and
        /// logged, and ssoClsType is set to null. Calls made through ssoClsType?. then get a null
        /// response, and those methods report failure instead of throwing.
        /// </summary>
        public EvritraIDSSOUKI(string UADToken)
        {
            _UADToken = UADToken;
           
            try
            {
                assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evritra.Account.SSO.dll"));
                if (assembly == null)
                {
                    // not found
                    Logger.Error("Evritra.Account.SSO.dll was not loaded!");
                }
                else
                {
                    ssoClsType = assembly.GetType("Evritra.Account.SSO.EvritraIdSSO");
                }
                // The agent is built with Constants.appID as its single constructor argument; if
                // no matching constructor exists, CreateInstance throws into the catch below.
                Object[] parameters = new Object[] { Constants.appID };
                if (ssoClsType != null)
                {
                    ssoAngent = Activator.CreateInstance(ssoClsType, parameters);
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Init EvritraIDSSOUKI failed with info:" + ex.Message);
                ssoClsType = null;
            }
        }


        /// <summary>
        /// Sends the entries as one JSON array string through the agent's SetUserAppdataProfile. It
        /// returns false without calling when the token is empty or the list is null, and success
        /// needs success true and status 0 on the response.
        /// </summary>
        private bool SetAppData(List<UKIAppData> appDataList)
        {
            bool bRet = false;
            if (!String.IsNullOrEmpty(_UADToken) && appDataList != null)
            {
                var appdataStr = JsonConvert.SerializeObject(appDataList);
                if (!String.IsNullOrEmpty(appdataStr))
                {
                    //未知原因 此处的参数 SSO帮将其解释为两个参数  第一次如果只传一个参数会要求第二次传三个参数
                    Object[] parameters = new Object[]{ _UADToken, appdataStr };
                    Object response = ssoClsType?.GetMethod("SetUserAppdataProfile")?.Invoke(ssoAngent, parameters);
                    if(IsGetUserProfileSuccess(response))
                    {
                        bRet = true;
                    }
                }

            }
            return bRet;
        }

        /// <summary>
        /// Fetches the full profile with GetUserProfile and deserializes the response's
        /// jsonResponse string into EvritraUKIData. appDataList is replaced only when the profile
        /// holds a list, so a profile with no entries still returns true with the caller's list
        /// unchanged.
        /// </summary>
        private bool GetAppData( ref List<UKIAppData> appDataList)
        {

            Object[] parameters = new Object[] { _UADToken };
            Object response = ssoClsType?.GetMethod("GetUserProfile")?.Invoke(ssoAngent, parameters);
            if(!IsGetUserProfileSuccess(response))
            {
                return false;
            }

            EvritraUKIData userData = JsonConvert.DeserializeObject<EvritraUKIData>((String)response.GetType().GetProperty("jsonResponse").GetValue(response, null));

            if( userData != null
                && userData.appDataList != null )
            {
                appDataList = userData.appDataList;
            }

            return true;
        }

        /// <summary>
        /// check whether sso called successfully or not.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private bool IsSSOResponseSuccess(Object response, out int status)
        {
            //new {success, message, signedIn, tokenExists, uadToken, userId, status}
            if (response == null)
            {
                status = -1;
                return false;
            }
            // This success test is used only by RefreshToken here. For example, success true with
            // status 8 returns false and hands 8 back for the caller's log.
            var responseType = assembly.GetType("Evritra.Account.SSO.Response.CheckTokenResponse");
            var statusObj = responseType?.GetProperty("status").GetValue(response, null);
            status = (int)statusObj;

            Logger.Debug("Evritra SSO request token response status:{0}", status);
     
            var isSuccess = (bool)responseType.GetProperty("success").GetValue(response, null);

            return  isSuccess && status  ==  0 ;
        }
        
        /// <summary>
        /// Same test as IsSSOResponseSuccess, but it reads the properties through the
        /// UserProfileResponse type and serves the profile get and set calls. A null response
        /// counts as failure, which is what happens when the agent was never created.
        /// </summary>
        private bool IsGetUserProfileSuccess(Object response)
        {
            int status = 0;
            if( response == null )
            {
                return false;
            }

            var responseType = assembly.GetType("Evritra.Account.SSO.Response.UserProfileResponse");
            var statusObj = responseType?.GetProperty("status").GetValue(response, null);
            status = (int)statusObj;
            Logger.Debug("Evritra SSO GetUserProfile response status:{0}", status);
            var isSuccess = (bool)responseType.GetProperty("success").GetValue(response, null);

            return isSuccess && status == 0;
        }

        #region IUKI

        /// <summary>
        /// Finds the entry for key with the highest numeric sourceAppId, sets its value, and writes
        /// back a one-element list holding only that entry. For example, entries (k, "3") and (k,
        /// "7") select the "7" entry; with no match, a new entry carrying just key and value is
        /// sent. Returns false for an empty key or when the fetch or the write fails.
        /// </summary>
        public bool UpdateAppData(string key, string value)
        {
            bool bRet = false;
            List< UKIAppData > appDataList = null;
            UKIAppData curAppData = null;
            if (!String.IsNullOrEmpty(key))
            {
                appDataList = new List<UKIAppData>();
                if (GetAppData(ref appDataList))
                {
                    foreach (UKIAppData appdata in appDataList)
                    {
                        if (appdata.key == key)
                        {
                            // sourceAppId must parse as a long; long.Parse throws out of this
                            // method on null or non-numeric text.
                            if ( (curAppData == null) || (long.Parse (curAppData.sourceAppId) < long.Parse(appdata.sourceAppId) ) )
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
                    appDataList = new List<UKIAppData>();
                    appDataList.Add(curAppData);
                    if (SetAppData(appDataList))
                    {
                        bRet = true;
                    }
                }
            }
            return bRet;
        }


        /// <summary>
        /// Returns the value of the first entry whose key matches, in list order, which may differ
        /// from the entry UpdateAppData picks by sourceAppId. String.Empty is returned for an empty
        /// key, a failed fetch and no match alike.
        /// </summary>
        public string GetAppData(string key)
        {
            string value = String.Empty;
            List< UKIAppData > appDataList ;
            if( String.IsNullOrEmpty (key))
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
        /// Creates the profile by sending the empty JSON object "{}" through the agent's
        /// SetUserProfile; success is judged with the UserProfileResponse fields.
        /// </summary>
        public bool  CreateUKIData()
        {
            bool bRet = false;         
            if (!String.IsNullOrEmpty(_UADToken))
            {
                var ukiDataStr = "{}";
                
                if (!String.IsNullOrEmpty(ukiDataStr))
                {
                    Object[] parameters = new Object[] { _UADToken, ukiDataStr };
                    Object response = ssoClsType?.GetMethod("SetUserProfile")?.Invoke(ssoAngent, parameters);
                    if (IsGetUserProfileSuccess(response))
                    {
                        bRet = true;
                    }

                }
            }
            return bRet;
        }

        /// <summary>
        /// Returns the deserialized profile on success; otherwise it logs the raw response as JSON
        /// and returns null.
        /// </summary>
        public EvritraUKIData  GetUKIData()
        {
            Object[] parameters = new Object[] { _UADToken };
            Object response = ssoClsType?.GetMethod("GetUserProfile")?.Invoke(ssoAngent, parameters);
            if (IsGetUserProfileSuccess(response))
            {
                return JsonConvert.DeserializeObject<EvritraUKIData>((String)response.GetType().GetProperty("jsonResponse").GetValue(response, null));
            }
            else
            {
                LogHelper.LogDebug("Failed to get UKI data:{0}", JsonHelper.ToJson<Object>(response));
                return null;
            }
        }

        /// <summary>
        /// Asks the agent for a token without user interaction. The new token is kept and announced
        /// only if UKIHelper.IsSSOTokenValid accepts it. A failed status, a rejected token or any
        /// exception returns false and leaves _UADToken unchanged.
        /// </summary>
        public bool RefreshToken()
        {
            LogHelper.LogInfo("Refresh token raise.");
            String UADToken = String.Empty;
            bool bValueable = false;
            try
            {
                Object ssoResponse = ssoClsType.GetMethod("RequestTokenSilently")?.Invoke(ssoAngent, null);
                int status = -1;
                if (IsSSOResponseSuccess(ssoResponse, out status))
                {
                    UADToken = (String)ssoResponse.GetType().GetProperty("uadToken").GetValue(ssoResponse, null);
                    bValueable = UKIHelper.IsSSOTokenValid(UADToken);
                    if(bValueable)
                    {
                        _UADToken = UADToken;
                        FireTokenRefreshEvent?.Invoke(UADToken); 
                    }
                }
                else
                {
                    LogHelper.LogError("called SSO API RequestToken failed in GetUserProfile, errCode:" + status);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("Exception called GetUserProfile ... info:" + ex.Message);
            }
            return bValueable;
        }

        /// <summary>
        /// Delegates to UKIHelper.IsTokenExpired with tokenCreated and the fixed value 43200.
        /// </summary>
        public bool IsTokenExpired(long tokenCreated)
        {
            return UKIHelper.IsTokenExpired(tokenCreated, 43200L); 

        }

        /// <summary>
        /// Raised by RefreshToken with the new token, right after it replaces _UADToken.
        /// </summary>
        public event Action<string> FireTokenRefreshEvent;

        #endregion

        #region Variable and constructur

        /// <summary>
        /// These three fields are set only in the constructor and stay null when loading fails.
        /// </summary>
        private Assembly assembly;
        private Type ssoClsType;
        private Object ssoAngent;
        private string _UADToken = string.Empty;
        private string _AppID = string.Empty;
        #endregion // Variable and constructur
    }
}
