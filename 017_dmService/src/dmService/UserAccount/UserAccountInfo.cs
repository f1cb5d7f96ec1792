/*
 * Counts how many times each user name has been recorded, keeping the counts in the local machine
 * registry. AddUseCount reads the current count with GetUseCount, adds one and writes it back
 * through SetUseCount. The value name is the SHA256Helper hash of the user name, so names are not
 * stored as plain text, and the count itself is stored as a string.
 */
using System;
using DataMigration.Utilities.Helper;
using DataMigration.Utilities;

namespace dmService.UserAccount
{
	public class UserAccountInfo
	{
        #region private fields
        private static UserAccountInfo userAccountInfo;

		private const string useCountKeyPath = @"SOFTWARE\Evritra\Evritra Migration Assistant\UseCount";
        #endregion

        #region singleton
		private UserAccountInfo()
		{
		}
        
		private static readonly object locker = new object();

		public static UserAccountInfo Instance
		{
			get
			{
				lock (locker)
				{
					if (userAccountInfo==null)
					{
						userAccountInfo = new UserAccountInfo();
					}
					return userAccountInfo;
				}
			}
		}
        #endregion 

        #region public methods
		public void AddUseCount(string userName)
		{
			// Null or empty names are ignored and never counted.
			if (userName == null || userName == string.Empty)
				return;
			int useCount = GetUseCount(userName);
			// Example: a missing value reads as 0, so the first call writes "1" and the next call
			// writes "2".
			useCount++;
			SetUseCount(userName, useCount);
		}

		private void SetUseCount(string userName, int count)
		{
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(useCountKeyPath))
			{
				if (key != null)
				{
					key.SetValue(SHA256Helper.GetSHA256Hash(userName), Convert.ToString(count));
				}
			}
		}

		public int GetUseCount(string userName)
		{
			if (userName == null || userName == string.Empty)
				return 0;
			// CreateSubKey opens the key, or creates it when it is missing, so even a read leaves
			// the key in place.
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(useCountKeyPath))
			{
				if (key != null)
				{
					object useCount;
					useCount = key.GetValue(SHA256Helper.GetSHA256Hash(userName));
					if (useCount != null)
					{
						return Convert.ToInt32(useCount);
					}
				}
			}
			return 0;
		}
        #endregion
    }
}
