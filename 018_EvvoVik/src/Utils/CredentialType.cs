using NLog;
using System.Security.Cryptography;
namespace EvvoVik.Utils
{
    /// <summary>
    /// 凭据类型
    /// </summary>
    public enum CredentialType
    {
        /// <summary>
        /// 通用凭据
        /// </summary>
        Generic = 1,

        /// <summary>
        /// 常规域名身份验证凭据。
        /// </summary>
        DomainPassword = 2,

        /// <summary>
        /// 域证书凭据。
        /// </summary>
        DomainCertificate = 3,

        /// <summary>
        /// 名称字符串是可以存储在我们的域中的作用域可见查询的用户名。
        /// </summary>
        DomainVisiblePassword = 4,

        /// <summary>
        /// The generic or extended credential is one that contains a certificate instead of a password.
        /// </summary>
        GenericCertificate = 5,

        /// <summary>
        /// 域扩展类型。
        /// </summary>
        DomainExtended = 6,

        /// <summary>
        /// 凭据的最大支持类型。
        /// </summary>
        Maximum = 7,

        /// <summary>
        /// MaximumEx最大类型值。
        /// </summary>
        MaximumEx = 1007,
    }
}
