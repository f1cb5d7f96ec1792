namespace CommonModel.Models
{
    /// <summary>
    /// Holds an encryption key kept only in encrypted form, together with the salt used when
    /// encrypting it.
    /// </summary>
    public class EncryptKeyInfo
    {
        /// <summary>
        /// 对加密Key加密的salt
        /// </summary>
        public string Salt;
        /// <summary>
        /// 加密后的Key
        /// </summary>
        public string Key;
    }
}
