namespace EvvoVik.EvritraAccountUKI
{
    /// <summary>
    /// EvritraSSO/EvritraID login type
    /// </summary>
    public enum LoginType
    {
        /// <summary>
        /// Login with user name and password, using SUST grant analog
        /// </summary>
        EvritraID = 0,

        /// <summary>
        /// Using ssotoken and account ID
        /// </summary>
        EvritraSSO = 1,

        /// <summary>
        /// China lenovosso
        /// </summary>
        EvritraSSO_China = 2,
    }
}
