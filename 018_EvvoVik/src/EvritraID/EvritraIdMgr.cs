/*
 * Runs account sign-in against a remote identity service: login, logout, password reset, account
 * creation with a follow-up login and profile setup, ticket exchange, and profile reads and
 * writes. One lazily created instance holds the API language, device id and service host that
 * every request shares, and Init should run before login or signup so the device id is filled.
 * Each public *Async method queues its work on the thread pool, returns NoError at once, and
 * reports through an event raised on the worker thread. Every request posts through its own
 * WebRequestAgent and checks network and exception state with IsConnectionErrAndException. XML
 * replies are then mapped to EErrorType, and Error/Code replies go through ConvertToError.
 */
using MigrationTool.Transfer.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using EvvoVik.Utils;
using EvvoVik.WebRequest;
using WebSearch;
using NLog;
using EvvoVik.View.Container;
using DataMigration.EvritraId;
using System.Globalization;
using System.Xml.Linq;
using System.Security;
using System.Xml;
using System.IO;

namespace EvvoVik.EvritraID
{
    public class EvritraIdMgr
    {
        /// <summary>
        /// Offset that ConvertToError adds to a position in m_strErrorTable to get an EErrorType
        /// value, so position 0 maps to value 8.
        /// </summary>
        private static int m_index = 8;
        /// <summary>
        /// Created by GetInstance under mLock, and the lock is only taken while this is still null.
        /// </summary>
        private static EvritraIdMgr mInstance = null;
        private static readonly object mLock = new object();
        /// <summary>
        /// Realm sent as a parameter on most requests and passed to GetAuthUST as the ticket realm.
        /// It is the same text as GetAuthUST's default realm argument.
        /// </summary>
        private const String mRealm = "uki.lps.evritra.com";
        /// <summary>
        /// Static default kept when SetAPILang finds no matching table entry. It is sent as the
        /// lang parameter and is the fallback language in SaveProfileData.
        /// </summary>
        private static String mLang = "en_US";
        /// <summary>
        /// ConvertToError turns each service error code into an EErrorType value by its position
        /// plus m_index. Inserting, removing or reordering an entry shifts every later mapping, so
        /// this order must stay in step with the enum's member values.
        /// </summary>
        private String[] m_strErrorTable = {
             "USS-0100",
             "USS-0101",
             "USS-0103",
             "USS-0151",
             "USS-0135",
             "USS-0120",
             "USS-0540",
             "USS-0121",
             "USS-0104",
             "USS-0140",
             "USS-0180",
             "USS-0170",
             "SDK-NO-INIT" ,
             "WSDK-UNKNOWN" 
        };
        /// <summary>
        /// Two-letter region code set by the constructor. It stays empty when the current region
        /// reports an empty name.
        /// </summary>
        private static string mCountry = "";
        #region event
        /// <summary>
        /// The private *IsFinished helpers raise these events on the thread-pool thread that did
        /// the work, so handlers must marshal to a UI thread themselves. An event with no
        /// subscribers is skipped.
        /// </summary>
        public event Action<LoginResult> LoginFinished;
        public event Action<EErrorType> LogoutFinished;
        public event Action<LoginResult> SignupFinished;
        public event Action<EErrorType> CreateAccountFinished;
        public event Action<EErrorType> ForgotPasswordHandlingFinished;
        public event Action<Boolean> ValidateTokenFinished;
        #endregion
        /// <summary>
        /// Filled by Init from the cache and sent as deviceid for login, account creation and
        /// marketing registration. It stays empty until Init runs.
        /// </summary>
        private String mDeviceID = "";
        /// <summary>
        /// Init resets this and mMTM to empty, and nothing else in the class assigns them, so
        /// RegisterMarketingEmail falls back to DeviceInfo for serial and model.
        /// </summary>
        private String mSN = "";
        private String mMTM = "";
        /// <summary>
        /// Host chosen once by SetRocketService in the constructor. It is used for the ticket,
        /// service-ticket and client logout URLs.
        /// </summary>
        private String mRocketServiceValue = "";
        /// <summary>
        /// Only IsNetworkAvailable uses this agent, because every request method creates its own
        /// WebRequestAgent.
        /// </summary>
        private WebRequestAgent mAgent;

        private const string RocketServiceUS = "uss-us.lenovomm.com";
        private const string RocketServiceChina = "uss.lenovomm.com";

        /// <summary>
        /// Language and host are fixed here, on the first GetInstance call, so later culture
        /// changes do not reach them.
        /// </summary>
        private EvritraIdMgr()
        {
            SetAPILang();
            SetRocketService();

            // An empty region name leaves mCountry at its previous value, which is empty on first
            // construction.
            string Country = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
            if (!string.IsNullOrEmpty(Country))
            {
                mCountry = Country;
            }
            mAgent = new WebRequestAgent();
        }

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once the instance exists, and
        /// the inner test stops two threads that both saw null from building two instances.
        /// </summary>
        public static EvritraIdMgr GetInstance()
        {
            if (mInstance == null)
            {
                lock (mLock)
                {
                    if (mInstance == null)
                    {
                        mInstance = new EvritraIdMgr();
                    }
                }
            }
            return mInstance;
        }

        /// <summary>
        /// Must run before login, signup or marketing registration, because those send mDeviceID.
        /// When the cache has no user name, tokens stored under an empty name are removed.
        /// </summary>
        public void Init()
        {
            mDeviceID = CacheMgr.GetInstance().GetDeviceIDForLIDAPI();
            mSN = string.Empty;
            mMTM = string.Empty;
            if (String.IsNullOrEmpty(CacheMgr.GetInstance().GetUserName()))
            {
                CacheMgr.GetInstance().RemoveTokenWithNameEmpty();
            }
        }

        /// <summary>
        /// Matches the lowercase UI culture name (for example en-us) against the first column of
        /// SSOHelp.LANG_TABLE. Each entry is lowercased, its underscores become hyphens, and the
        /// first entry whose hyphenated form contains the culture name wins. mLang keeps the
        /// lowercased underscore form, so an entry written en_US becomes en_us. A neutral name such
        /// as en matches the first entry containing it. The invariant culture's empty name leaves
        /// mLang unchanged.
        /// </summary>
        private void SetAPILang()
        {
            String lang = CultureInfo.CurrentUICulture.Name.ToLower();
            if (!string.IsNullOrEmpty(lang))
            {
                for (int i = 0; i < SSOHelp.LANG_MAX; i++)
                {
                    String lidLang = (SSOHelp.LANG_TABLE[i, 0]).ToLower();
                    String lidLangName = lidLang.Replace('_', '-');
                    if (lidLangName.Contains(lang))
                    {
                        mLang = lidLang;
                        // These two checks test lidLang before the hyphen replacement and swap the
                        // table value for a fixed code.
                        if (lidLang.Contains("zh-tw"))
                        {
                            mLang = "zh_Hant";
                            break;
                        }
                        else if (lidLang.CompareTo("nb") == 0)
                        {
                            mLang = "no_NO";
                            break;
                        }
                        // Any other match also stops at the first hit, so table order decides
                        // which entry wins.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// This does not gate the request methods, which each detect network failure after posting
        /// through IsConnectionErrAndException.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            return mAgent.IsNetworkAvailable();
        }

        #region Login Interface
        /// <summary>
        /// Returns NoError as soon as the work is queued, and the real outcome, service ticket and
        /// uid arrive through LoginFinished. The result carries the caller's own secureName object,
        /// not a copy made here.
        /// </summary>
        public int LoginAsync(SecureString secureName, SecureString securePassword)
        {
            ThreadPool.QueueUserWorkItem(delegate (object Action)
            {
                // Plain copies exist only inside the worker and are handed to DestroyPlainString
                // right after the request, whatever its result.
                String name = SecureStringHelper.GetPlainStringFromSecureString(secureName);
                String pwd = SecureStringHelper.GetPlainStringFromSecureString(securePassword);
                SecureString ust = null;
                SecureString ukiData = null;
                EErrorType res = EErrorType.UnknownError;

                LoginWithCltApi(name, pwd, out ust, out ukiData, out res);

                name = SecureStringHelper.DestroyPlainString(name);
                pwd = SecureStringHelper.DestroyPlainString(pwd);

                LoginIsFinished(new LoginResult()
                {
                    Errortype = res,
                    SecureUserName = secureName,
                    SecureUkiData = ukiData,
                    SecureToken = ust,
                });
            });
            return ((int)EErrorType.E_ErrorType_NoError);
        }

        /// <summary>
        /// Gets a ticket-granting ticket for name and password, stores it in the cache, then
        /// exchanges it through GetUKIData for a service ticket (ust) and the account uid
        /// (ukiData). An empty name or password gives InvalidParam with no request. Both outputs
        /// stay null unless the exchange succeeds, and after an accepted login eRet ends as the
        /// GetUKIData result.
        /// </summary>
        private void LoginWithCltApi(string name, string pwd, out SecureString ust, out SecureString ukiData, out EErrorType eRet)
        {
            eRet = EErrorType.UnknownError;
            ust = null;
            ukiData = null;
            if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(pwd))
            {
                eRet = EErrorType.E_ErrorType_InvalidParam;
                return;
            }
            try
            {
                IWebRequestAgent http = new WebRequestAgent();
                // The trailing ? lets the email or msisdn pair below be appended straight onto the
                // URL.
                string url = string.Format("https://{0}/authen/1.2/tgt/user/get?", mRocketServiceValue);

                //Create Parameter
                Dictionary<String, String> param = new Dictionary<String, String>();
                // Fixed device descriptors. Only deviceid varies, and it is empty if Init has not
                // run.
                param.Add("devicecategory", "unknown");
                param.Add("devicefamily", "unknown");
                param.Add("deviceid", mDeviceID);
                param.Add("deviceidtype", "imei");
                param.Add("devicemodel", "unknown");
                param.Add("devicevendor", "EVRITRA");
                param.Add("osversion", "Microsoft Windows");
                param.Add("source", Helper.GetSourceName("signin"));
                // The password goes in the parameter dictionary, while the name goes into the
                // query string below.
                param.Add("password", pwd);

                // An '@' that is not the first character makes the name an email address; anything
                // else is sent as a phone number (msisdn). The name goes into the query string
                // percent-encoded.
                if (name.IndexOf('@') > 0)
                {
                    url += "email=" + Uri.EscapeDataString(name);
                }
                else
                {
                    url += "msisdn=" + Uri.EscapeDataString(name);

                }
                String response = http.PostSynchronously(url, param);
                // On a network error or agent exception, eRet is Network or UnknownError and the
                // reply is not parsed.
                if (IsConnectionErrAndException(http, out eRet))
                {
                    return;
                }
                String username = "";
                String tgt = "";
                String accountId = "";
                eRet = ParseLoginResponse(response, out username, out accountId, out tgt);

                //If success to login, store tgt, ust, username, userid, and get the uki.
                if (EErrorType.E_ErrorType_NoError == eRet)
                {
                    // The cache stores the plain TGT keyed by the user name taken from the reply,
                    // not the name that was typed.
                    CacheMgr.GetInstance().StoreAccountTGT(username, tgt);
                    SecureString sTgt = SecureStringHelper.GetSecureStringFromPlaintring(tgt);
                    // Stays null when the TGT cannot be wrapped. In that case eRet becomes Unknown
                    // and both outputs stay null.
                    MigrationTool.Transfer.Helper.Tuple<EErrorType, SecureString> ret = null;
                    if (sTgt != null)
                    {
                        ret = GetUKIData(sTgt, out ust);
                    }
                    else
                    {
                        eRet = EErrorType.E_ErrorType_Unknown;
                    }
                    if (ret != null)
                    {
                        // A failed ticket exchange turns an accepted login into a failure here,
                        // while the TGT stays in the cache.
                        eRet = ret.Item1;
                        ukiData = ret.Item2;
                    }
                    // The wrapped TGT was only needed for GetUKIData and is destroyed on both
                    // paths.
                    SecureStringHelper.DestroySecureString(sTgt);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads a service-ticket reply. A TicketInfos root gives NoError, with st set to the
        /// TicketInfo/Value text or empty when that element is absent. An Error root gives the
        /// mapped Code, or Uss when there is no Code, and any other root gives UnknownError. Empty
        /// or malformed input gives UnknownError with st empty, because st is only assigned after
        /// parsing succeeds.
        /// </summary>
        private EErrorType ParseTicketInfos(string html, out string st)
        {
            st = "";
            EErrorType ret = EErrorType.UnknownError;
            if (String.IsNullOrEmpty(html))
            {
                return ret;
            }

            try
            {
                XElement root = XDocument.Parse(html).Root;
                if (root == null)
                {
                    return ret;
                }

                var ticketInfo = string.Empty;
                // Root names are compared as XName values, so a root in an XML namespace does not
                // match.
                if (root.Name == "TicketInfos")
                {
                    XElement TicketInfo = root.Element("TicketInfo");
                    XElement Value = TicketInfo?.Element("Value");
                    if (Value != null)
                    {
                        ticketInfo = Value.Value;
                    }

                    XElement TTL = TicketInfo?.Element("TTL");
                    XElement verified = TicketInfo?.Element("verified");
                    if (verified != null)
                    {
                        String result = verified.Value;
                    }
                    ret = EErrorType.E_ErrorType_NoError;
                }
                else if (root.Name == "Error")
                {
                    XElement Code = root.Element("Code");
                    if (Code != null)
                    {
                        ret = ConvertToError(Code.Value);
                    }
                    else
                    {
                        ret = EErrorType.E_ErrorType_Uss;
                    }
                }
                // Reached for every parsed root, so an Error root or an unknown root leaves st
                // empty.
                st = ticketInfo;
            }
            catch (Exception)
            {

            }
            return ret;
        }

        /// <summary>
        /// Reads the login reply. A LoginResponse root gives NoError, with tgt, user id and user
        /// name taken from TicketInfo's Value, Userid and Username children, each empty when
        /// missing. An Error root maps its Code. Any other root, and XML that fails to parse, gives
        /// InvalidTGT, and an empty reply gives UnknownError.
        /// </summary>
        private EErrorType ParseLoginResponse(string html, out string name, out string accountId, out string tgt)
        {
            name = "";
            tgt = "";
            accountId = "";
            EErrorType ret = EErrorType.UnknownError;
            if (String.IsNullOrEmpty(html))
            {
                return ret;
            }

            try
            {
                XElement root = XDocument.Parse(html).Root;
                if (root == null)
                {
                    return EErrorType.E_ErrorType_Network;
                }

                var ticketInfo = string.Empty;
                var userId = string.Empty;
                var userName = string.Empty;
                if (root.Name == "LoginResponse")
                {
                    XElement TicketInfo = root.Element("TicketInfo");
                    XElement Value = TicketInfo?.Element("Value");
                    if (Value != null)
                    {
                        ticketInfo = Value.Value;
                    }

                    XElement TTL = TicketInfo?.Element("TTL");
                    XElement Userid = TicketInfo?.Element("Userid");
                    if (Userid != null)
                    {
                        userId = Userid.Value;
                    }

                    XElement Username = TicketInfo?.Element("Username");
                    if (Username != null)
                    {
                        userName = Username.Value;
                    }
                    ret = EErrorType.E_ErrorType_NoError;
                }
                else if (root.Name == "Error")
                {
                    XElement Code = root.Element("Code");
                    if (Code != null)
                    {
                        ret = ConvertToError(Code.Value);
                    }
                    else
                    {
                        ret = EErrorType.E_ErrorType_Uss;
                    }
                }
                else
                {
                    // An unexpected root counts as an invalid ticket, not a service error.
                    ret = EErrorType.E_ErrorType_InvalidTGT;
                }
                // The outputs are written only after parsing succeeds, so they stay empty when an
                // exception is caught.
                name = userName;
                tgt = ticketInfo;
                accountId = userId;
            }
            catch (Exception)
            {
                ret = EErrorType.E_ErrorType_InvalidTGT;
            }
            return ret;
        }
        #endregion
        #region Logout Interface
        /// <summary>
        /// Picks the logout call by token length: under 200 characters goes to the server logout
        /// with lpsust, 200 or more to the client logout with lpsutgt. An empty token reports
        /// InvalidParam. The method returns NoError at once and reports through LogoutFinished.
        /// </summary>
        public int LogoutAsync(SecureString secureToken)
        {

            ThreadPool.QueueUserWorkItem(delegate (object Action)
            {
                EErrorType ret;
                String token = SecureStringHelper.GetPlainStringFromSecureString(secureToken);
                if (String.IsNullOrEmpty(token))
                {
                    ret = EErrorType.E_ErrorType_InvalidParam;
                }
                else
                {
                    if (token.Length < 200)
                    {
                        ret = LogoutWithSrvApi(token);
                    }
                    else
                    {
                        ret = LogoutWithCltApi(token);
                    }

                    // Only the non-empty path holds a plain copy to destroy.
                    token = SecureStringHelper.DestroyPlainString(token);
                }
                LogoutIsFinished(ret);
            });
            return ((int)EErrorType.E_ErrorType_NoError);
        }

        /// <summary>
        /// Server-side logout at a fixed host. Success needs an OK status and an empty body. Any
        /// body, even with an OK status, goes to GetErrorCodeInXml, which gives UnknownError unless
        /// the root is Error.
        /// </summary>
        private EErrorType LogoutWithSrvApi(string token)
        {
            EErrorType eRet = EErrorType.UnknownError;
            if (String.IsNullOrEmpty(token))
            {
                return EErrorType.E_ErrorType_InvalidParam;
            }

            String url = "https://passport.evritra.com/interserver/authen/1.2/clientlogout";

            //Create Parameter
            Dictionary<String, String> param = new Dictionary<String, String>();
            param.Add("realm", mRealm);
            param.Add("lang", mLang);
            param.Add("source", Helper.GetSourceName("signout"));
            // The local client IP is sent alongside the ticket, as in the other fixed-host
            // requests.
            String ipAddress = Helper.GetIpAddress();
            param.Add("clientip", ipAddress);
            param.Add("lpsust", token);
            //Call Web Request
            IWebRequestAgent http = new WebRequestAgent();
            string response = http.PostSynchronously(url, param);

            //If there is no network connection or response is time out  
            if (IsConnectionErrAndException(http, out eRet))
            {
                return eRet;
            }

            //If success to get response
            if (http.IsOk() && String.IsNullOrEmpty(response))
            {
                return EErrorType.E_ErrorType_NoError;
            }
            else
            {
                eRet = GetErrorCodeInXml(response);
            }
            return eRet;
        }

        /// <summary>
        /// Client logout at the SetRocketService host. Unlike LogoutWithSrvApi, an OK status counts
        /// as success whatever the body holds. A non-OK reply is mapped by GetErrorCodeInXml, and a
        /// caught exception returns eRet as last assigned.
        /// </summary>
        private EErrorType LogoutWithCltApi(string token)
        {
            EErrorType eRet = EErrorType.UnknownError;
            if (String.IsNullOrEmpty(token))
            {
                return EErrorType.E_ErrorType_InvalidParam;
            }
            try
            {

                string url = string.Format("https://{0}/authen/1.2/clientlogout", mRocketServiceValue);

                //Create Param
                Dictionary<String, String> param = new Dictionary<String, String>();
                param.Add("lpsutgt", token);
                param.Add("source", Helper.GetSourceName("signout"));
                param.Add("lang", mLang);
                //Call WebRequester
                IWebRequestAgent http = new WebRequestAgent();
                string response = http.PostSynchronously(url, param);
                //Check Network Error
                if (IsConnectionErrAndException(http, out eRet))
                {
                    return eRet;
                }

                if (http.IsOk())
                {
                    return EErrorType.E_ErrorType_NoError;
                }
                else
                {
                    eRet = GetErrorCodeInXml(response);
                }
            }
            catch (Exception)
            {
            }
            return eRet;
        }
        #endregion

        #region forgot password
        /// <summary>
        /// Returns NoError once the work is queued, and ForgotPasswordHandlingFinished carries the
        /// result of ForgotPassword.
        /// </summary>
        public Int32 ForgotPasswordAsync(string email)
        {
            ThreadPool.QueueUserWorkItem(delegate (object Action)
            {
                EErrorType result = ForgotPassword(email);
                ForgotPasswordHandlingIsFinished(result);
            });
            return ((int)EErrorType.E_ErrorType_NoError);
        }

        private EErrorType ForgotPassword(string email)
        {
            EErrorType eRet = EErrorType.UnknownError;

            if (String.IsNullOrEmpty(email))
            {
                eRet = EErrorType.E_ErrorType_InvalidUsername;
            }
            else
            {
                if (email.IndexOf('@') <= 0)
                {
                    eRet = EErrorType.E_ErrorType_InvalidUsername;
                }
                else
                {
                    //Create URL
                    String url = "https://passport.evritra.com/interserver/authen/1.2/resetpassword?";
                    // The address is percent-encoded into the query string, while realm, language,
                    // source and client IP go in the parameters.
                    url += "email=" + Uri.EscapeDataString(email);

                    //Create param
                    Dictionary<String, String> param = new Dictionary<String, String>();
                    param.Add("realm", mRealm);
                    param.Add("lang", mLang);
                    param.Add("source", Helper.GetSourceName("forgot"));
                    String ipAddress = Helper.GetIpAddress();
                    param.Add("clientip", ipAddress);

                    //Calling Web Requestor
                    IWebRequestAgent http = new WebRequestAgent();
                    string response = http.PostSynchronously(url, param);

                    //If there is no network connection or response is time out  
                    if (!IsConnectionErrAndException(http, out eRet))
                    {
                        //If success to get response
                        if (http.IsOk())
                        {
                            if (String.IsNullOrEmpty(response))
                            {
                                return EErrorType.E_ErrorType_NoError;
                            }
                        }
                        eRet = GetErrorCodeInXml(response);
                    }


                }
            }
            return eRet;
        }
        #endregion
        #region Create Account Interface
        /// <summary>
        /// Runs the whole signup on one worker: CreateAccountSynchrously, CreateAccountFinished,
        /// then, only on success, a login retry loop, LoginFinished, post-sign-in steps and profile
        /// writes, and last SignupFinished. firstName, lastName and isMarketChecked are only used
        /// after a successful login. Returns NoError once queued.
        /// </summary>
        public Int32 SignupAsync(SecureString secureEmail, SecureString securePassword, string firstName, string lastName, Boolean isMarketChecked)
        {
            ThreadPool.QueueUserWorkItem(delegate (object Action)
            {
                String name = SecureStringHelper.GetPlainStringFromSecureString(secureEmail);
                String pwd = SecureStringHelper.GetPlainStringFromSecureString(securePassword);
                // An empty email or password makes CreateAccount return InvalidUsername without a
                // request.
                EErrorType result = CreateAccountSynchrously(name, pwd);
                CreateAccountIsFinished(result);

                SecureString ukiData = null;
                SecureString newToken = null;
                EErrorType eRet = EErrorType.UnknownError;

                //login after create account
                if (EErrorType.E_ErrorType_NoError == result)
                {
                    // Ten tries, each after a 500 ms sleep, so NoAccount on every try waits about
                    // 5 s before giving up. ConvertToError maps InvalidPassword to NoAccount, so
                    // both replies keep the loop going, and any other result, success or failure,
                    // ends it.
                    int times = 10;//max try 5s.

                    while (times-- > 0)
                    {
                        Thread.Sleep(500);

                        LoginWithCltApi(name, pwd, out newToken, out ukiData, out eRet);
                        result = eRet;
                        if (EErrorType.E_ErrorType_NoAccount != result)
                        {
                            break;
                        }
                    }
                    // Raised whether or not the retries succeeded, with token and uid null unless
                    // login succeeded.
                    LoginIsFinished(new LoginResult()
                    {
                        Errortype = eRet,
                        SecureUserName = secureEmail,
                        SecureUkiData = ukiData,
                        SecureToken = newToken,
                    });

                    if (EErrorType.E_ErrorType_NoError == result)
                    {
                        // Runs the after-sign-in handling with the plain name, then reads the
                        // cached token that RegisterMarketingEmail and SaveProfileData each
                        // exchange for a service ticket.
                        MainEntry.NeedDoAfterSignIn(name);
                        string token = CacheMgr.GetInstance().GetToken();
                        if (isMarketChecked)
                        {
                            // The marketing and profile results land in eRet and do not change the
                            // signup result reported below.
                            eRet = EvritraIdMgr.GetInstance().RegisterMarketingEmail(firstName, lastName, name, token);
                        }
                        // Names are shortened by Helper.SubstringNameMaxLength before saving,
                        // while the marketing request above sent them as given.
                        string firstname = Helper.SubstringNameMaxLength(firstName);
                        string lastname = Helper.SubstringNameMaxLength(lastName);
                        eRet = EvritraIdMgr.GetInstance().SaveProfileData(token, firstname, lastname);
                    }
                }
                name = SecureStringHelper.DestroyPlainString(name);
                pwd = SecureStringHelper.DestroyPlainString(pwd);
                // Errortype is the creation error when no account was made, otherwise the last
                // login result. Token and uid are null unless login succeeded.
                SignupIsFinished(new LoginResult()
                {
                    Errortype = result,
                    SecureUserName = secureEmail,
                    SecureUkiData = ukiData,
                    SecureToken = newToken,
                });
            });
            return ((int)EErrorType.E_ErrorType_NoError);
        }

        /// <summary>
        /// Exchanges tgt for a service ticket through GetAuthUST, fetches the user information and
        /// returns userkeyinfo/oneuser/uid, or empty on any failure. When GetAuthUST fails its UST
        /// entry is empty, so GetUserInformation returns null and this returns empty.
        /// </summary>
        private string GetUserIdByProfileData(string tgt)
        {
            string accountId = "";
            IDictionary<String, Object> dict = GetAuthUST(tgt, mRealm);
            EErrorType res = GetEErrorTypeFromDictionary(dict);
            string ust = GetUSTFromDictionary(dict);
            if (EErrorType.E_ErrorType_NoError == res)
            {
                ust = GetUSTFromDictionary(dict);
            }
            string html = GetUserInformation(ust);
            if (String.IsNullOrEmpty(html))
            {
                return accountId;
            }

            try
            {
                XElement root = XDocument.Parse(html).Root;
                if (root == null)
                {
                    return accountId;
                }

                if (root.Name == "userkeyinfo")
                {
                    XElement TicketInfo = root.Element("oneuser");
                    XElement uid = TicketInfo?.Element("uid");
                    if (uid != null)
                    {
                        accountId = uid.Value;
                    }
                }
            }
            catch (Exception)
            {

            }
            return accountId;
        }

        /// <summary>
        /// Sends the opt-in registration for a new account. The account id comes from
        /// GetUserIdByProfileData(token) and may be empty. Success only needs a clean connection
        /// and an OK status, because the body is not read. A status that is not OK leaves
        /// UnknownError.
        /// </summary>
        private EErrorType RegisterMarketingEmail(string firstname, string lastname, string account, string token)
        {
            EErrorType eRet = EErrorType.UnknownError;
            try
            {
                String url = "https://www.lenovoid.com/lps/win10/oobe/2.0/";

                string userId = GetUserIdByProfileData(token);
                // Joined with one space, so two empty names still give a single space.
                string name = firstname + " " + lastname;
                string email = account;
                string currentVersion = Helper.GetCurrentVersion();
                //Create param
                Dictionary<String, String> param = new Dictionary<String, String>();
                param.Add("oobeversion", "W10_WW_1.0_A");
                param.Add("optins", "00:01:00:00");
                param.Add("liduid", userId);
                param.Add("email", email);
                param.Add("name", name);
                param.Add("lang", mLang);
                param.Add("source", "windows:evritra_ecs:EvritraIDUap:" + currentVersion);
                param.Add("deviceid", mDeviceID);
                param.Add("deviceidtype", "imei");
                var sn = mSN;
                var model = mMTM;
                // Both fall back to DeviceInfo while the cached values are empty, which Init
                // guarantees.
                if (string.IsNullOrEmpty(mSN))
                {
                    sn = DeviceInfo.GetSerialNumber();
                }
                if (string.IsNullOrEmpty(mMTM))
                {
                    model = DeviceInfo.GetModelNumber();
                }
                param.Add("model", model);
                param.Add("serial", sn);
                // Local time in the invariant sortable pattern yyyy-MM-ddTHH:mm:ss, with no zone
                // offset.
                var time = DateTime.Now.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                param.Add("date", time);

                //Calling Web Requestor
                IWebRequestAgent http = new WebRequestAgent();
                string response = http.PostSynchronously(url, param);

                //If there is no network connection or response is time out  
                if (!IsConnectionErrAndException(http, out eRet))
                {
                    //If success to get response
                    if (http.IsOk())
                    {
                        eRet = EErrorType.E_ErrorType_NoError;

                    }
                }
            }
            catch (Exception)
            {

            }
            return eRet;
        }

        /// <summary>
        /// Public synchronous entry that returns the CreateAccount result directly and raises no
        /// event.
        /// </summary>
        public EErrorType CreateAccountSynchrously(string email, string password)
        {
            return CreateAccount(email, password);
        }

        /// <summary>
        /// Creates the account with autologin set to n, so SignupAsync must log in afterwards. An
        /// empty email or password, or an email without '@' after its first character, gives
        /// InvalidUsername before any request. Success needs an OK status and an empty body, and
        /// otherwise the reply's Error code is mapped.
        /// </summary>
        private EErrorType CreateAccount(string email, string password)
        {
            EErrorType eRet = EErrorType.UnknownError;
            if (String.IsNullOrEmpty(email) || String.IsNullOrEmpty(password))
            {
                eRet = EErrorType.E_ErrorType_InvalidUsername;
            }
            else
            {
                string url = "https://passport.evritra.com/interserver/accounts/1.2/user/new/alldevice?";

                if (email.IndexOf('@') > 0)
                {
                    url += "email=" + Uri.EscapeDataString(email);
                }
                else
                {
                    return EErrorType.E_ErrorType_InvalidUsername;
                }
                //Create Param
                Dictionary<String, String> param = new Dictionary<String, String>();
                param.Add("realm", mRealm);
                param.Add("lang", mLang);
                param.Add("source", Helper.GetSourceName(null));
                param.Add("deviceid", mDeviceID);
                param.Add("deviceidtype", "imei");
                String ipAddress = Helper.GetIpAddress();
                param.Add("clientip", ipAddress);

                param.Add("autologin", "n");

                param.Add("password", password);

                //Call WebRequester
                IWebRequestAgent http = new WebRequestAgent();
                String response = http.PostSynchronously(url, param);

                //Check Network Error
                if (IsConnectionErrAndException(http, out eRet))
                {
                    return eRet;
                }

                if (http.IsOk() && String.IsNullOrEmpty(response))
                {
                    eRet = EErrorType.E_ErrorType_NoError;
                }
                else
                {
                    eRet = GetErrorCodeInXml(response);
                }
            }
            return eRet;
        }
        #endregion

        /// <summary>
        /// Turns a token into a service ticket for realm, and the cache decides how lptgt is
        /// treated. With no known token kind the result is InvalidTGT with an empty UST. When the
        /// current token is not a TGT, lptgt itself is returned as the UST with NoError. Only a TGT
        /// leads to a request. Every path adds both RETURN_RESULT and RETURN_UST.
        /// </summary>
        public IDictionary<string, object> GetAuthUST(string lptgt, string realm = "uki.lps.evritra.com")
        {
            string st = "";
            EErrorType res = EErrorType.UnknownError;
            IDictionary<string, object> ret = new Dictionary<string, object>();
            Boolean? type = CacheMgr.GetInstance().IsCurrTokenTGT();
            if (type == null || type == false)
            {
                //token status is not tgt
                if (type != null)
                {
                    ret.Add(Constants.RETURN_RESULT, EErrorType.E_ErrorType_NoError);
                    ret.Add(Constants.RETURN_UST, lptgt);
                }
                else
                {
                    ret.Add(Constants.RETURN_RESULT, EErrorType.E_ErrorType_InvalidTGT);
                    ret.Add(Constants.RETURN_UST, st);
                }
                return ret;
            }
            // With an empty realm or token, no request is sent and the result is UnknownError with
            // an empty UST.
            if (!string.IsNullOrEmpty(realm) && !string.IsNullOrEmpty(lptgt))
            {
                try
                {
                    string url = string.Format("https://{0}/authen/1.2/st/get?", mRocketServiceValue);
                    // Realm, ticket and source travel in the query string, and PostSynchronously
                    // gets null parameters.
                    url += "realm=" + realm;
                    url += "&lpsutgt=" + lptgt;
                    url += "&source=" + Helper.GetSourceName("getst");
                    IWebRequestAgent http = new WebRequestAgent();
                    String html = http.PostSynchronously(url, null);
                    // A connection failure keeps res from IsConnectionErrAndException with st
                    // empty. Otherwise ParseTicketInfos sets both.
                    if (!IsConnectionErrAndException(http, out res))
                    {
                        res = ParseTicketInfos(html, out st);
                    }
                }
                catch (Exception)
                {
                }
            }
            ret.Add(Constants.RETURN_RESULT, res);
            ret.Add(Constants.RETURN_UST, st);
            return ret;
        }

        /// <summary>
        /// Posts the service ticket to the user-information endpoint and returns the raw reply. An
        /// empty token returns null with no request. Callers parse the userkeyinfo XML themselves.
        /// </summary>
        private string GetUserInformation(string token)
        {
            string responseBody = null;
            if (String.IsNullOrEmpty(token))
            {
                return responseBody;
            }

            string url = "https://uki.evritra.com/ukiinter/1.0/get?";

            //Create Param
            Dictionary<String, String> param = new Dictionary<String, String>();
            param.Add("realm", mRealm);
            param.Add("lang", mLang);
            param.Add("source", Helper.GetSourceName("userinfo"));
            String ipAddress = Helper.GetIpAddress();
            param.Add("clientip", ipAddress);
            param.Add("lpsust", token);

            IWebRequestAgent http = new WebRequestAgent();
            return http.PostSynchronously(url, param);
        }

        /// <summary>
        /// Exchanges the TGT for a UST through GetAuthUST, then reads the first uid element in the
        /// user-information reply. Item1 is always the GetAuthUST result, and Item2 is the uid as a
        /// SecureString, or null when none was found. sUst is set only when that result is NoError.
        /// </summary>
        private MigrationTool.Transfer.Helper.Tuple<EErrorType, SecureString> GetUKIData(SecureString sTgt, out SecureString sUst)
        {
            IDictionary<String, Object> authUST = new Dictionary<String, Object>();
            sUst = null;
            string uid = string.Empty;
            string stemp = string.Empty;
            // The plain TGT exists only for the GetAuthUST call and is destroyed right after it.
            string token = SecureStringHelper.GetPlainStringFromSecureString(sTgt);
            authUST = GetAuthUST(token, mRealm);
            token = SecureStringHelper.DestroyPlainString(token);
            EErrorType eRet = GetEErrorTypeFromDictionary(authUST);
            try
            {
                if (EErrorType.E_ErrorType_NoError == eRet)
                {
                    stemp = GetUSTFromDictionary(authUST);
                    sUst = SecureStringHelper.GetSecureStringFromPlaintring(stemp);
                    string userProfile = GetUserInformation(stemp);
                    // A null reply throws into the outer catch after sUst is set, so the caller
                    // gets NoError, a UST and a null uid.
                    if (userProfile == null)
                        throw new ArgumentNullException("userProfile");
                    MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(userProfile));
                    ms.Flush();
                    ms.Position = 0;
                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    try
                    {

                        XmlReaderSettings settings = new XmlReaderSettings();
                        // With DTD processing prohibited, a reply carrying a DOCTYPE fails to load
                        // and lands in the inner catch with uid empty.
                        settings.ProhibitDtd = true;
                        settings.IgnoreWhitespace = false;
                        XmlReader reader = XmlReader.Create(ms, settings);
                        doc.Load(reader);
                        var key = "uid";
                        // GetElementsByTagName searches the whole document, so the first uid at
                        // any depth is taken.
                        var elements = doc.GetElementsByTagName(key);
                        if (elements != null && elements.Count > 0)
                        {
                            var element = elements[0] as XmlElement;
                            if (element != null)
                            {
                                uid = element.InnerText;
                            }
                        }
                    }
                    catch
                    {
                        uid = string.Empty;
                    }
                }
            }
            catch (Exception)
            {
            }
            return new MigrationTool.Transfer.Helper.Tuple<EErrorType, SecureString>(eRet,
                !string.IsNullOrEmpty(uid) ? SecureStringHelper.GetSecureStringFromPlaintring(uid, true, false) : null);
        }

        /// <summary>
        /// Exchanges tgt for a UST, fetches user information and copies last name, first name and
        /// registration language into the result. From the first oneaddr under addresses it also
        /// copies country id, post code and address id. Each value is added only when its element
        /// exists. RETURN_RESULT is always added: NoError for a userkeyinfo root, the mapped Error
        /// code for another root, or the GetAuthUST error when no request was made.
        /// </summary>
        public IDictionary<string, object> GetProfileData(string tgt)
        {
            IDictionary<string, object> ret = new Dictionary<string, object>();
            IDictionary<String, Object> dict = GetAuthUST(tgt, mRealm);
            EErrorType res = GetEErrorTypeFromDictionary(dict);
            string ust = GetUSTFromDictionary(dict);
            try
            {
                if (EErrorType.E_ErrorType_NoError == res)
                {
                    string html = GetUserInformation(ust);

                    if (!String.IsNullOrEmpty(html))
                    {

                        XElement root = XDocument.Parse(html).Root;
                        if (root != null)
                        {
                            if (root.Name == "userkeyinfo")
                            {
                                XElement TicketInfo = root.Element("oneuser");
                                XElement lastname = TicketInfo?.Element("lastname");
                                if (lastname != null)
                                {
                                    ret.Add(Constants.PROFILE_LAST_NAME, lastname.Value);
                                }

                                XElement firstname = TicketInfo?.Element("firstname");
                                if (firstname != null)
                                {
                                    ret.Add(Constants.PROFILE_FIRST_NAME, firstname.Value);
                                }

                                XElement lang = TicketInfo?.Element("registerlang");
                                if (lang != null)
                                {
                                    ret.Add(Constants.PROFILE_LANGUAGE, lang.Value);
                                }

                                // Only the first oneaddr is read, so further addresses are
                                // ignored.
                                XElement addresses = TicketInfo?.Element("addresses");
                                if (addresses != null)
                                {
                                    XElement counters = addresses.Element("oneaddr");
                                    if (counters != null)
                                    {
                                        XElement countryid = counters.Element("countryid");
                                        if (countryid != null)
                                        {
                                            ret.Add(Constants.PROFILE_LOCATION, countryid.Value);
                                        }
                                        XElement postcode = counters.Element("postcode");
                                        if (postcode != null)
                                        {
                                            ret.Add(Constants.PROFILE_POSTCODE, postcode.Value);
                                        }
                                        XElement addrid = counters.Element("addrid");
                                        if (addrid != null)
                                        {
                                            ret.Add(Constants.PROFILE_ADDRESS_ID, addrid.Value);
                                        }
                                    }

                                }
                                res = EErrorType.E_ErrorType_NoError;
                            }
                            else
                            {
                                res = GetErrorCodeInXml(html);
                            }
                        }
                    }

                }
            }
            catch (Exception)
            {
            }
            ret.Add(Constants.RETURN_RESULT, res);
            return ret;
        }

        /// <summary>
        /// Returns NoError once queued, and ValidateTokenFinished carries the Boolean from
        /// ValidateToken.
        /// </summary>
        public Int32 ValidateTokenAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate (object Action)
            {
                Boolean result = ValidateToken();
                ValidateTokenIsFinished(result);
            });
            return ((int)EErrorType.E_ErrorType_NoError);
        }

        /// <summary>
        /// Returns false when no token is cached or when GetAuthUST yields InvalidTGT or
        /// InvalidSUST. Every other result counts as valid, network failure and UnknownError
        /// included. A cached token already marked as not a TGT returns NoError from GetAuthUST
        /// with no request, while an unknown token kind gives InvalidTGT and so false.
        /// </summary>
        private Boolean ValidateToken()
        {
            Boolean validated = true;
            string tokenFromCache = CacheMgr.GetInstance().GetToken();

            if (!string.IsNullOrEmpty(tokenFromCache))
            {
                IDictionary<string, object> ret = GetAuthUST(tokenFromCache, mRealm);
                EErrorType eErrorType = GetEErrorTypeFromDictionary(ret);

                if (EErrorType.E_ErrorType_InvalidTGT == eErrorType || EErrorType.E_ErrorType_InvalidSUST == eErrorType)
                {
                    validated = false;
                }
            }
            else
            {
                validated = false;
            }
            return validated;
        }

        private void ValidateTokenIsFinished(Boolean tokenValidated)
        {
            ValidateTokenFinished?.Invoke(tokenValidated);
        }

        /// <summary>
        /// Writes profile fields for the account behind tgt. The UST comes from GetAuthUST, and
        /// when it is empty the GetAuthUST result is returned with no request. An empty reply gives
        /// Uss, and a non-empty one is judged by processProfilData.
        /// </summary>
        public EErrorType SaveProfileData(string tgt, string firstname, string lastname, string location = "", string language = "", string addrid = "")
        {
            EErrorType res = EErrorType.UnknownError;
            IDictionary<String, Object> dict = GetAuthUST(tgt, mRealm);
            res = GetEErrorTypeFromDictionary(dict);
            string ust = GetUSTFromDictionary(dict);
            if (EErrorType.E_ErrorType_NoError == res)
            {
                ust = GetUSTFromDictionary(dict);
            }

            if (string.IsNullOrEmpty(ust))
            {
                return res;
            }

            string url = "https://uki.evritra.com/ukiinter/1.0/set?";

            //Create Param
            Dictionary<String, String> param = new Dictionary<String, String>();
            param.Add("lpsust", ust);
            param.Add("realm", mRealm);
            param.Add("source", Helper.GetSourceName("setinfo"));
            // An explicit language overrides mLang for this request only.
            var tempLang = mLang;
            if (!string.IsNullOrEmpty(language))
            {
                tempLang = language;
            }
            param.Add("lang", tempLang);
            // Names, country and address id are sent only when non-empty, so an empty argument
            // leaves that field unchanged on the server side of this request.
            if (!string.IsNullOrEmpty(lastname))
            {
                param.Add("lastname", lastname);
            }
            if (!string.IsNullOrEmpty(firstname))
            {
                param.Add("firstname", firstname);
            }

            if (!string.IsNullOrEmpty(location))
            {
                // Country is trimmed, so surrounding spaces from a form field are not stored.
                param.Add("country", location.Trim());
            }

            if (!string.IsNullOrEmpty(addrid))
            {
                param.Add("addrid", addrid);
            }

            //Call WebRequester
            IWebRequestAgent http = new WebRequestAgent();
            string result = http.PostSynchronously(url, param);
            //Check Network Error
            if (IsConnectionErrAndException(http, out res))
            {
                return res;
            }

            if (string.IsNullOrEmpty(result))
            {
                return EErrorType.E_ErrorType_Uss;
            }

            return res = processProfilData(result);

        }

        /// <summary>
        /// An UpdateSuccess root means NoError, and any other root goes to GetErrorCodeInXml.
        /// Malformed XML is caught and gives UnknownError.
        /// </summary>
        private EErrorType processProfilData(string result)
        {
            EErrorType ret = EErrorType.UnknownError;
            if (String.IsNullOrEmpty(result))
            {
                return ret;
            }

            try
            {
                XElement root = XDocument.Parse(result).Root;
                if (root == null)
                {
                    return EErrorType.E_ErrorType_Network;
                }

                if (root.Name == "UpdateSuccess")
                {
                    ret = EErrorType.E_ErrorType_NoError;
                }
                else
                {
                    ret = GetErrorCodeInXml(result);
                }
            }
            catch (Exception)
            {

            }
            return ret;
        }

        /// <summary>
        /// Maps a reply whose root is Error and has a Code child through ConvertToError. Empty
        /// input, malformed XML, any other root or a missing Code give UnknownError. The root test
        /// compares LocalName only.
        /// </summary>
        private EErrorType GetErrorCodeInXml(string html)
        {
            EErrorType eRet = EErrorType.UnknownError;

            if (String.IsNullOrEmpty(html))
            {
                return eRet;
            }

            try
            {
                XElement root = XDocument.Parse(html).Root;

                if (root != null && null != root.Name && root.Name.LocalName.Equals("Error"))
                {
                    XElement Code = root.Element("Code");
                    if (Code != null)
                    {
                        eRet = ConvertToError(Code.Value);
                    }
                }
            }
            catch (Exception)
            {
            }
            return eRet;
        }

        /// <summary>
        /// Finds code in m_strErrorTable and returns the EErrorType whose value is its position
        /// plus m_index. For example, USS-0103 at position 2 gives value 10. An InvalidPassword
        /// result is reported as NoAccount, which the signup retry loop treats as a reason to try
        /// again. Empty or unlisted codes give UnknownError.
        /// </summary>
        private EErrorType ConvertToError(String code)
        {
            EErrorType eRet = EErrorType.UnknownError;

            if (String.IsNullOrEmpty(code))
            {
                return eRet;
            }

            for (int i = 0; i < m_strErrorTable.Length; i++)
            {
                // String.CompareTo must return 0, so only a code equal to a table entry matches.
                if (code.CompareTo(m_strErrorTable[i]) == 0)
                {
                    eRet = (EErrorType)(Enum.ToObject(typeof(EErrorType), (i + m_index)));

                    if (eRet == EErrorType.E_ErrorType_InvalidPassword)
                    {
                        eRet = EErrorType.E_ErrorType_NoAccount;
                    }
                    break;
                }
            }

            return eRet;
        }

        /// <summary>
        /// Returns true when the agent reports an internet error (e is Network) or an exception (e
        /// is UnknownError), checked in that order. Otherwise it returns false with e at
        /// UnknownError, which most callers replace. It reads the state of the request just posted,
        /// so it must be called on that same agent after PostSynchronously.
        /// </summary>
        private Boolean IsConnectionErrAndException(IWebRequestAgent http, out EErrorType e)
        {
            e = EErrorType.UnknownError;
            //If there is no network connection or response is time out  
            if (true == http.IsInternetError())
            {
                e = EErrorType.E_ErrorType_Network;
            }
            else if (true == http.IsException())
            {
                e = EErrorType.UnknownError;
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Chooses RocketServiceChina when Helper.IsZHCNLang is true and RocketServiceUS otherwise.
        /// The choice is made once, in the constructor.
        /// </summary>
        private void SetRocketService()
        {
            if (Helper.IsZHCNLang())
            {
                mRocketServiceValue = RocketServiceChina;
            }
            else
            {
                mRocketServiceValue = RocketServiceUS;
            }
        }

        private void LoginIsFinished(LoginResult loginResult)
        {
            LoginFinished?.Invoke(loginResult);
        }

        private void LogoutIsFinished(EErrorType errortype)
        {
            LogoutFinished?.Invoke(errortype);
        }

        private void SignupIsFinished(LoginResult loginResult)
        {
            SignupFinished?.Invoke(loginResult);
        }

        private void CreateAccountIsFinished(EErrorType errortype)
        {
            CreateAccountFinished?.Invoke(errortype);
        }

        private void ForgotPasswordHandlingIsFinished(EErrorType errortype)
        {
            ForgotPasswordHandlingFinished?.Invoke(errortype);
        }

        /// <summary>
        /// Reads RETURN_RESULT from a GetAuthUST dictionary. A null lookup keeps UnknownError. A
        /// value that is not an EErrorType makes the unboxing cast throw, which is caught and also
        /// gives UnknownError.
        /// </summary>
        public EErrorType GetEErrorTypeFromDictionary(IDictionary<string, object> dict)
        {
            EErrorType result = EErrorType.UnknownError;
            try
            {
                var res = Helper.FindObjectInDictionary(dict, Constants.RETURN_RESULT);
                if (res != null)
                {
                    result = (EErrorType)res;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Reads RETURN_UST, where a null lookup gives an empty string. A non-string value gives
        /// null through the as cast, so callers should test with IsNullOrEmpty.
        /// </summary>
        public string GetUSTFromDictionary(IDictionary<string, object> dict)
        {
            string result = "";
            try
            {
                var res = Helper.FindObjectInDictionary(dict, Constants.RETURN_UST);
                if (res != null)
                {
                    result = res as string;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

    }

}
