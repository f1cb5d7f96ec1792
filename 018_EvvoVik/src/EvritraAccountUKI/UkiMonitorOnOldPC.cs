using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using CommonModel.Models;
using DataMigration.Utilities;

namespace EvvoVik.EvritraAccountUKI
{
    /// <summary>
    /// On the old PC, keeps the account's UKI app data up to date until cancelled: the pin code
    /// shown, this PC's IPv4 addresses and its online status, posted every PollInterval. A pin code
    /// posted is reported through UpdatePinCodeEvent; a token that cannot be refreshed through
    /// TokenInvalidEvent, which ends the monitor.
    /// </summary>
    public class UkiMonitorOnOldPC
    {
        public static TimeSpan PollInterval = TimeSpan.FromSeconds(10);

        public event Action<PinCode> UpdatePinCodeEvent;
        public event Action TokenInvalidEvent;

        public PinCode PinCode { get; set; }

        private readonly SecureString ukiData;
        private readonly IUKI uki;
        private readonly ManualResetEvent cancelled = new ManualResetEvent(false);

        public UkiMonitorOnOldPC(SecureString ukiData, IUKI uki)
        {
            this.ukiData = ukiData;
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
            string deviceId = Environment.MachineName;
            do
            {
                EvritraUKIData data = uki.GetUKIData();
                if (data == null)
                {
                    if (!uki.RefreshToken())
                    {
                        LogHelper.LogError("<--cld-dis-->token refresh failed on the old PC");
                        TokenInvalidEvent?.Invoke();
                        return;
                    }
                    continue;
                }
                PinCode pin = PinCode;
                if (pin != null && data.GetPinCode()?.Code != pin.Code && uki.SetPinCode(pin))
                {
                    UpdatePinCodeEvent?.Invoke(pin);
                }
                uki.SetIPList(GetLocalIPList());
                uki.SetOnlineStatus(new PCParingStatus { DeviceID = deviceId, UpdatedTime = DateTime.UtcNow.Ticks, Status = (int)PCParingStatus.EStatus.on_line });
            }
            while (!cancelled.WaitOne(PollInterval));
            uki.SetOnlineStatus(new PCParingStatus { DeviceID = deviceId, UpdatedTime = DateTime.UtcNow.Ticks, Status = (int)PCParingStatus.EStatus.off_line });
        }

        /// <summary>
        /// This PC's IPv4 addresses (loopback left out), each as the number a.b.c.d reads as.
        /// </summary>
        private static List<uint> GetLocalIPList()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.GetAddressBytes())
                .Select(b => (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3])
                .ToList();
        }
    }
}
