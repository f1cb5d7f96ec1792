namespace MigrationTool.Transfer.Helper
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security;
    using MigrationTool.Transfer.Core;
    using Newtonsoft.Json;

    /// <summary>
    /// A pair that Newtonsoft.Json writes and reads as {"Item1":…,"Item2":…}.
    /// </summary>
    public class Tuple<T1, T2>
    {
        public Tuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; set; }

        public T2 Item2 { get; set; }
    }

    public static class SecureStringExtension
    {
        public static string ToUnsecureString(this SecureString secure)
        {
            return secure == null ? null : SecureStringHelper.GetPlainStringFromSecureString(secure);
        }

        public static SecureString ToSecureString(this string plain)
        {
            return plain == null ? null : SecureStringHelper.GetSecureStringFromPlaintring(plain);
        }
    }

    public static class TimerExtension
    {
        /// <summary>
        /// Starts the interval again from now.
        /// </summary>
        public static void Restart(this System.Timers.Timer timer)
        {
            timer.Stop();
            timer.Start();
        }
    }

    /// <summary>
    /// Times on the wire are milliseconds since 1970-01-01 UTC.
    /// </summary>
    public static class DateTimeExtension
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime MillisecondsToDateTime(long milliseconds)
        {
            return Epoch.AddMilliseconds(milliseconds).ToLocalTime();
        }

        public static long DateTimeToMilliseconds(DateTime time)
        {
            return (long)(time.ToUniversalTime() - Epoch).TotalMilliseconds;
        }
    }

    /// <summary>
    /// Writes a DateTime as its milliseconds since 1970 (UTC), as the other time keys are sent.
    /// </summary>
    public class CoreDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(DateTimeExtension.DateTimeToMilliseconds((DateTime)value));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Date)
            {
                return (DateTime)reader.Value;
            }
            return reader.Value == null ? default(DateTime) : DateTimeExtension.MillisecondsToDateTime(Convert.ToInt64(reader.Value));
        }
    }

    public static class StreamExtension
    {
        public static void CopyTo(Stream source, Stream target)
        {
            source.CopyTo(target);
        }
    }

    public static class ThumbnailHelper
    {
        /// <summary>
        /// The picture scaled into width x height, keeping its proportions; null for a file that
        /// is no picture.
        /// </summary>
        public static Bitmap GetThumbnailBitmap(string path, int width, int height)
        {
            try
            {
                using (var image = Image.FromFile(path))
                {
                    double scale = Math.Min((double)width / image.Width, (double)height / image.Height);
                    return new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
                }
            }
            catch (Exception ex) when (ex is OutOfMemoryException || ex is ArgumentException || ex is FileNotFoundException)
            {
                return null;
            }
        }
    }

    public static class TransferTimerHelper
    {
        /// <summary>
        /// Starts the item's once-a-second timer that turns the bytes moved since the last tick
        /// into its TransferRate (bytes per second); it stops when the item is no longer
        /// transferring.
        /// </summary>
        public static void InitTransferTimer(CoreItemInfo item)
        {
            if (item.TransferTimer != null)
            {
                return;
            }
            long last = item.BytesTransferred;
            var timer = new System.Timers.Timer(1000);
            timer.Elapsed += (sender, args) =>
            {
                long now = item.BytesTransferred;
                item.TransferRate = Math.Max(0, now - last);
                last = now;
                if (item.Status != CoreItemStatus.Transferring && item.Status != CoreItemStatus.Running && item.Status != CoreItemStatus.Pending)
                {
                    timer.Stop();
                    item.TransferRate = 0;
                    item.TransferTimer = null;
                }
            };
            item.TransferTimer = timer;
            timer.Start();
        }
    }

    public static class DeviceNameHelper
    {
        /// <summary>
        /// The name this PC shows to its peers: the machine's name.
        /// </summary>
        public static string DeviceDefaultName
        {
            get { return Environment.MachineName; }
        }
    }
}
