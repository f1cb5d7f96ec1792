namespace EvvoVik
{
    /// <summary>
    /// 对应UI窗口
    /// </summary>
    internal enum EVRITRA_VIEW_TYPE
    {
        /// <summary>
        /// 登陆窗口
        /// </summary>
        LENOVOID_LOGIN_VIEW,

        /// <summary>
        /// 注册窗口
        /// </summary>
        LENOVOID_REG_VIEW,

        /// <summary>
        /// 设置密码窗口
        /// </summary>
        LENOVOID_SETPWD_VIEW,

        /// <summary>
        /// 个人信息填写窗口
        /// </summary>
        LENOVOID_PROFILE_VIEW,

        /// <summary>
        /// 简易条款窗口
        /// </summary>
        SWEEPSTAKE_SHORT_RULES_VIEW,

        /// <summary>
        /// 忘记密码窗口
        /// </summary>
        LENOVOID_FORGOTPWD_VIEW,

        /// <summary>
        /// 显示安全策略窗口
        /// </summary>
        LENOVOID_S3O_VIEW,

        /// <summary>
        /// 集合窗口
        /// </summary>
        DROPBOX_VIEW,

        /// <summary>
        /// 表单信息填完后弹出表单
        /// </summary>
        DROPBOX_COMPLETE_VIEW,

        /// <summary>
        /// 抽奖窗口
        /// </summary>
        EVRITRA_SWEEPSTAKES_VIEW,

        /// <summary>
        /// 啥都不显示
        /// </summary>
        GONE
    }
}
