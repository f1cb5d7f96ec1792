/*
 * Caches the signed-in account. The user name, first and last names, device id and per-user token
 * refresh times go through RegisterHelper, while tokens live only in a static in-memory dictionary
 * keyed by user name. Each stored token is prefixed with its type and the '|' separator, as
 * 'TGT|…' or 'UST|…', and readers strip that prefix with RemoveTokenType. Most reads start from
 * the stored user name, so a token is found only for the user most recently written by
 * StoreAccount. GetInstance returns the single instance, and because the dictionary is static,
 * every caller shares the same tokens.
 */
using DataMigration.Utilities.Helper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoVik.Utils
{
    /// <summary>
    /// Cache Manager
    /// </summary>
    public class CacheMgr
    {
        /// <summary>
        /// Created lazily on the first GetInstance call.
        /// </summary>
        private static CacheMgr mInstance = null;
        private static readonly object mLock = new object();

        /// <summary>
        /// Get single instance
        /// </summary>
        /// <returns></returns>
        public static CacheMgr GetInstance()
        {
            if (mInstance == null)
            {
                // The lock around the second null check stops two threads that arrive together
                // from each creating an instance.
                lock (mLock)
                {
                    if (mInstance == null)
                    {
                        mInstance = new CacheMgr();
                    }
                }
            }

            return mInstance;
        }

        private CacheMgr()
        {

        }

        /// <summary>
        /// Separates the token type from the token, and in GetAuthenticationData separates the user
        /// name from the token.
        /// </summary>
        private static char DIVISION_VALUE = '|';

        /// <summary>
        /// The steps run in this order: the user name becomes current, the typed token is stored in
        /// memory under that name, and the refresh time is written under the name plus
        /// _token_refresh_time. Example: user1 with 'TGT|abc' leaves username=user1 through
        /// RegisterHelper, dataMap[user1]='TGT|abc', and user1_token_refresh_time set to the
        /// current time.
        /// </summary>
        private void StoreAccount(string username, string token)
        {
            SetValueByKey(USER_NAME, username);
            SetValueByKey(username, token, true);

            string timeStamp = Helper.GetTimeNow();
            SetTokenRefreshTime(username, timeStamp);
        }

        /// <summary>
        /// Store the account information
        /// </summary>
        /// <param name="username"></param>
        /// <param name="tgt">type: Token Granting Ticket</param>
        public void StoreAccountTGT(string username, string tgt)
        {
            // A null or empty argument stores nothing and leaves the previous account in place.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(tgt))
            {
                return;
            }

            string tokenWithType = TOKEN_TYPE_TGT;
            tokenWithType += DIVISION_VALUE;
            tokenWithType += tgt;

            StoreAccount(username, tokenWithType);
        }

        /// <summary>
        /// Store the account information
        /// </summary>
        /// <param name="username"></param>
        /// <param name="ust">type: User Service Token</param>
        public void StoreAccountUST(string username, string ust)
        {
            // Works like StoreAccountTGT but uses the UST prefix, which is how IsCurrTokenTGT
            // later tells the two apart.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(ust))
            {
                return;
            }

            string tokenWithType = TOKEN_TYPE_UST;
            tokenWithType += DIVISION_VALUE;
            tokenWithType += ust;

            StoreAccount(username, tokenWithType);
        }

        /// <summary>
        /// Check whether the current token is TGT
        /// </summary>
        /// <returns>true -- tgt; false -- ust; null -- other</returns>
        public bool? IsCurrTokenTGT()
        {
            // Stays null when there is no current user, when no token is in memory for that user,
            // or when the token has neither the TGT| nor the UST| prefix.
            bool? isTGT = null;
            string username = GetUserName();
            if (!string.IsNullOrEmpty(username))
            {
                // get specified username token
                string tokenWithType = GetValueByKey(username, true);
                if (!string.IsNullOrEmpty(tokenWithType))
                {
                    if (tokenWithType.StartsWith(TOKEN_TYPE_TGT + DIVISION_VALUE))
                    {
                        isTGT = true;
                    }
                    else if (tokenWithType.StartsWith(TOKEN_TYPE_UST + DIVISION_VALUE))
                    {
                        isTGT = false;
                    }
                }
            }

            return isTGT;
        }

        /// <summary>
        /// Get Device ID
        /// </summary>
        /// <returns></returns>
        public string GetDeviceIDForLIDAPI()
        {
            string deviceID = null;
            // Generated once and written back, so later calls and later runs reuse it. If the
            // write fails, every call generates a new id.
            deviceID = GetValueByKey(DEVICE_GUID_NAME);
            if (string.IsNullOrEmpty(deviceID))
            {
                deviceID = GenerateDeviceId();
                SetValueByKey(DEVICE_GUID_NAME, deviceID);
            }
            return deviceID;
        }

        /// <summary>
        /// Generate device ID
        /// </summary>
        /// <returns></returns>
        private string GenerateDeviceId()
        {
            // Turning each hyphen into '0' keeps the 36-character length and leaves only
            // hexadecimal digits.
            return System.Guid.NewGuid().ToString().Replace('-', '0');
        }

        /// <summary>
        /// Remove the token of specified username
        /// </summary>
        /// <param name="username"></param>
        public void RemoveAuthenticationByName(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return;
            }

            // Removes the in-memory token and the refresh time, then blanks the stored user name
            // so that no account is current.
            RemoveTokenOnlyByName(username);

            // remove user name
            ClearValueByKey(USER_NAME);
        }

        /// <summary>
        /// Remove the token with empty user name
        /// </summary>
        public void RemoveTokenWithNameEmpty()
        {
            // Empties the whole token dictionary; the stored user name and refresh times are kept.
            dataMap.Clear();
        }

        /// <summary>
        /// Remove the token of specified username
        /// </summary>
        /// <param name="username"></param>
        public void RemoveTokenOnlyByName(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return;
            }

            // remove the value of user name
            ClearValueByKey(username, true);

            // remove this key
            ClearRefreshTokenTime(username);
        }


        /// <summary>
        /// True only when the given name equals the current user name under culture-sensitive
        /// CompareTo and a non-empty token for it is in memory. Tokens are never persisted, so this
        /// returns false after a restart until a token is stored again.
        /// </summary>
        public bool isHasTokenForAccount(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                return false;
            }

            string currUserName = GetUserName();

            if (!string.IsNullOrEmpty(currUserName) && username.CompareTo(currUserName) == 0
                && !string.IsNullOrEmpty(GetToken(username)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Get token with the corresponding id or user name
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public string GetAuthenticationData(string username = null)
        {
            // The result is always built from the current user name. Example: current user user1
            // holding 'UST|xyz' returns 'user1|xyz'; no current user, or no token, returns null.
            string currUserName = GetUserName();

            if (username != null)
            {
                username.CompareTo(currUserName);
            }

            if (isHasTokenForAccount(currUserName))
            {
                string tokenWithType = GetValueByKey(currUserName, true);
                if(!string.IsNullOrEmpty(tokenWithType))
                {
                    string token = RemoveTokenType(tokenWithType);
                    if (!string.IsNullOrEmpty(token))
                    {
                        return currUserName + DIVISION_VALUE + token;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get user name
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public string GetUserName(string username = null)
        {
            // get user name
            string userName = GetValueByKey(USER_NAME);
            
            // When a name is given, this acts as a match check: the stored name is returned only
            // if it is equal, otherwise an empty string.
            if (username != null)
            {
                if (username.CompareTo(userName) == 0)
                {
                    return userName;
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return userName;
            }
        }

        /// <summary>
        /// Get token
        /// </summary>
        /// <returns></returns>
        public string GetToken()
        {
            // Unlike GetToken(string), this returns null when there is no user or no token. A
            // token with an unrecognised prefix still gives an empty string.
            string username = GetUserName();
            if (!string.IsNullOrEmpty(username))
            {
                //get specified username token
                string tokenWithType = GetValueByKey(username, true);
                if(!string.IsNullOrEmpty(tokenWithType))
                {
                    return RemoveTokenType(tokenWithType);
                }
            }

            return null;
        }

        /// <summary>
        /// Remove the token type from the token with type
        /// </summary>
        /// <param name="tokenWithType"></param>
        /// <returns></returns>
        private string RemoveTokenType(string tokenWithType)
        {
            if (!string.IsNullOrEmpty(tokenWithType))
            {
                // Example: 'TGT|abc' matches the first prefix, and Substring(4) returns 'abc'. A
                // value with neither prefix returns an empty string, which callers treat as no
                // token.
                string tgtType = TOKEN_TYPE_TGT + DIVISION_VALUE;
                string ustType = TOKEN_TYPE_UST + DIVISION_VALUE;

                // String destinated by the token type
                if (tokenWithType.StartsWith(tgtType))
                {
                    return tokenWithType.Substring(tgtType.Length);
                }

                if (tokenWithType.StartsWith(ustType))
                {
                    return tokenWithType.Substring(ustType.Length);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Get key with specified name for token refresh time
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string GetKeyForTokenRefreshTime(string name)
        {
            // An empty name gives an empty key, which makes SetTokenRefreshTime,
            // GetTokenRefreshTime and ClearRefreshTokenTime do nothing. Example: user1 gives
            // user1_token_refresh_time.
            string keyResult = "";

            if (string.IsNullOrEmpty(name))
            {
                return keyResult;
            }

            return name + TOKEN_REFRESH_TIME;
        }

        /// <summary>
        /// Set Token refresh time
        /// </summary>
        /// <param name="name"></param>
        /// <param name="time"></param>
        public void SetTokenRefreshTime(string name, string time)
        {
            string keyString = GetKeyForTokenRefreshTime(name);

            // An empty time is ignored, so an existing refresh time is never blanked here.
            if (!string.IsNullOrEmpty(keyString) && !string.IsNullOrEmpty(time))
            {
                SetValueByKey(keyString, time);
            }
        }

        /// <summary>
        /// Get Token refresh time with specified name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetTokenRefreshTime(string name)
        {
            string timeResult = "";

            string keyString = GetKeyForTokenRefreshTime(name);
            if (!string.IsNullOrEmpty(keyString))
            {
                timeResult = GetValueByKey(keyString);
            }

            return timeResult;
        }

        /// <summary>
        /// Clear the token refresh time
        /// </summary>
        /// <param name="name"></param>
        private void ClearRefreshTokenTime(string name)
        {
            string keyString = GetKeyForTokenRefreshTime(name);
            ClearValueByKey(keyString);
        }

        /// <summary>
        /// Update the first name and last name
        /// </summary>
        /// <param name="firstName"></param>
        /// <param name="lastName"></param>
        public void UpdateFamilyName(string firstName, string lastName)
        {
            StoreFamilyName(firstName, lastName);
        }

        /// <summary>
        /// Get first name
        /// </summary>
        /// <returns></returns>
        public string GetFirstName()
        {
            return GetValueByKey(FIRST_NAME);
        }

        /// <summary>
        /// Get last name
        /// </summary>
        /// <returns></returns>
        public string GetLastName()
        {
            return GetValueByKey(LAST_NAME);
        }

        /// <summary>
        /// Remove family name
        /// </summary>
        public void RemoveFamilyName()
        {
            // Writes empty strings for both names instead of removing the keys.
            UpdateFamilyName("", "");
        }

        /// <summary>
        /// Store first name and last name
        /// </summary>
        /// <param name="firstName"></param>
        /// <param name="lastName"></param>
        private void StoreFamilyName(string firstName, string lastName)
        {
            // Null becomes an empty string, so both keys are always written together.
            if (string.IsNullOrEmpty(firstName))
            {
                firstName = "";
            }

            if (string.IsNullOrEmpty(lastName))
            {
                lastName = "";
            }

            SetValueByKey(FIRST_NAME, firstName);
            SetValueByKey(LAST_NAME, lastName);
        }

        /// <summary>
        /// Get token with specified username
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public string GetToken(string username)
        {
            // Reads the in-memory token for any name, not only the current user; a missing or
            // unrecognised token gives an empty string.
            string tokenWithType = GetValueByKey(username, true);
            if(!string.IsNullOrEmpty(tokenWithType))
            {
                return RemoveTokenType(tokenWithType);
            }
            return string.Empty;
        }

        //The token type
        private static string TOKEN_TYPE_TGT = "TGT";
        private static string TOKEN_TYPE_UST = "UST";

        //Key
        private static string USER_NAME = "username";
        private static string FIRST_NAME = "firstname";
        private static string LAST_NAME = "lastname";
        /// <summary>
        /// Appended to a user name to form the refresh-time key.
        /// </summary>
        private static string TOKEN_REFRESH_TIME = "_token_refresh_time";
        private static string DEVICE_GUID_NAME = "device_id";

        //The pool of fast cache
        private static Dictionary<string, string> dataMap = new Dictionary<string, string>();

        #region Low level method to manage key and value



        /// <summary>
        /// Get the value with specified key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="isCredential">true -- read from the memory cache; false -- read from the registry</param>
        /// <returns></returns>
        private string GetValueByKey(string key, bool isCredential = false)
        {
            // An empty key returns an empty string. A value that is present but not a string
            // becomes null through the as cast.
            string strValue = string.Empty;

            if (string.IsNullOrEmpty(key))
            {
                return strValue;
            }
            
            object value = null;
            // Credentials are looked up only in dataMap and never passed to RegisterHelper; every
            // other key is read through RegisterHelper.
            if (isCredential)
            {
                string cachedValue;
                if (dataMap.TryGetValue(key, out cachedValue))
                {
                    value = cachedValue;
                }
            }
            else
            {
                value = RegisterHelper.Instance.ReadKey(key);
            }

            if (value != null)
            {
                strValue = value as string;
            }

            return strValue;
        }

        /// <summary>
        /// Store the key-value
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="isCredential">true -- save in the memory cache; false -- save in the registry</param>
        private void SetValueByKey(string key, string value, bool isCredential = false)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(key))
            {
                return;
            }
            // Any exception is swallowed, so a failed write looks like success to the caller.
            try
            {
                if (isCredential)
                {
                    dataMap[key] = value;
                }
                else
                {
                    RegisterHelper.Instance.WriteKey(key, value);
                }
            }
            catch (Exception ex)
            {
                //nothing to do, just don't store the value
            }
        }

        /// <summary>
        /// Clear the key-value pair with specified key
        /// </summary>
        /// <param name="key"></param>
        /// <param name="isCredential">true -- work in the memory cache; false -- work in the registry</param>
        private void ClearValueByKey(string key, bool isCredential = false)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            try
            {
                if (isCredential)
                {
                    dataMap.Remove(key);
                }
                else
                {
                    // Here the key is overwritten with an empty string rather than deleted, so
                    // readers that test IsNullOrEmpty, such as isHasTokenForAccount, treat it as
                    // absent.
                    RegisterHelper.Instance.WriteKey(key, "");
                }
            }
            catch (Exception ex)
            {
                //nothing to do
            }
        }

        #endregion

    }
}
