/*
 * Creates and checks four-digit PIN codes. CreatePinCode stamps a given or random code with the
 * current UTC ticks, and IsValid accepts a code until an hour has passed since that stamp.
 */
using System;
using System.Security.Cryptography;
using CommonModel.Models;
using DataMigration.Utilities;

namespace DataMigration.Helper.Discovery
{
    public static class PinCodeHelper
    {
        public static string GenerateNumericString()
        {
            var sRandomSeed = "";
            using (var rng = new RNGCryptoServiceProvider())
            {
                var buffer = new byte[1];
                for (int i = 0; i < 4; ++i)
                {
                    // Bytes of 250 or more are drawn again, so the accepted range 0 to 249 gives
                    // each digit exactly 25 values and no digit is favoured.
                    do
                    {
                        rng.GetBytes(buffer);
                    } while (buffer[0] >= 250);
                    sRandomSeed += buffer[0] % 10;
                }
            }
            return sRandomSeed;
        }

        public static bool IsValid(this PinCode pinCode)
        {
            if (pinCode == null)
            {
                LogHelper.LogWarn($"pincode is null");
                return false;
            }

            // Math.Abs also accepts stamps up to an hour in the future. Integer division drops
            // fractions, so 3599.9 seconds counts as 3599 and is valid, while 3600 is expired.
            if (Math.Abs(DateTime.UtcNow.Ticks - pinCode.UpdatedTime) / TimeSpan.TicksPerSecond < 3600)
            {
                LogHelper.LogTrace($"pincode valid");
                return true;
            }

            LogHelper.LogTrace($"pincode expired");
            return false;
        }

        /// <summary>
        /// A null or empty argument gets a fresh random code; any other text is stored unchecked.
        /// </summary>
        public static PinCode CreatePinCode(string pinCode = null)
        {
            return new PinCode()
            {
                UpdatedTime = DateTime.UtcNow.Ticks,
                Code = string.IsNullOrEmpty(pinCode) ? GenerateNumericString() : pinCode
            };
        }
    }
}
