namespace EvvoVik.View.Container
{
    /// <summary>
    /// 返回结果
    /// </summary>
    public enum EvritraIDOperationResult
    {
        /// <summary>
        /// 常规登录成功
        /// </summary>
        LidSigninSuccessful,
        Successful = LidSigninSuccessful,

        /// <summary>
        /// SSO登录成功
        /// </summary>
        SSOSigninSuccessful,

        /// <summary>
        /// SSO自动登录成功
        /// </summary>
        SSOAutoSigninSuccessful,

        /// <summary>
        /// SSO注册成功
        /// </summary>
        SSOSignUpSuccessful,

        /// <summary>
        /// 常规注册成功
        /// </summary>
        LidSignUpSuccessful,

        /// <summary>
        /// 常规登录失败
        /// </summary>
        LidSigninFailed,

        /// <summary>
        /// SSO登录失败
        /// </summary>
        SSOSigninFailed,

        /// <summary>
        /// SSO自动登录失败
        /// </summary>
        SSOAutoSigninFailed,

        /// <summary>
        /// SSO注册失败
        /// </summary>
        SSOSignUpFailed,

        /// <summary>
        /// 常规注册失败
        /// </summary>
        LidSignUpFailed,

        /// <summary>
        /// 失败
        /// </summary>
        Failed,

        /// <summary>
        ///取消
        /// </summary>
        Cancelled,
    }
}
