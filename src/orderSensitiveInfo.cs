namespace Torvoza.Kingshop.Api.PDDSafe
{
    using System.ComponentModel;

    /// <summary>
    /// Sent to and received from the service. Json.NET uses the property names as is, so renaming
    /// one changes the wire format.
    /// </summary>
    public class orderSensitiveInfo
    {
        /// <summary>
        /// 订单号
        /// </summary>
        public string orders_no { get; set; }
        /// <summary>
        /// 10位数的纯数字编号
        /// </summary>
        public string eorderid { get; set; }
        /// <summary>
        /// The DisplayName attributes give readable labels for the receiver fields only.
        /// </summary>
        [DisplayName("收件人省份")]
        /// <summary>
        /// 收件人省份
        /// </summary>
        public string receiver_province { get; set; }
        [DisplayName("收件人城市")]
        /// <summary>
        /// 收件人城市
        /// </summary>
        public string receiver_city { get; set; }
        [DisplayName("收件人区域")]
        /// <summary>
        /// 收件人区域
        /// </summary>
        public string receiver_district { get; set; }
        [DisplayName("收件人详细地址")]
        /// <summary>
        /// 收件人详细地址
        /// </summary>
        public string receiver_address { get; set; }
        [DisplayName("收件人姓名")]
        /// <summary>
        /// 收件人姓名
        /// </summary>
        public string receiver_name { get; set; }
        [DisplayName("收件人手机号")]
        /// <summary>
        /// 收件人手机号
        /// </summary>
        public string receiver_mobile { get; set; }
        [DisplayName("收件人电话")]
        /// <summary>
        /// 收件人电话
        /// </summary>
        public string receiver_telephone { get; set; }
        /// <summary>
        ///  快捷拼单系列为缩微版或加密定购人拼多多Id，标准版为缩微版地址串（MICRO:XXXXX）或拼多多加密定购人Id
        ///  加密的pin仅当前店铺可以解密，且不可以在后续请求中使用。
        /// </summary>
        public string pin { get; set; }
        /// <summary>
        /// 灰度参数
        /// </summary>
        public string keyword { get; set; }

        /// <summary>
        /// 要加密的手机号码
        /// </summary>
        public string KeyWordByPhone{get;set;}
        /// <summary>
        /// 要加密的字符串
        /// </summary>
        public string KeyWordByText { get; set; }

    }
}
