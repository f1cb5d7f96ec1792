using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommonModel.Models;
using DataMigration.Utilities;

namespace EvvoVik.EvritraAccountUKI
{
    /// <summary>
    /// On the new PC, reads the account's UKI app data every PollInterval until cancelled. While
    /// the old PC is online, a pin code other than the one entered raises PinErrorEvent, and a
    /// changed address list raises UpdateIPListEvent. The old PC not online within OfflineTimeout
    /// raises OfflineTimeoutEvent; a token that cannot be refreshed, TokenInvalidEvent. Each of
    /// these three ends the monitor.
    /// </summary>
    public class UKIMonitorOnNewPC
    {
        public static TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        public static TimeSpan OfflineTimeout = TimeSpan.FromMinutes(2);

        public event Action<List<uint>> UpdateIPListEvent;
        public event Action OfflineTimeoutEvent;
        public event Action TokenInvalidEvent;
        public event Action PinErrorEvent;

        private readonly PinCode pinCode;
        private List<uint> ipList;
        private readonly IUKI uki;
        private readonly ManualResetEvent cancelled = new ManualResetEvent(false);

        public UKIMonitorOnNewPC(PinCode pinCode, List<uint> ipList, IUKI uki)
        {
            this.pinCode = pinCode;
            this.ipList = ipList ?? new List<uint>();
            this.uki = uki;
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Cancel()
        {
            cancelled.Set();
        }

        private void Run()
        {
            DateTime started = DateTime.UtcNow;
            do
            {
                EvritraUKIData data = uki.GetUKIData();
                if (data == null)
                {
                    if (!uki.RefreshToken())
                    {
                        LogHelper.LogError("<--cld-dis-->token refresh failed on the new PC");
                        TokenInvalidEvent?.Invoke();
                        return;
                    }
                    continue;
                }
                PCParingStatus status = data.GetOnlineStatus();
                if (status == null || status.Status != (int)PCParingStatus.EStatus.on_line)
                {
                    if (DateTime.UtcNow - started >= OfflineTimeout)
                    {
                        OfflineTimeoutEvent?.Invoke();
                        return;
                    }
                    continue;
                }
                if (pinCode != null && data.GetPinCode()?.Code != pinCode.Code)
                {
                    PinErrorEvent?.Invoke();
                    return;
                }
                List<uint> list = data.GetIPList();
                if (!list.SequenceEqual(ipList))
                {
                    ipList = list;
                    UpdateIPListEvent?.Invoke(list);
                }
            }
            while (!cancelled.WaitOne(PollInterval));
        }
    }
}
