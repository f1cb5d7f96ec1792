/*
 * Creates the IUKI implementation for a login type and stores typed records as JSON strings under
 * fixed keys in the UKI app data: a pin code, an IP list and a PC status. The readers are
 * extension methods on an EvritraUKIData snapshot. When several entries share a key, they pick one
 * by a per-key rule. The writers are extensions on IUKI and go through UpdateAppData. The class
 * also has pure checks for SSO token strings and for token age against a valid time minus a safety
 * margin.
 */
using System;
using NLog;
using CommonModel.Models;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using System.Collections.Generic;
using System.Linq;

namespace EvvoVik.EvritraAccountUKI
{
    public static class UKIHelper
    {
        #region const

        const string uki_key_pin_code = "migration_pincode";

        /// <summary>
        /// The IP list is split over two keys: SetIPList writes the first four addresses under the
        /// first key and the next four under the second.
        /// </summary>
        const string uki_key_ip_list1 = "migration_iplist1";
        const string uki_key_ip_list2 = "migration_iplist2";

        //检查pc是否在线， 这个会在server端UKI定时清除
        const string uki_key_pc_status = "migration_pc_status";


        /// <summary>
        /// Compared in seconds by IsTokenExpired, so 14400 is a margin taken off the valid time
        /// before expiry is judged.
        /// </summary>
        const long RemainTime = 14400;

        /// <summary>
        /// In the same seconds unit as RemainTime; passed through IsTokenExpired, 43200 becomes an
        /// effective lifetime of 28800 seconds.
        /// </summary>
        public const long DefaultValidTime = 43200;

        #endregion


        /// <summary>
        /// Returns null for a null token or an unmatched login type, and throws
        /// NotImplementedException for EvritraSSO_China, so callers must handle both a null result
        /// and an exception.
        /// </summary>
        public static IUKI GetUKI(LoginType loginType,string lstst)
        {
            if (lstst == null)
            {
                LogHelper.LogError("<--cld-dis-->Can't create uki interface, token null!");
                return null;
            }
            switch (loginType)
            {
                case LoginType.EvritraID:
                    return new EvritraIDUKI(lstst);
                case LoginType.EvritraSSO:
                    return new EvritraIDSSOUKI(lstst);
                case LoginType.EvritraSSO_China:
                    throw new NotImplementedException();
            }
            return null;
        }


        #region PinCode

        /// <summary>
        /// Get Pin Code, should query pin code from UKI->AppData(Key:migration_pincode)
        /// </summary>
        /// <returns></returns>
        public static PinCode GetPinCode(this EvritraUKIData ukiData)
        {
            if (ukiData == null || ukiData.appDataList == null) { LogHelper.LogError("<--cld-dis-->ukiData was null when getting pin code,"); return null; }

            if (ukiData.appDataList == null) { LogHelper.LogError("<--cld-dis-->app data was null when getting pin code,"); return null; }
            //read pincode
            PinCode pc = null;
            // Keeps the entry with the greatest UpdatedTime. On a tie the first one seen stays,
            // and entries whose JSON yields null are skipped; with no pin code entry the result is
            // null.
            foreach (var item in ukiData.appDataList)
            {
                if (item.key == uki_key_pin_code)
                {
                    PinCode tmp = item.value.FromJson<PinCode>();
                    if (tmp != null)
                    {
                        if (pc == null || pc.UpdatedTime < tmp.UpdatedTime)
                            pc = tmp;
                    }
                }
            }
            return pc;
        }

        /// <summary>
        /// Set PinCode to server,
        /// </summary>
        public static bool SetPinCode(this IUKI iUKI, PinCode pinCode)
        {
            if (iUKI == null) { LogHelper.LogError("<--cld-dis-->iuki was null when setting pin code"); return false; }

            // The pin code is stored as its JSON form under the pin code key; the result is just
            // whether UpdateAppData reported success.
            if (iUKI.UpdateAppData(uki_key_pin_code, pinCode.ToJson()))
            {
                LogHelper.LogTrace("Set Pincode to server succeeded");
                return true;
            }
            LogHelper.LogTrace("Set Pincode to server failed");
            return false;
        }

        #endregion

        #region IPList

        /// <summary>
        /// Get ip list from uki->appdata
        /// </summary>
        public static List<uint> GetIPList(this EvritraUKIData ukiData)
        {
            if (ukiData == null || ukiData.appDataList == null) { LogHelper.LogError("<--cld-dis-->ukiData was null when getting ip list"); return null; }

            if (ukiData.appDataList == null) { LogHelper.LogError("<--cld-dis-->app data was null when getting ip list"); return null; }
            List<uint> listIps = new List<uint>();
            UKIAppData td1 = null;
            UKIAppData td2 = null;
            foreach (var item in ukiData.appDataList)
            {
                // For each of the two keys, the entry with the largest sourceAppId parsed as a
                // long wins, so sourceAppId must hold a numeric string.
                if (item.key == uki_key_ip_list1){

                    if (td1 == null || long.Parse(td1.sourceAppId) < long.Parse(item.sourceAppId))
                    {
                        td1 = item;
                    }
                    continue;
                }
                if (item.key == uki_key_ip_list2)
                {
                    if (td2 == null || long.Parse(td2.sourceAppId) < long.Parse(item.sourceAppId))
                    {
                        td2 = item;
                    }
                    continue;
                }
            }

            if (td1 != null)
            {
                listIps.AddRange(JsonHelper.FromJson<List<uint>>(td1.value));
            }

            if (td2 != null)
            {
                listIps.AddRange(JsonHelper.FromJson<List<uint>>(td2.value));
            }
            // Addresses found under both keys appear once; Distinct keeps the order of first
            // occurrence, list1 before list2.
            return listIps.Distinct().ToList();
        }


        public static bool SetIPList(this IUKI iUKI, List<uint> ipInfo)
        {
            if (iUKI == null) { LogHelper.LogError("<--cld-dis-->iuki was null when setting ip list"); return false; }

            List<uint> tls = new List<uint>();
            List<uint> tls1 = new List<uint>();

            // At most eight addresses are sent. For example, 10 inputs put indices 0 to 3 into tls
            // and 4 to 7 into tls1, and 8 and 9 are dropped. With 3 inputs, tls1 stays empty and
            // an empty JSON list is still written to the second key.
            for (int i = 0, len = ipInfo.Count > 8 ? 8 : ipInfo.Count; i < len; i++)
            {
                if (i < 4)
                {
                    tls.Add(ipInfo[i]);
                }
                else
                {
                   tls1.Add( ipInfo[i]);
                }
            }
            var bRst = iUKI.UpdateAppData(uki_key_ip_list1, tls.ToJson());
            // The second key is written only if the first write succeeded. A false result may
            // therefore leave the first key already updated.
            if (bRst){
                bRst = iUKI.UpdateAppData(uki_key_ip_list2, tls1.ToJson());
            }
            return bRst;
        }

        #endregion

        #region OnlineStatus


        public static PCParingStatus GetOnlineStatus(this EvritraUKIData ukiData)
        {
            if (ukiData == null || ukiData.appDataList == null) { LogHelper.LogError("<--cld-dis-->ukiData was null when getting online status,"); return null; }

            if (ukiData.appDataList == null) { LogHelper.LogError("<--cld-dis-->app data was null when getting online status,"); return null; }
            PCParingStatus result = null;
            foreach (var item in ukiData.appDataList)
            {
                if (item.key == uki_key_pc_status)
                {
                    PCParingStatus tmp = item.value.FromJson<PCParingStatus>();
                    // As in the pin code read, an entry that fails to deserialize is skipped.
                    if (tmp != null && (result == null || result.UpdatedTime < tmp.UpdatedTime))
                        result = tmp;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the status as JSON under the PC status key. GetOnlineStatus later picks the entry
        /// with the newest UpdatedTime among those stored there.
        /// </summary>
        public static bool SetOnlineStatus(this IUKI iUKI, PCParingStatus pcStatus)
        {
            if (iUKI == null) { LogHelper.LogError("<--cld-dis-->iuki was null when setting online status"); return false; }

            return iUKI.UpdateAppData(uki_key_pc_status, pcStatus.ToJson());
        }

        #endregion




        #region SSO Token function
        public static bool IsSSOTokenValid(string token)
        {
            // A token counts as valid when it is non-empty and is not the literal "Error" in any
            // letter case.
            return !string.IsNullOrEmpty(token) && !IsSSOTokenError(token);
        }

        public static bool IsSSOTokenError(string token)
        {
            return !string.IsNullOrEmpty(token) && string.Equals("Error", token, StringComparison.OrdinalIgnoreCase);
        }
        #endregion


        #region Token Expired check

        /// <summary>
        /// check token if expired
        /// </summary>
        /// <param name="TokenCreated">token create time</param>
        /// <param name="validTime">valid time specify by uki, including token remain time</param>
        /// <returns></returns>
        public static bool IsTokenExpired(long TokenCreated, long validTime)
        {
            // DateTime ticks are 100 ns units, so dividing by 10,000,000 gives whole elapsed
            // seconds. TokenCreated must be a local-time DateTime.Ticks value.
            long timeSpan = (DateTime.Now.Ticks - TokenCreated) / 10000000;

            // The margin is subtracted only when validTime exceeds it. For example, 43200 becomes
            // 28800, so the token counts as expired after 28800 seconds. A validTime of 3600 is
            // used unchanged and expires after 3600 seconds.
            if (validTime > RemainTime)
            {
                validTime -= RemainTime;
            }
            return timeSpan >= validTime;
        }

        #endregion
    }
}
