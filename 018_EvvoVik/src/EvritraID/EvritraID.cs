namespace EvvoVik.EvritraID
{
    /// <summary>
    /// 登录请求
    /// </summary>
    public enum EErrorType
    {
        /// <summary>
        /// 成功
        /// </summary>
        E_ErrorType_NoError = 0,
        ERROR_NONE = E_ErrorType_NoError,

        /// <summary>
        /// 返回null
        /// </summary>
        E_ErrorType_Uss,

        /// <summary>
        /// 用户名和密码都是空同时参数有误
        /// </summary>
        E_ErrorType_Native,

        /// <summary>
        /// 内部错误 (没详细说明)
        /// </summary>
        E_ErrorType_InvalidParam,

        /// <summary>
        /// 网络错误
        /// </summary>
        E_ErrorType_Network,

        /// <summary>
        /// 已取消
        /// </summary>
        E_ErrorType_UserCancel,

        /// <summary>
        /// 未登录
        /// </summary>
        E_ErrorType_NoLogin,

        /// <summary>
        /// http服务提示错误信息
        /// </summary>
        E_ErrorType_HttpService,

        /// <summary>
        /// 用户名错误
        /// </summary>
        E_ErrorType_InvalidUsername,

        /// <summary>
        /// 密码错误
        /// </summary>
        E_ErrorType_InvalidPassword,

        /// <summary>
        /// 账户名不存在
        /// </summary>
        E_ErrorType_NoAccount,

        /// <summary>
        /// 当前正忙
        /// </summary>
        E_ErrorType_BusyReq,

        /// <summary>
        /// 无效请求参数
        /// </summary>
        E_ErrorType_InvalidReqParam,

        /// <summary>
        /// 过期的TGT
        /// </summary>
        E_ErrorType_InvalidTGT,

        /// <summary>
        /// 过期的SUST
        /// </summary>
        E_ErrorType_InvalidSUST,

        /// <summary>
        /// USS服务记住用户名功能无效
        /// </summary>
        E_ErrorType_InvalidRealm,

        /// <summary>
        /// 用户名已存在
        /// </summary>
        E_ErrorType_UserNameExisted,

        /// <summary>
        /// 验证码错误
        /// </summary>
        E_ErrorType_InvalidVerifyCode,

        /// <summary>
        /// 该用户已通过验证
        /// </summary>
        E_ErrorType_AreadyHasVerify,

        /// <summary>
        /// 密码格式错误
        /// </summary>
        E_ErrorType_InvalidPasswdFormat,

        /// <summary>
        /// 未知错误
        /// </summary>
        E_ErrorType_Unknown,

        /// <summary>
        /// 账户为空
        /// </summary>
        ACCOUNT_EMPTY = 21,

        /// <summary>
        /// 账户格式错误
        /// </summary>
        ACCOUNT_FORMAT_WRONG = 22,

        /// <summary>
        /// 密码为空
        /// </summary>
        PWD_INPUT_EMPTY = 23,

        /// <summary>
        /// 密码和确认密码不一致
        /// </summary>
        PWD_INPUT_NOT_EQUAL = 24,

        /// <summary>
        /// 验证码不能为空
        /// </summary>
        VERIFY_CODE_IS_EMPTY = 25,

        /// <summary>
        /// 验证码错误，错误验证码600002
        /// </summary>
        VERIFY_IS_WRONG = 26,

        /// <summary>
        /// 找不到用户名，确保上一步本地SID有效
        /// </summary>
        CANNOT_GET_USER_NAME = 27,

        /// <summary>
        /// 无法接受安全与私密策略
        /// </summary>
        CANNOT_ACCEPT_EVRITRA_SAFE = 28,

        /// <summary>
        /// 设置的密码格式错误
        /// </summary>
        PWD_INPUT_ERROR_FORMAT = 29,

        /// <summary>
        /// 提交的代码无效
        /// </summary>
        POST_CODE_INVALID = 30,

        /// <summary>
        /// HTTP 无法访问
        /// </summary>
        HttpCannotConnection = 31,

        /// <summary>
        /// 未知错误
        /// </summary>
        UnknownError = 32
    }


    /// <summary>
    /// 启动时进入的条件
    /// </summary>
    public enum EvritraIDEntry
    {
        /// <summary>
        /// SSOToken存在
        /// </summary>
        SSO_TokenExists = 0,

        /// <summary>
        /// SSOToken不存在, ID登录
        /// </summary>
        SSO_NeedToLogIn,

        /// <summary>
        /// SSO联系服务器, 时间不同步
        /// </summary>
        SSO_TimeError,

        /// <summary>
        /// 非SSO状态,包括 公司需要登录 未安装SSO
        /// </summary>
        NonSSO,

        /// <summary>
        /// SSOToken存在, 但无法取得用户信息 (登录未完成), 需先登出再登录
        /// </summary>
        SSO_InSigning,

        NoError = SSO_TokenExists,
    }
}

namespace EvvoVik
{
    /// <summary>
    /// 网络请求状态
    /// </summary>
    public enum WebTokenRequestStatus
    {
        /// <summary>
        /// 成功
        /// </summary>
        Success = 0,

        /// <summary>
        /// 请求无效（可能无法识别其范围）
        /// </summary>
        ScopeInvalid,

        /// <summary>
        /// 需要用户交互
        /// </summary>
        UserInteractionRequired,

        /// <summary>
        /// 无法访问网络
        /// </summary>
        NetworkConditionNotGood,

        /// <summary>
        /// 本地身份验证数据（即本地SID）无效
        /// </summary>
        NoAuthenticationData,
        /// <summary>
        /// 用户已取消
        /// </summary>
        UserCancelled,

        /// <summary>
        /// 内部服务器错误或无法分类的其他一些错误
        ///如果此错误来自内部服务器，您将看到返回错误响应而不只是WebToken中的错误消息。
        /// </summary>
        Unknown
    }
}
