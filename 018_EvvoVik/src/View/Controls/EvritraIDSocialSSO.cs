/*
 * Signs a user in through a social provider inside an embedded web browser. The constructor picks
 * the provider, and StartLoading joins the request query with GetSocialURL and navigates. Each
 * completed load goes to WebView_NavigationCompleted, which waits for the callback address. From a
 * valid callback's query it takes the user name and token, stores them through CacheMgr and sends
 * a LoginResult to LoginPopupWindow.vContainer, so that container must be set before a callback
 * arrives. Failures replace the page with a one-line localized error through NavigateToString.
 */
using EvvoVik.View.Container;
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using EvvoVik.Utils;
using System.Collections.Generic;
using System.Web;

namespace EvvoVik.View.Controls
{
    /// <summary>
    /// EvritraIDSocialSSO.xaml 的交互逻辑
    /// </summary>
    public sealed partial class EvritraIDSocialSSO : UserControl
    {
        /// <summary>
        /// These are the request address and the callback address. StartLoading sends the second
        /// one as the cb parameter, and IsCallbackComing matches loaded pages against it by prefix.
        /// </summary>
        readonly string S3O_URL = "https://www.idservice.example/restful/social-sso/1.0/";
        readonly string S3O_CALLBACK = "https://www.idservice.example/restful/social-sso/1.0/done.php";

        private SocialType mSocialType = SocialType.Unkown;
        
        /// <summary>
        /// objSocialType is unboxed to SocialType, so any other type throws; null builds the
        /// control with nothing loaded.
        /// </summary>
        public EvritraIDSocialSSO(object objSocialType)
        {
            InitializeComponent();

            InitWebView();

            if (null != objSocialType)
            {
                SocialType type = (SocialType)objSocialType;
                this.mSocialType = type;
                StartLoading(type);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void InitWebView()
        {
            WebViewCtl.Navigating += new System.Windows.Navigation.NavigatingCancelEventHandler(WebView_NavigationStarting);
            WebViewCtl.Navigated += new System.Windows.Navigation.NavigatedEventHandler(WebView_ContentNavigated);
            WebViewCtl.LoadCompleted += new System.Windows.Navigation.LoadCompletedEventHandler(WebView_NavigationCompleted);
        }

        /// <summary>
        /// Builds the request from realm, provider name and callback, then navigates. Any exception
        /// while building the Uri or navigating shows the unknown-error page and returns false.
        /// Example: SocialType.Facebook_Signup adds name=facebook, the same as Facebook, while
        /// Unkown adds no name at all.
        /// </summary>
        private bool StartLoading(SocialType type)
        {
            bool bSuccess = false;
            try
            {
                Dictionary<string, string> data = new Dictionary<string, string>();
                data.Add("realm", "uki.lps.idservice.example");
                switch (type)
                {
                    case SocialType.Google:
                    case SocialType.Google_Signup:
                        data.Add("name", "google");
                        break;
                    case SocialType.Facebook:
                    case SocialType.Facebook_Signup:
                        data.Add("name", "facebook");
                        break;
                    case SocialType.MSN:
                    case SocialType.MSN_Signup:
                        data.Add("name", "msn");
                        break;
                    default:
                        break;
                }
                data.Add("cb", S3O_CALLBACK);

                Uri uri = new Uri(GetSocialURL(S3O_URL, data));
                WebViewCtl.Navigate(uri);
            }
            catch(Exception)
            {
                NavigateToString(GetWebUnkown());
                return bSuccess;
            }

            return true;
        }

        /// <summary>
        /// Shows the progress bar for each navigation; WebView_NavigationCompleted hides it again.
        /// </summary>
        private void WebView_NavigationStarting(object sender, NavigatingCancelEventArgs args)
        {
            ShowProgressBar(true);

            string strInfo = "NavigationStarting=>>";
            try
            {
                if (null != args && null != args.Uri)
                {
                    strInfo += args.Uri.ToString();
                }
                else
                {
                    strInfo += "Args is null.";
                }
            }
            catch (Exception)
            {
            }
            
        }


        private void NavigateToString(string info)
        {
            if( null != WebViewCtl && null != WebViewCtl)
            {
                WebViewCtl.NavigateToString(info);
            }
        }

        private void WebView_ContentNavigated(object sender, NavigationEventArgs args)
        {
        }

        /// <summary>
        /// Runs after every completed load, but only a URL that IsCallbackComing accepts is
        /// examined; other pages stay on screen. A valid callback stores the token, triggers
        /// MainEntry.NeedDoAfterSignIn and sends a LidSigninSuccessful result to the shared
        /// container, with user name and token as SecureStrings. An invalid callback replaces the
        /// page with the unknown-error text. Exceptions are swallowed, and the progress bar is
        /// hidden in every case.
        /// </summary>
        private void WebView_NavigationCompleted(object sender, NavigationEventArgs args)
        {
            try
            {
                string strInfo = "NavigationCompleted=>>";
                string strUrl = "";
                strInfo = (args.Uri != null) ? args.Uri.ToString() : "<null>";
                strUrl = strInfo;
                if (IsCallbackComing(strUrl))
                {
                    string userName = "";
                    string strSSOTokenData = "";
                    if (CheckFinalCallbackValid(strUrl, out userName, out strSSOTokenData))
                    {
                        CacheMgr.GetInstance().StoreAccountUST(userName, strSSOTokenData);
                        MainEntry.NeedDoAfterSignIn(userName);
                        ShowProgressBar(false);
                        var secureUserName = MigrationTool.Transfer.Helper.SecureStringHelper.GetSecureStringFromPlaintring(userName, true, false);
                        var secureToken = MigrationTool.Transfer.Helper.SecureStringHelper.GetSecureStringFromPlaintring(strSSOTokenData, true, false);
                        LoginPopupWindow.vContainer.SetResult(new LoginResult // 发送登录验证结果
                        {
                            Result = EvritraIDOperationResult.LidSigninSuccessful,
                            SecureUserName = secureUserName,
                            SecureUkiData = null, //登录前没有uki
                            SecureToken = secureToken,
                            LoginType = EvritraAccountUKI.LoginType.EvritraID,
                        });
                    }
                    else
                    {
                        NavigateToString(GetWebUnkown());
                    }
                }
            }
            catch (Exception)
            {
            }

            ShowProgressBar(false);
        }

        /// <summary>
        /// A 503 response gives the no-connection text; every other status gives the unknown-error
        /// text.
        /// </summary>
        private void HandleFailure(string url, System.Net.HttpStatusCode statusCode)
        {
            if (System.Net.HttpStatusCode.ServiceUnavailable == statusCode)
            {
                NavigateToString(GetWebNotConnection());
            }
            else
            {
                NavigateToString(GetWebUnkown());
            }
        }
        

        /// <summary>
        /// Only failures that carry an HTTP response reach HandleFailure; others leave the page as
        /// it is.
        /// </summary>
        private void WebView_NavigationFailed(object sender, NavigationFailedEventArgs args)
        {
            string strInfo = "";
            strInfo = args.Uri.ToString();
            if (args.WebResponse is System.Net.HttpWebResponse)
            {
                System.Net.HttpWebResponse webResponse = args.WebResponse as System.Net.HttpWebResponse;
                if (null != webResponse)
                {
                    HandleFailure(strInfo, webResponse.StatusCode);
                }
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            LoginPopupWindow.vContainer.NavigateTo(typeof(EvritraIDSignin));
        }

        //Xaml var
        private void ShowProgressBar(bool bShow)
        {
            if (bShow == true)
            {
                this.LoadingProgress.Visibility = Visibility.Visible;
            }
            else
            {
                this.LoadingProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Both conditions are needed: the URL must begin with the callback address and must
        /// contain the service marker after its first character, since an index of 0 or -1 fails.
        /// Example: the bare callback address with no query gives false.
        /// </summary>
        private bool IsCallbackComing(string url)
        {
            bool bIs = false;
            if (null == url || "" == url)
            {
                return bIs;
            }
            if(url.StartsWith(S3O_CALLBACK) && url.IndexOf(Constants.CALLBACK_ITEAM_S3O_SRVC) > 0)
            {
                bIs = true;
            }

            return bIs;
        }

        /// <summary>
        /// Walks the query pairs. An empty value for the token key, the id key or the user-name key
        /// stops the walk and fails, and the token and user name values are kept. Success also
        /// needs both kept values to be non-empty, so a callback lacking either key fails even
        /// though no error was flagged. The id value is only checked, never returned.
        /// </summary>
        private bool CheckFinalCallbackValid(string url, out string name, out string token)
        {
            bool bIs = false;
            name = "";
            token = "";
            if (null == url || "" == url)
            {
                return bIs;
            }
            bool bError = false;
            if (url.IndexOf(Constants.CALLBACK_ITEAM_S3O_SRVC) > 0)
            {

                IDictionary<string, string> data = null;
                EvritraIDSocialSSO.TryParseQuery(new Uri(url), out data);

                foreach (KeyValuePair<string, string> kv in data)
                {
                    // string.CompareTo compares with current-culture rules, and a result of 0
                    // counts as a match.
                    if (kv.Key.CompareTo(Constants.CALLBACK_ITEAM_WUST) == 0)
                    {
                        if (string.IsNullOrEmpty(kv.Value))
                        {
                            bError = true;
                            break;
                        }
                        token = kv.Value;
                    }

                    if (kv.Key.CompareTo(Constants.CALLBACK_ITEAM_LIDID) == 0)
                    {
                        if (string.IsNullOrEmpty(kv.Value))
                        {
                            bError = true;
                            break;
                        }
                    }

                    if (kv.Key.CompareTo(Constants.CALLBACK_ITEAM_LIDUNAM) == 0)
                    {
                        if (string.IsNullOrEmpty(kv.Value))
                        {
                            bError = true;
                            break;
                        }
                        name = kv.Value;
                    }

                }

                if (false == bError && string.IsNullOrEmpty(name) == false && string.IsNullOrEmpty(token) == false)
                {
                    bIs = true;
                }

            }
            else
            {
                return bIs;
            }

            return bIs;
        }

        /// <summary>
        /// Always gives back a fresh dictionary. When the URI has no query the dictionary stays
        /// empty and the result is false. HttpUtility.ParseQueryString decodes the values, and a
        /// key repeated in the query arrives once with its values joined by commas.
        /// </summary>
        internal static bool TryParseQuery(Uri uri, out IDictionary<string, string> data)
        {
            data = new Dictionary<string, string>();

            var query = uri.Query;
            if (string.IsNullOrEmpty(query))
            {
                return false;
            }
            var dict = HttpUtility.ParseQueryString(query);
            var arrayKeys = dict.AllKeys;
            foreach (string strKey in arrayKeys)
            {
                data.Add(strKey, dict[strKey]);
            }
            return true;
        }
        
        /// <summary>
        /// In StartLoading each _Signup member maps to the same provider name as its sign-in pair;
        /// Unkown is the field's default.
        /// </summary>
        public enum SocialType
        {
            Google = 0,
            Google_Signup,

            Facebook,
            Facebook_Signup,

            MSN,
            MSN_Signup,

            Unkown,
        }
        /// <summary>
        /// 拼接社交登录请求的URL
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string GetSocialURL(string url, IDictionary<string, string> data)
        {
            string realData = "";
            try
            {
                foreach (KeyValuePair<string, string> kv in data)
                {
                    if (String.IsNullOrEmpty(kv.Key))
                    {
                        continue;
                    }
                    realData += kv.Key + "=" + HttpUtility.UrlEncode(kv.Value) + "&";
                }

                if (String.IsNullOrEmpty(realData) == false)
                {
                    realData = realData.Remove(realData.Length - 1);
                }

            }
            catch (Exception)
            {
            }

            realData = url + "?" + realData;

            return realData;
        }

        /// <summary>
        /// Both error pages are a bare h3 heading holding a localized string from StringLoader,
        /// shown through NavigateToString.
        /// </summary>
        private string GetWebNotConnection()
        {
            return "<h3>" + StringLoader.Instance.GetString("HttpCannotConnection") + "</h3>";
        }

        private string GetWebUnkown()
        {
            return "<h3>" + StringLoader.Instance.GetString("UnkownError") + "</h3>";
        }
    }
}
