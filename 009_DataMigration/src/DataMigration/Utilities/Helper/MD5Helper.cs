/*
 * Hashes input with MD5 and returns the digest as hex text: GetMd5Hash encodes a string with
 * Encoding.Default first and emits lowercase digits, while GetMD5HexString hashes raw bytes and
 * emits uppercase digits.
 */
using System.Security.Cryptography;
using System.Text;
namespace DataMigration.Utilities.Helper
{
    public class MD5Helper
    {
        /// <summary>
        /// 获取md5串
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            var md5 = new MD5CryptoServiceProvider();
            //md5算法中针对中文乱码采取二进制编码--自然不会乱码了
            var hashByte = md5.ComputeHash(Encoding.Default.GetBytes(input));
            var sb = new StringBuilder();
            // Each of the 16 digest bytes becomes two lowercase digits, e.g. 0x0A gives "0a", for
            // 32 characters in total.
            for (var i = 0; i < hashByte.Length; i++)
            {
                //转成16进制
                sb.Append(hashByte[i].ToString("x2"));
            }
            md5.Clear();
            return sb.ToString();
        }

        public static string GetMD5HexString(byte[] inputString)
        {
            //建立 MD5
            byte[] bytes;
            using (HashAlgorithm algorithm = MD5.Create())
            {
                //计算字节数组的哈希值
                bytes = algorithm.ComputeHash(inputString);
            }

            //接着将byte[]转换成16进制字符串
            var md5String = new StringBuilder(); //返回
            foreach (var b in bytes)
            {
                // "X2" pads to two uppercase digits, e.g. 0x0A gives "0A", so this output differs
                // in case from GetMd5Hash for the same bytes.
                md5String.Append(b.ToString("X2"));
            }
            return md5String.ToString();
        }
    }
}
