/*
 * Drives sign-in through an SSO component loaded by reflection and held in one lazily created
 * shared instance. TokenExists and GetUri tell whether a saved token exists and, if not, supply a
 * logon URL. A loaded page's HTML document is then passed to FindTokenOrErrorPage, which shares
 * the token fields it finds through EnableSSO, and GetUserProfile reads the token, user name and
 * user id. Each public call resets lastError and sets it before returning, and a status of 8 from
 * the component is reported as InvalidTime.
 */
using System;
using System.IO;
using System.Reflection;
using mshtml;
using NLog;

namespace EvvoVik.EvritraID.SSO
{
    public class EvritraIDSSOEx
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once by GetInstance; mLock guards only that creation.
        /// </summary>
        private static EvritraIDSSOEx mInstance = null;
        private static readonly object mLock = new object();

        /// <summary>
        /// No_Error, NoError and None share the value 0, so a check against any of them matches the
        /// same result.
        /// </summary>
        public enum SSO_Error_Type
        {
            //not happen
            No_Error = 0,
            NoError = No_Error,
            None = No_Error,

            //when evritra id laucher not installed
            InitFailed,

            //return if SSO done and current user has signed in
            SignedIn,

            //when evritra id sso has no token avaivable
            TokenNotExist,

            //token isn't valid for it contains "Error"keyword
            UADTokenIsInValid,

            //uri isn't valid
            UriIsInValid,

            //invoke method of Evritra sso failed
            CalledSsoFailed,
            InvalidTime,

            //default, not be gotten info
            Unknown
        }

        #region Variable and constructur

        /// <summary>
        /// Filled by the constructor and left null when loading the DLL, finding the type or
        /// creating the agent fails. TokenExists, GetUri and GetUserProfile test ssoAngent before
        /// invoking anything.
        /// </summary>
        private Assembly assembly;
        private Type ssoClsType;
        private Object ssoAngent;

        private String uadToken;
        /// <summary>
        /// Shared by every caller of the single instance, so read a call's result through
        /// GetLastSSOError before another public call overwrites it.
        /// </summary>
        private SSO_Error_Type lastError = SSO_Error_Type.No_Error;

        #endregion // Variable and constructur

        #region member
        /// try to create a instance of sso assemble.
        /// needs "Evritra.Account.SSO.dll" exists in current dir.
        private EvritraIDSSOEx(string appID = null)
        {
            // Falls back to Constants.appID when no id is given, which is the only path
            // GetInstance uses. Exceptions are logged and leave the fields null, but the instance
            // is still created.
            try
            {
                if (appID == null)
                {
                    appID = Constants.appID;
                }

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
                Object[] parameters = new Object[] { appID };
                if (ssoClsType != null)
                {
                    ssoAngent = Activator.CreateInstance(ssoClsType, parameters);
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Init EvritraIDSSO failed with info:" + ex.Message);
            }
        }
        #endregion //member

        #region public method

        // use thread safe singleton instance.
        public static EvritraIDSSOEx GetInstance()
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both saw null from each constructing one.
            if (mInstance == null)
            {
                lock (mLock)
                {
                    if (mInstance == null)
                    {
                        mInstance = new EvritraIDSSOEx(null );
                    }
                }
            }

            return mInstance;
        }

        /// <summary>
        /// before call this method, you must make sure that the Evritra SSO laucher has been installed.
        /// check whether we have saved token or not.
        /// </summary>
        /// <returns></returns>
        public bool TokenExists()
        {
            lastError = SSO_Error_Type.No_Error;
            try
            {
                // Without an agent, the method returns false while lastError stays No_Error,
                // unlike GetUri and GetUserProfile, which report InitFailed.
                if (ssoAngent != null)
                {
                    MethodInfo tokenExistsMethod = ssoClsType.GetMethod("TokenExists");
                    Type type = assembly.GetType("Evritra.Account.SSO.Response.CheckTokenResponse");
                    object response = tokenExistsMethod?.Invoke(ssoAngent, null );
                    // tokenExists is read before the success check, so a null response makes this
                    // read throw, and the catch reports CalledSsoFailed.
                    var tokenExist = (bool) type?.GetProperty("tokenExists").GetValue(response, null);
                    var tokenSSoCalled = IsSSOResponseSuccess( response, out int status );
                    // Status 8 gives InvalidTime. A token with a successful call gives true, a
                    // token with a failed call gives CalledSsoFailed, no token with a successful
                    // call gives TokenNotExist, and anything else gives CalledSsoFailed. Only the
                    // second case returns true.
                    if (status == 8)
                    {
                        lastError =   SSO_Error_Type.InvalidTime;
                        return false;
                    }
                    if (tokenExist)
                    {
                        if (tokenSSoCalled)
                        {
                            lastError = SSO_Error_Type.No_Error;
                            return true;
                        }
                        lastError = SSO_Error_Type.CalledSsoFailed;
                        return false; 
                    }
                    if (tokenSSoCalled)
                    {
                        lastError = SSO_Error_Type.TokenNotExist;
                        return false;
                    }
                    lastError = SSO_Error_Type.CalledSsoFailed;
                    return false;
                }
            }
            catch (Exception ex)
            {
                lastError = SSO_Error_Type.CalledSsoFailed;
                Logger.Error($"Exception called TokenExists ... info:{ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// used for sign in, before call this method, 
        /// you must make sure that Evritra SSO has been installed,
        /// and we haven't saved token . 
        /// </summary>
        /// <param name="uri"></param>
        /// <returns> NULL(default, not gotten yet), otherwise yes or no</returns>
        public bool GetUri(out Uri uri)
        {
            lastError = SSO_Error_Type.No_Error;
            uri = null;
            try
            {
                // Returns true only when no token is saved and the silent request succeeds with an
                // http or https logonURL. A missing agent gives InitFailed, a saved token
                // SignedIn, a bad URL UriIsInValid, status 8 InvalidTime, other failures
                // CalledSsoFailed, and exceptions Unknown.
                if (ssoAngent == null)
                {
                    lastError = SSO_Error_Type.InitFailed;
                    return false;
                }

                // TokenExists overwrites lastError, but every later path here sets it again, so it
                // ends up describing GetUri's own outcome.
                if (TokenExists())
                {
                    lastError = SSO_Error_Type.SignedIn;
                    return false;
                }

                MethodInfo requestTokenSilentlyMethod = ssoClsType.GetMethod("RequestTokenSilently");
                Object ssoResponse = null;
                if (requestTokenSilentlyMethod != null)
                {
                    // If the method is not found, ssoResponse stays null and IsSSOResponseSuccess
                    // fails with status -1, which leads to CalledSsoFailed.
                    ssoResponse = requestTokenSilentlyMethod.Invoke(ssoAngent, null);
                }
                int status = -1;
                if (IsSSOResponseSuccess(ssoResponse, out status))
                {
                    // logonURL is read through the response's runtime type and cast to Uri; a null
                    // value fails IsValidURL.
                    var urlTemp = (Uri)ssoResponse.GetType().GetProperty("logonURL").GetValue(ssoResponse, null);
                    if (IsValidURL(urlTemp))
                    {
                        lastError = SSO_Error_Type.No_Error;
                        uri = urlTemp;
                        return true;
                    }
                    lastError = SSO_Error_Type.UriIsInValid;
                }
                else
                {
                    if (status == 8)
                    {
                        lastError = SSO_Error_Type.InvalidTime;
                    }
                    else
                    {
                        lastError = SSO_Error_Type.CalledSsoFailed;
                    }
                    Logger.Info("called SSO API RequestToken failed in GetSignInUri, errCode:" + status);
                }
            }
            catch (Exception ex)
            {
                lastError = SSO_Error_Type.Unknown;
                Logger.Error("Exception called GetSignInUri ... info:" + ex.Message);
            }

            return false;
        }


        /// <summary>
        /// Returns true only when the page's HTML lacks the marker "JsErrSystem show", compared
        /// ignoring case. A document that is not an IHTMLDocument3 throws on the cast and, like a
        /// null document or null HTML, ends in false.
        /// </summary>
        public bool FindSigInError(object docment)
        {
           
            try
            {
                IHTMLDocument3 doc = (IHTMLDocument3)docment;
                if (doc != null)
                {
                    string htmlText = doc.documentElement?.innerHTML;
                    string htmlTextUpper = htmlText?.ToUpperInvariant();
                    Logger.Debug("htmlText:{0}", (object )htmlText);
                    if (htmlTextUpper?.IndexOf("JsErrSystem show".ToUpperInvariant()) == -1)
                    {
                        Logger.Info("SignIn error info: no error");
                        return true;
                    }
                }
            }
            catch
            {
            }
            Logger.Info("SignIn error info: has error");
            return false;
            
        }
        /// <summary>
        /// must called in this context:
        /// call StartRequestToken async. when Token got or used cancel the sign in. in the two callback. call this please.
        /// refer to sso (Sign In demo)
        /// </summary>
        /// <param name="docment"></param>
        /// <returns></returns>
        public bool FindTokenOrErrorPage(Object docment)
        {
            try
            {
                IHTMLDocument3 doc = (IHTMLDocument3)docment;
                if (doc != null)
                {
                    // Sign-in counts as complete when both the useruad and userid elements exist.
                    // Their value attributes become the token and user id, and missing username or
                    // userguid elements give empty strings.
                    IHTMLElement token = doc.getElementById("useruad");
                    IHTMLElement userId = doc.getElementById("userid");
                    if (token != null && userId != null)
                    {
                        string tokenText = token.getAttribute("value", 0)?.ToString();
                        string userIdText = userId.getAttribute("value", 0)?.ToString();
                        IHTMLElement username = doc.getElementById("username");
                        string userNameHTMLText = (username != null ? username.getAttribute("value", 0)?.ToString() : string.Empty);
                        IHTMLElement Userguid = doc.getElementById("userguid");
                        string Userguids = (Userguid != null ? Userguid.getAttribute("value", 0)?.ToString() : string.Empty);
                        // Returns true once the fields are found, whatever SharedAuthority
                        // returns; that outcome is left in lastError.
                        SharedAuthority(tokenText, userIdText, userNameHTMLText, Userguids);
                        return true;
                    }

                    // Without the token fields, the page is scanned, ignoring case, for any of
                    // five error markers. A match is only logged, and the result is false either
                    // way.
                    string htmlText = doc.documentElement?.innerHTML;
                    string htmlTextUpper = htmlText?.ToUpperInvariant();
                    if ( htmlTextUpper?.IndexOf("images/icon-error.png".ToUpperInvariant()) != -1 ||
                        htmlTextUpper?.IndexOf("an error has occurred.".ToUpperInvariant()) != -1 ||
                        htmlTextUpper?.IndexOf("error,error,error".ToUpperInvariant()) != -1 ||
                        htmlTextUpper?.IndexOf("Error Page".ToUpperInvariant()) != -1 ||
                        htmlTextUpper?.IndexOf("JsErrSystem show".ToUpperInvariant()) != -1 )
                    {
                        Logger.Info("GetToken error ... info:");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged at Info level and the method returns false.
                Logger.Info("Exception called FindTokenOrErrorPage ... info:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// share token to other applications, such as chat app. etc.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <param name="userGUID"></param>
        /// <returns></returns>
        private bool SharedAuthority(String token, String userId, String userName, String userGUID)
        {
            lastError = SSO_Error_Type.No_Error;
            try
            {
                // Passes the four values to the component's EnableSSO. Success needs success true
                // and status 0; status 8 maps to InvalidTime and other failures to
                // CalledSsoFailed. A null ssoClsType throws here and ends in Unknown.
                MethodInfo enableSSOMethod = ssoClsType.GetMethod("EnableSSO");
                Object[] parameters = new Object[] { token, userId, userName, userGUID };
                Object response = enableSSOMethod?.Invoke(ssoAngent, parameters);
                int status = -1;
                if (IsSSOResponseSuccess(response, out status))
                {
                    Logger.Info("EvvoVik.LenvoIDSSOEx.SharedAuthority Shared your token successfully.");
                    lastError = SSO_Error_Type.No_Error;
                    return true;
                }
                if (status == 8)
                {
                    lastError = SSO_Error_Type.InvalidTime;
                }
                else
                {
                    lastError = SSO_Error_Type.CalledSsoFailed;
                }
                Logger.Info("called SSO API EnableSSO failed in SharedAuthority, errCode:" + status);
            }
            catch (Exception ex1)
            {
                lastError = SSO_Error_Type.Unknown;
                Logger.Error("Exception called SharedAuthority ... info:" + ex1.Message);
            }

            return false;
        }

        /// <summary>
        /// call this method to get the user profiles data. include userName, userId
        /// and userUad (used for exchange server).
        /// you must called GetSignInUri(), sign-in. 
        /// SignIn method callback(HandleAfterSignedInEvent-->FindTokenAndErrorPage. got true. call this method.
        /// ), then call this method.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="ukiData"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public SSO_Error_Type GetUserProfile(out string userName, out string ukiData, out string token)
        {
            // The out values start empty so every return leaves them defined, and the returned
            // value equals lastError, with No_Error meaning all three were filled. On failure they
            // may still hold what was read before a check failed; for example, token keeps a value
            // equal to Error.
            userName = String.Empty;
            ukiData = String.Empty;
            token = String.Empty;
            lastError = SSO_Error_Type.No_Error; 
            try
            {
                if (ssoAngent == null)
                {
                    // need INIT
                    lastError = SSO_Error_Type.InitFailed;
                    return lastError;
                }

                Object ssoResponse = ssoClsType.GetMethod("RequestTokenSilently")?.Invoke(ssoAngent, null);
                int status = -1;
                if (IsSSOResponseSuccess(ssoResponse, out status))
                {
                    token = (String)ssoResponse.GetType().GetProperty("uadToken").GetValue(ssoResponse, null);
                    if (IsSSOTokenValid(token))
                    {
                        userName = (String)ssoResponse.GetType().GetProperty("userName").GetValue(ssoResponse, null);
                        // ukiData receives the component's userId property. An empty name or id
                        // marks the result UADTokenIsInValid, while the values stay in the out
                        // parameters.
                        ukiData = (String)ssoResponse.GetType().GetProperty("userId").GetValue(ssoResponse, null);
                        if (userName == "" || ukiData == "")
                        {
                            Logger.Info("Get UAD Token Failed!");
                            lastError = SSO_Error_Type.UADTokenIsInValid;
                        }
                    }
                    else
                    {
                        lastError = SSO_Error_Type.UADTokenIsInValid;
                    }
                }
                else
                {
                    if (status == 8)
                    {
                        lastError = SSO_Error_Type.InvalidTime;
                    }
                    else
                    {
                        lastError = SSO_Error_Type.CalledSsoFailed;
                    }
                    Logger.Info("called SSO API RequestToken failed in GetUserProfile, errCode:" + status);
                }
            }
            catch (Exception ex)
            {
                lastError = SSO_Error_Type.Unknown;
                Logger.Error("Exception called GetUserProfile ... info:" + ex.Message);
            }
            return lastError;
        }
        /// <summary>
        /// quite sign and clear token information from local. 
        /// maybe used by SignOut button in MyInfo page.
        /// </summary>
        /// <returns></returns>
        public bool SignOut(bool clearDeviceToken)
        {
            // ClearCredential's result is cast straight to bool with no catch here, so a missing
            // method or null ssoClsType throws to the caller.
            bool success = (bool)ssoClsType.GetMethod("ClearCredential")?.Invoke(ssoAngent, null);
            if (success)
            {
                Logger.Warn("ClearCredential: Success");
            }
            else
            {
                Logger.Warn("ClearCredential: Failure");
            }
            return success;
        }
        #endregion // public method
        #region  private method
        /// <summary>
        /// check whether sso called successfully or not.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private bool IsSSOResponseSuccess(Object response, out int status)
        {
            if (response == null)
            {
                status = -1;
                return false;
            }
            // Every response judged here is read through CheckTokenResponse, including EnableSSO
            // and RequestTokenSilently results. For example, success true with status 8 returns
            // false and passes 8 to callers, which map it to InvalidTime.
            var responseType = assembly.GetType("Evritra.Account.SSO.Response.CheckTokenResponse");

            var statusobj = responseType?.GetProperty("status")?.GetValue(response, null);
            status = (int) statusobj;

            var isSuccess = (bool)responseType?.GetProperty("success").GetValue(response, null);

            return  isSuccess && status  ==  0 ;
        }
        /// <summary>
        /// Reports the outcome of the most recent public call on the shared instance.
        /// </summary>
        public SSO_Error_Type GetLastSSOError()
        {
            return lastError;
        }
        /// <summary>
        /// A token passes when it is non-empty and not equal to Error. IsSSOTokenError matches the
        /// whole string ignoring case, so "error" fails while "ErrorX" passes.
        /// </summary>
        private bool IsSSOTokenValid(string token)
        {
            return !string.IsNullOrEmpty(token) && !IsSSOTokenError(token);
        }
        /// <summary>
        /// Accepts only the http and https schemes; null or a file URI fails.
        /// </summary>
        private bool IsValidURL(Uri url)
        {
            return null != url && (Uri.UriSchemeHttp == url.Scheme || Uri.UriSchemeHttps == url.Scheme);
        }
        private bool IsSSOTokenError(string token)
        {
            return !String.IsNullOrEmpty(token) && String.Equals(@"Error", token, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
