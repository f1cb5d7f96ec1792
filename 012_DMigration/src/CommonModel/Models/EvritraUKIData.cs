using System.Collections.Generic;

namespace CommonModel.Models
{
    /// <summary>
    /// One email entry of a unified account; lidId links it back to EvritraUKIData.lidId.
    /// </summary>
    public class UKIEmail
    {
        /// <summary>
        /// 关联的LID ID
        /// </summary>
        public string lidId;
        /// <summary>
        /// Email的唯一性标识
        /// </summary>
        public string emailId;
        /// <summary>
        /// Email类型。 有效值为 preemail 和 altemail
        /// </summary>
        public string emailType;

        /// <summary>
        /// Email地址
        /// </summary>
        public string emailAddress;
        
    }

    /// <summary>
    /// One phone entry of a unified account, linked by lidId. phoneType is a free string, so the
    /// allowed values are not enforced here.
    /// </summary>
    public class UKIPhone
    {
        /// <summary>
        /// 关联的LID ID
        /// </summary>
        public string lidId;
        /// <summary>
        /// 手机号的唯一性标识
        /// </summary>
        public string phoneId;
        /// <summary>
        /// 手机号类型。有效值为 perphone 和 altphone
        /// </summary>
        public string phoneType;

        /// <summary>
        /// 手机号代码 注意：格式需要符合ISO-3166-1 Alpha-2标准。
        /// </summary>
        public string countryCode;

        /// <summary>
        /// 手机号码
        /// </summary>
        public string phoneNumber;
    }

    /// <summary>
    /// One postal address of a unified account. addressType may be billing or shipping, and the
    /// string is stored without validation.
    /// </summary>
    public class UKIAddress
    {
        /// <summary>
        /// 关联的LID ID
        /// </summary>
        public string lidId;
        /// <summary>
        /// 地址的唯一性标识
        /// </summary>
        public string addressId;
        /// <summary>
        /// 地址类型。
        /// 有效值为 billing 和 shipping 
        /// </summary>
        public string addressType;
        /// <summary>
        /// 街道地址前3行内的完整名称，
        /// 例如，个人的姓名、公司名称、工作单位等。
        /// 注意：对于具有firstname、 lastname
        /// 和middleinitial的系统，值将由上述各字段组合而成。
        /// </summary>
        public string fullName;

        /// <summary>
        /// 街道地址的第一行 例如，123 Main Street
        /// </summary>
        public string street1;

        /// <summary>
        /// 街道地址的第二行 例如，Apartment 6。
        /// </summary>
        public string street2;

        /// <summary>
        /// 街道地址的第三行 例如，Floor 14。
        /// </summary>
        public string street3;

        /// <summary>
        /// 街道地址的第四行 例如，Floor 14。
        /// </summary>
        public string street4;

        /// <summary>
        /// 城市
        /// </summary>
        public string city;

        /// <summary>
        /// 州名、省份、地区等。
        /// </summary>
        public string province;

        /// <summary>
        /// 邮政编码
        /// </summary>
        public string postalCode;

        /// <summary>
        /// 国家/地区名称。
        /// 注意：格式需要符合ISO-3166-1 Alpha-2标准。
        /// </summary>
        public string country;
    }

    /// <summary>
    /// One key and value pair of app-specific data stored under a unified account, tagged with the
    /// app that supplied it and a language.
    /// </summary>
    public class UKIAppData
    {
        /// <summary>
        /// 关联的LID ID
        /// </summary>
        public string lidId;
        /// <summary>
        /// 应用ID
        /// </summary>
        public string sourceAppId;
        /// <summary>
        /// 应用特定数据的键。
        /// </summary>
        public string key;
        /// <summary>
        /// 应用特定数据的值。
        /// </summary>
        public string value;
        /// <summary>
        /// 用户的语言/区域设置。
        /// 注意：格式需符合RFC4647的“语言-区域”语法。
        /// 详见http://www.rfc-editor.org/rfc/rfc4647.txt。
        /// </summary>
        public string lang;
        /// <summary>
        /// 当前应用提供App_Data key下对应的特定信息
        /// </summary>
        public string extrainfo;
    }


    /// <summary>
    /// 统一账号返回值
    /// </summary>
    public class EvritraUKIData
    {
        /// <summary>
        /// 唯一账号ID
        /// </summary>
        public string lidId;
        /// <summary>
        /// 账号ID对应的主Email
        /// </summary>
        public string lidEmail;
        /// <summary>
        /// 账号ID对应的主手机号
        /// </summary>
        public string lidPhone;
        /// <summary>
        /// 账号ID对应的免登录token
        /// </summary>
        public string lidGovid;
        /// <summary>
        /// 用户的名字
        /// </summary>
        public string firstName;
        /// <summary>
        /// 用户的姓氏
        /// </summary>
        public string lastName;
        /// <summary>
        /// 公司名称
        /// </summary>
        public string companyName;
        /// <summary>
        /// 国家/地区代码
        /// </summary>
        public string country;
        /// <summary>
        /// 首选的语言/区域设置
        /// </summary>
        public string language;
        /// <summary>
        /// 默认的账单地址
        /// </summary>
        public int primaryBillingAddressId;
        /// <summary>
        /// 默认的物流地址
        /// </summary>
        public int primaryShippingAddressId;
        /// <summary>
        /// 主Email的唯一性标识
        /// </summary>
        public int primaryEmailId;
        /// <summary>
        /// 主手机号的唯一性标识
        /// </summary>
        public int primaryPhoneId;
        /// <summary>
        /// 邮件列表
        /// </summary>
        public List<UKIEmail> emailList;
        /// <summary>
        /// 手机号列表
        /// </summary>
        public List<UKIPhone> phoneList;
        /// <summary>
        /// 地址列表
        /// </summary>
        public List<UKIAddress> addressList;
        /// <summary>
        /// 个性化设置列表
        /// </summary>
        public List<UKIAppData> appDataList;
        /// <summary>
        /// 返回的错误码
        /// </summary>
        public int code;
        /// <summary>
        /// 错误信息
        /// </summary>
        public string message;
    }

    /// <summary>
    /// UKI错误码
    /// </summary>
    public enum UKIError
    {
        /// <summary>
        /// Explicit values, so that codes received from the service map directly onto these
        /// members. Keep the numbers unchanged.
        /// </summary>
        Success=0,
        Invalid_param = 100,//参数校验错误。请求参数错误或者非法
        Sensitive_word_error = 101,//敏感词错误。特定参数包含敏感词
        Sign_error = 102,//验签错误。Sign参数错误。
        Param_safe_error = 103,//参数安全性验证错误。特定参数为敏感参数，校验不通过。
        Param_format=104,//参数格式错误
        No_uki=107,//用户不存在
        Set_uki_error = 500, //设置统一账号应用数据失败
        Invalid_st = 540 //STToken失效
    }
}
